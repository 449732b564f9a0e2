/*
 * Runs send tests end to end against SMSGateway.exe, which runs as a child process on a free
 * loopback port and appends each message it accepts to a temporary record file. The fixture is
 * shared by the whole class. Each test first clears the record file, then compares the record with
 * the sends it expects. The first test resets the database, queues rows that cover each scheduling
 * case and runs SMSJob once. The second calls SMSUtilities.InvokeSMSAlert directly in each request
 * form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace SMSScheduler.Tests
{
    /// <summary>Runs the gateway stand-in of stubs/ on a free loopback port for the tests of this class.</summary>
    public class GatewayFixture : IDisposable
    {
        public readonly string Url;
        public readonly string RecordFile = Path.GetTempFileName();
        private readonly Process gateway;

        /// <summary>A loopback URL on a port that nothing listens on.</summary>
        public static string UnusedLoopbackUrl()
        {
            // Port 0 makes the system pick a free port. Stopping the probe releases that port so
            // the gateway process can bind to it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end in "/", and tests append the path "send" after it.
            return "http://127.0.0.1:" + port + "/";
        }

        public GatewayFixture()
        {
            Url = UnusedLoopbackUrl();
            gateway = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SMSGateway.exe"), Url + " " + RecordFile)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Blocks until the gateway prints its first line, which it does only after the
            // listener has started, so no request reaches a closed port.
            gateway.StandardOutput.ReadLine(); // "listening on ..."
        }

        /// <summary>The lines recorded since the last call.</summary>
        public string[] TakeRecorded()
        {
            // The gateway appends each line, so reading the file and then emptying it yields
            // exactly the lines since the last call.
            string[] lines = File.ReadAllLines(RecordFile);
            File.WriteAllText(RecordFile, "");
            return lines;
        }

        public void Dispose()
        {
            // The gateway loops forever and never exits by itself.
            gateway.Kill();
            File.Delete(RecordFile);
        }
    }

    public class SendTests : IClassFixture<GatewayFixture>
    {
        private readonly GatewayFixture gateway;

        public SendTests(GatewayFixture gateway)
        {
            this.gateway = gateway;
            // The fixture outlives each test instance, so lines left by an earlier test in this
            // class are discarded here.
            gateway.TakeRecorded();
        }

        private static int NewTray()
        {
            return (int)Database.Scalar("INSERT INTO Alert_Tray DEFAULT VALUES RETURNING TrayId");
        }

        private static string Tray(int trayId)
        {
            // With PostgreSQL "||", a NULL in any of the three columns makes the whole result
            // null.
            return (string)Database.Scalar("SELECT Status || ',' || SMS_Status || ',' || Remark FROM Alert_Tray WHERE TrayId = @p0", trayId);
        }

        [Fact]
        public async Task SendRunStoresEachOutcome()
        {
            // The #to and #message placeholders are expected to become the recipient and text, as
            // the recorded "5550001\tDirect" line shows.
            Database.Reset(gateway.Url + "send", "plain", "to=#to&message=#message");
            int pastTray = NewTray(), futureTray = NewTray(), refusedTray = NewTray();
            // Tray 0 stands for a row without a tray. The rows cover no schedule, a past and a
            // future schedule, an empty recipient, a row created three days ago, and a final row
            // that shows the run goes on after the refused and stale ones.
            int direct = Database.Queue(0, "5550001", "Direct", null, DateTime.Now);
            int past = Database.Queue(pastTray, "5550002", "Past", DateTime.Now.AddHours(-1), DateTime.Now);
            int future = Database.Queue(futureTray, "5550003", "Future", DateTime.Now.AddHours(1), DateTime.Now);
            int refused = Database.Queue(refusedTray, "", "Nobody", null, DateTime.Now);
            int stale = Database.Queue(refusedTray, "5550005", "Stale", null, DateTime.Now.AddDays(-3));
            int after = Database.Queue(0, "5550006", "After", null, DateTime.Now);

            await new SMSJob().Execute(null);

            Assert.Equal("1|Sms Send Successfully", Database.Outcome(direct));
            Assert.Equal("1|Sms Send Successfully", Database.Outcome(past));
            Assert.Equal("1,1,SMS Sending Start Successfully", Tray(pastTray));
            // The future row stays pending ("|"), yet its tray is still expected to be marked 1,1.
            Assert.Equal("|", Database.Outcome(future));
            Assert.Equal("1,1,SMS Sending Start Successfully", Tray(futureTray));
            Assert.Equal("2|Refused: no recipient given", Database.Outcome(refused));
            // The row created three days ago is expected to get status -99 and never reach the
            // gateway.
            Assert.Equal("-99|2 days before Old Data status changed", Database.Outcome(stale));
            Assert.Equal("1|Sms Send Successfully", Database.Outcome(after));
            // Only three lines are recorded, in Transaction_Id order, matching the ORDER BY of
            // GetPendingSMS.
            Assert.Equal(new[] { "5550001\tDirect", "5550002\tPast", "5550006\tAfter" }, gateway.TakeRecorded());
        }

        [Fact]
        public void EachRequestFormReachesTheGateway()
        {
            // The "json" form takes apikey and senderid from the parameter string, and quotes and
            // backslashes in the text must arrive unchanged.
            string reply = SMSUtilities.InvokeSMSAlert(gateway.Url, "", "", "5550101", "Json \"text\" \\ end", "json", "apikey=KEY1&senderid=SENDER", 0, "", "");
            Assert.Contains("success", reply);
            Assert.Equal(new[] { "5550101\tJson \"text\" \\ end\tKEY1\tSENDER" }, gateway.TakeRecorded());

            // The text is sent as URL-safe, unpadded Base64 and is expected to arrive decoded.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("Decoded ~ text")).TrimEnd('=').Replace('+', '-'); // URL-safe, unpadded
            Assert.Contains("MessageSent", SMSUtilities.InvokeSMSAlert(gateway.Url, "", "", "5550102", base64, "thridParty", "to=#to&message=#message", 0, "", ""));
            Assert.Contains("MessageSent", SMSUtilities.InvokeSMSAlert(gateway.Url, "", "", "+5550103", "Plain & text + #1", "thridParty", "to=#to&message=#message", 0, "", ""));
            Assert.Equal(new[] { "5550102\tDecoded ~ text", "+5550103\tPlain & text + #1" }, gateway.TakeRecorded());

            // An empty form still fills the template. Here #GUID and #templateid take the last two
            // arguments, "G7" and "T9".
            Assert.Contains("MessageSent", SMSUtilities.InvokeSMSAlert(gateway.Url, "", "", "5550104", "A&B", "", "to=#to&message=#message-#GUID-#templateid", 0, "G7", "T9"));
            Assert.Equal(new[] { "5550104\tA&B-G7-T9" }, gateway.TakeRecorded());

            // A JSON parameter string without senderid is expected to give an empty reply, with no
            // request recorded.
            Assert.Equal("", SMSUtilities.InvokeSMSAlert(gateway.Url, "", "", "5550105", "Json text", "json", "apikey=KEY1", 0, "", ""));
            Assert.Empty(gateway.TakeRecorded());
        }
    }
}
