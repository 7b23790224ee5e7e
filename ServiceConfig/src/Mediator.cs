/*
 * Loads the service preferences from their file and points FileTypesLocator at the service
 * locations. It then starts the log in the primary log directory and builds the ScreenManager that
 * the window binds to. The EventManager initializer runs before the constructor body, so it is
 * already set when passed to ScreenManager.
 */
using Common;
using ToolControlGUI;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;

using Microsoft.Practices.Composite.Events;
using EventAggregator = Microsoft.Practices.Composite.Events.EventAggregator;
using Service_Config.UserControls;

namespace Service_Config {
    public class Mediator {
        public ScreenManager TheScreenManager { get; }

        public IEventAggregator EventManager { get; } = new EventAggregator();

        public Mediator() {
            var filemanagement = new ToolControlService.FileManagement.ServicePreferencesFileManager();
            ServicePreferences preferences = filemanagement.GetFromFile();
            // Must come before the log setup below, which resolves its directory through
            // FileTypesLocator.
            FileTypesLocator.ConfigForServiceOrServiceConfig(preferences, false, "Service");
            new FileTypesLocator(Enums.FileTypes.PrimaryLog, false).Directory.InitializeLog();

            var programDataFolderOverride = FileTypesLocator.ProgramDataFolderOverride;
            if(programDataFolderOverride != null) {
                Common.Log.Write($"Program data folder override is {programDataFolderOverride}");
            }
            else {
                Common.Log.Write($"Using standard program data folder path");
            }

            TheScreenManager = new ScreenManager(EventManager, filemanagement, preferences);
        }

        public void Dispose() {
            TheScreenManager?.Dispose();
        }
    }
}
