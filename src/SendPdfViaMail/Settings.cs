namespace SendPdfViaMail
{
    /// <summary>
    /// Settings read from the JSON settings file. The defaults are written out as a template when
    /// the settings file does not exist yet.
    /// </summary>
    internal class Settings
    {
        public string MailServer { get; set; } = "";

        public int Port { get; set; } = 25;

        public bool UseStartTls { get; set; }

        public bool UseAuthentication { get; set; }

        public string Username { get; set; } = "";

        public string Password { get; set; } = "";

        public string From { get; set; } = "";

        public string CC { get; set; } = "";

        public string BCC { get; set; } = "";

        public string Subject { get; set; } = "";

        /// <summary>
        /// Path of the HTML file that becomes the body of the mail.
        /// </summary>
        public string FileHtmlBody { get; set; } = "";

        /// <summary>
        /// Address that gets a mail when sending fails; left empty, the error goes to the console.
        /// </summary>
        public string SendErrorsTo { get; set; } = "";

        /// <summary>
        /// Writes the SMTP conversation to a daily protocol log in the log folder.
        /// </summary>
        public bool SmtpProtocolLogging { get; set; }
    }
}
