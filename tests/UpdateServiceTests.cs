using System.Security.Cryptography;
using GSPROController.Services;

namespace GSPROController.Tests;

public class UpdateServiceTests : IDisposable
{
    private readonly StandInFirestore _firestore = new();
    /// <summary>
    /// A new GUID per test keeps the file name in the shared temp folder from clashing with
    /// leftovers of other runs.
    /// </summary>
    private readonly string _installer = $"GSPROControllerSetup-{Guid.NewGuid():N}.exe";

    public void Dispose()
    {
        File.Delete(Path.Combine(Path.GetTempPath(), _installer));
        _firestore.Dispose();
    }

    [Fact]
    public async Task NewerReleaseIsDownloadedWithProgress()
    {
        // 300,000 random bytes make the download long enough for several progress reports, and the
        // byte comparison catches corruption.
        var bytes = RandomNumberGenerator.GetBytes(300_000);
        File.WriteAllBytes(Path.Combine(_firestore.Downloads, _installer), bytes);
        await _firestore.SetReleaseAsync("99.1.0", _firestore.DownloadUrl(_installer));
        var service = new UpdateService();
        var events = new List<int>();
        service.DownloadProgress += (_, percent) => events.Add(percent);
        var progress = new ProgressRecorder();

        var info = await service.CheckForUpdateAsync();

        Assert.NotNull(info);
        // "99.1.0" is compared with the running version cut to three parts, and the notes must
        // show the decoded newline.
        Assert.Equal(("99.1.0", UpdateService.CurrentVersion.ToString(3), "Faster connect\nNew templates", false),
            (info!.Version, info.CurrentVersion, info.ReleaseNotes, info.IsMandatory));
        Assert.True(await service.DownloadAndInstallAsync(info, progress));
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), _installer)));
        Assert.Equal(100, progress.Values.Last());
        // The DownloadProgress event and the IProgress sink must see the same sequence of
        // percentages.
        Assert.Equal(progress.Values, events);
        Assert.True(progress.Values.Count > 2);
    }

    [Fact]
    public async Task SameVersionOrMissingDownloadGivesNoUpdate()
    {
        var service = new UpdateService();
        string? error = null;
        service.UpdateError += (_, message) => error = message;

        // A release equal to the current version gives no update.
        await _firestore.SetReleaseAsync(UpdateService.CurrentVersion.ToString(), _firestore.DownloadUrl(_installer));
        Assert.Null(await service.CheckForUpdateAsync());
        await _firestore.SetReleaseAsync("99.1.0", "");
        Assert.Null(await service.CheckForUpdateAsync());

        // No file is written to Downloads here, so the download fails, returns false and raises
        // UpdateError.
        var missing = new UpdateInfo { Version = "99.1.0", DownloadUrl = _firestore.DownloadUrl(_installer) };
        Assert.False(await service.DownloadAndInstallAsync(missing));
        Assert.StartsWith("Update failed:", error);
    }
}
