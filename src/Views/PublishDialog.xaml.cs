/*
 * Modal dialog that gathers an author name, description and category before uploading a profile to
 * the community library. The constructor fills the category list, preselects a category guessed
 * from the profile's fields and pre-fills the author from saved settings. Publishing validates the
 * inputs, saves the author name, converts the profile to a PublishedProfile and sends it through
 * FirebaseService.PublishProfileAsync. On success it sets WasPublished and a true DialogResult,
 * which the opener reads after ShowDialog; on failure it shows the error and re-enables the button
 * so the user can try again.
 */
namespace GSPROController.Views
{
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using GSPROController.Models;
    using GSPROController.Services;

    /// <summary>
    /// Dialog for publishing a profile to the community library.
    /// </summary>
    public partial class PublishDialog : Window
    {
        public Profile? ProfileToPublish { get; }
        /// <summary>
        /// Publishing only goes ahead when the raw text box is not blank, so these trimmed values
        /// are never empty at that point.
        /// </summary>
        public string AuthorName => this.AuthorTextBox.Text.Trim();
        public string Description => this.DescriptionTextBox.Text.Trim();
        /// <summary>
        /// SelectedItem is null when nothing is chosen, so "GSPRO" is the fallback.
        /// </summary>
        public string Category => (this.CategoryComboBox.SelectedItem as string) ?? "GSPRO";
        public bool WasPublished { get; private set; }

        /// <summary>
        /// Order matters for auto-detection, because the first matching entry wins: a profile named
        /// "GSPRO Uneekor" gets "GSPRO".
        /// </summary>
        private static readonly string[] Categories =
        [
            "GSPRO",
            "Bushnell",
            "Foresight",
            "ProTee",
            "Uneekor",
            "Other Software"
        ];

        public PublishDialog(Profile profile)
        {
            this.InitializeComponent();

            this.ProfileToPublish = profile;
            this.ProfileNameText.Text = $"{profile.Name} ({profile.Simulator})";

            // Populate categories
            this.CategoryComboBox.ItemsSource = Categories;

            // Try to auto-detect category from profile
            var detectedCategory = Categories.FirstOrDefault(c =>
                profile.Brand?.Contains(c, StringComparison.OrdinalIgnoreCase) == true ||
                profile.Simulator?.Contains(c, StringComparison.OrdinalIgnoreCase) == true ||
                profile.Name?.Contains(c, StringComparison.OrdinalIgnoreCase) == true);
            // Each category is compared case-insensitively with Brand, Simulator and Name, and a
            // null field counts as no match because null is not equal to true. If nothing matches,
            // "GSPRO" is selected.
            this.CategoryComboBox.SelectedItem = detectedCategory ?? "GSPRO";

            // Load last used author name
            var lastAuthor = Properties.Settings.Default.LastAuthorName;
            // A saved name only replaces the text box when it is non-empty; otherwise the XAML
            // default stays.
            if (!string.IsNullOrEmpty(lastAuthor))
            {
                this.AuthorTextBox.Text = lastAuthor;
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller of ShowDialog that nothing was published.
            this.DialogResult = false;
            this.Close();
        }

        private async void PublishButton_Click(object sender, RoutedEventArgs e)
        {
            // Validate
            if (string.IsNullOrWhiteSpace(this.AuthorTextBox.Text))
            {
                MessageBox.Show("Please enter your name.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Focus goes back to the empty field, and the early return leaves the settings and
                // the button untouched.
                this.AuthorTextBox.Focus();
                return;
            }

            if (string.IsNullOrWhiteSpace(this.DescriptionTextBox.Text))
            {
                MessageBox.Show("Please enter a description.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                this.DescriptionTextBox.Focus();
                return;
            }

            // Save author name for next time
            Properties.Settings.Default.LastAuthorName = this.AuthorName;
            // The name is saved before the network call, so it is remembered even if publishing
            // fails.
            Properties.Settings.Default.Save();

            // Disable button and show progress
            this.PublishButton.IsEnabled = false;
            // The button is disabled while the await is pending so a second click cannot start a
            // duplicate publish.
            this.PublishButton.Content = "Publishing...";

            try
            {
                var firebaseService = new FirebaseService();
                // ProfileToPublish is always set from the constructor's non-null argument, so the
                // null-forgiving operator holds.
                var publishedProfile = PublishedProfile.FromProfile(
                    this.ProfileToPublish!,
                    this.AuthorName,
                    this.Description,
                    this.Category);

                // A failure comes back either as success false with an error message or as a
                // thrown exception. Both paths show a message and restore the button.
                var (success, documentId, error) = await firebaseService.PublishProfileAsync(publishedProfile);

                if (success)
                {
                    // The flag is set before the message box so it is already true when the caller
                    // checks it.
                    this.WasPublished = true;
                    MessageBox.Show(
                        "Profile published successfully!\n\n" +
                        "Your profile is now available for the community to download.",
                        "Success",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);

                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    MessageBox.Show(
                        $"Failed to publish profile:\n\n{error}",
                        "Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    this.PublishButton.IsEnabled = true;
                    // The original label is restored so the user can fix the problem and retry.
                    this.PublishButton.Content = "🚀 Publish";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"An error occurred:\n\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                // Same recovery as a failed result, so an exception never leaves the dialog stuck
                // on "Publishing...".
                this.PublishButton.IsEnabled = true;
                this.PublishButton.Content = "🚀 Publish";
            }
        }
    }
}
