/*
 * Registers the monitor as a service named JumpAgentMonitor that runs under the LocalSystem
 * account and starts automatically at boot. It also starts the service as soon as installation
 * finishes.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace JumpAgent_Monitor {
    /// <summary>
    /// The RunInstaller attribute lets installation tools find and run this installer.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer {
        private ServiceProcessInstaller monitorProcessInstaller;
        private ServiceInstaller monitorInstaller;
        private IContainer components = null;

        public ProjectInstaller() {
            InitializeComponent();
            // The controller looks the service up by ServiceName, so the name set in
            // InitializeComponent must be in place before installation runs.
            monitorInstaller.AfterInstall += new InstallEventHandler((sender, args) => {
                using (ServiceController controller = new ServiceController(monitorInstaller.ServiceName)) {
                    controller.Start();
                }
            });
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            monitorProcessInstaller = new ServiceProcessInstaller();
            monitorInstaller = new ServiceInstaller();

            monitorProcessInstaller.Account = ServiceAccount.LocalSystem;
            monitorProcessInstaller.Password = null;
            monitorProcessInstaller.Username = null;

            monitorInstaller.Description = "JumpAgentMonitor";
            monitorInstaller.DisplayName = "JumpAgentMonitor";
            monitorInstaller.ServiceName = "JumpAgentMonitor";
            monitorInstaller.StartType = ServiceStartMode.Automatic;

            Installers.AddRange(new Installer[] { monitorProcessInstaller, monitorInstaller });
        }
    }
}
