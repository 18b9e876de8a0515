using System.ServiceProcess;

namespace BriviBex
{
    static class Program
    {
        static void Main()
        {
            // mono-service makes the working directory, without the trailing separator that the
            // code's paths expect, the service's base directory.
            System.AppDomainSetup setup = (System.AppDomainSetup)typeof(System.AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(System.AppDomain.CurrentDomain);
            if (setup != null && !setup.ApplicationBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) { setup.ApplicationBase += System.IO.Path.DirectorySeparatorChar; }
            // Blocks until the service stops.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new JAService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
