/*
 * Tests the GUI overlay stack that each screen owns through its OverlayManager. A dialog launched
 * over a process message covers it and uncovers it again when answered. A dialog can refuse to be
 * cancelled. A password typed into an overlay marks the screen changed. An overlay whose
 * activation throws is taken off again. Errors handled through the screen's ErrorHandlerFactory
 * show as message overlays unless the handler type is DisplayNone. A further test checks the
 * change notifications ObservableCollectionRange raises when an item is replaced in place.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Security;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlSystem;
using ToolControlSystem.Enums;
using Xunit;

namespace BackEnd.Tests.ServiceConfig
{
    public class OverlayTests
    {
        /// <summary>A screen with an error handler factory and an overlay manager of its own.</summary>
        internal class Screen : IDisplayManagerInfo
        {
            public Screen()
            {
                // The factory receives the screen itself, and Auto is its default handler type. A
                // handler created without a type argument therefore shows errors on this screen's
                // overlay.
                ErrorHandlerFactory = new ErrorHandlerFactory(this, HandlerType.Auto);
                Overlay = new OverlayManager(this);
            }

            public IErrorHandlerFactory ErrorHandlerFactory { get; }
            public OverlayManager Overlay { get; }
            public string SystemIdentifier => "test";
        }

        /// <summary>
        /// Activate always throws, to show that Launch does not leave a failed overlay showing.
        /// </summary>
        private class FailingOverlay : AbstractOverlayVM
        {
            public FailingOverlay(IDisplayManagerInfo info) : base(info) { }
            public override void Activate() => throw new InvalidOperationException();
        }

        [Fact]
        public void DialogOverProcessOverlay_AnswerClosesItBeforeCallback_AndUncoversProcess()
        {
            var screen = new Screen();
            var process = new MessageOverlayVM("creating", screen);
            process.Launch();
            AbstractOverlayVM shownInCallback = null;
            // The callback records which overlay is current at the moment it runs.
            var dialog = new DialogOverlayVM("sure?", screen, answer => shownInCallback = screen.Overlay.CurrentOverlay);
            dialog.Launch();

            Assert.Same(dialog, screen.Overlay.CurrentOverlay);
            // With the dialog ignored, an overlay still shows, because the process message is
            // still underneath.
            Assert.True(screen.Overlay.IsOverlayShowing(ignoredOverlay: dialog));

            // The answer removes the dialog before calling back, so the callback sees the process
            // overlay on top.
            dialog.Answer(true);

            Assert.Same(process, shownInCallback);
            process.Close();
            Assert.False(screen.Overlay.IsOverlayShowing());
        }

        [Fact]
        public void DialogThatCannotBeCancelled_IgnoresCancel()
        {
            var screen = new Screen();
            var answers = new List<bool>();
            // Unlike the dialog in the test above, this one is built with false as its last
            // argument. Cancel then neither calls back nor closes it.
            var dialog = new DialogOverlayVM("login type", screen, answers.Add, "SQL", "Windows", DialogOverlayOptions.YesNo, false);
            dialog.Launch();

            dialog.Cancel();

            Assert.Empty(answers);
            Assert.Same(dialog, screen.Overlay.CurrentOverlay);
        }

        [Fact]
        public void PasswordTypedInOverlay_CountsAsUnsavedChange()
        {
            var screen = new Screen();
            var overlay = new PasswordChangeOverlayVM(screen, "new password", false, (p, u) => { });
            overlay.Launch();
            // Launching alone is not a change.
            Assert.False(screen.Overlay.IsChanged);

            var password = new SecureString();
            password.AppendChar('x');
            // One password entry already counts as an unsaved change, but submitting also needs a
            // matching confirmation.
            overlay.SetPassword(password);

            Assert.True(screen.Overlay.IsChanged);
            Assert.False(overlay.CanSubmit);
            // Copy gives a second SecureString holding the same character, so the confirmation
            // matches.
            overlay.SetPassword(password.Copy(), isConfirmation: true);
            Assert.True(overlay.CanSubmit);
        }

        [Fact]
        public void OverlayWhoseActivationFails_IsTakenOffAgain()
        {
            var screen = new Screen();

            // Launch rethrows the activation exception.
            Assert.Throws<InvalidOperationException>(() => new FailingOverlay(screen).Launch());

            Assert.False(screen.Overlay.IsOverlayShowing());
        }

        [Fact]
        public void HandledError_IsShownAsMessage_UnlessDisplayNone()
        {
            var screen = new Screen();
            var error = new ToolControlException(new ConditionInfo(ConditionCodes.DBConnectionFailure, ConditionLocations.DatabaseVM_TestDatabaseCommand));

            // Create returns the handler delegate. With DisplayNone, the error is not shown as an
            // overlay.
            screen.ErrorHandlerFactory.Create(ConditionLocations.DatabaseVM_TestDatabaseCommand, HandlerType.DisplayNone)(error);
            Assert.False(screen.Overlay.IsOverlayShowing());

            // Without a type argument the factory's default applies, and the error's ShortDisplay
            // text is shown in a message overlay.
            screen.ErrorHandlerFactory.Create(ConditionLocations.DatabaseVM_TestDatabaseCommand)(error);
            var message = Assert.IsType<MessageOverlayVM>(screen.Overlay.CurrentOverlay);
            Assert.Equal(error.Condition.ShortDisplay, message.Message);
        }

        [Fact]
        public void ReplacingNewestStatusMessage_RaisesOneResetAndNoCountChange()
        {
            var messages = new ObservableCollectionRange<string> { "older" };
            // The newest status message sits at index 0.
            messages.Insert(0, "Importing 10/20");
            var events = new List<NotifyCollectionChangedAction>();
            var properties = new List<string>();
            // PropertyChanged on ObservableCollection is protected, so it is reached through the
            // INotifyPropertyChanged interface.
            messages.CollectionChanged += (s, e) => events.Add(e.Action);
            ((INotifyPropertyChanged)messages).PropertyChanged += (s, e) => properties.Add(e.PropertyName);

            // The item is replaced in place and the count stays 2. The collection raises a single
            // Reset and no Count property change.
            messages.ModifyCollection(items => items[0] = "Importing 20/20", true, false);

            Assert.Equal(new[] { "Importing 20/20", "older" }, messages);
            Assert.Equal(NotifyCollectionChangedAction.Reset, Assert.Single(events));
            Assert.DoesNotContain("Count", properties);
        }
    }
}
