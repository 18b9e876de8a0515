/*
 * Runs SQL against an Advantage database server and either returns the results as a DataSet or
 * streams them into pipe-delimited text files that can be split into numbered parts, each uploaded
 * to SFTP or S3 once it fills. Both query methods build the connection string from GVariables,
 * choose a command timeout by time of day, and bind parameters from parallel name and value
 * arrays. The export path hands each finished part to partial_upload, which picks the transport
 * from limit_parm, records successful uploads in a log file and deletes the uploaded part, while
 * inc_filename names the next part. Static reader-writer locks serialize writes to the debug log,
 * the error log and the output files across instances and threads. Most errors are written to
 * ErrorLog.txt in the application's base directory instead of being thrown.
 */
namespace Advantage0800
{
    //Standard Advantage DB Library
    public class sqlFunctions
    {
        /// <summary>
        /// Opens a fresh connection on each call, applies the timeout rule, binds the parameters
        /// and fills return_dataset through an AdsDataAdapter, so the DataSet holds whatever tables
        /// the statement returns. During a business-hours blackout it returns null without opening
        /// the connection.
        /// </summary>
        public System.Data.DataSet advantageCmd(QualeRo.GVariables gv,
            string sqlStatement, string[] input_variable, string[] input_value, bool timeout_restriction)
        {
            // Any exception is logged and null is returned, so a failed query can be told apart
            // from one that found nothing.
            var return_dataset = new System.Data.DataSet();
            try
            {

                //  prepare our parameters for sql execute 
                 string connStr = "data source=" + gv.DBname +
                            ";user id=" + gv.DBUsername +
                            ";password=" + gv.DBPassword + ";ServerType=REMOTE;TrimTrailingSpaces=true;TableType=ADT;Pooling=False;";
                using (var dbConn = new Advantage.Data.Provider.AdsConnection(connStr))
                {
                    // The hour comes from the local clock as HH (00 to 23). Unrestricted calls,
                    // and restricted calls from 19:00 through 03:59, get 7200 seconds; for
                    // example, a restricted call at 22:00 passes the >= 19 test. A restricted call
                    // from 04:00 to 18:59 either gets 60 seconds or, when gv.blackout_block is
                    // set, ends the method early.
                    using (var dbCmd = new Advantage.Data.Provider.AdsCommand(sqlStatement, dbConn))
                    {
                        //  assign query timeout
                        if (!timeout_restriction || System.Convert.ToInt32(System.DateTime.Now.ToString("HH")) >= 19
                                                    || System.Convert.ToInt32(System.DateTime.Now.ToString("HH")) < 4)
                        {
                            dbCmd.CommandTimeout = 7200; //  extend for after hour executions
                        }
                        else
                        {
                            if (gv.blackout_block)
                            {
                                // Returning from inside the using blocks still disposes the
                                // command and the connection, which was never opened.
                                return null;  //  if blackout, no DB access
                            }
                            else
                            {
                                dbCmd.CommandTimeout = 60; //  normal business hour timeout
                            }
                        }


                        // input_variable and input_value are parallel arrays. The loop runs over
                        // input_variable's length, so input_value needs at least as many entries,
                        // and a null input_variable means no parameters.
                        int _length_variable = 0;
                        if (input_variable != null)
                        {
                            _length_variable = input_variable.Length;
                        }
                        for (int j = 0; j < _length_variable; j++)
                        {
                            // The literal text "DBNull.Value" works as a marker that binds a
                            // database null, and any other string is bound as its own text.
                            if (input_value[j].Equals("DBNull.Value"))
                            {
                                dbCmd.Parameters.Add(input_variable[j], System.DBNull.Value);
                            }
                            else
                            {
                                dbCmd.Parameters.Add(input_variable[j], input_value[j]);
                            }
                        }


                        // The connection is opened only after the parameters are bound, and Fill
                        // then runs the command and loads every result set it returns.
                        dbConn.Open();
                        using (var dataAdapter = new Advantage.Data.Provider.AdsDataAdapter(dbCmd))
                        {
                            dataAdapter.Fill(return_dataset);
                        }
                    }
                    dbConn.Close();
                }
                // Runs after the connection has been disposed and flushes the provider's
                // connection pool.
                Advantage.Data.Provider.AdsConnection.FlushConnectionPool();
            }
            catch (System.Exception e1)
            {
                UpdateLogError("advantageCmd - " + e1.ToString());
                return_dataset = null;
            }
            return return_dataset;
        }
        //  tailored to allow for long-running DB commands
        public bool advantageCmdExport(QualeRo.GVariables gv,
            string sqlStatement, string[] input_variable, string[] input_value, string filePath, bool timeout_restriction,
            Newtonsoft.Json.Linq.JObject limit_parm = null)
        {

            // Streams rows through a data reader straight into a pipe-delimited file instead of
            // buffering a DataSet. Returns true once the query and all writing finish, and false
            // on blackout or on any exception that reaches the outer handler.
            var return_bool = false;
            try
            {

                //  prepare our parameters for sql execute 
                 string connStr = "data source=" + gv.DBname +
                            ";user id=" + gv.DBUsername +
                            ";password=" + gv.DBPassword + ";ServerType=REMOTE;TrimTrailingSpaces=true;TableType=ADT;Pooling=False;";
                using (var dbConn = new Advantage.Data.Provider.AdsConnection(connStr))
                {
                    // Uses the same time-of-day timeout rule as advantageCmd: 7200 seconds when
                    // unrestricted or from 19:00 to 03:59, otherwise 60 seconds, or an early false
                    // when gv.blackout_block is set.
                    var dbCmd = new Advantage.Data.Provider.AdsCommand(sqlStatement, dbConn);
                    
                    //  assign query timeout
                    if (!timeout_restriction || System.Convert.ToInt32(System.DateTime.Now.ToString("HH")) >= 19
                                                || System.Convert.ToInt32(System.DateTime.Now.ToString("HH")) < 4)
                    {
                        dbCmd.CommandTimeout = 7200; //  extend for after hour executions
                    }
                    else
                    {
                        if (gv.blackout_block)
                        {
                            return false;  //  if blackout, no DB access
                        }
                        else
                        {
                            dbCmd.CommandTimeout = 60; //  normal business hour timeout
                        }
                    }


                    int _length_variable = 0;
                    if (input_variable != null)
                    {
                        _length_variable = input_variable.Length;
                    }
                    for (int j = 0; j < _length_variable; j++)
                    {
                        if (input_value[j].Equals("DBNull.Value"))
                        {
                            dbCmd.Parameters.Add(input_variable[j], System.DBNull.Value);
                        }
                        else
                        {
                            dbCmd.Parameters.Add(input_variable[j], input_value[j]);
                        }
                    }


                    dbConn.Open();
                    // The writer appends, so an existing file at filePath is extended. filePath is
                    // also the name of the first part, and later parts take their names from
                    // inc_filename.
                    System.IO.StreamWriter file = new System.IO.StreamWriter(filePath, true);
                    int line_counter = 0;
                    int file_part_counter = 0;
                    string current_filename = filePath;

                    // A result_limit of 0, which is what happens with no limit_parm, turns off
                    // splitting, so every row goes to one file. limit_parm must carry
                    // result_limit, upload_type and uploaded_log, and for S3 also s3_bucket,
                    // s3_sub_bucket and s3_region. A missing key makes the JObject indexer return
                    // null, and ToString then throws into the outer catch.
                    int result_limit = 0;
                    if (limit_parm != null)
                    {
                        result_limit = System.Convert.ToInt32(limit_parm["result_limit"].ToString());
                    }
                    
                    try
                    {
                        using (var dataReader = dbCmd.ExecuteReader())
                        {
                            while (dataReader.Read())
                            {
                                var fileString = "";
                                for (int i = 0; i < dataReader.FieldCount; i++)
                                {
                                    var ele_value = (dataReader[i]).ToString();
                                    // When filePath in upper case contains FILETOBASE64, the first
                                    // column is read as a local file path and replaced by that
                                    // file's contents in Base64. An unreadable file leaves an
                                    // empty field and an error log entry, and the row still gets
                                    // written.
                                    if (i == 0 && filePath.ToUpper().Contains("FILETOBASE64"))
                                    {
                                        try
                                        {
                                            byte[] readText = System.IO.File.ReadAllBytes(ele_value);
                                            ele_value = System.Convert.ToBase64String(readText);
                                        }
                                        catch (System.Exception e1)
                                        {
                                            ele_value = "";
                                            UpdateLogError("FILETOBASE64 - " + e1.ToString());
                                        }
                                    }
                                    //  convert into base64 if finds marker
                                    if (ele_value.ToUpper().Equals("SYSTEM.BYTE[]"))
                                    {
                                        // Binary columns turn into the text "System.Byte[]"
                                        // through ToString, and that text is the cue to cast the
                                        // raw value back to bytes and Base64-encode it. If the
                                        // cast fails, the type name stays in the output.
                                        try
                                        {
                                            byte[] readText = (byte[])(dataReader[i]);
                                            ele_value = System.Convert.ToBase64String(readText);
                                        }
                                        catch (System.Exception) { }
                                        //  continue if failed
                                    }

                                    // Escaping keeps each row on one line with "|" as the only
                                    // delimiter. For example, the value "a|b\r\n" becomes
                                    // "a[pipe]b[break][newline]" because pipes are replaced first,
                                    // then "\n", then "\r".
                                    ele_value = ele_value.Replace("|", "[pipe]"); //  placeholder for pipes
                                    ele_value = ele_value.Replace("\n", "[newline]"); //  placeholder for new lines
                                    ele_value = ele_value.Replace("\r", "[break]"); //  placeholder for line breaks
                                    if (i == 0)
                                    {
                                        // Each field is trimmed before joining, so the values "  x
                                        // " and "y" are written as "x|y".
                                        fileString += (ele_value).Trim();
                                    }
                                    else
                                    {
                                        fileString += "|" + (ele_value).Trim();
                                    }
                                }

                                //  for partial upload, split files
                                if (fileString != "")
                                {
                                    // Only an empty joined line is skipped and left uncounted,
                                    // which can happen with a single blank column, since two or
                                    // more columns always produce at least one "|". line_counter
                                    // counts rows in the current part. With a limit of 1000, rows
                                    // 1 to 1000 go to filePath, and row 1001 resets the counter to
                                    // 1, closes and uploads filePath, and then opens the part
                                    // numbered 1.
                                    line_counter += 1;
                                    //  trigger partial upload, then restart loop to write new file
                                    if (result_limit > 0 && line_counter > result_limit)
                                    {
                                        line_counter = 1;
                                        file_part_counter += 1;
                                        if (file != null)
                                        {
                                            file.Close();
                                        }
                                        //  close and upload current export
                                        partial_upload(gv, limit_parm, current_filename);

                                        //  reopen file with new name and write
                                        current_filename = inc_filename(filePath, file_part_counter);
                                        // inc_filename always starts from the original filePath,
                                        // so parts are named export_1, export_2 and so on, not
                                        // export_1_2. The new part is opened in append mode.
                                        file = new System.IO.StreamWriter(current_filename, true);
                                    }
                                    file.WriteLine(fileString);
                                }
                            }
                        }
                    }
                    finally //  ensure file close
                    {
                        // Whichever part is open gets closed here even when reading throws. When
                        // limit_parm is set, that last part is then uploaded, and partial_upload
                        // skips the upload if the file doesn't exist.
                        if (file != null)
                        {
                            file.Close();
                        }
                        //  last upload
                        if (limit_parm != null)
                        {
                            partial_upload(gv, limit_parm, current_filename);
                        }
                    }
                    dbConn.Close();
                }
                Advantage.Data.Provider.AdsConnection.FlushConnectionPool();
                // Upload results don't change this value, because partial_upload logs its own
                // errors and records each success in the uploaded_log file.
                return_bool = true;
            }
            catch(System.Exception e2)
            {
                UpdateLogError("advantageCmdExport - " + e2.ToString());
                return_bool = false;
            }
            return return_bool;
        }

        //Log/ErrorLog/WriteFile Locker 
        static System.Threading.ReaderWriterLock logLocker = new System.Threading.ReaderWriterLock();
        /// <summary>
        /// These locks are static, so every instance shares them. Each writer method takes one lock
        /// for writing with an int.MaxValue timeout, waiting until the lock is free.
        /// </summary>
        static System.Threading.ReaderWriterLock logErrorLocker = new System.Threading.ReaderWriterLock();
        static System.Threading.ReaderWriterLock writeFileLocker = new System.Threading.ReaderWriterLock();

        //  dataset to pipe separated txt file output
        private bool writeFile(string filePath, System.Data.DataSet dataSet)
        {
            // Writes only the last table of dataSet, one pipe-joined line per row, and skips rows
            // whose first column is empty. Unlike the export path, values are neither trimmed nor
            // escaped. On an exception the whole file at filePath is deleted, including lines it
            // held before this call.
            bool return_bool = false;
            try
            {
                try //  ensure file always closed
                {
                    // The lock is held through both the writing and the cleanup delete, so no
                    // other writeFile call touches a file in between.
                    writeFileLocker.AcquireWriterLock(int.MaxValue);
                    using (System.IO.StreamWriter file = new System.IO.StreamWriter(filePath, true))
                    {
                        //  write data results for reporting
                        foreach (System.Data.DataRow row in dataSet.Tables[dataSet.Tables.Count - 1].Rows)
                        {
                            var fileString = "";
                            //  build our output, individual elements separate by pipe
                            for (int i = 0; i < row.Table.Columns.Count; i++)
                            {
                                if (i == 0)
                                {
                                    fileString += row[i].ToString();
                                }
                                else
                                {
                                    fileString += "|" + row[i].ToString();
                                }
                            }

                            //  save our lines
                            if (row[0].ToString() != "")
                            {
                                file.WriteLine(fileString);
                            }
                        }

                        //  clean 
                        file.Close();
                    }

                    return_bool = true;
                }
                catch (System.Exception e1)
                {
                    //  clean up partial files
                    try
                    {
                        if (System.IO.File.Exists(filePath))
                        {
                            System.IO.File.Delete(filePath);
                        }
                    }
                    catch (System.Exception e2) { UpdateLogError(e2.ToString()); }
                    return_bool = false;
                    UpdateLogError(e1.ToString());
                }
            }
            finally
            {
                writeFileLocker.ReleaseWriterLock();
            }
            return return_bool;
        }
        /// <summary>
        /// Writes one line to filePath while holding the shared file lock, and partial_upload uses
        /// it to record the name of each uploaded part. With append set to false the file is
        /// truncated when it opens, even when strMessage is empty and nothing gets written.
        /// </summary>
        private void writeFile(string filePath, string strMessage, bool append)
        {
            try
            {
                //  ensure same file isn't written twice ever
                writeFileLocker.AcquireWriterLock(int.MaxValue);
                System.IO.StreamWriter file = new System.IO.StreamWriter(filePath, append);
                if (strMessage != "")
                {
                    file.WriteLine(strMessage);
                    file.Close();
                    file.Dispose();
                }
            }
            finally
            {
                writeFileLocker.ReleaseWriterLock();
            }

            return;
        }
        /// <summary>
        /// Writes a timestamped line to Log.txt in the application's base directory, but only when
        /// gv.debugMode is true. An empty message writes a blank line with no timestamp.
        /// </summary>
        private void UpdateLog(QualeRo.GVariables gv, string strMessage)
        {
            if (gv.debugMode == true)
            {
                try
                {
                    logLocker.AcquireWriterLock(int.MaxValue);
                    System.IO.StreamWriter file = new System.IO.StreamWriter(System.AppDomain.CurrentDomain.BaseDirectory + "Log.txt", true);
                    if (strMessage != "")
                    {
                        file.WriteLine(System.DateTime.Now.ToString() + " " + strMessage);
                        file.Close();
                        file.Dispose();
                    }
                    else
                    {
                        file.WriteLine("");
                        file.Close();
                        file.Dispose();
                    }
                }
                finally
                {
                    logLocker.ReleaseWriterLock();
                }
            }

            return;
        }
        /// <summary>
        /// Works like UpdateLog but always runs and writes to ErrorLog.txt. It has its own lock, so
        /// error logging doesn't wait on debug logging.
        /// </summary>
        private void UpdateLogError(string strMessage)
        {
            try
            {
                logErrorLocker.AcquireWriterLock(int.MaxValue);

                System.IO.StreamWriter file = new System.IO.StreamWriter(System.AppDomain.CurrentDomain.BaseDirectory + "ErrorLog.txt", true);
                if (strMessage != "")
                {
                    file.WriteLine(System.DateTime.Now.ToString() + " " + strMessage);
                    file.Close();
                    file.Dispose();
                }
                else
                {
                    file.WriteLine("");
                    file.Close();
                    file.Dispose();
                }
            }
            finally
            {
                logErrorLocker.ReleaseWriterLock();
            }

            return;
        }

        //  new functions to allow partial file transfers

        private bool uploadSftp(string host, int port, string username, string password, string remoteFolder, string filePath)
        {
            // remoteFolder gets a trailing slash so the remote path is the folder plus the file
            // name; for example, "/in" becomes "/in/" and export_2.txt goes to "/in/export_2.txt".
            // An empty remoteFolder makes Substring throw here, outside the try, so the exception
            // reaches the caller.
            if (!(remoteFolder.Substring(remoteFolder.Length - 1, 1)).Equals("/"))
            {
                remoteFolder += "/";
            }
            if (System.IO.File.Exists(filePath))
            {
                using (var sftp = new Renci.SshNet.SftpClient(host, port, username, password))
                {
                    try
                    {
                        sftp.Connect();
                        using (var source = System.IO.File.OpenRead(filePath))
                        {
                            System.IO.FileInfo localFileInfo = new System.IO.FileInfo(filePath);
                            // The file is uploaded under its bare file name, without its local
                            // folder.
                            sftp.UploadFile(source, remoteFolder + localFileInfo.Name);
                        }
                    }
                    catch (System.Exception e1)
                    {
                        UpdateLogError("Not Connected / Upload failed");
                        UpdateLogError(e1.ToString());
                        return false;
                    }
                    // Disconnect is reached only on success; the client is disposed on every
                    // path, which closes a connection left open by a failure.
                    sftp.Disconnect();
                    return true;
                }
            }
            else
            {
                UpdateLogError(filePath + " -- Doesn't exists");
                return false;
            }
        }
        private bool uploadS3(QualeRo.GVariables gv, string source_filepath, string remote_filename, string bucket, string sub_bucket, string region)
        {
            bool return_bool = false;
            try
            {
                //  subbucket is destination path
                var remotePath = sub_bucket + "/" + remote_filename;
                // The region defaults to us-east-1, and only "us-west-1" or "us-west-2", in any
                // case, selects another endpoint. The object key is sub_bucket + "/" +
                // remote_filename, so "exports" and "data_1.txt" give "exports/data_1.txt", while
                // an empty sub_bucket gives a key starting with "/".
                var reg = Amazon.RegionEndpoint.USEast1;
                if (region.ToUpper().Equals("US-WEST-1"))
                {
                    reg = Amazon.RegionEndpoint.USWest1;
                }
                else if (region.ToUpper().Equals("US-WEST-2"))
                {
                    reg = Amazon.RegionEndpoint.USWest2;
                }
                using (var client = new Amazon.S3.AmazonS3Client(
                    gv.AWS_ACCESS_KEY,
                    gv.AWS_SECRET_KEY,
                    gv.AWS_SESSION_TOKEN,
                    reg
                    ))
                using (var fileTransferUtility = new Amazon.S3.Transfer.TransferUtility(client))
                {
                    // Credentials, including the session token, come from gv. PartSize sets the
                    // part size TransferUtility uses when it uploads the file in parts.
                    Amazon.S3.Transfer.TransferUtilityUploadRequest request = new Amazon.S3.Transfer.TransferUtilityUploadRequest()
                    {
                        BucketName = bucket,
                        Key = remotePath,
                        FilePath = source_filepath,
                        PartSize = 6291456 // 6MB
                    };
                    // Upload blocks until it finishes, and any failure is caught below, logged and
                    // reported as false.
                    fileTransferUtility.Upload(request);
                }
                return_bool = true;
            }
            catch (System.Exception e1)
            {
                UpdateLogError(e1.ToString());
                return_bool = false;
            }
            return return_bool;
        }
        private bool partial_upload(QualeRo.GVariables gv, Newtonsoft.Json.Linq.JObject limit_parm, string current_filename)
        {
            bool is_uploaded = false;
            // A missing part file means no upload, and the method returns false.
            if (System.IO.File.Exists(current_filename))
            {

                System.IO.FileInfo fileInfo = new System.IO.FileInfo(current_filename);

                // Only an upload_type of exactly "sftp" (case-sensitive) uses the SFTP settings
                // from gv. Any other value goes to S3 with the bucket, sub-bucket and region from
                // limit_parm.
                if (limit_parm["upload_type"].ToString().Equals("sftp"))
                {
                    is_uploaded = uploadSftp(gv.s3_sftp_host, gv.s3_sftp_port, gv.s3_sftp_user, gv.s3_sftp_pass,
                        gv.s3_sftp_remote_path, current_filename);

                }
                else
                {
                    string bucket = limit_parm["s3_bucket"].ToString();
                    string sub_bucket = limit_parm["s3_sub_bucket"].ToString();
                    string region = limit_parm["s3_region"].ToString();

                    is_uploaded = uploadS3(gv, current_filename, fileInfo.Name, bucket, sub_bucket, region);
                }

                //  file upload success, log uploaded file name outside
                if (is_uploaded)
                {
                    // The uploaded_log path comes from limit_parm and gains one appended line per
                    // successful part, holding only the file name.
                    writeFile(limit_parm["uploaded_log"].ToString(), fileInfo.Name, true);
                }
                //  delete partial file
                try
                {
                    // The local part is deleted only once it is uploaded, so a failed part stays
                    // on disk.
                    if (is_uploaded)
                    {
                        System.IO.File.Delete(current_filename);
                    }
                }
                catch (System.Exception e1)
                {
                    UpdateLogError("partial_upload: " + e1.ToString());
                }
            }
            return is_uploaded;
        }
        private string inc_filename(string input, int counter)
        {
            System.IO.FileInfo fileInfo = new System.IO.FileInfo(input);
            var getExt = fileInfo.Extension;
            // Builds the part's name with the part number before the extension, in the same folder.
            // For example, "C:\out\export.txt" with counter 2 gives "C:\out\export_2.txt". A name
            // without an extension just gets "_2" appended.
            var newFileName = fileInfo.Name.Substring(0, fileInfo.Name.Length - fileInfo.Extension.Length) + "_" + counter.ToString() + getExt;
            // FileInfo resolves a relative input against the current directory, so DirectoryName
            // is absolute, and Path.Combine places the new name in that same folder.
            return System.IO.Path.Combine(fileInfo.DirectoryName, newFileName);
        }
    }
}
