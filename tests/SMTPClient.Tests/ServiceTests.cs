/*
 * Supplies the polling wait, record builder and record writer the email tests share, and runs the
 * built service as a separate dotnet process in a temp working folder. The end-to-end test checks
 * that the service creates its record file with defaults, refuses a second instance in the same
 * folder, and sends and clears an email queued while it runs. Test parallelism is turned off for
 * the assembly, since tests share the log file, the current directory, Console.Out and the log4net
 * root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using netDumbster.smtp;
using SMTPClient.Objects;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SMTPClient.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Polls up to 150 times at 100 ms, about 15 seconds, then checks once more; a condition
        /// that already holds returns at once.
        /// </summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }

        internal static EmailClassObjects.sEmailConfiguration Record(short iStatusFlag, string sParam_First, string sParam_Second, string sParam_Third, string sParam_Fourth, string sParam_Fifth)
        {
            EmailClassObjects.sEmailConfiguration record = new EmailClassObjects.sEmailConfiguration(1);
            record.iStatusFlag = iStatusFlag;
            record.sParam_First = sParam_First;
            record.sParam_Second = sParam_Second;
            record.sParam_Third = sParam_Third;
            record.sParam_Fourth = sParam_Fourth;
            record.sParam_Fifth = sParam_Fifth;
            return record;
        }

        /// <summary>
        /// Writes an enabled host, group 0 with two addresses and one email to group iGroup, as the calling application does
        /// </summary>
        internal static void WriteRecords(string sFile, int iPort, string sAttachment, short iHostFlag = 0x02, int iGroup = 0)
        {
            FilesUtils files = new FilesUtils();
            Assert.True(files.Open(sFile));
            // Slots 0, 1 and 6 hold the host, group 0 and the queued email; port and group index
            // are stored as text.
            files.Write(0, Record(iHostFlag, "service@example.com", "127.0.0.1", iPort.ToString(), "", ""));
            files.Write(1, Record(0x01, "ops@example.com", "shift@example.com", "", "", ""));
            files.Write(6, Record(0x01, iGroup.ToString(), "", "Tank level low", "<b>Tank 3</b> is at 5%", sAttachment));
            files.Close();
        }

        private static Process StartService(string sWorkingFolder)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "SMTPClient.dll"));
            // The working folder decides where the service creates its Email folder and record
            // file.
            startInfo.WorkingDirectory = sWorkingFolder;
            startInfo.RedirectStandardOutput = true;
            return Process.Start(startInfo);
        }

        [Fact]
        public void ServiceCreatesFileKeepsOneInstanceAndSendsWhatIsQueued()
        {
            string sFolder = Directory.CreateTempSubdirectory().FullName;
            string sFile = Path.Combine(sFolder, "Email", "EmailConfiguration.dat");
            string sLog = Path.Combine(AppContext.BaseDirectory, "SMTPClient.log");
            bool bReady = false;
            // Deleted first so the success line checked at the end can only come from this run.
            File.Delete(sLog);
            Process service = StartService(sFolder);
            try
            {
                string sOutput = string.Empty;
                // Output arrives on another thread through events, so appends are locked.
                service.OutputDataReceived += (sender, e) => { lock (service) { sOutput += e.Data + "\n"; } };
                service.BeginOutputReadLine();
                Assert.True(WaitFor(() => sOutput.Contains("SMTP Not enabled")), sOutput);
                Assert.Matches(DateTime.Now.ToString("dd:MM:yyyy") + @" \d\d\.\d\d\.\d\d\.\d{6}:SMTP Not enabled", sOutput);
                // 206 records of 1534 bytes make 316004 bytes; the default host record has flag 0,
                // which is why the service reports SMTP not enabled.
                Assert.Equal(206 * 1534, new FileInfo(sFile).Length);

                EmailClassObjects.sEmailConfiguration host = SMTPEmailConfigObject.GetEmailConfigurationByIndex(sFile, 0, ref bReady);
                Assert.Equal(("SE@MAILHOST.EXAMPLE", "0.0.0.0", "25", (short)0), (host.sParam_First, host.sParam_Second, host.sParam_Third, host.iStatusFlag));

                Process second = StartService(sFolder);
                // The second instance must print its message and exit by itself, or ReadToEnd
                // would not return.
                string sSecondOutput = second.StandardOutput.ReadToEnd();
                second.WaitForExit();
                Assert.Contains("Instance Already Running!", sSecondOutput);

                using (SimpleSmtpServer server = SimpleSmtpServer.Start())
                {
                    // The running service picks up records written to its live file, sends, and
                    // then clears record 6.
                    WriteRecords(sFile, server.Configuration.Port, null);
                    Assert.True(WaitFor(() => server.ReceivedEmailCount == 1), sOutput);
                    Assert.Equal("Tank level low", server.ReceivedEmail[0].Subject);
                    Assert.True(WaitFor(() => SMTPEmailConfigObject.GetEmailConfigurationByIndex(sFile, 6, ref bReady).iStatusFlag == 0));
                }
                Assert.Contains("INFO  SMTPClient.Email - Email Send successfully !", File.ReadAllText(sLog));
            }
            finally
            {
                service.Kill();
                service.WaitForExit();
            }
        }
    }
}
