using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DormeVel.Core.Ocr;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Vendors;

/// <summary>
/// Turns vendor OCR text into data.
/// </summary>
public static partial class VendorText
{
    /// <summary>One roll on a line: its value, an optional percent sign and the attribute's name.</summary>
    [GeneratedRegex(@"^(?<lead>.*?)(?<value>[+\-]?\d[\d ,.]*)\s*(?<pct>%)?\s*(?<name>[A-Za-z].*)$")]
    private static partial Regex RollPattern();

    /// <summary>A number with an optional sign and percent sign.</summary>
    [GeneratedRegex(@"[+\-]?(?<value>\d[\d ,.]*\d|\d)\s*(?<pct>%)?")]
    private static partial Regex ValuePattern();

    /// <summary>The stock count an item name carries, e.g. "(Stock: 5)".</summary>
    [GeneratedRegex(@"\(\s*Stock\s*[:;.]?\s*(?<n>[0-9IlOoS|i]+)\s*\)?", RegexOptions.IgnoreCase)]
    private static partial Regex StockPattern();

    /// <summary>A word of two letters or more. <c>[A-Za-z]</c>, not <c>\p{L}</c>.</summary>
    [GeneratedRegex("[A-Za-z]{2,}")]
    private static partial Regex WordPattern();

    [GeneratedRegex("[A-Za-z]+")]
    private static partial Regex LetterWords();

    [GeneratedRegex("[A-Za-z]{3,}")]
    private static partial Regex LongWord();

    /// <summary>One or two capitals in front of a name, read off the tile's icon.</summary>
    [GeneratedRegex(@"^[A-Z]{1,2}\s+(?=[A-Z0-9][^\s]*\s)")]
    private static partial Regex IconInFront();

    /// <summary>A per-second unit such as "HP/s" in front of a roll's name.</summary>
    [GeneratedRegex(@"^\s*[A-Z]{2}[/Il1|]s\s+")]
    private static partial Regex RegenUnit();

    /// <summary>A decimal whose last digit is a percent sign read as "1".</summary>
    [GeneratedRegex(@"^[+\-]?\d+[.,]\d1$")]
    private static partial Regex PercentReadAsOne();

    [GeneratedRegex(@"^\d+,\d{1,2}$")]
    private static partial Regex DecimalComma();

    [GeneratedRegex(@"^\d{1,3}([.,]\d{3})+$")]
    private static partial Regex Thousands();

    /// <summary>A symbol OCR read off an icon in front of a word.</summary>
    [GeneratedRegex(@"^(?:[^A-Za-z0-9\s]+|[Oo@©®])\s+(?=[A-Z])")]
    private static partial Regex LeadingSymbol();


    /// <summary>A panel's section headings.</summary>
    private static readonly Dictionary<string, Section> Headings = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Brand Set"] = Section.Skip,
        ["Gear Set"] = Section.Skip,
        ["Set Bonuses"] = Section.Skip,
        ["Core Attribute"] = Section.Core,
        ["Core Attributes"] = Section.Core,
        ["Expertise"] = Section.Skip,
        ["Attributes"] = Section.Attributes,
        ["Attribute"] = Section.Attributes,
        ["Minor Attributes"] = Section.Attributes,
        ["Talents"] = Section.Talent,
        ["Talent"] = Section.Talent,
        ["Mods"] = Section.Skip,
        ["Mod Slots"] = Section.Skip,
        ["Dye"] = Section.Skip,
        ["Contains:"] = Section.Skip,
        ["Contains"] = Section.Skip,
        ["Stats"] = Section.Skip,
    };

    /// <summary>Lines that end a panel's text.</summary>
    private static readonly string[] Hints = ["Buy item", "Compare", "Switch Weapon", "Exit"];

    /// <summary>Rarity words and the rarity each names.</summary>
    private static readonly (string Probe, string Rarity)[] Rarities =
        [("High-End", "high_end"), ("High End", "high_end"), ("Gear Set", "gearset"), ("Exotic", "exotic"),
         ("Named", "named"), ("Superior", "superior"), ("Specialized", "specialized")];

    /// <summary>A gear's core attribute.</summary>
    private static readonly string[] GearCores = ["Armor", "Skill Tier", "Weapon Damage"];

    /// <summary>A weapon's class damage rolls.</summary>
    private static readonly HashSet<string> ClassDamages = ["Assault Rifle Damage", "LMG Damage", "Marksman Rifle Damage", "Pistol Damage", "Rifle Damage", "Shotgun Damage", "SMG Damage"];

    // --- Row ---

    /// <summary>Splits an item tile's OCR text into name, brand, roll and stock.</summary>
    public static VendorRowText ParseRow(IReadOnlyList<OcrTextLine> lines)
    {
        var rows = Rows(lines.Where(l => !IsIcon(l)).ToList());
        VendorItemKind? kind = null;
        VendorRoll? roll = null;
        var words = new List<string>();
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A lone stats word on the first row can be a name fragment; it marks a weapon only
            // with a second word or on a later row. Everything after it is the weapon's stats, so
            // parsing stops.
            if (IsWeaponStats(row) && (i > 0 || row.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 2))
            {
                kind = VendorItemKind.Weapon;
                break;
            }
            if (i > 0)
            {
                var core = GearCore(row);
                // A brand name can contain a core's words; a row the catalog knows as a brand is
                // not taken as a core.
                if (core is not null && VendorCatalog.Default.FindBrand(row) is null)
                {
                    kind = VendorItemKind.Gear;
                    // The roll may sit on the line below its core's name.
                    var parsed = ParseRoll(row, signed: true);
                    // The next row is taken only when it has no word, so a following attribute or
                    // brand line is not eaten. The i++ skips that row so it is not read again.
                    if (parsed is null && i + 1 < rows.Count && !HasWord(rows[i + 1]) && ParseRoll(rows[i + 1], signed: true) is { } second)
                    {
                        parsed = second;
                        i++;
                    }
                    // An armor figure under 1,000 is not its roll.
                    if (core == "Armor" && parsed is { Amount: < 1_000 })
                        parsed = null;
                    roll = parsed is { } read
                        ? new VendorRoll(core, read.Amount, read.Percent || core == "Weapon Damage")
                        : SkillTier(core);
                    // When the roll is implausible, only a Skill Tier keeps a roll, and it is the
                    // default of one tier.
                    if (roll is not null && !VendorCatalog.Default.IsPlausible(roll, VendorItemKind.Gear, null))
                        roll = SkillTier(core);
                    continue;
                }
            }
            if (HasWord(row)) words.Add(row);
        }
        if (words.Count == 0)
            return null;
        var name = words[0];
        int? stock = null;
        if (StockPattern().Match(name) is { Success: true } key)
        {
            stock = ParseLooseInt(key.Groups["n"].Value);
            name = name[..key.Index].Trim();
        }
        if (name.EndsWith("Cache", StringComparison.OrdinalIgnoreCase))
            kind = VendorItemKind.Other;
        var catalog = VendorCatalog.Default;
        VendorCatalogItem? item = null;
        var dropped = 0;
        if (kind != VendorItemKind.Other)
        {
            item = catalog.FindItem(name);
            // A short first word may be a misread; the name may be on a later row.
            while (item is null && dropped + 1 < words.Count && Normalize(words[0]).Length <= 3)
                item = catalog.FindItem(words[++dropped]);
        }
        // With no catalog match, the first row is the name and the second the brand.
        if (item is null) dropped = 0;
        // A brand needs a word of three letters or more; if the catalog does not know it, the
        // cleaned text is kept.
        var brand = words.Count > dropped + 1 && kind != VendorItemKind.Other && LongWord().IsMatch(words[dropped + 1])
            ? catalog.FindBrand(words[dropped + 1]) ?? Clean(words[dropped + 1])
            : null;
        name = item?.Name ?? IconInFront().Replace(Clean(name), "");
        return new VendorRowText(name, brand, kind ?? item?.Kind, roll, stock, item?.Rarity, item is not null);
    }

    // --- Panel ---

    /// <summary>Sections the detail panel's text by its headings, rather than trusting the OCR reading order.</summary>
    public static VendorPanelText ParsePanel(IReadOnlyList<OcrTextLine> lines)
    {
        var name = new List<string>();
        string? rarity = null;
        var cores = new List<VendorRoll>();
        var stats = new List<VendorRoll>();
        var unread = new List<VendorUnreadRoll>();
        var section = Section.Header;
        string? talent = null;
        // Only lines whose left edge is below 0.6 of the width are read, which keeps the panel's
        // left column. Rows are rebuilt by position because OCR order is unreliable.
        foreach (var (text, bounds) in JoinWrapped(RowsAt(lines.Where(l => !IsIcon(l) && l.Bounds.X < 0.6).ToList())))
        {
            // A hint line ends the panel; anything below it is ignored.
            if (Hints.Any(h => text.Contains(h, StringComparison.OrdinalIgnoreCase)))
                break;
            if (Heading(text) is { } heading)
            {
                section = heading;
                continue;
            }
            switch (section)
            {
                case Section.Header:
                    // Name lines are collected only until the rarity line is found. A line opening
                    // with a quote mark is not added to the name.
                    if (rarity is null && RarityOf(text) is { } found)
                        rarity = found;
                    else if (rarity is null && HasWord(text) && !text.TrimStart().StartsWith('"'))
                        name.Add(text);
                    break;
                case Section.Core:
                    // A core line without a number still yields a roll when it names Skill Tier.
                    // An unread core keeps its index so a later single read can slot into place.
                    if ((RollOf(text) ?? (GearCore(text) is { } core ? SkillTier(core) : null)) is { } coreRoll)
                        cores.Add(coreRoll);
                    else if (AttributeWithoutValue(text) is { } attribute)
                        unread.Add(new VendorUnreadRoll(attribute, cores.Count, bounds));
                    break;
                case Section.Attributes:
                    // At most four attributes are read; lines after the fourth are dropped, even
                    // unread ones.
                    if (stats.Count >= 4) break;
                    if (RollOf(text) is { } stat) stats.Add(stat);
                    else if (AttributeWithoutValue(text) is { } attribute) unread.Add(new VendorUnreadRoll(attribute, null, bounds));
                    break;
                case Section.Talent:
                    if (talent is null && HasWord(text) && Clean(text) is { Length: > 2 } clean)
                        talent = VendorCatalog.Default.FindTalent(clean) ?? clean;
                    break;
            }
        }
        // A name only counts when a rarity was also found, which guards against a header that is
        // not an item panel.
        var joined = name.Count == 0 || rarity is null ? null : Clean(string.Join(" ", name.Where(h => !IsRankLine(h))));
        return new VendorPanelText(
            string.IsNullOrWhiteSpace(joined) ? null : joined,
            rarity,
            cores.FirstOrDefault(),
            stats,
            talent,
            cores.Skip(1).ToArray(), unread);
    }

    /// <summary>
    /// Rejoins a line whose text wrapped onto the row below it.
    /// </summary>
    /// <remarks>
    /// A wrap starts lower-case and carries no digit; it joins the row above when that row is no heading and carries a digit or ends in a small word.
    /// </remarks>
    private static List<(string Text, NormalizedRect Bounds)> JoinWrapped(List<(string Text, NormalizedRect Bounds)> rows)
    {
        // A row ending in a small word such as "to" or "of" goes on below.
        static bool EndsInSmallWord(string text)
        {
            var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return words.LastOrDefault() is "of" or "to" or "on" or "per" or "and" or "out" or "the";
        }
        var merged = new List<(string Text, NormalizedRect Bounds)>();
        foreach (var row in rows)
        {
            var wrap = row.Text.Trim();
            // A lower-case row with no digit is taken as a wrap. It joins the row above only when
            // that row is no heading and holds a digit or ends in a small word, so a talent's
            // description is not glued onto a name.
            if (merged.Count > 0 && wrap.Length > 0 && char.IsLower(wrap[0])
                && !wrap.Any(char.IsDigit) && Heading(merged[^1].Text) is null
                && (merged[^1].Text.Any(char.IsDigit) || EndsInSmallWord(merged[^1].Text)))
            {
                (var above, var box) = merged[^1];
                // The merged bounds are the union of the two boxes, so a later reread covers both
                // lines.
                var x0 = Math.Min(box.X, row.Bounds.X);
                var y0 = Math.Min(box.Y, row.Bounds.Y);
                merged[^1] = (above + " " + wrap, new NormalizedRect(x0, y0,
                    Math.Max(box.X + box.Width, row.Bounds.X + row.Bounds.Width) - x0,
                    Math.Max(box.Y + box.Height, row.Bounds.Y + row.Bounds.Height) - y0));
                continue;
            }
            merged.Add(row);
        }
        return merged;
    }

    /// <summary>The first gear core other than Skill Tier that a panel line names, and where it sits.</summary>
    internal static (string Text, NormalizedRect Bounds)? CoreLabel(IReadOnlyList<OcrTextLine> lines)
    {
        foreach (var line in lines)
            if (GearCore(line.Text) is { } core and not "Skill Tier")
                return (core, line.Bounds);
        return null;
    }

    /// <summary>A panel reading that carries a roll read on its own, placed where its unread line was.</summary>
    internal static VendorPanelText ReadOfRoll(VendorPanelText read, VendorUnreadRoll unread, VendorRoll roll)
    {
        if (unread.CoreIndex is not { } index)
            return new VendorPanelText(null, null, null, [roll], null, null, null);
        var cores = new[] { read.Core }.OfType<VendorRoll>().Concat(read.MoreCores ?? []).ToList();
        // The index is clamped, so a core missed by this read goes at the end rather than
        // throwing.
        cores.Insert(Math.Min(index, cores.Count), roll);
        return new VendorPanelText(null, null, cores[0], [], null, cores.Skip(1).ToArray(), null);
    }

    /// <summary>Whether a panel reading already has a roll of this attribute.</summary>
    internal static bool Has(VendorPanelText panel, string attribute) =>
        new[] { panel.Core }.OfType<VendorRoll>().Concat(panel.Attributes).Any(r => IsSameAttribute(r.Name, attribute));

    /// <summary>An attribute name on a line with no digit in it.</summary>
    private static string? AttributeWithoutValue(string text)
    {
        if (!text.Any(char.IsDigit) && VendorAttributes.Name(Clean(text)) is { } name && VendorCatalog.Default.IsAttribute(name))
            return name;
        return null;
    }

    /// <summary>
    /// Agrees several reads of one panel into one.
    /// </summary>
    public static VendorPanelText Merge(IReadOnlyList<VendorPanelText> reads, VendorItemKind? kind = null, string? item = null)
    {
        // Implausible rolls are dropped before voting, so a misread cannot win by repetition.
        var rolls = reads.Select(r => (r.Core is null ? [] : new[] { r.Core }).Concat(r.MoreCores ?? []).Where(roll => VendorCatalog.Default.IsPlausible(roll, kind, item)).ToArray()).ToArray();
        // The read with the most cores gives their order.
        var fullest = rolls.OrderByDescending(c => c.Length).FirstOrDefault() ?? [];
        var cores = Vote(rolls.SelectMany(c => c))
            .OrderBy(c => c.Item1 is { Name: "Skill Tier", Value: 1 } ? 1 : 0) // A bare Skill Tier goes last.
            .ThenBy(c => !ClassDamages.Contains(c.Item1.Name) ? 1 : 0) // A weapon's class damage leads.
            .ThenBy(c =>
            {
                var seen = Array.FindIndex(fullest, f => IsSameAttribute(f.Name, c.Item1.Name));
                return seen < 0 ? int.MaxValue : seen;
            })
            .Select(c => c.Item1).ToArray();
        // Each group's winning value is picked before the filter runs, so a core and an attribute
        // with the same name never compete in one vote.
        var stats = Vote(reads.SelectMany(r => r.Attributes).Where(roll => VendorCatalog.Default.IsPlausible(roll, kind, item)))
            // A roll already among the cores is not an attribute too.
            .Where(a => !cores.Any(c => IsSameAttribute(c.Name, a.Item1.Name)))
            // The four rolls most reads agree on, in the order they were first read.
            .Select((a, order) => (Order: order, Count: a.Item2, Roll: a.Item1))
            .OrderByDescending(a => a.Count).Take(4)
            .OrderBy(a => a.Order)
            .Select(a => a.Roll);
        var name = reads.Select(r => r.Name).FirstOrDefault(n => n is not null);
        var rarity = reads.Select(r => r.Rarity).FirstOrDefault(n => n is not null);
        var core = cores.FirstOrDefault();
        // Extra cores come before attributes, and the whole list is cut to four, so a second core
        // can push the fourth attribute out.
        var attributes = cores.Skip(1).Concat(stats).Take(4).ToArray();
        // A talent the catalog knows beats an earlier raw read; failing that, the first talent
        // read at all is kept.
        var talent = reads.Select(r => r.Talent).FirstOrDefault(t => t is not null && VendorCatalog.Default.FindTalent(t) is not null)
            ?? reads.Select(r => r.Talent).FirstOrDefault(t => t is not null);
        return new VendorPanelText(name, rarity, core, attributes, talent, null, null);
    }

    /// <summary>
    /// Groups rolls by attribute and picks each group's most common value, with how many rolls the group has.
    /// </summary>
    private static List<(VendorRoll, int)> Vote(IEnumerable<VendorRoll> rolls)
    {
        var groups = new List<(string Name, List<VendorRoll> Rolls)>();
        foreach (var roll in rolls)
        {
            var at = groups.FindIndex(a => IsSameAttribute(a.Name, roll.Name));
            if (at >= 0) groups[at].Rolls.Add(roll);
            else groups.Add((roll.Name, [roll]));
        }
        // Ties between equally common values go to the one seen first, since GroupBy keeps
        // first-seen order and OrderByDescending is stable.
        return groups.Select(a => (a.Rolls.GroupBy(r => (r.Value, r.Percent)).OrderByDescending(g => g.Count()).First().First(), a.Rolls.Count)).ToList();
    }

    /// <summary>Whether two attribute names are the same up to a few misread letters.</summary>
    private static bool IsSameAttribute(string a, string b)
    {
        var x = Normalize(a);
        var y = Normalize(b);
        // The tolerance scales with the second name only: a 20-letter name allows 4 edits,
        // anything under 15 letters allows 2. The test is therefore not always symmetric.
        return Distance(x, y) <= Math.Max(2, y.Length / 5);
    }

    /// <summary>The price a row's area reads.</summary>
    public static long? ParsePrice(IReadOnlyList<OcrTextLine> lines)
    {
        var readings = new List<long>();
        foreach (var piece in Pieces(lines))
            if (DigitsOf(piece) is { } reading)
                readings.Add(reading);
        // The most common reading wins; a tie goes to the larger.
        return readings.Count == 0 ? null
            : readings.GroupBy(v => v).OrderByDescending(g => g.Count()).ThenByDescending(g => g.Key).First().Key;
    }

    /// <summary>The pieces of text on the row with the tallest text, joining lines that nearly touch.</summary>
    private static IEnumerable<string> Pieces(IReadOnlyList<OcrTextLine> lines)
    {
        var rows = new List<List<OcrTextLine>>();
        foreach (var line in lines.OrderBy(l => l.Bounds.Y + l.Bounds.Height / 2))
        {
            var y = line.Bounds.Y + line.Bounds.Height / 2;
            var join = rows.LastOrDefault();
            // Lines join a row when their middles are closer than 0.6 of the shorter height; the
            // row's middle is the average of the lines already in it.
            if (join is not null && Math.Abs(join.Average(l => l.Bounds.Y + l.Bounds.Height / 2) - y) < Math.Min(join.Max(l => l.Bounds.Height), line.Bounds.Height) * 0.6)
                join.Add(line);
            else
                rows.Add([line]);
        }
        // The price is taken to be the tallest text in the area, and smaller labels are ignored.
        var tallest = rows.OrderByDescending(r => r.Max(l => l.Bounds.Height)).FirstOrDefault();
        if (tallest is null)
            yield break;
        string? pending = null;
        OcrTextLine? last = null;
        foreach (var line in tallest.OrderBy(l => l.Bounds.X))
        {
            var text = line.Text.Replace(" ", "");
            // Pieces whose gap is under 0.6 of the narrower width are one number that OCR split
            // apart.
            if (last is not null && line.Bounds.X - (last.Bounds.X + last.Bounds.Width) < 0.6 * Math.Min(last.Bounds.Width, line.Bounds.Width))
                pending += text;
            else
            {
                if (pending is not null) yield return pending;
                pending = text;
            }
            last = line;
        }
        if (pending is not null) yield return pending;
    }

    // Letters OCR reads in place of a price's digits.
    private static long? DigitsOf(string piece)
    {
        // Each letter maps to the digit it resembles in a price font; a result below zero or above
        // 100,000,000 counts as no reading, so the caller's vote never sees it.
        if (!ValueParsers.TryParseInteger(new string(piece.Select(c => c switch
        {
            'S' or 's' => '5',
            'D' or 'O' or 'Q' or 'o' => '0',
            '!' or 'I' or 'L' or 'i' or 'j' or 'l' or '|' => '1',
            'B' => '8', 'Z' or 'z' => '2', 'g' or 'q' => '9', 'G' or 'b' => '6', 'A' => '4',
            'T' => '7',
            _ => c,
        }).ToArray()), out var value) || value is < 0 or > 100_000_000)
            return null;
        return value;
    }

    // --- Roll (one line of it) ---

    /// <summary>One roll from a line of text, e.g. "+12% Critical Hit Chance".</summary>
    public static VendorRoll? RollOf(string text)
    {
        if (RollPattern().Match(text) is not { Success: true } match)
            return null;
        var name = VendorAttributes.Name(Clean(RegenUnit().Replace(match.Groups["name"].Value, "")));
        var percent = match.Groups["pct"].Success;
        var number = match.Groups["value"].Value.Trim();
        // OCR can read a percent sign as a trailing "1": on an attribute that is only ever a percent, that digit is the sign.
        var catalog = VendorCatalog.Default;
        // Only a decimal ending in 1, e.g. "12.51", is trimmed to "12.5%", and only for attributes
        // that are never flat values.
        if (name is not null && !percent && catalog.IsPercentOnly(name) && PercentReadAsOne().IsMatch(number))
            (percent, number) = (true, number[..^1]);
        if (name is null || !TryParseNumber(number, percent, out var value) || value <= 0)
            return null;
        var roll = new VendorRoll(name, value, percent);
        // A parsed roll must still pass the catalog's range check for any kind.
        if (!catalog.IsPlausible(roll, null, null)) return null;
        return roll;
    }

    // --- Matching ---

    /// <summary>Whether two vendor items are the same one, allowing for misread names, subtitles and prices.</summary>
    public static bool SameItem(VendorItem a, VendorItem b)
    {
        var x = Normalize(a.Name);
        var y = Normalize(b.Name);
        // Names of 12 letters or more allow 2 edits, and shorter ones allow 1. A name of 6 letters
        // or more also matches when it is a suffix of the other, which covers a prefix cut off one
        // read.
        var sameName = x == y || Distance(x, y) <= Math.Max(1, Math.Min(x.Length, y.Length) / 6)
            || Math.Min(x.Length, y.Length) >= 6 && (x.EndsWith(y, StringComparison.Ordinal) || y.EndsWith(x, StringComparison.Ordinal));
        if (!sameName)
            return false;
        if (a.Subtitle is { } first && b.Subtitle is { } second
            && Distance(Normalize(first), Normalize(second)) > Math.Max(2, Math.Min(first.Length, second.Length) / 5))
            return false;
        return PricesMatch(a.Price, b.Price);
    }

    /// <summary>Whether two prices agree; a missing one agrees with any, and a digit may be misread or cut off.</summary>
    private static bool PricesMatch(long? a, long? b)
    {
        if (a is not { } x || b is not { } y || x == y)
            return true;
        var first = x.ToString(CultureInfo.InvariantCulture);
        var second = y.ToString(CultureInfo.InvariantCulture);
        // A price of a different length matches only when it is a prefix of the other, e.g. 1250
        // against 12500, since a cut-off read loses its trailing digits.
        if (first.Length != second.Length)
            return first.StartsWith(second, StringComparison.Ordinal) || second.StartsWith(first, StringComparison.Ordinal);
        // At equal length, one misread digit is allowed, e.g. 12500 against 12800.
        return Distance(first, second) <= 1;
    }

    /// <summary>The price to keep: a new reading replaces a known one only when it has more digits.</summary>
    public static long? BetterPrice(long? known, long? read)
    {
        if (known is null)
            return read;
        if (read is null)
            return known;
        // At equal length the known price stays, so a later read of the same length can never
        // overwrite it.
        return read.Value.ToString(CultureInfo.InvariantCulture).Length <= known.Value.ToString(CultureInfo.InvariantCulture).Length ? known : read;
    }

    /// <summary>The text's letters and digits, lower-case.</summary>
    public static string Normalize(string text) =>
        new string(text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    /// <summary>The edit distance between two strings.</summary>
    public static int Distance(string a, string b)
    {
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++)
            previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
                current[j] = Math.Min(Math.Min(current[j - 1] + 1, previous[j] + 1), previous[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        return previous[b.Length];
    }

    // --- Helpers ---

    /// <summary>Whether a line is a panel heading, and whether rolls follow it.</summary>
    internal static bool IsPanelHeading(string text, out bool rolls)
    {
        var heading = Heading(text);
        rolls = heading is Section.Core or Section.Attributes or Section.Talent;
        return heading is not null;
    }

    /// <summary>The section a heading line opens, allowing one misread letter in longer headings.</summary>
    private static Section? Heading(string text)
    {
        // A trailing period is ignored. Only headings of six letters or more allow one edit, so
        // short ones like "Dye" must match exactly.
        var key = text.Trim().TrimEnd('.', ' ');
        if (Headings.TryGetValue(key, out var section))
            return section;
        foreach (var (heading, value) in Headings)
            if (heading.Length >= 6 && Math.Abs(heading.Length - key.Length) <= 1 && Distance(heading.ToLowerInvariant(), key.ToLowerInvariant()) <= 1)
                return value;
        return null;
    }

    /// <summary>The rarity a line names.</summary>
    internal static string? RarityOf(string text)
    {
        foreach (var (probe, rarity) in Rarities)
            if (text.Contains(probe, StringComparison.OrdinalIgnoreCase))
                return rarity;
        return null;
    }

    /// <summary>A "RANK" line or one without letters.</summary>
    private static bool IsRankLine(string text) =>
        text.Trim().Equals("RANK", StringComparison.OrdinalIgnoreCase) || !text.Any(char.IsLetter);

    /// <summary>The gear core a line names, allowing for misread letters.</summary>
    private static string? GearCore(string text)
    {
        var words = LetterWords().Matches(text).Select(m => m.Value.ToLowerInvariant()).ToArray();
        foreach (var core in GearCores)
        {
            var parts = core.ToLowerInvariant().Split(' ');
            for (var i = 0; i + parts.Length <= words.Length; i++)
                if (Distance(string.Join(" ", words[i..(i + parts.Length)]), string.Join(" ", parts)) <= Math.Max(1, core.Length / 5))
                    return core;
        }
        return null;
    }

    /// <summary>A Skill Tier core's roll of one tier; no roll for other cores.</summary>
    private static VendorRoll? SkillTier(string coreName) =>
        coreName == "Skill Tier" ? new VendorRoll(coreName, 1, false) : null;

    /// <summary>Whether a line shows a weapon's stats (DMG, RPM, MAG).</summary>
    private static bool IsWeaponStats(string text)
    {
        var upper = text.ToUpperInvariant();
        var hits = (upper.Contains("DMG") ? 1 : 0) + (upper.Contains("RPM") ? 1 : 0) + (upper.Contains("MAG") ? 1 : 0);
        // A single stats word counts only on a row of four characters or fewer, so a name that
        // merely contains "mag" does not.
        return hits >= 2 || hits == 1 && text.Trim().Length <= 4;
    }

    /// <summary>The first number on a line, optionally only one with a plus sign.</summary>
    private static (double Amount, bool Percent)? ParseRoll(string text, bool signed = false)
    {
        foreach (Match match in ValuePattern().Matches(text))
            if ((!signed || match.Value.StartsWith('+'))
                && TryParseNumber(match.Groups["value"].Value, match.Groups["pct"].Success, out var value))
                return (value, match.Groups["pct"].Success);
        return null;
    }

    /// <summary>Parses a number with thousands separators or a decimal comma.</summary>
    private static bool TryParseNumber(string text, bool percent, out double value)
    {
        var cleaned = text.Replace(" ", "").TrimStart('+').TrimEnd(',', '.');
        // Thousands grouping is tried only without a percent sign: "1,250" is 1250, while "12,5%"
        // is 12.5 by the decimal-comma rule.
        if (!percent && Thousands().IsMatch(cleaned))
            cleaned = cleaned.Replace(",", "").Replace(".", "");
        else if (cleaned.Count(c => c is ',' or '.') == 1 && DecimalComma().IsMatch(cleaned))
            cleaned = cleaned.Replace(',', '.');
        else
            cleaned = cleaned.Replace(",", "");
        return double.TryParse(cleaned, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>An integer whose digits OCR may have read as letters.</summary>
    private static int? ParseLooseInt(string text)
    {
        var digits = new string(text.Select(c => c switch
        {
            'I' or 'i' or 'l' or 'L' or '|' => '1',
            'O' or 'o' => '0',
            'S' or 's' => '5',
            _ => c,
        }).ToArray());
        // NumberStyles.None rejects a sign or spaces, so a leftover letter makes the count null.
        return int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;
    }

    private static bool HasWord(string text) => WordPattern().IsMatch(text);

    /// <summary>A line that is an icon read as a symbol or a few strokes.</summary>
    private static bool IsIcon(OcrTextLine line)
    {
        var text = line.Text.Trim();
        var letters = text.Count(char.IsLetterOrDigit);
        // A line of more than 3 letters or digits, or one starting with "+", is never an icon. A
        // roll such as "+5" must survive.
        if (letters > 3 || text.StartsWith('+'))
            return false;
        // With 2 or 3 letters or digits, the line is an icon only if every character is a
        // stroke-like glyph; a line with 1 or none always is.
        if (letters > 1)
            return text.All(c => c is '!' or '(' or ')' or '.' or '1' or 'I' or 'i' or 'l' or '|');
        return true;
    }

    private static List<string> Rows(List<OcrTextLine> lines) =>
        RowsAt(lines).Select(r => r.Text).ToList();

    /// <summary>Groups lines into rows by their vertical middle and joins each row's text from left to right.</summary>
    private static List<(string Text, NormalizedRect Bounds)> RowsAt(List<OcrTextLine> lines)
    {
        var rows = new List<List<OcrTextLine>>();
        foreach (var line in lines.OrderBy(l => l.Bounds.Y + l.Bounds.Height / 2))
        {
            var y = line.Bounds.Y + line.Bounds.Height / 2;
            var last = rows.LastOrDefault();
            if (last is not null && Math.Abs(last.Average(l => l.Bounds.Y + l.Bounds.Height / 2) - y) < Math.Min(last.Max(l => l.Bounds.Height), line.Bounds.Height) * 0.6)
                last.Add(line);
            else
                rows.Add([line]);
        }
        return rows.Select(r =>
        {
            var x0 = r.Min(l => l.Bounds.X);
            var y0 = r.Min(l => l.Bounds.Y);
            var bounds = new NormalizedRect(x0, y0,
                r.Max(l => l.Bounds.X + l.Bounds.Width) - x0,
                r.Max(l => l.Bounds.Y + l.Bounds.Height) - y0);
            return (string.Join(" ", r.OrderBy(l => l.Bounds.X).Select(l => l.Text.Trim())), bounds);
        }).ToList();
    }

    /// <summary>Trims stray punctuation and a leading icon symbol and collapses spaces.</summary>
    private static string Clean(string text)
    {
        // Punctuation is trimmed from both ends before the leading-symbol check, so the symbol is
        // found after any bracket.
        var trimmed = text.Trim().Trim('+', '[', ']', '(', ')', '|', '.', ',', ':', ';', '-', '_', '*', '•', '·', '"', ' ');
        if (LeadingSymbol().Match(trimmed) is { Success: true } symbol)
            trimmed = trimmed[symbol.Length..];
        var builder = new StringBuilder(trimmed.Length);
        foreach (var word in trimmed.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            builder.Append(builder.Length > 0 ? " " : "").Append(word);
        return builder.ToString();
    }

    private enum Section { Header, Core, Attributes, Talent, Skip }
}
