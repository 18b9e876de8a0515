using System;
using System.Threading;
using System.Data;
using System.IO;

namespace CalreLio
{
    /// <summary>
    /// Used to write log files.
    /// </summary>	
    public class logging
    {  
        #region Public Variables

        /// <summary>
        /// Each log file has its own lock, so writers to different files never block each other.
        /// The locks are static, so they serialize threads only within this process.
        /// </summary>
        public static ReaderWriterLock logLocker = new ReaderWriterLock();
        public static ReaderWriterLock logSyncLocker = new ReaderWriterLock();
        public static ReaderWriterLock logErrorLocker = new ReaderWriterLock();
        /// <summary>
        /// Guards only the three-argument writeFile. The other two overloads take no lock.
        /// </summary>
        public static ReaderWriterLock writeFileLocker = new ReaderWriterLock();
        public static ReaderWriterLock hjwsslogLocker = new ReaderWriterLock();
        public static ReaderWriterLock roilogLocker = new ReaderWriterLock();
        #endregion Public Variables

        #region Public Functions
        /// <summary>
        /// Used to write a pipe delimited text file a data set.
        /// </summary>
        /// <param name="filePath"> The path and name of the file to be written. </param>
        /// <param name="dataSet"> A data set to write to the file. </param>
        /// <returns> True if the file was written. </returns>
        public static bool writeFile(string filePath, DataSet dataSet)
        {
            bool retVal = false;

            try
            {
                // Each call appends to the file. Only the last table in the data set is written,
                // one pipe-joined line per row. The writer is closed on every path, so the delete
                // below can remove the file after a failure.
                using (StreamWriter logFile = new StreamWriter(filePath, true))
                {
                    foreach (DataRow dtr in dataSet.Tables[dataSet.Tables.Count - 1].Rows)
                    {
                        string strMessage = "";

                        for (int x = 0; x < dtr.Table.Columns.Count; x++)
                        {
                            if (x == 0)
                            {
                                strMessage = strMessage + dtr[x].ToString();
                            }
                            else
                            {
                                strMessage = strMessage + "|" + dtr[x].ToString();
                            }
                        }

                        // Rows whose first column is empty are skipped, but they are still joined
                        // before the check.
                        if (dtr[0].ToString() != "")
                        {
                            logFile.WriteLine(strMessage);
                        }
                    }
                    logFile.Close();
                }
                retVal = true;
            }

            catch (Exception ex)
            {
                // On any failure the whole file is deleted, including lines from earlier calls, so
                // callers never see a partial file.
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                    }
                }
                catch (Exception e)
                {
                    UpdateLogError(e.ToString());
                }

                retVal = false;
                UpdateLogError(ex.ToString());
            }
            return retVal;
        }

        /// <summary>
        /// Used to write a line of text to a file.
        /// </summary>
        /// <param name="filePath"> The path and name of the file to be written. </param>
        /// <param name="strMessage"> The line of text to be written to the file. </param>
        public static void writeFile(string filePath, string strMessage)
        {
            try
            {
                StreamWriter logFile = new StreamWriter(filePath, true);

                if (strMessage != "")
                {
                    logFile.WriteLine(strMessage);
                }
                logFile.Close();
                logFile.Dispose();
            }
            catch (Exception ex)
            {
                UpdateLogError(ex.ToString());
            }
        }

        /// <summary>
        /// Used to either append or replace a line of text in a file.
        /// </summary>
        /// <param name="filePath"> The path and name of the file to be written. </param>
        /// <param name="strMessage"> The line of text to be written to the file. </param>
        /// <param name="append"> True to append, false to replace the file. </param>
        public static void writeFile(string filePath, string strMessage, bool append)
        {
            try
            {
                // Waits without practical limit for the lock. If acquiring it fails, the finally
                // block still calls Release, which throws because the lock is not held.
                writeFileLocker.AcquireWriterLock(Int32.MaxValue);
                
                // When append is false, the file is truncated before the new line is written.
                StreamWriter logFile = new StreamWriter(filePath, append);

                if (strMessage != "")
                {
                    logFile.WriteLine(strMessage);
                }
                logFile.Close();
                logFile.Dispose();
            }
            finally
            {
                writeFileLocker.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Used to write log file if in debug mode.
        /// </summary>
        /// <param name="strMessage"> The line of text to be written to the log file. </param>
        /// <param name="debugMode"> A boolean representing if this is running in debug mode. </param>
        public static void UpdateLog(string strMessage, bool debugMode)
        {
            // When debug mode is off, nothing is written and no lock is taken.
            if (debugMode == true)
            {
                try
                {
                    logLocker.AcquireWriterLock(Int32.MaxValue);
                    // Log.txt sits beside the application, so the process must be able to write to
                    // its base directory.
                    StreamWriter logFile = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "Log.txt", true);

                    // An empty message writes a blank line with no timestamp, which can be used as
                    // a separator.
                    if (strMessage != "")
                    {
                        logFile.WriteLine(System.DateTime.Now.ToString() + " " + strMessage);
                        logFile.Close();
                        logFile.Dispose();
                    }

                    else
                    {
                        logFile.WriteLine("");
                        logFile.Close();
                        logFile.Dispose();
                    }
                }

                finally
                {
                    logLocker.ReleaseWriterLock();
                }
            }
        }
         
        /// <summary>
        /// Used to write the sync log file if in debug mode.
        /// </summary>
        /// <param name="strMessage"> The line of text to be written to the log file. </param>
        /// <param name="debugMode"> A boolean representing if this is running in debug mode. </param>
        public static void UpdateLogSync(string strMessage, bool debugMode)
        {
            if (debugMode == true)
            {
                try
                {
                    logSyncLocker.AcquireWriterLock(Int32.MaxValue);
                    StreamWriter logFile = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "sync_Log.txt", true);

                    if (strMessage != "")
                    {
                        logFile.WriteLine(System.DateTime.Now.ToString() + " " + strMessage);
                        logFile.Close();
                        logFile.Dispose();
                    }

                    else
                    {
                        logFile.WriteLine("");
                        logFile.Close();
                        logFile.Dispose();
                    }
                }

                finally
                {
                    logSyncLocker.ReleaseWriterLock();
                }
            }
        }

        /// <summary>
        /// Used to write the error log file.
        /// </summary>
        /// <param name="strMessage"> The line of text to be written to the log file. </param>
        public static void UpdateLogError(string strMessage)
        {
            // Written whether or not debug mode is on. Exceptions are not caught here, so a
            // failure to write the error log reaches the caller.
            try
            {
                logErrorLocker.AcquireWriterLock(Int32.MaxValue);
                StreamWriter logFile = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "ErrorLog.txt", true);

                if (strMessage != "")
                {
                    // Timestamp uses the current culture's default format.
                    logFile.WriteLine(System.DateTime.Now.ToString() + " " + strMessage);
                    logFile.Close();
                    logFile.Dispose();
                }

                else
                {
                    logFile.WriteLine("");
                    logFile.Close();
                    logFile.Dispose();
                }
            }

            finally
            {
                logErrorLocker.ReleaseWriterLock();
            }
        }
        #endregion Public Functions
    }
}
