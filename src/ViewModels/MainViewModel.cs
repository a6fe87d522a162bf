/*
 * Writes two welcome lines to its own logger when constructed and otherwise adds no state or
 * properties beyond the base view model.
 */
using System.ComponentModel;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using mibelia.LogBase;
using static System.Net.Mime.MediaTypeNames;

namespace mibelia.ViewModels
{
    public class MainViewModel : MIBELIAViewModelBase, INotifyPropertyChanged
    {
        public MainViewModel()
        {
            logger.Info("belteTro VR-Wall management utility\n\n");
            logger.Info("Welcome.\n\n");
        }

        ~MainViewModel()
        {;}
    };
}
