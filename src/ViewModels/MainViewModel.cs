using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GSPROController.Models;
using GSPROController.Services;

namespace GSPROController.ViewModels;

public enum AppScreen
{
    Home,
    Editor,
    Controller,
    Settings,
    Community
}

/// <summary>
/// The main window's state: the current screen and the local profiles. Holds no WPF type, so the
/// tests can run it.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly ProfileService _profileService = new();

    [ObservableProperty]
    private AppScreen _currentScreen = AppScreen.Home;

    [ObservableProperty]
    private Profile? _selectedProfile;

    /// <summary>
    /// The built-in templates, then the profiles saved on this PC.
    /// </summary>
    public ObservableCollection<Profile> Profiles { get; } = new();

    public MainViewModel()
    {
        foreach (var template in _profileService.GetBuiltInTemplates())
            Profiles.Add(template);
        SelectedProfile = Profiles.FirstOrDefault();
        _ = LoadSavedProfilesAsync();
    }

    private async Task LoadSavedProfilesAsync()
    {
        foreach (var profile in await _profileService.GetSavedProfilesAsync())
            Profiles.Add(profile);
    }

    [RelayCommand]
    private void NavigateToHome() => CurrentScreen = AppScreen.Home;

    [RelayCommand]
    private void NavigateToEditor() => CurrentScreen = AppScreen.Editor;

    [RelayCommand]
    private void NavigateToController() => CurrentScreen = AppScreen.Controller;

    [RelayCommand]
    private void NavigateToSettings() => CurrentScreen = AppScreen.Settings;

    [RelayCommand]
    private void NavigateToCommunity() => CurrentScreen = AppScreen.Community;

    /// <summary>
    /// Adds a profile from the community library to the list, selects it and saves it locally.
    /// </summary>
    public async Task AddDownloadedProfile(Profile profile)
    {
        Profiles.Add(profile);
        SelectedProfile = profile;
        await _profileService.SaveProfileLocallyAsync(profile);
    }
}
