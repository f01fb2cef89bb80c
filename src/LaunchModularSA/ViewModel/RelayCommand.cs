using System;
using System.Windows.Input;

namespace LaunchModularSA.ViewModel
{
    /// <summary>
    /// A command that relays its work to an action, enabled while its condition holds.
    /// </summary>
    internal class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>Raised when WPF re-evaluates the commands' conditions.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }

    /// <summary>
    /// A command that relays its work, with the command parameter, to an action.
    /// </summary>
    internal class RelayCommandWithParameter : ICommand
    {
        private readonly Action<object> _execute;

        public RelayCommandWithParameter(Action<object> execute)
        {
            _execute = execute;
        }

        /// <summary>Raised when WPF re-evaluates the commands' conditions.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
