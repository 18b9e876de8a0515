using System.ServiceProcess;

namespace JumpAgent_Monitor {
    static class Program {
        static void Main() {
            // mono-service makes the working directory, without the trailing separator that the
            // code's paths expect, the service's base directory.
            System.AppDomainSetup setup = (System.AppDomainSetup)typeof(System.AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(System.AppDomain.CurrentDomain);
            if (setup != null && !setup.ApplicationBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) { setup.ApplicationBase += System.IO.Path.DirectorySeparatorChar; }
            // ServiceBase.Run blocks until the service control manager stops the service.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new monitor() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
