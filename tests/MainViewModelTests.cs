/*
 * Tests MainViewModel end to end with a TempHome per test. The tests cover screen navigation,
 * connecting to the built-in emulator port, sending profiles to it, sleep timeout settings, export
 * and import, and a failed connect. ConnectedToEmulatorAsync is the shared setup: it selects the
 * EMULATOR port, runs ConnectCommand, records StatusMessage changes when asked, and waits for the
 * status the emulator pushes. The emulator holds four profiles and the view model five local
 * templates, and the index and count assertions below rely on both numbers.
 */
using GSPROController.ViewModels;

namespace GSPROController.Tests;

public class MainViewModelTests : IDisposable
{
    private readonly TempHome _home = new();

    public void Dispose() => _home.Dispose();

    [Fact]
    public void NavigationCommandsSwitchTheScreenAndHomeReturns()
    {
        var viewModel = new MainViewModel();

        viewModel.NavigateToCommunityCommand.Execute(null);
        Assert.Equal(AppScreen.Community, viewModel.CurrentScreen);
        viewModel.NavigateToSettingsCommand.Execute(null);
        Assert.Equal(AppScreen.Settings, viewModel.CurrentScreen);

        viewModel.NavigateToHomeCommand.Execute(null);
        Assert.Equal(AppScreen.Home, viewModel.CurrentScreen);
    }

    private static async Task<MainViewModel> ConnectedToEmulatorAsync(List<string>? messages = null)
    {
        // EMULATOR is chosen as the port name, so the connection goes to the emulator and no
        // serial port is used.
        var viewModel = new MainViewModel { SelectedPort = "EMULATOR" };
        viewModel.PropertyChanged += (_, e) =>
        {
            // Records every StatusMessage value in order, so the first entry is the message before
            // the pushed status extended it.
            if (e.PropertyName == nameof(MainViewModel.StatusMessage)) messages?.Add(viewModel.StatusMessage);
        };
        await viewModel.ConnectCommand.ExecuteAsync(null);
        // The emulator pushes its own status 200 ms after connecting; let it land first.
        await Task.Delay(400);
        return viewModel;
    }

    [Fact]
    public async Task ConnectToTheEmulatorListsItsProfilesAndStatus()
    {
        var messages = new List<string>();
        var viewModel = await ConnectedToEmulatorAsync(messages);

        Assert.True(viewModel.Device!.IsConnected);
        Assert.Equal("Connected to Emulator (EMULATOR)", messages[0]);
        Assert.Equal(new[] { "GSPRO", "TGC 2019", "Uneekor", "FSX Play" }, viewModel.DeviceProfiles.Select(p => p.Name));
        Assert.All(viewModel.DeviceProfiles, p => Assert.Equal(Enumerable.Range(0, 14), p.Buttons.Select(b => b.Index)));
        // Once the pushed status lands, the firmware version and active profile are appended to
        // the connect message with " | " separators.
        Assert.Equal("Connected to Emulator (EMULATOR) | Firmware 2.0.0-EMULATOR | Active profile: GSPRO", viewModel.StatusMessage);

        await viewModel.DisconnectCommand.ExecuteAsync(null);
        // Disconnect clears Device and the device profile list and sets the message to
        // Disconnected.
        Assert.Null(viewModel.Device);
        Assert.Empty(viewModel.DeviceProfiles);
        Assert.Equal("Disconnected", viewModel.StatusMessage);
    }

    [Fact]
    public async Task SendToDeviceStoresTheSelectedProfileAndMakesItActive()
    {
        var viewModel = await ConnectedToEmulatorAsync();
        // Local profile 3 is the ProTee template. No device profile is selected, so the send
        // appends it at slot 4 and makes it active.
        viewModel.SelectedProfile = viewModel.Profiles[3];

        await viewModel.SendToDeviceCommand.ExecuteAsync(null);

        Assert.Equal("ProTee", viewModel.DeviceProfiles[4].Name);
        Assert.Equal(4, (await viewModel.Device!.GetStatusAsync())!.ActiveProfileIndex);
        Assert.Contains("Active profile: ProTee", viewModel.StatusMessage);

        // With device profile 1 selected, the send overwrites that slot instead of appending and
        // makes slot 1 active.
        viewModel.SelectedDeviceProfile = viewModel.DeviceProfiles[1];
        viewModel.SelectedProfile = viewModel.Profiles[0];
        await viewModel.SendToDeviceCommand.ExecuteAsync(null);
        Assert.Equal(new[] { "GSPRO", "GSPRO", "Uneekor", "FSX Play", "ProTee" }, viewModel.DeviceProfiles.Select(p => p.Name));
        Assert.Equal(1, (await viewModel.Device!.GetStatusAsync())!.ActiveProfileIndex);
    }

    [Fact]
    public async Task ChosenSleepTimeoutReachesTheDevice()
    {
        var viewModel = await ConnectedToEmulatorAsync();
        var lines = new List<string>();
        viewModel.Device!.ResponseReceived += (_, line) => lines.Add(line);

        // Choosing the 30-minute option sends 30 at once. CustomSleepMinutes is set before Custom
        // is chosen, so Custom sends 45.
        viewModel.SelectedSleepTimeout = viewModel.SleepTimeoutOptions.Single(o => o.Minutes == 30);
        viewModel.CustomSleepMinutes = 45;
        viewModel.SelectedSleepTimeout = viewModel.SleepTimeoutOptions.Single(o => o.IsCustom);

        // Only two setting lines appear, so changing CustomSleepMinutes while Custom is not
        // selected sends nothing.
        Assert.Equal(new[] { "[EMU] Setting changed: sleepTimeout=30", "[EMU] Setting changed: sleepTimeout=45" }, lines);
        Assert.Equal("Sleep timeout set to Custom (45 minutes)", viewModel.StatusMessage);
    }

    [Fact]
    public async Task ImportOfAnExportedFileAddsTheProfile()
    {
        var viewModel = new MainViewModel();
        // Profile 3 is exported and then imported as a separate object, which makes six local
        // profiles.
        var template = viewModel.SelectedProfile = viewModel.Profiles[3];
        var file = _home.Path("protee.json");

        await viewModel.ExportProfileAsync(file);
        await viewModel.ImportProfileAsync(file);

        Assert.Equal(6, viewModel.Profiles.Count);
        var imported = viewModel.SelectedProfile!;
        Assert.NotSame(template, imported);
        Assert.Equal((template.Name, template.Brand, template.Simulator, template.IsFactory),
            (imported.Name, imported.Brand, imported.Simulator, imported.IsFactory));
        Assert.Equal(template.Buttons.Select(b => (b.Index, b.Keycode, b.Modifier, b.Label, b.HoldMs)),
            imported.Buttons.Select(b => (b.Index, b.Keycode, b.Modifier, b.Label, b.HoldMs)));
        // The import also saved the profile under the home directory.
        Assert.Equal("ProTee", (await _home.SavedProfileAsync()).Name);
    }

    [Fact]
    public async Task FailedConnectLeavesItsMessage()
    {
        var viewModel = await ConnectedToEmulatorAsync();
        // The test starts from a working emulator connection, so the failed connect must tear that
        // connection down as well.
        viewModel.SelectedPort = "COM99";

        await viewModel.ConnectCommand.ExecuteAsync(null);

        Assert.Null(viewModel.Device);
        Assert.Empty(viewModel.DeviceProfiles);
        // The message joins the view model's own text with the service's error text.
        Assert.Equal("Could not connect to COM99. Connection failed: The port 'COM99' does not exist.", viewModel.StatusMessage);
    }
}
