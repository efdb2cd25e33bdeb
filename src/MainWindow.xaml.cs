/*
 * Shows the main window: it binds to one MainViewModel, replaces the content of ScreenHost with a
 * new view each time CurrentScreen changes, checks once for an app update after loading, and opens
 * the publish, import and export dialogs, which act on the view model's selected profile.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using GSPROController.Services;
using GSPROController.ViewModels;
using GSPROController.Views;

namespace GSPROController
{
    public partial class MainWindow : Window
    {
        private readonly MainViewModel _viewModel = new();
        private readonly UpdateService _updateService = new();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            // PropertyChanged fires only on later changes, so the first screen is shown here
            // directly.
            ShowScreen();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.CurrentScreen))
                ShowScreen();
        }

        /// <summary>
        /// The screen is a logical child of ScreenHost, so it inherits the window's DataContext.
        /// </summary>
        private void ShowScreen()
        {
            // Every change builds a new view instance; Home, and any value without its own case,
            // falls through to HomeView.
            ScreenHost.Content = _viewModel.CurrentScreen switch
            {
                AppScreen.Editor => new EditorView(),
                AppScreen.Controller => new ControllerDiagramView(),
                AppScreen.Settings => new SettingsView(),
                AppScreen.Community => new CommunityView(),
                _ => new HomeView()
            };
        }

        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // CheckForUpdateAsync gives null on any failure, so a missing network only skips it.
            var updateInfo = await _updateService.CheckForUpdateAsync();
            // The update dialog is modal and owned by this window, so it stays above it until
            // closed.
            if (updateInfo != null)
                new UpdateDialog(_updateService, updateInfo) { Owner = this }.ShowDialog();
        }

        private void Publish_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedProfile == null) return;
            new PublishDialog(_viewModel.SelectedProfile) { Owner = this }.ShowDialog();
        }

        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "Profile (*.json)|*.json" };
            // ShowDialog returns a nullable bool, and only an explicit true goes on to import the
            // chosen file.
            if (dialog.ShowDialog(this) == true)
                await _viewModel.ImportProfileAsync(dialog.FileName);
        }

        private async void Export_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel.SelectedProfile == null) return;
            // The suggested name is the profile name plus .json, so a profile named Driver gives
            // Driver.json.
            var dialog = new SaveFileDialog { Filter = "Profile (*.json)|*.json", FileName = _viewModel.SelectedProfile.Name + ".json" };
            if (dialog.ShowDialog(this) == true)
                await _viewModel.ExportProfileAsync(dialog.FileName);
        }
    }
}
