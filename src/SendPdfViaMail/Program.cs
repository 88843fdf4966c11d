/*
 * Sends a file as the attachment of an HTML mail, driven by command-line arguments (file,
 * recipients, optional subject and settings path) and a JSON settings file that supplies the body
 * template, sender, copy addresses and SMTP options. HTMLmessageFactory turns the HTML body into a
 * MailMessage, which is converted to a MimeKit message and sent with a MailKit client after up to
 * three connect-and-login attempts. A failure is reported by a plain mail to SendErrorsTo or to
 * the console. The run's outcome is gathered in one string and appended to a daily log file. When
 * the settings file is missing, a default one is written and the run ends with an exception.
 */
using galmezo.HTML.Mail;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using System;
using System.IO;
using System.Net.Mail;
using System.Text.Json;

namespace SendPdfViaMail
{
    internal class Program
    {
        /// <summary>
        /// Folder under the user's local application data that holds the daily run log and, when
        /// enabled, the SMTP protocol log; Main creates it first so every later Log call can
        /// append.
        /// </summary>
        private static string LogToFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"A-D-E.net\PdfProcessor_SendPdfViaMail");

        private static void Main(string[] args)
        {
            Directory.CreateDirectory(Program.LogToFolder);

            string executablePath = @"C:\Program Files (x86)\A-D-E.net\FormsProcessor\PDFprocessor.exe";
            string executablePath2 = @"C:\Program Files (x86)\A-D-E.net\FormsProcessor\FormsProcessor.exe";

            // The run goes on if either program file is present; with neither, it only logs the
            // message and returns.
            if (!File.Exists(executablePath) && !File.Exists(executablePath2))
            {
                Log("Ongeldige toepassing");
                return;
            }

            Settings settings = new Settings();

            string filename = "";
            string toMailaddress = "";
            string emailSubject = "";

            // Default settings path, used unless a fourth argument replaces it.
            string settingsFile = @"C:\Program Files (x86)\A-D-E.net\FormsProcessor\Settings.json";

            string log = "";

            // This check comes before any logging, so a call with too few arguments leaves no log
            // line.
            if (args.Length < 2)
            {
                throw new Exception("Er worden minstens 2 parameters verwacht:  Filename  To-MailAddress <optioneel: subject>   <optioneel: path to settings.json>");
            }

            // par counts positions: the first argument is the file, the second the recipient list,
            // the third the subject and the fourth the settings path; each argument after the
            // fourth is appended to the subject, followed by a space.
            int par = 0;
            foreach (string item in args)
            {
                switch (par)
                {
                    case 0:
                        filename = item;
                        break;

                    case 1:
                        toMailaddress = item;
                        break;

                    case 2:
                        emailSubject = item;
                        break;

                    case 3:
                        settingsFile = item;
                        break;

                    default:
                        emailSubject += item + " ";
                        break;
                }
                par++;
            }

            // Start of the tab-separated log line; the outcome (" ok" or error text) is appended
            // later, and the line is written in the finally block or, when no settings file
            // exists, before the default file is created.
            log += filename + "\t" + toMailaddress + "\t" + emailSubject + "\t" + settingsFile;

            // een settings file bestaan
            if (File.Exists(settingsFile))
            {
                // inlezen en deserialisaeren
                try
                {
                    settings = JsonSerializer.Deserialize<Settings>(File.ReadAllText(settingsFile));

                    // With an empty FileHtmlBody nothing is sent, and the finally block still logs
                    // the line, without " ok".
                    if (!string.IsNullOrWhiteSpace(settings.FileHtmlBody))
                    {
                        // lees de html
                        string html = File.ReadAllText(settings.FileHtmlBody);

                        // inladen en parsen naar een MailMessage
                        MailMessage m = HTMLmessageFactory.PrepareMessage(html);
                        m.From = new MailAddress(settings.From);

                        foreach (string address in toMailaddress.Split(';'))
                        {
                            m.To.Add(new MailAddress(address));
                        }

                        if (!string.IsNullOrWhiteSpace(settings.CC))
                        {
                            foreach (string address in settings.CC.Split(';'))
                            {
                                m.CC.Add(new MailAddress(address));
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(settings.BCC))
                        {
                            foreach (string address in settings.BCC.Split(';'))
                            {
                                m.Bcc.Add(new MailAddress(address));
                            }
                        }
                        m.Attachments.Add(new Attachment(filename));

                        // A subject from the arguments wins; only a blank one falls back to the
                        // settings subject.
                        m.Subject = string.IsNullOrWhiteSpace(emailSubject) ? settings.Subject : emailSubject;

                        // MimeKit's explicit conversion turns the System.Net.Mail message, with
                        // its views, linked images and attachment, into a message the MailKit
                        // client can send.
                        MimeKit.MimeMessage mimeMessage = (MimeKit.MimeMessage)m;

                        MailKit.Net.Smtp.SmtpClient client = null;

                        if (settings.SmtpProtocolLogging )
                        {
                            string fileName = string.Format("PdfProcessorSMTP_{0:yyyyMMdd}.log", DateTime.Now.Date);
                            // The second argument makes ProtocolLogger append, so the SMTP
                            // conversations of one day accumulate in one file in the log folder.
                            client = new MailKit.Net.Smtp.SmtpClient(new ProtocolLogger(Path.Combine(LogToFolder, fileName), true));
                        }
                        else 
                        {
                            client = new MailKit.Net.Smtp.SmtpClient();
                        }

                        // At most three attempts: each failure adds its message to the log and
                        // decrements the counter, so after the third failure the counter is 0, the
                        // loop ends with error still true, and the exception below is raised.
                        int retryCounter = 3;
                        bool error = false;
                        do
                        {
                            error = false;
                            try
                            {
                                SecureSocketOptions secureSocketOptions = SecureSocketOptions.None;

                                // The TLS mode follows the port, as MailKit's Auto does, but TLS is
                                // required: port 465 uses TLS on connect, any other port must offer
                                // STARTTLS, or the connect fails.
                                if (settings.UseStartTls == true)
                                    secureSocketOptions = settings.Port == 465 ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls;

                                // After a failed login the client is still connected, so only
                                // that login is tried again.
                                if (!client.IsConnected)
                                    client.Connect(settings.MailServer, settings.Port, secureSocketOptions);

                                if (settings.UseAuthentication == true)
                                    client.Authenticate(settings.Username, settings.Password);
                            }
                            catch (Exception f)
                            {
                                log += "Foutmelding:  " + f.Message;
                                error = true;
                                retryCounter--;
                            }
                        } while (error && retryCounter > 0);

                        if (error == true)
                            throw new Exception("Kon geen verbinding maken met de mailserver.");

                        // Sending is outside the retry loop, so a failure here goes straight to
                        // the outer catch without another attempt.
                        client.Send(mimeMessage);
                        client.Disconnect(true);
                        client.Dispose();

                        log += " ok";
                    }
                }
                catch (Exception e)
                {
                    // The same error text goes to the log, to the console or into the error mail.
                    string email = "Probleem bij het verzenden van " + filename + " naar " + toMailaddress + "\r\n";
                    email += "Foutmelding:  " + e.Message;

                    log += "\r\n" + email;

                    if (string.IsNullOrWhiteSpace(settings.SendErrorsTo))
                    {
                        Console.WriteLine(email);
                    }
                    else
                    {
                        try
                        {
                            // The error report uses System.Net.Mail with only the mail server name
                            // from the settings, so the port, TLS and login settings play no part
                            // in it.
                            MailMessage m = new MailMessage();
                            m.Body = email;

                            m.To.Add(new MailAddress(settings.SendErrorsTo));
                            m.From = new MailAddress(settings.From);
                            m.Subject = "Error sending file";

                            var client = new System.Net.Mail.SmtpClient(settings.MailServer);
                            client.Send(m);
                        }
                        catch (Exception g)
                        {
                            // If the report itself fails, its message and the original error both
                            // go to the console.
                            log += "\r\n" + g.Message;
                            Console.WriteLine(g.Message);
                            Console.WriteLine(email);
                        }
                    }
                }
                finally
                {
                    Log(log);
                }
            }
            else
            {
                // The argument line is logged, then the default Settings values are written,
                // indented, to settingsFile, and the exception ends the run without sending
                // anything.
                Log(log);

                // maak hem aan
                JsonSerializerOptions jsonOptions = new JsonSerializerOptions()
                {
                    WriteIndented = true
                };

                string jsonString = JsonSerializer.Serialize(settings, jsonOptions);
                File.WriteAllText(settingsFile, jsonString);
                throw new Exception("Settings.json created");
            }
        }

        /// <summary>
        /// Appends the text and a line break to a file named with the current day as year, month
        /// and day, so all runs of one day share a file; the folder must already exist, which Main
        /// ensures first.
        /// </summary>
        private static void Log(string text)
        {
            text += "\r\n";
            string fileName = string.Format("PdfProcessor_{0:yyyyMMdd}.log", DateTime.Now.Date);
            File.AppendAllText(Path.Combine(LogToFolder, fileName), text);
        }
    }
}
