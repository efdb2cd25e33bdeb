/*
 * Code-behind for a view that lists community-shared profiles fetched through FirebaseService and
 * lets the user filter them by simulator and download one into the local profile list.
 * LoadProfilesAsync caches the full fetch in _allProfiles, and ApplyFilter then projects that
 * cache onto the items control, so changing the filter never refetches. Downloading and the back
 * button both need the MainViewModel, which FindMainViewModel locates from the visual parents or
 * the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GSPROController.Models;
using GSPROController.Services;
using GSPROController.ViewModels;

namespace GSPROController.Views
{
    public partial class CommunityView : UserControl
    {
        private readonly FirebaseService _firebaseService;
        /// <summary>
        /// Unfiltered result of the last successful fetch; starts empty so filtering before any
        /// load yields an empty list rather than a null.
        /// </summary>
        private List<PublishedProfile> _allProfiles = new();

        public CommunityView()
        {
            InitializeComponent();
            _firebaseService = new FirebaseService();
            Loaded += CommunityView_Loaded;
        }

        private async void CommunityView_Loaded(object sender, RoutedEventArgs e)
        {
            await LoadProfilesAsync();
        }

        private async Task LoadProfilesAsync()
        {
            LoadingPanel.Visibility = Visibility.Visible;
            EmptyPanel.Visibility = Visibility.Collapsed;
            // Clearing the source first means a failed fetch leaves an empty list, with the empty
            // panel still collapsed, rather than stale profiles.
            ProfilesItemsControl.ItemsSource = null;

            try
            {
                _allProfiles = await _firebaseService.GetPublishedProfilesAsync();
                ApplyFilter();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to load profiles:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on success and failure alike, so the spinner never stays up after an error
                // dialog.
                LoadingPanel.Visibility = Visibility.Collapsed;
            }
        }

        private void ApplyFilter()
        {
            var filterItem = SimulatorFilter.SelectedItem as ComboBoxItem;
            // A null selection or content gives a null filterText, which falls through to showing
            // every profile.
            var filterText = filterItem?.Content?.ToString();

            IEnumerable<PublishedProfile> filtered = _allProfiles;

            if (!string.IsNullOrEmpty(filterText) && filterText != "All Simulators")
            {
                // Case-insensitive match, so a selected "GSPro" keeps a profile whose Simulator is
                // "gspro".
                filtered = _allProfiles.Where(p =>
                    p.Simulator.Equals(filterText, StringComparison.OrdinalIgnoreCase));
            }

            // Materialised once so the count check and the bound list use the same snapshot of the
            // deferred query.
            var result = filtered.ToList();
            ProfilesItemsControl.ItemsSource = result;
            EmptyPanel.Visibility = result.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SimulatorFilter_Changed(object sender, SelectionChangedEventArgs e)
        {
            // With nothing cached there is nothing to filter; the next load calls ApplyFilter
            // itself with the current selection.
            if (_allProfiles.Count > 0)
            {
                ApplyFilter();
            }
        }

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await LoadProfilesAsync();
        }

        private async void DownloadButton_Click(object sender, RoutedEventArgs e)
        {
            // The template puts the PublishedProfile in the button's Tag; any other sender is
            // ignored silently.
            if (sender is not Button button || button.Tag is not PublishedProfile publishedProfile)
                return;

            var result = MessageBox.Show(
                $"Download '{publishedProfile.Name}' by {publishedProfile.Author}?\n\n" +
                "This will add the profile to your local profiles list.",
                "Download Profile",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (result != MessageBoxResult.Yes)
                return;

            try
            {
                // Get main view model
                var mainViewModel = FindMainViewModel();
                // Without a view model there is nowhere to add the profile, so the download is
                // abandoned without a message.
                if (mainViewModel == null) return;

                // Convert to local profile
                var localProfile = publishedProfile.ToProfile();

                // Modify name slightly to indicate it's a community profile
                localProfile.Name = publishedProfile.Name + " (Downloaded)";

                // Add to profiles
                mainViewModel.AddDownloadedProfile(localProfile);

                // Increment download count on server
                await _firebaseService.IncrementDownloadCountAsync(publishedProfile.Id, publishedProfile.Downloads);
                // The local count is bumped only after the server call returns, so a failed
                // increment goes to the catch without changing what is shown.
                publishedProfile.Downloads++;

                // Refresh the display
                ProfilesItemsControl.Items.Refresh();

                // Reached after the profile was already added locally, so the catch can report a
                // server-side failure even though the copy exists.
                MessageBox.Show(
                    $"Profile '{localProfile.Name}' has been downloaded!\n\n" +
                    "You can find it in your profiles list.",
                    "Success",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to download profile:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            var mainViewModel = FindMainViewModel();
            mainViewModel?.NavigateToHomeCommand.Execute(null);
        }

        private MainViewModel? FindMainViewModel()
        {
            // Walk up the logical tree
            DependencyObject? parent = this.Parent;
            while (parent != null)
            {
                if (parent is FrameworkElement fe && fe.DataContext is MainViewModel vm)
                {
                    return vm;
                }
                // Only FrameworkElement parents are followed; any other kind of parent ends the
                // walk and falls back to the main window.
                parent = (parent as FrameworkElement)?.Parent;
            }

            // Try application main window
            if (Application.Current.MainWindow?.DataContext is MainViewModel mainVm)
            {
                return mainVm;
            }

            return null;
        }
    }
}
