/*
 * Drives the Email class and FilesUtils directly against a fixed-size record file in a fresh temp
 * folder and, where mail is sent, a local netDumbster SMTP server. Each sending test writes host,
 * group and message records through ServiceTests.WriteRecords and calls ReadEmailInformation once.
 * It then waits for the server to receive mail and reads record 6 back to see whether it was
 * cleared or kept. Other tests cover login decryption from bytes at fixed offsets, console
 * stamping and log level filtering, address validation and reads by record index.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using log4net;
using log4net.Appender;
using log4net.Repository.Hierarchy;
using netDumbster.smtp;
using SMTPClient.Objects;
using Xunit;

namespace SMTPClient.Tests
{
    public class EmailTests
    {
        /// <summary>
        /// Each test gets its own temp folder, so records and attachments never collide, and the
        /// trailing separator lets file names be appended directly. CheckDBAlreadyExists must run
        /// before the file is used, since the login test opens it with FileMode.Open, which needs
        /// it to exist.
        /// </summary>
        private static Email NewEmailFile(out string sFolder, out string sFile)
        {
            sFolder = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            sFile = sFolder + "EmailConfiguration.dat";
            Email email = new Email(sFile, "ALL");
            email.CheckDBAlreadyExists(sFolder, "EmailConfiguration.dat");
            return email;
        }

        [Fact]
        public void QueuedEmailIsSentToItsGroupWithAttachmentThenClearedAndAttachmentDeleted()
        {
            Email email = NewEmailFile(out string sFolder, out string sFile);
            string sAttachment = sFolder + "report.csv";
            File.WriteAllText(sAttachment, "tank;level\n3;5\n");
            using (SimpleSmtpServer server = SimpleSmtpServer.Start())
            {
                // The host record carries this server's port, so the one pass of
                // ReadEmailInformation that follows sends to it.
                ServiceTests.WriteRecords(sFile, server.Configuration.Port, sAttachment);
                email.ReadEmailInformation();

                Assert.True(ServiceTests.WaitFor(() => server.ReceivedEmailCount == 1));
                SmtpMessage message = server.ReceivedEmail[0];
                Assert.Equal("service@example.com", message.FromAddress.Address);
                // The email record names group 0, so the recipients are the two addresses of group
                // record 1, in field order.
                Assert.Equal(new[] { "ops@example.com", "shift@example.com" }, message.ToAddresses.Select(a => a.Address));
                Assert.Equal("Tank level low", message.Subject);
                Assert.Contains("Content-Type: text/html", message.Data);
                Assert.Contains(message.MessageParts, p => p.BodyData == "<b>Tank 3</b> is at 5%");
                // The attachment part is found by its file name in the headers and must carry the
                // file's text unchanged.
                Assert.Contains(message.MessageParts, p => p.HeaderData.Contains("report.csv") && p.BodyData == "tank;level\n3;5\n");
            }
            bool bReady = false;
            // Read after the server is gone: a sent message leaves record 6 with flag 0 and an
            // emptied subject field, and its attachment file is deleted.
            EmailClassObjects.sEmailConfiguration record = SMTPEmailConfigObject.GetEmailConfigurationByIndex(sFile, 6, ref bReady);
            Assert.Equal((0, ""), (record.iStatusFlag, record.sParam_Third));
            Assert.False(File.Exists(sAttachment));
        }

        /// <summary>
        /// Rows give host flag, group index, server state, messages expected and record 6's flag
        /// afterwards. Only the missing attachment still sends, with "Missing attachment" appended
        /// to the subject, and clears the record; group 3, host flag 0 or a stopped server leave it
        /// queued with flag 1.
        /// </summary>
        [Theory]
        [InlineData("missing attachment", 0x02, 0, true, 1, 0)]
        [InlineData("group not configured", 0x02, 3, true, 0, 1)]
        [InlineData("host not enabled", 0x00, 0, true, 0, 1)]
        [InlineData("server refusing", 0x02, 0, false, 0, 1)]
        public void ErrorPathsSendOrKeepTheRecord(string sCase, short iHostFlag, int iGroup, bool bServerUp, int iExpectedSent, short iExpectedFlag)
        {
            Email email = NewEmailFile(out string sFolder, out string sFile);
            using (SimpleSmtpServer server = SimpleSmtpServer.Start())
            {
                // The port is taken before Stop, so the host record points at a closed port and
                // the send fails.
                int iPort = server.Configuration.Port;
                if (!bServerUp)
                    server.Stop();
                ServiceTests.WriteRecords(sFile, iPort, sFolder + "missing.csv", iHostFlag, iGroup);
                email.ReadEmailInformation();

                // With 0 expected the condition already holds and WaitFor returns at once; the
                // flag check below shows the record was kept.
                Assert.True(ServiceTests.WaitFor(() => server.ReceivedEmailCount == iExpectedSent), sCase);
                if (iExpectedSent > 0)
                    Assert.Equal("Tank level lowMissing attachment", server.ReceivedEmail[0].Subject);
            }
            bool bReady = false;
            Assert.Equal(iExpectedFlag, SMTPEmailConfigObject.GetEmailConfigurationByIndex(sFile, 6, ref bReady).iStatusFlag);
        }

        [Fact]
        public void LoginIsDecryptedWithTheKeyOfEncryptionTxtElseTheDefaultKey()
        {
            string sCurrentDirectory = Environment.CurrentDirectory;
            Email email = NewEmailFile(out string sFolder, out string sFile);
            try
            {
                // Encryption.txt is written to this folder, so its key can only be found when the
                // current directory points here.
                Environment.CurrentDirectory = sFolder;
                // The default key runs first, before Encryption.txt exists; the file then stays,
                // so the second pass shows its key, despite the trailing newline, takes
                // precedence.
                foreach (string sKey in new[] { AESEncryption.DEFAULT_AES_KEY, "0123456789ABCDEF" })
                {
                    if (sKey != AESEncryption.DEFAULT_AES_KEY)
                        File.WriteAllText(sFolder + "Encryption.txt", sKey + "\n");
                    AESEncryption aes = new AESEncryption();
                    aes.key = Encoding.ASCII.GetBytes(sKey);
                    // a user whose encrypted form ends with a zero byte, like the field's zero fill
                    string sUser = Enumerable.Range(0, 5000).Select(i => "user" + i).First(s => aes.EncryptBytes(Encoding.ASCII.GetBytes(s)).Last() == 0);
                    using (FileStream fs = new FileStream(sFile, FileMode.Open))
                    {
                        // 767 and 1022 are where the user and password fields sit inside record 0,
                        // which starts at byte 0.
                        fs.Seek(767, SeekOrigin.Begin);
                        fs.Write(aes.EncryptBytes(Encoding.ASCII.GetBytes(sUser)));
                        fs.Seek(1022, SeekOrigin.Begin);
                        fs.Write(aes.EncryptBytes(Encoding.ASCII.GetBytes("s3cret")));
                    }
                    string sUsername = string.Empty;
                    string sPassword = string.Empty;
                    Assert.True(email.GetSMTPAuthorizationParameters(sFile, ref sUsername, ref sPassword));
                    // Both values come back with their zero fill, so only the text before the
                    // first '\0' is compared.
                    Assert.Equal((sUser, "s3cret"), (sUsername.Split('\0')[0], sPassword.Split('\0')[0]));
                }
                // A 1000-byte file ends before offset 1022 and inside the first 1534-byte record,
                // and must make the call return false.
                File.WriteAllBytes(sFile, new byte[1000]);
                string sShortUsername = string.Empty;
                string sShortPassword = string.Empty;
                Assert.False(email.GetSMTPAuthorizationParameters(sFile, ref sShortUsername, ref sShortPassword));
            }
            finally
            {
                // The current directory is process-wide, so it is restored even when an assertion
                // fails.
                Environment.CurrentDirectory = sCurrentDirectory;
            }
        }

        [Fact]
        public void LogMessagesStampsTheConsoleAndLogsAtTheGivenLevel()
        {
            // With level "ERROR" only the ERROR call may reach log4net, while the INFO call must
            // still appear on the console.
            Email email = new Email("EmailConfiguration.dat", "ERROR");
            MemoryAppender memory = new MemoryAppender();
            // The memory appender goes on the root of the repository for Email's assembly and is
            // removed in finally so other tests see no extra appender.
            Logger root = ((Hierarchy)LogManager.GetRepository(typeof(Email).Assembly)).Root;
            root.AddAppender(memory);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                email.LogMessages("INFO", "Tank filled");
                email.LogMessages("ERROR", "Tank empty");
            }
            finally
            {
                Console.SetOut(console);
                root.RemoveAppender(memory);
            }
            // The console stamp is the date as dd:MM:yyyy, a space, hours, minutes and seconds
            // joined by dots, six fractional digits, a colon and the message.
            Assert.Matches(DateTime.Now.ToString("dd:MM:yyyy") + @" \d\d\.\d\d\.\d\d\.\d{6}:Tank filled", output.ToString());
            Assert.Equal(new[] { "Tank empty" }, memory.GetEvents().Select(e => e.RenderedMessage));
        }

        [Fact]
        public void IsValidEmailAddressAcceptsWellFormedAndIdnAddressesOnly()
        {
            Email email = new Email("EmailConfiguration.dat", "OFF");
            Assert.True(email.IsValidEmailAddress("ops@example.com"));
            // A non-ASCII domain counts as valid, while a doubled @, a missing @ and the empty
            // string do not.
            Assert.True(email.IsValidEmailAddress("ops@bücher.example"));
            Assert.False(email.IsValidEmailAddress("ops@@example.com"));
            Assert.False(email.IsValidEmailAddress("ops.example.com"));
            Assert.False(email.IsValidEmailAddress(""));
        }

        [Fact]
        public void FilesUtilsWritesAndReadsRecordsByIndex()
        {
            string sFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "records.dat");
            FilesUtils files = new FilesUtils();
            // Open_WithoutCreate fails on a file that is not there, whereas Open creates it.
            Assert.False(files.Open_WithoutCreate(sFile));
            Assert.True(files.Open(sFile));
            Assert.True(files.Write(2, ServiceTests.Record(0x01, "4", "", "Pump stopped", "", "")));
            bool bReady = false;
            EmailClassObjects.sEmailConfiguration record = (EmailClassObjects.sEmailConfiguration)files.Read(2, new EmailClassObjects.sEmailConfiguration(1), ref bReady);
            Assert.True(bReady);
            Assert.Equal(("4", "Pump stopped"), (record.sParam_First, record.sParam_Third));
            // Record 2 starts at 2 × 1534 = 3068 and sParam_Third 512 bytes into it, so the 12
            // bytes at 3580 are exactly "Pump stopped".
            Assert.Equal(Encoding.ASCII.GetBytes("Pump stopped"), files.ReadByByte(0, 2 * 1534 + 512, 12, ref bReady));
            // After writing index 2 the file holds three records, so index 3 starts at its end,
            // byte 4602, and the read clears bReady.
            files.Read(3, record, ref bReady);
            Assert.False(bReady);
            Assert.True(files.Close());
        }
    }
}
