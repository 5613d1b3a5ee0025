/*
 * Checks that a region profile survives a save-and-load round trip through a temporary directory.
 * It also checks that the shipped default regions file loads with an XP fraction region and one
 * feed region for each FeedType value.
 */
using DormeVel.Core.Regions;

namespace DormeVel.Tests.Core;

public class RegionProfileTests
{
    [Fact]
    public void A_saved_profile_loads_back_the_same()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            // The "profiles" folder is not created here, so the round trip also covers saving to a
            // folder that isn't there yet.
            var path = Path.Combine(directory.FullName, "profiles", "regions.json");
            var profile = new RegionProfile
            {
                Regions =
                [
                    new OcrRegion("XP", RegionValueKind.Integer, Fraction: true) { Bounds = new(0.1, 0.2, 0.3, 0.04) },
                    new OcrRegion("Chat", RegionValueKind.Feed, FeedType.Chat) { Preprocess = new(2, true, 140, true) },
                ],
            };

            profile.Save(path);

            Assert.Equal(profile.Regions, RegionProfile.Load(path).Regions);
        }
        finally
        {
            // Delete(true) removes the temp folder and the saved file inside it, even when an
            // assertion has failed.
            directory.Delete(true);
        }
    }

    [Fact]
    public void The_shipped_setup_loads_with_its_xp_and_every_feed()
    {
        var preset = RegionProfile.Load(DormeVel.Services.AppPaths.DefaultRegionsFile);

        Assert.Contains(preset.Regions, r => r is { Name: "XP", Kind: RegionValueKind.Integer, Fraction: true });
        // Both sequences are in value order, so this holds only if each FeedType appears on
        // exactly one feed region.
        Assert.Equal(Enum.GetValues<FeedType>().Cast<FeedType?>(), preset.Regions.Where(r => r.Kind == RegionValueKind.Feed).Select(r => r.Feed).Order());
    }
}
