/*
 * Adapts a single parameterless action to WPF's ICommand interface. Whether the command can run is
 * fixed when the handler is constructed.
 */
namespace GUILib
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    public class CommandHandler : ICommand
    {
        private readonly Action __Action;

        private readonly bool __CanExecute;

        public CommandHandler(Action action, bool canExecute)
        {
            __Action = action;
            __CanExecute = canExecute;
            if (this.CanExecuteChanged != null)
            {
                this.CanExecuteChanged(null, null);
            }
        }

        public event System.EventHandler CanExecuteChanged;

        /// <summary>
        /// Ignores the parameter and returns the flag captured at construction, so enabled state
        /// never changes afterwards.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            return __CanExecute;
        }

        /// <summary>
        /// The command parameter is ignored, and the stored action is invoked directly.
        /// </summary>
        public void Execute(object parameter)
        {
            __Action();
        }
    }
}
