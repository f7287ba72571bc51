/*
 * Wraps an execute delegate and an optional predicate as a WPF ICommand for buttons and menus.
 */
using System;
using System.Windows.Input;

namespace MYLibrary.Bindings.Commands
{
    /// <summary>
    /// A command that runs a delegate; WPF asks CanExecute again whenever CommandManager suggests a requery.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute_;
        private readonly Predicate<object> canExecute_;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            execute_ = execute ?? throw new ArgumentNullException(nameof(execute));
            canExecute_ = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Handlers attach to the static RequerySuggested, so a change WPF does not see is
            // picked up only on the next input or after CommandManager.InvalidateRequerySuggested.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // Without a predicate the command can always execute.
            return canExecute_ == null || canExecute_(parameter);
        }

        public void Execute(object parameter)
        {
            execute_(parameter);
        }
    }
}
