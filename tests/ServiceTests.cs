/*
 * Checks the service side: starting the job scheduler runs the job at once, the installer
 * registers an automatic LocalSystem service, and the day's log file is first created and then
 * appended to.
 */
using Quartz.Impl;
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using Xunit;

namespace SMSScheduler.Tests
{
    public class ServiceTests
    {
        [Fact]
        public async Task StartRunsSMSJobAtOnce()
        {
            // Nothing listens at this URL, so the send fails and the row is expected to get the
            // failure outcome.
            Database.Reset(GatewayFixture.UnusedLoopbackUrl() + "send", "plain", "to=#to&message=#message");
            int id = Database.Queue(0, "5550100", "Hello", null, DateTime.Now);

            JobScheduler.Start();
            try
            {
                // Polls for up to 100 × 100 ms = 10 seconds while the row is still pending ("|").
                for (int i = 0; i < 100 && Database.Outcome(id) == "|"; i++)
                    await Task.Delay(100);
                Assert.Equal("2|SMS not sent. Please check SMS database for error.", Database.Outcome(id));
            }
            finally
            {
                // Shutdown(true) waits for running jobs to finish before returning.
                await (await StdSchedulerFactory.GetDefaultScheduler()).Shutdown(true);
            }
        }

        [Fact]
        public void InstallerRegistersAutomaticLocalSystemService()
        {
            ProjectInstaller installer = new ProjectInstaller();

            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("HighriseSMSService2021", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
        }

        [Fact]
        public void WriteToFileCreatesThenAppendsTheDaysLog()
        {
            // The file name uses the current culture's short date, with any "/" turned into "_".
            // File.Delete does not throw when the file is missing, so the first write must create
            // the file.
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.ToShortDateString().Replace("/", "_") + ".txt");
            File.Delete(log);

            SMSUtilities.WriteToFile("first line");
            Assert.Equal(new[] { "first line" }, File.ReadAllLines(log));
            SMSUtilities.WriteToFile("second line");
            Assert.Equal(new[] { "first line", "second line" }, File.ReadAllLines(log));
        }
    }
}
