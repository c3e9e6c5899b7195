using System.ServiceProcess;

namespace ContactInvitation
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Hands the single service instance to the Service Control Manager, which calls
            // OnStart and OnStop.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ContactInvitation()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
