using System.ServiceProcess;

namespace JumpAgent_Restart
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            ServicesToRun = new ServiceBase[] { new restartService() };

            // Blocks until the service stops; works only when the Service Control Manager starts
            // the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
