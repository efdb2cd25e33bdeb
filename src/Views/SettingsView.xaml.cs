/*
 * Code-behind for the settings screen. Its only logic is a factory reset, which the view model
 * carries out after the user confirms it.
 */
namespace GSPROController.Views
{
    using System.Windows;
    using System.Windows.Controls;
    using GSPROController.ViewModels;

    /// <summary>
    /// View that provides the user settings screen
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            this.InitializeComponent();
        }

        private async void FactoryReset_Click(object sender, RoutedEventArgs e)
        {
            var confirm = MessageBox.Show(
                "Reset the controller to its factory profiles and settings?",
                "Factory Reset",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // The reset runs only when the user answers Yes and the DataContext is a
            // MainViewModel. Otherwise the click does nothing.
            if (confirm == MessageBoxResult.Yes && this.DataContext is MainViewModel viewModel)
                await viewModel.FactoryResetAsync();
        }
    }
}
