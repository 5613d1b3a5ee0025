using System.IO;
using DormeVel.Core.Events;
using DormeVel.Core.Imaging;
using DormeVel.Core.Regions;
using DormeVel.Core.Tracking;

namespace DormeVel.Services;

/// <summary>
/// An opt-in folder under Logs for one tracking run, for support: the screen areas it read, a line
/// per frame with what each area read and what it saw, the run's notes, and the frames where
/// something was seen.
/// </summary>
public sealed class DiagnosticTrace : IDisposable
{
    /// <summary>Frames saved as pictures at most, so a long run can't fill the disk.</summary>
    private const int MaxPictures = 200;

    private readonly object _gate = new();
    private readonly StreamWriter _log;
    private readonly DateTimeOffset _startedAt;
    private int _frames;
    private int _pictures;

    /// <exception cref="IOException">The folder or its files can't be written.</exception>
    /// <exception cref="UnauthorizedAccessException">The folder is not the user's to write.</exception>
    public DiagnosticTrace(string logsDirectory, DateTimeOffset startedAt, RegionProfile profile, string appVersion)
    {
        _startedAt = startedAt;
        Directory = Path.Combine(logsDirectory, $"trace-{startedAt:yyyyMMdd-HHmmss}");
        System.IO.Directory.CreateDirectory(Directory);
        profile.Save(Path.Combine(Directory, "regions.json"));
        _log = new StreamWriter(Path.Combine(Directory, "trace.log")) { AutoFlush = true };
        _log.WriteLine($"Trace of version {appVersion}, started {startedAt:O}");
    }

    public string Directory { get; }

    public void Note(string line, DateTimeOffset at)
    {
        lock (_gate)
        {
            _log.WriteLine($"{Offset(at)} {line}");
        }
    }

    public void Frame(BgraImage frame, IReadOnlyList<RegionReading> readings, IReadOnlyList<GameEvent> seen, DateTimeOffset at)
    {
        lock (_gate)
        {
            _frames++;
            foreach (var reading in readings)
            {
                _log.WriteLine($"{Offset(at)} #{_frames} {reading.Name}: {reading.Number?.ToString() ?? reading.Error ?? ""} \"{reading.Text.Replace("\n", " | ")}\"");
            }
            foreach (var e in seen)
            {
                _log.WriteLine($"{Offset(at)} #{_frames} seen {e.Kind}: {e.Describe()}");
            }
            if (seen.Count > 0 && _pictures < MaxPictures)
            {
                _pictures++;
                ImageConversions.SavePng(frame, Path.Combine(Directory, $"frame-{_frames:00000}.png"));
            }
        }
    }

    private string Offset(DateTimeOffset at) => (at - _startedAt).ToString(@"hh\:mm\:ss\.f");

    public void Dispose()
    {
        lock (_gate)
        {
            _log.Dispose();
        }
    }
}
