/*
 * Runs as a watchdog service that runs recovery batch files when timestamp files stop being
 * refreshed. Two independent timers fire every minute. Each tick reads a UTC timestamp from a file
 * in the parent of the base directory and, if it is 15 minutes old or older, sends a matching
 * batch file to cmd.exe. Each timer keeps its own retry counter: a restart raises it and lengthens
 * that timer's interval exponentially, and a tick that needs no restart resets it. Results and
 * errors go to text logs in the base directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using System.ComponentModel;
using System.Threading;
using System.Security.Cryptography;
using System.Globalization;

namespace JumpAgent_Monitor {
    public class monitor : ServiceBase {
        /// <summary>
        /// This is the base tick interval in milliseconds (one minute). It is also added on top of
        /// every backoff interval.
        /// </summary>
        private const int default_interval = 60000;
        /// <summary>
        /// This is the base of the backoff: the extra delay in minutes is exp_pow raised to the
        /// retry count.
        /// </summary>
        private const int exp_pow = 2;
        /// <summary>
        /// timer watches jumpagent_timer.log and runs JumpAgentRestart.bat. timer_r does the same
        /// with jumpagentrestart_timer.log and JumpAgentRestartRestart.bat.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();
        private System.Timers.Timer timer_r = new System.Timers.Timer();
        /// <summary>
        /// Counts consecutive restarts per timer. A tick resets it to zero when the restart file
        /// exists but no restart is needed.
        /// </summary>
        private int jumpagent_try_count = 0;
        private int jumpagentrestart_try_count = 0;
        private IContainer components = null;
        public monitor() {
            InitializeComponent();
        }

        /// <summary>
        /// Both timers start with the same one-minute interval, so their first ticks come at about
        /// the same time. Their Elapsed handlers run on thread-pool threads and neither waits for
        /// the other.
        /// </summary>
        protected override void OnStart(string[] args) {
            string log = AppDomain.CurrentDomain.BaseDirectory + @"MonitorLog.txt";
            try {
                //update log: start
                update_log(log, "Monitor Service Starting");

                //start: timer
                timer.Interval = default_interval;
                timer.Enabled = true;
                timer.Elapsed += new System.Timers.ElapsedEventHandler(timer_Elapsed);

                //start: timer_r
                timer_r.Interval = default_interval;
                timer_r.Enabled = true;
                timer_r.Elapsed += new System.Timers.ElapsedEventHandler(timer_r_Elapsed);

                //update log: end
                update_log(log, "Monitor Service Started");
            } catch (Exception ex) {
                //update log
                update_log(log, "OnStart: " + ex.ToString());
            }
        }

        /// <summary>
        /// Disabling the timers stops further ticks. The retry counters keep their values.
        /// </summary>
        protected override void OnStop() {
            string log = AppDomain.CurrentDomain.BaseDirectory + @"MonitorLog.txt";
            try {
                //stop: timer
                timer.Enabled = false;
                timer_r.Enabled = false;
            } catch (Exception ex) {
                //update log
                update_log(log, "OnStop: " + ex.ToString());
            }

            //update log
            update_log(log, "Monitor Service Stopped");
            // The empty message makes update_log write a bare blank line, which separates one run
            // of the service from the next in the log.
            update_log(log, "");
        }

        /// <summary>
        /// First sets the interval for the next tick from the current count, then checks the
        /// timestamp and restarts if it is stale. Any exception, such as a timestamp that cannot be
        /// parsed, goes to MonitorTimerLog.txt and leaves the count unchanged.
        /// </summary>
        private void timer_Elapsed(object sender, ElapsedEventArgs e) {
            string log = AppDomain.CurrentDomain.BaseDirectory + @"MonitorTimerLog.txt";

            //set interval
            if (jumpagent_try_count == 0) {
                timer.Interval = default_interval;
            } else {
                // Backoff adds minutes: after 3 restarts the interval is 2^3 minutes + 60000 ms,
                // up to the largest interval a timer takes. It uses the count left by the previous
                // tick and applies from the next one.
                timer.Interval = Math.Min(TimeSpan.FromMinutes(Math.Pow(exp_pow, jumpagent_try_count)).TotalMilliseconds + default_interval, int.MaxValue);
            }

            try {
                string path_timestamp_file = AppDomain.CurrentDomain.BaseDirectory + @"..\jumpagent_timer.log";
                string path_restart_file = AppDomain.CurrentDomain.BaseDirectory + @"..\JumpAgentRestart.bat";

                //check restart file
                if (File.Exists(path_restart_file)) {
                    // Stays false when the timestamp file is missing, so a missing file resets the
                    // count instead of causing a restart.
                    Boolean needRestart = false;

                    //check timestamp file
                    if (File.Exists(path_timestamp_file)) {
                        //get current timestamp
                        string current_ts = File.ReadAllText(path_timestamp_file).Trim();

                        //convert timestamp to datetime
                        DateTime current_ts_dt = DateTime.ParseExact(current_ts, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        // The value is labelled as UTC, not converted, so the file must hold UTC
                        // time for the subtraction from UtcNow to be correct.
                        current_ts_dt = DateTime.SpecifyKind(current_ts_dt, DateTimeKind.Utc);

                        //get current timestamp
                        DateTime current_dt = DateTime.UtcNow;

                        //subtract to get difference
                        TimeSpan timeDiff = current_dt - current_ts_dt;
                        // A timestamp written 20 minutes ago gives 20.0 and a restart. One written
                        // 5 minutes ago gives 5.0 and no restart. A timestamp ahead of the clock
                        // gives a negative value and no restart.
                        double diffMinutes = timeDiff.TotalMinutes;

                        //write time diff
                        write_file(AppDomain.CurrentDomain.BaseDirectory + @"MonitorJumpAgentLog.txt", diffMinutes.ToString(), false);

                        //check if 15 minutes or more
                        if (diffMinutes >= 15) {
                            needRestart = true;
                        }
                    }

                    //restart if required
                    if (needRestart) {
                        //update: log - start
                        update_log(log, "Restarting JumpAgent");

                        //define
                        string command = "";

                        //batch
                        command = "\"" + path_restart_file + "\"";

                        //open command prompt
                        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe");
                        // Redirecting standard input requires UseShellExecute to be false. The
                        // quoted batch path is typed into cmd.exe's input rather than passed as an
                        // argument, and the quotes keep a path with spaces in one piece.
                        psi.RedirectStandardInput = true;
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = true;
                        psi.ErrorDialog = false;
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        // Nothing here waits for the batch file to finish, so "JumpAgent
                        // Restarted" only means the command was sent.
                        using (Process proc = Process.Start(psi)) {
                            proc.StandardInput.WriteLine(command);
                        }

                        //update: log - end
                        update_log(log, "JumpAgent Restarted");

                        //keep track of number of times
                        jumpagent_try_count++;
                    } else {
                        //reset count
                        jumpagent_try_count = 0;
                    }
                }
            } catch (Exception ex) {
                //update log
                update_log(log, "timer_Elapsed: " + ex.ToString());
            }
        }
        
        /// <summary>
        /// Follows the same steps as timer_Elapsed but uses its own files, log and counter. The two
        /// handlers share only update_log and write_file.
        /// </summary>
        private void timer_r_Elapsed(object sender, ElapsedEventArgs e) {
            string log = AppDomain.CurrentDomain.BaseDirectory + @"MonitorTimerRLog.txt";

            //set interval
            if (jumpagentrestart_try_count == 0) {
                timer_r.Interval = default_interval;
            } else {
                // With a count of 2, the next interval is 4 minutes (240000 ms) plus 60000 ms,
                // which gives 300000 ms. Math.Min caps large counts at int.MaxValue milliseconds.
                timer_r.Interval = Math.Min(TimeSpan.FromMinutes(Math.Pow(exp_pow, jumpagentrestart_try_count)).TotalMilliseconds + default_interval, int.MaxValue);
            }

            try {
                // These paths resolve to the same parent directory as timer's files; only the file
                // names differ.
                string path_timestamp_file = AppDomain.CurrentDomain.BaseDirectory + @"..\jumpagentrestart_timer.log";
                string path_restart_file = AppDomain.CurrentDomain.BaseDirectory + @"..\JumpAgentRestartRestart.bat";

                //check restart file
                if (File.Exists(path_restart_file)) {
                    Boolean needRestart = false;

                    //check timestamp file
                    if (File.Exists(path_timestamp_file)) {
                        //get current timestamp
                        string current_ts = File.ReadAllText(path_timestamp_file).Trim();

                        //convert timestamp to datetime
                        DateTime current_ts_dt = DateTime.ParseExact(current_ts, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
                        current_ts_dt = DateTime.SpecifyKind(current_ts_dt, DateTimeKind.Utc);

                        //get current timestamp
                        DateTime current_dt = DateTime.UtcNow;

                        //subtract to get difference
                        TimeSpan timeDiff = current_dt - current_ts_dt;
                        // The difference is written with is_append false, so
                        // MonitorJumpAgentRestartLog.txt holds only the latest value.
                        double diffMinutes = timeDiff.TotalMinutes;

                        //write time diff
                        write_file(AppDomain.CurrentDomain.BaseDirectory + @"MonitorJumpAgentRestartLog.txt", diffMinutes.ToString(), false);

                        //check if 15 minutes or more
                        if (diffMinutes >= 15) {
                            needRestart = true;
                        }
                    }

                    //restart if required
                    if (needRestart) {
                        //update: log - start
                        update_log(log, "Restarting JumpAgentRestart");

                        //define
                        string command = "";

                        //batch
                        command = "\"" + path_restart_file + "\"";

                        //open command prompt
                        ProcessStartInfo psi = new ProcessStartInfo("cmd.exe");
                        psi.RedirectStandardInput = true;
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = true;
                        psi.ErrorDialog = false;
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        using (Process proc = Process.Start(psi)) {
                            proc.StandardInput.WriteLine(command);
                        }

                        //update: log - end
                        update_log(log, "JumpAgentRestart Restarted");
                    
                        //keep track of number of times
                        jumpagentrestart_try_count++;
                    } else {
                        //reset count
                        jumpagentrestart_try_count = 0;
                    }
                }
            } catch (Exception ex) {
                //update log
                update_log(log, "timer_r_Elapsed: " + ex.ToString());
            }
        }

        #region Log Files
        /// <summary>
        /// Appends one line, prefixed with local time, to the given file and creates the file if it
        /// is missing. An empty message writes a blank line with no timestamp.
        /// </summary>
        private void update_log(string file_path, string str_message) {
            StreamWriter log;
            log = new StreamWriter(file_path, true);
            if (str_message != "") {
                log.WriteLine(DateTime.Now.ToString() + " " + str_message);
                log.Close();
                log.Dispose();
            } else {
                log.WriteLine("");
                log.Close();
                log.Dispose();
            }
        }
        /// <summary>
        /// With is_append false the file is replaced on each call. A failure to open or write it is
        /// logged to MonitorLog.txt instead of reaching the caller.
        /// </summary>
        private void write_file(string file_path, string str_message, Boolean is_append) {
            string log_file = AppDomain.CurrentDomain.BaseDirectory + @"MonitorLog.txt";
            try {
                StreamWriter objWriter;
                objWriter = new StreamWriter(file_path, is_append);
                if (str_message != "") {
                    //write the text to the file
                    objWriter.WriteLine(str_message);

                    //close file
                    objWriter.Close();
                    objWriter.Dispose();
                }
            } catch (Exception ex) {
                update_log(log_file, "write_file: " + ex.ToString());
            }
        }
        #endregion

        /// <summary>
        /// components is never assigned, so only the base disposal does any work.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// This name matches the ServiceName that ProjectInstaller registers and then starts
        /// through a ServiceController.
        /// </summary>
        private void InitializeComponent() {
            this.ServiceName = "JumpAgentMonitor";
        }
    }
}
