using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Enterprise.Tests
{
    public class ConsoleProgramTests
    {
        static ConsoleProgramTests()
        {
            Env.mariadb("CREATE TABLE IF NOT EXISTS da_patients (id INT PRIMARY KEY, name VARCHAR(50)); REPLACE INTO da_patients VALUES (1,'Ann Lee'),(2,'Bo Chan');");
        }

        static string sha1(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        [Fact]
        public void DatabaseAccess_prints_the_rows_of_a_query_as_json()
        {
            string output = Env.run("DatabaseAccess.exe", "agent-key-1", "true", "SELECT id, name FROM da_patients ORDER BY id");

            Assert.Contains("{\"Table\":[{\"id\":1,\"name\":\"Ann Lee\"},{\"id\":2,\"name\":\"Bo Chan\"}]}", output);
        }

        [Fact]
        public void DatabaseAccess_answers_a_non_query_an_error_and_an_unknown_engine()
        {
            string update = Env.run("DatabaseAccess.exe", "agent-key-1", "false", "UPDATE da_patients SET name = 'Ann Lee' WHERE id = 1");
            string error = Env.run("DatabaseAccess.exe", "agent-key-1", "true", "SELECT * FROM no_such_table");
            string unknown = Env.run("DatabaseAccess.exe", "agent-key-unknown", "true", "SELECT 1");

            Assert.Contains("{\"Table\":[{\"result\":\"true\"}]}", update);
            Assert.Contains("no_such_table' doesn't exist", error);
            Assert.Equal("", unknown.Trim());
        }

        [Theory]
        [InlineData("agent-key-adv0710", "true")]
        [InlineData("agent-key-adv0800", "true")]
        [InlineData("agent-key-odbc", "true")]
        [InlineData("agent-key-oracle", "false")]
        public void DatabaseAccess_prints_the_error_of_a_failed_statement_on_each_engine(string key, string return_expected)
        {
            string[] output = Env.run("DatabaseAccess.exe", key, return_expected, "UPDATE no_such_table SET id = 1").Trim().Split('\n');

            Assert.Contains("no_such_table' doesn't exist", output[output.Length - 1]);
        }

        [Fact]
        public void DatabaseAccess_lists_the_tables_for_SCHEMA_through_the_Advantage_7_10_library()
        {
            string output = Env.run("DatabaseAccess.exe", "agent-key-adv0710", "true", "SCHEMA");

            Assert.Contains("{\"TABLE_NAME\":\"da_patients\"}", output);
        }

        [Fact]
        public void ROI_Helper_runs_the_query_from_S3_and_writes_padded_and_hashed_rows()
        {
            Env.s3_put("roi", "queries/roi.sql", "SELECT id, name, '%%backload%%' AS b FROM da_patients WHERE %%client_id%% = 21 ORDER BY id");
            string output_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

            Env.run("ROI_Helper.exe", "agent-key-1", "AR", "n", "number", "1", "2", "3", output_file, "roi", "queries/roi.sql", "us-east-1");

            string[] rows = File.ReadAllLines(output_file);
            Assert.Equal(2, rows.Length);
            string[] first = rows[0].Split('|');
            Assert.Matches("^[0-9]{19}1[0-9]{19}$", first[0]);
            Assert.Equal(sha1("SALT_PLACEHOLDER-Ann Lee"), first[1]);
            Assert.Equal(sha1(first[0] + "-N"), first[2]);
        }

        [Fact]
        public void ROI_Helper_strips_the_backload_to_safe_characters_and_pads_text_with_letters_too()
        {
            Env.s3_put("roi", "queries/roi_b.sql", "SELECT '%%backload%%' AS b, id FROM da_patients WHERE id = 2");
            string output_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

            Env.run("ROI_Helper.exe", "agent-key-1", "PH", "x' OR '1", "text", "2", "", "", output_file, "roi", "queries/roi_b.sql");

            string[] row = File.ReadAllLines(output_file)[0].Split('|');
            Assert.Equal("XOR1", row[0]);
            Assert.Matches("^[A-Z0-9]{19}2[A-Z0-9]{19}$", row[1]);
        }

        [Fact]
        public void ROI_Helper_runs_with_a_malformed_timer_setting_and_removes_its_raw_export_when_a_row_fails()
        {
            Env.s3_put("roi", "queries/roi_c.sql", "SELECT id, name FROM da_patients ORDER BY id");
            string output_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");
            string failing_file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".txt");

            Env.run("ROI_Helper.exe", "agent-key-badtimer", "AR", "n", "number", "1", "", "", output_file, "roi", "queries/roi_c.sql", "us-east-1");
            Env.run("ROI_Helper.exe", "agent-key-1", "AR", "n", "number", "9", "", "", failing_file, "roi", "queries/roi_c.sql", "us-east-1");

            Assert.Equal(2, File.ReadAllLines(output_file).Length);
            Assert.False(File.Exists(failing_file + ".temp"));
        }

        [Fact]
        public void ROI_Helper_logs_wrong_arguments()
        {
            string log = Path.Combine(Env.bin, "roi_error_log.txt");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;

            Env.run("ROI_Helper.exe", "agent-key-1", "AR");

            Assert.Contains("ROI_Helper - Invalid arguments", File.ReadAllText(log).Substring((int)before));
        }
    }
}
