using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Timers;
using CalreLio;
using QualeRo;

namespace JumpAgent_Restart
{
    /// <summary>
    /// Writes the heartbeat that the JumpAgent Monitor watches and, on every tick, applies the
    /// agent updates waiting in S3: downloads them beside the agent, deletes them from the bucket
    /// and restarts the agent.
    /// </summary>
    public class restartService : ServiceBase
    {
        private const int default_interval = 60000;
        private System.Timers.Timer timer = new System.Timers.Timer();
        private IContainer components = null;

        public restartService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                logging.UpdateLog("JumpAgentRestart Service Starting", true);

                write_heartbeat();
                timer.Interval = default_interval;
                timer.Elapsed += new ElapsedEventHandler(timer_Elapsed);
                timer.Enabled = true;

                logging.UpdateLog("JumpAgentRestart Service Started", true);
            }
            catch (Exception ex)
            {
                logging.UpdateLogError("JumpAgentRestart OnStart - " + ex.ToString());
            }
        }

        protected override void OnStop()
        {
            timer.Enabled = false;
            logging.UpdateLog("JumpAgentRestart Service Stopped", true);
            logging.UpdateLog("", true);
        }

        private void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            write_heartbeat();
            apply_updates();
        }

        /// <summary>
        /// The monitor restarts this service when this UTC time is 15 minutes old.
        /// </summary>
        private void write_heartbeat()
        {
            try
            {
                logging.writeFile(AppDomain.CurrentDomain.BaseDirectory + "jumpagentrestart_timer.log", DateTime.UtcNow.ToString("yyyyMMddHHmmss"), false);
            }
            catch (Exception ex)
            {
                logging.UpdateLogError("JumpAgentRestart write_heartbeat - " + ex.ToString());
            }
        }

        /// <summary>
        /// Each update is downloaded and deleted once, then the agent is restarted.
        /// </summary>
        private void apply_updates()
        {
            try
            {
                GVariables gv = new GVariables();
                webFunctions wf = new webFunctions();
                s3Function s3f = new s3Function();
                if (!wf.getInfo(gv, 0) || !wf.getTempCred(gv))
                {
                    logging.UpdateLogError("JumpAgentRestart - unable to load the settings");
                    return;
                }

                List<string> updates = s3f.listFilesInBucket(gv, gv.AWS_BUCKET, gv.aws_sub_bucket_restart_update, gv.AWS_region_name);
                if (updates.Count == 0)
                {
                    return;
                }

                logging.UpdateLog("JumpAgentRestart - downloading " + updates.Count + " update(s)", true);
                if (!s3f.downloadUpdatesS3(gv.AWS_ACCESS_KEY, gv.AWS_SECRET_KEY, gv.AWS_SESSION_TOKEN, gv.AWS_region_name, gv.AWS_BUCKET, gv.aws_sub_bucket_restart_update, AppDomain.CurrentDomain.BaseDirectory))
                {
                    logging.UpdateLogError("JumpAgentRestart - update download failed");
                    return;
                }
                foreach (string update in updates)
                {
                    s3f.deleteS3(gv, update, gv.AWS_BUCKET, gv.aws_sub_bucket_restart_update, gv.AWS_region_name);
                }

                logging.UpdateLog("Restarting JumpAgent", true);
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe");
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.ErrorDialog = false;
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                using (Process proc = Process.Start(psi))
                {
                    proc.StandardInput.WriteLine("\"" + AppDomain.CurrentDomain.BaseDirectory + "JumpAgentRestart.bat\"");
                }
                logging.UpdateLog("JumpAgent Restarted", true);
            }
            catch (Exception ex)
            {
                logging.UpdateLogError("JumpAgentRestart apply_updates - " + ex.ToString());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "JumpAgentRestart";
        }
    }
}
