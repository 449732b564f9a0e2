using System.ServiceProcess;

namespace SMSScheduler
{
    /// <summary>
    /// Runs only under the Service Control Manager. Launching the executable directly does not
    /// start the scheduler.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Written at process start, before the service's OnStart is called.
            SMSUtilities.WriteToFile("SMS service Start");
            ServiceBase[] ServicesToRun = new ServiceBase[] { new SMSScheduler() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
