using System;
using System.Windows.Input;

namespace Da
{
    /// <summary>A command of the XER tools' dialogs: an action and when it may run.</summary>
    internal sealed class ToolCommand : ICommand
    {
        private readonly Action execute;
        private readonly Func<bool> canExecute;

        public ToolCommand(Action execute, Func<bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            return canExecute();
        }

        public void Execute(object parameter)
        {
            execute();
        }

        internal void raiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
