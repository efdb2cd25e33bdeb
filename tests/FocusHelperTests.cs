/*
 * Tests FocusHelperService against a FocusHelperStandIn that uses the service's own pipe name and
 * config path, with a TempHome per test. Writing the config must reach the helper as a RELOAD line
 * in its log, and pinging with no helper running must return quickly. Installing copies a bundled
 * FocusHelper.exe from beside the test binaries, and Dispose deletes that file again.
 */
using System.Diagnostics;
using System.Text.Json;
using GSPROController.Services;
using GSPROController.Stubs;

namespace GSPROController.Tests;

public class FocusHelperTests : IDisposable
{
    private static readonly string BundledHelper = Path.Combine(AppContext.BaseDirectory, "FocusHelper.exe");
    private readonly TempHome _home = new();
    private readonly FocusHelperService _service = new();
    private readonly FocusHelperStandIn _helper = new(FocusHelperService.PipeName, FocusHelperService.ConfigPath);

    public void Dispose()
    {
        _helper.Dispose();
        File.Delete(BundledHelper);
        _home.Dispose();
    }

    private string NextLogLine()
    {
        // Waits up to five seconds for the next log line and fails with a message instead of
        // hanging.
        Assert.True(_helper.Log.TryTake(out var line, TimeSpan.FromSeconds(5)), "the helper logged nothing");
        return line!;
    }

    [Fact]
    public void WrittenConfigReachesTheHelperThroughReload()
    {
        _helper.Start();

        // The path is cut down to its file name in both the JSON file and the helper's parsed
        // config.
        _service.WriteFocusConfig(true, "/opt/sims/GSPro.exe", "GSPRO");

        Assert.Equal("RELOAD: enabled, process 'GSPro.exe', profile 'GSPRO'", NextLogLine());
        using var file = JsonDocument.Parse(File.ReadAllText(FocusHelperService.ConfigPath));
        Assert.Equal("GSPro.exe", file.RootElement.GetProperty("processName").GetString());
        Assert.Equal(new FocusConfig(true, "GSPro.exe", "", "GSPRO"), _helper.Config);

        // A whitespace-only path still triggers a reload, but the config comes back disabled even
        // though true was passed.
        _service.WriteFocusConfig(true, "  ", "GSPRO");

        Assert.Equal("RELOAD: disabled, process '  ', profile 'GSPRO'", NextLogLine());
        Assert.False(_helper.Config!.Enabled);
    }

    [Fact]
    public async Task PingWithNoHelperReturns()
    {
        var stopwatch = Stopwatch.StartNew();
        // Start is never called, so nothing listens on the pipe, and the ping must give up within
        // three seconds.
        await _service.PingHelperAsync("FOCUS");
        Assert.True(stopwatch.Elapsed < TimeSpan.FromSeconds(3));
    }

    [Fact]
    public void InstallCopiesTheBundledHelperOrReportsItMissing()
    {
        // Before the exe exists, Install fails with a message that names the missing file.
        var (missing, why) = _service.Install();
        Assert.False(missing);
        Assert.StartsWith("FocusHelper.exe was not found next to the app.", why);

        File.WriteAllBytes(BundledHelper, new byte[] { 0x4D, 0x5A, 1, 2, 3 });
        var (installed, message) = _service.Install();

        Assert.True(installed, message);
        Assert.Equal(File.ReadAllBytes(BundledHelper), File.ReadAllBytes(FocusHelperService.InstalledExePath));
        Assert.True(_service.IsInstalled);
    }
}
