using GSPROController.Models;
using GSPROController.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GSPROController.Tests;

/// <summary>
/// Points ApplicationData and LocalApplicationData (XDG_CONFIG_HOME and XDG_DATA_HOME here) at a
/// new temporary folder, so no test writes into the real home. The tests run one at a time
/// because these are process-wide.
/// </summary>
public sealed class TempHome : IDisposable
{
    private static readonly string[] Variables = { "XDG_CONFIG_HOME", "XDG_DATA_HOME" };
    private readonly string?[] _previous = Variables.Select(Environment.GetEnvironmentVariable).ToArray();

    public string Root { get; } = Directory.CreateTempSubdirectory("gspro-tests-").FullName;

    public TempHome()
    {
        // GetFolderPath gives an empty string for a folder that does not exist.
        foreach (var name in Variables)
            Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path(name)).FullName);
    }

    public string Path(params string[] parts) => System.IO.Path.Combine(new[] { Root }.Concat(parts).ToArray());

    /// <summary>
    /// The one profile saved on this PC, once a save that its caller started without waiting
    /// has written it.
    /// </summary>
    public async Task<Profile> SavedProfileAsync()
    {
        for (int i = 0; i < 100; i++)
        {
            var saved = await new ProfileService().GetSavedProfilesAsync();
            if (saved.Count > 0) return Assert.Single(saved);
            await Task.Delay(50);
        }
        throw new TimeoutException("No profile was saved.");
    }

    public void Dispose()
    {
        for (int i = 0; i < Variables.Length; i++)
            Environment.SetEnvironmentVariable(Variables[i], _previous[i]);
        try { Directory.Delete(Root, recursive: true); } catch { }
    }
}

/// <summary>
/// Records progress as it is reported, on the reporting thread, unlike Progress&lt;T&gt;.
/// </summary>
public sealed class ProgressRecorder : IProgress<int>
{
    public List<int> Values { get; } = new();

    public void Report(int value)
    {
        lock (Values) Values.Add(value);
    }
}
