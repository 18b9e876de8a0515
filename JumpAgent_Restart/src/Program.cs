using System.ServiceProcess;

namespace JumpAgent_Restart
{
    static class Program
    {
        static void Main()
        {
            // mono-service makes the working directory, without the trailing separator that the
            // code's paths expect, the service's base directory.
            System.AppDomainSetup setup = (System.AppDomainSetup)typeof(System.AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(System.AppDomain.CurrentDomain);
            if (setup != null && !setup.ApplicationBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) { setup.ApplicationBase += System.IO.Path.DirectorySeparatorChar; }
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] { new restartService() };

            // Blocks until the service stops; works only when the Service Control Manager starts
            // the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
