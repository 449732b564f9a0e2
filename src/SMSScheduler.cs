using System.ServiceProcess;

namespace SMSScheduler
{
    public partial class SMSScheduler : ServiceBase
    {
        /// <summary>
        /// The ServiceName set in the designer file differs from the installer's; ServiceBase.Run
        /// uses the running instance's name.
        /// </summary>
        public SMSScheduler()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            SMSUtilities.WriteToFile("SMS service OnStart");
            // Scheduling happens inside OnStart, so the service reports started only after the
            // scheduler is running.
            JobScheduler.Start();
        }

        /// <summary>
        /// The scheduler is never shut down here; jobs stop only when the process exits.
        /// </summary>
        protected override void OnStop()
        {
            
        }
    }
}
