/*
 * Exercises SessionStore on a temporary directory made per test instance and deleted again in
 * Dispose. The tests save and reload sessions, prune those beyond a count while sparing an active
 * one, total stored runs into SessionStats, and park a paused session so it can be resumed within
 * a time window. Session(hour) builds a bare 30-minute session that starts that many hours after
 * noon, so a larger hour means a newer session.
 */
using DormeVel.Core.Events;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Regions;
using DormeVel.Core.Sessions;

namespace DormeVel.Tests.Core;

public sealed class SessionStoreTests : IDisposable
{
    private static readonly DateTimeOffset Noon = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    private readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory();
    /// <summary>
    /// Each access builds a new store over the same folder, so every check reads what is on disk
    /// rather than state held in one instance.
    /// </summary>
    private SessionStore Store => new(_directory.FullName);

    public void Dispose() => _directory.Delete(true);

    private static TrackingSession Session(int hour) => new()
    {
        Id = Guid.NewGuid(),
        StartedAt = Noon.AddHours(hour),
        EndedAt = Noon.AddHours(hour).AddMinutes(30),
    };

    [Fact]
    public void Saves_loads_newest_first_skips_unreadable_files_and_deletes()
    {
        var older = Session(0) with
        {
            Regions = [new RegionSessionStats("XP", RegionValueKind.Integer, 10, 40, 10, 40, 1, [new(0, 10), new(61.3, 40)], Gained: 30)],
            Events = [new SessionEvent(12.5, GameEventKind.Key, "Key", 2)],
        };
        var newer = Session(1);
        Store.Save(older);
        Store.Save(newer);
        // A file that isn't JSON sits among the saved ones, and LoadAll has to skip it and still
        // return the rest.
        File.WriteAllText(Path.Combine(_directory.FullName, "broken.json"), "{ not json");

        var loaded = Store.LoadAll();

        // Newest first: newer starts an hour after older.
        Assert.Equal([newer.Id, older.Id], loaded.Select(s => s.Id));
        var region = loaded[1].Regions.Single();
        Assert.Equal((10L, 40L, 30L), (region.First!.Value, region.Last!.Value, region.Gained!.Value));
        Assert.Equal([new(0, 10), new(61.3, 40)], region.Samples);
        Assert.Equal(older.Events, loaded[1].Events);

        Store.Delete(older);
        // Deleting a session that was never saved must not throw.
        Store.Delete(Session(2));
        Assert.Equal([newer.Id], Store.LoadAll().Select(s => s.Id));
    }

    [Fact]
    public void Pruning_keeps_the_newest_and_never_deletes_the_active_session()
    {
        var sessions = Enumerable.Range(0, 5).Select(Session).ToArray();
        foreach (var session in sessions) Store.Save(session);
        var active = sessions[0];

        // There are five sessions and a count of 3 to keep, and the active session is the oldest
        // of them.
        var kept = Store.PruneWithoutAccount(3, active.Id);

        // The returned list holds only the three newest, but the active session stays on disk
        // after them even though it falls outside the count.
        Assert.Equal([sessions[4].Id, sessions[3].Id, sessions[2].Id], kept.Select(s => s.Id));
        Assert.Equal([sessions[4].Id, sessions[3].Id, sessions[2].Id, active.Id], Store.LoadAll().Select(s => s.Id));
    }

    [Fact]
    public void Stats_over_the_stored_runs_total_them_rank_only_runs_of_ten_minutes_and_list_drops()
    {
        // Xp(g) builds an XP region that rose from 0 to g with one change.
        static RegionSessionStats Xp(long gained) => new("XP", RegionValueKind.Integer, 0, gained, 0, gained, 1, [], Gained: gained);
        var carbine = new SessionEvent(60, GameEventKind.Item, "Harbor Carbine");
        var thirtyMinutes = Session(0) with { Regions = [Xp(3000)], Events = [carbine, new SessionEvent(90, GameEventKind.Item, "Scrap", Junk: true)] };
        // The faster rate, but five minutes is too short to hold the record.
        var fiveMinutes = Session(1) with { EndedAt = Noon.AddHours(1).AddMinutes(5), Regions = [Xp(2000)], Events = [carbine] };
        Store.Save(thirtyMinutes);
        Store.Save(fiveMinutes);

        // The catalogue lists only Harbor Carbine, and lists it as Named.
        var stats = SessionStats.From(Store.LoadAll(), new ItemCatalog([("Harbor Carbine", ItemRarity.Named)]));

        // Traced: 30 + 5 minutes, 3000 + 2000 XP, three item events of which one is junk, and two
        // carbine drops counted as named.
        Assert.Equal((2, TimeSpan.FromMinutes(35), 5000L, 3, 1, 2), (stats.Sessions, stats.Time, stats.Gained!.Value, stats.Items, stats.Junk, stats.Named));
        // Thirty minutes at 3000 XP is 6000 per hour. The five-minute run's 24000 per hour does
        // not rank because the run is under ten minutes.
        Assert.Equal((thirtyMinutes.Id, 6000.0), (stats.BestRate!.SessionId, stats.BestRate.PerHour));
        // Drops lists the carbine once with a count of 2, and Scrap is not among them.
        Assert.Equal([("Harbor Carbine", ItemRarity.Named, 2)], stats.Drops.Select(d => (d.Name, d.Rarity, d.Count)));
    }

    [Theory]
    [InlineData(10, true)]
    [InlineData(11, false)]
    public void A_paused_session_is_found_within_ten_minutes_of_its_end(int minutesLater, bool found)
    {
        var paused = Session(0);
        // Suspend parks the session apart from the saved ones, so LoadAll stays empty.
        Store.Suspend(paused);

        // Ten minutes after EndedAt still falls within the window, but eleven minutes does not.
        var resumed = Store.FindSuspended(paused.EndedAt.AddMinutes(minutesLater), TimeSpan.FromMinutes(10));

        Assert.Equal(found ? paused.Id : null, resumed?.Id);
        Assert.Empty(Store.LoadAll());
        // Once ClearSuspended has run, even a lookup at the session's exact end finds nothing.
        Store.ClearSuspended();
        Assert.Null(Store.FindSuspended(paused.EndedAt, TimeSpan.FromMinutes(10)));
    }
}
