/*
 * Runs SQL against one of several database engines chosen by gv.DBtype, and either returns the
 * result as a DataSet or streams the rows into pipe-delimited text files. ConnectToSqlTimeout and
 * sqlExportTimeout pass each call to a per-engine method, and send any unmatched type to the SQL
 * Server methods. Each engine method builds its connection string from GVariables fields, applies
 * the timeout window from isTimeoutLifted and gv.blackout_block, binds parameters from two
 * parallel string arrays, and runs the statement. Exports can split their output into numbered
 * part files named by inc_filename. Each finished part goes to partial_upload, which sends it by
 * SFTP or S3 and deletes it once the upload succeeds.
 */
using System;
using System.Data;
using System.Data.Odbc;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using QualeRo;
using Oracle.ManagedDataAccess.Client;
using Pervasive.Data.SqlClient;
using Npgsql;

namespace CalreLio
{
    /// <summary>
    /// Keeps five Advantage helpers and one upload helper as fields; everything else lives in
    /// locals. Every connection opened by the methods here is created and disposed inside a single
    /// call, so an instance holds no open connection between calls.
    /// </summary>
    public class sqlFunctions
    {
        //Advantage dlls
        Advantage0800.sqlFunctions adv0710 = new Advantage0800.sqlFunctions();
        /// <summary>
        /// These fields and the one declared just above are five separate
        /// Advantage0800.sqlFunctions instances. The two dispatchers pick one by the DBtype strings
        /// ADVANTAGEDB0710, 0800, 1000, 1010 and 1110. setAdvantageVersionDll keys its file copies
        /// on the same strings.
        /// </summary>
        Advantage0800.sqlFunctions adv0800 = new Advantage0800.sqlFunctions();
        Advantage0800.sqlFunctions adv1000 = new Advantage0800.sqlFunctions();
        Advantage0800.sqlFunctions adv1010 = new Advantage0800.sqlFunctions();
        Advantage0800.sqlFunctions adv1110 = new Advantage0800.sqlFunctions();

        /// <summary>
        /// Upload helper used only by partial_upload, for both the SFTP path and the S3 path.
        /// </summary>
        s3Function s3f = new s3Function();

        //mysql functions
        public DataSet mySqlCmd(GVariables gv, string cmdType, string sqlStatement, string[] input_variable, string[] input_value, bool timeout_restriction)
        {
            // Runs one MySQL statement and returns a DataSet, or null when the call is blocked or
            // anything throws. With cmdType "0" the statement's rows come back. With any other
            // cmdType the statement runs for its side effects, and the DataSet then holds one row
            // whose result column is the string true, which callers can test as a success flag.
            DataSet ds = new DataSet();
            ds.Reset();
            // Allow User Variables=True lets the statement use MySQL session variables such as
            // @total without the connector treating them as missing parameters.
            string connStr = "database=" + gv.DBname + ";server=" + gv.DataSource + ";Port= " + gv.DataSourcePort + ";password=" + gv.DBPassword + ";User Id=" + gv.DBUsername + ";Allow User Variables=True;";
            
            try
            {
                using (var conn = new MySqlConnection(connStr))
                {
                   
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    // Timeout policy shared by the engine methods. An unrestricted call, or a
                    // restricted call made while isTimeoutLifted is true, gets 7200 seconds. A
                    // restricted call outside that window returns without running when
                    // gv.blackout_block is set, and gets 60 seconds otherwise. Example: with
                    // timeout_restriction true, a window of 2200 to 600, the time 1400 and
                    // blackout_block false, CommandTimeout becomes 60.
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return null;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    // The parameter count comes only from input_variable, and input_value is
                    // indexed in step with it. If input_value is shorter, the loop throws
                    // IndexOutOfRangeException, which the catch below turns into a null result. A
                    // null input_variable means no parameters.
                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        // Values arrive as strings, so the literal text DBNull.Value serves as the
                        // marker for SQL NULL. Every other value, including an empty string, is
                        // bound as that string. Example: names {"@id","@note"} with values
                        // {"7","DBNull.Value"} bind @id as "7" and @note as NULL.
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    // Only the exact string "0" selects the query path; any other value, such as
                    // "1" or "", runs the statement as a non-query. During Fill the adapter opens
                    // the still-closed connection itself and closes it again afterwards.
                    if (cmdType.Equals("0"))
                    {
                        MySqlDataAdapter dAdapter = new MySqlDataAdapter(cmd);
                        dAdapter.Fill(ds);
                    }
                    else
                    {
                        // ExecuteNonQuery needs an open connection, unlike Fill. The connection is
                        // closed again before the fixed SELECT, so the adapter can open and close
                        // it on its own. The DataSet then has one table with one row, result =
                        // true, which stands for a run that did not throw.
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        conn.Close();
                        MySqlDataAdapter dAdapter = new MySqlDataAdapter("SELECT 'true' AS 'result'", conn);
                        dAdapter.Fill(ds);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure, from connecting through binding to execution, is logged with the
                // method name and turns the result into null. A blackout block returns the same
                // value, so a null return covers both cases.
                logging.UpdateLogError("mySqlCmd - " + e.ToString());
                ds = null;
            }
            return ds;
        }
        //sql functions
        public DataSet sqlCmd(GVariables gv, string cmdType, string sqlStatement, string[] input_variable, string[] input_value, bool timeout_restriction)
        {
            // SQL Server counterpart of mySqlCmd, with the same cmdType contract and timeout
            // policy. It differs in two ways: it opens the connection before choosing a path, and
            // on the non-query path it catches execution errors itself, so the caller gets an
            // empty DataSet instead of null.
            DataSet ds = new DataSet();
            ds.Reset();
            try
            {
                using (var conn = new SqlConnection())
                {
                    // Only a useWindowsAuth value of "1" selects integrated security (SSPI, the
                    // account the process runs as). Any other value uses DBUsername and DBPassword
                    // with Trusted_Connection=False.
                    if (gv.useWindowsAuth.ToUpper().Equals("1"))
                    {
                        // A backslash after the first character marks a named instance such as
                        // srv\SQLEXPRESS, which is passed as it is with no port. Otherwise the
                        // port follows a comma, so srv with port 1433 becomes Data
                        // Source=srv,1433. A backslash at index 0 gives IndexOf 0, so that
                        // DataSource takes the port form.
                        if (gv.DataSource.IndexOf("\\") > 0)
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + ";Initial Catalog=" + gv.DBname + ";Integrated Security=SSPI;";
                        }
                        else
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + "," + gv.DataSourcePort + ";Initial Catalog=" + gv.DBname + ";Integrated Security=SSPI;";
                        }
                    }
                    else
                    {
                        if (gv.DataSource.IndexOf("\\") > 0)
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + ";Initial Catalog=" + gv.DBname + ";User ID=" + gv.DBUsername + ";Password=" + gv.DBPassword + ";Trusted_Connection=False;";
                        }
                        else
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + "," + gv.DataSourcePort + ";Initial Catalog=" + gv.DBname + ";User ID=" + gv.DBUsername + ";Password=" + gv.DBPassword + ";Trusted_Connection=False;";
                        }
                    }

                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    // The connection is opened before the timeout check. A blackout return below
                    // therefore leaves through the using block, which disposes and closes the
                    // connection.
                    conn.Open();
                    // Same "0" test as in mySqlCmd. Here each branch builds its own command and
                    // repeats the timeout policy and the parameter binding.
                    if (cmdType.Equals("0"))
                    {
                        SqlCommand cmd = conn.CreateCommand();
                        if (!timeout_restriction || isTimeoutLifted(gv))
                        {
                            cmd.CommandTimeout = 7200;
                        }
                        else
                        {
                            if (gv.blackout_block)
                            {
                                return null;
                            }
                            else
                            {
                                cmd.CommandTimeout = 60;
                            }
                        }
                        cmd.CommandText = sqlStatement;

                        for (int i = 0; i < var_count; i++)
                        {
                            if (input_value[i].Equals("DBNull.Value"))
                            {
                                cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);
                            }
                            else
                            {
                                cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                            }
                        }

                        // Fill leaves an already open connection open, so the explicit Close after
                        // the branches is what ends it before the using block disposes it.
                        using (var da = new SqlDataAdapter(cmd))
                        {
                            da.Fill(ds);
                        }

                    }
                    else
                    {
                        // Non-query path: the statement runs with the bound parameters, and then a
                        // new command on the same connection fills the DataSet with the one-row
                        // result = true marker.
                        SqlCommand cmdQuery = new SqlCommand(sqlStatement, conn);
                        if (!timeout_restriction || isTimeoutLifted(gv))
                        {
                            cmdQuery.CommandTimeout = 7200;
                        }
                        else
                        {
                            if (gv.blackout_block)
                            {
                                return null;
                            }
                            else
                            {
                                cmdQuery.CommandTimeout = 60;
                            }
                        }
                        // This inner catch takes any exception from binding or execution, logs it
                        // without a method prefix, and leaves ds as the empty DataSet created at
                        // the top. A failed non-query therefore returns a DataSet with no tables,
                        // while a SqlException outside this block returns null.
                        try
                        {
                            for (int i = 0; i < var_count; i++)
                            {
                                if (input_value[i].Equals("DBNull.Value"))
                                {
                                    cmdQuery.Parameters.AddWithValue(input_variable[i], DBNull.Value);
                                }
                                else
                                {
                                    cmdQuery.Parameters.AddWithValue(input_variable[i], input_value[i]);
                                }
                            }

                            cmdQuery.ExecuteNonQuery();

                            // cmdQuery is replaced by a new command rather than reused, so the
                            // parameters bound for the statement are not carried over to the
                            // marker SELECT.
                            cmdQuery = conn.CreateCommand();
                            cmdQuery.CommandText = "SELECT 'true' AS 'result'";
                            using (var da = new SqlDataAdapter(cmdQuery))
                            {
                                da.Fill(ds);
                            }
                        }
                        catch (Exception e)
                        {
                            logging.UpdateLogError(e.ToString());
                        }

                    }
                    conn.Close();
                }
            }
            catch (SqlException e)
            {
                // Only SqlException is caught at this level. Other exceptions, such as
                // IndexOutOfRangeException from a short input_value array on the query path, leave
                // the method; ConnectToSqlTimeout then logs them and returns null.
                logging.UpdateLogError("sqlCmd - " + e.ToString());
                ds = null;
            }

            return ds;
        }
        
        //odbc functions
        public DataSet odbcCmd(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value)
        {
            // Runs a statement through an ODBC data source name and returns its rows, or null when
            // blocked or on error. There is no cmdType: every statement goes through an adapter
            // Fill.
            DataSet ds = new DataSet();
            try
            {
                // This method takes no timeout_restriction flag and sets no CommandTimeout, so the
                // driver's default applies. It still refuses to run outside the lifted window when
                // gv.blackout_block is set.
                if (!isTimeoutLifted(gv))
                {
                    if (gv.blackout_block)
                    {
                        return null;
                    }
                }

                // For ODBC, gv.DBname holds the DSN rather than a database name. The server, port
                // and credential fields are not used here, so the DSN configuration has to supply
                // them.
                string DSN = gv.DBname;
                string connString = "DSN=" + DSN + ";";
                using (var conn = new OdbcConnection(connString))
                {
                    OdbcCommand cmd = new OdbcCommand(sqlStatement, conn);
                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    conn.Open();
                    // The keyword SCHEMA, in any letter case and with no other text, returns the
                    // driver's table catalogue from GetSchema("TABLES") instead of running SQL.
                    // Any bound parameters are then ignored.
                    if (sqlStatement.ToUpper().Equals("SCHEMA"))
                    {
                        using (var tbl = conn.GetSchema("TABLES"))
                        {
                            ds.Tables.Add(tbl);
                        }
                    }
                    else
                    {
                        // Fill runs the command on the connection opened above and leaves it open;
                        // the Close below ends it.
                        OdbcDataAdapter dAdapter = new OdbcDataAdapter(cmd);
                        dAdapter.Fill(ds);
                    }
                    conn.Close();
                }

            }
            catch (Exception e)
            {
                logging.UpdateLogError("odbcCmd - " + e.ToString());
                ds = null;
            }

            return ds;
        }
        //postgressql functions
        public DataSet postgreCmd(GVariables gv, string cmdType, string sqlStatement, string[] input_variable, string[] input_value, bool ssl_enable, bool timeout_restriction)
        {
            // PostgreSQL counterpart of mySqlCmd, with the same cmdType contract, the same null on
            // a block or failure, and the same one-row true marker after a non-query.
            DataSet ds = new DataSet();
            ds.Reset();
            string connStr = "";
            // ssl_enable adds SslMode=Require, which makes Npgsql insist on an encrypted
            // connection, and Trust Server Certificate=true, which accepts the server certificate
            // without checking it against a trusted root. Pooling=false gives each call a new
            // physical connection. The per-command timeout set below replaces the
            // CommandTimeout=3600 in the string.
            if (ssl_enable)
            {
                connStr = "Server=" + gv.DataSource + ";Port=" + gv.DataSourcePort + ";User Id= " + gv.DBUsername + ";Password=" + gv.DBPassword + ";Database=" + gv.DBname + ";CommandTimeout=3600;Pooling=false;SslMode=Require;Trust Server Certificate=true;";
            }
            else
            {
                connStr = "Server=" + gv.DataSource + ";Port=" + gv.DataSourcePort + ";User Id= " + gv.DBUsername + ";Password=" + gv.DBPassword + ";Database=" + gv.DBname + ";CommandTimeout=3600;Pooling=false;";
            }
            
            try
            {
                using (var conn = new NpgsqlConnection(connStr))
                {
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    // Blocked calls return null before the connection is opened, because both the
                    // adapter and the explicit Open come later.
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }   
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return null;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    if (cmdType.Equals("0"))
                    {
                        NpgsqlDataAdapter dAdapter = new NpgsqlDataAdapter(cmd);
                        dAdapter.Fill(ds);
                    }
                    else
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        conn.Close();
                        // The marker alias is left unquoted because PostgreSQL reads single-quoted
                        // text as a string literal, not as a column name. The column is still
                        // named result.
                        NpgsqlDataAdapter dAdapter = new NpgsqlDataAdapter("SELECT 'true' AS result", conn);
                        dAdapter.Fill(ds);
                    }
                }
            }
            catch (Exception e)
            {
                logging.UpdateLogError("postgreCmd - " + e.ToString());
                ds = null;
            }
            return ds;
        }

        //pervasivesql functions
        public DataSet pervasiveCmd(GVariables gv, string cmdType, string sqlStatement, string[] input_variable, string[] input_value, bool timeout_restriction)
        {
            // Pervasive counterpart of mySqlCmd. It uses PsqlConnection with the same cmdType
            // contract, timeout policy, NULL marker and true row.
            DataSet ds = new DataSet();
            ds.Reset();
            // Uses the Pervasive provider's own key names, such as Database Name. Pooling=false
            // means each call opens a new physical connection.
            string connStr = "Server=" + gv.DataSource + ";Port=" + gv.DataSourcePort + ";User ID= " + gv.DBUsername + ";Password=" + gv.DBPassword + ";Database Name=" + gv.DBname + ";Pooling=false;";

            try
            {
                using (PsqlConnection conn = new PsqlConnection(connStr))
                {
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    // Same window and blackout rule as the other engines. A blocked call returns
                    // null before the connection is ever opened.
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return null;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    if (cmdType.Equals("0"))
                    {
                        PsqlDataAdapter dAdapter = new PsqlDataAdapter(cmd);
                        dAdapter.Fill(ds);
                    }
                    else
                    {
                        conn.Open();
                        cmd.ExecuteNonQuery();
                        conn.Close();
                        // A new adapter with its own marker SELECT on the now-closed connection;
                        // Fill opens the connection and closes it again.
                        PsqlDataAdapter dAdapter = new PsqlDataAdapter("SELECT 'true' AS 'result'", conn);
                        dAdapter.Fill(ds);
                    }
                }
            }
            catch (Exception e)
            {
                logging.UpdateLogError("pervasiveCmd - " + e.ToString());
                ds = null;
            }
            return ds;
        }

        //oracle functions
        public DataSet oracleCmd(GVariables gv, string cmdType, string sqlStatement, string[] input_variable, string[] input_value, bool timeout_restriction)
        {
            // Oracle counterpart of sqlCmd. The connection is opened before either branch, the
            // non-query path catches its own errors and returns an empty DataSet, and two special
            // statements are rewritten into Oracle SQL.
            DataSet ds = new DataSet();
            ds.Reset();
            try
            {
                using (var conn = new OracleConnection())
                {
                    if (gv.useWindowsAuth.ToUpper().Equals("1"))
                    {
                        // A backslash in DataSource picks the plain Data Source form. A plain host
                        // gets the same TNS descriptor as the non-Windows branches below, using
                        // DBname as the service name.
                        if (gv.DataSource.IndexOf("\\") > 0)
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + ";Integrated Security=SSPI;Pooling=False;";
                        }
                        else
                        {
                            conn.ConnectionString = @"Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + gv.DataSource + ")(PORT=" + gv.DataSourcePort + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + gv.DBname + ")));Integrated Security=SSPI;Pooling=False;";
                        }
                    }
                    else
                    {
                        // Without Windows authentication, both outcomes of this test build the
                        // same TCP descriptor from DataSource, DataSourcePort and DBname, followed
                        // by User Id and Password. Pooling=False closes the physical connection
                        // when the using block ends.
                        if (gv.DataSource.IndexOf("\\") > 0)
                        {
                            conn.ConnectionString = @"Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + gv.DataSource + ")(PORT=" + gv.DataSourcePort + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + gv.DBname + ")));" +
                               " User Id=" + gv.DBUsername + ";Password=" + gv.DBPassword + ";Pooling=False;";
                        }
                        else
                        {
                            conn.ConnectionString = @"Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + gv.DataSource + ")(PORT=" + gv.DataSourcePort + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + gv.DBname + ")));" +
                               " User Id=" + gv.DBUsername + ";Password=" + gv.DBPassword + ";Pooling=False;";
                        }
                    }

                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    // The connection is opened before the timeout check, so a blackout return
                    // exits with it open until the using block disposes it.
                    conn.Open();
                    if (cmdType.Equals("0"))
                    {
                        OracleCommand cmd = conn.CreateCommand();
                        if (!timeout_restriction || isTimeoutLifted(gv))
                        {
                            cmd.CommandTimeout = 7200;
                        }
                        else
                        {
                            if (gv.blackout_block)
                            {
                                return null;
                            }
                            else
                            {
                                cmd.CommandTimeout = 60;
                            }
                        }
                        cmd.CommandText = sqlStatement;

                        // OracleCommand binds by position unless BindByName is set, and it is not
                        // set here. The names in input_variable therefore do not choose the
                        // placeholder: the first entry fills the first placeholder, the second
                        // fills the second, and so on.
                        for (int i = 0; i < var_count; i++)
                        {
                            if (input_value[i].Equals("DBNull.Value"))
                            {
                                cmd.Parameters.Add(new OracleParameter(input_variable[i], DBNull.Value));
                            }
                            else
                            {
                                cmd.Parameters.Add(new OracleParameter(input_variable[i], input_value[i]));
                            }
                        }

                        // SCHEMA in any letter case becomes a listing of owner.table_name for
                        // every table in all_tables, that is, the tables visible to the connecting
                        // user. Any parameters already bound stay on the command.
                        if (sqlStatement.ToUpper().Equals("SCHEMA"))
                        {
                            cmd.CommandText = "SELECT owner || '.' || table_name AS res FROM all_tables";
                        }

                        // Oracle rejects a SELECT without a FROM clause, so SELECT 1 AS RES is
                        // rewritten to select the string true from DUAL. Only that exact text,
                        // ignoring case, matches; extra spaces or a trailing semicolon skip the
                        // rewrite.
                        if(sqlStatement.ToUpper().Equals("SELECT 1 AS RES"))
                        {
                            cmd.CommandText = "SELECT 'true' AS res FROM DUAL";
                        }

                        using (var da = new OracleDataAdapter(cmd))
                        {
                            da.Fill(ds);
                        }

                    }
                    else
                    {
                        // Non-query path: the original statement runs first, and then a new
                        // command fetches the marker row.
                        OracleCommand cmdQuery = new OracleCommand(sqlStatement, conn);
                        if (!timeout_restriction || isTimeoutLifted(gv))
                        {
                            cmdQuery.CommandTimeout = 7200;
                        }
                        else
                        {
                            if (gv.blackout_block)
                            {
                                return null;
                            }
                            else
                            {
                                cmdQuery.CommandTimeout = 60;
                            }
                        }
                        try
                        {
                            for (int i = 0; i < var_count; i++)
                            {
                                if (input_value[i].Equals("DBNull.Value"))
                                {
                                    cmdQuery.Parameters.Add(new OracleParameter(input_variable[i], DBNull.Value));
                                }
                                else
                                {
                                    cmdQuery.Parameters.Add(new OracleParameter(input_variable[i], input_value[i]));
                                }
                            }
                            cmdQuery.ExecuteNonQuery();

                            // A new command, so the statement's parameters are not carried over.
                            // The alias is unquoted because Oracle treats single-quoted text as a
                            // literal.
                            cmdQuery = conn.CreateCommand();
                            cmdQuery.CommandText = "SELECT 'true' AS result FROM DUAL";

                            // The same two rewrites are applied to the marker command, tested
                            // against the original statement text. When either matches, its query
                            // replaces the plain true marker.
                            if (sqlStatement.ToUpper().Equals("SCHEMA"))
                            {
                                cmdQuery.CommandText = "SELECT owner || '.' || table_name AS res FROM all_tables";
                            }

                            if (sqlStatement.ToUpper().Equals("SELECT 1 AS RES"))
                            {
                                cmdQuery.CommandText = "SELECT 'true' AS res FROM DUAL";
                            }
                            using (var da = new OracleDataAdapter(cmdQuery))
                            {
                                da.Fill(ds);
                            }
                        }
                        catch (Exception e)
                        {
                            // Errors on the non-query path are logged without a prefix and leave
                            // ds as an empty DataSet instead of null.
                            logging.UpdateLogError(e.ToString());
                        }

                    }
                    conn.Close();
                }
            }
            catch (SqlException e)
            {
                logging.UpdateLogError("oracleCmd - " + e.ToString());
                ds = null;
            }

            return ds;
        }


        public bool mySqlCmdExport(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, Newtonsoft.Json.Linq.JObject limit_parm = null)
        {
            // Streams the rows of a MySQL query into a pipe-delimited text file, one row per line,
            // and returns true only when the reader ran to the end. With limit_parm, the output is
            // split every result_limit rows into numbered part files, and each part, including the
            // last, is uploaded through partial_upload. Blocked calls return false before
            // connecting.
            bool result = false;
            try
            {
                string connStr = "database=" + gv.DBname + ";server=" + gv.DataSource + ";Port= " + gv.DataSourcePort + ";password=" + gv.DBPassword + ";User Id=" + gv.DBUsername + ";Allow User Variables=True;";

                using (var conn = new MySqlConnection(connStr))
                {
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    // Same timeout policy as mySqlCmd, except that a blocked call returns false
                    // here.
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return false;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }

                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);

                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    // Opened explicitly because ExecuteReader, unlike an adapter Fill, needs an
                    // open connection.
                    conn.Open();

                    // Opened in append mode: rows are added after whatever filePath already holds,
                    // and the file is created if it is absent. The writer is created before the
                    // inner try, so if it cannot be opened, only the outer catch sees the error
                    // and no upload runs.
                    StreamWriter file = new StreamWriter(filePath, true);

                    int cnt = 0;
                    int partial_cnt = 0;
                    string current_filename = filePath;
                    int limit = 0;
                    // result_limit is read as an integer. Zero, a negative number, or no
                    // limit_parm at all means no splitting. A limit_parm without result_limit
                    // makes the indexer return null and the ToString call throw, which the outer
                    // catch reports as false.
                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        // The reader hands over one row at a time, so memory use does not grow
                        // with the size of the result; each row becomes one line.
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string line = "";
                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    string value = rdr[i].ToString();

                                    //step1: special upload check
                                    if (i == 0 && filePath.ToUpper().Contains("FILETOBASE64"))
                                    {
                                        // When the output path contains FILETOBASE64 in any letter
                                        // case, the first column is read as a path on this machine
                                        // and replaced by that file's bytes in Base64. A path that
                                        // cannot be read gives an empty field and a log entry, and
                                        // the row is still written. Other columns are untouched.
                                        try
                                        {
                                            //read files saved as blob
                                            byte[] DownBytes = File.ReadAllBytes(value);
                                            value = Convert.ToBase64String(DownBytes);
                                        }
                                        catch (Exception e)
                                        {
                                            value = "";
                                            logging.UpdateLogError("FILETOBASE64 - " + e.ToString());
                                        }
                                    }

                                    // Calling ToString on a byte[] column gives its type name,
                                    // System.Byte[], so that text marks binary data. The raw value
                                    // is cast back and written as Base64. A text column that
                                    // really holds the words System.Byte[] fails the cast and is
                                    // kept as it is.
                                    if (value.ToUpper().Equals("SYSTEM.BYTE[]"))
                                    {
                                        try
                                        {
                                            //Oracle Blob
                                            byte[] binaryData = (byte[])rdr[i];
                                            value = Convert.ToBase64String(binaryData);
                                        }
                                        catch (Exception) { }
                                    }

                                    //pipe passing issue
                                    value = value.Replace("|", "[pipe]");

                                    // After the pipes are escaped, line feeds and carriage returns
                                    // become markers, so one database row never spans lines.
                                    // Example: the value a|b\r\nc becomes
                                    // a[pipe]b[break][newline]c.
                                    value = value.Replace("\n", "[newline]");
                                    value = value.Replace("\r", "[break]");
                                    // Each value is trimmed of outer whitespace before joining, so
                                    // leading and trailing spaces in the data are lost. Columns
                                    // are joined with a bare pipe: the values 1, a b and null give
                                    // 1|a b| because DBNull turns into an empty string.
                                    if (i == 0)
                                    {
                                        line += value.Trim();
                                    }
                                    else
                                    {
                                        line = line + "|" + value.Trim();
                                    }
                                }

                                
                                // A line is skipped only when it is completely empty. That happens
                                // for a one-column row whose trimmed value is empty; a two-column
                                // row of nulls gives | and is written.
                                if (line != "")
                                {
                                    cnt++;
                                    // Worked example with a limit of 1000: rows 1 to 1000 go to
                                    // filePath. Row 1001 pushes cnt to 1001, so the current file
                                    // is closed and uploaded, partial_cnt becomes 1, and that row
                                    // starts export_1.txt with cnt reset to 1. Row 2001 then
                                    // starts export_2.txt.
                                    if (limit > 0 && cnt > limit)
                                    {
                                        cnt = 1; //reset to one
                                        partial_cnt++;
                                        if (file != null)
                                        {
                                            file.Close();
                                        }

                                        // The writer has to be closed before this call so the
                                        // upload sees every buffered row. After a successful
                                        // upload the part is deleted locally; after a failed one
                                        // it stays, and the export carries on either way.
                                        partial_upload(gv, limit_parm, current_filename);
                                        //increment filename
                                        current_filename = inc_filename(filePath, partial_cnt);
                                        file = new StreamWriter(current_filename, true);
                                    }

                                    file.WriteLine(line);
                                }
                            }
                        }
                        // Reached only if every row was read and written. An exception from the
                        // reader or a write skips this, runs the finally block, and then reaches
                        // the outer catch, which returns false.
                        result = true;
                    }

                    finally
                    {
                        // Closes whichever part is current, whether that is the original file or
                        // the latest numbered one.
                        if (file != null)
                        {
                            file.Close();
                        }
                        // With any limit_parm, even one whose limit is zero, the last part is
                        // uploaded here, and this happens after an exception too, so a partly
                        // written file can be sent. With no limit_parm nothing is uploaded and the
                        // file stays at filePath.
                        if (limit_parm != null)
                        {
                            partial_upload(gv, limit_parm, current_filename);
                        }
                    }
                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Any exception from connecting, binding, reading, writing or uploading is logged
                // under the method name and reported as false.
                logging.UpdateLogError("mySqlCmdExport - " + e.ToString());
                result = false;
            }

            return result;
        }
        //sql functions
        public bool sqlCmdExport(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, Newtonsoft.Json.Linq.JObject limit_parm = null)
        {
            // SQL Server version of mySqlCmdExport. It has the same line format, splitting and
            // upload rules, and builds its connection string as sqlCmd does.
            bool result = false;

            try
            {
                using (var conn = new SqlConnection())
                {
                    // Authentication and the Data Source form follow sqlCmd: useWindowsAuth "1"
                    // selects SSPI, and a backslash after the first character selects a named
                    // instance with no port.
                    if (gv.useWindowsAuth.ToUpper().Equals("1"))
                    {
                        if (gv.DataSource.IndexOf("\\") > 0)
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + ";Initial Catalog=" + gv.DBname + ";Integrated Security=SSPI;";
                        }
                        else
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + "," + gv.DataSourcePort + ";Initial Catalog=" + gv.DBname + ";Integrated Security=SSPI;";
                        }
                    }
                    else
                    {
                        if (gv.DataSource.IndexOf("\\") > 0)
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + ";Initial Catalog=" + gv.DBname + ";User ID=" + gv.DBUsername + ";Password=" + gv.DBPassword + ";Trusted_Connection=False;";
                        }
                        else
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + "," + gv.DataSourcePort + ";Initial Catalog=" + gv.DBname + ";User ID=" + gv.DBUsername + ";Password=" + gv.DBPassword + ";Trusted_Connection=False;";
                        }
                    }


                    SqlCommand cmd = conn.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    // The timeout check runs before Open, so a blocked export returns false
                    // without touching the server.
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return false;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }

                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);

                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    conn.Open();

                    // Append mode, as in the MySQL export. The writer is created after Open, so a
                    // connection failure leaves no new file behind.
                    StreamWriter file = new StreamWriter(filePath, true);

                    int cnt = 0;
                    int partial_cnt = 0;
                    string current_filename = filePath;
                    int limit = 0;
                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string line = "";
                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    string value = rdr[i].ToString();

                                    //step1: special upload check
                                    if (i == 0 && filePath.ToUpper().Contains("FILETOBASE64"))
                                    {
                                        // FILETOBASE64 rule: column 0 holds a local path, and that
                                        // file's content is written as Base64. Any read error
                                        // blanks the field.
                                        try
                                        {
                                            //read files saved as blob
                                            byte[] DownBytes = File.ReadAllBytes(value);
                                            value = Convert.ToBase64String(DownBytes);
                                        }
                                        catch (Exception e)
                                        {
                                            value = "";
                                            logging.UpdateLogError("FILETOBASE64 - " + e.ToString());
                                        }
                                    }

                                    // SqlDataReader returns varbinary and image columns as byte[],
                                    // whose ToString is System.Byte[]; such values are written as
                                    // Base64 instead.
                                    if (value.ToUpper().Equals("SYSTEM.BYTE[]"))
                                    {
                                        try
                                        {
                                            //Oracle Blob
                                            byte[] binaryData = (byte[])rdr[i];
                                            value = Convert.ToBase64String(binaryData);
                                        }
                                        catch (Exception) { }
                                    }

                                    //pipe passing issue
                                    value = value.Replace("|", "[pipe]");

                                    // Escaping keeps the pipe as the only field separator and
                                    // keeps one row per line. A reader of the file can split each
                                    // line on | and map [pipe], [newline] and [break] back.
                                    value = value.Replace("\n", "[newline]");
                                    value = value.Replace("\r", "[break]");
                                    if (i == 0)
                                    {
                                        line += value.Trim();
                                    }
                                    else
                                    {
                                        line = line + "|" + value.Trim();
                                    }
                                }

                                if (line != "")
                                {
                                    cnt++;
                                    // Same rollover as in the MySQL export: the count restarts at
                                    // 1 with the row that opens the next part.
                                    if (limit > 0 && cnt > limit)
                                    {
                                        cnt = 1; //reset to one
                                        partial_cnt++;
                                        if (file != null)
                                        {
                                            file.Close();
                                        }

                                        partial_upload(gv, limit_parm, current_filename);
                                        //increment filename
                                        current_filename = inc_filename(filePath, partial_cnt);
                                        file = new StreamWriter(current_filename, true);
                                    }

                                    file.WriteLine(line);
                                }
                            }
                        }
                        // Set only when the reader finished without throwing.
                        result = true;
                    }

                    finally
                    {
                        if (file != null)
                        {
                            file.Close();
                        }
                        if (limit_parm != null)
                        {
                            // The last part is uploaded whenever limit_parm is given, even after a
                            // failure inside the reader loop.
                            partial_upload(gv, limit_parm, current_filename);
                        }
                    }

                    conn.Close();
                }

            }
            catch (SqlException e)
            {
                // Only SqlException is handled here. An IOException from the file writer leaves
                // the method and is logged by sqlExportTimeout, which then returns false.
                logging.UpdateLogError("sqlCmdExport - " + e.ToString());
                result = false;
            }

            return result;
        }
        //odbc functions
        public bool odbcCmdExport(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, Newtonsoft.Json.Linq.JObject limit_parm = null)
        {
            // ODBC version of the export. Unlike odbcCmd, it takes timeout_restriction and sets
            // CommandTimeout, and it has its own SCHEMA handling.
            bool result = false;
            try
            {

                // As in odbcCmd, the DSN comes from gv.DBname, and nothing else from GVariables is
                // used to connect.
                string DSN = gv.DBname;
                string connString = "DSN=" + DSN + ";";

                using (var conn = new OdbcConnection(connString))
                {
                    OdbcCommand cmd = new OdbcCommand(sqlStatement, conn);
                    // Blocked calls return false before the connection opens.
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return false;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }

                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);

                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    conn.Open();

                    StreamWriter file = new StreamWriter(filePath, true);

                    int cnt = 0;
                    int partial_cnt = 0;
                    string current_filename = filePath;
                    int limit = 0;
                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        // SCHEMA writes one TABLE_NAME per line from the driver's table catalogue,
                        // with no escaping and no splitting by result_limit. The final upload in
                        // the finally block still runs when limit_parm is given.
                        if (sqlStatement.ToUpper().Equals("SCHEMA"))
                        {
                            using (var tbl = conn.GetSchema("TABLES"))
                            {
                                foreach (DataRow row in tbl.Rows)
                                {
                                    file.WriteLine(row["TABLE_NAME"].ToString());
                                }
                            }
                        }
                        else
                        {
                            using (var rdr = cmd.ExecuteReader())
                            {
                                while (rdr.Read())
                                {
                                    string line = "";
                                    for (int i = 0; i < rdr.FieldCount; i++)
                                    {
                                        string value = rdr[i].ToString();
                                        // Same per-field pipeline as the other exports, run for
                                        // each column: optional Base64 of a file at column 0,
                                        // Base64 of raw bytes, escaping, trimming, and then
                                        // joining with |.
                                        if (i == 0 && filePath.ToUpper().Contains("FILETOBASE64"))
                                        {
                                            try
                                            {
                                                //read files saved as blob
                                                byte[] DownBytes = File.ReadAllBytes(value);
                                                value = Convert.ToBase64String(DownBytes);
                                            }
                                            catch (Exception e)
                                            {
                                                value = "";
                                                logging.UpdateLogError("FILETOBASE64 - " + e.ToString());
                                            }
                                        }

                                        if (value.ToUpper().Equals("SYSTEM.BYTE[]"))
                                        {
                                            try
                                            {
                                                //Oracle Blob
                                                byte[] binaryData = (byte[])rdr[i];
                                                value = Convert.ToBase64String(binaryData);
                                            }
                                            catch (Exception) { }
                                        }

                                        //pipe passing issue
                                        value = value.Replace("|", "[pipe]");

                                        value = value.Replace("\n", "[newline]");
                                        value = value.Replace("\r", "[break]");
                                        if (i == 0)
                                        {
                                            line += value.Trim();
                                        }
                                        else
                                        {
                                            line = line + "|" + value.Trim();
                                        }
                                    }

                                    if (line != "")
                                    {
                                        cnt++;
                                        // When cnt passes the limit, the current part is closed
                                        // and uploaded, and this row opens the next numbered part
                                        // as its first line.
                                        if (limit > 0 && cnt > limit)
                                        {
                                            cnt = 1; //reset to one
                                            partial_cnt++;
                                            if (file != null)
                                            {
                                                file.Close();
                                            }

                                            partial_upload(gv, limit_parm, current_filename);
                                            //increment filename
                                            current_filename = inc_filename(filePath, partial_cnt);
                                            file = new StreamWriter(current_filename, true);
                                        }

                                        file.WriteLine(line);
                                    }

                                }
                            }
                        }
                        // Set after either the SCHEMA listing or the query loop finishes. This
                        // method has no explicit Close; the using block ends the connection.
                        result = true;
                    }

                    finally
                    {
                        if (file != null)
                        {
                            file.Close();
                        }
                        if (limit_parm != null)
                        {
                            partial_upload(gv, limit_parm, current_filename);
                        }
                    }

                }
            }
            catch (Exception e)
            {
                // Any exception from connecting, reading, writing or uploading is logged and
                // reported as false.
                logging.UpdateLogError("odbcCmdExport - " + e.ToString());
                result = false;
            }
            return result;
        }
        //postgressql functions
        public bool postgreCmdExport(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool ssl_enable, bool timeout_restriction, Newtonsoft.Json.Linq.JObject limit_parm = null)
        {
            // PostgreSQL version of the export, with the same ssl_enable connection strings as
            // postgreCmd.
            bool result = false;

            string connStr = "";
            // Pooling=false and the string's CommandTimeout=3600 match postgreCmd; the value set
            // on the command below takes precedence.
            if (ssl_enable)
            {
                connStr = "Server=" + gv.DataSource + ";Port=" + gv.DataSourcePort + ";User Id= " + gv.DBUsername + ";Password=" + gv.DBPassword + ";Database=" + gv.DBname + ";CommandTimeout=3600;Pooling=false;SslMode=Require;Trust Server Certificate=true;";
            }
            else
            {
                connStr = "Server=" + gv.DataSource + ";Port=" + gv.DataSourcePort + ";User Id= " + gv.DBUsername + ";Password=" + gv.DBPassword + ";Database=" + gv.DBname + ";CommandTimeout=3600;Pooling=false;";
            }
            try
            {
                using (var conn = new NpgsqlConnection(connStr))
                {
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return false;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }

                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);

                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    conn.Open();

                    StreamWriter file = new StreamWriter(filePath, true);

                    int cnt = 0;
                    int partial_cnt = 0;
                    string current_filename = filePath;
                    int limit = 0;
                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string line = "";
                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    string value = rdr[i].ToString();

                                    //step1: special upload check
                                    if (i == 0 && filePath.ToUpper().Contains("FILETOBASE64"))
                                    {
                                        try
                                        {
                                            //read files saved as blob
                                            byte[] DownBytes = File.ReadAllBytes(value);
                                            value = Convert.ToBase64String(DownBytes);
                                        }
                                        catch (Exception e)
                                        {
                                            value = "";
                                            logging.UpdateLogError("FILETOBASE64 - " + e.ToString());
                                        }
                                    }

                                    // Npgsql returns bytea columns as byte[], so they arrive here
                                    // as System.Byte[] and are written as Base64.
                                    if (value.ToUpper().Equals("SYSTEM.BYTE[]"))
                                    {
                                        try
                                        {
                                            //Oracle Blob
                                            byte[] binaryData = (byte[])rdr[i];
                                            value = Convert.ToBase64String(binaryData);
                                        }
                                        catch (Exception) { }
                                    }

                                    //pipe passing issue
                                    value = value.Replace("|", "[pipe]");

                                    value = value.Replace("\n", "[newline]");
                                    value = value.Replace("\r", "[break]");
                                    if (i == 0)
                                    {
                                        line += value.Trim();
                                    }
                                    else
                                    {
                                        line = line + "|" + value.Trim();
                                    }
                                }

                                if (line != "")
                                {
                                    cnt++;
                                    // Example with a limit of 2 and rows a, b, c: a and b go to
                                    // report.csv. c takes cnt to 3, so report.csv is closed and
                                    // uploaded, and c becomes the first line of report_1.csv.
                                    if (limit > 0 && cnt > limit)
                                    {
                                        cnt = 1; //reset to one
                                        partial_cnt++;
                                        if (file != null)
                                        {
                                            file.Close();
                                        }

                                        partial_upload(gv, limit_parm, current_filename);
                                        //increment filename
                                        current_filename = inc_filename(filePath, partial_cnt);
                                        file = new StreamWriter(current_filename, true);
                                    }
                                    file.WriteLine(line);
                                }
                            }
                        }
                        result = true;
                    }

                    finally
                    {
                        if (file != null)
                        {
                            file.Close();
                        }
                        if (limit_parm != null)
                        {
                            // This final upload runs whenever limit_parm is present, so the last
                            // part is sent even if it holds fewer rows than the limit.
                            partial_upload(gv, limit_parm, current_filename);
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Failures of any kind are logged under the method name and give false.
                logging.UpdateLogError("postgreCmdExport - " + e.ToString());
                result = false;
            }
            return result;
        }

        //pervasivesql functions
        public bool pervasiveCmdExport(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, Newtonsoft.Json.Linq.JObject limit_parm = null)
        {
            // Pervasive version of the export, sharing its connection string with pervasiveCmd and
            // its line format with the other exports.
            bool result = false;
            string connStr = "Server=" + gv.DataSource + ";Port=" + gv.DataSourcePort + ";User ID= " + gv.DBUsername + ";Password=" + gv.DBPassword + ";Database Name=" + gv.DBname + ";Pooling=false;";
            try
            {
                using (PsqlConnection conn = new PsqlConnection(connStr))
                {
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    // A blocked call returns false before the connection is opened.
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return false;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);

                        }
                        else
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }

                    conn.Open();

                    StreamWriter file = new StreamWriter(filePath, true);

                    int cnt = 0;
                    int partial_cnt = 0;
                    string current_filename = filePath;
                    int limit = 0;
                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string line = "";
                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    string value = rdr[i].ToString();

                                    //step1: special upload check
                                    if (i == 0 && filePath.ToUpper().Contains("FILETOBASE64"))
                                    {
                                        try
                                        {
                                            //read files saved as blob
                                            byte[] DownBytes = File.ReadAllBytes(value);
                                            value = Convert.ToBase64String(DownBytes);
                                        }
                                        catch (Exception e)
                                        {
                                            value = "";
                                            logging.UpdateLogError("FILETOBASE64 - " + e.ToString());
                                        }
                                    }

                                    // Binary columns show up as System.Byte[] through ToString and
                                    // are written as Base64 instead.
                                    if (value.ToUpper().Equals("SYSTEM.BYTE[]"))
                                    {
                                        try
                                        {
                                            //Oracle Blob
                                            byte[] binaryData = (byte[])rdr[i];
                                            value = Convert.ToBase64String(binaryData);
                                        }
                                        catch (Exception) { }
                                    }

                                    //pipe passing issue
                                    value = value.Replace("|", "[pipe]");

                                    value = value.Replace("\n", "[newline]");
                                    value = value.Replace("\r", "[break]");
                                    if (i == 0)
                                    {
                                        line += value.Trim();
                                    }
                                    else
                                    {
                                        line = line + "|" + value.Trim();
                                    }
                                }

                                if (line != "")
                                {
                                    cnt++;
                                    // Rollover: close the file, upload it, and open the next
                                    // numbered part, so each part holds at most result_limit
                                    // lines.
                                    if (limit > 0 && cnt > limit)
                                    {
                                        cnt = 1; //reset to one
                                        partial_cnt++;
                                        if (file != null)
                                        {
                                            file.Close();
                                        }

                                        partial_upload(gv, limit_parm, current_filename);
                                        //increment filename
                                        current_filename = inc_filename(filePath, partial_cnt);
                                        file = new StreamWriter(current_filename, true);
                                    }
                                    file.WriteLine(line);
                                }
                            }
                        }
                        // Reached only once every row has been written.
                        result = true;
                    }

                    finally
                    {
                        if (file != null)
                        {
                            file.Close();
                        }
                        if (limit_parm != null)
                        {
                            // The upload of the current part runs whether or not the loop
                            // completed.
                            partial_upload(gv, limit_parm, current_filename);
                        }
                    }

                    conn.Close();
                }
            }
            catch (Exception e)
            {
                // Failures of any kind are logged under the method name and give false.
                logging.UpdateLogError("pervasiveCmdExport - " + e.ToString());
                result = false;
            }
            return result;
        }

        //oracle functions
        public bool oracleCmdExport(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, Newtonsoft.Json.Linq.JObject limit_parm = null)
        {
            // Oracle version of the export, using the same connection strings as oracleCmd and the
            // same line format and splitting as the other exports.
            bool result = false;
            try
            {
                using (var conn = new OracleConnection())
                {
                    if (gv.useWindowsAuth.ToUpper().Equals("1"))
                    {
                        if (gv.DataSource.IndexOf("\\") > 0)
                        {
                            conn.ConnectionString = @"Data Source=" + gv.DataSource + ";Integrated Security=SSPI;Pooling=False;";
                        }
                        else
                        {
                            conn.ConnectionString = @"Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + gv.DataSource + ")(PORT=" + gv.DataSourcePort + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + gv.DBname + ")));Integrated Security=SSPI;Pooling=False;";
                        }
                    }
                    else
                    {
                        // Both outcomes of this test build the same TCP descriptor with User Id
                        // and Password.
                        if (gv.DataSource.IndexOf("\\") > 0)
                        {
                            conn.ConnectionString = @"Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + gv.DataSource + ")(PORT=" + gv.DataSourcePort + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + gv.DBname + ")));" +
                               " User Id=" + gv.DBUsername + ";Password=" + gv.DBPassword + ";Pooling=False;";
                        }
                        else
                        {
                            conn.ConnectionString = @"Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + gv.DataSource + ")(PORT=" + gv.DataSourcePort + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + gv.DBname + ")));" +
                               " User Id=" + gv.DBUsername + ";Password=" + gv.DBPassword + ";Pooling=False;";
                        }
                    }

                    OracleCommand cmd = conn.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    // The check runs before Open, so a blocked export returns false without
                    // connecting.
                    if (!timeout_restriction || isTimeoutLifted(gv))
                    {
                        cmd.CommandTimeout = 7200; //2 hours
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return false;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }

                    int var_count = 0;
                    if (input_variable != null)
                    {
                        var_count = input_variable.Length;
                    }

                    // Bound by position as in oracleCmd, so the order of input_variable has to
                    // follow the order of the placeholders.
                    for (int i = 0; i < var_count; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.Add(new OracleParameter(input_variable[i], DBNull.Value));
                        }
                        else
                        {
                            cmd.Parameters.Add(new OracleParameter(input_variable[i], input_value[i]));
                        }
                    }


                    // Needed before ExecuteReader; this connection is not pooled.
                    conn.Open();

                    StreamWriter file = new StreamWriter(filePath, true);

                    int cnt = 0;
                    int partial_cnt = 0;
                    string current_filename = filePath;
                    int limit = 0;
                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        // Only SCHEMA is rewritten here. Unlike in oracleCmd, SELECT 1 AS RES is
                        // sent as written.
                        if (sqlStatement.ToUpper().Equals("SCHEMA"))
                        {
                            cmd.CommandText = "SELECT owner || '.' || table_name AS res FROM all_tables";
                        }

                        using (var rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read())
                            {
                                string line = "";
                                for (int i = 0; i < rdr.FieldCount; i++)
                                {
                                    string value = rdr[i].ToString();

                                    //step1: special upload check
                                    if (i == 0 && filePath.ToUpper().Contains("FILETOBASE64"))
                                    {
                                        try
                                        {
                                            //read files saved as blob
                                            byte[] DownBytes = File.ReadAllBytes(value);
                                            value = Convert.ToBase64String(DownBytes);
                                        }
                                        catch (Exception e)
                                        {
                                            value = "";
                                            logging.UpdateLogError("FILETOBASE64 - " + e.ToString());
                                        }
                                    }

                                    // The managed Oracle driver returns RAW and BLOB columns as
                                    // byte[], which ToString shows as System.Byte[]; they are
                                    // written as Base64 instead.
                                    if (value.ToUpper().Equals("SYSTEM.BYTE[]"))
                                    {
                                        try
                                        {
                                            //Oracle Blob
                                            byte[] binaryData = (byte[])rdr[i];
                                            value = Convert.ToBase64String(binaryData);
                                        }
                                        catch (Exception) { }
                                    }

                                    //pipe passing issue
                                    value = value.Replace("|", "[pipe]");

                                    value = value.Replace("\n", "[newline]");
                                    value = value.Replace("\r", "[break]");
                                    if (i == 0)
                                    {
                                        line += value.Trim();
                                    }
                                    else
                                    {
                                        line = line + "|" + value.Trim();
                                    }
                                }

                                if (line != "")
                                {
                                    cnt++;
                                    if (limit > 0 && cnt > limit)
                                    {
                                        cnt = 1; //reset to one
                                        partial_cnt++;
                                        if (file != null)
                                        {
                                            file.Close();
                                        }

                                        partial_upload(gv, limit_parm, current_filename);
                                        //increment filename
                                        current_filename = inc_filename(filePath, partial_cnt);
                                        file = new StreamWriter(current_filename, true);
                                    }
                                    file.WriteLine(line);
                                }
                            }
                        }

                        // Set only after the reader has been read to the end.
                        result = true;
                    }

                    finally
                    {
                        if (file != null)
                        {
                            file.Close();
                        }
                        if (limit_parm != null)
                        {
                            // The last part is uploaded whether the loop ended normally or by an
                            // exception.
                            partial_upload(gv, limit_parm, current_filename);
                        }
                    }

                    conn.Close();
                }
            }
            catch (SqlException e)
            {
                logging.UpdateLogError("oracleCmdExport - " + e.ToString());
                result = false;
            }
            return result;
        }

        //sql functions

        public DataSet ConnectToSql(GVariables gv, string cmdType, string sqlStatement, string[] input_variable, string[] input_value)
        {
            // Restricted by default: passing true means the 60-second timeout and the blackout
            // rule apply outside the lifted window.
            return ConnectToSqlTimeout(gv, cmdType, sqlStatement, input_variable, input_value, true);
        }
        public DataSet ConnectToSqlTimeout(GVariables gv, string cmdType, string sqlStatement, string[] input_variable, string[] input_value, bool timeout_restriction)
        {
            // Stays null when the chosen engine method returns null or when anything throws here.
            DataSet ds = null;
            try
            {
                // DBtype is upper-cased before each comparison, so postgresqlssl and PostgreSQLSSL
                // both select the SSL PostgreSQL path. A null DBtype throws on ToUpper, and the
                // catch logs it and returns null.
                if (gv.DBtype.ToUpper().Equals("MYSQL"))
                {
                    ds = mySqlCmd(gv, cmdType, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("FILEODBC"))
                {
                    // FILEODBC drops cmdType and timeout_restriction, because odbcCmd takes
                    // neither.
                    ds = odbcCmd(gv, sqlStatement, input_variable, input_value);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB0710")) //version 7.10
                {
                    // Advantage calls receive no cmdType; each Advantage type string goes to its
                    // own helper field.
                    ds = adv0710.advantageCmd(gv, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB0800")) //version 8.0
                {
                    ds = adv0800.advantageCmd(gv, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1000")) //version 10.0
                {
                    ds = adv1000.advantageCmd(gv, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1010")) //version 10.1
                {
                    ds = adv1010.advantageCmd(gv, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1110")) //version 11.0
                {
                    ds = adv1110.advantageCmd(gv, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("POSTGRESQL"))
                {
                    ds = postgreCmd(gv, cmdType, sqlStatement, input_variable, input_value, false, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("POSTGRESQLSSL"))
                {
                    ds = postgreCmd(gv, cmdType, sqlStatement, input_variable, input_value, true, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("MSSQL"))
                {
                    ds = sqlCmd(gv, cmdType, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("PERVASIVESQL"))
                {
                    ds = pervasiveCmd(gv, cmdType, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else if (gv.DBtype.ToUpper().Equals("ORACLE"))
                {
                    ds = oracleCmd(gv, cmdType, sqlStatement, input_variable, input_value, timeout_restriction);
                }
                else
                {
                    // Any unmatched type, including an empty string, goes to the SQL Server path.
                    ds = sqlCmd(gv, cmdType, sqlStatement, input_variable, input_value, timeout_restriction);
                }
            }
            catch (Exception e)
            {
                // Exceptions that escape an engine method, such as non-SqlException errors from
                // sqlCmd, are logged here, and ds stays null.
                logging.UpdateLogError("ConnectToSql - " + e.ToString());
            }
            return ds;
        }

        //sql export
        public bool sqlExport(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value, string filePath, Newtonsoft.Json.Linq.JObject limit_parm = null)
        {
            // Restricted by default, like ConnectToSql; limit_parm is passed through unchanged.
            return sqlExportTimeout(gv, sqlStatement, input_variable, input_value, filePath, true, limit_parm);
        }

        public bool sqlExportTimeout(GVariables gv, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, Newtonsoft.Json.Linq.JObject limit_parm = null)
        {
            bool result = false;

            try
            {
                // Same case-insensitive type strings as ConnectToSqlTimeout. The FILEODBC export
                // does take timeout_restriction, unlike odbcCmd.
                if (gv.DBtype.ToUpper().Equals("MYSQL"))
                {
                    result = mySqlCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("FILEODBC"))
                {
                    result = odbcCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB0710"))
                {
                    result = adv0710.advantageCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB0800"))
                {
                    result = adv0800.advantageCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1000"))
                {
                    result = adv1000.advantageCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1010"))
                {
                    result = adv1010.advantageCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1110"))
                {
                    result = adv1110.advantageCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("POSTGRESQL"))
                {
                    result = postgreCmdExport(gv, sqlStatement, input_variable, input_value, filePath, false, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("POSTGRESQLSSL"))
                {
                    result = postgreCmdExport(gv, sqlStatement, input_variable, input_value, filePath, true, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("MSSQL"))
                {
                    result = sqlCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("PERVASIVESQL"))
                {
                    result = pervasiveCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (gv.DBtype.ToUpper().Equals("ORACLE"))
                {
                    result = oracleCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else
                {
                    // Unmatched types export through SQL Server.
                    result = sqlCmdExport(gv, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }

            }
            catch (Exception e)
            {
                // Exceptions that escape an engine export, such as file errors from sqlCmdExport,
                // are logged here, and result stays false.
                logging.UpdateLogError("sqlExport - " + e.ToString());
            }
            return result;
        }

        public void setAdvantageVersionDll(GVariables gv)
        {
            // Copies the versioned Advantage files for gv.DBtype over the fixed names
            // Advantage.Data.Provider.dll, ace32.dll and axcws32.dll in the application folder,
            // overwriting any existing copies. For any other DBtype, nothing is copied.
            try
            {
                if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB0710"))
                {
                    // Only the provider file's existence is checked. The copies run in order, so
                    // if a later copy throws, the earlier ones stay in place and the error is
                    // logged.
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV07.1.dll"))
                    {
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV07.1.dll", AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.Provider.dll", true);

                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "ace32_v7.dll", AppDomain.CurrentDomain.BaseDirectory + "ace32.dll", true);
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "axcws32_v7.dll", AppDomain.CurrentDomain.BaseDirectory + "axcws32.dll", true);
                    }
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB0800"))
                {
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV08.0.dll"))
                    {
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV08.0.dll", AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.Provider.dll", true);

                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "ace32_v8.dll", AppDomain.CurrentDomain.BaseDirectory + "ace32.dll", true);
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "axcws32_v8.dll", AppDomain.CurrentDomain.BaseDirectory + "axcws32.dll", true);
                    }
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1000"))
                {
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV10.0.dll"))
                    {
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV10.0.dll", AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.Provider.dll", true);

                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "ace32_v10.dll", AppDomain.CurrentDomain.BaseDirectory + "ace32.dll", true);
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "axcws32_v10.dll", AppDomain.CurrentDomain.BaseDirectory + "axcws32.dll", true);
                    }
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1010"))
                {
                    // ADVANTAGEDB1010 has its own provider file but reuses the _v10 native files
                    // that ADVANTAGEDB1000 also uses.
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV10.1.dll"))
                    {
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV10.1.dll", AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.Provider.dll", true);

                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "ace32_v10.dll", AppDomain.CurrentDomain.BaseDirectory + "ace32.dll", true);
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "axcws32_v10.dll", AppDomain.CurrentDomain.BaseDirectory + "axcws32.dll", true);
                    }
                }
                else if (gv.DBtype.ToUpper().Equals("ADVANTAGEDB1110"))
                {
                    // ADVANTAGEDB1110 copies the provider file named V11.1 together with the _v11
                    // native files.
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV11.1.dll"))
                    {
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.ProviderV11.1.dll", AppDomain.CurrentDomain.BaseDirectory + "Advantage.Data.Provider.dll", true);

                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "ace32_v11.dll", AppDomain.CurrentDomain.BaseDirectory + "ace32.dll", true);
                        File.Copy(AppDomain.CurrentDomain.BaseDirectory + "axcws32_v11.dll", AppDomain.CurrentDomain.BaseDirectory + "axcws32.dll", true);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors from any copy are logged and not rethrown, so callers get no sign of
                // failure.
                logging.UpdateLogError("setAdvantageVersionDll - " + e.ToString());
            }
        }

        public bool isTimeoutLifted(GVariables gv)
        {
            // Times are compared as HHmm integers, so 09:05 is 905 and 23:30 is 2330.
            // timeout_lifted_start_h and timeout_lifted_end_h have to be given in that form.
            bool result = false;
            // A start above the end means the window crosses midnight. Example with start 2200 and
            // end 600: at 23:30 (2330) or 05:45 (545) the limit is lifted, and at 14:00 (1400) it
            // is not.
            if ((gv.timeout_lifted_start_h) > (gv.timeout_lifted_end_h))
            {
                if ((Convert.ToInt32(DateTime.Now.ToString("HHmm")) >= gv.timeout_lifted_start_h) || (Convert.ToInt32(DateTime.Now.ToString("HHmm")) <= gv.timeout_lifted_end_h))
                {
                    result = true;
                }
            }
            // A start below the end is an ordinary window, inclusive at both ends: start 800 and
            // end 1700 lift the limit from 08:00 through 17:00. Equal start and end match neither
            // branch, so the limit is never lifted.
            if ((gv.timeout_lifted_start_h) < (gv.timeout_lifted_end_h))
            {
                if ((Convert.ToInt32(DateTime.Now.ToString("HHmm")) >= gv.timeout_lifted_start_h) && (Convert.ToInt32(DateTime.Now.ToString("HHmm")) <= gv.timeout_lifted_end_h))
                {
                    result = true;
                }
            }

            return result;
        }


        /// <summary>
        /// Builds a part name by putting "_" and the counter between the base name and the
        /// extension, so "export.txt" with counter 2 gives "export_2.txt", in the first file's
        /// folder.
        /// </summary>
        public string inc_filename(string input, int counter)
        {
            string fname, extn;
            FileInfo fi = new FileInfo(input);
            extn = fi.Extension;
            // Extension includes its dot, and only the last dot counts: a.b.txt with counter 1
            // gives a.b_1.txt, and a name with no extension such as export gives export_1. The
            // export methods pass counters from 1 upward, so the first file keeps its plain name.
            fname = fi.Name.Substring(0, (fi.Name.Length - fi.Extension.Length)) + "_" + counter.ToString() + extn;

            // fi.DirectoryName keeps the part in the first file's folder; FileInfo resolves a
            // relative input against the current directory.
            return Path.Combine(fi.DirectoryName, fname);
        }

        /// <summary>
        /// Uploads one finished part file and then deletes the local copy. The caller has to close
        /// the writer first, or the file may still be locked or not fully flushed. A missing file
        /// returns false and nothing is uploaded. A part whose upload fails is kept, and the
        /// "uploaded_log" entry is written only on success.
        /// </summary>
        public bool partial_upload(GVariables gv, Newtonsoft.Json.Linq.JObject limit_parm, string current_filename)
        {
            bool result = false;
            if (File.Exists(current_filename))
            {
                FileInfo fi = new FileInfo(current_filename);
                // Only the exact lower-case text sftp selects SFTP, with host, port, user,
                // password and remote folder all taken from gv. Any other upload_type goes to S3,
                // using the bucket, sub bucket and region from limit_parm and passing the file's
                // bare name.
                if (limit_parm["upload_type"].ToString().Equals("sftp"))
                {
                    result = s3f.uploadSftp(gv.s3_sftp_host, gv.s3_sftp_port, gv.s3_sftp_user, gv.s3_sftp_pass, gv.s3_sftp_remote_path, current_filename);
                }
                else
                {
                    string bucket_name = limit_parm["s3_bucket"].ToString();
                    string sub_bucket_name = limit_parm["s3_sub_bucket"].ToString();
                    string s3_region = limit_parm["s3_region"].ToString();
                    result = s3f.uploadS3(gv, current_filename, fi.Name, bucket_name, sub_bucket_name, s3_region, false);
                }
                //logging
                if (result)
                {
                    // The bare file name, not the full path, is passed to logging.writeFile along
                    // with the path held in uploaded_log.
                    logging.writeFile(limit_parm["uploaded_log"].ToString(), fi.Name, true);
                }
                // A delete failure is logged but does not change the result, so the caller still
                // sees true while the file remains on disk.
                try
                {
                    if (result)
                    {
                        File.Delete(current_filename);
                    }
                }
                catch (Exception e)
                {
                    logging.UpdateLogError("partial_upload: " + e.ToString());
                }
            }

            return result;
        }
    }
}
