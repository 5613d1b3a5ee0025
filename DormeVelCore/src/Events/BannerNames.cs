namespace DormeVel.Core.Events;

/// <summary>
/// OCR misreads the headline font (<c>Leader</c> → <c>Leacder</c>, <c>are</c> →
/// <c>arc</c>) and the old effects smeared the centre line into nothing. Banner
/// names are a closed list, so a read is corrected against it rather than
/// trusted — and two similar reads of the <em>same</em> wording are grouped
/// before comparing, which is why <c>Fallen Cranes are Retaliating</c> used to
/// count as two events.
/// </summary>
internal static class BannerNames
{
    /// <summary>
    /// Minimum similarity for a read to be taken as a listed name; a closer match raises the bar,
    /// so the best one wins.
    /// </summary>
    private const double SameBanner = 0.75;

    private static readonly string[] Factions = ["True Sons", "Hyenas", "Outcasts", "Black Tusk", "Cleaners", "Rikers"];
    private static readonly string[] Places = ["Control Point", "Fallen Cranes", "Flooded Levee", "Haunted House", "Hotel Infirmary", "Ivy Tunnel", "Landmark", "Navy Hill", "Red Dragon", "Sleeping Giant", "Taxi Graveyard", "The Cinderblock", "The Nest", "The World's End", "Toxic Alley"];

    private static readonly string[] Fixed =
    [
        "Aerial Recon Destroyed",
        "Alert Level Increased",
        "All Hostages Saved",
        "Assault the Control Point",
        "Black Tusk Invasion Detected",
        "Boss Appeared",
        "Boss Defeated",
        "Boss Evaded",
        "Bounty Added",
        "Bounty Completed",
        "Bounty Target Lost",
        "Broadcast Restored",
        "Collectible Subset Completed",
        "Companion Ability Unlocked",
        "Containment Starting",
        "Countermeasure subverted",
        "Discovered Collectible",
        "Elite Resource Convoy Intercepted",
        "Excellent Execution Completed",
        "Extraction Started",
        "Hostage Rescued",
        "Landmark Engaged",
        "Main objective completed",
        "Main objective started",
        "Mission Completed",
        "Multiple Threats Present",
        "Perimeter Secured",
        "Resource Convoy Intercepted",
        "Scout Activity Completed",
        "Season Pass Level Up",
        "Target Neutralized",
        "Targets Located",
        "Defend Control Point",
        "Directives Activated",
        "Enemy Leader Detected",
        "Enemy Leader Neutralized",
        "Kill Squad Defeated",
        "Kill Squad Deployed",
        "Maneuver Completed",
        "Moon Cultists Appeared",
        "Moon Cultists Defeated",
        "Moon Cultists Evaded",
        "Proficiency Level Up",
        "Retaliation Started",
        "Supply Room Unlocked",
        "Territory Defended",
        "Watch Level Up",
    ];

    // The location is what varies: a banner over two different places is two
    // events, and they must not be grouped as OCR noise of the same one.
    private static readonly string[] Outcomes = ["Cleared", "Captured"];

    /// <summary>
    /// Keys are normalised names, so lookups must normalise first; ToDictionary throws on start-up
    /// if two names normalise to the same key.
    /// </summary>
    private static readonly Dictionary<string, string> ByKey = Fixed
        .Concat(Factions.Select(f => f + " are Retaliating"))
        .Concat(Places.SelectMany(p => new[] { p + " Captured", p + " Cleared" }))
        .ToDictionary(name => EventParser.Normalize(name), name => name, StringComparer.Ordinal);

    /// <summary>
    /// Names the game announces once per activity: a <c>—Cleared</c> outcome,
    /// or one of a handful of singular wordings. Anything else returning quickly
    /// is the same reward overlay repeating and is folded into the first event.
    /// </summary>
    public static bool IsOncePerActivity(string name)
    {
        var key = EventParser.Normalize(name);
        // The length check keeps a bare outcome word such as "Cleared" from counting as a finished
        // activity.
        return OncePerActivity.Contains(key) || Outcomes.Any(o => key.EndsWith(o.ToLowerInvariant(), StringComparison.Ordinal) && key.Length > o.Length);
    }

    private static readonly HashSet<string> OncePerActivity = new[]
    {
        // "… Cleared" / "… Captured" are already caught by the suffix rule.
        "Aerial Recon Destroyed", "Bounty Completed", "Broadcast Restored", "Countermeasure subverted", "Elite Resource Convoy Intercepted", "Main objective completed", "Mission Completed", "Perimeter Secured", "Resource Convoy Intercepted", "Supply Room Unlocked", "Territory Defended",
    }.Select(EventParser.Normalize).ToHashSet(StringComparer.Ordinal);

    private static readonly string[] SmallWords = ["are", "the", "of", "in", "to", "on", "and", "a"];

    /// <summary>
    /// Counts signs of a bad read: stray symbols other than space, apostrophe and hyphen,
    /// one-letter words, and lower-case words off the small-word list. Zero means it reads like a
    /// proper banner name.
    /// </summary>
    public static int Garble(string name)
    {
        var words = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return name.Count(c => !char.IsLetter(c) && c is not (' ' or '\'' or '-'))
            + words.Count(w => w.Length == 1)
            + words.Count(w => w.Length > 1 && char.IsLower(w[0]) && !SmallWords.Contains(w));
    }

    /// <summary>The canonical form of <paramref name="text"/>, or <c>null</c> if nothing close is known.</summary>
    public static string? Correct(string text)
    {
        var normalized = EventParser.Normalize(text);
        // Reads under six normalised characters are too short to tell one listed name from
        // another, so they are never corrected.
        if (normalized.Length < 6)
        {
            return null;
        }

        string? best = null;
        var bar = SameBanner;
        foreach (var (key, name) in ByKey)
        {
            // Skips names whose length differs from the read by more than a third of the name's
            // length; a 21-character key allows a difference of up to 7.
            if (Math.Abs(key.Length - normalized.Length) > key.Length / 3)
            {
                continue;
            }
            var similarity = TextSimilarity.Ratio(key, normalized);
            // Using >= lets a later key with an equal score replace an earlier one, so ties go to
            // the last candidate in dictionary order.
            if (similarity >= bar)
            {
                best = name;
                bar = similarity;
            }
        }
        if (best != null)
        {
            return best;
        }

        // The game draws its banner names letter-spaced, and the captions colour
        // the outcome word too. Two OCR frames of the same line can resolve the
        // spacing differently, so a banner arrives with its outcome word broken
        // in two by a space. Joining the two last words and re-matching against
        // the outcomes recovers it.
        var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only a short trailing piece (three characters or fewer) is joined, and only when the
        // joined word is within two edits of an outcome.
        if (words.Length >= 3 && words[^1].Length <= 3 && Outcomes.Any(o => TextSimilarity.Distance(EventParser.Normalize(words[^2] + words[^1]), o.ToLowerInvariant()) <= 2))
        {
            words = [.. words[..^2], words[^2] + words[^1]];
        }

        if (words.Length >= 2)
        {
            // A stray capital left over from the outcome word ("C Cleared") is
            // dropped, and the outcome itself is written in its canonical form.
            var last = EventParser.Normalize(words[^1]);
            // Words under five characters are never taken as an outcome, which keeps short words
            // from snapping to "Cleared" or "Captured".
            var outcome = Outcomes.FirstOrDefault(o => last.Length >= 5 && TextSimilarity.Distance(last, o.ToLowerInvariant()) <= 2);
            var head = words[..^1];
            if (outcome != null
                && head is [_, .., { Length: 1 } tail]
                && char.ToUpperInvariant(tail[0]) == outcome[0])
            {
                head = head[..^1];
            }
            // Returns only when something was changed; an already canonical read with nothing
            // dropped falls through to null.
            if (outcome != null && (words[^1] != outcome || head.Length != words.Length - 1))
            {
                return string.Join(' ', head.Append(outcome));
            }
        }

        return null;
    }

    public static bool IsKnown(string name) => ByKey.ContainsKey(EventParser.Normalize(name));
}
