using System.Windows.Threading;
using DormeVel.Core.Modules;

namespace DormeVel.Services;

/// <summary>
/// Which of <see cref="AppModules.All"/> run, from the player's choices in the settings and the
/// site's rollout flags (<see cref="ModuleResolver.Resolve"/>). Worked out again on
/// <see cref="Refresh"/> (after settings change) and when the flags change; <see cref="Changed"/>
/// is raised on the UI thread when the answer differs.
/// </summary>
public sealed class ModuleHost
{
    private readonly FeatureFlags _flags;
    private readonly Func<AppSettings> _settings;
    private IReadOnlySet<string> _on;

    public ModuleHost(Dispatcher dispatcher, FeatureFlags flags, Func<AppSettings> settings)
    {
        _flags = flags;
        _settings = settings;
        _on = Resolve();
        // Flags can change off the UI thread; what runs only changes on it.
        flags.Changed += (_, _) => dispatcher.InvokeAsync(Refresh);
    }

    public event EventHandler? Changed;

    /// <summary>Whether the module runs: released, chosen, and whatever it needs running too.</summary>
    public bool IsOn(AppModule module) => _on.Contains(module.Id);

    /// <summary>What the player chose for the module, or its default when they haven't.</summary>
    public bool IsChosen(AppModule module) => ModuleResolver.IsChosen(module, _settings().Modules);

    public void Refresh()
    {
        var on = Resolve();
        if (on.SetEquals(_on)) return;
        _on = on;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private IReadOnlySet<string> Resolve() => ModuleResolver.Resolve(AppModules.All, _settings().Modules, _flags.IsOn);
}
