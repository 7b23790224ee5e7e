using System;
using System.Security;
using System.Windows.Input;
using Common;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Asks for a password, and a user name where wanted. The callback gets the password and
    /// user name when the user submits, or null for both when the user cancels.
    /// </summary>
    public class PasswordChangeOverlayVM : AbstractOverlayVM
    {
        private readonly Action<SecureString, string> mCallback;
        private readonly bool mAllowEmpty;
        private SecureString mPassword = new SecureString();
        private SecureString mConfirmation = new SecureString();
        private string mUserName = string.Empty;

        /// <param name="confirmPassword">whether the password is typed twice and must match</param>
        /// <param name="allowEmpty">whether an empty password may be submitted</param>
        public PasswordChangeOverlayVM(IDisplayManagerInfo info, string prompt, bool requestUserName, Action<SecureString, string> callback,
            bool confirmPassword = true, bool allowEmpty = true) : base(info)
        {
            Prompt = prompt;
            RequestUserName = requestUserName;
            ConfirmPassword = confirmPassword;
            mCallback = callback;
            mAllowEmpty = allowEmpty;
            SubmitCommand = new OverlayCommand(info, x => Submit(), () => CanSubmit);
            CancelCommand = new OverlayCommand(info, x => Cancel());
        }

        public ICommand SubmitCommand { get; }
        public ICommand CancelCommand { get; }

        public string Prompt { get; }
        public bool RequestUserName { get; }
        public bool ConfirmPassword { get; }

        public string UserName
        {
            get => mUserName;
            set
            {
                mUserName = value ?? string.Empty;
                OnPropertyChanged(nameof(UserName));
                OnPropertyChanged(nameof(CanSubmit));
            }
        }

        /// <summary>
        /// Set from the password box, which does not bind.
        /// </summary>
        public void SetPassword(SecureString password, bool isConfirmation = false)
        {
            if (isConfirmation)
            {
                mConfirmation = password ?? new SecureString();
            }
            else
            {
                mPassword = password ?? new SecureString();
            }
            OnPropertyChanged(nameof(CanSubmit));
        }

        public override bool IsChanged => mUserName.Length > 0 || mPassword.Length > 0;

        public bool CanSubmit =>
            (!RequestUserName || !string.IsNullOrWhiteSpace(mUserName)) &&
            (mAllowEmpty || mPassword.Length > 0) &&
            (!ConfirmPassword || SecureStringConverter.SecureStringToString(mPassword) == SecureStringConverter.SecureStringToString(mConfirmation));

        public void Submit()
        {
            if (!CanSubmit)
            {
                return;
            }
            OnFinished();
            mCallback?.Invoke(mPassword, RequestUserName ? mUserName : null);
        }

        public void Cancel()
        {
            OnFinished();
            mCallback?.Invoke(null, null);
        }
    }
}
