/*
 * Runs the tool control Windows service. The constructor loads preferences, starts logging, takes
 * a mutex for each database, and checks that four WCF config files hold text generated from the
 * preferences. If any file had to be rewritten, startup stops and a timer exits the process after
 * 10 seconds, so a restart reads the new files. Otherwise it creates the mediator, opens the WCF
 * ServiceHost for SystemService, and starts the HTTP and HTTPS APIs when they are licensed and
 * enabled. Any exception in the constructor is logged and then rethrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using System.Threading;
using Common;
using Common.Timers;
using ToolControlOperations;
using ToolControlOperations.FileTransfer;
using ToolControlService;
using ToolControlService.FileManagement;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;

namespace ToolControlServiceHost
{
    /// <summary>
    /// Keeps the WCF config fragments on disk in line with text built in code. The built text is
    /// the only source: any edit made to these files by hand is overwritten on the next start.
    /// </summary>
    public static class ConfigFileUpdater
    {
        

        /// <summary>
        /// The file names are relative, so they resolve against Environment.CurrentDirectory. The
        /// host constructor sets that directory to the folder of the executing assembly before
        /// Update is called.
        /// </summary>
        private const string mExtensionsConfigFileName = "extensions.config";
        private const string mServicesConfigFileName = "services.config";
        private const string mBindingsConfigFileName = "bindings.config";
        private const string mBehaviorsConfigFileName = "behaviors.config";

        /// <summary>
        /// Returns true when at least one file was rewritten, which means the caller must restart
        /// before the new config takes effect. When the preferences say config files override the
        /// service model, nothing is checked or written and the result is false.
        /// </summary>
        public static bool Update(ServicePreferences preferences)
        {
            bool result = false;

            if(preferences.IsServiceModelOverriddenByConfigFiles)
            {
                return false;
            }

            // The non-short-circuit | makes sure all four files are checked and written, even
            // after an earlier one has already returned true.
            result = result | UpdateConfigFile(mExtensionsConfigFileName, GetExpectedExtensionsConfig());
            result = result | UpdateConfigFile(mServicesConfigFileName, GetExpectedServicesConfig(preferences));
            result = result | UpdateConfigFile(mBindingsConfigFileName, GetExpectedBindingsConfig());
            result = result | UpdateConfigFile(mBehaviorsConfigFileName, GetExpectedBehaviorsConfig());

            return result;

        }

        /// <summary>
        /// Reads the file and compares it with the expected text. Only on a mismatch does it write
        /// the expected text. The result is true only when that write succeeded, and a read or
        /// write failure is logged rather than thrown.
        /// </summary>
        public static bool UpdateConfigFile(string fileName, string expected)
        {
            string fileContents;

            try
            {
                fileContents = File.ReadAllText(fileName);
            }
            catch(Exception ex)
            {
                Common.Log.Write(Log.Type.ERROR, String.Format("Unable to open config file. Will try to create/overwrite.: {0}", ex));
                // A file that is missing or cannot be read counts as empty, so any non-empty
                // expected text gives a mismatch and a new file is created.
                fileContents = string.Empty;
            }

            // Test whether the config file content is already correct
            if (String.Equals(expected, fileContents))
            {
                Log.Write("Config file (" + fileName + ") contents confirmed");
            }
            else
            {
                Log.Write("Config file (" + fileName + ") does not match expected." + Environment.NewLine + "CURRENT:" + fileContents);

                // Write the config files as needed
                Log.Write("Writing expected config to file");

                try
                {
                    File.WriteAllText(fileName, expected);
                    Log.Write("The service will need to be restarted for the changes to be implemented.");
                    return true;
                }
                catch(Exception ex)
                {
                    // If the write fails, the result stays false, so startup goes on with whatever
                    // file is already there.
                    Common.Log.Write(Log.Type.ERROR, String.Format("Failed saving config file. We will proceed with the unaltered file.: {0}", ex));
                }
            }

            return false;
        }

        /// <summary>
        /// Registers the ServiceCredentialsFromFile behavior element by its full type name and the
        /// name of the executing assembly. Renaming either one changes this text, so the file is
        /// rewritten on the next start.
        /// </summary>
        private static string GetExpectedExtensionsConfig()
        {
            return ("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "    <extensions>\r\n" +
                "      <behaviorExtensions>\r\n" +
                "        <add name=\"ServiceCredentialsFromFile\" type=\"" + typeof(ServiceCredentialsFromFileElement).FullName + ", '" + Assembly.GetExecutingAssembly().GetName().Name + "'\" />\r\n" +
                "      </behaviorExtensions>\r\n" +
                "    </extensions>");
        }

        private static string GetExpectedServicesConfig(ServicePreferences preferences)
        {
            string tcpEndpoint = string.Format("    \r\n" + 
                "    <endpoint address=\"net.tcp://localhost:{0}\" binding=\"netTcpBinding\"\r\n" +
                "        bindingConfiguration=\"TcpBindingConfig\" name=\"tcpEndpoint\" contract=\"{1}\" />\r\n" +
                "    <endpoint address=\"net.tcp://localhost:{2}\" binding=\"netTcpBinding\"\r\n" +
                "        bindingConfiguration=\"TcpLargeFileBinding\" name=\"tcpLargeFileEndpoint\"\r\n" +
                "        contract=\"{3}\" />", preferences.ServicePort, typeof(IDeviceService).FullName, preferences.ServiceStreamingPort, typeof(IFileStreamService).FullName);

            string httpsEndpoint = string.Format("\r\n" +
                "\t<endpoint address=\"https://{0}:{1}/{2}\" binding=\"netHttpBinding\"\r\n" +
                "            bindingConfiguration=\"HttpsBindingConfig\" name=\"httpsEndpoint\" contract=\"{3}\" />\r\n" +
                "        \r\n" +
                "    <endpoint address=\"https://{4}:{5}/{6}\" binding=\"netHttpBinding\"\r\n" +
                "        bindingConfiguration=\"HttpsLargeFileBinding\" name=\"httpsLargeFileEndpoint\"\r\n" +
                "        contract=\"{7}\" />",
                preferences.ServiceHttpsHostName, preferences.ServiceHttpsPort, nameof(IDeviceService), typeof(IDeviceService).FullName,
                preferences.ServiceHttpsHostName, preferences.ServiceHttpsPort, nameof(IFileStreamService), typeof(IFileStreamService).FullName);

            // Each endpoint block is left out, as an empty string, when its transport is disabled
            // in the preferences. The net.tcp base address on ServicePort is always written.
            return (string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<services>\r\n" +
                "    <service behaviorConfiguration=\"ToolControlServiceBehavior\" name=\"{0}\">\r\n" +
                "    {1}\r\n" +
                "    {2}\r\n" +
                "    \r\n" +
                "    <host>\r\n" +
                "        <baseAddresses>\r\n" +
                "        <add baseAddress=\"net.tcp://localhost:{3}\" />\r\n" +
                "        </baseAddresses>\r\n" +
                "    </host>\r\n" +
                "    </service>\r\n" +
                "</services>", typeof(SystemService).FullName, preferences.IsTcpServiceEnabled ? tcpEndpoint : string.Empty, preferences.IsHttpsServiceEnabled ? httpsEndpoint : string.Empty, preferences.ServicePort));
        }

        /// <summary>
        /// The settings do not depend on the preferences. The message-based bindings allow 2097152
        /// bytes (2 MiB) per message, the streamed large-file bindings allow 67108864 bytes (64
        /// MiB), and every reader quota caps strings at 1048576 bytes (1 MiB).
        /// </summary>
        private static string GetExpectedBindingsConfig()
        {
            return (String.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                    "<bindings>\r\n" +
                    "    <netTcpBinding>\r\n" +
                    "    <binding name=\"TcpBindingConfig\" maxReceivedMessageSize=\"2097152\" receiveTimeout=\"24.20:31:23.6470000\">\r\n" +
                    "        <readerQuotas maxStringContentLength=\"1048576\" />\r\n" +
                    "        <security mode=\"Message\">\r\n" +
                    "        <message algorithmSuite=\"Basic256\" clientCredentialType=\"Certificate\" />\r\n" +
                    "        </security>\r\n" +
                    "        <!-- Note: inactivity timeout must match value used for device and admin service connections -->\r\n" +
                    "        <reliableSession enabled=\"true\" inactivityTimeout=\"00:01:00\" />\r\n" +
                    "        <!--<serviceThrottling maxConcurrentSessions=\"200\" />-->\r\n" +
                    "    </binding>\r\n" +
                    "    <binding name=\"TcpLargeFileBinding\" maxReceivedMessageSize=\"67108864\" transferMode=\"Streamed\" receiveTimeout=\"00:05:00\" sendTimeout=\"00:05:00\">\r\n" +
                    "        <readerQuotas maxStringContentLength=\"1048576\" />\r\n" +
                    "        <security mode=\"Transport\">\r\n" +
                    "            <transport clientCredentialType=\"Certificate\" />\r\n" +
                    "        </security>\r\n" +
                    "    </binding>\r\n" +
                    "    </netTcpBinding>\r\n" +
                    "\t<netHttpBinding>\r\n" +
                    "        <!--DORTATRO INTERNAL API-Non-streaming-->\r\n" +
                    "        <binding name=\"HttpsBindingConfig\" maxReceivedMessageSize=\"2097152\" receiveTimeout=\"24.20:31:23.6470000\">\r\n" +
                    "            <security mode=\"Transport\" >\r\n" +
                    "                <transport clientCredentialType=\"Certificate\" />\r\n" +
                    "            </security>\r\n" +
                    "        <!-- Note: inactivity timeout must match value used for device and admin service connections -->\r\n" +
                    "            <reliableSession enabled=\"true\" inactivityTimeout=\"00:01:00\" />\r\n" +
                    "                <!--<serviceThrottling maxConcurrentSessions=\"200\" />-->\r\n" +
                    "        </binding>\r\n\r\n" +
                    "        <!--DORTATRO INTERNAL API-Streaming-->\r\n" +
                    "        <binding name=\"HttpsLargeFileBinding\" maxReceivedMessageSize=\"67108864\" transferMode=\"Streamed\" receiveTimeout=\"00:05:00\" sendTimeout=\"00:05:00\" messageEncoding=\"Text\" >\r\n" +
                    "\t\t\t<!--NOTE: Because of large parameters when reqesting report data from the service \r\n" +
                    "                        - The messageEncoding must be set to Text\r\n" +
                    "                        - The readerQuota.maxStringContentLength must be defined.-->\r\n" +
                    "            <readerQuotas maxStringContentLength=\"1048576\" />\r\n" +
                    "            <security mode=\"Transport\">\r\n" +
                    "                <transport clientCredentialType=\"Certificate\" />\r\n" +
                    "            </security>\r\n" +
                    "        </binding>\r\n\r\n" +
                    "    </netHttpBinding>\r\n" +
                    "</bindings>"));
        }

        /// <summary>
        /// ToolControlServiceBehavior, which the services config refers to by name, adds the
        /// ServiceCredentialsFromFile element registered in the extensions config. That element
        /// loads AtcCert.pfx relative to the current directory.
        /// </summary>
        private static string GetExpectedBehaviorsConfig()
        {
            return ("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                "<behaviors>\r\n" +
                "    <serviceBehaviors>\r\n" +
                "    <behavior name=\"ToolControlServiceBehavior\">\r\n" +
                "        <serviceMetadata httpGetEnabled=\"false\" />\r\n" +
                "        <serviceDebug includeExceptionDetailInFaults=\"false\" />\r\n" +
                "        <ServiceCredentialsFromFile location=\"AtcCert.pfx\" credential=\"CERTIFICATE_CREDENTIAL_PLACEHOLDER\"/>\r\n" +
                "    </behavior>\r\n" +
                "    <behavior name=\"WebServiceBehavior\">\r\n" +
                "        <serviceMetadata httpGetEnabled=\"true\" httpsGetEnabled=\"false\" />\r\n" +
                "        <serviceDebug includeExceptionDetailInFaults=\"false\" />\r\n" +
                "    </behavior>\r\n" +
                "    </serviceBehaviors>\r\n" +
                "    <endpointBehaviors>\r\n" +
                "    <behavior name=\"webHttp\">\r\n" +
                "        <webHttp/>\r\n" +
                "    </behavior>\r\n" +
                "    </endpointBehaviors>\r\n" + "</behaviors>");
        }
    }

    /// <summary>
    /// Windows service whose whole startup runs in its constructor. OnStart is not overridden.
    /// </summary>
    internal class ToolControlServiceHost : ServiceBase
    {
        /// <summary>
        /// Kept in a static field so the mutex handle stays open, and its name stays taken, for as
        /// long as the process runs.
        /// </summary>
        private static Mutex mMutex;
        private static string mWindowsServiceName;
        

        /// <summary>
        /// ServiceBase.Run hands the instance to the service control manager. Constructing it first
        /// runs all of the startup work.
        /// </summary>
        private static void Main(string[] args)
        {
                ServiceBase.Run(new ToolControlServiceHost());
        }

        public ToolControlServiceHost()
        {
            try
            {
                // Log to the Application event log - where most event logs can be seen even if you lack Windows permission to look at the Security event log
                EventLog.Log = "Application";

                // Run from the installation folder rather than system32 for the case of using http config files
                Environment.CurrentDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                this.CanHandlePowerEvent = false;
                this.CanHandleSessionChangeEvent = false;
                this.CanPauseAndContinue = false;
                this.CanShutdown = true;
                this.CanStop = true;

                // This very first log write starts the old static log, and we cannot redirect the logging called (direct or indirect) by the initial preferences object
                // construction (thus the ConfigForServiceOrServiceConfig() static setup method as well).
                ServicePreferences preferences = null;
                Exception prefException = null;

                // An exception from loading preferences is held back until the new log has been
                // started. It is then rethrown, so the outer catch writes it to that log.
                try
                {
                    preferences = new ServicePreferencesFileManager().GetFromFile();
                    FileTypesLocator.ConfigForServiceOrServiceConfig(preferences, false, null);
                }
                catch(Exception ex)
                {
                    prefException = ex;
                }

                // Now we can start the new instance logging and redirect to the desired folder
                LogExtensions.InitializeLog(new FileTypesLocator(FileTypes.Log, false).Directory);

                if (prefException != null)
                {
                    throw prefException;
                }

                if (FileTypesLocator.ProgramDataFolderOverride != null)
                {
                    Log.Write("Program data folder override is " + FileTypesLocator.ProgramDataFolderOverride);
                }
                else
                {
                    Log.Write("Using standard program data folder path");
                }

                // Every use of preferences below relies on this point being reached only when
                // loading succeeded, because a failed load has already been rethrown.
                Log.Write(preferences.LogInfo());

                mWindowsServiceName = preferences.WindowsServiceName;

                // Backslashes are replaced because only the Local\ namespace prefix may contain
                // one in a kernel object name. Two services that point at the same database server
                // and database name get the same mutex.
                string mutexName = ("ToolControlServiceHost" + preferences.DatabaseServer + preferences.DatabaseName).Replace(@"\", "_");
                bool isFirst;
                mMutex = new Mutex(false, @"Local\" + mutexName, out isFirst);
                // When createdNew is false, another process in the same session already holds this
                // name. The exception thrown here goes to the outer catch and stops the service.
                if (!isFirst)
                {
                    Log.Write("Could not acquire mutex Local\\{0}", mutexName);
                    throw new Exception("Failed to acquire mutex");
                }

                Log.Write("Mutex acquired");

                // The mediator and ServiceHost are built only from files that already match. A
                // rewrite would not take effect until the next start.
                if(ConfigFileUpdater.Update(preferences))
                {
                    Log.Write("Config File was updated. Starting timer to force exit (and restart if the service recovery is configured).");
                    // 10000 ms. The delay lets this constructor return and the service report that
                    // it started before the process exits.
                    OneShotTimer delayedExitTimer = new OneShotTimer(OnDelayedExitTimerExpired, 10000);    // 10 seconds
                    delayedExitTimer.Start();
                    return; // One shot timer thread will exit, allowing service to start, which re-reads the files and proceeds as normal, but slightly delayed from this first startup attempt since the access rights were minimal the first time.
                }

                // Runs before the ServiceHost is opened, so the static mediator is already set
                // when the host can first accept calls.
                InitializeMediator(preferences);

                Log.Write("Mediator initialized");

                // The endpoints, bindings and behaviors come from the config files checked above,
                // including the certificate behavior from ServiceCredentialsFromFile.
                ServiceHost serviceHost = new ServiceHost(typeof(ToolControlService.SystemService));
                serviceHost.Open();

                Log.Write("Service Host Opened");

                // A null licence from GetCurrent counts as not licensed.
                bool apiLicensed = LicensingHelper.GetCurrent(false)?.CustomerApiEnabled ?? false;
                if(!apiLicensed)
                {
                    Log.Write("Customer API not licensed ... skipping API startups");
                }
                else
                {
                    if (preferences.IsApiHttpEnabled)
                    {
                        try
                        {
                            Log.Write("Starting the API HTTP");

                            // WebService opens itself in the constructor at present
                            new ToolControlService.WebService(preferences.ApiHttpPort, false);

                            Log.Write("API HTTP Opened");
                        }
                        catch(Exception ex)
                        {
                            // A failure is logged and not thrown, so the HTTPS API and the WCF
                            // host already opened keep running.
                            Log.Write(ex);
                        }
                    }

                    if (preferences.IsApiHttpsEnabled)
                    {
                        try
                        {
                            Log.Write("Starting the API HTTPS");

                            // WebService opens itself in the constructor at present
                            new ToolControlService.WebService(preferences.ApiHttpsPort, true);

                            Log.Write("API HTTPS Opened");
                        }
                        catch(Exception ex)
                        {
                            // As with HTTP, a failure here only gets logged.
                            Log.Write(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Try to log, then rethrow to kill the app
                try
                {
                    // Logging happens inside its own try, so a failure while logging cannot hide
                    // the original exception that is rethrown below.
                    Log.Write(ex);
                    Log.Flush();
                }
                catch(Exception)
                {
                    // Ignore, we are in trouble, and are killing the app.
                }
                throw;
            }
        }

        /// <summary>
        /// The callback for the post-update timer. It ends the process no matter what happens to
        /// the timer.
        /// </summary>
        private void OnDelayedExitTimerExpired(AbstractTimer delayedExitTimer)
        {
            // timer is done, no one needs to call Dispose on it
            try
            {
                delayedExitTimer.Dispose();
            }
            catch(Exception ex)
            {
                Log.Write(ex);
            }

            Log.Flush();
            // The non-zero exit code marks the stop as a failure, which the service recovery
            // settings can answer with a restart that reads the rewritten config files.
            System.Environment.Exit(-1);
        }

        private void InitializeMediator(ServicePreferences preferences)
        {
            // Stored in a static field of SystemService, so every service instance the host
            // creates shares this one mediator.
            SystemService.mMediator = new Mediator(preferences, true/*IsService*/);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "ToolControlService";
        }

    }
}
