using System;
using System.Windows.Input;
using Common;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// A button of an overlay. Overlays have no condition location of their own, so a failure (of
    /// the callback the button runs, mostly) is logged and its message shown on the screen.
    /// </summary>
    public class OverlayCommand : ICommand
    {
        private readonly IDisplayManagerInfo mInfo;
        private readonly Action<object> mExecute;
        private readonly Func<bool> mCanExecute;

        public OverlayCommand(IDisplayManagerInfo info, Action<object> execute, Func<bool> canExecute = null)
        {
            mInfo = info;
            mExecute = execute;
            mCanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => mCanExecute?.Invoke() ?? true;

        public void Execute(object parameter)
        {
            try
            {
                mExecute(parameter);
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, $"{mInfo.SystemIdentifier}: {e}");
                new MessageOverlayVM(e.Message, mInfo).Launch();
            }
        }
    }
}
