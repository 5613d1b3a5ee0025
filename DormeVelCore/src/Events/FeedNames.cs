using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;
using DormeVel.Core.Vendors;

namespace DormeVel.Core.Events;

/// <summary>
/// Matches OCR reads of feed lines to the names the game prints: catalog items, loot and caches.
/// </summary>
internal static partial class FeedNames
{
    private sealed record Known(string Name, string Key);

    /// <summary>
    /// The faction names also build the "Tactical Assessment" loot names in MoreLoot.
    /// </summary>
    private static readonly string[] Factions = ["True Sons", "Hyenas", "Outcasts", "Black Tusk", "Cleaners", "Rikers"];

    /// <summary>
    /// Loot names the loot icons don't carry: alloys, weaves, consumables, collectibles and brand materials.
    /// </summary>
    private static readonly string[] MoreLoot =
    [
        "Assault Rifle Alloy", "Submachine Gun Alloy", "Light Machine Gun Alloy", "Marksman Rifle Alloy", "Rifle Alloy",
        "Shotgun Alloy", "Pistol Alloy",
        "Chest Weave", "Backpack Weave", "Gloves Weave", "Holster Weave", "Kneepads Weave", "Mask Weave",
        "Food", "Water", "Antibiotics", "Pain Killers", "Armor Kit", "Armor Kits",
        "P-017 Missile", "Hard Wired Tech", "Hunter Dog Tag", "IXVIZO Calibration", "Countdown Requisition",
        "Utensil", "Kid's Shoe", "Kid's Sock", "Stuffed Animal", "Broken IXVIZO Watch", "Burning Ash",
        "Biohazardous Canisters", "Magazine", "Rope", "Tape Measure", "Small Diamond", "Notebook", "Matchbook",
        "Lighter", "Crayon", "Camera", "Plastic Bottle", "Pressurized Accelerant",
        "Airaldi Holding Alcemene Resin", "Alps Summit Armament Durability Coating", "Badger Tuff Textile Fur",
        "Belstone Armory Poly-Aramid", "Brazos de Arcabuz Materials", "Edelweiss GPz Materials", "Electrique Materials",
        "Empress International Conductive Thread", "Fenris Group AB Trasor Cloth", "Gila Guard Survivalist Plating",
        "Grupo Sombra S.A. Veil", "Legatus S.P.A. Materials", "Petrov Defense Group Tactical Brackets",
        "Providence Defense Grade 3 Fibers", "Royal Works Materials", "Shiny Monkey Gear Materials",
        "Sokolov Concern Microstructure", "Strikers Battlegear Plating", "Urban Lookout Materials", "Uzina Getica Fibers",
        "Virtuoso Materials", "Walker, Harris & Co. \"RNGR\" Polymers", "Wyvern Wear Custom Weave",
        .. Factions.Select(f => f + " Tactical Assessment"),
    ];

    private static readonly string[] Caches =
        ["Named Cache", "Named Item Cache", "Optimization Cache", "Crafting Material Cache", "Apparel Cache", "Proficiency Cache"];

    /// <summary>
    /// Loot names keep their printed spelling, while item names are straightened below, so item
    /// matches go into a feed with plain quotes.
    /// </summary>
    private static readonly Lazy<Known[]> LootNames = new(() =>
        LootIcons.Names.Concat(MoreLoot).Distinct().Select(n => new Known(n, Fold(n))).ToArray());

    private static readonly Lazy<Known[]> ItemNames = new(() =>
        VendorCatalog.Default.ItemNames.Concat(Caches).Concat(LootIcons.Names.Where(n => n.EndsWith("Cache", StringComparison.Ordinal)))
            .Distinct().Select(n => new Known(Straight(n), Fold(n))).ToArray());

    /// <summary>
    /// Every word of 4+ letters that the known names print (see <see cref="Keeping"/>).
    /// </summary>
    private static readonly Lazy<HashSet<string>> Vocabulary = new(() =>
        LootNames.Value.Concat(ItemNames.Value).SelectMany(k => k.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(Fold).Where(w => w.Length >= 4).ToHashSet(StringComparer.Ordinal));

    /// <summary>The words of the vendors' brand names.</summary>
    private static readonly Lazy<HashSet<string>> BrandWords = new(() =>
        VendorCatalog.Default.BrandNames.SelectMany(b => b.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Select(Fold).Where(w => w.Length >= 3).ToHashSet(StringComparer.Ordinal));

    private static readonly ConcurrentDictionary<string, string> ItemCache = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, string> LootCache = new(StringComparer.Ordinal);

    private const int CacheLimit = 4096;
    /// <summary>
    /// Items need a closer read than loot (0.8 against 0.7) because the catalog holds many more
    /// similar names.
    /// </summary>
    private const double SameItem = 0.8;
    private const double SameLoot = 0.7;
    private const double Margin = 0.05;

    /// <summary>
    /// The name to report for an item read, ready for a feed: the catalog item it names, or else the tidied read.
    /// </summary>
    public static string? Item(string read) => KnownItem(read) ?? WithTag(Prefix(Tidy(read)));

    /// <summary>
    /// The catalog name of a received item, or null when the read names none.
    /// </summary>
    public static string? Received(string read) => KnownItem(read);

    /// <summary>
    /// The name to report for a loot line: a close known loot name, a line cut short, a line missing one word,
    /// or else the tidied read.
    /// </summary>
    public static string? Loot(string read)
    {
        // A read seen before returns its earlier result, which may be null.
        if (LootCache.TryGetValue(read, out var hit)) return hit;

        var tidy = Tidy(read);
        var key = Fold(tidy);
        var longer = LootNames.Value
            .Where(k => k.Key.Length > key.Length && k.Key.StartsWith(key, StringComparison.Ordinal))
            .Select(k => k.Name).Distinct().ToList();

        // A short read is kept only when exactly one known name starts with it
        var item = key.Length < 4 ? (longer.Count == 1 ? longer[0] : null)
            : longer.Count <= 1 ? (Keeping(tidy, Closest(key, LootNames.Value, SameLoot)) ?? CutShort(tidy, key) ?? WordLeftOut(tidy) ?? tidy)
            : tidy;

        Remember(LootCache, read, item);
        return item;
    }

    internal static string? KnownItem(string read)
    {
        if (ItemCache.TryGetValue(read, out var hit)) return hit;

        var text = Prefix(Tidy(read));

        var item = Match(text);
        // The maker printed in front of the item: report the maker's tag with the item the rest of the read names,
        // unless the whole read already names a different item or the first two words are the item's own start.
        var space = text.IndexOf(' ');
        // The remainder must exceed four characters and hold no ':' so "Blueprint:" lines and
        // short tails are not split as maker plus item.
        if (space > 0 && text.Length - space > 4 && !text[space..].Contains(':')
            && text[..space] is { } maker && IsBrandWord(maker) && Match(text[(space + 1)..]) is { } named
            && (item is null || Fold(item) == Fold(named)) && !Fold(named).StartsWith(Fold(FirstTwoWords(text)), StringComparison.Ordinal))
            item = Tag(maker) + " " + named;

        Remember(ItemCache, read, item);
        return item;
    }

    /// <summary>
    /// A word that may be a maker's name: one of the vendors' brand words, or a short capitalised tag.
    /// </summary>
    private static bool IsBrandWord(string word)
    {
        if (BrandWords.Value.Contains(Fold(word))) return true;
        // A capital followed by a lowercase 'l'
        if (word is [var first, 'l'] && char.IsUpper(first)) return true;
        // 2-6 letters, digits, '&' or '.', starting with a capital or digit and holding at least two of them
        if (word.Length is < 2 or > 6 || (!char.IsUpper(word[0]) && !char.IsDigit(word[0]))
            || !word.All(c => char.IsLetterOrDigit(c) || c is '&' or '.') || word.Count(c => char.IsUpper(c) || char.IsDigit(c)) < 2) return false;

        return true;
    }

    /// <summary>
    /// The first two words are joined without a space, matching a folded key that has no spaces.
    /// </summary>
    private static string FirstTwoWords(string text) => string.Concat(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2));

    /// <summary>The catalog item a read names - found by the catalog or by the closest key - if the read's words allow it.</summary>
    private static string? Match(string name) => name.Length < 3 ? null
        : Keeping(name, VendorCatalog.Default.FindItem(name) is { } vended ? Straight(vended.Name)
            : Closest(Fold(name), ItemNames.Value, SameItem));

    /// <summary>
    /// <paramref name="match"/> is kept only if every capitalised known word of the read is still in it, up to one
    /// edit; otherwise null.
    /// </summary>
    private static string? Keeping(string read, string? match)
    {
        if (match is null) return null;
        var words = match.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Fold).ToArray();
        foreach (var raw in read.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var vocabSized = raw.Trim('"', '\'', ',', '.', ':');
            // Only Capitalised words of 4+ letters count; lowercase, all-caps and short words are
            // too often debris to veto a match.
            if (vocabSized.Length < 4 || !char.IsUpper(vocabSized[0]) || !vocabSized.Skip(1).All(char.IsLower)) continue;
            var key = Fold(vocabSized);
            // A read word that is a known name word but appears in no word of the match, even
            // after one edit, shows the match is a different item and rejects it.
            if (!Vocabulary.Value.Contains(key) || words.Any(w => TextSimilarity.Distance(w, key) <= 1)) continue;
            return null;
        }
        return match;
    }

    /// <summary>
    /// The same text with the OCR debris trimmed off its ends: trailing words of at most one letter or digit beside
    /// other glyphs, leading words with no letter or digit, and an unpaired closing quote.
    /// </summary>
    public static string Tidy(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        while (words.Count > 1 && IsDebris(words[^1])) words.RemoveAt(words.Count - 1);
        while (words.Count > 1 && !words[0].Any(char.IsLetterOrDigit)) words.RemoveAt(0);

        var text = string.Join(' ', words);
        // An odd number of a quote mark ending the text means the last one has no partner and is
        // dropped.
        if (text.Count(c => c is '"') % 2 == 1 && text.EndsWith('"')) text = text[..^1].TrimEnd();
        if (text.Count(c => c is '\'') % 2 == 1 && text.EndsWith('\'')) text = text[..^1].TrimEnd();
        return text;

        // At most one letter or digit, beside something that is neither
        static bool IsDebris(string word) => word.Count(char.IsLetterOrDigit) <= 1 && word.Any(c => !char.IsLetterOrDigit(c));
    }

    /// <summary>
    /// A read whose first word is the tail of "Blueprint:", cut off at its start, gets the whole word back.
    /// </summary>
    private static string Prefix(string name)
    {
        var space = name.IndexOf(' ');
        // The word before the space must end in ':' and be at least five characters long, so the
        // colon has at least four letters in front of it.
        if (space < 5 || name[space - 1] != ':') return name;

        var word = Fold(name[..space]);
        // The match is against the folded spelling "biueprint" since Fold turns 'l' into 'i'; the
        // whole word itself is left as read.
        return word.Length >= 4 && "biueprint".EndsWith(word, StringComparison.Ordinal) && word != "biueprint"
            ? "Blueprint:" + name[space..] : name;
    }

    /// <summary>
    /// The read with its first word spelled the way a maker's tag is printed (see <see cref="Tag"/>).
    /// </summary>
    private static string WithTag(string name)
    {
        var space = name.IndexOf(' ');
        return space < 0 ? name : Tag(name[..space]) + name[space..];
    }

    // An '&' read as '8' after one to three capitals
    [GeneratedRegex("(?<=^[A-Z]{1,3})8(?=[A-Z])")]
    private static partial Regex AmpersandAsEight();

    // A 'U' read as "IJ" or "LJ" at the start of the word
    [GeneratedRegex("^[IL]J(?=[A-Z0-9]|$)")]
    private static partial Regex UAsIj();

    private static string Tag(string word)
    {
        if (word == "511") return "5.11";
        if (AmpersandAsEight().IsMatch(word)) return AmpersandAsEight().Replace(word, "&");
        // A lowercase 'l' before 'J' anywhere in the word is taken as a split 'U'.
        if (word.Contains("lJ", StringComparison.Ordinal)) return word.Replace("lJ", "U");
        if (UAsIj().IsMatch(word)) return UAsIj().Replace(word, "U");
        // Only a 2-4 letter tag of capitals and at least one 'l' gets 'l' changed to 'I', e.g.
        // "lAS" stays but "SlG" becomes "SIG".
        if (word.Length is > 4 or < 2 || !char.IsUpper(word[0])
            || !word.All(c => char.IsUpper(c) || c == 'l') || !word.Contains('l')) return word;
        return word.Replace('l', 'I');
    }

    internal static string Fold(string text)
    {
        var folded = new StringBuilder(text.Length);
        // Lowercased first, so 'I' and 'L' both fold to 'i'; only letters and digits are kept
        foreach (var c in text.ToLowerInvariant())
        {
            // Each digit or glyph folds to the letter it is most often misread for, e.g. "B1ack
            // 7usk" and "Black Tusk" both keep "biack" for the first word.
            char folding = c switch { '1' or 'l' or '|' or 'ì' or 'í' or '!' => 'i', '0' => 'o', '5' => 's', '6' => 'g', '8' => 'b', _ => c };
            if (char.IsLetterOrDigit(folding)) folded.Append(folding);
        }
        // The replacements run after the character folds, so "rn" and "ni" read for 'm' both
        // match; this can also merge real "ni" pairs, and every key and vocabulary word is folded
        // the same way so they still compare.
        return folded.Replace("rn", "m").Replace("ni", "m").ToString();
    }

    private static string? Closest(string key, Known[] known, double min)
    {
        if (key.Length < 3) return null;

        // A three-letter key must match exactly, since one wrong letter in three is too weak a
        // ratio to trust.
        if (key.Length < 4) min = 1;

        (string? Name, double Score) best = (null, 0), runnerUp = (null, 0);
        foreach (var k in known)
        {
            // Names whose key length differs by more than max(2, a third of the read) are skipped;
            // a 12-letter key accepts known keys of 8 to 16 letters.
            if (Math.Abs(k.Key.Length - key.Length) > Math.Max(2, key.Length / 3)) continue;

            var score = TextSimilarity.Ratio(k.Key, key);
            // A new best moves the old best down to runner-up, so the runner-up is always the
            // second distinct score seen.
            if (score > best.Score) (runnerUp, best) = (best, (k.Name, score));
            else if (score > runnerUp.Score && k.Name != best.Name) runnerUp = (k.Name, score);
        }

        // A match needs both the minimum score and a lead of at least Margin over the next
        // distinct name; e.g. 0.86 against 0.83 gives null because two names fit almost equally.
        return best.Score >= min && best.Score - runnerUp.Score >= Margin ? best.Name : null;
    }

    /// <summary>
    /// A read that lost exactly one word of a known loot name: restore that name when it is the only one that fits.
    /// </summary>
    private static string? WordLeftOut(string tidy)
    {
        var read = tidy.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Fold).ToArray();
        // At least two words: a single word is too little to restore a name from
        if (read.Length < 2) return null;

        var gaps = LootNames.Value
            .Select(k => (k.Name, Words: k.Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Fold).ToArray()))
            .Where(k => k.Words.Length == read.Length + 1
                && Enumerable.Range(0, k.Words.Length).Any(skip => k.Words.Where((_, i) => i != skip).SequenceEqual(read)))
            .Select(k => k.Name).Distinct().ToList();
        return gaps.Count == 1 ? gaps[0] : null;
    }

    /// <summary>
    /// A line cut off at its end: the one known loot name that starts with the whole read followed by more words.
    /// </summary>
    private static string? CutShort(string tidy, string key)
    {
        if (key.Length < 4) return null;

        // Both the folded key and the case-insensitive text must be a prefix, and the name must go
        // on past a word break, so a read that ends mid-word is not filled in here.
        var longer = LootNames.Value.Where(k => k.Key.Length > key.Length && k.Key.StartsWith(key, StringComparison.Ordinal)
            && k.Name.StartsWith(tidy + " ", StringComparison.OrdinalIgnoreCase)).ToList();
        return longer.Count == 1 ? longer[0].Name : null;
    }

    /// <summary>The game's apostrophes and quotes printed straight, so a match goes into a feed as typed.</summary>
    private static string Straight(string name) =>
        name.Replace('“', '"').Replace('”', '"').Replace('„', '"')
            .Replace('’', '\'').Replace('‘', '\'');

    private static void Remember<T>(ConcurrentDictionary<string, T> cache, string read, T value)
    {
        // The whole cache is dropped once it holds CacheLimit entries, which bounds memory but
        // costs a burst of recomputation; a concurrent caller may briefly see either state.
        if (cache.Count >= CacheLimit) cache.Clear();
        cache[read] = value;
    }
}
