/*
 * Wraps an Action and an optional Func<bool> as an ICommand. Both calls ignore the command
 * parameter. CanExecuteChanged fires only when the owner calls RaiseCanExecuteChanged after the
 * predicate's inputs change.
 */
using System;
using System.Windows.Input;

namespace Intel.My.MVVM
{
    /// <summary>
    /// A command that runs a delegate; it can run whenever its optional predicate allows it.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }

        public void RaiseCanExecuteChanged()
        {
            // Copying the handler first means a handler removed on another thread between the
            // check and the call cannot cause a null call.
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
