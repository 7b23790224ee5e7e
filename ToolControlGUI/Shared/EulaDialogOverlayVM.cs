using System;
using System.IO;
using System.Windows.Input;
using Common;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Asks the user to accept the licence agreement. Acceptance is recorded in the given file,
    /// whose presence later means the agreement was accepted; declining runs the callback.
    /// </summary>
    public class EulaDialogOverlayVM : AbstractOverlayVM
    {
        private readonly string mAcceptanceFile;
        private readonly Action mOnDeclined;

        public EulaDialogOverlayVM(IDisplayManagerInfo info, string acceptanceFile, Action onDeclined) : base(info)
        {
            mAcceptanceFile = acceptanceFile;
            mOnDeclined = onDeclined;
            AcceptCommand = new OverlayCommand(info, x => Accept());
            DeclineCommand = new OverlayCommand(info, x => Decline());
        }

        public ICommand AcceptCommand { get; }
        public ICommand DeclineCommand { get; }

        public void Accept()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(mAcceptanceFile));
            File.WriteAllText(mAcceptanceFile, $"Accepted by {Environment.UserDomainName}\\{Environment.UserName} at {DateTime.UtcNow:o}");
            Log.Write("EULA accepted");
            OnFinished();
        }

        public void Decline()
        {
            Log.Write("EULA declined");
            OnFinished();
            mOnDeclined?.Invoke();
        }
    }
}
