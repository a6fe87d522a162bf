/*
 * Adapts an execute action and an optional predicate to ICommand; without a predicate the command
 * can always execute. RaiseCanExecuteChanged makes bound controls query CanExecute again after the
 * state it reads has changed.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace mibelia.ViewModels
{
    public class DelegateCommand<T> : ICommand where T : class
    {
        private readonly Predicate<T> _canExecute;
        private readonly Action<T> _execute;

        public DelegateCommand(Action<T> execute) : this(execute, null)
        {
        }

        public DelegateCommand(Action<T> execute, Predicate<T> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            if (_canExecute == null)
                return true;

            // The cast throws InvalidCastException when the parameter is not a T, here and in
            // Execute; a null parameter passes through to the delegate.
            return _canExecute((T)parameter);
        }

        public void Execute(object parameter)
        {
            _execute((T)parameter);
        }

        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            if (Application.Current != null)
            {
                // Invoke runs the handlers synchronously on the UI thread, so a background caller
                // waits until they finish; with no Application nothing is raised at all.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    CanExecuteChanged?.Invoke(this, EventArgs.Empty);
                    CommandManager.InvalidateRequerySuggested();
                });
            }
        }
    }
}
