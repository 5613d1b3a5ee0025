using System.IO;

namespace DormeVel.Services;

/// <summary>
/// The sign-in token for one site, kept as a plain file in the data folder, named after the
/// site's host and port so a local test site never overwrites the real sign-in.
/// </summary>
public sealed class TokenStore
{
    private readonly string _path;

    public TokenStore(Uri site) : this(site, AppPaths.DataDirectory)
    {
    }

    /// <param name="directory">The folder whose <c>tokens</c> subfolder holds the file.</param>
    internal TokenStore(Uri site, string directory) =>
        _path = Path.Combine(directory, "tokens", $"{site.Host}_{site.Port}.token");

    /// <summary>The stored token, or <see langword="null"/> when there is none.</summary>
    public string? Load() => File.Exists(_path) && File.ReadAllText(_path).Trim() is { Length: > 0 } token
        ? token
        : null;

    /// <exception cref="IOException">The file can't be written.</exception>
    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, token);
    }

    /// <summary>Forgets the token; nothing happens when none is stored.</summary>
    public void Delete() => File.Delete(_path);
}
