/*
 * Appends text lines to files, holding a writer lock during each write so threads in this process
 * do not interleave their lines. UpdateLogError stamps each message with the local date and time
 * and appends it to roi_error_log.txt in the application's base directory. writeFile writes one
 * line to any path, either appending or overwriting. Each method has its own lock, so the two
 * never block each other.
 */
using System;
using System.Threading;
using System.IO;

namespace ROI_Helper
{
    class ErrorLog
    {
        internal static ReaderWriterLock logErrorLocker = new ReaderWriterLock();

        internal static void UpdateLogError(string strMessage)
        {  // use file lock

            try
            {
                // Waits up to int.MaxValue milliseconds, about 24.8 days, for the lock.
                logErrorLocker.AcquireWriterLock(int.MaxValue);

                StreamWriter sw = new StreamWriter(AppDomain.CurrentDomain.BaseDirectory + "roi_error_log.txt", true);

                if (strMessage != "")
                {
                    sw.WriteLine(System.DateTime.Now.ToString() + " " + strMessage);
                    sw.Close();
                    sw.Dispose();
                }
                else
                {
                    // An empty message adds a bare blank line with no timestamp.
                    sw.WriteLine("");
                    sw.Close();
                    sw.Dispose();
                }
            }
            finally
            {
                logErrorLocker.ReleaseWriterLock();
            }
        } // UpdateLogError

        internal static void UpdateLogError_DEPRECATED(string strMessage)
        { // this doesn't create that log file

            Console.WriteLine(System.DateTime.Now.ToString() + " " + strMessage);
        }

        internal static ReaderWriterLock writeFileLocker = new ReaderWriterLock();
        public static void writeFile(string filePath, string strMessage, bool append)
        {
            try
            {
                writeFileLocker.AcquireWriterLock(int.MaxValue);
                StreamWriter sw = new StreamWriter(filePath, append);
                // With an empty message nothing is written. With append true the file is left as
                // it was, and is created if missing; with append false it is truncated to zero
                // length.
                if (strMessage != "")
                {
                    sw.WriteLine(strMessage);
                    sw.Close();
                    sw.Dispose();
                }
                else
                {
                    sw.Close();
                    sw.Dispose();
                }
            }
            finally
            {
                writeFileLocker.ReleaseWriterLock();
            }
        } // writeFile()

    }
}
