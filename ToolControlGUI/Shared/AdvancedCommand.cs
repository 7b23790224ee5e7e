using System;
using System.Windows.Input;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A command run on the calling thread whose exceptions go to an error handler instead of
    /// the caller.
    /// </summary>
    public class AdvancedCommand : ICommand
    {
        private readonly Action<Exception> mErrorHandler;
        private readonly bool mRefreshCommandsAfterExecute;

        /// <param name="refreshCommandsAfterExecute">whether every command's CanExecute is
        /// queried again once this one has run, for commands whose state it changes</param>
        public AdvancedCommand(IErrorHandlerFactory errorHandlerFactory, ConditionLocations location, HandlerType? handlerType = null, bool refreshCommandsAfterExecute = false)
        {
            mErrorHandler = errorHandlerFactory.Create(location, handlerType);
            mRefreshCommandsAfterExecute = refreshCommandsAfterExecute;
        }

        public Func<object, bool> CanExecuteDelegate { get; set; }
        public Action<object> ExecuteDelegate { get; set; }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => CanExecuteDelegate?.Invoke(parameter) ?? true;

        public void Execute(object parameter)
        {
            try
            {
                ExecuteDelegate?.Invoke(parameter);
            }
            catch (Exception e)
            {
                mErrorHandler(e);
            }
            if (mRefreshCommandsAfterExecute)
            {
                ThreadHelper.RefreshCommandCanExecute();
            }
        }
    }
}
