/*
 * Builds a local Velopack feed holding a 1.1.0 package, starts Velopack with a test locator posing
 * as an installed 1.0.0, and checks that UpdateService finds the newer release, downloads it and
 * holds it as pending for the restart.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using DormeVel.Services;
using Velopack;
using Velopack.Locators;

namespace DormeVel.Tests.App;

public sealed class UpdateServiceTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dormevel-updates-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task Finds_a_newer_release_on_the_feed_and_downloads_it_for_the_restart()
    {
        // The feed: a 1.1.0 package whose nuspec names its version, listed with the size and SHA1 the download checks.
        var feed = Directory.CreateDirectory(Path.Combine(_folder, "feed")).FullName;
        var package = Path.Combine(feed, "DormeVel-1.1.0-full.nupkg");
        // The package is a zip holding only a nuspec, whose id and version must match the feed
        // entry.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        using (var nuspec = new StreamWriter(zip.CreateEntry("DormeVel.nuspec").Open()))
            nuspec.Write("<package><metadata><id>DormeVel</id><version>1.1.0</version></metadata></package>");
        var bytes = File.ReadAllBytes(package);
        // The feed file is named for the stable channel and lists the exact size and SHA1 of the
        // package bytes, so the download's checks pass.
        File.WriteAllText(Path.Combine(feed, $"releases.{UpdateService.StableChannelName}.json"),
            $$"""{"Assets":[{"PackageId":"DormeVel","Version":"1.1.0","Type":"Full","FileName":"DormeVel-1.1.0-full.nupkg","SHA1":"{{Convert.ToHexString(SHA1.HashData(bytes))}}","Size":{{bytes.Length}}}]}""");
        // As Program.Main starts Velopack, with an installed 1.0.0 standing in for this process's own install.
        VelopackApp.Build().SetLocator(new TestVelopackLocator("DormeVel", "1.0.0", Path.Combine(_folder, "packages"))).Run();

        // Velopack has already been started with the test locator, which points it at a packages
        // folder inside the temp directory; CurrentVersion therefore reads as 1.0.0.
        var updates = new UpdateService(feed);
        var update = await updates.CheckAsync();
        // The progress callback is ignored; update is not null here because the feed holds a newer
        // version.
        await updates.DownloadAsync(update!, _ => { });

        Assert.Equal(("1.0.0", "1.1.0", "1.1.0"), (updates.CurrentVersion, update!.Version, updates.PendingRestart?.Version));
    }
}
