using System;
using System.Data;
using System.IO;
using CalreLio;
using Xunit;

namespace Enterprise.Tests
{
    public class EngineTests
    {
        static EngineTests()
        {
            Env.mariadb("CREATE TABLE IF NOT EXISTS eng_rows (id INT PRIMARY KEY, name VARCHAR(50), note VARCHAR(50)); REPLACE INTO eng_rows VALUES (1,'Ann','a|b'),(2,'Bo',NULL);");
            Env.psql("CREATE TABLE IF NOT EXISTS eng_rows (id INT PRIMARY KEY, name VARCHAR(50), note VARCHAR(50)); INSERT INTO eng_rows VALUES (1,'Ann','a|b'),(2,'Bo',NULL) ON CONFLICT DO NOTHING;");
        }

        [Fact]
        public void A_query_and_an_export_run_on_MariaDB_as_the_worker_runs_them()
        {
            var gv = Env.gv();
            var sql = new sqlFunctions();

            DataSet ds = sql.ConnectToSqlTimeout(gv, "0", "SELECT id, name FROM eng_rows ORDER BY id", null, null, true);
            string file = gv.processFolder + "export.txt";
            bool exported = sql.sqlExportTimeout(gv, "SELECT id, name, note FROM eng_rows ORDER BY id", null, null, file, true);

            Assert.Equal("Bo", ds.Tables[0].Rows[1]["name"]);
            Assert.True(exported);
            Assert.Equal(new[] { "1|Ann|a[pipe]b", "2|Bo|" }, File.ReadAllLines(file));
        }

        [Theory]
        [InlineData("MYSQL")]
        [InlineData("POSTGRESQL")]
        [InlineData("POSTGRESQLSSL")]
        [InlineData("FILEODBC")]
        [InlineData("ADVANTAGEDB0710")]
        [InlineData("ADVANTAGEDB0800")]
        [InlineData("ADVANTAGEDB1110")]
        [InlineData("PERVASIVESQL")]
        [InlineData("ORACLE")]
        public void Each_engine_runs_a_query_and_an_export_on_its_server_or_stand_in(string db_type)
        {
            var gv = Env.gv(db_type);
            var sql = new sqlFunctions();
            string file = gv.processFolder + "export.txt";

            DataSet ds = sql.ConnectToSqlTimeout(gv, "0", "SELECT name FROM eng_rows WHERE id = 2", null, null, false);
            bool exported = sql.sqlExportTimeout(gv, "SELECT id, name FROM eng_rows ORDER BY id", null, null, file, false);

            Assert.Equal("Bo", ds.Tables[0].Rows[0][0].ToString().Trim());
            Assert.True(exported);
            Assert.Equal(new[] { "1|Ann", "2|Bo" }, File.ReadAllLines(file));
        }

        [Theory]
        [InlineData("MYSQL")]
        [InlineData("POSTGRESQL")]
        [InlineData("PERVASIVESQL")]
        [InlineData("ORACLE")]
        public void A_non_query_answers_with_the_one_row_result_table(string db_type)
        {
            var gv = Env.gv(db_type);

            DataSet ds = new sqlFunctions().ConnectToSqlTimeout(gv, "1", "UPDATE eng_rows SET name = 'Ann' WHERE id = 1", null, null, false);

            Assert.Equal("true", ds.Tables[0].Rows[0]["result"]);
        }
    
        [Fact]
        public void A_failed_Advantage_query_answers_null_not_an_empty_result()
        {
            Assert.Null(new sqlFunctions().ConnectToSqlTimeout(Env.gv("ADVANTAGEDB0800"), "0", "SELECT * FROM no_such_table", null, null, false));
        }

        [Fact]
        public void Parameters_are_bound_by_name_and_the_DBNull_text_sends_a_null()
        {
            var gv = Env.gv();
            var sql = new sqlFunctions();
            Env.mariadb("CREATE TABLE IF NOT EXISTS eng_params (id INT PRIMARY KEY, note VARCHAR(20)); DELETE FROM eng_params;");

            sql.ConnectToSqlTimeout(gv, "1", "INSERT INTO eng_params VALUES (@id, @note)", new[] { "@id", "@note" }, new[] { "7", "DBNull.Value" }, false);
            sql.ConnectToSqlTimeout(gv, "1", "INSERT INTO eng_params VALUES (@id, @note)", new[] { "@id", "@note" }, new[] { "8", "DBNull" }, false);
            DataSet ds = sql.ConnectToSqlTimeout(gv, "0", "SELECT id, note IS NULL AS is_null FROM eng_params WHERE id >= @from ORDER BY id", new[] { "@from" }, new[] { "7" }, false);

            Assert.Equal(2, ds.Tables[0].Rows.Count);
            Assert.Equal("1", ds.Tables[0].Rows[0]["is_null"].ToString());
            Assert.Equal("0", ds.Tables[0].Rows[1]["is_null"].ToString());
        }

        [Fact]
        public void Outside_the_lifted_window_a_blackout_refuses_restricted_calls_only()
        {
            var gv = Env.gv();
            var sql = new sqlFunctions();
            gv.timeout_lifted_start_h = gv.timeout_lifted_end_h = 1200; // equal bounds: never lifted
            gv.blackout_block = true;
            string file = gv.processFolder + "blocked.txt";

            Assert.False(sql.isTimeoutLifted(gv));
            Assert.Null(sql.ConnectToSqlTimeout(gv, "0", "SELECT 1", null, null, true));
            Assert.False(sql.sqlExportTimeout(gv, "SELECT 1", null, null, file, true));
            Assert.False(File.Exists(file));
            Assert.NotNull(sql.ConnectToSqlTimeout(gv, "0", "SELECT 1", null, null, false));

            gv.blackout_block = false;
            Assert.NotNull(sql.ConnectToSql(gv, "0", "SELECT 1", null, null));
        }

        [Fact]
        public void The_lifted_window_holds_inside_one_day_and_across_midnight()
        {
            var gv = Env.gv();
            var sql = new sqlFunctions();
            DateTime now = DateTime.Now;
            bool later_today = now.AddHours(2).Date == now.Date;

            gv.timeout_lifted_start_h = 0; gv.timeout_lifted_end_h = 2359;
            Assert.True(sql.isTimeoutLifted(gv));
            gv.timeout_lifted_start_h = 1201; gv.timeout_lifted_end_h = 1200;
            Assert.True(sql.isTimeoutLifted(gv));
            gv.timeout_lifted_start_h = Convert.ToInt32(now.AddHours(later_today ? 1 : -2).ToString("HHmm"));
            gv.timeout_lifted_end_h = Convert.ToInt32(now.AddHours(later_today ? 2 : -1).ToString("HHmm"));
            Assert.False(sql.isTimeoutLifted(gv));
        }
    }
}
