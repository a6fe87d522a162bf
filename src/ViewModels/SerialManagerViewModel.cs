/*
 * Adds nothing to the base view model except writing two welcome lines to its own logger at
 * construction.
 */
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using mibelia.LogBase;
using static System.Net.Mime.MediaTypeNames;

namespace mibelia.ViewModels
{
    public class SerialManagerViewModel : MIBELIAViewModelBase
    {
        public SerialManagerViewModel()
        {
            logger.Info("belteTro VR-Wall management utility\n \n");
            logger.Info("Welcome.\n \n");
        }
    }
}
