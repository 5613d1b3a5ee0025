using System.Collections.Generic;
using System.Linq;
using DormeVel.Core.Loadouts;
using DormeVel.Core.Sessions;
using DormeVel.Services;

namespace DormeVel.ViewModels;

/// <summary>
/// One distinct item found, across whatever stretch of sessions is being looked at. Its header
/// shows that total; its body lists each session it dropped in and when, so a click can
/// open the session.
/// </summary>
public sealed class DropRowViewModel
{
    public DropRowViewModel(ItemDrops drops)
    {
        this.drops = drops;
        // Built once here, so later changes to the drops are not reflected; reversed on the
        // assumption the drops come oldest first, giving newest first.
        Times = drops.Drops.Reverse().Select(d => new DropTimeViewModel(Services.Format.When(d.At), d.SessionId)).ToArray();
    }

    /// <summary>The item as it reads in the game.</summary>
    public string Name => drops.Name;

    /// <summary>Named or exotic get their own tone; anything else is "None".</summary>
    public string Tone => drops.Rarity switch
    {
        ItemRarity.Named => "Named",
        ItemRarity.Exotic => "Exotic",
        _ => "None",
    };

    /// <summary>
    /// The total across every session in view, not per session.
    /// </summary>
    public string CountText => $"×{drops.Count}";

    /// <summary>
    /// Uses the same formatting as each listed drop time, so header and body read alike.
    /// </summary>
    public string LastText => "Last: " + Services.Format.When(drops.Last);

    /// <summary>Every session it dropped in, newest first.</summary>
    public IReadOnlyList<DropTimeViewModel> Times { get; }

    private readonly ItemDrops drops;
}
