using System.Windows;
using System.Windows.Controls;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Shows a <see cref="PasswordChangeOverlayVM"/>. A password box does not bind, so its text is
    /// handed to the view model on every change.
    /// </summary>
    public partial class PasswordChangeOverlayView : UserControl
    {
        public PasswordChangeOverlayView()
        {
            InitializeComponent();
            // One view may be reused for the next overlay; its boxes start empty for that one.
            DataContextChanged += (s, e) =>
            {
                Password.Clear();
                Confirmation.Clear();
            };
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e) =>
            (DataContext as PasswordChangeOverlayVM)?.SetPassword(((PasswordBox)sender).SecurePassword, sender == Confirmation);
    }
}
