namespace GSPROController.Views
{
    using System.Windows.Controls;

    /// <summary>
    /// View showing the controller button diagram.
    /// </summary>
    public partial class ControllerDiagramView : UserControl
    {
        public ControllerDiagramView()
        {
            // Builds the visual tree declared in the XAML; must run first.
            this.InitializeComponent();
        }
    }
}
