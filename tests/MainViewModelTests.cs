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
}
