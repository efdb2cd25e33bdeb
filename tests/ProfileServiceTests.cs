/*
 * Tests ProfileService with a TempHome per test. The tests cover the five built-in templates,
 * saving a profile to the profiles folder and reading it back, and importing files that are broken
 * or missing.
 */
using GSPROController.Services;

namespace GSPROController.Tests;

public class ProfileServiceTests : IDisposable
{
    private readonly TempHome _home = new();
    private readonly ProfileService _service = new();

    public void Dispose() => _home.Dispose();

    [Fact]
    public void EachTemplateFillsFourteenMappingsInOrder()
    {
        var templates = _service.GetBuiltInTemplates();

        Assert.Equal(new[] { "GSPRO", "Bushnell", "Foresight", "ProTee", "Uneekor" }, templates.Select(t => t.Name));
        Assert.All(templates, t =>
        {
            Assert.Equal(14, t.Buttons.Count);
            Assert.Equal(Enumerable.Range(0, 14), t.Buttons.Select(b => b.Index));
            // All 14 buttons of every template must carry a non-zero keycode.
            Assert.All(t.Buttons, b => Assert.NotEqual(0, b.Keycode));
        });
    }

    [Fact]
    public async Task SavedProfileIsListedWithItsMappings()
    {
        var profile = _service.GetBuiltInTemplates()[0];
        // The slash in the name becomes an underscore in the file name, while the stored Name
        // keeps the slash.
        profile.Name = "My/Range";

        Assert.True(await _service.SaveProfileLocallyAsync(profile));

        // The file is saved under XDG_CONFIG_HOME, GSPROController, Profiles inside the temp home.
        Assert.True(File.Exists(_home.Path("XDG_CONFIG_HOME", "GSPROController", "Profiles", "My_Range.json")));
        var saved = Assert.Single(await _service.GetSavedProfilesAsync());
        Assert.Equal("My/Range", saved.Name);
        Assert.Equal(1500, saved.Buttons[12].HoldMs);
        Assert.Equal(profile.Color, saved.Color);
    }

    [Fact]
    public async Task MalformedOrMissingFileImportsAsNull()
    {
        var file = _home.Path("broken.json");
        // Truncated JSON must import as null rather than throw, and so must a path that does not
        // exist.
        await File.WriteAllTextAsync(file, "{\"Name\": \"half");

        Assert.Null(await _service.ImportProfileAsync(file));
        Assert.Null(await _service.ImportProfileAsync(_home.Path("missing.json")));
    }
}
