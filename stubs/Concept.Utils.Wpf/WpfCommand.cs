// Stand-in for the Concept HMI framework (Concept.Utils.Wpf): WpfCommand, an ICommand whose work and
// availability are given by event handlers.
using System;
using System.Windows.Input;

namespace Concept.Utils.Wpf
{
    /// <summary>
    /// A command that raises Executed with the command parameter as its Value. It can execute
    /// unless a CanExecuteChecking handler sets CanExecute to false; WPF asks again whenever its
    /// CommandManager suggests it (focus, input).
    /// </summary>
    public class WpfCommand : ICommand
    {
        public event EventHandler<EventArgs<object>> Executed;

        public event EventHandler<CanExecuteCheckingEventArgs> CanExecuteChecking;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            var args = new CanExecuteCheckingEventArgs(parameter);
            CanExecuteChecking?.Invoke(this, args);
            return args.CanExecute;
        }

        public void Execute(object parameter)
        {
            Executed?.Invoke(this, new EventArgs<object>(parameter));
        }
    }

    /// <summary>
    /// Asks whether a WpfCommand can execute with Parameter; CanExecute starts true.
    /// </summary>
    public class CanExecuteCheckingEventArgs : EventArgs
    {
        public CanExecuteCheckingEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        public object Parameter { get; }

        public bool CanExecute { get; set; } = true;
    }
}
