/*
 * Starts the default Quartz scheduler and registers SMSJob under trigger1/group1 to fire at once
 * and then every 10 seconds with no end; the service's OnStart calls it.
 */
using Quartz;
using Quartz.Impl;
using System.Configuration.Install;

namespace SMSScheduler
{
    public class JobScheduler
    {
        public static void Start()
        {
            SMSUtilities.WriteToFile("SMS service JobScheduler  Start");
            // .Result blocks until the factory has built the scheduler.
            IScheduler scheduler = StdSchedulerFactory.GetDefaultScheduler().Result;
            scheduler.Start();

            IJobDetail job = JobBuilder.Create<SMSJob>().Build();

            ITrigger trigger = TriggerBuilder.Create()
                .WithIdentity("trigger1", "group1")
                .StartNow()
                .WithSimpleSchedule(x => x
                    .WithIntervalInSeconds(10)
                    .RepeatForever())
                .Build();
            scheduler.ScheduleJob(job, trigger);
        }
    }
}
