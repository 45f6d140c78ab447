using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace B2BMiner;

/// <summary>
/// The saved recipients and mail account under the profile's Email folder, the MIME message for a
/// company list, and the two transports: Classic Outlook (COM) and the user's SMTP server.
/// </summary>
public static partial class CompanyMail
{
    static string ContactsPath(string profile) => Path.Combine(profile, "Email", "recipients.json");
    static string AccountPath(string profile) => Path.Combine(profile, "Email", "account.json");
    /// <summary>
    /// Both values are trimmed. The address must be a bare address with a domain; a display-name
    /// form such as "Ann &lt;ann@example.com&gt;" is refused.
    /// </summary>
    public static MailContact ValidateContact(string name, string address)
    {
        name = name.Trim(); address = address.Trim();
        if (!MailboxAddress.TryParse(new ParserOptions { AllowAddressesWithoutDomain = false }, address, out var mailbox) || mailbox.Address != address)
            throw new ArgumentException("Enter a valid email address" + (name.Length > 0 ? " for " + name : "") + ": " + address);
        return new(name, address);
    }
    public static IEnumerable<MailContact> Contacts(string profile) => File.Exists(ContactsPath(profile)) ? JsonSerializer.Deserialize<List<MailContact>>(File.ReadAllText(ContactsPath(profile)), Files.Json) ?? [] : [];
    /// <summary>The list is complete before the file is written, so a refused address leaves the saved list as it was.</summary>
    public static void SaveContacts(string profile, IEnumerable<MailContact> contacts) => Files.Write(ContactsPath(profile), contacts.ToList());
    /// <summary>
    /// Returns the Classic Outlook default when nothing is saved. The password is stored protected
    /// for this Windows user (DPAPI); one that cannot be unprotected, such as another user's, comes
    /// back empty so it must be entered again.
    /// </summary>
    public static CompanyMailAccount Account(string profile)
    {
        if (!File.Exists(AccountPath(profile))) return new();
        var account = JsonSerializer.Deserialize<CompanyMailAccount>(File.ReadAllText(AccountPath(profile)), Files.Json) ?? new();
        try { account.Password = account.Password.Length == 0 ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(account.Password), null, DataProtectionScope.CurrentUser)); }
        catch (Exception exception) when (exception is CryptographicException or FormatException) { account.Password = ""; }
        return account;
    }
    public static void SaveAccount(string profile, CompanyMailAccount account)
    {
        account.Validate();
        var stored = Files.Clone(account);
        if (stored.Password.Length > 0) stored.Password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(stored.Password), null, DataProtectionScope.CurrentUser));
        Files.Write(AccountPath(profile), stored);
    }
    /// <summary>
    /// HTML body with a plain-text alternative and the attachment files. From is set only for SMTP;
    /// Outlook sends from its default account.
    /// </summary>
    public static MimeMessage Message(CompanyList list, string introduction, string subject, IReadOnlyList<MailContact> to, CompanyMailAccount account, IReadOnlyList<string> attachments, string messageId)
    {
        var builder = new BodyBuilder { HtmlBody = Html(list, introduction), TextBody = Plain(list, introduction) };
        foreach (var path in attachments) builder.Attachments.Add(path);
        var message = new MimeMessage { Subject = subject, Body = builder.ToMessageBody(), MessageId = messageId };
        message.To.AddRange(to.Select(c => new MailboxAddress(c.Name, c.Address)));
        if (account.Transport == "SMTP") message.From.Add(MailboxAddress.Parse(account.Sender));
        return message;
    }
    static string Plain(CompanyList list, string introduction) => list.Round != null ? LeafletDocuments.Plain(list.Round, introduction) :
        string.Join("\n\n", new[] { list.Title, list.Provenance, introduction }.Concat(list.Entries.Select(e => e.Company + "\n" + string.Join("\n", e.Details))).Append(CompanyList.SourceNote));
    public static void Outlook(CompanyList list, string introduction, string subject, IReadOnlyList<MailContact> to, IReadOnlyList<string> attachments, bool send, Action? onLaunch) =>
        OutlookMessage(subject, Html(list, introduction), draft: true, to, attachments, send, onLaunch);
    /// <summary>
    /// Classic Outlook through COM. A draft is first saved in Outlook's Drafts folder. With launch
    /// the item is sent after onLaunch runs; otherwise it opens for review and nothing is sent.
    /// </summary>
    public static void OutlookMessage(string subject, string html, bool draft, IReadOnlyList<MailContact> to, IReadOnlyList<string> attachments, bool launch = false, Action? onLaunch = null)
    {
        var type = Type.GetTypeFromProgID("Outlook.Application") ?? throw new InvalidOperationException("Classic Outlook is not installed. Choose an SMTP account under Email account…, or save the email instead.");
        dynamic outlook = Activator.CreateInstance(type)!;
        // 0 is olMailItem.
        dynamic item = outlook.CreateItem(0);
        item.To = string.Join("; ", to.Select(c => c.Address)); item.Subject = subject; item.HTMLBody = html;
        foreach (var path in attachments) item.Attachments.Add(path);
        if (draft) item.Save();
        if (launch) { onLaunch?.Invoke(); item.Send(); }
        else item.Display(false);
    }
    /// <summary>
    /// SSL from the connection start when ImplicitTls is set, otherwise STARTTLS is required. The
    /// awaits keep the caller's context, so onLaunch runs where the caller is.
    /// </summary>
    public static async Task SendSmtp(CompanyMailAccount account, MimeMessage message, Action onLaunch, CancellationToken token, RemoteCertificateValidationCallback? certificates = null)
    {
        using var client = new SmtpClient();
        if (certificates != null) client.ServerCertificateValidationCallback = certificates;
        await client.ConnectAsync(account.Host, account.Port, account.ImplicitTls ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls, token);
        await client.AuthenticateAsync(account.User, account.Password, token);
        onLaunch();
        await client.SendAsync(message, token);
        await client.DisconnectAsync(true, token);
    }
}
