/*
 * A command that hides the UIElement passed as its parameter with Visibility.Hidden; it can always
 * execute, and CanExecuteChanged subscriptions are forwarded to CommandManager.RequerySuggested.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Rain
{
    public class HideCommand : ICommand
    {
        public bool CanExecute(object parameter)
        {
            return true;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // A null or non-UIElement parameter throws here and is swallowed, so the command then
            // does nothing.
            try
            {
                (parameter as UIElement).Visibility = Visibility.Hidden;
            }
            catch { }
        }
    }
}
