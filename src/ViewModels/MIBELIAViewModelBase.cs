/*
 * Supplies the change notification, lock object and logger that the view models here inherit.
 * Derived setters write their fields under _locker and call OnPropertyChanged either inside or
 * after the lock. Each instance has its own lock object, so two view models never block each
 * other.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using mibelia.LogBase;

namespace mibelia.ViewModels
{
    public abstract class MIBELIAViewModelBase : INotifyPropertyChanged
    {
        protected readonly object _locker = new object();

        private string _LabelText;

        // Logger instance
        public Logger logger = new Logger();

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, e);
        }

        public Logger LoggerProperty
        {
            get { return logger; }
        }

        public string LabelText
        {
            get { return _LabelText; }
            set
            {
                lock (_locker)
                {
                    _LabelText = value;
                }
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(LabelText)));
            }
        }
    }
}
