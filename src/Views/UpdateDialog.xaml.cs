/*
 * Modal window offering an application update described by an UpdateInfo, showing version text and
 * release notes and driving UpdateService to download and install it. Progress arrives both
 * through an IProgress passed to DownloadAndInstallAsync and through the service's
 * DownloadProgress and UpdateError events, which the constructor subscribes and OnClosed removes.
 * UpdateAccepted records the user's choice for the caller after the dialog closes.
 */
using System;
using System.Linq;
using System.Windows;
using GSPROController.Services;

namespace GSPROController.Views
{
    public partial class UpdateDialog : Window
    {
        private readonly UpdateService _updateService;
        private readonly UpdateInfo _updateInfo;

        /// <summary>
        /// Becomes true as soon as Update is clicked and is not reset if the download then fails.
        /// </summary>
        public bool UpdateAccepted { get; private set; } = false;

        public UpdateDialog(UpdateService updateService, UpdateInfo updateInfo)
        {
            InitializeComponent();

            _updateService = updateService;
            _updateInfo = updateInfo;

            // Display version info
            VersionText.Text = $"v{updateInfo.CurrentVersion} → v{updateInfo.Version}";
            ReleaseNotesText.Text = FormatReleaseNotes(updateInfo.ReleaseNotes);

            // Hook up progress events
            _updateService.DownloadProgress += OnDownloadProgress;
            _updateService.UpdateError += OnUpdateError;

            // If mandatory, hide "Remind Later"
            if (updateInfo.IsMandatory)
            {
                // A mandatory update leaves Update as the only action offered.
                RemindLaterButton.Visibility = Visibility.Collapsed;
            }
        }

        private string FormatReleaseNotes(string notes)
        {
            // Any hyphen anywhere counts as existing bullets, so "Fix\nAdd log-in" is returned
            // unchanged, while "Fix\n\nAdd" becomes "• Fix\n• Add" with blank lines dropped.
            if (!notes.Contains("•") && !notes.Contains("-"))
            {
                // If no bullet points, split by newlines and add bullets
                var lines = notes.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                return string.Join("\n", lines.Select(l => $"• {l.Trim()}"));
            }
            return notes;
        }

        private void OnDownloadProgress(object? sender, int percent)
        {
            // Service events may be raised off the UI thread, so the control updates are
            // marshalled onto the dialog's dispatcher.
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = percent;
                ProgressText.Text = $"Downloading... {percent}%";
            });
        }

        private void OnUpdateError(object? sender, string error)
        {
            Dispatcher.Invoke(() =>
            {
                MessageBox.Show(error, "Update Error", MessageBoxButton.OK, MessageBoxImage.Error);
                ProgressPanel.Visibility = Visibility.Collapsed;
                // Restores both buttons so the user can retry or postpone after an error.
                UpdateButton.IsEnabled = true;
                RemindLaterButton.IsEnabled = true;
            });
        }

        private async void Update_Click(object sender, RoutedEventArgs e)
        {
            UpdateAccepted = true;
            ProgressPanel.Visibility = Visibility.Visible;
            UpdateButton.IsEnabled = false;
            RemindLaterButton.IsEnabled = false;

            // Progress<int> captures the UI context at creation, so this callback already runs on
            // the dialog's thread; at 100 the text switches to the install phase.
            var progress = new Progress<int>(percent =>
            {
                ProgressBar.Value = percent;
                ProgressText.Text = percent < 100 ? $"Downloading... {percent}%" : "Installing update...";
            });

            var success = await _updateService.DownloadAndInstallAsync(_updateInfo, progress);

            // On failure the dialog stays open with the buttons re-enabled; on success nothing
            // here closes it.
            if (!success)
            {
                ProgressPanel.Visibility = Visibility.Collapsed;
                UpdateButton.IsEnabled = true;
                RemindLaterButton.IsEnabled = true;
            }
        }

        private void RemindLater_Click(object sender, RoutedEventArgs e)
        {
            UpdateAccepted = false;
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Detaching stops the longer-lived service from keeping the closed dialog alive and
            // from touching its controls.
            _updateService.DownloadProgress -= OnDownloadProgress;
            _updateService.UpdateError -= OnUpdateError;
            base.OnClosed(e);
        }
    }
}
