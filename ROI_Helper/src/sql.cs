/*
 * Runs one SQL statement against one of several database engines and writes each returned row as
 * one pipe-separated line in a local text file. sqlExport reads conn_info.db_type and calls the
 * matching exporter. Each exporter builds a connection string, picks a command timeout through
 * isTimeoutLifted or refuses when blackout_block is set, binds string parameters, and streams rows
 * into the file. When limit_parm is given, output is split into parts of result_limit rows. Each
 * full part is closed and handed to partial_upload, which uploads it, records its name and deletes
 * it, and inc_filename names the next part. The last part is uploaded after reading ends, and that
 * upload's result decides the exporter's return value.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Data.Odbc;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using Npgsql;
using Pervasive.Data.SqlClient;
using Oracle.ManagedDataAccess.Client;
using Advantage.Data.Provider;

namespace ROI_Helper
{
    /// <summary>
    /// Only static methods and no fields, so no state is shared between calls. Each export owns its
    /// own connection, command, writer and row counters from start to finish.
    /// </summary>
    class sql
    {
        /// <summary>
        /// Exports a MySQL result set to filePath. It returns true only when every row was read
        /// and, with limit_parm, the last part was uploaded. It returns false when a blackout
        /// refuses the run, and false after logging any exception.
        /// </summary>
        internal static bool mySqlCmdExport(JumpStartClient.ConnInfo conn_info, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, JObject limit_parm = null)
        {
            bool _return = false;

            try
            {
                // Every field is inserted into the string as it is. Allow User Variables=True lets
                // the statement use MySQL session variables such as @x next to the named
                // parameters bound below.
                string connectionString =
              "database=" + conn_info.db_name + ";server="+conn_info.data_source+";Port= "+conn_info.data_source_port+";password="+conn_info.db_password+";User Id="+conn_info.db_username+";"+"Allow User Variables=True;";

                using (MySqlConnection con = new MySqlConnection(connectionString))
                {
                    // The command is created and fully configured, with timeout and parameters,
                    // before the connection is opened at the end of this block.
                    MySqlCommand cmd = con.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    // Timeout rule shared by all exporters. With no restriction, or inside the
                    // lifted hours, a query may run 7200 seconds. Otherwise it gets 60 seconds, or
                    // none at all when blackout_block is set. That early return happens before the
                    // writer is created, so no file is touched, and the using block still disposes
                    // the connection.
                    if (!timeout_restriction || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h))
                    {
                        cmd.CommandTimeout = 7200;
                    }
                    else
                    {
                        if (conn_info.blackout_block)
                        {
                            return false;
                        }
                        else
                        {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    // A null input_variable means no parameters. Otherwise input_value must have
                    // at least as many entries as input_variable, and the entries pair up by
                    // index.
                    int input_length = 0;
                    if (input_variable != null)
                    {
                        input_length = input_variable.Length;
                    }
                    for (var i = 0; i < input_length; i++)
                    {
                        // The exact text "DBNull.Value" is the only way to bind a database NULL.
                        // Any other string, including an empty one, is bound as that string.
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);
                        }
                        else
                        {
                            // Every value is bound as a string, so any conversion to the column's
                            // type is left to the provider or the server.
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }
                    con.Open();

                    // The second argument opens the file for appending. A file already at filePath
                    // keeps its old lines, and the new rows follow them.
                    StreamWriter writer = new StreamWriter(filePath, true);

                    // counter holds the number of rows in the part being written. section holds
                    // the number of extra parts started after the base file. send_filename is the
                    // file currently open for writing, and it starts as filePath itself.
                    int counter = 0, section = 0;
                    string send_filename = filePath;
                    int limit = 0;


                        if (limit_parm != null)
                        {
                            // result_limit is read as text and converted to an integer. Zero or a
                            // negative value turns splitting off, and the upload still happens
                            // once in the finally block. A missing key or non-numeric text throws,
                            // which the outer catch logs as a failure.
                            limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                        }
              
                try
                {
                    using (MySqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // The row is built by joining each field's ToString with "|". A NULL
                            // field reads as DBNull, whose text is empty, so it shows as nothing
                            // between two separators. Field text is written unchanged here.
                            string temp = "";
                            for (int LoopCount = 0; LoopCount < reader.FieldCount; LoopCount++)
                            {
                                if (LoopCount == 0)
                                {
                                   temp += reader[LoopCount].ToString();
                                }
                                else
                                {
                                  temp += "|" + reader[LoopCount].ToString();
                                }
                            }

                            // A row is skipped and not counted only when its whole joined text is
                            // empty. That happens with a single column holding NULL or an empty
                            // value. With two or more columns, the separator alone makes the line
                            // non-empty.
                            if (temp != "")
                            {
                                // Worked example with limit 3: rows 1 to 3 go to export.txt. At
                                // row 4 the counter becomes 4, which is more than 3, so it is
                                // reset to 1, section becomes 1, export.txt is closed and
                                // uploaded, and row 4 becomes the first line of export_1.txt.
                                // Every part but the last holds exactly limit rows.
                                counter++;
                                if (limit > 0 && counter > limit)
                                {
                                    counter = 1;
                                    section++;
                                    if (writer != null)
                                    {
                                        // The writer is closed before the upload, so all buffered
                                        // lines are on disk when partial_upload reads the file.
                                        writer.Close();
                                    }
                                    // The result of this mid-stream upload does not affect
                                    // _return. Only the final part's upload in the finally block
                                    // can turn a completed read into false.
                                    partial_upload(conn_info, limit_parm, send_filename);
                                    send_filename = inc_filename(filePath, section);
                                    writer = new StreamWriter(send_filename, true);
                                }
                                writer.WriteLine(temp);
                            }
                        }
                    }
                        // Reached only when the reader loop ends without an exception. The finally
                        // block can still reset this to false.
                        _return = true;
    }
                finally
                {
                    // The writer is closed on both success and failure, so buffered lines are
                    // flushed before the final upload. It may already have been closed by a split
                    // and then replaced, so this closes the part currently open.
                    if (writer != null)
                    {
                        writer.Close();
                    }
                    // The last part is uploaded even when reading failed partway, so rows already
                    // written are delivered and the local file is removed. A failed upload keeps
                    // the file and fails the export. Without a limit_parm, the single output file
                    // stays on disk.
                    if (limit_parm != null)
                    {
                        if (!partial_upload(conn_info, limit_parm, send_filename))
                        {
                            _return = false;
                        }
                    }
                }
  
                       // The using block would also dispose the connection. An exception thrown
                       // from the reader, the writer or the finally block skips this line and goes
                       // to the outer catch.
                       con.Close();
                }
            }
            catch (System.Exception e)
            {
                // The full exception text is logged with the method's name in front, and the
                // export is reported as failed.
                ErrorLog.UpdateLogError("mySqlCmdExport - " + e.ToString());
                _return = false;
            }

            return _return;
        }

        /// <summary>
        /// SQL Server exporter, also used by sqlExport for any unrecognised db_type. Only
        /// SqlException is caught here. Any other exception, such as a file error or a bad
        /// result_limit, leaves this method and is logged by sqlExport when called through it.
        /// </summary>
        internal static bool sqlCmdExport(JumpStartClient.ConnInfo conn_info, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, JObject limit_parm=null)
        {
            bool _return = false;

            try
            {
                using (var con = new SqlConnection())
                {
                    // Integrated security is chosen only when use_windows_auth, upper-cased, is
                    // exactly "1". Any other text uses the SQL login branch with db_username and
                    // db_password.
                    if (conn_info.use_windows_auth.ToUpper().Equals("1"))
                    {
                        // A backslash after the first character marks "host\instance", which is
                        // addressed by name with no port. A plain host gets SQL Server's
                        // "host,port" form. For example, host "db" with port 1433 becomes "Data
                        // Source=db,1433".
                        if (conn_info.data_source.IndexOf("\\") > 0)//named instance server
                        {
                        con.ConnectionString = "Data Source=" + conn_info.data_source + ";" + "Initial Catalog=" + conn_info.db_name + ";" + "Integrated Security=SSPI;";
                        }
                        else
                        {
                        con.ConnectionString = "Data Source=" + conn_info.data_source + "," + conn_info.data_source_port + ";" + "Initial Catalog=" + conn_info.db_name + ";" + "Integrated Security=SSPI;";
                        }
                    }
                    else
                    {
                        if (conn_info.data_source.IndexOf("\\") > 0)//named instance server
                        {
                        // The named-instance case again, but logging in with an explicit user ID
                        // and password instead of the Windows identity.
                        con.ConnectionString = "Data Source=" + conn_info.data_source + ";" + "Initial Catalog=" + conn_info.db_name + ";" + "User ID=" + conn_info.db_username + ";Password=" + conn_info.db_password + ";Trusted_Connection=False;";
                        }
                        else
                        {
                        con.ConnectionString = "Data Source=" + conn_info.data_source + "," + conn_info.data_source_port + ";" + "Initial Catalog=" + conn_info.db_name + ";" + "User ID=" + conn_info.db_username + ";Password=" + conn_info.db_password + ";Trusted_Connection=False;";
                        }
                    }
                    SqlCommand cmd = con.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    if (!timeout_restriction || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h)) {
                        cmd.CommandTimeout = 7200;
                    } else {
                        if (conn_info.blackout_block) {
                            return false;
                        } else {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int input_length = 0;
                    if (input_variable != null)
                    {
                        input_length = input_variable.Length;
                    }
                    for (var i = 0; i < input_length; i++)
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
                    con.Open();

                    StreamWriter writer = new StreamWriter(filePath, true);

                    int counter = 0, section = 0;
                    string send_filename = filePath;
                    int limit = 0;


                if (limit_parm != null)
                {
                    limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                }
                    try
                    {
                        using (SqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string temp = "";
                                for (int LoopCount = 0; LoopCount < reader.FieldCount; LoopCount++)
                                {
                                    // Each field is turned into text first. A binary column's
                                    // ToString is the type name "System.Byte[]", detected here
                                    // ignoring case, and is then cast back to bytes and decoded as
                                    // UTF-8. If the cast fails, for example when a text column
                                    // literally holds that word, the error is ignored and the text
                                    // stays as it was.
                                    string res = reader[LoopCount].ToString();

                                    if (res.ToUpper().Equals("SYSTEM.BYTE[]"))
                                    {
                                        try {
                                            byte[] array = (byte[])reader[LoopCount];
                                            res =
                                            Encoding.UTF8.GetString(array, 0, array.Length);
                                        } catch (Exception) { }
                                    }

                                    // Separators and line breaks are replaced with visible
                                    // markers, so each row stays on one line and keeps its column
                                    // count. Pipes are replaced first, then LF, then CR. "a|b\r\n"
                                    // becomes "a[pipe]b[break][newline]".
                                    res = res.Replace("|", "[pipe]");
                                    res = res.Replace("\n", "[newline]");
                                    res = res.Replace("\r", "[break]");

                                    if (LoopCount == 0)
                                    {
                                        temp += res;
                                    }
                                    else
                                    {
                                        temp += "|" + res;
                                    }
                                }


                                if (temp != "")
                                {
                                    // The part-splitting rule is the same as in mySqlCmdExport.
                                    // Rows are counted only when their joined text is not empty.
                                    counter++;
                                    if (limit > 0 && counter > limit)
                                    {
                                        counter = 1;
                                        section++;
                                        if (writer != null)
                                        {
                                            writer.Close();
                                        }
                                        partial_upload(conn_info, limit_parm, send_filename);
                                        send_filename = inc_filename(filePath, section);
                                        writer = new StreamWriter(send_filename, true);
                                    }
                                    writer.WriteLine(temp);
                                }
                            }
                        }
                        _return = true;
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                        }
                        // With limit_parm, the last part is uploaded even after a failed read. A
                        // failed upload makes the export return false.
                        if (limit_parm != null)
                        {
                            if (!partial_upload(conn_info, limit_parm, send_filename))
                            {
                                _return = false;
                            }
                        }
                    }


                    // Reached only when no exception escaped the inner try and finally. Otherwise
                    // the using block disposes the connection while the exception travels outward.
                    con.Close();
                }

            }
            catch (SqlException e)
            {
                ErrorLog.UpdateLogError("sqlCmdExport - " + e.ToString());
                _return = false;
            }

            return _return;
        }

        /// <summary>
        /// ODBC exporter. Besides normal SQL, the exact statement "SCHEMA", ignoring case, lists
        /// table names instead of running a query.
        /// </summary>
        internal static bool odbcCmdExport(JumpStartClient.ConnInfo conn_info, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, JObject limit_parm = null)
        {
            bool _return = false;

            try
            {
                string db_name = conn_info.db_name;
                // Only db_name is used, as the name of a configured data source. Host, port and
                // credentials in conn_info are not part of this connection string.
                string connectionString = "DSN=" + db_name + ";";

                using (OdbcConnection con = new OdbcConnection(connectionString))
                {
                    // The .NET ODBC provider binds parameters by position to "?" markers, so the
                    // order of input_variable matters and the names themselves do not.
                    OdbcCommand cmd = new OdbcCommand(sqlStatement, con);
                    if (!timeout_restriction || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h))
                    {
                        cmd.CommandTimeout = 7200;
                    }
                    else
                    {
                        if (conn_info.blackout_block) {
                            return false;
                        } else {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int input_length = 0;
                    if (input_variable != null)
                    {
                        input_length = input_variable.Length;
                    }
                    for (var i = 0; i < input_length; i++)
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
                    con.Open();

                    StreamWriter writer = new StreamWriter(filePath, true);

                    int counter = 0, section = 0;
                    string send_filename = filePath;
                    int limit = 0;


                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        // The SCHEMA path takes table names from the connection's TABLES schema
                        // collection and writes one name per line to the base file. It skips the
                        // row counter, so a list is never split, and with limit_parm it is
                        // uploaded as one part in the finally block.
                        if (sqlStatement.ToUpper().Equals("SCHEMA"))
                        {
                            using (DataTable tb = con.GetSchema("TABLES"))
                            {
                                foreach (DataRow row in tb.Rows)
                                {
                                    writer.WriteLine(row["TABLE_NAME"].ToString());
                                }
                            }
                        }
                        else
                        {
                            using (OdbcDataReader reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    string temp = "";
                                    for (int LoopCount = 0; LoopCount < reader.FieldCount; LoopCount++)
                                    {
                                        if (LoopCount == 0)
                                        {
                                            // Pipes, CR and LF inside a field become spaces, and
                                            // the field is then trimmed. "  a|b\r\n" becomes "a
                                            // b". Unlike the SQL Server exporter, the original
                                            // characters cannot be recovered from the output.
                                            temp += reader[LoopCount].ToString().Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
                                        }
                                        else
                                        {
                                            temp += "|" + reader[LoopCount].ToString().Replace("|", " ").Replace("\r", " ").Replace("\n", " ").Trim();
                                        }
                                    }
                                    // A row of blank fields survives this check when it has two or
                                    // more columns, because the separators remain.
                                    if (temp != "")
                                    {

                                        counter++;
                                        if (limit > 0 && counter > limit)
                                        {
                                            counter = 1;
                                            section++;
                                            if (writer != null)
                                            {
                                                writer.Close();
                                            }
                                            partial_upload(conn_info,limit_parm,send_filename);
                                            send_filename = inc_filename(filePath,section);
                                            writer = new StreamWriter(send_filename,true);
                                        }
                                        writer.WriteLine(temp);
                                    }
                                }
                            }
                        }
                        _return = true;
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                        }
                        if (limit_parm != null)
                        {
                            if (!partial_upload(conn_info,limit_parm,send_filename))
                            {
                                _return = false;
                            }
                        }
                    }


                }

            }
            catch (Exception e)
            {
                ErrorLog.UpdateLogError("odbcCmdExport - " + e.ToString());
                _return = false;
            }

            return _return;
        }

        /// <summary>
        /// PostgreSQL exporter. Unlike the others, it takes ssl_enable before timeout_restriction.
        /// sqlExport passes true only for the POSTGRESQLSSL type.
        /// </summary>
        internal static bool postgreCmdExport(JumpStartClient.ConnInfo conn_info, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool ssl_enable, bool timeout_restriction, JObject limit_parm=null)
        {
            bool _return = false;
            string connectionString = "";

            // The connection string is built outside the try, so only the code from the using
            // block onwards is covered by the catch. The CommandTimeout=3600 in the string is a
            // default that the per-command timeout set below replaces. Pooling=false opens a new
            // physical connection on every call.
            if (ssl_enable)
            {
                // SslMode=Require makes the connection encrypted, and Trust Server
                // Certificate=true accepts the server's certificate without validating it.
                connectionString = "Server=" + conn_info.data_source + ";Port=" + conn_info.data_source_port + ";User Id= " + conn_info.db_username + ";Password=" + conn_info.db_password + ";Database=" + conn_info.db_name + ";CommandTimeout=3600;Pooling=false;SslMode=Require;Trust Server Certificate=true;";
            }
            else
            {
                connectionString = "Server=" + conn_info.data_source + ";Port=" + conn_info.data_source_port + ";User Id= " + conn_info.db_username + ";Password=" + conn_info.db_password + ";Database=" + conn_info.db_name + ";CommandTimeout=3600;Pooling=false;";
            }


            try
            {
                using (NpgsqlConnection con = new NpgsqlConnection(connectionString))
                {
                    NpgsqlCommand cmd = con.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    if (!timeout_restriction || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h))
                    {
                        cmd.CommandTimeout = 7200;
                    }
                    else
                    {
                        if (conn_info.blackout_block) {
                            return false;
                        } else {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int input_length = 0;
                    if (input_variable != null)
                    {
                        input_length = input_variable.Length;
                    }
                    for (var i = 0; i < input_length; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            cmd.Parameters.AddWithValue(input_variable[i], DBNull.Value);
                        }
                        else
                        {
                            // Npgsql binds these by the names given in input_variable, so each
                            // name must match a parameter placeholder in the statement.
                            cmd.Parameters.AddWithValue(input_variable[i], input_value[i]);
                        }
                    }
                    con.Open();

                    StreamWriter writer = new StreamWriter(filePath, true);

                    int counter = 0, section = 0;
                    string send_filename = filePath;
                    int limit = 0;


                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    // Same read, split and upload flow as mySqlCmdExport. Field text is written
                    // without escaping.
                    try
                    {
                        using (NpgsqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string temp = "";
                                for (int LoopCount = 0; LoopCount < reader.FieldCount; LoopCount++)
                                {
                                    if (LoopCount == 0)
                                    {
                                        temp += reader[LoopCount].ToString();
                                    }
                                    else
                                    {
                                        temp += "|" + reader[LoopCount].ToString();
                                    }
                                }

                                if (temp != "")
                                {

                                    counter++;
                                    if (limit > 0 && counter > limit)
                                    {
                                        counter = 1;
                                        section++;
                                        if (writer != null)
                                        {
                                            writer.Close();
                                        }
                                        partial_upload(conn_info, limit_parm, send_filename);
                                        send_filename = inc_filename(filePath, section);
                                        writer = new StreamWriter(send_filename, true);
                                    }
                                    writer.WriteLine(temp);
                                }
                            }
                        }
                        _return = true;
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                        }
                        if (limit_parm != null)
                        {
                            if (!partial_upload(conn_info, limit_parm, send_filename))
                            {
                                _return = false;
                            }
                        }
                    }



                    con.Close();
                }
            }
            catch (Exception e)
            {
                ErrorLog.UpdateLogError("postgreCmdExport - " + e.ToString());
                _return = false;
            }

            return _return;
        }

        /// <summary>
        /// Pervasive exporter using the Psql provider, with a "Database Name" key and pooling
        /// turned off. Apart from that, the flow matches the MySQL exporter step for step.
        /// </summary>
        internal static bool pervasiveCmdExport(JumpStartClient.ConnInfo conn_info, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, JObject limit_parm=null)
        {
            bool _return = false;

            // The connection string is built before the try, like the PostgreSQL exporter, and
            // holds host, port, login and database from conn_info.
            string connectionString = "Server=" + conn_info.data_source + ";Port=" + conn_info.data_source_port + ";User ID= " + conn_info.db_username + ";Password=" + conn_info.db_password + ";Database Name=" + conn_info.db_name + ";Pooling=false;";


            try
            {
                using (PsqlConnection con = new PsqlConnection(connectionString))
                {
                    PsqlCommand cmd = con.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    if (!timeout_restriction || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h))
                    {
                        cmd.CommandTimeout = 7200;
                    }
                    else
                    {
                        if (conn_info.blackout_block) {
                            return false;
                        } else {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int input_length = 0;
                    if (input_variable != null)
                    {
                        input_length = input_variable.Length;
                    }
                    for (var i = 0; i < input_length; i++)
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
                    con.Open();

                    StreamWriter writer = new StreamWriter(filePath, true);

                    int counter = 0, section = 0;
                    string send_filename = filePath;
                    int limit = 0;


                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        // The same row loop as the other exporters: fields are joined with "|" and
                        // written unchanged, and empty lines are skipped.
                        using (PsqlDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string temp = "";
                                for (int LoopCount = 0; LoopCount < reader.FieldCount; LoopCount++)
                                {
                                    if (LoopCount == 0)
                                    {
                                        temp += reader[LoopCount].ToString();
                                    }
                                    else
                                    {
                                        temp += "|" + reader[LoopCount].ToString();
                                    }
                                }

                                if (temp != "")
                                {

                                    counter++;
                                    if (limit > 0 && counter > limit)
                                    {
                                        counter = 1;
                                        section++;
                                        if (writer != null)
                                        {
                                            writer.Close();
                                        }
                                        partial_upload(conn_info, limit_parm, send_filename);
                                        send_filename = inc_filename(filePath, section);
                                        writer = new StreamWriter(send_filename, true);
                                    }
                                    writer.WriteLine(temp);
                                }
                            }
                        }
                        _return = true;
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                        }
                        // The last part's upload result is the only upload outcome that reaches
                        // the return value.
                        if (limit_parm != null)
                        {
                            if (!partial_upload(conn_info, limit_parm, send_filename))
                            {
                                _return = false;
                            }
                        }
                    }




                    con.Close();
                }
            }
            catch (Exception e)
            {
                ErrorLog.UpdateLogError("pervasiveCmdExport - " + e.ToString());
                _return = false;
            }

            return _return;
        }

        /// <summary>
        /// Oracle exporter. It picks one of three connection strings, binds parameters, and has its
        /// own SCHEMA shortcut that still goes through the normal row loop.
        /// </summary>
        internal static bool oracleCmdExport(JumpStartClient.ConnInfo conn_info, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, JObject limit_parm=null)
        {
            bool _return = false;

            try
            {
                using (var con = new OracleConnection())
                {
                    if (conn_info.use_windows_auth.ToUpper().Equals("1"))
                    {
                        // A backslash after the first character of the data source selects the
                        // branch without a port. A plain host here, and both credential branches
                        // below, build the same descriptor, with host, port and db_name used as
                        // the service name.
                        if (conn_info.data_source.IndexOf("\\") > 0)//named instance server
                        {
                            // Only this branch passes the data source as it is. It expects it to
                            // already be something Oracle can resolve, such as an alias, and takes
                            // no port.
                            con.ConnectionString = "Data Source=" + conn_info.data_source + ";Integrated Security=SSPI;Pooling=False;";
                        }
                        else
                        {
                            con.ConnectionString = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + conn_info.data_source + ")(PORT=" + conn_info.data_source_port + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + conn_info.db_name + ")));Integrated Security=SSPI;Pooling=False;";
                        }
                    }
                    else
                    {
                        if (conn_info.data_source.IndexOf("\\") > 0)//named instance server
                        {
                            con.ConnectionString = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST=" + conn_info.data_source + ")(PORT=" + conn_info.data_source_port + ")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME=" + conn_info.db_name + "))); User Id=" + conn_info.db_username + ";Password=" + conn_info.db_password + ";Pooling=False;";
                        } else {
                            con.ConnectionString = "Data Source=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST="+conn_info.data_source+")(PORT="+conn_info.data_source_port+")))(CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME="+conn_info.db_name+"))); User Id=" + conn_info.db_username + ";Password=" + conn_info.db_password + ";Pooling=False;";
                        }
                    }

                    OracleCommand cmd = con.CreateCommand();
                    cmd.CommandText = sqlStatement;
                    if (!timeout_restriction || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h))
                    {
                        cmd.CommandTimeout = 7200;
                    }
                    else
                    {
                        if (conn_info.blackout_block) {
                            return false;
                        } else {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int input_length = 0;
                    if (input_variable != null)
                    {
                        input_length = input_variable.Length;
                    }
                    for (var i = 0; i < input_length; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            // ODP.NET binds parameters by position unless BindByName is set, which
                            // it is not here. So the order of input_variable must follow the order
                            // of the placeholders in the statement.
                            cmd.Parameters.Add(new OracleParameter(input_variable[i], DBNull.Value));
                        }
                        else
                        {
                            cmd.Parameters.Add(new OracleParameter(input_variable[i], input_value[i]));
                        }
                    }
                    con.Open();

                    StreamWriter writer = new StreamWriter(filePath, true);

                    int counter = 0, section = 0;
                    string send_filename = filePath;
                    int limit = 0;


                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        // The text "SCHEMA", ignoring case, is replaced by a query listing
                        // "owner.table" for every table the login can see. Unlike the ODBC path,
                        // these rows are counted and split into parts like any other result.
                        // Parameters already bound stay attached to the command.
                        if (sqlStatement.ToUpper().Equals("SCHEMA"))
                        {
                            cmd.CommandText = "SELECT owner || '.' || table_name AS res FROM all_tables";
                        }
                        using (OracleDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string temp = "";
                                for (int LoopCount = 0; LoopCount < reader.FieldCount; LoopCount++)
                                {
                                    if (LoopCount == 0)
                                    {
                                        temp += reader[LoopCount].ToString();
                                    }
                                    else
                                    {
                                        temp += "|" + reader[LoopCount].ToString();
                                    }
                                }

                                if (temp != "")
                                {
                                    counter++;
                                    if (limit > 0 && counter > limit)
                                    {
                                        counter = 1;
                                        section++;
                                        if (writer != null)
                                        {
                                            writer.Close();
                                        }
                                        partial_upload(conn_info, limit_parm, send_filename);
                                        send_filename = inc_filename(filePath, section);
                                        writer = new StreamWriter(send_filename, true);
                                    }
                                    // One line per row, fields joined with "|" and written without
                                    // escaping.
                                    writer.WriteLine(temp);
                                }
                            }
                        }
                        _return = true;
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                        }
                        if (limit_parm != null)
                        {
                            if (!partial_upload(conn_info, limit_parm, send_filename))
                            {
                                _return = false;
                            }
                        }
                    }




                    con.Close();
                }
            }
            catch (Exception e)
            {
                ErrorLog.UpdateLogError("oracleCmdExport - " + e.ToString());
                _return = false;
            }

            return _return;
        }

        /// <summary>
        /// Advantage Database Server exporter, used for all five ADVANTAGEDB versions. Unlike the
        /// other exporters, it decides success only after the connection is closed and the pool is
        /// flushed.
        /// </summary>
        internal static bool advantageCmdExport(JumpStartClient.ConnInfo conn_info, string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction, JObject limit_parm=null)
        {
            bool _return = false;
            // This starts as true, so an export without limit_parm succeeds on reading alone. With
            // limit_parm, it takes the final upload's result.
            bool last_part_uploaded = true;

            try
            {
                // db_name serves as the data source here, and host and port are not used.
                // TrimTrailingSpaces removes trailing blanks from the values read, so they do not
                // reach the file.
                string connectionString =
                "data source="+conn_info.db_name+";user id="+conn_info.db_username+";password="+conn_info.db_password+";"+"ServerType=REMOTE;TrimTrailingSpaces=true;TableType=ADT;Pooling=False;";
                using (AdsConnection con = new AdsConnection(connectionString))
                {
                    AdsCommand cmd = new AdsCommand(sqlStatement, con);
                    if (!timeout_restriction || isTimeoutLifted(conn_info.timeout_lifted_start_h, conn_info.timeout_lifted_end_h))
                    {
                        cmd.CommandTimeout = 7200;
                    }
                    else
                    {
                        if (conn_info.blackout_block) {
                            return false;
                        } else {
                            cmd.CommandTimeout = 60;
                        }
                    }
                    int input_length = 0;
                    if (input_variable != null)
                    {
                        input_length = input_variable.Length;
                    }
                    for (var i = 0; i < input_length; i++)
                    {
                        if (input_value[i].Equals("DBNull.Value"))
                        {
                            // Each parameter is added by name and value. As in the other
                            // exporters, the exact text "DBNull.Value" stands for NULL.
                            cmd.Parameters.Add(input_variable[i], DBNull.Value);
                        }
                        else
                        {
                            cmd.Parameters.Add(input_variable[i], input_value[i]);
                        }
                    }
                    con.Open();

                    StreamWriter writer = new StreamWriter(filePath, true);

                    int counter = 0, section = 0;
                    string send_filename = filePath;
                    int limit = 0;


                    if (limit_parm != null)
                    {
                        limit = Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }

                    try
                    {
                        using (AdsDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                string temp = "";
                                for (int LoopCount = 0; LoopCount < reader.FieldCount; LoopCount++)
                                {
                                    if (LoopCount == 0)
                                    {
                                        temp += reader[LoopCount].ToString();
                                    }
                                    else
                                    {
                                        temp += "|" + reader[LoopCount].ToString();
                                    }
                                }

                                if (temp != "")
                                {
                                    counter++;
                                    if (limit > 0 && counter > limit)
                                    {
                                        counter = 1;
                                        section++;
                                        if (writer != null)
                                        {
                                            writer.Close();
                                        }
                                        // Mid-stream parts are uploaded the same way as in the
                                        // other exporters, and their results do not change the
                                        // outcome.
                                        partial_upload(conn_info, limit_parm, send_filename);
                                        send_filename = inc_filename(filePath, section);
                                        writer = new StreamWriter(send_filename, true);
                                    }
                                    writer.WriteLine(temp);
                                }
                            }
                        }
                    }
                    finally
                    {
                        if (writer != null)
                        {
                            writer.Close();
                        }
                        if (limit_parm != null)
                        {
                            // The upload result is stored instead of changing _return directly.
                            // That is because _return is assigned later, outside the using block.
                            last_part_uploaded = partial_upload(conn_info, limit_parm, send_filename);
                        }
                    }
                    con.Close();
                }

                // Called after the using block has closed and disposed the connection. An
                // exception here also leaves the result false.
                AdsConnection.FlushConnectionPool();

                // Success is set only after the reader, the file writes, the close and the pool
                // flush all complete, and the last part, if any, is uploaded. Any exception before
                // this point leaves the result false.
                _return = last_part_uploaded;
            }
            catch (Exception e)
            {
                ErrorLog.UpdateLogError("advantageCmdExport - " + e.ToString());
                _return = false;
            }

            return _return;
        }

        /// <summary>
        /// Dispatches on db_type, upper-cased, so "mysql" and "MySQL" match alike. The five
        /// ADVANTAGEDB versions share one exporter. POSTGRESQL and POSTGRESQLSSL differ only in the
        /// SSL flag. Any other value, including MSSQL, goes to the SQL Server exporter.
        /// </summary>
        internal static bool sqlExport(JumpStartClient.ConnInfo conn_info, string sqlStatement, string[] input_variable , string[] input_value, string filePath, bool timeout_restriction, JObject limit_parm=null)
        {
            bool _return = false;

            try
            {

                if (conn_info.db_type.ToUpper().Equals("MYSQL"))
                {
                    _return = sql.mySqlCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("FILEODBC"))
                {
                    _return = sql.odbcCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB0710"))
                {
                    _return = sql.advantageCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB0800"))
                {
                    _return = sql.advantageCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB1000"))
                {
                    _return = sql.advantageCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB1010"))
                {
                    _return = sql.advantageCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("ADVANTAGEDB1110"))
                {
                    _return = sql.advantageCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("POSTGRESQL"))
                {
                    _return = sql.postgreCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, false, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("POSTGRESQLSSL"))
                {
                    _return = sql.postgreCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, true, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("MSSQL"))
                {
                    _return = sql.sqlCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("PERVASIVESQL"))
                {
                    _return = sql.pervasiveCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else if (conn_info.db_type.ToUpper().Equals("ORACLE"))
                {
                    _return = sql.oracleCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
                else //default
                {
                    _return = sql.sqlCmdExport(conn_info, sqlStatement, input_variable, input_value, filePath, timeout_restriction, limit_parm);
                }
            }
            catch (Exception e)
            {
                // This catches whatever an exporter lets through, such as non-SQL errors from
                // sqlCmdExport or a null db_type. The error is logged, and the result stays false.
                ErrorLog.UpdateLogError("sqlExport - " + e.ToString());
            }

            return _return;
        }
        /// <summary>
        /// Checks whether the local clock time lies inside the lifted-timeout window. Both bounds
        /// are HHmm integers, so 2230 means 22:30, and both ends are inclusive. If start equals
        /// end, it always returns false.
        /// </summary>
        internal static bool isTimeoutLifted(int timeout_lifted_start_h, int timeout_lifted_end_h)
        {
            bool _return = false;

            // A start later than the end means the window crosses midnight. With start 2200 and
            // end 600, the time 23:30 (2330) and the time 05:45 (545) are inside, and 12:00 (1200)
            // is not.
            if (timeout_lifted_start_h > timeout_lifted_end_h)
            {
                if (Convert.ToInt32(DateTime.Now.ToString("HHmm")) >= timeout_lifted_start_h || Convert.ToInt32(DateTime.Now.ToString("HHmm")) <= timeout_lifted_end_h)
                {
                    _return = true;
                }
            }
            // A normal daytime window. With start 900 and end 1700, the time 17:00 (1700) is
            // inside and 17:01 (1701) is not.
            if (timeout_lifted_start_h < timeout_lifted_end_h && Convert.ToInt32(DateTime.Now.ToString("HHmm")) >= timeout_lifted_start_h && Convert.ToInt32(DateTime.Now.ToString("HHmm")) <= timeout_lifted_end_h)
            {
                _return = true;
            }

            return _return;
        }


        /// <summary>
        /// This builds the name of a numbered part from the base file's name, for example
        /// "export.txt" with counter 2 giving "export_2.txt". The base file itself carries no
        /// suffix, so the first split part is "_1". The part lies in the base file's folder.
        /// </summary>
        internal static string inc_filename(string input, int counter)
        {
            var file_info = new FileInfo(input);
            string ext = file_info.Extension;
            // Extension includes its leading dot, and only the text after the last dot counts.
            // "a.b.txt" with counter 1 gives "a.b_1.txt", and a name with no extension gives
            // "name_1".
            string _return = file_info.Name.Substring(0, file_info.Name.Length - file_info.Extension.Length) + "_" + counter.ToString() + ext;
            // DirectoryName is an absolute folder path, so the result is absolute even when the
            // input was relative to the current directory.
            return Path.Combine(file_info.DirectoryName, _return);
        }

        /// <summary>
        /// This uploads one finished part and then deletes the local file once the upload
        /// succeeded, so a failed upload keeps its local copy. It returns false when the file does
        /// not exist, which happens when nothing was written to that name.
        /// </summary>
        internal static bool partial_upload(JumpStartClient.ConnInfo conn_info, JObject limit_parm, string current_filename)
        {
            bool upload_status = false;

            // A missing file, such as a part whose rows were all skipped or a file already
            // deleted, is neither uploaded nor deleted, and the method reports false.
            if (System.IO.File.Exists(current_filename))
            {
                FileInfo fileInfo = new FileInfo(current_filename);

                // limit_parm must hold s3_bucket, s3_sub_bucket, s3_region and uploaded_log. A
                // missing key makes the indexer return null, and the ToString call then throws out
                // of this method.
                string s3_bucket = limit_parm["s3_bucket"].ToString();
                string s3_sub_bucket = limit_parm["s3_sub_bucket"].ToString();
                string s3_region = limit_parm["s3_region"].ToString();

                // The full local path is given for reading, and the bare file name, such as
                // "export_1.txt", is given as the name to upload under.
                upload_status =S3Storage.upload(conn_info,current_filename, fileInfo.Name, s3_bucket, s3_sub_bucket, s3_region);

                if (upload_status)
                {
                    // The part's bare name is passed to ErrorLog.writeFile together with the
                    // uploaded_log value from limit_parm, only after a successful upload.
                    ErrorLog.writeFile(limit_parm["uploaded_log"].ToString(), fileInfo.Name, true);
                }

                // A failed delete is logged but does not turn a successful upload into failure, so
                // the local copy may remain while the part counts as uploaded.
                try
                {
                    if (upload_status)
                    {
                        System.IO.File.Delete(current_filename);
                    }
                }
                catch (System.Exception ex) {
                    ErrorLog.UpdateLogError("partial_upload: "+ex.ToString());
                }

            }
            return upload_status;
        }

    }
}
