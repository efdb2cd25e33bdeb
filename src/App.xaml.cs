using System.Windows;

namespace GSPROController
{
    public partial class App : Application
    {
    }
}
