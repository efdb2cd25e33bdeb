/*
 * Code-behind for the home screen: it loads the XAML layout and, when the website element is
 * clicked, opens the product website.
 */
namespace GSPROController.Views
{
    using System.Diagnostics;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// View that provides the application home screen
    /// </summary>
    public partial class HomeView : UserControl
    {
        public HomeView()
        {
            this.InitializeComponent();
        }

        private void Website_Click(object sender, MouseButtonEventArgs e)
        {
            // UseShellExecute hands the URL to the shell, which opens it in the default browser
            // instead of treating it as a program path.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://product-site.example",
                UseShellExecute = true
            });
        }
    }
}
