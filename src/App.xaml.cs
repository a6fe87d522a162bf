using System.Windows;

namespace mibelia
{
    /// <summary>
    /// The start of the program: App.xaml opens MainWindow as the main window.
    /// </summary>
    public partial class App : Application
    {
    }
}
