namespace DormeVel.Services;

/// <summary>
/// Keeps one copy of the app running per Windows session: the first launch holds a named mutex
/// and listens on a named event; a later launch sets that event and exits, and the first raises
/// <see cref="ShowRequested"/> to bring its window back.
/// <para>
/// <c>Program.Main</c> uses it as:
/// <code>
/// using var instance = SingleInstance.TryStart();
/// if (instance is null) return;   // the running copy shows itself
/// App.Instance = instance;
/// new App().Run();
/// </code>
/// Disposing it (on the thread that started it) lets the next launch be the first again.
/// </para>
/// </summary>
public sealed class SingleInstance : IDisposable
{
    // "Local\" scopes both names to the signed-in Windows session.
    private const string MutexName = @"Local\DormeVel.SingleInstance";
    private const string ShowEventName = @"Local\DormeVel.Show";

    private readonly Mutex _mutex;
    private readonly EventWaitHandle _show;
    private readonly RegisteredWaitHandle _wait;

    private SingleInstance(Mutex mutex, EventWaitHandle show)
    {
        _mutex = mutex;
        _show = show;
        _wait = ThreadPool.RegisterWaitForSingleObject(
            show, (_, _) => ShowRequested?.Invoke(this, EventArgs.Empty), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    /// <summary>Raised on a thread-pool thread when another launch asks this one to show itself.</summary>
    public event EventHandler? ShowRequested;

    /// <summary>
    /// The guard when this is the first copy; otherwise signals the running copy and returns
    /// <see langword="null"/>.
    /// </summary>
    public static SingleInstance? TryStart()
    {
        // The event is opened or created before the mutex is tried, so a second launch always has
        // one to set, even while the first is still starting.
        var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
        var mutex = new Mutex(true, MutexName, out var first);
        if (first)
        {
            return new SingleInstance(mutex, show);
        }

        show.Set();
        show.Dispose();
        mutex.Dispose();
        return null;
    }

    public void Dispose()
    {
        _wait.Unregister(null);
        _show.Dispose();
        _mutex.ReleaseMutex();
        _mutex.Dispose();
    }
}
