namespace GSPROController.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// View that provides the user settings screen
    /// </summary>
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            // Builds the visual tree declared in the XAML; must run first.
            this.InitializeComponent();
        }
    }
}
