using System.ServiceProcess;

namespace BriviBex
{
    static class Program
    {
        static void Main()
        {
            // Blocks until the service stops.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new JAService() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
