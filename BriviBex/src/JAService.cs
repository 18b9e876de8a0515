/*
 * Runs as a Windows service that, on start, moves a monitor executable into its own subfolder,
 * registers and starts a "JumpAgentMonitor" service if none exists, and then starts one agent per
 * configured key. The monitor setup sits in its own try block, so a failure there is logged and
 * agent startup still goes ahead. Logging goes through CalreLio.logging for start, stop and
 * errors.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;

namespace BriviBex
{
    public class JAService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        public JAService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                try
                {
                    string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                    // The monitor step is skipped when the lowercased base directory path contains
                    // "jumpagent2".
                    if (!baseDir.ToLower().Contains("jumpagent2"))
                    {
                        string monitorExe = baseDir + "JumpAgent Monitor.exe";
                        string monitorDir = baseDir + "JumpAgentMonitor\\";
                        string monitorTarget = baseDir + "JumpAgentMonitor\\JumpAgent Monitor.exe";

                        if (File.Exists(monitorExe))
                        {
                            // There are three cases: with no subfolder, it creates the subfolder
                            // and moves the exe; with a subfolder but no target, it moves the exe;
                            // with a target already present, it deletes the root copy. In each
                            // case the exe ends up only in the subfolder.
                            if (!Directory.Exists(monitorDir))
                            {
                                Directory.CreateDirectory(monitorDir);
                                File.Move(monitorExe, monitorTarget);
                            }
                            else if (!File.Exists(monitorTarget))
                            {
                                File.Move(monitorExe, monitorTarget);
                            }
                            else
                            {
                                File.Delete(monitorExe);
                            }

                            // The lookup matches the exact service name, and the service is
                            // created and started only when no match is found.
                            ServiceController monitorService = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == "JumpAgentMonitor");
                            if (monitorService == null)
                            {
                                string createCommand = "sc create JumpAgentMonitor start= auto binpath= \"[monitor_exe]\" displayname= \"JumpAgentMonitor\"";
                                string startCommand = "sc start JumpAgentMonitor";

                                ProcessStartInfo startInfo = new ProcessStartInfo("cmd.exe");
                                startInfo.RedirectStandardInput = true;
                                startInfo.RedirectStandardOutput = true;
                                startInfo.RedirectStandardError = true;
                                startInfo.ErrorDialog = false;
                                startInfo.UseShellExecute = false;
                                startInfo.CreateNoWindow = true;

                                // The commands go to a hidden cmd.exe through redirected input,
                                // and create is written before start because sc start needs the
                                // service to be registered.
                                using (Process process = Process.Start(startInfo))
                                {
                                    // The placeholder is replaced with the full target path, which
                                    // sits inside quotes in the command, so the space in
                                    // "JumpAgent Monitor.exe" is kept.
                                    process.StandardInput.WriteLine(createCommand.Replace("[monitor_exe]", monitorTarget));
                                    process.StandardInput.WriteLine(startCommand);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    CalreLio.logging.UpdateLogError("Initialize JumpAgentMonitor: " + ex.ToString());
                }

                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + "21_DW_CQM_FALLRISK_20171125215732.txt"))
                {
                    File.Delete(AppDomain.CurrentDomain.BaseDirectory + "21_DW_CQM_FALLRISK_20171125215732.txt");
                }

                // The "key" setting is split on '|', so "a|b" starts two agents with indices 0 and
                // 1. If the setting is missing, Split on null throws, and the outer catch logs it.
                string[] keys = System.Configuration.ConfigurationManager.AppSettings["key"].Split(new char[] { '|' });

                int i = 0;
                foreach (string key in keys)
                {
                    // Each key gets its own jaFunctions instance, and i passes the key's position
                    // as the agent index.
                    jaFunctions ja = new jaFunctions();
                    ja.start_agent(keys[i], i);
                    i++;
                }

                CalreLio.logging.UpdateLog("Service Started", true);
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown, so OnStart still returns normally to
                // the service controller.
                CalreLio.logging.UpdateLogError("OnStart - " + ex.ToString());
            }
        }

        protected override void OnStop()
        {

            CalreLio.logging.UpdateLog("Service Stopped", true);
            CalreLio.logging.UpdateLog("", true);

        }

        /// <summary>
        /// This disposes the container created in InitializeComponent, and only when disposing is
        /// true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
