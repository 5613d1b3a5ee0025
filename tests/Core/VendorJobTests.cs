/*
 * Tests the vendor path end to end. VendorReader turns a painted vendor screen into items and a
 * detailed panel, VendorApiClient posts them as multipart form data, and the Site handler keeps
 * the submission part for inspection. Further tests check that a price typed in a culture's own
 * digit grouping parses back to a number. They also check that failed or malformed answers from
 * the site become VendorApiException error codes.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using DormeVel.Core.Imaging;
using DormeVel.Core.Vendors;
using DormeVel.ViewModels;

namespace DormeVel.Tests.Core;

public class VendorJobTests
{
    /// <summary>Answers with one response, keeping the submission part of the body it was sent.</summary>
    private sealed class Site(HttpStatusCode status, string body) : HttpMessageHandler
    {
        /// <summary>
        /// Stays null until a multipart request arrives.
        /// </summary>
        public string? Submission { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The part is found by its Content-Disposition name with the surrounding quotes
            // trimmed, and a form without a "submission" part throws from First.
            if (request.Content is MultipartFormDataContent form)
                Submission = await form.First(p => p.Headers.ContentDisposition!.Name!.Trim('"') == "submission").ReadAsStringAsync(cancellationToken);
            // Every request gets the same status and body, so one Site can answer several
            // submissions.
            return new HttpResponseMessage(status) { Content = new StringContent(body) };
        }
    }

    private static VendorApiClient Client(Site site) => new(new HttpClient(site) { BaseAddress = new("https://ixvizo.gg/") });

    [Fact]
    public async Task Vendor_screen_is_read_and_sent_to_the_site()
    {
        // Three rows a pitch of 126 apart under their level labels at x 700, as VendorLayout measures them;
        // the first is highlighted with a high-end strip, and the panel to the right describes it.
        var frame = BgraImage.Create(1920, 1125);
        var ocr = new PatchOcr();
        (string[] Name, string Price)[] rows =
        [
            (["Field Mask", "Gila Guard", "+15.0% Weapon Damage"], "1,250"),
            (["Harbor Carbine", "DMG 45,123 RPM 650"], "980"),
            (["Exotic Cache"], "3,000"),
        ];
        for (var row = 0; row < rows.Length; row++)
        {
            var top = 300 + 126 * row;
            ocr.Write(frame, 700, top, 60, 20, "Level 40");
            for (var line = 0; line < rows[row].Name.Length; line++)
                ocr.Write(frame, 340, top + 30 * line, 200, 22, rows[row].Name[line]);
            ocr.Write(frame, 815, top + 58, 60, 24, rows[row].Price);
        }
        PatchOcr.Fill(frame, 110, 300, 55, 100, (230, 160, 40)); // the first row's rarity strip
        PatchOcr.Fill(frame, 782, 302, 26, 90, (240, 150, 40));  // and its highlight border
        string[] panel = ["Field Mask", "High-End Mask", "Core Attribute", "+15.0% Weapon Damage", "Attributes",
                          "+6.0% Critical Hit Chance", "+9,000 Health", "Talents", "Steady Aim"];
        // The panel at x 940 lists the name, rarity, core, attributes and talent in order, 30
        // pixels apart.
        for (var line = 0; line < panel.Length; line++)
            ocr.Write(frame, 940, 300 + 30 * line, 240, 20, panel[line]);

        var reading = await new VendorReader().ReadAsync(frame, ocr);

        // Only the first row gets a rarity, from its strip. Prices lose their grouping comma, so
        // 1,250 becomes 1250.
        Assert.Equal(["Field Mask|Gear|high_end|1250", "Harbor Carbine|Weapon||980", "Exotic Cache|Other||3000"],
            reading!.Items.Select(i => $"{i.Name}|{i.Kind}|{i.Rarity}|{i.Price}"));
        var detailed = reading.Detailed!;
        // The second name line, Gila Guard, becomes the subtitle, and the highlight border marks
        // the first item as selected.
        Assert.Equal(("Gila Guard", true, "Steady Aim"), (detailed.Subtitle, detailed.Selected, detailed.Talent));
        Assert.Equal(["+15.0% Weapon Damage", "+6.0% Critical Hit Chance", "+9,000 Health"],
            new[] { detailed.Core! }.Concat(detailed.Attributes).Select(r => r.ToString()));

        var site = new Site(HttpStatusCode.OK, """{"id":7,"status":"pending","items":3,"matched":2}""");
        // Only the detailed item points at screenshot 0, and the others point at none.
        var items = reading.Items.Select(i => new VendorSubmissionItem(i, i.Detailed ? 0 : null)).ToList();
        var result = await Client(site).SubmitAsync("gunsmith", items, [new VendorScreenshot([1, 2, 3], "image/png")], "1.2.3", "tok");

        Assert.Equal(new VendorSubmissionResult(7, "pending", 3, 2), result);
        var sent = JsonDocument.Parse(site.Submission!).RootElement;
        Assert.Equal(("gunsmith", "1.2.3"), (sent.GetProperty("vendor").GetString(), sent.GetProperty("appVersion").GetString()));
        var sentItems = sent.GetProperty("items").EnumerateArray().ToList();
        // Traced for the first item: kind gear, price 1250, screenshot index 0 and two attributes
        // from the panel. The other two have no screenshot and no attributes.
        Assert.Equal(["gear 1250 0 2", "weapon 980 null 0", "other 3000 null 0"], sentItems.Select(i =>
            $"{i.GetProperty("kind").GetString()} {i.GetProperty("price")} {i.GetProperty("screenshot").GetRawText()} {i.GetProperty("attributes").GetArrayLength()}"));
        // The core's percent sign becomes a flag, and its value is sent as a plain number.
        Assert.Equal("""{"name":"Weapon Damage","value":15,"percent":true}""", sentItems[0].GetProperty("core").GetRawText());
        // The stub answers OK to every request, so the invalid_items error for an empty item list
        // has to come from the client itself.
        Assert.Equal("invalid_items", (await Assert.ThrowsAsync<VendorApiException>(() => Client(site).SubmitAsync("gunsmith", [], [], "1.2.3", "tok"))).Error);
    }

    [Theory]
    [InlineData("fr-FR")] // grouped with a narrow no-break space
    [InlineData("de-CH")] // grouped with an apostrophe
    public void A_price_the_player_edits_in_their_own_grouping_is_kept(string culture)
    {
        // The current culture is swapped for this case and restored in finally, so other tests
        // keep their own culture.
        var before = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo(culture);
        try
        {
            var row = new VendorItemViewModel(null!, new VendorItem("Field Mask", null!, VendorItemKind.Gear, null, 1250, null, null, [], null, false, false), 0);
            // The text is 1,300 as the culture itself formats it with N0, grouping included.
            row.PriceText = 1300.ToString("N0", CultureInfo.CurrentCulture);

            Assert.Equal(1300, row.ToItem().Price);
        }
        finally
        {
            CultureInfo.CurrentCulture = before;
        }
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "", "invalid_token")]
    [InlineData(HttpStatusCode.UnprocessableEntity, """{"error":"unknown_vendor","error_description":"No such vendor."}""", "unknown_vendor")]
    [InlineData(HttpStatusCode.BadGateway, "<html>", "http_502")]
    [InlineData(HttpStatusCode.OK, "not json", "invalid_response")]
    public async Task Site_failures_become_error_codes(HttpStatusCode status, string body, string error)
    {
        // The null second argument gives the item no screenshot.
        var item = new VendorSubmissionItem(new VendorItem("Field Mask", null!, VendorItemKind.Gear, null, 1250, null, null, [], null, false, false), null);

        var exception = await Assert.ThrowsAsync<VendorApiException>(() => Client(new Site(status, body)).SubmitAsync("gunsmith", [item], [], "1.2.3", "tok"));

        // Only the 401 case sets IsUnauthorized. A body that isn't JSON yields http_502 on a 502
        // status but invalid_response on a 200.
        Assert.Equal((error, status == HttpStatusCode.Unauthorized), (exception.Error, exception.IsUnauthorized));
    }
}
