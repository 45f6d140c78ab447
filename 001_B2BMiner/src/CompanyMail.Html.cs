/*
 * Builds a company-list email as one self-contained HTML page, with all styling written inline on
 * the elements.
 */
using System.Net;
using System.Text;

namespace B2BMiner;

public static partial class CompanyMail
{
    /// <summary>
    /// A leaflet round renders as LeafletDocuments.Html does. A company list gives its title,
    /// provenance, the introduction, one card per entry and the source note, every value
    /// HTML-encoded; a register address becomes a link.
    /// </summary>
    public static string Html(CompanyList list, string introduction)
    {
        // A round takes precedence, so the list's title and entries are not rendered.
        if (list.Round != null) return LeafletDocuments.Html(list.Round, introduction);
        // Every value goes through this encoder, including link addresses placed inside href
        // attributes.
        string H(string value) => WebUtility.HtmlEncode(value);
        var html = new StringBuilder("<!doctype html><html lang=\"en-GB\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>")
            .Append(H(list.Title)).Append("</title></head><body style=\"margin:0;background:#f0f3f5;color:#182b36;font:16px Arial,sans-serif\"><div style=\"max-width:680px;margin:auto;padding:18px;overflow-wrap:anywhere\">")
            .Append("<h1 style=\"font-size:24px\">").Append(H(list.Title)).Append("</h1><p style=\"font-size:13px\">").Append(H(list.Provenance)).Append("</p>")
            .Append("<p style=\"white-space:pre-wrap\">").Append(H(introduction)).Append("</p>");
        foreach (var (name, lines) in list.Entries)
        {
            html.Append("<div style=\"background:white;border:1px solid #d7e0e4;border-radius:8px;padding:16px;margin:14px 0\"><h2 style=\"font-size:19px;margin:0 0 10px\">").Append(H(name)).Append("</h2>");
            foreach (var line in lines)
                html.Append(line.StartsWith("https://", StringComparison.Ordinal) ? "<p><a href=\"" + H(line) + "\">Companies House record</a></p>" : "<p style=\"margin:4px 0;line-height:1.5\">" + H(line) + "</p>");
            html.Append("</div>");
        }
        return html.Append("<p style=\"font-size:12px;line-height:1.5\">").Append(H(CompanyList.SourceNote)).Append("</p></div></body></html>").ToString();
    }
}
