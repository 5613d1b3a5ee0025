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
            directory.Delete(true);
        }
    }
}
