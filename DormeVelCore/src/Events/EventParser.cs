using System.Text;
using System.Text.RegularExpressions;
using DormeVel.Core.Regions;

namespace DormeVel.Core.Events;

/// <summary>Turns capture text into the events the game actually printed.
/// No screen, no clock, no file — only the text.</summary>
public static partial class EventParser
{
    /// <summary>Every recognizable line in the text, each read alone. On the rewards feed,
    /// each line also carries the normalized text of every line that was not recognized.</summary>
    public static IReadOnlyList<ParsedLine> ParseLines(FeedType feed, IEnumerable<string> lines)
    {
        var prepared = Prepare(feed, lines);
        // Each prepared line is parsed once and kept beside its text, so the unread lines can be
        // picked out later without parsing again.
        var parsedLines = prepared.Select(l => (line: l, parsed: Parse(feed, l))).ToList();

        // On the rewards panel the unread lines are the items: short, all-digit and header
        // lines are left out, the rest is attached to every reward read.
        if (feed != FeedType.Rewards) return parsedLines.Select(p => p.parsed).OfType<ParsedLine>().ToList();
        // Unread lines are normalized before filtering, so "Targeted Loot" and "1,250" both drop
        // out: the first equals the header key, the second is all digits once the comma goes.
        var loot = parsedLines.Where(p => p.parsed is null).Select(p => Normalize(p.line))
                              .Where(k => k.Length >= 4 && k != "targetedloot" && !k.All(char.IsDigit)).ToArray();
        return parsedLines.Select(p => p.parsed).OfType<ParsedLine>()
                          .Select(p => p with { Loot = loot }).ToList();
    }

    /// <summary>The lines of three characters or more that no reader could name.</summary>
    public static IReadOnlyList<string> Unparsed(FeedType feed, IEnumerable<string> lines)
        => Prepare(feed, lines).Where(l => l.Length >= 3 && Parse(feed, l) is null).ToList();

    private static List<string> Prepare(FeedType feed, IEnumerable<string> lines)
    {
        var clean = lines.Select(Clean).Where(l => l.Length > 0).ToList();
        // The notification panel wraps its lines: an amount ("+ 300") can end up on a line of
        // its own, apart from its reason ("2x Bounty complete"), so the two are joined first.
        return feed == FeedType.Notifications ? JoinSplitXp(clean) : clean;
    }

    private static List<string> JoinSplitXp(List<string> lines)
    {
        // Lines are matched after Clean, so "+ 3OO" has already become "+ 300" and counts as a
        // bare amount.
        var bare = lines.Where(l => AmountOnly().IsMatch(l)).ToList();
        if (bare.Count == 0) return lines;
        // Zipped in order — each lone amount is paired with the next reason that carries none.
        var partial = lines.Where(l => CountReason().IsMatch(l) && !l.Contains('+')).ToList();
        // Zip stops at the shorter list, so a lone amount without a reason, or a reason without an
        // amount, stays as it was and is read alone.
        foreach (var (p, b) in partial.Zip(bare))
        {
            // The joined line is appended at the end, so the output order is not the capture
            // order; no caller here depends on the order.
            lines.Remove(p); lines.Remove(b);
            lines.Add(p + " " + b);
        }
        return lines;
    }

    /// <summary>One line, read alone by the reader of its feed. Lines shorter than three
    /// characters once cleaned are nothing.</summary>
    public static ParsedLine? Parse(FeedType feed, string line)
    {
        var text = Clean(line);
        if (text.Length < 3) return null;
        return feed switch
        {
            FeedType.Notifications => ParseNotification(text),
            FeedType.Banner => ParseBanner(text),
            FeedType.Chat => ParseChat(text),
            FeedType.Rewards => ParseReward(text),
            _ => null
        };
    }

    /// <summary>The XP line of the rewards panel ("+200 XP"), read as an activity reward.</summary>
    private static ParsedLine? ParseReward(string text)
    {
        // RewardXp needs at least two digits, so a one-digit "+5 XP" is not read as a reward.
        if (RewardXp().Match(text) is { Success: true } whole
            && Number(whole.Groups["xp"].Value) is { } xp)
            return new ParsedLine(GameEventKind.Xp, "Activity reward", xp);
        return null;
    }

    private static ParsedLine? ParseNotification(string text)
    {
        if (PickedUp().Match(text) is { Success: true } pick)
        {
            var loot = Trim(pick.Groups["item"].Value);
            if (!IsItemName(loot)) return null;
            return new ParsedLine(GameEventKind.Item, FeedNames.Item(loot), Junk: pick.Groups["junk"].Success);
        }

        if (Gain().Match(text) is { Success: true } gain)
        {
            var what = Trim(gain.Groups["what"].Value);
            // A name made only of O's and zeros is a misread amount, not an item.
            if (!HasWord(what) || what.All(c => c is ' ' or '0' or 'O' or 'o')) return null;
            var known = FeedNames.Loot(what);
            if (known is null) return null;
            what = known;
            // The kind depends on the corrected name, so "Key" in the FeedNames result decides Key
            // over Material.
            return new ParsedLine(what.Contains("key", StringComparison.OrdinalIgnoreCase) ? GameEventKind.Key : GameEventKind.Resource,
                                  what, Number(gain.Groups["n"].Value));
        }

        // An XP award with its reason: "2x Bounty complete +100".
        if (XpAward().Match(text) is { Success: true } award
            && Number(award.Groups["xp"].Value) is { } xp2)
        {
            var what = CountPrefix().Replace(Trim(award.Groups["what"].Value), m =>
                m.Groups["n"].Value.Replace(" ", "").Replace('I', '1').Replace('l', '1').Replace('|', '1')
                                    .Replace('O', '0').Replace('o', '0') + "x"); // "l x" -> "1x"
            if (!HasWord(what)) return null;
            return new ParsedLine(GameEventKind.Xp, what, xp2);
        }

        if (Objective().Match(text) is { Success: true } obj)
        {
            var what = Trim(obj.Groups["what"].Value);
            // Names under eight characters are too short to be a real objective and are mostly
            // debris before a "3/5".
            if (!HasWord(what) || what.Length < 8) return null;
            return new ParsedLine(GameEventKind.Goal, $"{what} {obj.Groups["done"].Value}/{obj.Groups["total"].Value}");
        }

        return null;
    }

    /// <summary>The matchmaking label shares the banner region; it is cut off the end of the
    /// line before the rest is read. A name the banner list corrects is taken as corrected.</summary>
    private static ParsedLine? ParseBanner(string text)
    {
        // The label is removed before the known-name check, so "Dark Zone Matchmake" is looked up
        // as "Dark Zone".
        text = Matchmake().Replace(text, "").Trim();
        if (BannerNames.Correct(text) is { } corrected) text = corrected;
        // A line that starts lower-case is only a banner when the name is a known one.
        else if (text.Length > 0 && char.IsLower(text[0]) && !BannerNames.IsKnown(text)) return null;

        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A banner needs two words of two letters or more, at most eight words and 60 characters,
        // and letters making up at least 60% of the text; "Hunter 2/3" passes while "12 : 45 PM"
        // fails.
        if (words.Count(w => w.Count(char.IsLetter) >= 2) < 2 || words.Length > 8
            || text.Length > 60 || text.Count(char.IsLetter) < text.Length * 0.6) return null;
        return new ParsedLine(GameEventKind.Banner, text);
    }

    /// <summary>"&lt;name&gt; received &lt;item&gt;": the word before "received" is the agent,
    /// the rest of the line the item. "received" is matched within two edits, since letters
    /// get lost in the capture.</summary>
    private static ParsedLine? ParseChat(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The scan starts at 1 and stops one early, so "received" always has an agent before it
        // and an item after it.
        for (var i = 1; i < words.Length - 1; i++)
        {
            if (TextSimilarity.Distance(words[i].ToLowerInvariant(), "received") > 2) continue;

            var what = Trim(string.Join(' ', words[(i + 1)..]));
            var name = words[i - 1].Trim(':', '>', '[', ']');
            // The first "received"-like word decides the line; if its item is not known, the scan
            // does not go on.
            if (FeedNames.Received(what) is not { } item) return null;
            return new ParsedLine(GameEventKind.Received, item, Agent: name);
        }
        return null;
    }

    /// <summary>Quotes unified, bullets and bars dropped, spaces folded, a "VV" read back as "W",
    /// icon debris in front of the line removed, and trailing o/O after an amount read as zeros.</summary>
    internal static string Clean(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return "";
        var text = line.Replace('“', '"').Replace('”', '"').Replace('„', '"')
                       .Replace('’', '\'').Replace('‘', '\'').Replace('•', ' ').Replace('|', ' ');
        text = Spaces().Replace(text, " ").Trim();
        text = DoubleV().Replace(text, m => m.Value[0] == 'V' ? "W" : "w");
        // Icons in front of a line are read as stray symbols; they go, but the last word always
        // stays, and so does a count such as "l x Bounty".
        var at = 0;
        var parts = text.Split(' ', StringSplitOptions.None);
        while (at < parts.Length - 1 && IsIconDebris(parts[at]) && !CountReason().IsMatch(string.Join(' ', parts[at..]))) at++;
        text = string.Join(' ', parts[at..]);
        // A line that starts with "+" keeps its trailing letters untouched, so "+300 Goo" on a
        // gain line is never turned into zeros, unless the line is only the amount: "+ 3oo" and
        // "Bounty +3oo" become "+ 300" and "Bounty +300".
        var zeros = ZerosAsLetters().Replace(text, m => m.Groups["n"].Value + new string('0', m.Groups["zeros"].Value.Length));
        return text.StartsWith('+') && !AmountOnly().IsMatch(zeros) ? text : zeros;
    }

    private static bool IsIconDebris(string word)
        => !word.StartsWith('+') && (word.Length == 1 && !char.IsDigit(word[0]) || word.Length <= 4 && word.Any(c => !char.IsLetterOrDigit(c)));

    /// <summary>Lowercase letters and digits only — what the keys are matched on.</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>An item name has at least three letters or digits, and at least one letter.</summary>
    private static bool IsItemName(string text)
        => text.Count(char.IsLetterOrDigit) >= 3 && text.Any(char.IsLetter);

    private static bool HasWord(string text) => text.Split(' ').Any(w => w.Count(char.IsLetter) >= 3);

    /// <summary>True when the text is something an item could be called, read off the screen.
    /// A word of four letters or more, mostly letters, no irregular case or stray symbols, one
    /// single-character word at most. Whether the item is one the game knows is decided elsewhere;
    /// a name is never corrected here.</summary>
    internal static bool LooksLikeItemName(string text)
    {
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var letters = text.Count(char.IsLetter);
        var visible = text.Count(c => !char.IsWhiteSpace(c));
        return words.Any(w => w.Count(char.IsLetter) >= 4) && visible > 0 && letters >= visible * 0.75
               && words.Count(w => w.Length == 1) <= 1 && words.All(w => !(HasOddCase(w) || HasOddPunctuation(w)));
    }

    /// <summary>A word with no letter or digit, or with a symbol inside it other than an
    /// apostrophe, hyphen or dot once the wrappers are taken off, is an icon read into the name.</summary>
    private static bool HasOddPunctuation(string word)
        => !word.Any(char.IsLetterOrDigit) || word.Trim('.', ',', ':', ';', '"', '!', '(', ')')
                                               .Any(c => !(char.IsLetterOrDigit(c) || c is '\'' or '-' or '.'));

    private static bool HasOddCase(string word)
    {
        var letters = word.Where(char.IsLetter).ToArray();
        for (var i = 2; i < letters.Length; i++)
            if (char.IsUpper(letters[i]) && char.IsLower(letters[i - 1]) && char.IsLower(letters[i - 2])) return true;
        return false;
    }

    private static string Trim(string text) => text.Trim(' ', '.', ',', ':', ';', '-', '•');

    /// <summary>"3,250" → 3250. More than twelve digits is a damaged read.</summary>
    private static long? Number(string digits)
    {
        var text = new string(digits.Where(char.IsAsciiDigit).ToArray());
        // Twelve digits fit in a long easily, so long.Parse cannot overflow; an empty string
        // becomes null instead of throwing.
        return text.Length is > 0 and <= 12 ? long.Parse(text) : null;
    }

    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();

    /// <summary>"VV" or "vv" at the start of a word, before lower-case letters, is a "W" read as two.</summary>
    [GeneratedRegex(@"\b(?:VV|vv)(?=[a-z])")]
    private static partial Regex DoubleV();

    /// <summary>The matchmaking label at the end of the line: whole, cut short, or just "IXVIZO".</summary>
    [GeneratedRegex(@"(?:^|\s)(?:IXVIZO\W*)?M\s?a\s?t\s?c?\s?h?\s?m\s?a?\s?k?\s?e?\s*$|(?:^|\s)IXVIZO\s*$",
                    RegexOptions.IgnoreCase)]
    private static partial Regex Matchmake();

    /// <summary>
    /// The lookahead requires at least one real o/O in the run, so "+1000" is left alone while
    /// "+1oo" becomes "+100".
    /// </summary>
    [GeneratedRegex(@"(?<n>\+\s?\d[\d,.]*?)\s?(?<zeros>(?=[oO0]*[oO])[oO0]{2,})$")]
    private static partial Regex ZerosAsLetters();

    /// <summary>The pickup toast, "Picked up &lt;item&gt;", optionally ending "as junk". The marker
    /// is often misread, so its letters are matched loosely.</summary>
    [GeneratedRegex(@"P[il1]ck[\w,.\-]{0,4}[\s,.\-]*u[pq]?\s+(?<item>.+?)(?<junk>[\s\-]*\bas\s*j(?:u\w{0,3})?|(?<=[a-z])as\s+j(?:u\w{0,3})?)?[\s.,:;'\x22]*$",
                    RegexOptions.IgnoreCase)]
    private static partial Regex PickedUp();

    [GeneratedRegex(@"^\+\s?(?<n>\d[\d,.]*)\s+(?<what>\S.*)$")]
    private static partial Regex Gain();

    /// <summary>An award: the reason, at most one short stray word, then "+&lt;xp&gt;".</summary>
    [GeneratedRegex(@"^(?<what>.*?[A-Za-z].*?)\s+(?:\S{1,2}\s+)?\+\s?(?<xp>\d[\d,. ]*\d|\d)\s*$")]
    private static partial Regex XpAward();

    [GeneratedRegex(@"^(?<what>.*?[A-Za-z].*?)\s+(?<done>\d{1,3})\s*/\s*(?<total>\d{1,3})\s*$")]
    private static partial Regex Objective();

    /// <summary>The reward line "+200 XP", optionally after a short icon read as one or two characters.</summary>
    [GeneratedRegex(@"^(?:\S{1,2}\s+)?\+\s?(?<xp>\d[\d,. ]*\d)\s*XP\s*$", RegexOptions.IgnoreCase)]
    private static partial Regex RewardXp();

    /// <summary>A line that is only an amount ("+ 300"), split from its reason.</summary>
    [GeneratedRegex(@"^\+\s?\d[\d,.]*$")]
    private static partial Regex AmountOnly();

    /// <summary>
    /// Up to three characters of digits or look-alike letters, then "x" and a letter: "l x Bounty"
    /// counts, "12x 5" does not.
    /// </summary>
    [GeneratedRegex(@"^[\dIlOo|](?:\s?[\dIlOo|]){0,2}\s*[xX]\s+[A-Za-z]")]
    private static partial Regex CountReason();

    [GeneratedRegex(@"^(?<n>[\dIlOo|](?:\s?[\dIlOo|]){0,2})\s*[xX](?=\s)")]
    private static partial Regex CountPrefix();
}
