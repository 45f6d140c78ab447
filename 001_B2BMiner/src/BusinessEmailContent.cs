/*
 * Turns email wording into validated HTML, plain-text and clipboard forms, and keeps a composer's
 * drafts, edited wording, custom templates and preferences as JSON files under a profile folder.
 * Check validates a MailWording; Html fills the embedded layout with encoded fields and BlocksHtml
 * output; and ClipboardHtml wraps such a page in the byte-offset header used by the Windows HTML
 * clipboard format. BusinessEmailStore reads its four files once in its constructor and exposes
 * the loaded objects for in-place editing. It writes them back only through its Save methods, each
 * of which first copies the previous file to a .bak.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace B2BMiner;

public static partial class BusinessEmailContent
{
    public static readonly string[] Styles = { "Paragraph", "H1", "H2", "H3", "H4", "H5", "H6" };
    /// <summary>
    /// Font sizes in px, indexed by heading level: index 0 is a paragraph, and indexes 1 to 6 match
    /// h1 to h6, as computed in BlocksHtml.
    /// </summary>
    static readonly double[] Sizes = { 16, 32, 27, 23, 20, 18, 16 };
    public static bool TeamEdition => false;
    /// <summary>
    /// Each call reads the embedded resource again and deserializes it, so callers get fresh
    /// objects they may change.
    /// </summary>
    public static MailTemplate[] Originals() => JsonSerializer.Deserialize<MailTemplate[]>(Resource("Templates.json"), Files.Json)!;
    static string Resource(string name) { using var s = typeof(BusinessEmailContent).Assembly.GetManifestResourceStream("B2BMiner.EmailDesk." + name)!; using var r = new StreamReader(s); return r.ReadToEnd(); }
    /// <summary>
    /// A deep copy made by a JSON round trip, so only serialized properties are carried over.
    /// </summary>
    public static MailWording Clone(MailWording wording) => JsonSerializer.Deserialize<MailWording>(JsonSerializer.Serialize(wording, Files.Json), Files.Json)!;
    /// <summary>
    /// Accepts only absolute http or https addresses that have a host and no user:password part,
    /// after trimming spaces.
    /// </summary>
    public static bool WebUrl(string value) => Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" && uri.Host.Length > 0 && uri.UserInfo.Length == 0;
    public static void Check(MailWording w, bool delivery)
    {
        // Each field is paired with its maximum length. A null field fails here, which lets the
        // later checks call Length and Trim safely.
        foreach (var f in new[] { (w.Subject, 200), (w.Heading, 150), (w.Body, 16000), (w.Signoff, 500), (w.ButtonText, 80), (w.ButtonUrl, 2048), (w.Footer, 1200) })
            if (f.Item1 == null || f.Item1.Length > f.Item2) throw new ArgumentException("An email field exceeds its length limit.");
        // Newlines count as control characters, so this rejects multi-line subjects, headlines and
        // button fields.
        if ((w.Subject + w.Heading + w.ButtonText + w.ButtonUrl).Any(char.IsControl)) throw new ArgumentException("Subject, headline and button fields must be single lines.");
        if (string.IsNullOrWhiteSpace(w.Subject) || string.IsNullOrWhiteSpace(w.Heading) || string.IsNullOrWhiteSpace(w.Body)) throw new ArgumentException("Enter the subject, headline and message.");
        // The button needs both parts or neither. A label needs a valid web link, and a link needs
        // a label that is not blank.
        if ((w.ButtonText.Length > 0 && !WebUrl(w.ButtonUrl)) || (w.ButtonUrl.Length > 0 && w.ButtonText.Trim().Length == 0)) throw new ArgumentException("Give the button both a label and a complete http:// or https:// link, or clear both fields.");
        // Bracketed prompts are rejected only when delivery is true, so a template that still
        // holds them can be saved through SaveNew.
        if (delivery && Regex.IsMatch(string.Join("\n", w.Subject, w.Heading, w.Body, w.Signoff, w.ButtonText, w.Footer), @"\[(?:First name|Business name|task or problem|specific issue discussed|task|day and time [12]|Your name|reason relevant to this business)\]", RegexOptions.IgnoreCase)) throw new ArgumentException("Replace the bracketed template prompts with the real details before preparing or sending the email.");
        if (w.Blocks.Count > 2000) throw new ArgumentException("Use fewer than 2000 message paragraphs.");
    }
    static string H(string value) => System.Net.WebUtility.HtmlEncode(value);
    static string Lines(string value) => H(value.Replace("\r\n", "\n")).Replace("\n", "<br>");
    public static string BlocksHtml(System.Collections.Generic.IEnumerable<MailBlock> blocks, int depth = 0)
    {
        // Limits recursion through nested lists. A list nested 13 levels deep throws.
        if (depth > 12) throw new InvalidDataException("Message nesting is too deep.");
        return string.Join("\n", blocks.Select(block =>
        {
            // Each list child is rendered as its own one-block document at the next depth, so a
            // list item can hold a paragraph, a heading or another list.
            if (block.Kind is "ul" or "ol") return "<" + block.Kind + " style=\"padding-left:24px\">" + string.Concat(block.Children.Select(child => "<li>" + BlocksHtml(new[] { child }, depth + 1) + "</li>")) + "</" + block.Kind + ">";
            // Any kind other than ul, ol or h1 to h6 falls back to a paragraph.
            var tag = Regex.IsMatch(block.Kind, "^h[1-6]$") ? block.Kind : "p";
            int level = tag == "p" ? 0 : tag[1] - '0';
            string inner = string.Concat(block.Runs.Select(run =>
            {
                // Text is HTML-encoded before the markup is wrapped around it. The nesting order
                // is strong inside em inside u, with the link outermost.
                var text = Lines(run.Text); if (run.Bold) text = "<strong>" + text + "</strong>"; if (run.Italic) text = "<em>" + text + "</em>"; if (run.Underline) text = "<u>" + text + "</u>";
                // A run whose Url fails WebUrl keeps its text but gets no link.
                if (WebUrl(run.Url)) text = "<a href=\"" + H(run.Url) + "\">" + text + "</a>"; return text;
            }));
            return $"<{tag} style=\"margin:0 0 14px;font-size:{Sizes[level]}px;line-height:1.5;color:#0b1f3a\">{inner}</{tag}>";
        }));
    }
    public static string Html(MailWording w)
    {
        string buttonRow = w.ButtonText.Length > 0 && WebUrl(w.ButtonUrl) ? "<table role=\"presentation\"><tr><td bgcolor=\"#ffc247\" style=\"padding:12px 16px;border-radius:5px\"><a style=\"font-weight:bold;color:#0b1f3a;text-decoration:none\" href=\"" + H(w.ButtonUrl) + "\">" + H(w.ButtonText) + "</a></td></tr></table>" : "";
        // When no structured blocks exist, Body is split on blank lines. For example,
        // "Hi\n\nThanks" becomes two plain paragraphs.
        string bodyHtml = BlocksHtml(w.Blocks.Count > 0 ? w.Blocks : Regex.Split(w.Body, @"\r?\n\s*\r?\n").Select(text => new MailBlock { Runs = [new MailRun(text, false, false, false)] }));
        var parts = new System.Collections.Generic.Dictionary<string, string> { ["SUBJECT"] = H(w.Subject), ["HEADING"] = H(w.Heading), ["BODY"] = bodyHtml, ["BUTTON"] = buttonRow, ["SIGNOFF"] = "<p style=\"line-height:1.5\">" + Lines(w.Signoff) + "</p>", ["FOOTER"] = "<p>" + Lines(w.Footer) + "</p>" };
        // Every {{NAME}} token in the layout must be one of the six keys above, or the dictionary
        // lookup throws.
        return Regex.Replace(Resource("EmailLayout.html"), @"\{\{([A-Z]+)\}\}", match => parts[match.Groups[1].Value]);
    }
    /// <summary>
    /// Sections are joined by blank lines, and empty ones are dropped, so an email with no button
    /// leaves no gap.
    /// </summary>
    public static string Plain(MailWording w) => string.Join("\r\n\r\n", new[] { w.Heading, w.Body, w.ButtonText.Length > 0 ? w.ButtonText + ": " + w.ButtonUrl : "", w.Signoff, TeamEdition ? "https://vendor.example/" : "", w.Footer }.Where(text => text.Length > 0));
    public static byte[] ClipboardHtml(string html)
    {
        // Expects the page to contain a <body ...> tag and a </body> tag. The fragment is the
        // content between them.
        int bodyStart = html.IndexOf('>', html.IndexOf("<body", StringComparison.Ordinal)) + 1, bodyEnd = html.IndexOf("</body>", StringComparison.Ordinal);
        string start = html[..bodyStart] + "<!--StartFragment-->", end = "<!--EndFragment-->" + html[bodyEnd..];
        const string header = "Version:0.9\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // The header is formatted once with zeros to measure its length. D10 pads every offset to
        // ten digits, so the real header has the same length. Offsets are UTF-8 byte counts, and
        // the ASCII header's character count equals its byte count.
        int startHtml = string.Format(header, 0, 0, 0, 0).Length, startFragment = startHtml + System.Text.Encoding.UTF8.GetByteCount(start), endFragment = startFragment + System.Text.Encoding.UTF8.GetByteCount(bodyHtml()), endHtml = endFragment + System.Text.Encoding.UTF8.GetByteCount(end);
        return System.Text.Encoding.UTF8.GetBytes(string.Format(System.Globalization.CultureInfo.InvariantCulture, header, startHtml, endHtml, startFragment, endFragment) + start + bodyHtml() + end + "\0");
        string bodyHtml() => html[bodyStart..bodyEnd];
    }
}
public sealed class BusinessEmailDraft { public string Recipient { get; set; } = ""; public MailWording Wording { get; set; } = new(); public System.Collections.Generic.List<string> Attachments { get; set; } = new(); }
public sealed class BusinessEmailState { public int Schema { get; set; } = 1; public string Selected { get; set; } = "business-introduction"; public System.Collections.Generic.Dictionary<string, BusinessEmailDraft> Drafts { get; set; } = new(); }
public sealed class BusinessEmailPreferences { public bool HoverHelp { get; set; } = true; public bool RecoverDrafts { get; set; } = true; }
public sealed class BusinessEmailStore
{
    readonly string draftPath;
    public string Root { get; }
    public BusinessEmailState State { get; }
    public System.Collections.Generic.Dictionary<string, MailWording> Wording { get; }
    public BusinessEmailPreferences Preferences { get; }
    public System.Collections.Generic.List<MailTemplate> Custom { get; }
    public BusinessEmailStore(string profile, string company)
    {
        // The folder name depends on TeamEdition. It is currently false, so drafts live under
        // CustomerComposer.
        Root = Path.Combine(profile, "Email", BusinessEmailContent.TeamEdition ? "Composer" : "CustomerComposer");
        // Each company gets its own draft file, named by the first 24 hex characters (12 bytes) of
        // a SHA-256 hash of its name.
        var draftName = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(company))).Substring(0, 24);
        draftPath = Path.Combine(Root, "Drafts", draftName + ".json");
        // With no saved draft, the first built-in template is selected.
        State = Read<BusinessEmailState>(draftPath) ?? new() { Selected = BusinessEmailContent.Originals()[0].Id };
        // Throws without touching the file, so a draft of another schema stays on disk.
        if (State.Schema != 1 || State.Drafts == null) throw new InvalidDataException("Unsupported email draft version. The saved draft was retained.");
        Wording = Read<System.Collections.Generic.Dictionary<string, MailWording>>(Path.Combine(Root, "templates.json")) ?? new();
        Custom = Read<System.Collections.Generic.List<MailTemplate>>(Path.Combine(Root, "custom-templates.json")) ?? new();
        Preferences = Read<BusinessEmailPreferences>(Path.Combine(Root, "preferences.json")) ?? new();
    }
    static T? Read<T>(string path)
    {
        // A missing file yields default, which is null for these reference types, so callers
        // substitute new objects.
        if (!File.Exists(path)) return default;
        if (new FileInfo(path).Length > 8_000_000) throw new InvalidDataException("Email storage is too large: " + path);
        // A file holding JSON null is treated as an error rather than returned as null.
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Files.Json) ?? throw new InvalidDataException("Empty email storage: " + path); }
        catch (JsonException ex) { throw new InvalidDataException("Cannot read " + path + ". The original file is retained; restore its .bak copy before reopening the composer.", ex); }
    }
    /// <summary>
    /// The previous file is copied to .bak before each overwrite. That copy is what the read-error
    /// message tells the user to restore.
    /// </summary>
    static void Write<T>(string path, T data) { Directory.CreateDirectory(Path.GetDirectoryName(path)!); if (File.Exists(path)) File.Copy(path, path + ".bak", true); Files.Write(path, data); }
    public void SaveDraft() => Write(draftPath, State);
    public void SaveWording() => Write(Path.Combine(Root, "templates.json"), Wording);
    public void SavePreferences() => Write(Path.Combine(Root, "preferences.json"), Preferences);
    public MailTemplate SaveNew(string name, MailWording wording)
    {
        // The name is trimmed before its length is checked, so a name of only spaces counts as
        // empty.
        name = name.Trim(); if (name.Length is > 100 or 0) throw new ArgumentException("Enter a template name of 1–100 characters.");
        // Names must be unique, ignoring case, across built-in and custom templates.
        if (BusinessEmailContent.Originals().Concat(Custom).Any(t => t.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("That template name is already used. Choose another name, or use Save wording to update it.");
        BusinessEmailContent.Check(wording, false);
        // The wording is cloned so later edits in the composer don't change the saved template.
        var result = new MailTemplate { Id = "custom-" + Guid.NewGuid().ToString("N"), Name = name, Wording = BusinessEmailContent.Clone(wording) };
        // The file is written before Custom is updated, so a failed write leaves the in-memory
        // list unchanged.
        Write(Path.Combine(Root, "custom-templates.json"), Custom.Append(result).ToArray());
        Custom.Add(result); return result;
    }
}
