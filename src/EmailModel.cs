/*
 * Runs a single-instance console service that sends email described by records in a binary
 * configuration file, and runs again whenever that file is written. Main takes a named mutex,
 * makes sure the file exists, runs one pass of Email.ReadEmailInformation, then lets a
 * FileSystemWatcher start further passes through OnChanged. Each pass reads record 0 for the SMTP
 * server and walks records 6 to 205 as messages. Each configured message names a group record
 * whose fields are its recipients. A successful send blanks the message record so it is not sent
 * again, and deletes its attachment. The static logger s_Log is shared by every Email instance,
 * and LogMessages writes both to it and to the console.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net.Mail;
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using SMTPClient.Objects;
using log4net;
using log4net.Config;

namespace SMTPClient
{
    class Program
    {
        /// <summary>
        /// Counts the change signals taken in Main's wait loop.
        /// </summary>
        private static int iEventRiseCount = 0;

        /// <summary>
        /// Replaced in Main before any pass runs; constructing it still configures log4net and sets
        /// the shared logger level.
        /// </summary>
        private static Email email = new Email(@".//", "ALL");

        /// <summary>
        /// Relative to the process working directory; both the watcher path and the configuration
        /// file path are built from it.
        /// </summary>
        private static string pathValue = @".//Email//";

        private static string EmailConfigurationFiles = string.Empty;

        /// <summary>
        /// OnChanged re-reads only when the changed file's name equals this exactly; String.Equals
        /// compares ordinally, so case matters.
        /// </summary>
        private static string EmailConfigurationFilesName = "EmailConfiguration.dat";

        static void Main(string[] args)
        {
            string appGuid = "SMTPClient";

            // The named mutex makes the process single-instance: WaitOne(0) returns at once, false
            // when another process already holds the same name, so a second launch prints a
            // message and exits.
            using (Mutex mutex = new Mutex(false, appGuid))
            {
                if (!mutex.WaitOne(0, false))
                {
                    Console.WriteLine("Instance Already Running!");
                    return;
                }
                else
                {
                    String emailAddress = string.Empty;
                    // Gives .//Email//EmailConfiguration.dat; CheckDBAlreadyExists joins the same
                    // two parts by plain concatenation, which works because pathValue ends in a
                    // separator.
                    EmailConfigurationFiles = Path.Combine(pathValue, EmailConfigurationFilesName);
                    email = new Email(EmailConfigurationFiles, "ALL");
                    // Must run before the first read so a fresh install gets a file with all 206
                    // default records; that first pass then stops early because the default server
                    // record has the service-enabled bit clear.
                    email.CheckDBAlreadyExists(pathValue, EmailConfigurationFilesName);
                    email.ReadEmailInformation();
                    FileSystemWatcher watcher = new FileSystemWatcher();
                    watcher.Path = pathValue;
                    watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.LastAccess;
                    ManualResetEvent workToDo = new ManualResetEvent(false);
                    // Replaces the filter set just before, so only last-write changes raise
                    // Changed.
                    watcher.NotifyFilter = NotifyFilters.LastWrite;
                    // Handlers run on a thread-pool thread in the order added: the first only
                    // wakes the loop below, the second does the actual re-read.
                    watcher.Changed += new FileSystemEventHandler(delegate (object source, FileSystemEventArgs e) { workToDo.Set(); });
                    watcher.Changed += new FileSystemEventHandler(OnChanged);
                    // Events start only from here, so a change made between the first
                    // ReadEmailInformation and this point raises nothing.
                    watcher.EnableRaisingEvents = true;
                    // The loop only keeps the process, and with it the mutex and watcher, alive;
                    // all email work happens in OnChanged on the watcher's thread.
                    while (true)
                    {
                        bool bWait = workToDo.WaitOne();
                        if (bWait)
                        {
                            // Reset re-arms the event so the next WaitOne blocks until another
                            // change arrives.
                            workToDo.Reset();
                            ++iEventRiseCount;
                        }
                        else
                            email.LogMessages("ERROR", "Timed-out, check if there is any file changed anyway, in case we missed a signal");
                    }
                }
            }
        }

        /// <summary>
        /// Called for any file in the watched directory; one save can raise several Changed events,
        /// and each matching one starts a full pass.
        /// </summary>
        private static void OnChanged(object source, FileSystemEventArgs e)
        {
            Console.WriteLine($"File: {e.FullPath} {e.ChangeType}");
            FileInfo fi = new FileInfo(e.FullPath);
            Console.WriteLine(fi.Name);
            if (fi.Name.Equals(EmailConfigurationFilesName))
            {
                email.ReadEmailInformation();
            }
        }
    }

    /// <summary>
    /// Holds the SMTP settings of the current pass in its protected properties, filled by
    /// SetSMTPParameters and read by sendEmail; record reads and writes come from the inherited
    /// SMTPEmailConfigObject methods.
    /// </summary>
    public class Email : SMTPEmailConfigObject
    {
        #region properties

        protected string FromAddress { get; set; }

        protected string HostAddress { get; set; }

        protected int SMTPPort { get; set; }

        protected string Username { get; set; }

        protected string Password { get; set; }

        protected string Domain { get; set; }

        protected bool SecurityEnable { get; set; }

        protected bool AuthenticationEnable { get; set; }

        /// <summary>
        /// Milliseconds, handed to SmtpClient.Timeout; the constructor sets it to 5000.
        /// </summary>
        protected int Timeout { get; set; }

        protected int EmailEnabled { get; set; }

        protected string logLevel { get; set; }

        #endregion

        /// <summary>
        /// Static, so each Email constructor resets the level that every instance logs with.
        /// </summary>
        static ILog s_Log;

        /// <summary>
        /// Bit masks tested against a record's iStatusFlag: 0x01 marks a message or group record as
        /// configured, while 0x02 (service enabled), 0x04 (authentication) and 0x08 (SSL) are read
        /// only from record 0.
        /// </summary>
        private int isConfigured = 0x01;
        private int kIsEmailServiceEnabled = 0x02;
        private int kIsAuthenticationEnabled = 0x04;
        private int kIsSecurityEnabled = 0x08;

        private string EmailConfigurationFile = string.Empty;
        /// <summary>
        /// Set by CheckDomainMapper during the Regex.Replace call in IsValidEmailAddress, which
        /// clears it first.
        /// </summary>
        private bool bInvalidEmailAddress = false;
        String sLogLevel = string.Empty;
        private static int iMax_Email = 200;
        private static int iMax_Email_Group = 5;
        private static int iMax_EmailServer = 1;
        /// <summary>
        /// 200 + 5 + 1 = 206 records: index 0 is the server, 1 to 5 are skipped by the message
        /// loop, and 6 to 205 are messages.
        /// </summary>
        private int iMax_Email_Index = iMax_Email + iMax_Email_Group + iMax_EmailServer;

        /// <summary>
        /// Create email instance values
        /// </summary>
        /// <param name="ConfigurationPath">actual configration path to specific S1 instance database</param>
        /// <param name="sLogingLevel">Loging level</param>
        public Email(string ConfigurationPath, string sLogingLevel)
        {
            s_Log = LogManager.GetLogger(typeof(Email));
            BasicConfigurator.Configure();
            XmlConfigurator.Configure();
            // A null level name throws NullReferenceException here; any name other than the six
            // cases below turns the logger off.
            sLogLevel = sLogingLevel.ToUpper();
            Timeout = 5000;
            EmailConfigurationFile = ConfigurationPath;
            switch (sLogLevel)
            {
                case "FATAL":
                    ((log4net.Repository.Hierarchy.Logger)s_Log.Logger).Level = log4net.Core.Level.Fatal;
                    break;
                case "ERROR":
                    ((log4net.Repository.Hierarchy.Logger) s_Log.Logger).Level = log4net.Core.Level.Error;
                    break;
                case "WARN":
                    ((log4net.Repository.Hierarchy.Logger) s_Log.Logger).Level = log4net.Core.Level.Warn;
                    break;
                case "INFO":
                    ((log4net.Repository.Hierarchy.Logger) s_Log.Logger).Level = log4net.Core.Level.Info;
                    break;
                case "DEBUG":
                    ((log4net.Repository.Hierarchy.Logger) s_Log.Logger).Level = log4net.Core.Level.Debug;
                    break;
                case "ALL":
                    ((log4net.Repository.Hierarchy.Logger)s_Log.Logger).Level = log4net.Core.Level.All;
                    break;
                // An unrecognized name, for example "TRACE", sets Off; LogMessages still writes
                // every message to the console.
                default:
                    ((log4net.Repository.Hierarchy.Logger)s_Log.Logger).Level = log4net.Core.Level.Off;
                    break;
            }
        }

        /// <summary>
        /// Set SMTP parameters from the email server configuration
        /// </summary>
        private bool SetSMTPParameters(EmailClassObjects.sEmailConfiguration ObjEmail)
        {
            // A clear enabled bit in record 0 makes this return false, and ReadEmailInformation
            // then ends the whole pass.
            if ((ObjEmail.iStatusFlag & kIsEmailServiceEnabled) != kIsEmailServiceEnabled)
            {
                LogMessages("ERROR", "SMTP Not enabled");
                return false;
            }

            // Record 0 holds sender address, host and port as text; a port that is not a number
            // throws from Convert.ToInt32, which the outer catch in ReadEmailInformation logs,
            // ending the pass.
            FromAddress = ObjEmail.sParam_First;
            HostAddress = ObjEmail.sParam_Second;
            SMTPPort = Convert.ToInt32(ObjEmail.sParam_Third);
            string sUsername = string.Empty;
            string sPassword = string.Empty;
            // Fills both strings with the decrypted stored user name and password, which keep
            // trailing zero bytes from block padding.
            GetSMTPAuthorizationParameters(EmailConfigurationFile, ref sUsername, ref sPassword);
            // Split always yields at least one element, and element 0 is the text before the first
            // NUL, for example "user\0\0\0" gives "user".
            string[] sTempUsername = sUsername.Split('\0');
            string[] sTempPassword = sPassword.Split('\0');
            Username = sTempUsername[0];
            Password = sTempPassword[0];
            // Left empty, so sendEmail builds its credential without a domain.
            Domain = "";

            if ((ObjEmail.iStatusFlag & kIsAuthenticationEnabled) == kIsAuthenticationEnabled)
                AuthenticationEnable = true;
            else
                AuthenticationEnable = false;

            if ((ObjEmail.iStatusFlag & kIsSecurityEnabled) == kIsSecurityEnabled)
                SecurityEnable = true;
            else
                SecurityEnable = false;
            return true;
        }

        /// <summary>
        /// Read email config parameters
        /// </summary>
        public void ReadEmailInformation()
        {
            bool bSucessData = false;
            try
            {
                // Reads all 206 records in one open; a failed open gives an empty list, which the
                // count check below catches.
                List<EmailClassObjects.sEmailConfiguration> EmailConfigurationFileInformation =
                    GetEmailConfiguration(EmailConfigurationFile, iMax_Email_Index, ref bSucessData);
                if (EmailConfigurationFileInformation.Count < 1)
                {
                    LogMessages("ERROR", "Email buffer not contains valid data");
                    return;
                }

                // Walks message records 6 to 205 in order; a return inside the loop ends the pass,
                // while continue only skips the current record.
                for (int iEmailIndex = iMax_EmailServer + iMax_Email_Group; iEmailIndex < iMax_Email_Index; iEmailIndex++)
                {
                    // Record 0 is read from the file again on every iteration, so server settings
                    // written during a pass apply to the later messages.
                    EmailClassObjects.sEmailConfiguration Email_Host_Configuration =
                        GetEmailConfigurationByIndex(EmailConfigurationFile, 0, ref bSucessData);
                    // A struct copy: changes made to it below, such as appending to the subject,
                    // reach neither the list nor the file.
                    EmailClassObjects.sEmailConfiguration Email_Configuration =
                        EmailConfigurationFileInformation[iEmailIndex];
                    if (!SetSMTPParameters(Email_Host_Configuration))
                        return;
                    // Only records with the configured bit are sent; the blank records written
                    // after a send have flag 0 and are skipped.
                    if ((Email_Configuration.iStatusFlag & isConfigured) != 0)
                    {
                        int iTempIndex = 0;
                        try
                        {
                            // sParam_First holds a group number and the group record sits one
                            // index higher, for example "2" selects record 3; if the text is not a
                            // number, iTempIndex stays 0 and record 0 is checked instead.
                            iTempIndex = Convert.ToInt32(Email_Configuration.sParam_First);
                            iTempIndex++;
                        }
                        catch
                        {
                        }

                        List<string> ToAdress = new List<string>();
                        List<string> Attachment = new List<string>();
                        // The group record's five text fields are up to five recipient addresses,
                        // and empty ones are left out; an index past 205 throws
                        // ArgumentOutOfRangeException, which the outer catch logs, ending the
                        // pass.
                        if ((EmailConfigurationFileInformation[iTempIndex].iStatusFlag & (isConfigured)) == isConfigured)
                        {
                            if (!string.IsNullOrEmpty(EmailConfigurationFileInformation[iTempIndex].sParam_First))
                                ToAdress.Add(EmailConfigurationFileInformation[iTempIndex].sParam_First);
                            if (!string.IsNullOrEmpty(EmailConfigurationFileInformation[iTempIndex].sParam_Second))
                                ToAdress.Add(EmailConfigurationFileInformation[iTempIndex].sParam_Second);
                            if (!string.IsNullOrEmpty(EmailConfigurationFileInformation[iTempIndex].sParam_Third))
                                ToAdress.Add(EmailConfigurationFileInformation[iTempIndex].sParam_Third);
                            if (!string.IsNullOrEmpty(EmailConfigurationFileInformation[iTempIndex].sParam_Fourth))
                                ToAdress.Add(EmailConfigurationFileInformation[iTempIndex].sParam_Fourth);
                            if (!string.IsNullOrEmpty(EmailConfigurationFileInformation[iTempIndex].sParam_Fifth))
                                ToAdress.Add(EmailConfigurationFileInformation[iTempIndex].sParam_Fifth);
                        }
                        else
                        {
                            // Subtracting one logs the group number as written in the message
                            // record.
                            LogMessages("ERROR", "Notification Group not configured" + (iTempIndex - 1));
                            continue;
                        }

                        if (ToAdress.Count < 1)
                        {
                             LogMessages("ERROR", "To address not configured"+ToAdress.Count);
                        }
                        else
                        {
                            // sParam_Fifth is an attachment path; when that file is absent the
                            // message is still sent, with a note appended to the subject in the
                            // local copy.
                            if (!string.IsNullOrEmpty(Email_Configuration.sParam_Fifth))
                            {
                                if (!string.IsNullOrEmpty(Email_Configuration.sParam_Fifth))
                                {
                                    if (File.Exists(Email_Configuration.sParam_Fifth))
                                    {
                                        Attachment.Add(Email_Configuration.sParam_Fifth);
                                    }
                                    else
                                    {
                                        LogMessages("ERROR", "Attachment not Exists" + Email_Configuration.sParam_Fifth);
                                        Email_Configuration.sParam_Third = Email_Configuration.sParam_Third + "Missing attachment";//this is the information added in mail, if the attachment is not exists 
                                    }
                                }
                            }


                            if (!(string.IsNullOrEmpty(FromAddress) &&
                                  !string.IsNullOrEmpty(Email_Configuration.sParam_Third)) ||
                                  string.IsNullOrEmpty(Email_Configuration.sParam_Fourth))
                            {
                                try
                                {

                                    // Subject comes from sParam_Third and body from sParam_Fourth.
                                    if (sendEmail(FromAddress, ToAdress, Email_Configuration.sParam_Third,
                                                        Email_Configuration.sParam_Fourth,Attachment))
                                    {
                                        LogMessages("ALL", "Email Send successfully !");
                                        // Rewrites this record with blank defaults, clearing its
                                        // configured bit so later passes skip it; the write also
                                        // changes the watched file and can raise another Changed
                                        // event and pass.
                                        SetEmailSendStatus(EmailConfigurationFile, iEmailIndex);
                                        if (!string.IsNullOrEmpty(Email_Configuration.sParam_Fifth))
                                        {
                                            if (File.Exists(Email_Configuration.sParam_Fifth))
                                            {
                                                // The delete can succeed because sendEmail disposed
                                                // the attachments after sending, closing their
                                                // files.
                                                File.Delete(Email_Configuration.sParam_Fifth);
                                            }
                                            else
                                            {
                                                LogMessages("ERROR", "Attachment not Exists in directory : " + Email_Configuration.sParam_Fifth);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        LogMessages("ERROR", "Email Sending failed!");
                                    }
                                }
                                catch (System.Exception ex)
                                {
                                    LogMessages("ERROR", "Exception " + ex.Message);
                                }
                            }
                            else
                                LogMessages("ERROR", "Invalid Email Information");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from reading, parsing or indexing ends the rest of the pass; only
                // the inner catch around sendEmail lets later messages continue.
                LogMessages("ERROR", "Exception " + ex.Message);
            }
        }

        /// <summary>
        /// Check the email Configration is already available for the S1 instance database
        /// </summary>
        /// <param name="sPath">Email configration path</param>
        /// <param name="sFileName">Email configration filename</param>
        public void CheckDBAlreadyExists(string sPath, string sFileName)
        {
            // CreateDirectory also creates any missing parent directories.
            if (!Directory.Exists(sPath))
            {
                Directory.CreateDirectory(sPath);
            }
            // Plain concatenation, so sPath must end with a directory separator.
            FileInfo fiCheckExists = new FileInfo(sPath + sFileName);
            if (!fiCheckExists.Exists)
            {
                // FilesUtils.Open uses OpenOrCreate, so the first write creates the file; index 0
                // receives the default server record with flag 0 and every other index a blank
                // record.
                for (int iEmailIndex = 0; iEmailIndex < iMax_Email_Index; iEmailIndex++)
                    SetEmailSendStatus(sPath + sFileName, iEmailIndex);
            }
        }

        /// <summary>
        /// Validate email addresses for correct format.
        /// </summary>
        /// <param name="sEmailAddress"></param>
        /// <returns></returns>
        public bool IsValidEmailAddress(string sEmailAddress)
        {
            // Reset on each call because CheckDomainMapper only ever sets it.
            bInvalidEmailAddress = false;
            if (string.IsNullOrEmpty(sEmailAddress))
            {
                return false;
            }

            // Use IdnMapping class to convert Unicode domain names.
            sEmailAddress = Regex.Replace(sEmailAddress, @"(@)(.+)$", CheckDomainMapper);

            if (bInvalidEmailAddress)
                return false;
            // Return true if strIn is in valid e-mail format.
            return Regex.IsMatch(sEmailAddress,
                  @"^(?("")(""[^""]+?""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))" +
                  @"(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$",
                      RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Regex.Replace calls this for the match of (@)(.+)$: group 1 is the @ and group 2
        /// everything after it, which is converted to its ASCII Punycode form; a rejected domain is
        /// returned unchanged and marks the address invalid.
        /// </summary>
        private string CheckDomainMapper(Match match)
        {
            // IdnMapping class with default property values.
            IdnMapping idnMapping = new IdnMapping();
            string domainName = match.Groups[2].Value;
            try
            {
                domainName = idnMapping.GetAscii(domainName);
            }
            catch (ArgumentException)
            {
                bInvalidEmailAddress = true;
            }
            return match.Groups[1].Value + domainName;
        }

        public void LogMessages(string logLevel, string sMessage)
        {
            // Every message reaches the console with this timestamp regardless of the logger
            // level.
            Console.WriteLine(DateTime.Now.ToString("dd:MM:yyyy HH.mm.ss.ffffff") + ":" + sMessage);
            switch (logLevel)
            {
                case "FATAL":
                    s_Log.Fatal(sMessage);
                    break;
                case "ERROR":
                    s_Log.Error(sMessage);
                    break;
                case "WARN":
                    s_Log.Warn(sMessage);
                    break;
                case "DEBUG":
                    s_Log.Debug(sMessage);
                    break;
                case "INFO":
                    s_Log.Info(sMessage);
                    break;
                // "ALL" and unknown names log at Info, so with the logger at Warn or higher these
                // messages, including the send success note, appear only on the console.
                case "ALL":
                    s_Log.Info(sMessage);
                    break;
                default:
                    s_Log.Info(sMessage);
                    break;
            }
        }

        /// <summary>
        /// Send email function
        /// </summary>
        /// <param name="strFrom"></param>
        /// <param name="strTo"></param>
        /// <param name="strSubject"></param>
        /// <param name="strBody"></param>
        /// <returns></returns>
        public bool sendEmail(string strFrom, List<string> strTo, string strSubject, string strBody, List<string> sAttachment)
        {
            // Starts false and becomes true only after a Send call returns without throwing;
            // exceptions are logged rather than rethrown.
            bool bStatus = false;
            NetworkCredential Cred;
            MailMessage Message = new MailMessage();
            // Created before the try so the finally can dispose both; the credential is built up
            // front but applied only when authentication is enabled.
            SmtpClient Client = new SmtpClient(HostAddress, SMTPPort);
            if (!string.IsNullOrEmpty(Domain))
                Cred = new NetworkCredential(Username, Password, Domain);
            else
                Cred = new NetworkCredential(Username, Password);
            try
            {
                // MailAddress throws FormatException for a malformed sender or recipient, which
                // the outer catch logs, leaving the result false.
                Message.From = new MailAddress(strFrom);
                foreach (string MailAddress in strTo)
                {
                    if (!string.IsNullOrEmpty(MailAddress))
                        Message.To.Add(new MailAddress(MailAddress));
                }
                Message.Subject = strSubject;
                Message.Body = strBody;
                foreach (string sAttach in sAttachment)
                {
                    Message.Attachments.Add(new Attachment(sAttach));
                }
                if (SecurityEnable)
                {
                    Client.EnableSsl = true;
                }
                if (AuthenticationEnable)
                {
                    Client.UseDefaultCredentials = false;
                    Client.Credentials = Cred;
                }
                // Bodies go out as HTML, so the text of sParam_Fourth is rendered by the
                // recipient's mail client as markup.
                Message.IsBodyHtml = true;
                Client.DeliveryMethod = SmtpDeliveryMethod.Network;
                Client.Timeout = Timeout;
                try
                {
                    Client.Send(Message);
                    // Disposing the attachments closes their files, which lets
                    // ReadEmailInformation delete the attachment right after a successful send.
                    foreach (Attachment attach in Message.Attachments)
                    {
                        attach.Dispose();
                    }
                    bStatus = true;
                }
                catch (SmtpFailedRecipientsException ex)
                {
                    // The exception lists each refused recipient; for a busy or unavailable
                    // mailbox the whole message is sent again to every recipient after 5 seconds,
                    // and a failure of that retry falls to the outer catch.
                    for (int i = 0; i < ex.InnerExceptions.Length; i++)
                    {
                        SmtpStatusCode status = ex.InnerExceptions[i].StatusCode;
                        if (status == SmtpStatusCode.MailboxBusy ||
                            status == SmtpStatusCode.MailboxUnavailable)
                        {
                            LogMessages("ERROR", "Delivery failed - retrying in 5 seconds.");
                            System.Threading.Thread.Sleep(5000);
                            Client.Send(Message);
                            bStatus = true;
                        }
                        else
                        {
                            LogMessages("ERROR", "Failed to deliver message to {0}" + ex.InnerExceptions[i].FailedRecipient);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessages("ERROR","Exception caught in RetryIfBusy(): {0}" + ex.Message);
            }
            finally
            {
                // Disposing the message also disposes any attachments still open, for example
                // after a failed send.
                Message.Dispose();
                Client.Dispose();
                Message = null;
                Cred = null;
                Client = null;
            }
            return bStatus;
        }
    }
}
