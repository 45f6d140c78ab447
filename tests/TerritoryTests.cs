/*
 * Tests for B2BMiner's territory research. Site serves a fictional website from an in-memory path
 * map through FakeHttp, which records each request; Paths reduces the record to request paths, so
 * tests can check which pages were fetched. Westmere is the one company most tests mine, store or
 * export, and every test works in its own temporary profile.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using B2BMiner;
using Xunit;

namespace ProjectTests;

// Territory research: company-site mining, page reading, the CRM store and its exports, search
// settings, and the program's own offline self-checks.
public class TerritoryTests
{
    /// <summary>
    /// The number and address match those on the fictional contact page, so mining can confirm the
    /// company's identity.
    /// </summary>
    static readonly Company Westmere = new() { Number = "00123456", Name = "WESTMERE PRINT LIMITED", Address = "48 Fictional Road, Westmere, WF1 1AA", Postcode = "WF1 1AA" };

    static string Folder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "territory-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>
    /// Reads a fully quoted CSV line, turning doubled quotes back into single ones. Cells that are
    /// not quoted are skipped.
    /// </summary>
    static string[] Cells(string line) => Regex.Matches(line, "\"((?:[^\"]|\"\")*)\"").Select(m => m.Groups[1].Value.Replace("\"\"", "\"")).ToArray();

    // A fictional site served from memory, by path.
    static FakeHttp Site(Dictionary<string, string> pages) => new(request => pages.TryGetValue(request.RequestUri!.AbsolutePath, out var html)
        ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(html, Encoding.UTF8, "text/html") }
        : new HttpResponseMessage(HttpStatusCode.NotFound));
    /// <summary>
    /// Each recorded request is "METHOD URL", so the second token is parsed for its path.
    /// </summary>
    static string[] Paths(FakeHttp site) => [.. site.Requests.Select(r => new Uri(r.Split(' ')[1]).AbsolutePath)];

    [Fact]
    public void OfflineSelfChecksPass()
    {
        var profile = Folder();
        // Returns 0 on success and writes a pass file; otherwise the fail file's text becomes the
        // assertion message.
        var code = TerritoryVerification.Run(profile);
        Assert.True(code == 0, code == 0 ? "" : File.ReadAllText(Path.Combine(profile, "territory-core-fail.txt")));
        Assert.True(File.Exists(Path.Combine(profile, "territory-core-pass.txt")));
    }

    [Fact]
    public async Task MineReadsTheCompanySiteAndSkipsAnUnrelatedListing()
    {
        // The home page links to contact, about and an external partner page; a listing page
        // elsewhere names a different business.
        var site = Site(new()
        {
            ["/"] = "<title>Westmere Print</title><a href='/contact-us'>Contact</a><a href='/about'>About</a><a href='https://partner.example/contact'>Partner</a>",
            ["/contact-us"] = "<title>Contact</title><p>Call 01632 960123</p><a href='mailto:sales@westmere.example'>Email us</a><address>48 Fictional Road, Westmere, WF1 1AA</address><footer>WESTMERE PRINT LIMITED. Company number: 00123456.</footer>",
            ["/about"] = "<title>About</title><meta name='description' content='Commercial printing and signs for Westmere.'>",
            ["/business/westmere-print"] = "<main><h1>Another Printer</h1><p>01632 960999</p><a href='/contact'>Contact</a></main>"
        });
        var found = await TerritoryWeb.Mine(Westmere, "https://westmere.example/", CancellationToken.None, site);
        // 01632 960123 is normalised to +441632960123 by dropping the leading zero after +44.
        Assert.Equal(["+441632960123"], found.Phones);
        Assert.Equal(["sales@westmere.example"], found.Emails);
        Assert.Contains(found.Addresses, a => a.StartsWith("48 Fictional Road"));
        Assert.Equal("Company number appears in operator evidence", found.Identity);
        Assert.Equal("Commercial printing and signs for Westmere.", found.Description);
        // Only same-host pages linked from the home page are fetched, in link order; the partner
        // link is never followed.
        Assert.Equal(["/", "/contact-us", "/about"], Paths(site));
        // A directory listing whose heading names another business gives nothing, and its links are not followed.
        site.Requests.Clear();
        // The listing's heading names another business, so its phone number and contact link are
        // ignored.
        var listing = await TerritoryWeb.Mine(Westmere, "https://directory.example/business/westmere-print", CancellationToken.None, site);
        Assert.Empty(listing.Phones);
        Assert.Equal(["/business/westmere-print"], Paths(site));
        // This host is refused outright with ArgumentException before anything is fetched.
        await Assert.ThrowsAsync<ArgumentException>(() => TerritoryWeb.Mine(Westmere, "https://www.tripadvisor.co.uk/Westmere", CancellationToken.None, site));
    }

    [Fact]
    public void InspectHtmlUsesRenderedTextAndRefusesAccessPages()
    {
        var page = new Uri("https://westmere.example/");
        // The hidden number sits only in the HTML; the rendered text supplies 020 8909 2888, which
        // becomes +442089092888.
        var read = TerritoryWeb.InspectHtml(Westmere, page,
            "<p style='display:none'>01282 441177</p><p id='r'></p><p>office@westmere.example, agent@elsewhere.example</p>",
            "Call 020 8909 2888\noffice@westmere.example, agent@elsewhere.example");
        Assert.Equal(["+442089092888"], read.Phones);
        // Only the address on the company's own domain is kept, and the entity warning starts with
        // RED FLAG.
        Assert.Equal(["office@westmere.example"], read.Emails);
        Assert.Equal("Source identity needs review", read.Identity);
        Assert.StartsWith("RED FLAG", TerritoryWeb.EntityWarning(read));
        // A "Just a moment..." title marks an access wall, so its phone number is not taken.
        var wall = TerritoryWeb.InspectHtml(Westmere, page, "<title>Just a moment...</title><p>020 8909 2888</p>");
        Assert.Empty(wall.Phones);
        Assert.Contains("sign-in, verification or browser access", wall.Status);
    }

    [Fact]
    public void RefusalOutcomesBlockTheRightChannels()
    {
        var profile = Folder();
        var store = new TerritoryStore(profile);
        var contact = store.Get(Westmere, "Area 1");
        contact.Phone = "01632 960123";
        contact.Email = "Sales@Westmere.example";
        // A wrong-number outcome on the phone channel records a block for that number.
        store.Save(contact, new(DateTimeOffset.UtcNow, "Wrong number", "phone", "", ""));
        var reopened = new TerritoryStore(profile);
        // A wrong number blocks that number everywhere but not the company's other numbers.
        Assert.True(reopened.Blocked("00999999", "phone", "+441632960123"));
        Assert.False(reopened.Blocked(Westmere.Number, "phone", "+441632960000"));
        // Blocking a phone number leaves the company's other numbers and its email allowed.
        Assert.False(reopened.Blocked(Westmere.Number, "email", "sales@westmere.example"));
        store.Save(contact, new(DateTimeOffset.UtcNow, "Never email again", "email", "", ""));
        // A never-email outcome blocks email for the company whatever address is given, and that
        // address for any company. The reopened store sees this later save.
        Assert.True(reopened.Blocked(Westmere.Number, "email", ""));
        Assert.True(reopened.Blocked("00999999", "email", "sales@westmere.example"));
        Assert.False(reopened.Blocked(Westmere.Number, "physical", ""));
        // Both outcomes are in the history, and an empty territory argument keeps the stored one.
        Assert.Equal(2, reopened.Get(Westmere, "").History.Count);
        Assert.Equal("Area 1", reopened.Get(Westmere, "").Territory);
    }

    [Fact]
    public void ExportsReadBackWithSelectionBlocksAndFormulaGuard()
    {
        var folder = Folder();
        var store = new TerritoryStore(folder);
        var contact = store.Get(Westmere, "Area 1");
        contact.Email = "sales@westmere.example";
        // A note starting with "=" tests the spreadsheet formula guard in the CSV export.
        contact.Note = "=HYPERLINK(\"x\")";
        store.Save(contact, new(DateTimeOffset.UtcNow, "Never email again", "email", "", ""));
        var post = store.Get(new Company { Number = "00000777", Name = "OTHER LTD", Address = "1 Lane, Town, AB1 2CD", Postcode = "AB1 2CD" }, "Area 1");
        // The Post outcome and physical address make this contact the only row in the physical
        // export.
        post.Outcome = TerritoryStore.Post;
        post.PhysicalAddress = "Unit 2, Trade Park, AB1 2CD";
        post.PhysicalAddressSource = "Address entered on the form";
        store.Save(post, new(DateTimeOffset.UtcNow, post.Outcome, "physical", "", ""));

        string json = Path.Combine(folder, "crm.json"), csv = Path.Combine(folder, "crm.csv"), postal = Path.Combine(folder, "post.csv");
        // Only the selected company's contact is exported, and the file holds two suppressions.
        store.Export(json, [Westmere.Number]);
        using (var document = JsonDocument.Parse(File.ReadAllText(json)))
        {
            Assert.Equal(1, document.RootElement.GetProperty("version").GetInt32());
            Assert.Equal(Westmere.Number, document.RootElement.GetProperty("contacts").EnumerateArray().Single().GetProperty("Company").GetProperty("Number").GetString());
            Assert.Equal(2, document.RootElement.GetProperty("suppressions").GetArrayLength());
        }
        store.Export(csv);
        var lines = File.ReadAllLines(csv);
        // A 26-column header plus one line for each of the two contacts.
        Assert.Equal(26, lines[0].Split(',').Length);
        Assert.Equal(3, lines.Length);
        var row = Cells(lines.Single(line => line.StartsWith("\"00123456\"")));
        // The note is prefixed with an apostrophe so it cannot run as a formula.
        Assert.Equal("'=HYPERLINK(\"x\")", row[17]);
        // The three block-flag cells read False, True and False for this contact.
        Assert.Equal(["False", "True", "False"], row[20..23]);
        // Returns how many rows it wrote: only the Post contact.
        Assert.Equal(1, store.ExportPhysical(postal));
        var job = Cells(File.ReadAllLines(postal)[1]);
        Assert.Equal(["00000777", "OTHER LTD", TerritoryStore.Post, "Unit 2, Trade Park, AB1 2CD", "Address entered on the form"], job[..5]);
    }

    [Fact]
    public void SearchSettingsKeepTheLastGoodSave()
    {
        var profile = Folder();
        var settings = new TerritorySearchSettings(profile);
        // Domains differing only by case or a www prefix collapse to "reviews.example".
        settings.Save(["Bing", "Mojeek"], ["WWW.Reviews.Example", "reviews.example"]);
        // A domain with a path is rejected, and the earlier saved settings stay in force.
        Assert.Throws<ArgumentException>(() => settings.Save(["Google"], ["reviews.example/path"]));
        var reloaded = new TerritorySearchSettings(profile);
        Assert.Equal(["Bing", "Mojeek"], reloaded.Engines);
        Assert.Equal(["reviews.example"], reloaded.Blocked);
        // Lookups in Blocked ignore case.
        Assert.Contains("REVIEWS.example", reloaded.Blocked);
    }
}
