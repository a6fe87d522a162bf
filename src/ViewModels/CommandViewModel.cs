/*
 * Keeps a bindable port list and logs two welcome lines to its own logger at construction. The
 * PortList setter replaces the reference under _locker, then raises PropertyChanged outside the
 * lock.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace mibelia.ViewModels
{
    public class CommandViewModel : MIBELIAViewModelBase
    {
        private List<string> _PortList;

        public CommandViewModel()
        {
            logger.Info("belteTro VR-Wall management utility\n\n");
            logger.Info("Welcome.\n\n");
        }

        public List<string> PortList
        {
            get { return _PortList; }
            set
            {
                lock (_locker)
                {
                    _PortList = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs(""));
            }
        }
    }
}
