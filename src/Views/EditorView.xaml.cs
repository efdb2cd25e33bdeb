/*
 * Code-behind for the editor view: it loads the XAML layout and, when the website element is
 * clicked, opens the product website.
 */
namespace GSPROController.Views
{
    using System.Diagnostics;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// View that provides the editor UI.
    /// </summary>
    public partial class EditorView : UserControl
    {
        public EditorView()
        {
            this.InitializeComponent();
        }

        private void Website_Click(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute lets the shell open the URL in the default browser; without it
            // Process.Start would try to run the URL as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://product-site.example",
                UseShellExecute = true
            });
        }
    }
}
