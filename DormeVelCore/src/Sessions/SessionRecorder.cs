using DormeVel.Core.Events;
using DormeVel.Core.Regions;
using DormeVel.Core.Tracking;

namespace DormeVel.Core.Sessions;

/// <summary>
/// Builds a <see cref="TrackingSession"/> while tracking runs. The capture thread feeds it every
/// frame's readings and events, and the UI thread takes a <see cref="Snapshot"/> every second, so
/// every member takes the same lock.
/// </summary>
/// <remarks>
/// A number region joins the session the first time it reads a number, so every number region in
/// a snapshot has a <see cref="RegionSessionStats.Gained"/>. A feed region joins with its first
/// reading and only counts how often its text changed.
/// </remarks>
public sealed class SessionRecorder
{
    /// <summary>
    /// Samples kept per region. When a region reaches it, every other sample is dropped, the first
    /// kept, and the region is marked capped; its graph still spans the whole session.
    /// </summary>
    public const int MaxSamples = 5000;

    private readonly object _gate = new();
    private readonly string _appVersion;
    private readonly List<Region> _regions = [];
    private readonly List<SessionEvent> _events = [];

    public SessionRecorder(Guid id, DateTimeOffset startedAt, string appVersion)
    {
        Id = id;
        StartedAt = startedAt;
        _appVersion = appVersion;
    }

    public Guid Id { get; }
    public DateTimeOffset StartedAt { get; }

    /// <summary>
    /// Carries on a paused session: same id and start, its regions and events continue where they
    /// stopped, under the running app's version.
    /// </summary>
    public static SessionRecorder Resume(TrackingSession session, string appVersion)
    {
        var recorder = new SessionRecorder(session.Id, session.StartedAt, appVersion);
        recorder._regions.AddRange(session.Regions.Select(r => new Region(r.Name, r.Kind)
        {
            First = r.First,
            Last = r.Last,
            Min = r.Min,
            Max = r.Max,
            Changes = r.Changes,
            Samples = [.. r.Samples],
            Capped = r.Capped,
        }));
        recorder._events.AddRange(session.Events);
        return recorder;
    }

    /// <summary>
    /// Takes one frame's readings. A number counts as a change, and adds a sample, when it differs
    /// from the last one read; a frame without a number leaves the region as it was.
    /// </summary>
    public void Record(IReadOnlyList<RegionReading> readings, DateTimeOffset at)
    {
        var offset = (at - StartedAt).TotalSeconds;
        lock (_gate)
        {
            foreach (var reading in readings)
            {
                var region = Find(reading.Name);
                if (reading.Region.Kind == RegionValueKind.Integer)
                {
                    // A number region is left out until it reads a number, so its Gained is set.
                    if (reading.Number is not { } number)
                    {
                        continue;
                    }

                    region ??= Add(reading);
                    region.Add(number, offset);
                }
                else
                {
                    // A feed is listed from its first reading, even an empty one.
                    region ??= Add(reading);
                    if (reading.Text.Length > 0 && reading.Text != region.Text)
                    {
                        region.Text = reading.Text;
                        region.Changes++;
                    }
                }
            }
        }
    }

    /// <summary>Adds events, placed in seconds from the session's start.</summary>
    public void RecordEvents(IReadOnlyList<GameEvent> events)
    {
        lock (_gate)
        {
            _events.AddRange(events.Select(e => new SessionEvent(
                (e.At - StartedAt).TotalSeconds, e.Kind, e.Name, e.Amount, e.Junk, e.Agent)));
        }
    }

    /// <summary>The session so far, ending <paramref name="now"/>; later frames don't change it.</summary>
    public TrackingSession Snapshot(DateTimeOffset now)
    {
        lock (_gate)
        {
            return new TrackingSession
            {
                Id = Id,
                StartedAt = StartedAt,
                EndedAt = now,
                AppVersion = _appVersion,
                Regions = _regions.Select(r => r.ToStats()).ToArray(),
                Events = _events.ToArray(),
            };
        }
    }

    private Region? Find(string name) => _regions.FirstOrDefault(r => r.Name == name);

    private Region Add(RegionReading reading)
    {
        var region = new Region(reading.Name, reading.Region.Kind);
        _regions.Add(region);
        return region;
    }

    /// <summary>One region's running stats, only touched under the recorder's lock.</summary>
    private sealed class Region(string name, RegionValueKind kind)
    {
        public string Name { get; } = name;
        public RegionValueKind Kind { get; } = kind;
        public long? First { get; set; }
        public long? Last { get; set; }
        public long? Min { get; set; }
        public long? Max { get; set; }
        public int Changes { get; set; }
        public List<SessionSample> Samples { get; set; } = [];
        public bool Capped { get; set; }

        /// <summary>A feed's last non-empty text.</summary>
        public string? Text { get; set; }

        public void Add(long value, double offset)
        {
            if (First is null)
            {
                First = Min = Max = value;
            }
            else if (value == Last)
            {
                return;
            }
            else
            {
                Changes++;
                Min = Math.Min(Min!.Value, value);
                Max = Math.Max(Max!.Value, value);
            }

            Last = value;
            if (Samples.Count >= MaxSamples)
            {
                Samples = Samples.Where((_, i) => i % 2 == 0).ToList();
                Capped = true;
            }

            Samples.Add(new SessionSample(offset, value));
        }

        public RegionSessionStats ToStats() => new(
            Name, Kind, First, Last, Min, Max, Changes, Samples.ToArray(), Capped,
            Kind == RegionValueKind.Integer ? Last - First : null);
    }
}
