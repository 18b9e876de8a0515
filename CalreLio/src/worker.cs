/*
 * Runs a SQL export on a timer, skips empty or unchanged output by comparing an MD5 of its text,
 * uploads changed files to S3, and reschedules itself. The constructor sets the first delay from
 * an optional HH:MM start time, the repeat interval, or 1 s when run_immediately is set. Each tick
 * turns the timer off and runs worker_task under the writer lock that gv holds for the queue name.
 * It then picks the next delay: backoff if fail_times is nonzero, otherwise the repeat interval.
 * fail_times and content_hash carry over between ticks, and Dispose stops the timer.
 */
using QualeRo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using System.Security.Cryptography;

namespace CalreLio
{
    public class worker : IDisposable
    {
        #region destructor
        public void Dispose() { Dispose(true); }
        private bool _disposed = false;
        private System.Runtime.InteropServices.SafeHandle _safeHandle = new Microsoft.Win32.SafeHandles.SafeFileHandle(IntPtr.Zero, true);
        #endregion destructor

        private GVariables gv = null;
        private sqlFunctions sql = null;
        private s3Function s3f = null;
        private Timer worker_timer = new Timer();
        public string element_name = "";
        private string sql_statement = "";
        /// <summary>
        /// Repeat interval in milliseconds, taken from query_interval seconds and used after every
        /// successful run; the constructor always overwrites the 24-hour default.
        /// </summary>
        private int initial_worker_time_interval = (1000 * 60 * 60 * 24); //default 24 hours
        /// <summary>
        /// Delay before the first firing only: the time until start_time, otherwise the repeat
        /// interval, or 1000 ms when run_immediately is set.
        /// </summary>
        private int worker_time_interval = (1000 * 60 * 60 * 24); //default 24 hours

        private string s3_bucket = "";
        private string s3_sub_bucket = "";
        private string s3_region = "us-west-2";
        /// <summary>
        /// Counts consecutive failed runs; any successful run, including an empty or unchanged
        /// export, resets it to 0.
        /// </summary>
        private int fail_times = 0;
        private bool is_running = false;

        /// <summary>
        /// Hex MD5 of the last uploaded export; it stays empty until the first upload succeeds, so
        /// the first non-empty export is never skipped.
        /// </summary>
        private string content_hash = "";

        private string queue_name = "";

        private string start_time = "";

        public worker(GVariables gv, string queue_name, sqlFunctions sql, s3Function s3f, string s3_bucket, string s3_sub_bucket, string s3_region, string element_name, string sql_statement, int query_interval, string run_immediately, bool active_ind, string start_time)
        {
            this.gv = gv;
            this.queue_name = queue_name;
            this.sql = sql;
            this.s3f = s3f;
            this.s3_bucket = s3_bucket;
            this.s3_sub_bucket = s3_sub_bucket;
            this.s3_region = s3_region;
            this.element_name = element_name;
            this.sql_statement = sql_statement;
            this.start_time = start_time;

            // query_interval is in seconds; for example, 3600 gives 3,600,000 ms.
            initial_worker_time_interval = query_interval * 1000;
            // A negative result means there is no usable start time, so the repeat interval is
            // used for the first run too.
            int start_interval = get_start_interval(this.start_time);
            if (start_interval >= 0)
            {
                worker_time_interval = start_interval;
            }
            else
            {
                worker_time_interval = initial_worker_time_interval;
            }

            // ToUpper makes the check case-insensitive, so "true" also qualifies; this overrides
            // any start time with a 1 s first delay.
            if (run_immediately.ToUpper().Equals("TRUE")) { worker_time_interval = 1000; }

            worker_timer.Interval = worker_time_interval;
            // A worker built with active_ind false has its timer off and does not fire until
            // something enables it.
            worker_timer.Enabled = active_ind;
            worker_timer.Elapsed += new ElapsedEventHandler(worker_timer_Elapsed);
        }

        void worker_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            logging.UpdateLog(element_name + " Process Starts", gv.debugMode);
            // System.Timers.Timer raises Elapsed on a thread-pool thread; turning it off here
            // keeps a long run from overlapping the next tick until it is re-enabled below.
            worker_timer.Enabled = false;
            is_running = true;

            // The writer lock from gv is keyed by queue name, so workers that share a queue run
            // their tasks one at a time; the wait is Int32.MaxValue ms, and the finally block
            // releases the lock even if the task throws.
            try
            {
                //acquire exclusive lock on queue
                gv.get_lock(queue_name).AcquireWriterLock(Int32.MaxValue);

                logging.UpdateLog("Queue: " + queue_name, gv.debugMode);

                logging.UpdateLog("Running worker task: " + element_name, gv.debugMode);

                //Run Task
                worker_task();

                logging.UpdateLog("Completed worker task: " + element_name, gv.debugMode);
            }
            finally
            {
                //release exclusive lock
                gv.get_lock(queue_name).ReleaseWriterLock();
            }

            GC.Collect();

            // For example, fail_times 3 gives 60004 ms. A success returns to the full repeat
            // interval, not to the start-time schedule.
            if (fail_times > 0)
            {
                worker_timer.Interval = exponential_backoff_delay(fail_times);
            }
            else
            {
                worker_timer.Interval = initial_worker_time_interval;
            }

            worker_timer.Enabled = true;
            logging.UpdateLog("Worker Timer Process Completed", gv.debugMode);
            is_running = false;
        }

        private void worker_task()
        {
            try
            {
                if (!System.IO.Directory.Exists(gv.processFolder + element_name))
                {
                    System.IO.Directory.CreateDirectory(gv.processFolder + element_name);
                }

                //cleanup temp folders
                try
                {
                    // Leftover files are deleted before exporting, such as one kept after a failed
                    // upload; errors here are only logged and the export still runs.
                    string[] files = System.IO.Directory.GetFiles(gv.processFolder + element_name);

                    foreach (string file in files)
                    {
                        if (System.IO.File.Exists(file))
                        {
                            System.IO.File.Delete(file);
                        }
                    }
                }
                catch (Exception ex) { logging.UpdateLogError("Cleanup Files - " + ex.ToString()); }

                string dummy_dt = DateTime.UtcNow.ToString("yyyyMMddHHmmssffffff");
                // The "[to]" placeholder is later replaced by the upload timestamp, so the S3 name
                // carries both the export and the upload UTC times with microsecond digits, and
                // the GUID keeps names distinct.
                string filename = dummy_dt + "_[to]_" + Guid.NewGuid().ToString("N") + ".txt";
                string filepath = gv.processFolder + element_name + @"\" + filename;
                // sqlExport writes the query result to filepath; a false return counts as a failed
                // run.
                if (sql.sqlExport(gv, sql_statement, null, null, filepath, null))
                {
                    //check empty files
                    if (new System.IO.FileInfo(filepath).Length == 0)
                    {
                        // An empty result counts as success: nothing is uploaded and content_hash
                        // is kept, so the next non-empty export is compared with the last uploaded
                        // one.
                        fail_times = 0;
                        if (System.IO.File.Exists(filepath)) { System.IO.File.Delete(filepath); }


                        return;
                    }

                    string this_hash = CreateMD5Hash(System.IO.File.ReadAllText(filepath));

                    // Content identical to the last upload is dropped without uploading and counts
                    // as success.
                    if (!content_hash.Equals("") && this_hash.Equals(content_hash))
                    {
                        //no change, skip
                        fail_times = 0;
                        if (System.IO.File.Exists(filepath)) { System.IO.File.Delete(filepath); }

                        return;
                    }

                    //export actually timestamp before uploading to s3
                    dummy_dt = DateTime.UtcNow.ToString("yyyyMMddHHmmssffffff");

                    // The local file keeps its placeholder name and only the S3 key gets the new
                    // timestamp. The hash is recorded only after a successful upload, so the same
                    // content is retried next run if this upload fails.
                    if (s3f.uploadS3(gv, filepath, filename.Replace("[to]", dummy_dt), s3_bucket, s3_sub_bucket, s3_region, false))
                    {
                        fail_times = 0;
                        if (System.IO.File.Exists(filepath)) { System.IO.File.Delete(filepath); }

                        content_hash = this_hash;
                    }
                    else
                    {
                        // The file stays on disk after a failed upload until the next run's
                        // cleanup deletes it.
                        fail_times++;
                        logging.UpdateLogError("Failed to upload to S3 - " + filename.Replace("[to]", dummy_dt));
                    }

                }
                else
                {
                    // A failed query also removes any partial output file.
                    fail_times++;
                    logging.UpdateLogError("Failed to run query - " + filename);

                    if (System.IO.File.Exists(filepath)) { System.IO.File.Delete(filepath); }
                }
            }
            catch (Exception ex)
            {
                // Any exception from folder creation, reading or hashing the file counts as a
                // failed run.
                logging.UpdateLogError("worker_timer_Elapsed do stuff - " + ex.ToString());
                fail_times++;
            }
        }

        private int exponential_backoff_delay(int number_of_times)
        {
            int interval = 0;
            try
            {
                // Adds 2^(n-1) milliseconds to a 60 s base: n=1 gives 60001 and n=10 gives 60512.
                interval = 60000 + (int)Math.Pow(2, number_of_times - 1); //60 seconds
            }
            catch (Exception ex)
            {
                logging.UpdateLogError(ex.ToString());
                // If the calculation throws, the next delay becomes Int32.MaxValue ms.
                interval = Int32.MaxValue;
            }
            return interval;
        }

        private string CreateMD5Hash(string input)
        {
            // Use input string to calculate MD5 hash
            StringBuilder sb = new StringBuilder();
            try
            {
                using (MD5 md5 = MD5.Create())
                {
                    // The hash is computed over the text's UTF-8 bytes, so a change in any
                    // character changes the hash.
                    byte[] inputBytes = Encoding.UTF8.GetBytes(input);
                    byte[] hashBytes = md5.ComputeHash(inputBytes);

                    // Convert the byte array to hexadecimal string
                    for (int i = 0; i < hashBytes.Length; i++)
                    {
                        // X2 gives two uppercase hex digits per byte, so the 16-byte MD5 becomes
                        // 32 characters; if MD5.Create or ComputeHash throws, an empty string is
                        // returned.
                        sb.Append(hashBytes[i].ToString("X2"));
                    }
                }
            }
            catch (Exception ex) { logging.UpdateLogError("md5 - " + ex.ToString()); }

            return sb.ToString();
        }

        #region destructor
        protected virtual void Dispose(bool disposing)
        {
            // Calls after the first do nothing.
            if (_disposed) { return; }

            if (disposing)
            {
                sql_statement = "";
                element_name = "";

                //must stop and dispose the timer
                worker_timer.Enabled = false;
                // Turning the timer off first stops further Elapsed events from being raised.
                worker_timer.Close();
                worker_timer.Dispose();

                _safeHandle?.Dispose();
            }

            _disposed = true;
        }
        #endregion destructor

        /// <summary>
        /// True from the start of a tick until its rescheduling is done, so callers can tell
        /// whether a run is in progress.
        /// </summary>
        public bool is_executing() { return is_running; }

        private int get_start_interval(string start_time)
        {
            int interval = 0;

            try
            {
                // An empty string means there is no scheduled start; -1 tells the constructor to
                // use the repeat interval.
                if (start_time.Equals("")) { return -1; }

                string[] arr_time = start_time.Split(':');
                // Only the HH:MM form is accepted, for example "14:30"; any other shape returns
                // -1, and non-numeric parts are caught below and also return -1.
                if (arr_time.Length != 2)
                {
                    logging.UpdateLogError("Invalid start_time(HH:MM) - " + start_time);
                    return -1;
                }

                int hour = Convert.ToInt32(arr_time[0]);
                int minute = Convert.ToInt32(arr_time[1]);

                //time of day in milliseconds
                int scheduled_time_in_secs = ((hour * 3600) + (minute * 60)) * 1000;

                DateTime now = DateTime.Now;
                int h = now.Hour;
                int m = now.Minute;
                int s = now.Second;

                // Local clock time, truncated to whole seconds.
                int now_time_in_secs = ((h * 3600) + (m * 60) + s) * 1000;
                
                //two scenario
                //scenario 1: now is 1000AM, start_time is 1100
                //scenario 2: now is 1200PM, start_time is 1000
                if (scheduled_time_in_secs > now_time_in_secs)
                {
                    // For example, at 10:00:00 with start 11:00: 39,600,000 - 36,000,000 =
                    // 3,600,000 ms.
                    interval = scheduled_time_in_secs - now_time_in_secs;
                }
                else
                {
                    // For example, at 12:00:00 with start 10:00: 86,400,000 - 7,200,000 =
                    // 79,200,000 ms, which is 22 hours until the next 10:00; an equal time waits a
                    // full day.
                    interval = ((1000 * 60 * 60 * 24) - (now_time_in_secs - scheduled_time_in_secs));
                }
                return interval;
            }
            catch (Exception ex) 
            { 
                logging.UpdateLogError("get_start_interval: " + ex.ToString());
                return -1;
            }
        }
    }
}
