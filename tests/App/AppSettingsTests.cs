/*
 * Checks that AppSettings round-trips through a JSON file under a per-test temporary folder.
 * LoadOrCreate writes the defaults when the file is absent, and a record with changed values and
 * module choices loads back equal after Save. Content that is malformed, or that is JSON null,
 * surfaces as a JsonException rather than being replaced by defaults.
 */
using System.Text.Json;
using DormeVel.Services;

namespace DormeVel.Tests.App;

public sealed class AppSettingsTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, removed in Dispose, so tests never see each
    /// other's files; the settings path sits in a data subfolder that does not exist yet, which
    /// LoadOrCreate must create, as the first test shows by finding the file afterwards.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("dormevel-settings-").FullName;
    private string SettingsFile => Path.Combine(_folder, "data", "settings.json");

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void LoadOrCreate_writes_the_defaults_when_there_is_no_file()
    {
        var settings = AppSettings.LoadOrCreate(SettingsFile);

        Assert.Equal(new AppSettings(), settings);
        Assert.Equal("TheDivision2", settings.ProcessName);
        Assert.True(File.Exists(SettingsFile));
        // A second load must read back the file the first one wrote and compare equal to it.
        Assert.Equal(settings, AppSettings.LoadOrCreate(SettingsFile));
    }

    [Fact]
    public void A_saved_change_and_module_choice_load_back()
    {
        var changed = new AppSettings() with
        {
            ToggleHotkey = "Ctrl + Shift + F7",
            OverlayScale = 1.25,
            OverlayPosition = OverlayPosition.BottomLeft,
            UpdateChannel = UpdateChannel.Experimental,
            DeclinedAgentName = "Someone",
        };
        // WithModule returns a new record, so the result is reassigned; chained here it records
        // one module switched on and one switched off.
        changed = changed.WithModule("stream-overlay", true).WithModule("rolls", false);

        changed.Save(SettingsFile);
        var loaded = AppSettings.LoadOrCreate(SettingsFile);

        // The dictionary compares by reference, so the modules are checked on their own.
        Assert.Equal(changed with { Modules = null }, loaded with { Modules = null });
        Assert.Equal(new Dictionary<string, bool> { ["stream-overlay"] = true, ["rolls"] = false }, loaded.Modules);
    }

    [Theory]
    [InlineData("{ \"ProcessName\": ")]
    [InlineData("null")]
    public void A_broken_file_throws(string content)
    {
        // The folder is made by hand because the broken file must exist before LoadOrCreate runs;
        // "null" is valid JSON yet gives no object, and it must throw too.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
        File.WriteAllText(SettingsFile, content);

        Assert.Throws<JsonException>(() => AppSettings.LoadOrCreate(SettingsFile));
    }
}
