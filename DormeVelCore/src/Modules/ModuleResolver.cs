namespace DormeVel.Core.Modules;

/// <summary>
/// What actually runs, from what the player has chosen, the rollout flags and the dependencies between
/// modules.
/// </summary>
public static class ModuleResolver
{
    /// <summary>
    /// Whether the module is released: it has no rollout flag, or its flag is on.
    /// </summary>
    public static bool IsReleased(AppModule module, Func<string, bool> isFlagOn)
    {
        var flag = module.RolloutFlag;
        return flag is null || isFlagOn(flag);
    }

    /// <summary>What the player has chosen, with the module's own default where they have not chosen at all.</summary>
    public static bool IsChosen(AppModule module, IReadOnlyDictionary<string, bool>? choices) =>
        choices is not null && choices.TryGetValue(module.Id, out var chosen) ? chosen : module.OnByDefault;

    /// <summary>
    /// What ends up running. A dependency must itself be running, not merely chosen.
    /// </summary>
    public static IReadOnlySet<string> Resolve(IReadOnlyList<AppModule> modules, IReadOnlyDictionary<string, bool>? choices, Func<string, bool> isFlagOn)
    {
        // Duplicate ids make ToDictionary throw, so ids must be unique across the list.
        var byId = modules.ToDictionary(m => m.Id, StringComparer.Ordinal);

        bool IsOn(AppModule module, HashSet<string> visiting)
        {
            // A loop takes itself down rather than running: nothing else can tell it what to do.
            if (!visiting.Add(module.Id) || !IsReleased(module, isFlagOn) || !IsChosen(module, choices))
            {
                return false;
            }
            // Recursing through the same visiting set means a chain A to B to A stops at the
            // repeat, so every module in a cycle resolves off.
            return module.Requires is null || (byId.TryGetValue(module.Requires, out var dependency) && IsOn(dependency, visiting));
        }

        var on = new HashSet<string>(StringComparer.Ordinal);
        foreach (var module in modules)
        {
            // A fresh set per root keeps one module's walk from marking shared dependencies as
            // already visited for the next.
            if (IsOn(module, new HashSet<string>()))
            {
                on.Add(module.Id);
            }
        }
        return on;
    }
}
