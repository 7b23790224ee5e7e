using System;
using System.Windows.Input;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Shows a message until the user closes it, then runs the callback.
    /// </summary>
    public class MessageOverlayVM : AbstractOverlayVM
    {
        private readonly Action mCallback;

        public MessageOverlayVM(string message, IDisplayManagerInfo info, Action callback = null) : base(info)
        {
            Message = message;
            mCallback = callback;
            CloseCommand = new OverlayCommand(info, x => Close());
        }

        public string Message { get; }
        public ICommand CloseCommand { get; }

        public void Close()
        {
            OnFinished();
            mCallback?.Invoke();
        }
    }
}
