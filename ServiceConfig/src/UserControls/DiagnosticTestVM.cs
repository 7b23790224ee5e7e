/*
 * Backs the diagnostics screen, which runs an ordered list of checks and shows a result for each:
 * license, database, service running, and a service-port and streaming-port check for each enabled
 * transport. The list is built from preferences in the constructor and rebuilt when
 * PreferencesChanged receives null. StartTestCommand resets every test, then runs the tests one at
 * a time asynchronously and stops at the first failure. Running blocks a second start while tests
 * are in progress. Each check is a static function that returns a ConditionInfo describing the
 * outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Common;
using ToolControlGUI;
using ToolControlGUI.Diagnostics;
using ToolControlGUI.ServiceInterface;
using ToolControlGUI.Shared;
using ToolControlOperations;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Service_Config.UserControls
{
    public class DiagnosticTestVM : NotifyPropertyChangedBase, IServiceConfigDetailsVM
    {
        #region Factory Fields

        private readonly IServiceConfigScreenManager mManager;
        private bool mRunning;
        private bool mIsChanged;

        /// <summary>
        /// Raises change notification on every set; CanExecuteRunTests reads this to block
        /// restarts.
        /// </summary>
        public bool Running
        {
            get { return mRunning; }
            set { mRunning = value; OnPropertyChanged(nameof(Running)); }
        }

        #endregion Factory Fields

        #region Public Properties (has backing field)
        public IServiceConfigScreenManager Manager => mManager;
        public string TitleText { get; } = GUIStrings.Diagnostics;
        public List<DiagnosticTest> TestList { get; }

        #endregion Public Properties

        #region commands
        public ICommand StartTestCommand { get; }
        public ICommand DoneCommand { get; }
        #endregion commands

        #region changes
        public bool IsChanged
        {
            get { return mIsChanged; }
            set { mIsChanged = value; OnPropertyChanged(nameof(IsChanged)); }
        }
        #endregion changes

        /// <summary>
        /// Always true, so a run stops at the first test whose state is TestFailed.
        /// </summary>
        private readonly bool mStopAtFailure = true;

        #region Constructor

        public DiagnosticTestVM(IServiceConfigScreenManager mgr)
        {
            mManager = mgr;
            TestList = new List<DiagnosticTest>();
            RefreshTestList();

            StartTestCommand = new AsyncCommand(x => RunTestsAsync(), CanExecuteRunTests, ConditionLocations.DiagnosticTestVM_StartTestCmdExecuted, mManager);

            // CanExecute always returns false and the execute body is empty, so this command never
            // does anything.
            DoneCommand = new AdvancedCommand(mgr.ErrorHandlerFactory, ConditionLocations.DiagnosticTestVM_DoneCmdExecuted)
            {
                CanExecuteDelegate = x => false,
                ExecuteDelegate = x => { },
            };
        }

        #endregion Constructor

        #region Public Methods 

        public void PreferencesChanged(string propertyName)
        {
            // Only a null property name rebuilds the list; a change to any named property leaves
            // it as it is.
            if (propertyName == null)
                RefreshTestList();
        }

        #endregion Public Methods

        #region Private Methods

        private void RefreshTestList()
        {
            // The list is cleared in place and the same instance is refilled. If Preferences is
            // null it stays empty.
            TestList.Clear();
            if (mManager.Preferences != null)
            {
                // general
                TestList.Add(new DiagnosticTest(GUIStrings.License, LicenseCheckTest));
                TestList.Add(new DiagnosticTest(GUIStrings.Database, () => DbConnectTest(mManager)));
                TestList.Add(new DiagnosticTest(GUIStrings.ServiceRunning, ServiceRunningTest));

                // When config files override the service model, only the three general tests are
                // added. Otherwise each enabled transport adds two tests, so with TCP and HTTPS
                // both enabled the list holds seven.
                if (!mManager.Preferences.IsServiceModelOverriddenByConfigFiles)
                {
                    // tcp
                    if (mManager.Preferences.IsTcpServiceEnabled)
                    {
                        TestList.Add(new DiagnosticTest(GUIStrings.ServiceConnection + ": " + GUIStrings.Tcp, () => ServicePortTest(mManager.Preferences, false)));
                        TestList.Add(new DiagnosticTest(GUIStrings.StreamingPort + ": " + GUIStrings.Tcp, () => StreamServicePortTest(mManager.Preferences, false)));
                    }
                    // https
                    if (mManager.Preferences.IsHttpsServiceEnabled)
                    {
                        TestList.Add(new DiagnosticTest(GUIStrings.ServiceConnection + ": " + GUIStrings.Https, () => ServicePortTest(mManager.Preferences, true)));
                        TestList.Add(new DiagnosticTest(GUIStrings.StreamingPort + ": " + GUIStrings.Https, () => StreamServicePortTest(mManager.Preferences, true)));
                    }
                }
            }
        }
        private async Task RunTestsAsync()
        {
            try
            {
                Log.Write("User input");

                Running = true;
                // reset the tests
                foreach (var x in TestList)
                    x.ResetTestResults();

                // Tests run in list order. For example, if the database test fails, the
                // service-running and port tests stay in their reset state.
                foreach (var test in TestList)
                {
                    await test.RunTest();
                    if (mStopAtFailure && (test.CurrentState == DiagnosticsTestStateValues.TestFailed))
                        break;
                }
            }
            finally
            {
                // Running is cleared even if a test throws, and commands are asked to re-query
                // CanExecute so the start button becomes usable again.
                Running = false;
                ThreadHelper.RefreshCommandCanExecute();
            }
        }

        private bool CanExecuteRunTests() => !Running;
        private static ConditionInfo LicenseCheckTest()
        {
            // A missing license file returns NoLicenseFileFound. Otherwise the file is read as XML
            // and checked against this machine's installation id, and the resulting code is
            // wrapped in a ConditionInfo.
            var licFileLocator = new FileTypesLocator(FileTypes.LicensePath_V9_0_6_5, false);
            var exists = File.Exists(licFileLocator.FullPath);
            if (exists)
            {
                var lic = XmlReaderSafe.ReadFromXmlFile<LicenseInfo>(licFileLocator.FullPath);
                var instId = LicensingHelper.GetInstallationId(true);
                var licStatus = LicensingHelper.LicenseValidationCheck(lic, instId);
                return new ConditionInfo(licStatus, ConditionLocations.ServiceInitializationMgr_InitializeDbConnection);
            }
            
            return new ConditionInfo(ConditionCodes.NoLicenseFileFound, ConditionLocations.ServiceInitializationMgr_InitializeDbConnection);
        }
        /// <summary>
        /// The result depends only on whether InfoVM reports the service as running.
        /// </summary>
        private static ConditionInfo ServiceRunningTest() =>
            InfoVM.IsToolControlServiceRunning()
                ? new ConditionInfo(ConditionCodes.NoError, ConditionLocations.ServiceInitializationMgr_InitializeDbConnection)
                : new ConditionInfo(ConditionCodes.ServiceNotRunning, ConditionLocations.ServiceInitializationMgr_InitializeDbConnection);
        private static ConditionInfo DbConnectTest(IServiceConfigScreenManager manager) => DatabaseVM.TestDbConnection(manager, ConditionLocations.DiagnosticTestVM_DbConnectTest);
        /// <summary>
        /// Connects to "localHost" for TCP or to the configured HTTPS host name, asks for the
        /// database file stream and reads it fully into Stream.Null, so the whole transfer must
        /// succeed. Errors while closing the proxy are ignored so they do not change the result.
        /// The wrapper is given NoError as the success code and is told not to force a throw.
        /// </summary>
        private static ConditionInfo StreamServicePortTest(ServicePreferences preferences, bool useHttps) => 
            ServiceOperationWrapper.TryServiceOp(null, ConditionLocations.DiagnosticTestVM_StreamServicePortTest, () =>
            {
                var proxy = ServiceConnector.MakeStreamProxyConnection(useHttps ? preferences.ServiceHttpsHostName : "localHost", preferences.ServiceStreamingPort, preferences.ServiceHttpsPort, useHttps);
                using (var downloadStream = proxy.DbStream(new WcfDbStreamRequest { DataType = DbStreamDataTypes.DatabaseFile}))
                {
                    downloadStream.CopyTo(Stream.Null);
                }
                try
                {
                    ((ICommunicationObject)proxy).Close();
                }
                catch (Exception) { }
            }, ConditionCodes.NoError, forceThrowException: false);
        /// <summary>
        /// The port is the HTTPS port for HTTPS or ServicePort for TCP. An admin connect with fixed
        /// test arguments must succeed, and errors while closing the proxy are ignored, as in the
        /// streaming test.
        /// </summary>
        private static ConditionInfo ServicePortTest(ServicePreferences preferences, bool useHttps) =>
                    ServiceOperationWrapper.TryServiceOp(null, ConditionLocations.DiagnosticTestVM_TestServicePort, () =>
                    {
                        var proxy = ServiceConnector.MakeAdminProxyConnection(useHttps ? preferences.ServiceHttpsHostName : "localHost",
                            useHttps ? preferences.ServiceHttpsPort : preferences.ServicePort, useHttps,
                            new ServiceCallbacks(null));
                            proxy.AdminConnect("test", "9.6.6.0508");
                        try
                        {
                            ((ICommunicationObject)proxy).Close();
                        }
                        catch (Exception) { }
                    }, ConditionCodes.NoError, forceThrowException: false);

        #endregion Private Methods
    }
}
