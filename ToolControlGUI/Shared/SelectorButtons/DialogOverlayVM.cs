using System;
using System.Windows.Input;
using ToolControlSystem.LocalizedText;

namespace ToolControlGUI.Shared.SelectorButtons
{
    /// <summary>
    /// The pair of buttons a dialog offers when it is not given its own texts.
    /// </summary>
    public enum DialogOverlayOptions
    {
        OkCancel,
        YesNo,
    }

    /// <summary>
    /// Asks the user a question with two answers and hands the answer (true for the first
    /// button) to the callback once the dialog has closed.
    /// </summary>
    public class DialogOverlayVM : AbstractOverlayVM
    {
        private readonly Action<bool> mCallback;

        /// <param name="trueText">text of the button answering true; null for the options' own</param>
        /// <param name="falseText">text of the button answering false; null for the options' own</param>
        /// <param name="canCancel">whether dismissing the dialog answers false; off where false
        /// is a choice of its own</param>
        public DialogOverlayVM(string message, IDisplayManagerInfo info, Action<bool> callback, string trueText = null, string falseText = null,
            DialogOverlayOptions options = DialogOverlayOptions.OkCancel, bool canCancel = true) : base(info)
        {
            Message = message;
            mCallback = callback;
            TrueText = trueText;
            FalseText = falseText;
            Options = options;
            CanCancel = canCancel;
            AnswerCommand = new OverlayCommand(info, x => Answer((bool)x));
        }

        public string Message { get; }
        public string TrueText { get; }
        public string FalseText { get; }
        public DialogOverlayOptions Options { get; }
        public bool CanCancel { get; }
        /// <summary>
        /// Its parameter is the answer, a bool.
        /// </summary>
        public ICommand AnswerCommand { get; }

        public void Answer(bool answer)
        {
            OnFinished();
            mCallback?.Invoke(answer);
        }

        public void Cancel()
        {
            if (CanCancel)
            {
                Answer(false);
            }
        }
    }

    public static class DialogOverlayVMFactory
    {
        /// <summary>
        /// An "are you sure?" dialog with the given buttons.
        /// </summary>
        public static DialogOverlayVM Create(DialogOverlayOptions options, IDisplayManagerInfo info, Action<bool> callback) =>
            new DialogOverlayVM(GUIStrings.AreYouSure, info, callback, options: options);
    }
}
