using GSPROController.Models;
using GSPROController.Services;
using GSPROController.ViewModels;

namespace GSPROController.Tests;

public class MainViewModelTests : IDisposable
{
    private readonly TempHome _home = new();

    public void Dispose() => _home.Dispose();

    [Fact]
    public async Task AddDownloadedProfileAddsSelectsAndSavesIt()
    {
        var viewModel = new MainViewModel();
        Assert.Equal(5, viewModel.Profiles.Count);
        var downloaded = new Profile { Name = "Range Day (Downloaded)", Simulator = "GSPRO" };

        await viewModel.AddDownloadedProfile(downloaded);

        Assert.Same(downloaded, viewModel.Profiles.Last());
        Assert.Same(downloaded, viewModel.SelectedProfile);
        var saved = Assert.Single(await new ProfileService().GetSavedProfilesAsync());
        Assert.Equal("Range Day (Downloaded)", saved.Name);
    }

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

    private static async Task<MainViewModel> ConnectedToEmulatorAsync()
    {
        var viewModel = new MainViewModel { SelectedPort = "EMULATOR" };
        await viewModel.ConnectCommand.ExecuteAsync(null);
        // The emulator pushes its own status 200 ms after connecting; let it land first.
        await Task.Delay(400);
        return viewModel;
    }

    [Fact]
    public async Task ConnectToTheEmulatorListsItsProfilesAndStatus()
    {
        var viewModel = await ConnectedToEmulatorAsync();

        Assert.True(viewModel.Device!.IsConnected);
        Assert.Equal(new[] { "GSPRO", "TGC 2019", "Uneekor", "FSX Play" }, viewModel.DeviceProfiles.Select(p => p.Name));
        Assert.Contains("Firmware 2.0.0-EMULATOR", viewModel.StatusMessage);
        Assert.Contains("Active profile: GSPRO", viewModel.StatusMessage);

        await viewModel.DisconnectCommand.ExecuteAsync(null);
        Assert.Null(viewModel.Device);
        Assert.Empty(viewModel.DeviceProfiles);
        Assert.Equal("Disconnected", viewModel.StatusMessage);
    }

    [Fact]
    public async Task SendToDeviceStoresTheSelectedProfileAndMakesItActive()
    {
        var viewModel = await ConnectedToEmulatorAsync();
        viewModel.SelectedProfile = viewModel.Profiles[3];

        await viewModel.SendToDeviceCommand.ExecuteAsync(null);

        Assert.Equal("ProTee", viewModel.DeviceProfiles[4].Name);
        Assert.Equal(4, (await viewModel.Device!.GetStatusAsync())!.ActiveProfileIndex);
        Assert.Contains("Active profile: ProTee", viewModel.StatusMessage);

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

        viewModel.SelectedSleepTimeout = viewModel.SleepTimeoutOptions.Single(o => o.Minutes == 30);
        viewModel.CustomSleepMinutes = 45;
        viewModel.SelectedSleepTimeout = viewModel.SleepTimeoutOptions.Single(o => o.IsCustom);

        Assert.Equal(new[] { "[EMU] Setting changed: sleepTimeout=30", "[EMU] Setting changed: sleepTimeout=45" }, lines);
        Assert.Equal("Sleep timeout set to Custom (45 minutes)", viewModel.StatusMessage);
    }

    [Fact]
    public async Task ImportOfAnExportedFileAddsTheProfile()
    {
        var viewModel = new MainViewModel();
        viewModel.SelectedProfile = viewModel.Profiles[1];
        var file = _home.Path("bushnell.json");

        await viewModel.ExportProfileAsync(file);
        await viewModel.ImportProfileAsync(file);

        Assert.Equal(6, viewModel.Profiles.Count);
        Assert.Equal("Bushnell", viewModel.SelectedProfile!.Name);
        Assert.NotSame(viewModel.Profiles[1], viewModel.SelectedProfile);
        Assert.Single(await new ProfileService().GetSavedProfilesAsync());
    }

    [Fact]
    public async Task FailedConnectLeavesItsMessage()
    {
        var viewModel = new MainViewModel { SelectedPort = "COM99" };

        await viewModel.ConnectCommand.ExecuteAsync(null);

        Assert.Null(viewModel.Device);
        Assert.Equal("Could not connect to COM99. Connection failed: The port 'COM99' does not exist.", viewModel.StatusMessage);
    }
}
