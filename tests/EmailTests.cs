/*
 * Tests the message-building parts behind the email windows without any UI. It covers turning
 * structured wording into HTML, plain text and clipboard HTML, and checking wording before use. It
 * also covers storing templates and per-company drafts with backups, and validating and saving
 * contacts. Finally, a list email is built with MimeKit, both written as an unsent .eml file and
 * sent over STARTTLS with login to an in-process SmtpServer. A temporary profile folder is created
 * per test instance and deleted on Dispose.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using B2BMiner;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using Xunit;

namespace ProjectTests;

/// <summary>The WPF-free logic under the professional email composer and the company list email window.</summary>
public sealed class EmailTests : IDisposable
{
    readonly string profile = Directory.CreateTempSubdirectory("email-tests").FullName;
    public void Dispose() => Directory.Delete(profile, true);
    /// <summary>
    /// Wording that reaches every path: a pound sign in the subject, a heading, a multi-line body
    /// and sign-off, a button, a footer, and blocks holding an h2, a bold run whose text is markup,
    /// a link run and a list.
    /// </summary>
    static MailWording Wording() => new()
    {
        Subject = "Service £ update", Heading = "Faster dispatch", Body = "Overview\n\nDetails", Signoff = "Thanks,\nAnn", ButtonText = "Book", ButtonUrl = "https://example.com/book", Footer = "Sent to you",
        Blocks = [new() { Kind = "h2", Runs = [new MailRun("Overview")] }, new() { Runs = [new MailRun("<b>x</b>", true), new MailRun("site", Url: "https://example.com/")] },
                  new() { Kind = "ul", Children = [new MailBlock { Runs = [new MailRun("First")] }] }]
    };
    /// <summary>
    /// A one-company list used by both message tests.
    /// </summary>
    static CompanyList List() => new("Companies at this map cluster", DateTimeOffset.Now, "2026-11-01", [new Company { Number = "01234567", Name = "ALPHA LIMITED", Address = "1 High Street", Sic = "62020" }]);

    [Fact]
    public void WordingBecomesEmailHtmlThroughTheLayoutAndPlainText()
    {
        var w = Wording();
        string html = BusinessEmailContent.Html(w);
        // No {{NAME}} placeholder may remain once the layout is filled.
        Assert.DoesNotMatch(@"\{\{[A-Z]+\}\}", html);
        // The headline is no h2, so the first h2 is the message's own heading.
        Assert.StartsWith(">Overview</h2>", html[html.IndexOf('>', html.IndexOf("<h2", StringComparison.Ordinal))..]);
        // The bold run's markup is escaped inside strong, so run text never turns into tags.
        Assert.Contains("Faster dispatch", html); Assert.Contains("<strong>&lt;b&gt;x&lt;/b&gt;</strong>", html); Assert.Contains("<a href=\"https://example.com/\">site</a>", html);
        Assert.Contains("<ul", html); Assert.Contains("href=\"https://example.com/book\">Book</a>", html); Assert.Contains("Thanks,<br>Ann", html);
        // Plain text joins heading, body, button line, sign-off and footer with CRLF blank lines,
        // and keeps the body's own LF breaks as they are.
        Assert.Equal("Faster dispatch\r\n\r\nOverview\n\nDetails\r\n\r\nBook: https://example.com/book\r\n\r\nThanks,\nAnn\r\n\r\nSent to you", BusinessEmailContent.Plain(w));
        // The copied fragment is exactly the body between the CF_HTML byte offsets.
        var clip = BusinessEmailContent.ClipboardHtml(html.Replace("</body>", "<p>🧪é</p></body>"));
        // The two matches are the StartFragment and EndFragment byte offsets; slicing the UTF-8
        // bytes rather than chars is what the multi-byte emoji and accented letter put to the
        // test.
        var offsets = System.Text.RegularExpressions.Regex.Matches(Encoding.UTF8.GetString(clip), @"Fragment:(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
        string fragment = Encoding.UTF8.GetString(clip[offsets[0]..offsets[1]]);
        // The fragment runs from the layout's outer table to the appended paragraph.
        Assert.StartsWith("\n<table", fragment); Assert.EndsWith("<p>🧪é</p>", fragment.TrimEnd());
    }

    [Fact]
    public void CheckRefusesUnsafeLinksAndPromptsOnlyForDelivery()
    {
        // An unfilled [First name] prompt is accepted by Check with false and refused with true.
        var w = Wording(); w.Body = "Hi [First name]";
        BusinessEmailContent.Check(w, false);
        Assert.Throws<ArgumentException>(() => BusinessEmailContent.Check(w, true));
        // A javascript: button link is refused even with the prompt check off.
        w = Wording(); w.ButtonUrl = "javascript:alert(1)";
        Assert.Throws<ArgumentException>(() => BusinessEmailContent.Check(w, false));
        // A subject must stay on one line.
        w = Wording(); w.Subject = "two\nlines";
        Assert.Throws<ArgumentException>(() => BusinessEmailContent.Check(w, false));
    }

    [Fact]
    public void TemplatesAndCompanyDraftsSurviveReopeningWithBackups()
    {
        // Exactly one built-in template exists, the blank message, with an empty body.
        var original = Assert.Single(BusinessEmailContent.Originals());
        Assert.Equal(("blank-message", "Blank message", ""), (original.Id, original.ToString(), original.Wording.Body));
        // A store is opened per profile and company number, and a new one selects the blank
        // template.
        var store = new BusinessEmailStore(profile, "01234567");
        Assert.Equal("blank-message", store.State.Selected);
        var saved = store.SaveNew("Service introduction", Wording());
        // Template names must be unique regardless of case.
        Assert.Throws<ArgumentException>(() => store.SaveNew("service INTRODUCTION", Wording()));
        store.Wording[saved.Id] = Wording(); store.SaveWording();
        // The draft is saved twice, so the second save has an earlier file to keep as a backup.
        store.State.Selected = saved.Id; store.State.Drafts[saved.Id] = new() { Recipient = "ann@example.com", Wording = Wording() }; store.SaveDraft();
        store.State.Drafts[saved.Id].Recipient = "bob@example.com"; store.SaveDraft();
        var reopened = new BusinessEmailStore(profile, "01234567");
        Assert.Equal(saved.Id, reopened.State.Selected);
        Assert.Equal("bob@example.com", reopened.State.Drafts[saved.Id].Recipient);
        Assert.Equal("h2", reopened.State.Drafts[saved.Id].Wording.Blocks[0].Kind);
        Assert.Equal("Faster dispatch", reopened.Wording[saved.Id].Heading);
        // The previous draft is kept as .bak, and templates are shared while drafts stay per company.
        var backup = Directory.GetFiles(Path.Combine(reopened.Root, "Drafts"), "*.bak").Single();
        Assert.Contains("ann@example.com", File.ReadAllText(backup));
        var other = new BusinessEmailStore(profile, "07654321");
        // The other company sees the shared custom template but none of the first company's
        // drafts.
        Assert.Empty(other.State.Drafts); Assert.Equal("Service introduction", Assert.Single(other.Custom).Name);
        // An unreadable draft is reported and left in place for recovery.
        File.WriteAllText(Directory.GetFiles(Path.Combine(reopened.Root, "Drafts"), "*.json").Single(), "{broken");
        // Opening the store throws InvalidDataException instead of starting with empty drafts.
        Assert.Throws<InvalidDataException>(() => new BusinessEmailStore(profile, "01234567"));
    }

    [Fact]
    public void ContactsAreValidatedAndSaved()
    {
        // Name and address are trimmed before the contact is built.
        Assert.Equal(new MailContact("Ann", "ann@example.com"), CompanyMail.ValidateContact(" Ann ", " ann@example.com "));
        // A display-name form, a missing @, a missing domain and an empty address are all refused.
        foreach (var bad in new[] { "Ann <ann@example.com>", "ann", "ann@", "" }) Assert.Throws<ArgumentException>(() => CompanyMail.ValidateContact("", bad));
        Assert.Empty(CompanyMail.Contacts(profile));
        // An empty name is allowed alongside a valid address.
        CompanyMail.SaveContacts(profile, [new("Ann", "ann@example.com"), new("", "bob@example.com")]);
        // A refused address stops the save before the file is touched.
        Assert.Throws<ArgumentException>(() => CompanyMail.SaveContacts(profile, new[] { ("Cy", "cy@example.com"), ("Dee", "dee") }.Select(c => CompanyMail.ValidateContact(c.Item1, c.Item2))));
        Assert.Equal([new("Ann", "ann@example.com"), new("", "bob@example.com")], CompanyMail.Contacts(profile));
    }

    [Fact]
    public async Task PreparedListEmailIsWrittenAsUnsentEml()
    {
        string attachment = Path.Combine(profile, "Company list.html"); File.WriteAllText(attachment, "<p>list</p>");
        // The default account sets no sender, which the reload confirms with zero From addresses.
        using var message = CompanyMail.Message(List(), "Here are the companies.", "1 companies from the map", [new("Ann", "ann@example.com")], new CompanyMailAccount(), [attachment], "draft1@bradelin.local");
        // The header is added here rather than by Message, then read back from the saved file.
        message.Headers.Add("X-Unsent", "1");
        string path = Path.Combine(profile, "draft.eml"); await message.WriteToAsync(path);
        using var read = await MimeMessage.LoadAsync(path);
        Assert.Equal(("1", "draft1@bradelin.local", "ann@example.com", 0), (read.Headers["X-Unsent"], read.MessageId, read.To.Mailboxes.Single().Address, read.From.Count));
        Assert.Equal("Company list.html", read.Attachments.Single().ContentDisposition?.FileName);
        // The text body carries the company row, the note and the list's source note.
        Assert.Contains("ALPHA LIMITED", read.TextBody); Assert.Contains("Here are the companies.", read.TextBody); Assert.Contains(CompanyList.SourceNote, read.TextBody);
        Assert.NotNull(read.HtmlBody);
    }

    /// <summary>
    /// Parses each received message into a MimeMessage so the test can inspect what arrived.
    /// </summary>
    sealed class Store : MessageStore
    {
        public readonly List<MimeMessage> Messages = [];
        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken token)
        { Messages.Add(await MimeMessage.LoadAsync(new MemoryStream(buffer.ToArray()), token)); return SmtpResponse.Ok; }
    }
    /// <summary>
    /// Accepts only one fixed user and password, so the wrong-password case is rejected at login.
    /// </summary>
    sealed class Users : IUserAuthenticator
    {
        public Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken token) => Task.FromResult(user == "ann" && password == "app-password");
    }

    [Fact]
    public async Task ListEmailIsSentOverStartTlsWithLoginToTheLocalServer()
    {
        using var key = RSA.Create(2048);
        // A self-signed certificate valid from a day ago to a day ahead; reloading it from PFX
        // gives the server the certificate together with its private key.
        using var self = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var certificate = X509CertificateLoader.LoadPkcs12(self.Export(X509ContentType.Pfx), null);
        // Port 0 picks a free loopback port, which is released before the server binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); int port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var store = new Store(); var services = new SmtpServer.ComponentModel.ServiceProvider(); services.Add(store); services.Add(new Users());
        // Authentication is required and refused over plain text, so the client must upgrade with
        // STARTTLS before logging in.
        var options = new SmtpServerOptionsBuilder().ServerName("localhost").Endpoint(e => e.Endpoint(new IPEndPoint(IPAddress.Loopback, port)).Certificate(certificate).AuthenticationRequired().AllowUnsecureAuthentication(false)).Build();
        var server = new SmtpServer.SmtpServer(options, services); using var stop = new CancellationTokenSource(); var running = server.StartAsync(stop.Token);
        string attachment = Path.Combine(profile, "Company list.html"); File.WriteAllText(attachment, "<p>list</p>");
        var account = new CompanyMailAccount { Transport = "SMTP", Sender = "ann@example.com", Host = "localhost", Port = port, User = "ann", Password = "app-password" };
        account.Validate();
        using var message = CompanyMail.Message(List(), "Here are the companies.", "1 companies from the map", [new("Bob", "bob@example.com")], account, [attachment], "send1@bradelin.local");
        int launched = 0;
        // Inside the callback the store is still empty, so it runs before the server stores the
        // message; the last argument accepts any server certificate, which the self-signed one
        // needs.
        await CompanyMail.SendSmtp(account, message, () => { Assert.Empty(store.Messages); launched++; }, CancellationToken.None, (_, _, _, _) => true);
        var received = Assert.Single(store.Messages);
        Assert.Equal((1, "ann@example.com", "bob@example.com", "send1@bradelin.local", "1 companies from the map"), (launched, received.From.Mailboxes.Single().Address, received.To.Mailboxes.Single().Address, received.MessageId, received.Subject));
        Assert.Equal("Company list.html", received.Attachments.Single().ContentDisposition?.FileName);
        // A wrong password fails before the callback, so nothing counts as submitted.
        account.Password = "wrong";
        await Assert.ThrowsAnyAsync<Exception>(() => CompanyMail.SendSmtp(account, message, () => launched++, CancellationToken.None, (_, _, _, _) => true));
        Assert.Equal(1, launched); Assert.Single(store.Messages);
        // Cancelling the token stops the server, and the cancellation it throws is expected.
        stop.Cancel(); try { await running; } catch (OperationCanceledException) { }
    }
}
