/*
 * Gives the Control view model the ViewSonic link, stored in mibeliaToViewsonic without change
 * notification, and a ReadTimeout kept in the configuration rather than here.
 */
using System.ComponentModel;

namespace mibelia.ViewModels
{
    /// <summary>
    /// The Control view's model for ViewSonic walls; it shares the base's Control view.
    /// </summary>
    public class DirectWallControlViewModel_Viewsonic : DirectWallControlViewModel
    {
        public MIBELIAToViewsonic MibeliaToViewsonic
        {
            get { return mibeliaToViewsonic; }
            set { mibeliaToViewsonic = value; }
        }

        public int ReadTimeout
        {
            get { return (MIBELIAConfig != null) ? MIBELIAConfig.ReadTimeout : 0; }
            set
            {
                lock (_locker)
                {
                    if (MIBELIAConfig != null)
                    {
                        MIBELIAConfig.ReadTimeout = value;

                        // Raised while _locker is still held and only after the configuration
                        // holds the new value, so a handler re-reading ReadTimeout gets it.
                        OnPropertyChanged(new PropertyChangedEventArgs(nameof(ReadTimeout)));
                    }
                }
            }
        }
    }
}
