/*
 * Runs overlay view models inside a shared Screen host and checks what the host shows after each
 * command. Each test launches an overlay and runs its commands as a button press would. It then
 * reads screen.Overlay to see which overlay replaced it, if any.
 */
using System;
using System.Security;
using Common;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using Xunit;
using Screen = BackEnd.Tests.ServiceConfig.OverlayTests.Screen;

namespace BackEnd.Tests.Views
{
    public class OverlayButtonTests
    {
        /// <summary>
        /// SecureString has no constructor that takes a string, so the text is appended one
        /// character at a time; an empty text gives an empty SecureString.
        /// </summary>
        private static SecureString Secure(string text)
        {
            var s = new SecureString();
            foreach (var c in text)
            {
                s.AppendChar(c);
            }
            return s;
        }

        [Fact]
        public void DialogButtonAnswersAndCloses_AndItsFailingCallbackIsShownAsAMessage()
        {
            var screen = new Screen();
            // The answer callback throws, so the test can check that its exception message reaches
            // the user as a message overlay in place of the dialog.
            new DialogOverlayVM("sure?", screen, answer => throw new InvalidOperationException($"answered {answer}")).Launch();

            ((DialogOverlayVM)screen.Overlay.CurrentOverlay).AnswerCommand.Execute(false);

            var message = Assert.IsType<MessageOverlayVM>(screen.Overlay.CurrentOverlay);
            Assert.Equal("answered False", message.Message);
            message.CloseCommand.Execute(null);
            Assert.False(screen.Overlay.IsOverlayShowing());
        }

        [Fact]
        public void PasswordOkButton_StaysOffUntilTheConfirmationMatches_ThenHandsThePasswordOn()
        {
            var screen = new Screen();
            string submitted = null;
            var overlay = new PasswordChangeOverlayVM(screen, "new password", false, (p, u) => submitted = SecureStringConverter.SecureStringToString(p));
            overlay.Launch();

            overlay.SetPassword(Secure("s3cret"));
            // A confirmation one character short of the password must leave the submit button
            // disabled.
            overlay.SetPassword(Secure("s3cre"), isConfirmation: true);
            Assert.False(overlay.SubmitCommand.CanExecute(null));

            overlay.SetPassword(Secure("s3cret"), isConfirmation: true);
            Assert.True(overlay.SubmitCommand.CanExecute(null));
            overlay.SubmitCommand.Execute(null);

            // The callback receives the password as a SecureString, and the converter turns it
            // back into plain text so the test can compare it.
            Assert.Equal("s3cret", submitted);
            Assert.False(screen.Overlay.IsOverlayShowing());
        }
    }
}
