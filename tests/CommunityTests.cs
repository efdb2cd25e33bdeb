/*
 * Exercises FirebaseService's community calls against a StandInFirestore that each test instance
 * creates and disposes. ProfileService's built-in templates serve as the profiles to publish.
 * PublishAsync turns a template into a PublishedProfile with an author and a description, then
 * returns the document id that the service reports. The tests cover listing with every field
 * intact, a server that is not running, the download path that saves the profile locally and
 * raises the counter, and a server error being passed through.
 */
using GSPROController.Services;
using GSPROController.ViewModels;

namespace GSPROController.Tests;

public class CommunityTests : IDisposable
{
    private readonly StandInFirestore _firestore = new();
    private readonly FirebaseService _firebase = new();
    private readonly ProfileService _profiles = new();

    public void Dispose() => _firestore.Dispose();

    /// <summary>
    /// template indexes into GetBuiltInTemplates, and the description is always the author's name
    /// followed by "'s layout", which the listing test checks.
    /// </summary>
    private async Task<string> PublishAsync(int template, string author)
    {
        var profile = PublishedProfile.FromProfile(_profiles.GetBuiltInTemplates()[template], author, $"{author}'s layout");
        var (success, documentId, error) = await _firebase.PublishProfileAsync(profile);
        Assert.True(success, error);
        return documentId!;
    }

    [Fact]
    public async Task PublishedProfilesComeBackWithTheirFields()
    {
        // The listing starts empty, so each test starts from an empty store.
        Assert.Empty(await _firebase.GetPublishedProfilesAsync());
        var firstId = await PublishAsync(0, "Ann");
        var secondId = await PublishAsync(2, "Bo");

        // The results are sorted by author because listing order is not asserted. Sorting puts Ann
        // before Bo, which lines up with firstId and secondId.
        var listed = (await _firebase.GetPublishedProfilesAsync()).OrderBy(p => p.Author).ToList();

        Assert.Equal(new[] { firstId, secondId }, listed.Select(p => p.Id));
        var template = _profiles.GetBuiltInTemplates()[2];
        var second = listed[1];
        Assert.Equal(("Foresight", "Bo", "FSX Play / FSX 2020", "Foresight Sports", "Bo's layout", 0),
            (second.Name, second.Author, second.Simulator, second.Category, second.Description, second.Downloads));
        Assert.Equal(template.Color, second.Color);
        Assert.Equal(template.Buttons.Select(b => (b.Index, b.Keycode, b.Modifier, b.Label, b.HoldMs)),
            second.Buttons.Select(b => (b.Index, b.Keycode, b.Modifier, b.Label, b.HoldMs)));
        // Template 0 holds 1500 ms on button 12, so this checks that a non-zero hold survives
        // publish and listing.
        Assert.Equal(1500, listed[0].Buttons[12].HoldMs);
        // PublishedAt is in UTC and falls within the last minute.
        Assert.InRange(listed[0].PublishedAt, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Fact]
    public async Task ListingThrowsWhenNothingListens()
    {
        // Points the emulator host variable at a port where nothing listens. A service built after
        // this change therefore cannot connect, and the call throws instead of returning an empty
        // list.
        Environment.SetEnvironmentVariable("FIRESTORE_EMULATOR_HOST", $"127.0.0.1:{StandInFirestore.FreePort()}");

        await Assert.ThrowsAsync<HttpRequestException>(() => new FirebaseService().GetPublishedProfilesAsync());
    }

    [Fact]
    public async Task DownloadAddsTheProfileLocallyAndCountsIt()
    {
        await PublishAsync(4, "Cy");
        var published = Assert.Single(await _firebase.GetPublishedProfilesAsync());
        var viewModel = new MainViewModel();
        var local = published.ToProfile();

        viewModel.AddDownloadedProfile(local);
        // The call passes 4 as the current count, and the value read back afterwards is 5.
        await _firebase.IncrementDownloadCountAsync(published.Id, 4);

        Assert.Same(local, viewModel.SelectedProfile);
        Assert.Equal(("Uneekor", false, "Refine / View / Ignite"), (local.Name, local.IsFactory, local.Simulator));
        Assert.Equal("Skip", local.Buttons[0].Label);
        // Adding the downloaded profile also saved it under the test's home directory.
        Assert.Equal("Uneekor", (await _firestore.Home.SavedProfileAsync()).Name);
        Assert.Equal(5, Assert.Single(await _firebase.GetPublishedProfilesAsync()).Downloads);
        // An unknown id fails with an HttpRequestException whose message contains that id.
        var missing = await Assert.ThrowsAsync<HttpRequestException>(() => _firebase.IncrementDownloadCountAsync("no-such-id", 0));
        Assert.Contains("no-such-id", missing.Message);
    }

    [Fact]
    public async Task PublishReportsTheServersError()
    {
        // With writes refused, the publish returns failure, no document id and the server's error
        // text instead of throwing.
        _firestore.Server.AllowWrites = false;

        var result = await _firebase.PublishProfileAsync(PublishedProfile.FromProfile(_profiles.GetBuiltInTemplates()[1], "Di", "x"));

        Assert.Equal((false, null, "Missing or insufficient permissions."), result);
    }
}
