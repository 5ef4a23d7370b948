/*
 * Adapts a parameterless action, with an optional enable check, to WPF's ICommand. The command
 * parameter is ignored in both methods.
 */
using System;
using System.Windows.Input;

namespace SerialBridgeSniffer
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute) : this(execute, null) { }

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// With no predicate the command is always enabled. Callers must call
        /// RaiseCanExecuteChanged so that bound controls re-query it.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();
        public void Execute(object parameter) => _execute();
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
