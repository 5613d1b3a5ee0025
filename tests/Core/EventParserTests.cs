/*
 * Checks EventParser turning OCR text from each feed into game events: misread characters are
 * corrected against known names, amounts are parsed even when their zeros read as letters, wrapped
 * award lines are joined, and unusable lines give null. It also pins TextSimilarity's edit
 * distance and the ratio built from it.
 */
using DormeVel.Core.Events;
using DormeVel.Core.Regions;

namespace DormeVel.Tests.Core;

public class EventParserTests
{
    /// <summary>
    /// Each case gives the feed, the raw line and the expected kind, name, amount and agent; the Xp
    /// case tightens "2 x" to "2x" and reads "1oo" as 100, and the chat case takes the agent from
    /// the brackets despite the misspelled verb.
    /// </summary>
    [Theory]
    [InlineData(FeedType.Notifications, "Picked up Harb0r Carblne", GameEventKind.Item, "Harbor Carbine", null, null)]
    [InlineData(FeedType.Notifications, "+300 Steel", GameEventKind.Resource, "Steel", 300L, null)]
    [InlineData(FeedType.Notifications, "+1 Stash Kev", GameEventKind.Key, "Stash Key", 1L, null)]
    [InlineData(FeedType.Notifications, "2 x Bounty complete +1oo", GameEventKind.Xp, "2x Bounty complete", 100L, null)]
    [InlineData(FeedType.Notifications, "Neutralize the elites 3 / 5", GameEventKind.Goal, "Neutralize the elites 3/5", null, null)]
    [InlineData(FeedType.Banner, "Boss Defeatcd Matchmake", GameEventKind.Banner, "Boss Defeated", null, null)]
    [InlineData(FeedType.Chat, "[Rook]: recieved Night Watch", GameEventKind.Received, "Night Watch", null, "Rook")]
    public void Each_feed_reads_its_own_lines(FeedType feed, string line, GameEventKind kind, string name, long? amount, string? agent)
    {
        var parsed = EventParser.Parse(feed, line);

        Assert.NotNull(parsed);
        Assert.Equal((kind, name, amount, agent), (parsed.Kind, parsed.Name, parsed.Amount, parsed.Agent));
    }

    /// <summary>
    /// Neither a line of stray marks nor this chat line, which lacks the bracketed name, yields an
    /// event.
    /// </summary>
    [Theory]
    [InlineData(FeedType.Notifications, " o| ")]
    [InlineData(FeedType.Chat, "Rook received Qwzx Plonk")]
    public void Too_short_or_unknown_lines_are_nothing(FeedType feed, string line)
    {
        Assert.Null(EventParser.Parse(feed, line));
    }

    [Theory]
    [InlineData("2x Bounty complete", "+ 100", "2x Bounty complete")]
    [InlineData("2x Bounty complete", "+ 1oo", "2x Bounty complete")]  // the amount's zeros read as letters
    [InlineData("l x Bounty complete", "+ 100", "1x Bounty complete")] // the count read as a letter
    public void A_wrapped_award_amount_joins_its_reason(string reason, string amount, string name)
    {
        // Reason and amount arrive as two lines; ParseLines must merge them into a single Xp event
        // of 100, reading an "l" count as 1.
        var parsed = EventParser.ParseLines(FeedType.Notifications, [reason, amount]).Single();

        Assert.Equal((GameEventKind.Xp, name, 100L), (parsed.Kind, parsed.Name, parsed.Amount));
    }

    [Fact]
    public void Similarity_counts_edits_against_the_longer_text()
    {
        // Turning kitten into sitting takes three edits; the ratio divides by the longer length,
        // 7, giving 1 - 3/7, and two empty strings count as identical rather than dividing by
        // zero.
        Assert.Equal(3, TextSimilarity.Distance("kitten", "sitting"));
        Assert.Equal(1 - 3 / 7.0, TextSimilarity.Ratio("kitten", "sitting"), 6);
        Assert.Equal(1, TextSimilarity.Ratio("", ""));
    }
}
