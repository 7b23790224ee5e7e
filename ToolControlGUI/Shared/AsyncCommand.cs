/*
 * Wraps an asynchronous delegate as a WPF ICommand and routes its failures to an error handler
 * built for the given screen and condition location.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A command whose work is awaited; a failure is shown on the given screen.
    /// </summary>
    public class AsyncCommand : ICommand
    {
        private readonly Func<object, Task> mExecute;
        private readonly Func<bool> mCanExecute;
        private readonly Action<Exception> mErrorHandler;

        public AsyncCommand(Func<object, Task> execute, Func<bool> canExecute, ConditionLocations location, IDisplayManagerInfo info)
        {
            mExecute = execute;
            mCanExecute = canExecute;
            mErrorHandler = info.ErrorHandlerFactory.Create(location);
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// The parameter is ignored. With no predicate the command is always enabled, and WPF asks
        /// again whenever CommandManager suggests a requery.
        /// </summary>
        public bool CanExecute(object parameter) => mCanExecute?.Invoke() ?? true;

        /// <summary>
        /// This is async void because ICommand.Execute returns void. The catch keeps exceptions
        /// from escaping onto the synchronization context, and the caller does not wait for the
        /// work to finish.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                await mExecute(parameter);
            }
            catch (Exception e)
            {
                mErrorHandler(e);
            }
        }
    }
}
