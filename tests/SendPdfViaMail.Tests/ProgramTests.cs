/*
 * Runs the built SendPdfViaMail program end to end against netDumbster SMTP servers, and then
 * inspects what it sends and writes. Each test builds its case in the constructor's temporary
 * folder. WriteSettings writes settings.json, and Run starts the program as a separate dotnet
 * process with that folder as its working directory. The assertions then read the received mail
 * through MimeKit, the program's console output, or the log files found by Log. FreePort supplies
 * an unused loopback port, so a server can listen where the settings point, or nothing listens
 * there.
 */
using MimeKit;
using netDumbster.smtp;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace SendPdfViaMail.Tests
{
    /// <summary>
    /// Runs the built program as its own process in a fresh working folder that holds the stand-in
    /// for the installed program. All tests stay in this one class, so that no two of them listen on
    /// port 25 at the same time.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string StandIn = @"C:\Program Files (x86)\A-D-E.net\FormsProcessor\FormsProcessor.exe";

        private readonly string folder = Directory.CreateTempSubdirectory().FullName;

        public ProgramTests()
        {
            // On Linux the backslashes are ordinary file name characters and the string is not
            // rooted. Path.Combine therefore creates one file inside the folder whose name is the
            // whole string.
            File.WriteAllText(Path.Combine(folder, StandIn), "");
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            File.WriteAllText(Path.Combine(folder, "doc.pdf"), "%PDF-1.4");
            File.WriteAllText(Path.Combine(folder, "logo.gif"), "GIF89a");
            File.WriteAllText(Path.Combine(folder, "body.html"), "<p>Beste,</p><img src=\"logo.gif\">");
        }

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void SendsFileWithHtmlBodyToEveryRecipient()
        {
            using SimpleSmtpServer server = SimpleSmtpServer.Start(FreePort());
            WriteSettings(server.Configuration.Port);

            Run("doc.pdf", "a@example.com;b@example.com", "Factuur", "settings.json");
            // An empty subject argument makes the program fall back to the Subject from the
            // settings, which the assertion on "Uw document" below checks.
            Run("doc.pdf", "a@example.com", "", "settings.json");

            Assert.Equal(2, server.ReceivedEmailCount);
            SmtpMessage received = server.ReceivedEmail.Single(m => m.Subject == "Factuur");
            // The addresses are expected in this order: the semicolon-separated recipients from
            // the argument, then the CC list from the settings, then BCC.
            Assert.Equal("a@example.com b@example.com cc1@example.com cc2@example.com bcc@example.com", string.Join(" ", received.ToAddresses.Concat(received.CcAddresses).Concat(received.BccAddresses).Select(a => a.Address)));
            MimeMessage message = Parse(received);
            Assert.Equal("doc.pdf", ((MimePart)Assert.Single(message.Attachments)).FileName);
            Assert.Contains("<img src=\"cid:1\">", message.HtmlBody);
            Assert.Equal("image/gif", message.BodyParts.Single(p => p.ContentId == "1").ContentType.MimeType);
            Assert.Single(server.ReceivedEmail, m => m.Subject == "Uw document");
            // A successful send ends the log with a line ending in " ok".
            Assert.EndsWith(" ok\r\n", Log("PdfProcessor_"));

            // STARTTLS asked for, but the server does not offer it: nothing goes out unencrypted.
            WriteSettings(server.Configuration.Port, startTls: true);
            Run("doc.pdf", "a@example.com", "", "settings.json");
            Assert.Equal(2, server.ReceivedEmailCount);
        }

        [Fact]
        public void WritesTemplateWhenSettingsFileIsMissing()
        {
            (int exitCode, string output) = Run("doc.pdf", "a@example.com", "", "new.json");

            // When the named settings file does not exist, the program writes a template under
            // that name and exits with a non-zero code.
            Assert.NotEqual(0, exitCode);
            Assert.Contains("Settings.json created", output);
            JsonElement template = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "new.json"))).RootElement;
            // The property names are sorted so the check does not depend on the order in which the
            // template writes them.
            Assert.Equal("BCC CC FileHtmlBody From MailServer Password Port SendErrorsTo SmtpProtocolLogging Subject UseAuthentication Username UseStartTls", string.Join(" ", template.EnumerateObject().Select(p => p.Name).Order()));
            Assert.Equal(25, template.GetProperty("Port").GetInt32());
            Assert.Contains("new.json", Log("PdfProcessor_"));
        }

        [Fact]
        public void ReportsFailedConnectionByMailOrOnConsole()
        {
            using SimpleSmtpServer errorServer = SimpleSmtpServer.Start(25);
            WriteSettings(FreePort(), "admin@example.com");

            Run("doc.pdf", "a@example.com", "", "settings.json");

            // Only the first log line is checked, and it must contain "Foutmelding" three times.
            Assert.Equal(3, Regex.Matches(Log("PdfProcessor_").Split("\r\n")[0], "Foutmelding").Count);
            MimeMessage report = Parse(Assert.Single(errorServer.ReceivedEmail));
            Assert.Equal("Error sending file", report.Subject);
            Assert.Contains("Probleem bij het verzenden van doc.pdf", report.TextBody);

            // Without SendErrorsTo the report goes to the console, and the error server's count
            // stays at one.
            WriteSettings(FreePort());
            Assert.Contains("Probleem bij het verzenden van doc.pdf", Run("doc.pdf", "a@example.com", "", "settings.json").Output);
            Assert.Single(errorServer.ReceivedEmail);
        }

        [Fact]
        public void WritesSmtpProtocolLog()
        {
            using SimpleSmtpServer server = SimpleSmtpServer.Start(FreePort());
            WriteSettings(server.Configuration.Port, protocolLogging: true);

            Run("doc.pdf", "a@example.com", "", "settings.json");

            // The protocol log shows the BCC address in the SMTP envelope, even though it appears
            // in no header.
            Assert.Contains("C: RCPT TO:<bcc@example.com>", Log("PdfProcessorSMTP_"));
        }

        [Fact]
        public void SendsOnlyWhenEitherApplicationIsInstalled()
        {
            using SimpleSmtpServer server = SimpleSmtpServer.Start(FreePort());
            WriteSettings(server.Configuration.Port);
            // Removing the file makes the program log "Ongeldige toepassing" and send nothing.
            // Writing the second name below is enough for a send to happen again.
            File.Delete(Path.Combine(folder, StandIn));

            Run("doc.pdf", "a@example.com", "", "settings.json");

            Assert.Contains("Ongeldige toepassing", Log("PdfProcessor_"));
            Assert.Equal(0, server.ReceivedEmailCount);

            File.WriteAllText(Path.Combine(folder, @"C:\Program Files (x86)\A-D-E.net\FormsProcessor\PDFprocessor.exe"), "");
            Run("doc.pdf", "a@example.com", "", "settings.json");
            Assert.Equal(1, server.ReceivedEmailCount);
        }

        [Fact]
        public void FailsWithUsageOnFewerThanTwoArguments()
        {
            (int exitCode, string output) = Run("doc.pdf");

            Assert.NotEqual(0, exitCode);
            Assert.Contains("Er worden minstens 2 parameters verwacht", output);
        }

        /// <summary>
        /// Overwrites settings.json on every call, so one test can change its settings between
        /// runs. The anonymous type's property names become the JSON keys unchanged.
        /// </summary>
        private void WriteSettings(int port, string sendErrorsTo = "", bool protocolLogging = false, bool startTls = false)
        {
            var settings = new
            {
                MailServer = "localhost",
                Port = port,
                UseStartTls = startTls,
                UseAuthentication = true,
                Username = "user",
                Password = "secret",
                From = "noreply@example.com",
                CC = "cc1@example.com;cc2@example.com",
                BCC = "bcc@example.com",
                Subject = "Uw document",
                FileHtmlBody = "body.html",
                SendErrorsTo = sendErrorsTo,
                SmtpProtocolLogging = protocolLogging
            };
            File.WriteAllText(Path.Combine(folder, "settings.json"), JsonSerializer.Serialize(settings));
        }

        private (int ExitCode, string Output) Run(params string[] args)
        {
            // Both streams are redirected so that the test can return everything the program
            // prints.
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SendPdfViaMail.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);
            // Points XDG_DATA_HOME at the test's data folder, so the logs land where Log looks and
            // the run leaves nothing outside the temporary folder.
            start.Environment["XDG_DATA_HOME"] = Path.Combine(folder, "data");
            using Process process = Process.Start(start);
            // Stderr is read asynchronously while stdout is read to the end. This way a full
            // stderr pipe cannot block the child while the test waits on stdout. The output is
            // stdout followed by stderr.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd() + error.Result;
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        /// <summary>
        /// Reads the day's log whose name starts with the prefix, from the log folder under XDG_DATA_HOME.
        /// </summary>
        private string Log(string prefix) => File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "data"), prefix + "*.log", SearchOption.AllDirectories).Single());

        /// <summary>
        /// SmtpMessage.Data holds the raw message text, which MimeKit parses to reach the
        /// attachments, the HTML body and the body parts by content id.
        /// </summary>
        private static MimeMessage Parse(SmtpMessage received) => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(received.Data)));

        private static int FreePort()
        {
            // Binding to port 0 lets the operating system pick an unused loopback port. The
            // listener is stopped right away, so only the number is returned.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
