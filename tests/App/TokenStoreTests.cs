/*
 * Checks that TokenStore keeps a separate token per site address within one shared folder, so
 * saving or deleting for one site leaves the other's token untouched.
 */
using DormeVel.Services;

namespace DormeVel.Tests.App;

public sealed class TokenStoreTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("dormevel-tokens-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void Each_site_keeps_its_own_token_until_deleted()
    {
        var live = new TokenStore(new Uri("https://ixvizo.gg/"), _folder);
        var local = new TokenStore(new Uri("http://localhost:5000/"), _folder);

        Assert.Null(live.Load());
        live.Save("live-token");
        local.Save("local-token");
        Assert.Equal("live-token", live.Load());
        Assert.Equal("local-token", local.Load());

        live.Delete();
        Assert.Null(live.Load());
        Assert.Equal("local-token", local.Load());
        // Deleting a token that is already gone must not throw.
        live.Delete();
    }
}
