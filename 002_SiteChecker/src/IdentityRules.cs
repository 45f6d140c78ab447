/*
 * Holds operator-editable term lists, loaded once from IdentityRules.json in the application
 * directory, and applies them to candidate company names. Exclusion checks every occurrence of a
 * name in the page text and returns a reason when all occurrences read as generic or product
 * wording. CleanNames yields a name with a configured introduction phrase removed.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SiteChecker;

/// <summary>Business identity and site classification terms. Operators can extend or correct recognition and exclusion patterns without changing detection algorithms.</summary>

public sealed class IdentityRules
{
    public string[] JurisdictionDescriptions { get; set; } = [];
    public string[] ProductQualifiers { get; set; } = [];
    public string[] NameIntroductions { get; set; } = [];
    public string[] WebsiteProviders { get; set; } = [];
    public string[] HoldingPhrases { get; set; } = [];
    public string[] IncludedProductWords { get; set; } = [];
    public string[] DomainVendors { get; set; } = [];
    public string[] DomainOfferPhrases { get; set; } = [];
    /// <summary>
    /// Loaded on first use. A missing or malformed JSON file therefore fails at the first access to
    /// Current, not at startup.
    /// </summary>
    public static IdentityRules Current { get; } = JsonSerializer.Deserialize<IdentityRules>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "IdentityRules.json")))!;
    public string? Exclusion(string name, string text)
    {
const RegexOptions IgnoreCase = RegexOptions.IgnoreCase;
// Literal, case-insensitive search. A name absent from the text returns null rather than being
// excluded.
var matches = Regex.Matches(text, Regex.Escape(name), IgnoreCase).Cast<Match>().ToArray();
if (matches.Length == 0) return null;
// Every occurrence must be followed by whitespace plus "company" or "registered", and the name
// must be a whole jurisdiction description. For example, "UK Ltd" in "a UK Ltd Company." is
// excluded.
if (matches.All(m => JurisdictionDescriptions.Any(j => Regex.IsMatch(name, "^(?:a\\s+)?" + Regex.Escape(j) + "\\s+(?:limited|ltd\\.?|llp|plc)$", IgnoreCase)) && System.Text.RegularExpressions.Regex.IsMatch(text[(m.Index + m.Length)..], "^\\s+(?:company|registered\\b)", System.Text.RegularExpressions.RegexOptions.IgnoreCase)))
return "Generic company description";
// Applies only to names ending in "inc" or "inc.", and each occurrence must be followed by a
// configured included product word.
if (Regex.IsMatch(name, @"\binc\.?$", IgnoreCase) && matches.All(m => IncludedProductWords.Any(q => Regex.IsMatch(text[(m.Index + m.Length)..], "^\\s+" + Regex.Escape(q) + "\\b", IgnoreCase))))
return "Product description";
// The qualifier must end the text or precede punctuation or a dash. Suppose "prints" were a
// qualifier: in "Example Ltd prints packaging" the following " packaging" fails this test, so the
// name is kept.
if (matches.All(m => ProductQualifiers.Any(q => Regex.IsMatch(text[(m.Index + m.Length)..], "^\\s+" + Regex.Escape(q) + "\\b(?:\\s*$|\\s*[/|,:;.!–—-])", IgnoreCase))))
return "Product description";
return null;
    }
    /// <summary>Removes only an introduction phrase immediately preceding a name using configured text.</summary>

    public IEnumerable<string> CleanNames(string candidate)
    {
// Longest phrases are tried first. Each matching introduction yields its own result, and a
// candidate with no introduction, or nothing after it, yields nothing.
foreach (var intro in NameIntroductions.OrderByDescending(x => x.Length))
{
    var match = Regex.Match(candidate, "^" + Regex.Escape(intro) + "\\s+(.+)$", RegexOptions.IgnoreCase);
    if (match.Success) yield return match.Groups[1].Value.Trim();
}
    }
}
