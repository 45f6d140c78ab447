namespace B2BMiner;

/// <summary>A reusable email template. The template list shows it by Name.</summary>
public sealed class MailTemplate { public string Id { get; set; } = ""; public string Name { get; set; } = ""; public MailWording Wording { get; set; } = new(); public override string ToString() => Name; }
/// <summary>The fields of one email. Blocks hold the rich message; Body is its plain text.</summary>
public sealed class MailWording
{
    public string Subject { get; set; } = ""; public string Heading { get; set; } = ""; public string Body { get; set; } = ""; public string Signoff { get; set; } = "";
    public string ButtonText { get; set; } = ""; public string ButtonUrl { get; set; } = ""; public string Footer { get; set; } = "";
    public List<MailBlock> Blocks { get; set; } = new();
}
/// <summary>A paragraph ("p", "h1" to "h6") made of runs, or a list ("ul", "ol") whose Children are its items.</summary>
public sealed class MailBlock { public string Kind { get; set; } = "p"; public List<MailRun> Runs { get; set; } = new(); public List<MailBlock> Children { get; set; } = new(); }
/// <summary>Formatted text, linked when Url holds a web address.</summary>
public sealed record MailRun(string Text, bool Bold = false, bool Italic = false, bool Underline = false, string Url = "");
