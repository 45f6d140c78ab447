/*
 * Turns one fetched page's HTML into evidence: its visible text, a reason when the page is not a
 * working business site, company name and registration number mentions, and same-host links to
 * follow. Mentions walks the DOM, gathers runs of inline content under their nearest block, and
 * passes each run to Inspect. Inspect gives the run a role and a weight, strips one leading label,
 * takes names from Checker.CompanyNameCandidates and takes numbers by regex. Phrase lists come
 * from IdentityRules.Current, and the labels come from ExtractionLabels.json beside the
 * executable.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace SiteChecker;

public sealed record CompanyMention(string Name, string Number, string Url, string PageType, string Placement, string Context, string Role, int Weight);
public static class HtmlEvidence
{
    /// <summary>
    /// The file is read once, when the class is first used, so a missing or malformed file makes
    /// that first use throw a TypeInitializationException.
    /// </summary>
    static readonly string[] Labels =  JsonSerializer.Deserialize<string[]>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ExtractionLabels.json")))!;
    /// <summary>
    /// These element names break Text's output into lines and end an inline run in Mentions.
    /// </summary>
    static readonly HashSet<string> Blocks=new("html p div section article header footer address li td th h1 h2 h3 h4 h5 h6 blockquote main nav aside ul ol dl dt dd table tr body".Split(' '));
    static bool Heading(HtmlNode n)=>Regex.IsMatch(n.Name,"^h[1-6]$");
    /// <summary>
    /// For the node and each ancestor, scans the earlier siblings in order. A heading with a
    /// testimonial title opens a section at its level, and a later heading at the same or a higher
    /// level closes it. For example, h2 "Testimonials" followed by h3 "Jane" stays open, but a
    /// following h2 "Pricing" closes it.
    /// </summary>
    static bool TestimonialSection(HtmlNode node){for(var parent=node;parent.ParentNode!=null;parent=parent.ParentNode){int?level=null;foreach(var n in parent.ParentNode.ChildNodes){if(n==parent)break;if(Heading(n)){int l=n.Name[1]-'0';if(Regex.IsMatch(Text(n.InnerHtml),@"^\s*(?:testimonials?|what (?:our )?(?:customers|clients) say|customer reviews?)\s*[:.!]?\s*$",RegexOptions.IgnoreCase))level=l;else if(level is {} x&&l<=x)level=null;}}if(level!=null)return true;}return false;}
    /// <summary>
    /// Keywords count only when bounded by separators: /docs/privacy-policy.pdf matches,
    /// /docs/privacypolicy.pdf does not.
    /// </summary>
    public static bool RelevantPdf(Uri u)=>Regex.IsMatch(Uri.UnescapeDataString(u.AbsolutePath),@"(?:^|[/_.\s-])(?:privacy|terms|legal|imprint|company[-_ ]?(?:information|details))(?:$|[/_.\s-])",RegexOptions.IgnoreCase);
    static bool Hidden(HtmlNode n)=>n.NodeType==HtmlNodeType.Comment||n.Name is "head" or "script" or "style" or "noscript" or "template";
    public static HtmlDocument Parse(string html){var d=new HtmlDocument();d.LoadHtml(html);return d;}
    /// <summary>
    /// Puts a newline before and after each block and br, then collapses other whitespace to single
    /// spaces, so separate blocks never merge onto one line.
    /// </summary>
    public static string Text(string html){var b=new StringBuilder();void Walk(HtmlNode n){if(Hidden(n))return;if(n.NodeType==HtmlNodeType.Text)b.Append(System.Net.WebUtility.HtmlDecode(n.InnerText));else{bool nl=Blocks.Contains(n.Name)||n.Name=="br";if(nl)b.Append('\n');foreach(var c in n.ChildNodes)Walk(c);if(nl)b.Append('\n');}}Walk(Parse(html).DocumentNode);return Regex.Replace(b.ToString(),@"[^\S\n]+"," ").Trim();}
    /// <summary>
    /// Tests run in order and the first match wins, so /legal/contact is Contact. Each keyword
    /// matches anywhere in the path.
    /// </summary>
    public static string PageType(Uri u)=>Regex.IsMatch(u.AbsolutePath,"contact|get-in-touch",RegexOptions.IgnoreCase)?"Contact":Regex.IsMatch(u.AbsolutePath,"legal|terms|privacy|imprint|company-information",RegexOptions.IgnoreCase)?"Legal":Regex.IsMatch(u.AbsolutePath,"about|who-we-are",RegexOptions.IgnoreCase)?"About":u.AbsolutePath=="/"?"Home":"Other";
    public static string? ClassifyPage(string html)
    {
        var doc=Parse(html);string text=Text(html);
        // The title and description metadata are appended because Text drops head, where a parked
        // page may state its purpose.
        var metadata=doc.DocumentNode.Descendants().Where(n=>n.Name=="title"||n.Name=="meta"&&(n.GetAttributeValue("name","").Equals("description",StringComparison.OrdinalIgnoreCase)||n.GetAttributeValue("property","").Equals("og:description",StringComparison.OrdinalIgnoreCase))).Select(n=>n.Name=="title"?n.InnerText:n.GetAttributeValue("content",""));
        return NonBusiness(text+"\n"+string.Join("\n",metadata));
    }
    public static string? NonBusiness(string text)
    {
        if(Regex.IsMatch(text,@"(?:domain (?:name )?(?:is )?(?:available|for sale)|buy this domain|premium domain name available)",RegexOptions.IgnoreCase))return "Domain for sale";
        if(IdentityRules.Current.DomainVendors.Any(v=>text.Contains(v,StringComparison.OrdinalIgnoreCase))&&IdentityRules.Current.DomainOfferPhrases.Any(v=>text.Contains(v,StringComparison.OrdinalIgnoreCase)))return "Domain for sale";
        // All is true for an empty list, so the length check keeps every page from counting as a
        // holding page.
        if(IdentityRules.Current.HoldingPhrases.All(v=>text.Contains(v,StringComparison.OrdinalIgnoreCase))&&IdentityRules.Current.HoldingPhrases.Length>0)return "Hosting holding page";
        // Without Multiline, ^ anchors only at the start of the whole text.
        if(Regex.IsMatch(text,@"^\s*Index of /",RegexOptions.IgnoreCase))return "Directory listing";
        if(Regex.IsMatch(text,@"domain is used by .{0,60}authenticate emails|domain our customer uses with our product",RegexOptions.IgnoreCase))return "Email service domain";
        return null;
    }
    public static List<CompanyMention> Mentions(Page p)
    {
        var doc=Parse(p.Html);
        var result=new List<CompanyMention>();
        string pageType=PageType(p.Url);
        void Inspect(HtmlNode container, string segment)
        {
            string text=Regex.Replace(System.Net.WebUtility.HtmlDecode(segment),@"\s+"," ").Trim();
            if(text.Length==0)return;
            // Eight levels feed the role and footer checks, and only the nearest four appear in
            // the placement.
            var ancestors=container.AncestorsAndSelf().Take(8).ToArray();
            string placement=string.Join(" / ",ancestors.Take(4).Select(n=>n.Name+(n.GetAttributeValue("class","").Length>0?"."+n.GetAttributeValue("class",""):"")));
            // The testimonial check runs first; the later rules change the role only while it is
            // still unresolved.
            string role=TestimonialSection(container)||ancestors.Any(n=>n.Name=="blockquote"||Regex.IsMatch(n.GetAttributeValue("class","")+" "+n.GetAttributeValue("id",""),@"testimonial|customer-review|client-review",RegexOptions.IgnoreCase))||Regex.IsMatch(text,@"facilities manager|head of marketing|our (?:clients|customers) (?:include|say)|customer testimonial",RegexOptions.IgnoreCase)?"Customer/testimonial":"Unresolved mention";
            if(role=="Unresolved mention"&&Regex.IsMatch(text,@"(?:base rate|interest|bank account|bankers|banking services)",RegexOptions.IgnoreCase))role="Bank/payment reference";
            else if(role=="Unresolved mention"&&Regex.IsMatch(text,@"(?:website|web|site)\s+(?:design(?:ed)?|develop(?:ed|ment)?|built|created)(?:\s+(?:and|&)\s+(?:online\s+)?\w+)?\s*(?:by|:)|(?:websites?|sites?|designed|developed|powered)\s+by",RegexOptions.IgnoreCase))role="Website designer/provider";
            else if(role=="Unresolved mention"&&Regex.IsMatch(text,@"(?:Google|Facebook|PayPal|Spotler|Mailchimp|Rocket Science Group).*(?:Ltd|Limited|Inc|LLC)",RegexOptions.IgnoreCase))role="Service provider";
            if(role=="Unresolved mention"&&IdentityRules.Current.WebsiteProviders.Any(v=>text.Contains(v,StringComparison.OrdinalIgnoreCase))&&Regex.IsMatch(text,@"^\s*by\b|website|hosting services|powered by",RegexOptions.IgnoreCase))role="Website designer/provider";

            // Worked example: text on a Contact page (3) inside a footer (+2) containing
            // "registered office" (+5) weighs 10, and a number found in it weighs 15.
            int weight=pageType=="Contact"?3:pageType=="Legal"?2:1;
            if(ancestors.Any(n=>n.Name is "footer" or "address"))weight+=2;
            bool legalReference=Regex.IsMatch(text,@"trading conditions of|terms and conditions of|our company is|trading as|owned by|operated by|registered (?:office|company|number)|company (?:registration|number)|we are|copyright|©",RegexOptions.IgnoreCase);
            if(legalReference)weight+=5;
            if(role=="Unresolved mention"&&(legalReference||pageType=="Contact"||ancestors.Any(n=>n.Name is "footer" or "address")))role="Operator candidate";

            string remainder=text;
            // Labels are tried longest first, so one that starts with a shorter label is removed
            // whole. At most one label is stripped.
            foreach(string label in Labels.OrderByDescending(l=>l.Length))
            {
                string stripped=Regex.Replace(remainder,"^"+Regex.Escape(label)+@"\s*:\s*","",RegexOptions.IgnoreCase);
                if(stripped!=remainder){remainder=stripped;break;}
            }
            foreach(string candidate in Checker.CompanyNameCandidates(remainder))
                result.Add(new CompanyMention(candidate,"",p.Url.ToString(),pageType,placement,text,IdentityRules.Current.Exclusion(candidate,remainder)??role,weight));

            // Accepted number shapes are two letters and six digits (a space is allowed between
            // them), one letter and seven digits, or six to eight digits.
            foreach(Match m in Regex.Matches(text,@"\b(?:company|companies|registration|registered|reg\.?)\s*(?:registration|registered|in England(?: (?:and|&) Wales)?|in Scotland|in Northern Ireland)?\s*(?:under\s+)?(?:number|no\.?|#)\s*[:.]?\s*([A-Z]{2}\s?\d{6}|[A-Z]\d{7}|\d{6,8})\b",RegexOptions.IgnoreCase))
            {
                string number=m.Groups[1].Value.Replace(" ","");
                // A bare six-digit number registered in Scotland or Northern Ireland gets the SC
                // or NI prefix, so "Registered in Scotland No. 123456" becomes SC123456 before it
                // is normalized.
                if(Regex.IsMatch(number,@"^\d{6}$"))
                {
                    if(Regex.IsMatch(m.Value,@"registered\s+in\s+Scotland\b",RegexOptions.IgnoreCase))number="SC"+number;
                    else if(Regex.IsMatch(m.Value,@"registered\s+in\s+Northern Ireland\b",RegexOptions.IgnoreCase))number="NI"+number;
                }
                string normalized=Checker.Number(number);
                string before=text[..m.Index];
                // In "Charity registered number 1234567" the match starts at "registered" and the
                // preceding text names a charity, so it becomes another registration. A match
                // starting with "company" is never reclassified.
                bool regulatory=Regex.IsMatch(before,@"data protection|\bICO\b|information commissioner|\bVAT\b|charity",RegexOptions.IgnoreCase)&&!Regex.IsMatch(m.Value,@"^compan(?:y|ies)\b",RegexOptions.IgnoreCase);
                if(normalized.Length>0)result.Add(new CompanyMention("",normalized,p.Url.ToString(),pageType,placement,text,regulatory?"Other registration reference":(role=="Unresolved mention"?"Operator candidate":role),weight+5));
            }
        }
        void Walk(HtmlNode n)
        {
            if(Hidden(n))return;
            // Legal text may be wrapped by inline elements (links, strong, breaks), so keep
            // consecutive text together and evaluate it in the address of the nearest block.
            var buffer=new StringBuilder();
            // The run is inspected under n, the block whose direct children produced it.
            void Flush(){Inspect(n,buffer.ToString());buffer.Clear();}
            foreach(var child in n.ChildNodes)
            {
                if(Hidden(child))continue;
                // Nav links, blocks, br, and any child that contains a block or br end the current
                // run. br is not walked, and the others are walked on their own.
                if(child.Name=="a"&&child.Ancestors().Any(l=>l.Name=="nav")||
                   Blocks.Contains(child.Name)||child.Name=="br"||
                   child.Descendants().Any(d=>Blocks.Contains(d.Name)||d.Name=="br"))
                {
                    Flush();
                    if(child.Name!="br")Walk(child);
                }
                else buffer.Append(child.NodeType==HtmlNodeType.Text?child.InnerText:Text(child.OuterHtml));
            }
            Flush();

            // Catches a label and its value held in adjacent sibling elements, such as <td>Company
            // number</td><td>01234567</td>, which the first pass sees as two unrelated segments.
            var elementChildren=n.ChildNodes.Where(c=>c.NodeType==HtmlNodeType.Element&&!Hidden(c)).ToArray();
            for(int i=0;i+1<elementChildren.Length;i++)
            {
                // Descendants excludes the element itself, so a td whose content is only inline
                // can still pair.
                if(elementChildren[i].Descendants().Any(d=>Blocks.Contains(d.Name)))continue;
                if(elementChildren[i+1].Descendants().Any(d=>Blocks.Contains(d.Name)))continue;
                string label=Text(elementChildren[i].OuterHtml).Trim();
                string value=Text(elementChildren[i+1].OuterHtml).Trim();
                // The value may be one or two letters and then six to eight digits. The joined
                // text goes through Inspect's number regex.
                if(Regex.IsMatch(label,@"^(?:(?:company|companies)\s+(?:registration\s+)?(?:number|no\.?)|(?:ICO|VAT|data protection|charity)\s+(?:registration\s+)?(?:number|no\.?))\s*:?$",RegexOptions.IgnoreCase)&&Regex.IsMatch(value,@"^(?:[A-Z]{1,2})?\s*\d{6,8}$",RegexOptions.IgnoreCase))
                    Inspect(elementChildren[i+1],label+" "+value);
            }
        }
        Walk(doc.DocumentNode);
        return result;
    }
    /// <summary>
    /// Yields visible http and https links on the page's exact host, without fragments. Duplicates
    /// are not removed.
    /// </summary>
    public static IEnumerable<Uri> Links(Page p)
    {
        var doc=Parse(p.Html);
        foreach(var a in doc.DocumentNode.Descendants("a"))
        {
            // Anchors inside hidden elements such as template or noscript are skipped.
            if(a.Ancestors().Any(Hidden))continue;
            string raw=System.Net.WebUtility.HtmlDecode(a.GetAttributeValue("href","")).Trim();
            // An href containing a quote, an angle bracket or a backslash is dropped rather than
            // resolved.
            if(raw.Length==0||raw.IndexOfAny(new[]{'"','\'','<','>','\\'})>=0)continue;
            // Relative hrefs resolve against the page URL, and links that carry user info are
            // dropped.
            if(!Uri.TryCreate(p.Url,raw,out var u)||u.UserInfo.Length>0)continue;
            if(u.Scheme is not ("http" or "https"))continue;
            if(!u.Host.Equals(p.Url.Host,StringComparison.OrdinalIgnoreCase))continue;
            string path=Uri.UnescapeDataString(u.AbsolutePath);
            if(Regex.IsMatch(path,@"/attachment/|\.(?:jpe?g|png|gif|webp|svg|ico|zip|mp[34]|woff2?|css|js)$",RegexOptions.IgnoreCase))continue;
            if(path.EndsWith(".pdf",StringComparison.OrdinalIgnoreCase)&&!RelevantPdf(u))continue;
            // Clearing the fragment makes in-page anchors return the same page address.
            yield return new UriBuilder(u){Fragment=""}.Uri;
        }
    }
}
