/*
 * Defines the states a diagnostics check moves through and the check itself, which runs a supplied
 * delegate on a thread-pool thread and publishes the outcome through change-notified properties.
 * ResetTestResults returns a check to NotRun with no result. RunTest moves it to Running, then to
 * TestPassed or TestFailed, and logs the final state and result.
 */
using System;
using System.Threading.Tasks;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Diagnostics
{
    public enum DiagnosticsTestStateValues
    {
        NotRun,
        Running,
        TestPassed,
        TestFailed,
    }

    /// <summary>
    /// One named check of the diagnostics page. The check runs in the background and passes
    /// when it reports no error or success.
    /// </summary>
    public class DiagnosticTest : NotifyPropertyChangedBase
    {
        private readonly Func<ConditionInfo> mTest;
        /// <summary>
        /// NotRun is the enum's first value and so its default, which means a new check starts in
        /// NotRun without being set.
        /// </summary>
        private DiagnosticsTestStateValues mCurrentState;
        private string mResult;

        public DiagnosticTest(string name, Func<ConditionInfo> test)
        {
            Name = name;
            mTest = test;
        }

        public string Name { get; }

        public DiagnosticsTestStateValues CurrentState
        {
            get => mCurrentState;
            private set
            {
                mCurrentState = value;
                OnPropertyChanged(nameof(CurrentState));
            }
        }

        /// <summary>
        /// What the last run reported.
        /// </summary>
        public string Result
        {
            get => mResult;
            private set
            {
                mResult = value;
                OnPropertyChanged(nameof(Result));
            }
        }

        public void ResetTestResults()
        {
            CurrentState = DiagnosticsTestStateValues.NotRun;
            Result = null;
        }

        /// <summary>
        /// A check that throws fails with the exception's message.
        /// </summary>
        public async Task RunTest()
        {
            CurrentState = DiagnosticsTestStateValues.Running;
            try
            {
                // Task.Run keeps the check off the calling thread; an exception the delegate
                // throws comes back at the await and lands in the catch below.
                var condition = await Task.Run(mTest);
                Result = condition.ShortDisplay;
                // Only NoError and Success pass, and any other code fails the check. Result is set
                // before CurrentState, so anything reacting to the final state already sees the
                // matching text.
                CurrentState = condition.Condition == ConditionCodes.NoError || condition.Condition == ConditionCodes.Success ? DiagnosticsTestStateValues.TestPassed : DiagnosticsTestStateValues.TestFailed;
            }
            catch (Exception e)
            {
                Log.Write(Log.Type.ERROR, $"{Name}: {e}");
                Result = e.Message;
                CurrentState = DiagnosticsTestStateValues.TestFailed;
            }
            // This runs after both paths, so a failure writes two log lines: first the full
            // exception as an error, then this summary.
            Log.Write($"{Name}: {CurrentState} {Result}");
        }
    }
}
