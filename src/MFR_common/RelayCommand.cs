/*
 * Adapts plain delegates to WPF's ICommand so a view model can bind buttons to actions. The
 * factory methods wrap a parameterless or typed action in one delegate that takes an object. The
 * command never raises CanExecuteChanged itself; WPF re-queries CanExecute through
 * CommandManager.RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace MFR_common
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        /// <summary>
        /// Private, so every instance is built through one of the From methods.
        /// </summary>
        private RelayCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            this.execute = execute;
            this.canExecute = canExecute;
        }

        public static RelayCommand From(Action execute)
        {
            return From(execute, null);
        }

        public static RelayCommand From(Action execute, Func<object, bool> canExecute)
        {
            // The command parameter is dropped here; only canExecute sees it.
            return new RelayCommand(p => execute(), canExecute);
        }

        public static RelayCommand From<T>(Action<T> execute)
        {
            // An argument that is not a T makes Execute throw when it casts.
            return new RelayCommand(p => execute((T)p), null);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            // A null canExecute leaves the command always enabled.
            return canExecute == null || canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
