/*
 * Starts the host executable once as a child process for the whole class, through the xUnit class
 * fixture, and calls its services over SOAP on localhost port 8080, as an outside client would.
 * Each test builds its own client channel and puts a fresh GUID into its folder, tenant or
 * subject, so data left by other runs cannot match. Results are checked outside the service: files
 * on disk, account replies, or mail files that the mail server stores, polled through
 * TestServers.WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using VelroLor.File.Core;
using VelroLor.Membership.Core.Interface;
using VelroLor.Messaging.Core;
using VelroLor.Messaging.Core.Model;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The services called over SOAP, as a client would, through the host program and its own configuration.
    /// </summary>
    public class HostTests : IClassFixture<HostTests.RunningHost>
    {
        /// <summary>
        /// xUnit creates this once before the class's first test and disposes it after the last, so
        /// every test shares one host process.
        /// </summary>
        public class RunningHost : IDisposable
        {
            private readonly Process _process;

            public RunningHost()
            {
                // Runs the host under mono from the test output directory, which must hold the
                // executable and its configuration; output is redirected so the constructor can
                // read the readiness lines.
                var startInfo = new ProcessStartInfo("mono", "VelroLor.Host.exe")
                {
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                _process = Process.Start(startInfo);
                // The host writes one line per service once its endpoint listens.
                for (var service = 0; service < 3; service++)
                    _process.StandardOutput.ReadLine();
            }

            public void Dispose()
            {
                // WaitForExit after Kill makes disposal return only once the process has ended.
                _process.Kill();
                _process.WaitForExit();
            }
        }

        private static T Client<T>(string service)
        {
            // 1 << 20 = 1,048,576 bytes raises the binding's default reply limit of 65,536; the
            // endpoint is the localhost base address plus the service name.
            return new ChannelFactory<T>(new BasicHttpBinding { MaxReceivedMessageSize = 1 << 20 }, "http://localhost:8080/" + service).CreateChannel();
        }

        [Fact]
        public void FileService_WritesTheFilesSentToIt()
        {
            // The GUID in "N" format is 32 hex digits without dashes, so each run gets its own
            // folder.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "files-" + Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                Client<IFileService>("FileService").Send(FileServiceTests.Folder(folder));

                Assert.Equal("quarterly report", File.ReadAllText(Path.Combine(folder, "report.txt")));
                Assert.True(File.Exists(Path.Combine(folder, "logo.png")));
            }
            finally
            {
                // The recursive delete sits in finally, so the folder and whatever the service
                // wrote are removed even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void Authentication_RegistersAndLogsIn_WithItsModelTypes()
        {
            // Each run uses a fresh tenant, so registering the same user name never meets an
            // account left by an earlier run.
            var tenant = "host-" + Guid.NewGuid().ToString("N");
            var authentication = Client<IAuthentication>("Authentication");
            try
            {
                var status = authentication.Register(tenant, "alice", "Secret123", null, true);
                var detail = authentication.Login(tenant, "alice", "Secret123", null);

                Assert.True(status.Success);
                Assert.Equal("Account registered.", status.Message);
                Assert.True(detail.Success);
                Assert.Equal("alice", detail.Username);
                Assert.True(detail.RequiresPasswordReset);
                Assert.NotEqual(Guid.Empty, detail.AccountId);
                Assert.False(authentication.Login(tenant, "alice", "Wrong1234", null).Success);
            }
            finally
            {
                authentication.ClearAll(tenant);
            }
        }

        [Fact]
        public void MessagingService_SendsTheMergedMailThroughSmtp()
        {
            // The GUID in the subject lets the search pick this test's mail out of a directory
            // shared with other tests.
            var subject = "Report " + Guid.NewGuid();
            var message = new MailMessage
            {
                RecipientCsv = "ann@example.com,bob@example.com",
                ReplyToCsv = "desk@example.com",
                Subject = subject,
                Body = "Write to {{SUPPORT_EMAIL}}."
            };
            message.Attachments.Add(new Attachment { FileName = "notes.txt", FileExtension = "txt", DisplayName = "Notes", Base64Content = Convert.ToBase64String(Encoding.ASCII.GetBytes("attached notes")) });

            Client<IMessagingService>("MessagingService").SendEmail(message);

            // WaitFor tries 100 times with 100 ms sleeps, so the mail has about ten seconds to
            // appear before a TimeoutException.
            var mail = TestServers.WaitFor(() => Directory.GetFiles(Path.Combine(TestServers.MailDirectory, "new")).Select(File.ReadAllText).FirstOrDefault(text => text.Contains(subject)));
            Assert.Contains("X-MailFrom: noreply@velrolor.local", mail);
            // The recipients go in comma-separated without spaces and are expected back joined by
            // comma and space.
            Assert.Contains("X-RcptTo: ann@example.com, bob@example.com", mail);
            Assert.Contains("Reply-To: desk@example.com", mail);
            Assert.Contains("Write to support@velrolor.local.", mail);
            Assert.Contains(Convert.ToBase64String(Encoding.ASCII.GetBytes("attached notes")), mail);
        }

        [Fact]
        public void MessagingService_SendsEveryMailOfConcurrentCalls()
        {
            var subject = "Batch " + Guid.NewGuid();

            // Three concurrent calls, for indexes 0 to 2, each through its own channel, sharing
            // one subject.
            System.Threading.Tasks.Parallel.For(0, 3, index => Client<IMessagingService>("MessagingService").SendEmail(new MailMessage { RecipientCsv = "ann@example.com", Subject = subject, Body = "Mail " + index }));

            // Gives the subject once exactly three stored mails carry it and null otherwise, since
            // WaitFor needs a reference type; with no assertion, a missing mail fails the test
            // through the timeout.
            TestServers.WaitFor(() => Directory.GetFiles(Path.Combine(TestServers.MailDirectory, "new")).Count(file => File.ReadAllText(file).Contains(subject)) == 3 ? subject : null);
        }

        [Fact]
        public void MessagingService_IsValidEmail()
        {
            var messaging = Client<IMessagingService>("MessagingService");

            Assert.True(messaging.IsValidEmail("ann@example.com"));
            Assert.False(messaging.IsValidEmail("not an address"));
        }
    }
}
