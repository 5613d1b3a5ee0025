/*
 * Tests the loadout path end to end and in parts. A synthetic 1920x1080 inventory frame is drawn
 * from the app's embedded reference pack, read by LoadoutReader, turned into a BuildRequest and
 * sent through BuildApiClient to a stub site that records each request. Further tests cover how an
 * unsure gear-set tile is steered toward the set its sure neighbours wear, how an outline colour
 * maps to a rarity, how a specialization is taken from a weapon name, and how refusals from the
 * site fill BuildApiException's fields.
 */
using System.Net;
using System.Text;
using DormeVel.Core.Imaging;
using DormeVel.Core.Loadouts;
using DormeVel.Services;

namespace DormeVel.Tests.Core;

public class BuildTests
{
    /// <summary>
    /// Outline colours as RGB, one for each rarity the frame draws; the Classify test uses the same
    /// values.
    /// </summary>
    private static readonly (byte R, byte G, byte B) HighEnd = (230, 160, 40), GearSet = (40, 220, 120), Exotic = (230, 90, 40);

    /// <summary>What the frame shows in each tile: a pack item and the tile outline's colour (none for the signature and skills).</summary>
    private static readonly Dictionary<LoadoutSlot, (string Id, (byte, byte, byte)? Outline)> Shown = new()
    {
        [LoadoutSlot.Signature] = ("arc-lance", null),
        [LoadoutSlot.Primary] = ("harbor-carbine", HighEnd),
        [LoadoutSlot.Secondary] = ("seven-suns", Exotic),
        [LoadoutSlot.Sidearm] = ("warden-pistol", HighEnd),
        [LoadoutSlot.Mask] = ("night-watch", HighEnd),
        [LoadoutSlot.Backpack] = ("ironbark-pack", GearSet),
        [LoadoutSlot.Chest] = ("glass-heart", Exotic),
        [LoadoutSlot.Gloves] = ("ironbark-gloves", GearSet),
        [LoadoutSlot.Holster] = ("drop-holster", HighEnd),
        [LoadoutSlot.Kneepads] = ("knee-guards", HighEnd),
        [LoadoutSlot.Skill1] = ("striker-drone", null),
        [LoadoutSlot.Skill2] = ("scanner-pulse", null),
    };

    /// <summary>
    /// Opens a fresh stream over the zip embedded in the app assembly on each call.
    /// </summary>
    internal static Stream Pack() =>
        typeof(LoadoutUpdates).Assembly.GetManifestResourceStream("DormeVel.Loadout.references.zip")!;

    [Fact]
    public async Task Inventory_frame_is_read_with_the_apps_pack_and_sent_to_the_site()
    {
        var pack = ReferencePack.Load(Pack());

        // A black frame; each tile gets a 12-pixel strip of its rarity colour at its left edge,
        // unless it has no outline, and its item picture scaled and centred in the picture box.
        var frame = BgraImage.Create(1920, 1080);
        foreach (var tile in InventoryLayout.Tiles)
        {
            var (id, outline) = Shown[tile.Slot];
            if (outline is { } c)
                Fill(frame, (int)tile.Tile.X, (int)tile.Tile.Y, 12, (int)tile.Tile.Height, _ => c);
            var image = pack.Items.Single(i => i.Id == id).Image;
            var p = tile.Picture;
            // Scale is 80% of the largest fit into the picture box, leaving a margin: a 100x50
            // image in a 200x200 box fits at min(2, 4) = 2, so it is drawn at 1.6 as 160x80 and
            // centred.
            var s = 0.8 * Math.Min(p.Width / image.Width, p.Height / image.Height);
            int w = (int)(image.Width * s), h = (int)(image.Height * s);
            Fill(frame, (int)(p.X + (p.Width - w) / 2), (int)(p.Y + (p.Height - h) / 2), w, h, xy =>
            {
                // Nearest-neighbour sampling: each frame pixel maps back to the source pixel at
                // its coordinates divided by s; pack pixels are brightness fractions, multiplied
                // by 255 into a grey byte.
                var v = (byte)(255 * image.Pixels[(int)(xy.Y / s) * image.Width + (int)(xy.X / s)]);
                return (v, v, v);
            });
        }

        var reading = new LoadoutReader(pack).Read(frame, InventoryLayout.Create(1, 0, 0));
        // A ? would mark an unsure slot, so every slot here must read surely; the signature
        // weapon's name carries its specialization in brackets.
        Assert.Equal(
            ["Signature=Arc Lance (Breacher)", "Primary=Harbor Carbine", "Secondary=Seven Suns", "Sidearm=Warden Pistol", "Mask=Night Watch",
             "Backpack=Ironbark Pack", "Chest=Glass Heart", "Gloves=Ironbark Gloves", "Holster=Drop Holster",
             "Kneepads=Knee Guards", "Skill1=Drone", "Skill2=Pulse"],
            reading.Slots.Select(r => $"{r.Slot}={r.Best?.Name}{(r.IsSure ? "" : "?")}"));

        // The stub answers the scan path with a preview and any other path with a score result.
        var handler = new Site(request => request.RequestUri!.AbsolutePath == "/loadout/scan"
            ? """{"plannerUrl":"https://ixvizo.gg/planner/b1","unresolved":[],"review":[{"slot":"mask","item":{"slug":"night-watch","name":"Night Watch"},"alternatives":[]}]}"""
            : """{"changed":true,"version":7,"plannerUrl":null,"unresolved":[],"review":[],"twitchLinked":true,"liveOnTwitch":false}""");
        var api = new BuildApiClient(new HttpClient(handler) { BaseAddress = new Uri("https://ixvizo.gg/") });
        var request = BuildRequest.FromReading(reading);

        var preview = await api.PreviewAsync(request, "tok");
        var update = await api.UpdateLoadoutAsync(request, "tok");

        Assert.Equal(new Uri("https://ixvizo.gg/planner/b1"), preview.PlannerUrl);
        Assert.Equal("Night Watch", preview.Review.Single().Item.Name);
        Assert.Equal((true, 7L, false), (update.Changed, update.Version, update.LiveOnTwitch));
        var body = """
            {"weapons":[{"slot":"primary","item":"harbor-carbine"},{"slot":"secondary","item":"seven-suns"},{"slot":"sidearm","item":"warden-pistol"}],
            "gear":[{"slot":"mask","item":"night-watch"},{"slot":"backpack","item":"ironbark-pack"},{"slot":"chest","item":"glass-heart"},
            {"slot":"gloves","item":"ironbark-gloves"},{"slot":"holster","item":"drop-holster"},{"slot":"kneepads","item":"knee-guards"}],
            "skills":[{"name":"Striker Drone","sure":false,"alternatives":["Mender Drone"]},"Scanner Pulse"]
            """.ReplaceLineEndings("");
        // Both calls send the same slots; the signature weapon is not among the weapons and only
        // yields the specialization added to the score call. Skills go as names, the first as an
        // object with sure false and an alternative, the second as a plain string.
        Assert.Equal(
            [("POST https://ixvizo.gg/loadout/scan", "Bearer tok", body + "}"),
             ("POST https://ixvizo.gg/loadout/score", "Bearer tok", body + ""","specialization":"breacher"}""")],
            handler.Sent);
    }

    [Theory]
    [InlineData(0.45, "ironbark-vest plate-carrier glass-heart", "Probably Ironbark, like your backpack and gloves: the picture alone is close between a few.")]
    [InlineData(0.35, "plate-carrier glass-heart ironbark-vest", null)]
    public void An_unsure_gear_set_tile_takes_the_set_two_sure_tiles_wear(double setScore, string order, string? note)
    {
        var pack = ReferencePack.Load(Pack());
        SlotMatch Match(string id, double score) => new(id, score, [pack.Items.Single(i => i.Id == id)]);
        SlotReading Tile(LoadoutSlot slot, bool sure, params SlotMatch[] matches) =>
            new(slot, TileRarity.GearSet, false, matches, sure, BgraImage.Create(1, 1));
        SlotReading[] slots =
        [
            Tile(LoadoutSlot.Backpack, true, Match("ironbark-pack", 0.9)),
            Tile(LoadoutSlot.Chest, false, Match("plate-carrier", 0.5), Match("glass-heart", 0.48), Match("ironbark-vest", setScore)),
            Tile(LoadoutSlot.Gloves, true, Match("ironbark-gloves", 0.9)),
        ];

        // With the set piece at 0.45, close to the top score of 0.5, it moves first and gets a
        // note; at 0.35 it stays last with no note; either way the tile stays unsure.
        LoadoutReader.PreferWornSet(slots);

        var chest = slots[1];
        Assert.Equal((order, note, false), (string.Join(" ", chest.Matches.Select(m => m.Items[0].Id)), chest.Note, chest.IsSure));
    }

    /// <summary>
    /// Each reference outline colour from the frame test maps to its rarity, and a violet gives
    /// Other.
    /// </summary>
    [Theory]
    [InlineData(230, 160, 40, TileRarity.HighEnd)]
    [InlineData(40, 220, 120, TileRarity.GearSet)]
    [InlineData(230, 90, 40, TileRarity.Exotic)]
    [InlineData(120, 60, 230, TileRarity.Other)]
    [InlineData(160, 230, 40, TileRarity.Unknown)] // a hue between the bands
    [InlineData(100, 60, 40, TileRarity.Unknown)] // too dark
    [InlineData(200, 190, 180, TileRarity.Unknown)] // washed out
    public void Outline_hue_gives_the_tile_rarity(double r, double g, double b, TileRarity rarity) =>
        Assert.Equal(rarity, LoadoutReader.Classify(r, g, b));

    /// <summary>
    /// Only a final bracketed qualifier counts: spaces inside the brackets are trimmed and the
    /// result is lower-case with hyphens; X-1 is refused, as is a qualifier followed by more text.
    /// </summary>
    [Theory]
    [InlineData("Rifle (Sharp Shooter)", "sharp-shooter")]
    [InlineData("Arc Lance ( Breacher ) ", "breacher")]
    [InlineData("Rifle (X-1)", null)]
    [InlineData("Rifle (Breacher) Mk", null)]
    public void Specialization_is_the_trailing_qualifier(string weapon, string? specialization) =>
        Assert.Equal(specialization, BuildRequest.SpecializationOf(weapon));

    /// <summary>
    /// 401 maps to invalid_token and 404 to not_available even with an empty body; a JSON body's
    /// error field is used as is, while a non-JSON body falls back to http_ and the status code.
    /// </summary>
    [Theory]
    [InlineData(401, "", "invalid_token", true, false)]
    [InlineData(404, "", "not_available", false, true)]
    [InlineData(500, """{"error":"db_down","error_description":"later"}""", "db_down", false, false)]
    [InlineData(502, "<html>", "http_502", false, false)]
    public async Task Site_refusals_map_to_what_the_player_is_told(int status, string answer, string error, bool unauthorized, bool notAvailable)
    {
        var api = new BuildApiClient(new HttpClient(new Site(_ => answer, (HttpStatusCode)status)) { BaseAddress = new Uri("https://ixvizo.gg/") });

        var ex = await Assert.ThrowsAsync<BuildApiException>(() => api.PreviewAsync(new BuildRequest([], [], []), "tok"));

        Assert.Equal((error, unauthorized, notAvailable), (ex.Error, ex.IsUnauthorized, ex.IsNotAvailable));
    }

    /// <summary>
    /// Writes BGRA bytes, so the colour's R, G and B are stored reversed with full alpha; callers
    /// keep the box inside the frame.
    /// </summary>
    private static void Fill(BgraImage frame, int x0, int y0, int w, int h, Func<(int X, int Y), (byte R, byte G, byte B)> color)
    {
        for (var y = 0; y < h; y++)
        for (var x = 0; x < w; x++)
        {
            var (r, g, b) = color((x, y));
            // Stride is the byte length of a row; each pixel is four bytes.
            var i = (y0 + y) * frame.Stride + (x0 + x) * 4;
            (frame.Pixels[i], frame.Pixels[i + 1], frame.Pixels[i + 2], frame.Pixels[i + 3]) = (b, g, r, 255);
        }
    }

    /// <summary>The site: answers every request with one status and the body <c>answer</c> gives, and keeps what was sent.</summary>
    private sealed class Site(Func<HttpRequestMessage, string> answer, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
    {
        public List<(string, string, string)> Sent { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Every request here carries an Authorization header and a body; the null-forgiving
            // reads depend on both.
            Sent.Add(($"{request.Method} {request.RequestUri}", request.Headers.Authorization!.ToString(), await request.Content!.ReadAsStringAsync(cancellationToken)));
            return new(status) { Content = new StringContent(answer(request), Encoding.UTF8, "application/json") };
        }
    }
}
