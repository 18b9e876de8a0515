using System.ServiceProcess;

namespace JumpAgent_Monitor {
    static class Program {
        static void Main() {
            // ServiceBase.Run blocks until the service control manager stops the service.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new monitor() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
