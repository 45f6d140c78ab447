/*
 * Holds the sender's mail account settings. Validate passes the Outlook transport with no checks;
 * any other setup must be complete SMTP settings or it throws ArgumentException.
 */
using System;
using System.Net.Mail;

namespace B2BMiner
{
    /// <summary>Connection settings for the sender's own mail account.</summary>
    public sealed class CompanyMailAccount
    {
        public string Transport { get; set; } = "Outlook";
        public string Sender { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; } = 587;
        public bool ImplicitTls { get; set; }
        public string User { get; set; } = "";
        public string Password { get; set; } = "";

        public void Validate()
        {
            if (Transport == "Outlook") return;
            if (Transport != "SMTP" || !MimeKit.MailboxAddress.TryParse(Sender, out var sender) || sender.Address != Sender.Trim() ||
                string.IsNullOrWhiteSpace(Host) || Uri.CheckHostName(Host) == UriHostNameType.Unknown || Port is < 1 or > 65535 ||
                string.IsNullOrWhiteSpace(User) || string.IsNullOrEmpty(Password))
            {
                throw new ArgumentException("Enter the sender email, SMTP server, port, username and password for your mail account.");
            }
        }
    }
}
