namespace Migrator3.Models
{
    /// <summary>
    /// Mail-sending settings; port and SSL flags are held as strings, so callers must parse them
    /// before use.
    /// </summary>
    public class SMTPSettings
    {
        /// <summary>
        /// SMTP Settings
        /// </summary>
        public string EmailAddress { get; set; }
        public string EmailPassword { get; set; }
        public string SMTPserver { get; set; } //SMTP Server e.g smtp.gmail.com
        public string SMTPport { get; set; } // Sender Port
        public string UseSSL { get; set; } // Yes or NO
        public string SSL { get; set; } // Yes or NO
        public string SSLBind { get; set; }
        public string DDLName { get; set; }
        public string EmailAddressName { get; set; }
        public string EmailPasswordName { get; set; }
        public string SMTPserverName { get; set; }
        public string SMTPportName { get; set; }
        public string UseSSLName { get; set; }
        public string SMTPServerDN { get; set; }
        public string SMTPPortDN { get; set; }
        public string SSLDN { get; set; }
        public string EmailDN { get; set; }
        public string PasswordDN { get; set; }
    }
}
