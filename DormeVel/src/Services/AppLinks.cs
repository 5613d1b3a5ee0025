using System.Diagnostics;

namespace DormeVel.Services;

/// <summary>Places outside the app that it links to.</summary>
public static class AppLinks
{
    /// <summary>The community Discord's invite, through a page on the product's site.</summary>
    public const string Discord = "https://ixvizo.gg/discord";

    /// <summary>Opens the Discord invite in the default browser.</summary>
    public static void OpenDiscord() => Process.Start(new ProcessStartInfo(Discord) { UseShellExecute = true });
}
