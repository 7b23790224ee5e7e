/*
 * Imports a legacy service's exported data into the current database through a multi-step UI flow.
 * Activate opens an options dialog and then a folder picker. The chosen folder is read by
 * Serializer and checked for a marker left by an earlier import, and the work is then queued on
 * the thread pool. The worker stops the Windows service if it was running, runs every import step
 * in one TransactionScope on one connection, and restarts the service afterwards. Each step
 * records legacy-to-new id maps that later steps read, so the step order in ExecuteImporter
 * matters, and all steps report progress through one shared counter.
 */
using Common;
using MigrationLegacyService;
using MigrationLegacyService.LegacyClasses;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Transactions;
using ToolControlDatabase;
using ToolControlDatabase.Constants;
using ToolControlDatabase.Getters;
using ToolControlDatabase.UserDefinedFields;
using ToolControlDatabase.Validators;
using ToolControlGUI;
using ToolControlGUI.Shared;
using ToolControlGUI.Shared.FileManagement;
using ToolControlGUI.Shared.SelectorButtons;
using ToolControlOperations;
using ToolControlOperations.EventLog;
using ToolControlOperations.FileTransfer;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;

namespace Service_Config.UserControls
{
    /// <summary>
    /// Overlay view model that drives one import run. The chosen options, the import folder and the
    /// id maps are kept in instance fields between the dialog callbacks and the worker, and each
    /// run overwrites them.
    /// </summary>
    public class LegacyImporter : AbstractBackgroundWithUpdatesOverlayVM
    {
        /// <summary>
        /// Bindable switches chosen in the options dialog. Every switch defaults to true, and
        /// ExecuteImporter and several import steps read them while the import runs.
        /// </summary>
        public class ImportOptions : NotifyPropertyChangedBase, ILoggable
        {
            #region Private Fields

            /// <summary>
            /// Each backing field starts true, so an untouched dialog imports everything with
            /// splitting and template combining on.
            /// </summary>
            private bool mImportZones = true;
            private bool mSplitGroupsByProfiles = true;
            private bool mCombineIdenticalTemplates = true;
            private bool mImportStatusTypes = true;
            private bool mImportEmployeeImages = true;

            #endregion Private Fields

            #region Public Properties

            public bool ImportZones
            {
                get { return mImportZones; }
                set
                {
                    mImportZones = value;
                    OnPropertyChanged(nameof(ImportZones));
                }
            }

            public bool SplitGroupsByProfiles
            {
                get { return mSplitGroupsByProfiles; }
                set
                {
                    mSplitGroupsByProfiles = value;
                    OnPropertyChanged(nameof(SplitGroupsByProfiles));
                }
            }

            public bool CombineIdenticalTemplates
            {
                get { return mCombineIdenticalTemplates; }
                set
                {
                    mCombineIdenticalTemplates = value;
                    OnPropertyChanged(nameof(CombineIdenticalTemplates));
                }
            }

            public bool ImportStatusTypes
            {
                get { return mImportStatusTypes; }
                set
                {
                    mImportStatusTypes = value;
                    OnPropertyChanged(nameof(ImportStatusTypes));
                }
            }

            public bool ImportEmployeeImages
            {
                get { return mImportEmployeeImages; }
                set
                {
                    mImportEmployeeImages = value;
                    OnPropertyChanged(nameof(ImportEmployeeImages));
                }
            }

            #endregion Public Properties

            #region Public Methods

            /// <summary>
            /// Builds one line of name: value pairs, e.g. "ImportZones: True;
            /// SplitGroupsByProfiles: False; ...", with a trailing "; " after the last entry as
            /// well.
            /// </summary>
            public string LogInfo()
            {
                var sb = new StringBuilder();
                sb.Append($"{nameof(ImportZones)}: {ImportZones}; ");
                sb.Append($"{nameof(SplitGroupsByProfiles)}: {SplitGroupsByProfiles}; ");
                sb.Append($"{nameof(CombineIdenticalTemplates)}: {CombineIdenticalTemplates}; ");
                sb.Append($"{nameof(ImportStatusTypes)}: {ImportStatusTypes}; ");
                sb.Append($"{nameof(ImportEmployeeImages)}: {ImportEmployeeImages}; ");
                return sb.ToString();
            }

            #endregion Public Methods

        }

        /// <summary>
        /// Pairs the new id of an imported parent or child location with its legacy
        /// WorkOrderEntryEnabled flag. For child locations the pair later becomes a template
        /// junction's generic id and work-order flag.
        /// </summary>
        private class IdWithOption
        {
            public int ModernId { get; }
            public bool Option { get; }

            public IdWithOption(int modernId, bool option)
            {
                ModernId = modernId;
                Option = option;
            }
        }

        #region Public Constructors

        public LegacyImporter(IServiceConfigScreenManager manager)
            : base(manager)
        {
            // The UDF cache is created once per importer and passed to every
            // LocationServiceUpdater built during the run.
            mUdfCache = new UdfCacheManager(manager.DbConnectionString, noTimeout: false);
        }

        #endregion Public Constructors

        #region Public Methods

        /// <summary>
        /// Each activation starts the flow again from the options dialog.
        /// </summary>
        public override void Activate()
        {
            PromptUserToSelectImportOptions();
        }

        #endregion Public Methods

        #region Private Methods

        private void PromptUserToSelectImportOptions()
        {
            // The dialog calls OnUserOptionsSelected with the chosen options, or with null when
            // the user cancels.
            new LegacyImportOptionsSelectVM(OnUserOptionsSelected, mManager).Launch();
        }

        /// <summary>
        /// A null selection ends the flow as cancelled. Otherwise the options are stored in
        /// mImportOptions, which every later step reads, before the data folder is requested.
        /// </summary>
        private void OnUserOptionsSelected(ImportOptions selectedOptions)
        {
            if (selectedOptions == null)
            {
                EndProcess(GUIStrings.Cancelled, false);
                return;
            }
            mImportOptions = selectedOptions;
            PromptUserToSelectImportData();
        }

        private void PromptUserToSelectImportData()
        {
            // The picker is set to directories and passes "ID.bin" as its file argument.
            // OnImportDataSelected receives a file path and keeps only its directory, so the
            // picked file simply identifies the folder that holds the exported legacy files.
            new FilePickerOverlayVM(GUIStrings.Select + ": " + GUIStrings.Data,
                                    FilePickerTypes.Directory,
                                    true,
                                    OnImportDataSelected,
                                    mManager,
                                    "ID.bin").Launch();
        }

        private void OnImportDataSelected(string importFileName)
        {
            // A null path means the picker was cancelled; nothing has been read or changed yet.
            if (importFileName == null)
            {
                EndProcess(GUIStrings.Cancelled, false);
                return;
            }

            // Any exception thrown while reading the files is shown by ExceptionHelper, and the
            // failure callback ends the process with Error before any service or database work
            // starts.
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ExtractLegacyData, mManager,
            () =>
            {
                // GetDirectoryName strips the file name, so a picked path ending in \Export\ID.bin
                // yields the Export folder. Employee images and the mapping output also use this
                // folder later.
                mImportDirectoryPath = Path.GetDirectoryName(importFileName);
                var legacyData = Serializer.ReadFromFiles(mImportDirectoryPath);
                var serviceName = legacyData.ServiceName;

                // Earlier status lines are cleared so the progress lines written by the import
                // begin on an empty list.
                StatusMessages.Clear();
                AddStatusMessage(GUIStrings.Importing + ": " + GUIStrings.ServiceName + " " + serviceName);
                CheckForPreviouslyImportedMarker(legacyData);
            },
                () => { EndProcess(GUIStrings.Error, false); });
        }

        private void CheckForPreviouslyImportedMarker(LegacyServiceData legacyData)
        {
            // EmployeeMapping.bin in the data folder is taken as evidence of an earlier import
            // from the same folder. ExecuteImporter ends by writing the employee mapping into this
            // folder through Serializer.
            var markerFileName = Path.Combine(mImportDirectoryPath, "EmployeeMapping.bin");
            bool previouslyImported = File.Exists(markerFileName);
            // When the marker exists the user must confirm before anything runs; otherwise the
            // import is queued at once.
            if (previouslyImported)
            {
                new DialogOverlayVM(GUIStrings.LegacyImport_AreYouSure, mManager,
                                    (x) => OnUserAreYouSureResponse(x, legacyData)).Launch();
            }
            else
            {
                // The import runs on a thread-pool thread with the legacy data as its state
                // object, which keeps the UI thread free while status messages update.
                ThreadPool.QueueUserWorkItem(ExecuteImporterWrapped, legacyData);
            }
        }

        /// <summary>
        /// A negative answer ends the flow as cancelled with nothing changed. A positive one queues
        /// the same worker as a first-time import would.
        /// </summary>
        private void OnUserAreYouSureResponse(bool confirmed, LegacyServiceData legacyData)
        {
            Log.Write($"User response {confirmed}");
            if (confirmed)
            {
                ThreadPool.QueueUserWorkItem(ExecuteImporterWrapped, legacyData);
            }
            else
            {
                EndProcess(GUIStrings.Cancelled, false);
            }
        }

        /// <summary>
        /// Worker body that stops the service, runs all steps in one transaction, then restarts the
        /// service. SqlErrorCatcher wraps database errors, and ExceptionHelper's failure callback
        /// reports an error and still restarts a service that had been running.
        /// </summary>
        private void ExecuteImporterWrapped(object state)
        {
            ExceptionHelper.ExceptionDisplayHandler(ConditionLocations.ExecuteLegacyImporter, mManager,
            () =>
            {
                SqlErrorCatcher.SqlToToolControlWrapper(() =>
                {
                    // The status before stopping is saved so FinishProcessWithServiceRestart
                    // restarts only a service that was Running at the start.
                    mInitialServiceStatus = InfoVM.RefreshServiceStatus();
                    if (mInitialServiceStatus == ServiceControllerStatus.Running)
                    {
                        AddStatusMessage(GUIStrings.StoppingService);
                        // Stopping the service first keeps it from working on the database while
                        // the import writes to it inside the transaction.
                        InfoVM.SetServiceState(InfoVM.SERVICE_DISPLAY_NAME, isStart: false, mManager);
                        // If the service does not reach Stopped, the flow ends here as failed. The
                        // return leaves the lambda before any transaction is opened and before any
                        // restart is attempted.
                        if (InfoVM.RefreshServiceStatus() != ServiceControllerStatus.Stopped)
                        {
                            EndProcess(GUIStrings.Failed + ": " + GUIStrings.StoppingService, false);
                            return;
                        }
                    }

                    // MaximumTimeout lets the long import run past the default transaction
                    // timeout. scope.Complete is reached only when ExecuteImporter returns
                    // normally, so an exception from any step disposes the scope uncommitted and
                    // rolls back every step.
                    using (var scope = new TransactionScope(TransactionScopeOption.Required, TransactionManager.MaximumTimeout))
                    {
                        using (DbConnection conn = DalFactory.GetDbConnection(mManager.DbConnectionString))
                        {
                            conn.Open();

                            // Every updater receives this LogInfo, so all changes share this
                            // connection, one UTC timestamp and employee id 1 in the change log.
                            var logInfo = new ToolControlDatabase.ChangeLogging.LogInfo(
                                conn, employeeId: 1, timestampUtc: DateTime.UtcNow);

                            // The thread-pool state object is always the LegacyServiceData queued
                            // by CheckForPreviouslyImportedMarker or OnUserAreYouSureResponse.
                            ExecuteImporter((LegacyServiceData)state, logInfo);
                        }
                        scope.Complete();
                    }
                    // Reached only after the transaction has committed; the failure path calls the
                    // same method with success false.
                    FinishProcessWithServiceRestart(success: true);
                }, ConditionLocations.ExecuteLegacyImporter);
            },
                () => { FinishProcessWithServiceRestart(success: false); });
        }

        /// <summary>
        /// Restarts the service only when it was Running before the import. A failed restart adds a
        /// status line but does not change the success result passed to EndProcess.
        /// </summary>
        private void FinishProcessWithServiceRestart(bool success)
        {
            if (mInitialServiceStatus == ServiceControllerStatus.Running)
            {
                AddStatusMessage(GUIStrings.StartingService);
                InfoVM.SetServiceState(InfoVM.SERVICE_DISPLAY_NAME, isStart: true, mManager);
                if (InfoVM.RefreshServiceStatus() != ServiceControllerStatus.Running)
                {
                    AddStatusMessage(GUIStrings.Failed + ": " + GUIStrings.StartingService);
                }
            }
            if (success)
            {
                EndProcess(GUIStrings.Finished, true);
            }
            else
            {
                EndProcess(GUIStrings.Error, false);
            }
        }

        /// <summary>
        /// Runs the steps in dependency order. Zones come first because employees, groups and
        /// parent locations look up mLegacyZoneMapping. Employees come before groups and images
        /// because both read mLegacyEmployeeMapping. Parent and child locations come before the
        /// junction step, which reads both location maps.
        /// </summary>
        private void ExecuteImporter(LegacyServiceData legacyData, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            if (mImportOptions.ImportZones)
            {
                // mLegacyZoneMapping is created only here, so every later zone lookup sits behind
                // the same ImportZones check and never reads a null map.
                ImportZonesAsSubLocations(legacyData.ZoneList, logInfo);
            }
            // Employees are always imported, because groups, images and the final mapping file all
            // depend on their map.
            ImportEmployees(legacyData.EmployeeList, logInfo);
            ImportGroups(legacyData.GroupList, legacyData.Employee_GroupList, legacyData.BoxProfileList, logInfo);
            ImportLocalFileServers(legacyData.LocalFileServerList, logInfo);
            ImportParentLocations(legacyData.ParentLocationList, logInfo);
            ImportChildLocations(legacyData.ChildLocationList, logInfo);
            ImportParentChildLocationJunction(legacyData.ParentLocation_ChildLocationList, logInfo);
            if (mImportOptions.ImportStatusTypes)
            {
                ImportStatusTypes(legacyData.StatusTypeList, logInfo);
            }
            // Parameters are imported on every run; only zones, status types and images are
            // optional steps.
            ImportParameters(legacyData.ParameterList, legacyData.UserDomainList, logInfo);
            if (mImportOptions.ImportEmployeeImages)
            {
                // Images are read from an EmployeeImages subfolder of the import folder.
                ImportEmployeeImages(Path.Combine(mImportDirectoryPath, "EmployeeImages"));
            }
            // This runs last and still inside the transaction, so it is reached only when no
            // earlier step threw. The map it writes holds legacy employee id to new employee id.
            Serializer.SerializeEmployeeMappingData(mLegacyEmployeeMapping, mImportDirectoryPath);
        }

        /// <summary>
        /// Starts a progress section by zeroing the counter, recording the total and label, and
        /// appending a new status line. IncrementImportCount and SummaryImportCount then replace
        /// that line in place.
        /// </summary>
        private void ResetImportCount(string objectName, int totalItems, int refreshInterval = 10)
        {
            mImportCount = 0;
            mImportTotal = totalItems;
            mImportObjectName = objectName;
            mRefreshInterval = refreshInterval;
            AddStatusMessage($"{GUIStrings.Importing}: {mImportObjectName} {mImportCount}/{mImportTotal}");
        }

        private void IncrementImportCount()
        {
            ++mImportCount;
            // The line is refreshed every mRefreshInterval items and on the last item. With the
            // default interval of 10 and 25 items, it is rewritten at 10, 20 and 25. When items
            // are skipped before the increment, the count can stop below the total, and the last
            // refresh stays at the previous multiple.
            if (mImportCount % mRefreshInterval == 0 || mImportCount == mImportTotal)
            {
                ReplaceStatusMessage($"{GUIStrings.Importing}: {mImportObjectName} {mImportCount}/{mImportTotal}");
            }
        }

        private void SummaryImportCount(int succeededImportCount)
        {
            // Replaces the progress line with the number actually imported, e.g. "Import: Zones
            // 23/25" when two zones failed validation.
            ReplaceStatusMessage($"{GUIStrings.Import}: {mImportObjectName} {succeededImportCount}/{mImportTotal}");
        }

        /// <summary>
        /// Creates each legacy zone as an Easyid location under the root location and maps legacy
        /// zone id to new location id for the ones that succeed. Zones that fail validation are
        /// logged and left out of the map, so anything that points at them falls back to the root
        /// location.
        /// </summary>
        private void ImportZonesAsSubLocations(List<Zone> legacyZones, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            // All zones count toward the total; zones carry no deactivated filter here.
            ResetImportCount("Zones", legacyZones.Count);
            mLegacyZoneMapping = new Dictionary<int, int>(legacyZones.Count);
            foreach (Zone zone in legacyZones)
            {
                IncrementImportCount();
                var wcfModel = new WcfLocationUpdate
                {
                    Location = new WcfLocation(LocationTypes.Easyid)
                    {
                        Name = zone.Name,
                        Notes = zone.Description,
                    },
                    ParentId = EventLog.ROOT_LOCATION_ID,
                };

                var updater = new LocationServiceUpdater(wcfModel, mUdfCache);
                if (ExecuteServiceUpdater(updater, logInfo))
                {
                    // The model's Id after the update is recorded as the new location id.
                    // Dictionary.Add throws on a repeated legacy zone id, which aborts and rolls
                    // back the whole import.
                    mLegacyZoneMapping.Add(zone.Id, wcfModel.Location.Id);
                }
            }
            SummaryImportCount(mLegacyZoneMapping.Count);
        }

        private void ImportEmployees(List<Employee> legacyEmployees, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            // The progress total and the map capacity count only active employees; deactivated
            // employees are never imported.
            int activeCount = legacyEmployees
                .Count(e => e.Deactivated == false);
            ResetImportCount(GUIStrings.Employee, activeCount);
            var unicode = new UnicodeEncoding();
            // One DES decryptor, built from the key and IV strings shown, is shared by every
            // password decryption in the loop below.
            var provider = new DESCryptoServiceProvider();
            using (var transform = provider.CreateDecryptor(unicode.GetBytes("KEY1"), unicode.GetBytes("IV01")))
            {
                mLegacyEmployeeMapping = new Dictionary<int, int>(activeCount);
                foreach (Employee legacyEmployee in legacyEmployees.Where(e => e.Deactivated == false))
                {
                    // Employees numbered WebService or Superuser, in any casing, are skipped
                    // before the progress increment. They count in the total but never enter the
                    // mapping.
                    if (string.Equals(legacyEmployee.EmployeeNumber, "WebService", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(legacyEmployee.EmployeeNumber, "Superuser", StringComparison.OrdinalIgnoreCase))
                    {
                        Log.Write(Log.Type.WARN, $"Skipping employee with employeeNumber: {legacyEmployee.EmployeeNumber} ");
                        continue;
                    }
                    IncrementImportCount();

                    // Every employee starts at the root location. The image timestamp is copied
                    // only when images will be imported, and ImportEmployeeImages copies files
                    // only for employees whose ImageUpdated is set.
                    var wcfEmployee = new WcfEmployeeUpdate
                    {
                        Employee = new WcfEmployee
                        {
                            CustomerId = legacyEmployee.EmployeeNumber,
                            Title = legacyEmployee.Title,
                            FirstName = legacyEmployee.FirstName,
                            MiddleInitial = legacyEmployee.MiddleInitial,
                            LastName = legacyEmployee.LastName,
                            Deactivated = legacyEmployee.Deactivated,
                            Email = legacyEmployee.Email,
                            CellPhone = legacyEmployee.CellPhone,
                            Carrier = legacyEmployee.Carrier,
                            UserName = legacyEmployee.UserName,
                            ImageUpdated = mImportOptions.ImportEmployeeImages
                                ? legacyEmployee.ImageUpdated
                                : (DateTime?)null,
                            Badge = legacyEmployee.BadgeNumber,
                            HomeLocationId = EventLog.ROOT_LOCATION_ID,
                        },
                    };
                    if (mImportOptions.ImportZones)
                    {
                        // A zone that was not imported leaves the employee at the root home
                        // location.
                        if (legacyEmployee.ZoneId != null && mLegacyZoneMapping.TryGetValue((int)legacyEmployee.ZoneId, out int zoneLocationId))
                        {
                            wcfEmployee.Employee.HomeLocationId = zoneLocationId;
                        }
                    }

                    // Only a non-empty stored password produces an access record. The value is
                    // Base64-decoded, decrypted, read as text and replaced by a salted hash, so
                    // the decrypted text is not stored in the model.
                    if (!legacyEmployee.Deactivated &&
                        legacyEmployee.Password != null &&
                        legacyEmployee.Password.Length > 0)
                    {
                        try
                        {
                            string password;
                            using (MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(legacyEmployee.Password)))
                            using (CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Read))
                            using (StreamReader reader = new StreamReader(cryptoStream))
                            {
                                password = SaltedHasher.GetHash(reader.ReadToEnd(), SaltedHasher.PasswordSalt);
                            }
                            // ForcePwChange is false, so the imported hash is used as-is without
                            // forcing a change at the next login.
                            wcfEmployee.EmployeeAccess = new WcfEmployeeAccess
                            {
                                PwHash = password,
                                ForcePwChange = false,
                            };
                        }
                        catch (Exception ex)
                        {
                            // Any decode or decrypt error is logged, and the employee is still
                            // imported, without an EmployeeAccess record, instead of aborting the
                            // import.
                            Log.Write(ex);
                        }
                    }
                    // User names that are empty or whitespace are stored as null rather than as
                    // blank text.
                    if (string.IsNullOrWhiteSpace(wcfEmployee.Employee.UserName))
                    {
                        wcfEmployee.Employee.UserName = null;
                    }
                    // Phone and carrier are kept only as a pair. A blank phone, or a carrier that
                    // is missing or zero, clears both; for example, a phone with carrier 0 ends
                    // with both set to null.
                    if (string.IsNullOrWhiteSpace(wcfEmployee.Employee.CellPhone) ||
                        wcfEmployee.Employee.Carrier.GetValueOrDefault() == 0)
                    {
                        wcfEmployee.Employee.CellPhone = null;
                        wcfEmployee.Employee.Carrier = null;
                    }

                    var updater = new EmployeeServiceUpdater(wcfEmployee);
                    if (ExecuteServiceUpdater(updater, logInfo))
                    {
                        // Only employees that passed validation enter the map, which ImportGroups
                        // and ImportEmployeeImages use to skip unmapped employees.
                        mLegacyEmployeeMapping.Add(legacyEmployee.EmployeeId, wcfEmployee.Employee.Id);
                    }
                }
            }
            SummaryImportCount(mLegacyEmployeeMapping.Count);
        }

        /// <summary>
        /// Creates groups from active legacy groups, with memberships limited to imported
        /// employees. When the option is on, a group whose members have different box profiles is
        /// split into one group per profile.
        /// </summary>
        private void ImportGroups(List<Group> legacyGroups, List<Employee_Group> empGroupProfiles, List<BoxProfile> boxProfiles, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            int activeCount = legacyGroups
                .Count(g => g.Deactivated == false);
            ResetImportCount(GUIStrings.Group, activeCount);
            // Deactivated groups are filtered out here, so the Deactivated value later copied into
            // WcfGroup is always false.
            foreach (Group group in legacyGroups.Where(g => g.Deactivated == false))
            {
                IncrementImportCount();
                // The TryGetValue filter drops members whose employee was not imported, so the
                // mLegacyEmployeeMapping indexer lookups below always find their key.
                var groupMembers = empGroupProfiles
                    .Where(egp => egp.GroupId == group.GroupId &&
                                  mLegacyEmployeeMapping.TryGetValue(egp.EmployeeId, out int _))
                    .ToList();

                if (mImportOptions.SplitGroupsByProfiles)
                {
                    var groupByProfiles = groupMembers
                        .GroupBy(egp => egp.ProfileId)
                        .ToList();
                    // Splitting happens only when members span more than one distinct profile. For
                    // example, members on profiles Day and Night produce two groups, Name_Day and
                    // Name_Night. A group with one profile, or with no members, stays a single
                    // group with its name unchanged.
                    if (groupByProfiles.Count() > 1)
                    {
                        foreach (var profileGroup in groupByProfiles)
                        {
                            // First throws when a member's profile id has no matching box profile,
                            // which ends the import as an error and rolls it back.
                            var profile = boxProfiles.First(bp => bp.ProfileId == profileGroup.Key);
                            ExecuteGroupUpdate(group,
                                               profile,
                                               profileGroup.Select(
                                                   pg => mLegacyEmployeeMapping[pg.EmployeeId]),
                                               logInfo);
                        }
                    }
                    else
                    {
                        ExecuteGroupUpdate(group,
                                           profile: null,
                                           groupMembers.Select(
                                               pg => mLegacyEmployeeMapping[pg.EmployeeId]),
                                           logInfo);
                    }
                }
                else
                {
                    // With splitting off, every imported member goes into one group regardless of
                    // profile.
                    ExecuteGroupUpdate(group,
                                       profile: null,
                                       groupMembers.Select(pg => mLegacyEmployeeMapping[pg.EmployeeId]),
                                       logInfo);
                }
            }
        }

        /// <summary>
        /// Builds and submits one group. The group starts at the root location, and a profile adds
        /// its name after an underscore, so Tools with profile Night becomes Tools_Night. A failed
        /// validation is logged by ExecuteServiceUpdater, and the caller continues with the next
        /// group.
        /// </summary>
        private void ExecuteGroupUpdate(
            Group group,
            BoxProfile profile,
            IEnumerable<int> groupMembers,
            ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            var wcfGroup = new WcfGroupUpdate
            {
                Group = new WcfGroup
                {
                    Deactivated = group.Deactivated,
                    Name = group.Name,
                    HomeLocationId = EventLog.ROOT_LOCATION_ID,
                },
                Employees = groupMembers.ToList(),
            };
            if (profile != null)
            {

                wcfGroup.Group.Name = $"{wcfGroup.Group.Name}_{profile.Name}";
            }
            if (mImportOptions.ImportZones)
            {
                // A zone that was not imported leaves the group at the root location.
                if (group.ZoneId != null && mLegacyZoneMapping.TryGetValue((int)group.ZoneId, out int zoneLocationId))
                {
                    wcfGroup.Group.HomeLocationId = zoneLocationId;
                }
            }

            var updater = new GroupServiceUpdater(wcfGroup);
            ExecuteServiceUpdater(updater, logInfo);
        }

        /// <summary>
        /// Creates active legacy parent locations as Wip locations under the root, or under their
        /// imported zone location when zones are imported. It maps legacy parent id to the new id
        /// plus the WorkOrderEntryEnabled flag.
        /// </summary>
        private void ImportParentLocations(List<ParentLocation> legacyParentLocations, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            int activeCount = legacyParentLocations
                .Count(p => p.Deactivated == false);
            ResetImportCount("Parent Locations", activeCount);

            mLegacyParentLocationMapping = new Dictionary<int, IdWithOption>(activeCount);
            foreach (ParentLocation legacyParentLocation in legacyParentLocations.Where(p => p.Deactivated == false))
            {
                IncrementImportCount();
                var wcfLocation = new WcfLocationUpdate
                {
                    Location = new WcfLocation(LocationTypes.Wip)
                    {
                        Name = legacyParentLocation.Location,
                    },
                    ParentId = EventLog.ROOT_LOCATION_ID,
                };
                if (mImportOptions.ImportZones)
                {
                    if (legacyParentLocation.ZoneId != null && mLegacyZoneMapping.TryGetValue((int)legacyParentLocation.ZoneId, out int zoneLocationId))
                    {
                        wcfLocation.ParentId = zoneLocationId;
                    }
                }

                var updater = new LocationServiceUpdater(wcfLocation, mUdfCache);
                if (ExecuteServiceUpdater(updater, logInfo))
                {
                    // Only parents in this map receive templates later; parents that failed or
                    // were deactivated are ignored by the junction step.
                    mLegacyParentLocationMapping.Add(legacyParentLocation.ParentId, new IdWithOption(wcfLocation.Location.Id, legacyParentLocation.WorkOrderEntryEnabled));
                }
            }
            SummaryImportCount(mLegacyParentLocationMapping.Count);
        }

        /// <summary>
        /// Creates active child locations as Process generic locations and maps legacy child id to
        /// new generic id plus WorkOrderEntryEnabled. These become the generics of the templates
        /// built by ImportParentChildLocationJunction.
        /// </summary>
        private void ImportChildLocations(List<ChildLocation> legacyChildLocations, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            int activeCount = legacyChildLocations
                .Count(p => p.Deactivated == false);
            ResetImportCount("Child Locations", activeCount);

            mLegacyChildLocationMapping = new Dictionary<int, IdWithOption>(activeCount);
            foreach (ChildLocation legacyChildLocation in legacyChildLocations.Where(p => p.Deactivated == false))
            {
                IncrementImportCount();
                var wcfLocationGeneric = new WcfLocationGeneric(-1, legacyChildLocation.Location, LocationGenericTypes.Process);

                var updater = new LocationGenericServiceUpdater(wcfLocationGeneric);
                if (ExecuteServiceUpdater(updater, logInfo))
                {
                    // The generic's Id after the update is recorded as the new child id.
                    mLegacyChildLocationMapping.Add(legacyChildLocation.ChildId, new IdWithOption(wcfLocationGeneric.Id, legacyChildLocation.WorkOrderEntryEnabled));
                }
            }
            SummaryImportCount(mLegacyChildLocationMapping.Count);
        }

        /// <summary>
        /// Turns legacy parent-child links into location templates. Each imported parent gets a
        /// template listing its imported children, and the parent location is then updated to point
        /// at that template.
        /// </summary>
        private void ImportParentChildLocationJunction(List<ParentLocation_ChildLocation> legacyJunctionList, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            // Grouping by parent id gives one template candidate per parent. Progress counts these
            // groups, including parents that are later skipped, and this step does not write a
            // summary line.
            var junctionsByParentLocationId = legacyJunctionList
                .GroupBy(lj => lj.ParentId)
                .ToList();
            ResetImportCount($"{GUIStrings.WorkLocationTemplates}", junctionsByParentLocationId.Count);
            // Holds only templates that passed validation, so only those can be reused when
            // combining.
            var createdTemplates = new List<WcfTemplateUpdate>();

            // The getter reads through the transaction's connection, so it sees parent locations
            // created earlier in this same import.
            var locationGetter = new WcfLocationGetter(logInfo.DbConnection);
            foreach (var locationJunction in junctionsByParentLocationId)
            {
                IncrementImportCount();
                // check if valid parent location
                if (mLegacyParentLocationMapping.TryGetValue(locationJunction.Key, out IdWithOption parentLocation))
                {
                    // Children missing from the child map, because they were deactivated or
                    // failed, are left out of the template; a parent can end up with an empty
                    // template.
                    var validModernGenericJunctions = new List<WcfTemplateGenericJunction>();
                    // get the children locations that are valid
                    foreach (var childJunction in locationJunction)
                    {
                        if (mLegacyChildLocationMapping.TryGetValue(childJunction.ChildId, out IdWithOption childLocation))
                        {
                            validModernGenericJunctions.Add(new WcfTemplateGenericJunction(childLocation.ModernId, childLocation.Option));
                        }
                    }
                    // Sorting by generic id makes the element-wise comparison independent of
                    // legacy link order. Children 5 and 3 become [3, 5], which matches another
                    // parent linked to 3 and 5 with the same flags.
                    var currentGenerics = validModernGenericJunctions
                        .OrderBy(mj => mj.GenericId)
                        .ToArray();

                    WcfTemplateUpdate template = null;
                    // With combining on, a parent whose sorted generics and work-order flags equal
                    // an existing template reuses that template instead of creating a new one. The
                    // shared template keeps the name of the first parent that created it.
                    if (mImportOptions.CombineIdenticalTemplates)
                    {
                        template = createdTemplates.FirstOrDefault(it => AreIdenticalTemplateJunctions(it.Generics, currentGenerics));
                    }

                    // The parent is read back from the database so the location update sends its
                    // stored record with only TemplateId changed.
                    var parentWcfLocation = locationGetter.GetByPrimaryKey(parentLocation.ModernId);
                    if (template == null)
                    {
                        template = new WcfTemplateUpdate
                        {
                            Name = $"{parentWcfLocation.Name} Template",
                            Generics = currentGenerics,
                        };

                        var templateUpdater = new LocationTemplateServiceUpdater(template);
                        if (ExecuteServiceUpdater(templateUpdater, logInfo))
                        {
                            createdTemplates.Add(template);
                        }
                        else
                        {
                            // If the new template fails validation, this parent is left without a
                            // template and nothing is added to createdTemplates.
                            continue;
                        }
                    }

                    // update template
                    parentWcfLocation.TemplateId = template.Id;
                    // template.Id, taken from a newly created or reused template, has been
                    // assigned to the parent just before this update.
                    var locationUpdate = new WcfLocationUpdate
                    {
                        Location = parentWcfLocation,
                    };
                    var locationUpdater = new LocationServiceUpdater(locationUpdate, mUdfCache);
                    ExecuteServiceUpdater(locationUpdater, logInfo);
                }
            }
        }

        /// <summary>
        /// Compares two sorted junction arrays position by position on generic id and work-order
        /// flag. Arrays of different length never match, and two empty arrays always match.
        /// </summary>
        private bool AreIdenticalTemplateJunctions(WcfTemplateGenericJunction[] junction1, WcfTemplateGenericJunction[] junction2)
        {
            if (junction1.Length != junction2.Length)
            {
                return false;
            }
            for (int i = 0; i < junction1.Length; i++)
            {
                if (junction1[i].GenericId != junction2[i].GenericId ||
                    junction1[i].WorkOrderEnabled != junction2[i].WorkOrderEnabled)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Applies legacy status types onto the built-in defaults with the same id. Ids with no
        /// default are skipped, protected defaults keep their behavior and names, and every matched
        /// type can take the legacy background color.
        /// </summary>
        private void ImportStatusTypes(List<StatusType> legacyStatusTypes, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            ResetImportCount(GUIStrings.StatusTypes, legacyStatusTypes.Count);

            // Legacy rows update these default objects and never add new status types.
            var defaults = StatusTypeDefaults.GetDefaults();
            int importCount = 0;
            foreach (StatusType legacyStatusType in legacyStatusTypes)
            {
                IncrementImportCount();
                var statusType = defaults
                    .FirstOrDefault(dmt => dmt.Id == legacyStatusType.Id);
                if (statusType == null)
                {
                    Log.Write($"Legacy status type id {legacyStatusType.Id} invalid, skipping import");
                    continue;
                }
                // Unprotected types take the behavior from TranslateLegacyStatusTypeToBehavior.
                // ReadyForPickup takes that behavior but keeps its default names.
                if (statusType.Protected == false)
                {
                    statusType.Behavior = TranslateLegacyStatusTypeToBehavior(legacyStatusType);
                    if (statusType.Id != (int)ToolStatuses.ReadyForPickup)
                    {
                        var nameText = new WcfCustomText
                        {
                            Localized = true,
                            de = legacyStatusType.CommonNameDe,
                            en = legacyStatusType.CommonNameEn,
                            es = legacyStatusType.CommonNameEs,
                            fr = legacyStatusType.CommonNameFr,
                            it = legacyStatusType.CommonNameIt,
                            ja = legacyStatusType.CommonNameJa,
                            ko = legacyStatusType.CommonNameKo,
                            pt = legacyStatusType.CommonNamePt,
                            zh = legacyStatusType.CommonNameZh,
                        };
                        // An empty Japanese name makes the code keep the default Japanese, Korean
                        // and Chinese texts together, while the other languages still come from
                        // the legacy row. The abbreviation below follows the same rule.
                        if (string.IsNullOrEmpty(legacyStatusType.CommonNameJa))
                        {
                            nameText.ja = statusType.NameText.ja;
                            nameText.ko = statusType.NameText.ko;
                            nameText.zh = statusType.NameText.zh;
                        }
                        statusType.NameText = nameText;
                        var abbrevText = new WcfCustomText
                        {
                            Localized = true,
                            de = legacyStatusType.AbbrvNameDe,
                            en = legacyStatusType.AbbrvNameEn,
                            es = legacyStatusType.AbbrvNameEs,
                            fr = legacyStatusType.AbbrvNameFr,
                            it = legacyStatusType.AbbrvNameIt,
                            ja = legacyStatusType.AbbrvNameJa,
                            ko = legacyStatusType.AbbrvNameKo,
                            pt = legacyStatusType.AbbrvNamePt,
                            zh = legacyStatusType.AbbrvNameZh,
                        };
                        if (string.IsNullOrEmpty(legacyStatusType.AbbrvNameJa))
                        {
                            abbrevText.ja = statusType.AbbrevText.ja;
                            abbrevText.ko = statusType.AbbrevText.ko;
                            abbrevText.zh = statusType.AbbrevText.zh;
                        }
                        statusType.AbbrevText = abbrevText;
                    }
                }
                // Only values 7 or 9 characters long after trimming are used. "#1A2B3C" is kept as
                // is, while "#FF1A2B3C" drops the two characters after the hash to give "#1A2B3C".
                // Any other length keeps the default background.
                legacyStatusType.BackgroundColor = legacyStatusType.BackgroundColor.Trim();
                if (legacyStatusType.BackgroundColor.Length == 7)
                {
                    statusType.Background = legacyStatusType.BackgroundColor;
                }
                else if (legacyStatusType.BackgroundColor.Length == 9)
                {
                    statusType.Background = $"#{legacyStatusType.BackgroundColor.Substring(3, 6)}";
                }

                // importCount counts successful updates only, so the summary can be lower than the
                // number processed.
                var updater = new StatusTypeServiceUpdater(statusType);
                if (ExecuteServiceUpdater(updater, logInfo))
                {
                    ++importCount;
                }
            }
            SummaryImportCount(importCount);
        }

        /// <summary>
        /// Creates local file servers with their path and notes, and maps legacy id to new id for
        /// those that pass validation.
        /// </summary>
        private void ImportLocalFileServers(List<LocalFileServer> legacyLocalFileServers, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            ResetImportCount(GUIStrings.LocalFileServers, legacyLocalFileServers.Count);

            mLegacyLocalFileServerMapping = new Dictionary<int, int>(legacyLocalFileServers.Count);
            foreach (LocalFileServer legacyLocalFileServer in legacyLocalFileServers)
            {
                IncrementImportCount();

                var wcfLocalFileServer = new WcfLocalFileServer
                {
                    Notes = legacyLocalFileServer.Notes,
                    ServerPath = legacyLocalFileServer.ServerPath,
                };

                var updater = new LocalFileServerServiceUpdater(wcfLocalFileServer);
                if (ExecuteServiceUpdater(updater, logInfo))
                {
                    mLegacyLocalFileServerMapping.Add(legacyLocalFileServer.Id, wcfLocalFileServer.Id);
                }
            }
            SummaryImportCount(mLegacyLocalFileServerMapping.Count);
        }

        /// <summary>
        /// Merges legacy parameters into the current service parameters, validates each parameter
        /// group, replaces any group that fails with null, and saves the result in one update.
        /// </summary>
        private void ImportParameters(List<Parameter> legacyParameters, List<UserDomain> legacyUserDomains, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            ResetImportCount(GUIStrings.Parameters, legacyParameters.Count);

            // Starting from the stored parameters keeps the current value of any setting that has
            // no legacy counterpart.
            var serviceParams = new ToolControlDatabase.Update.ServiceParametersDb(logInfo.DbConnection).GetServiceParameters();
            // The legacy domain list replaces the current one completely, so an empty legacy list
            // leaves no user domains.
            serviceParams.AuthenticationParams.UserDomains =
                legacyUserDomains.Select(lud => lud.Domain).ToArray();
            // Held apart from SmtpParams and handed to the SMTP validator and the final updater as
            // a separate argument.
            string smtpPassEncrypted = null;

            foreach (Parameter legacyParameter in legacyParameters)
            {
                IncrementImportCount();
                AdminDbParameterNames parameterName;
                // Enum.TryParse is case-sensitive in this overload, so a legacy name must match an
                // AdminDbParameterNames member exactly. Names that do not match are logged and
                // ignored.
                if (Enum.TryParse<AdminDbParameterNames>(legacyParameter.Name, out parameterName))
                {
                    switch (parameterName)
                    {
                        // These four legacy parameters are read but not carried over.
                        case AdminDbParameterNames.SystemFileUpdateDate:
                        case AdminDbParameterNames.Language:
                        case AdminDbParameterNames.CalibrationWarningTime:
                        case AdminDbParameterNames.InspectionWarningtime:
                            continue;

                        case AdminDbParameterNames.AtcMaintenanceDateLockout:
                            serviceParams.MaintenanceDateLockout = legacyParameter.ValueBoolean;
                            continue;

                        case AdminDbParameterNames.AuthenticationMode:
                            if (legacyParameter.ValueLong != null && Enum.IsDefined(typeof(AuthenticationMode), legacyParameter.ValueLong))
                            {
                                serviceParams.AuthenticationParams.Mode = (AuthenticationMode)legacyParameter.ValueLong;
                            }
                            continue;

                        case AdminDbParameterNames.CardScannerConfig:
                            if (legacyParameter.ValueLong != null && Enum.IsDefined(typeof(CardScannerConfig), legacyParameter.ValueLong))
                            {
                                serviceParams.CardScannerConfig = (CardScannerConfig)legacyParameter.ValueLong;
                            }
                            else
                            {
                                Log.Write(Log.Type.ERROR, $"CardScannerConfig type {legacyParameter.ValueLong} not valid");
                            }
                            continue;

                        case AdminDbParameterNames.DeviceBanner:
                            serviceParams.DeviceBanner = legacyParameter.ValueText;
                            continue;

                        case AdminDbParameterNames.DeviceChargerShutdownDelaySeconds:
                            // The validator decides whether the legacy delay is accepted. A
                            // rejected value is logged, and the current value stays until the
                            // final check after the loop.
                            if (WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(
                                legacyParameter.ValueLong, out var validationError))
                            {
                                serviceParams.DeviceBatteryControlShutdownDelaySeconds = legacyParameter.ValueLong;
                            }
                            else
                            {
                                Log.Write(validationError.LogInfo());
                            }
                            continue;

                        case AdminDbParameterNames.DeviceServiceAccess:
                            if (string.IsNullOrEmpty(legacyParameter.ValueText) == false)
                            {
                                try
                                {
                                    // The legacy access value is decrypted with the legacy DES
                                    // routine and stored as a salt and hash. A decrypt error only
                                    // logs a message, so the current access value stays.
                                    serviceParams.DeviceServiceParams.Access = DeviceServiceAccessHelper.GetSaltAndHash(
                                        Encryption.LegacyDesDecrypt(legacyParameter.ValueText));
                                }
                                catch (Exception)
                                {
                                    Log.Write("Failed to extract legacy device service access");
                                }
                            }
                            continue;

                        case AdminDbParameterNames.DeviceServiceLockoutAttempts:
                            // Null lockout values leave the current setting; the same applies to
                            // the duration and enabled flag below.
                            if (legacyParameter.ValueLong == null)
                            {
                                continue;
                            }
                            serviceParams.DeviceServiceParams.AllowedAttempts = (int)legacyParameter.ValueLong;
                            continue;

                        case AdminDbParameterNames.DeviceServiceLockoutDuration:
                            if (legacyParameter.ValueLong == null)
                            {
                                continue;
                            }
                            serviceParams.DeviceServiceParams.LockoutDuration = (int)legacyParameter.ValueLong;
                            continue;

                        case AdminDbParameterNames.DeviceServiceLockoutEnabled:
                            if (legacyParameter.ValueBoolean == null)
                            {
                                continue;
                            }
                            serviceParams.DeviceServiceParams.Enabled = (bool)legacyParameter.ValueBoolean;
                            continue;

                        case AdminDbParameterNames.IssuedToolsPastDueTimeLength:
                            if (WcfServiceParametersValidator.ValidateIssuedToolsPastDueTimeLength(
                                legacyParameter.ValueLong, out validationError))
                            {
                                serviceParams.IssuedToolsPastDueTimeLength = legacyParameter.ValueLong;
                            }
                            else
                            {
                                Log.Write(validationError.LogInfo());
                            }
                            continue;

                        case AdminDbParameterNames.SmtpFromAddress:
                            if (legacyParameter.ValueText == null)
                            {
                                continue;
                            }
                            serviceParams.SmtpParams.FromAddress = legacyParameter.ValueText;
                            continue;

                        case AdminDbParameterNames.SmtpFromName:
                            if (legacyParameter.ValueText == null)
                            {
                                continue;
                            }
                            serviceParams.SmtpParams.FromName = legacyParameter.ValueText;
                            continue;

                        // One legacy SmtpHost row carries the host name, the port and the SSL
                        // flag, each applied only when present.
                        case AdminDbParameterNames.SmtpHost:
                            if (legacyParameter.ValueText != null)
                            {
                                serviceParams.SmtpParams.HostName = legacyParameter.ValueText;
                            }
                            if (legacyParameter.ValueLong != null)
                            {
                                serviceParams.SmtpParams.HostPort = (int)legacyParameter.ValueLong;
                            }
                            // UseSsl is true only when the legacy boolean is true. A null value
                            // counts as false, which later also clears the SMTP user name and
                            // password.
                            serviceParams.SmtpParams.UseSsl = legacyParameter.ValueBoolean == true;
                            continue;

                        case AdminDbParameterNames.SmtpPassword:
                            if (string.IsNullOrEmpty(legacyParameter.ValueText))
                            {
                                continue;
                            }
                            // delay due to re-verification step
                            try
                            {
                                // The decrypted password is re-encrypted with KeyManager and held
                                // in a local instead of in SmtpParams. A decrypt error logs a
                                // message and leaves the previous local value, which starts as
                                // null.
                                smtpPassEncrypted =
                                    KeyManager.EncryptKey(Encryption.LegacyDesDecrypt(legacyParameter.ValueText));
                            }
                            catch (Exception)
                            {
                                Log.Write("Failed to extract legacy smtp password");
                            }
                            continue;

                        case AdminDbParameterNames.SmtpUsername:
                            if (legacyParameter.ValueText == null)
                            {
                                continue;
                            }
                            serviceParams.SmtpParams.UserName = legacyParameter.ValueText;
                            continue;

                        // Tool field titles are copied even when null, so a null legacy value
                        // replaces the current title.
                        case AdminDbParameterNames.UserDefinedFieldTitleTool01:
                            serviceParams.UserDefinedFieldTitleTool01 = legacyParameter.ValueText;
                            continue;

                        case AdminDbParameterNames.UserDefinedFieldTitleTool02:
                            serviceParams.UserDefinedFieldTitleTool02 = legacyParameter.ValueText;
                            continue;

                        // Every enum member has its own case above, so this branch only logs names
                        // that parse to a value outside the listed members.
                        default:
                            Log.Write(Log.Type.WARN, $"No handler for legacy parameter {parameterName}");
                            continue;
                    }
                }
                else
                {
                    Log.Write(Log.Type.WARN, $"Could not parse {legacyParameter.Name} as legacy enum");
                }
            }

            // Without SSL, the SMTP user name and password are dropped before validation.
            if (serviceParams.SmtpParams.UseSsl == false)
            {
                serviceParams.SmtpParams.UserName = null;
                smtpPassEncrypted = null;
            }
            // Each validator's failures are logged, and the whole group is then set to null
            // instead of being saved partly; the final updater receives that null group.
            var failures = SmtpParametersValidator.Validate(serviceParams.SmtpParams, smtpPassEncrypted, logInfo.DbConnection, true);
            if (failures.Count > 0)
            {
                foreach (var failure in failures)
                {
                    Log.Write(failure.LogInfo());
                }
                serviceParams.SmtpParams = null;
            }

            failures = DeviceServiceLockoutParametersValidator.Validate(serviceParams.DeviceServiceParams, logInfo.DbConnection, true);
            if (failures.Count > 0)
            {
                foreach (var failure in failures)
                {
                    Log.Write(failure.LogInfo());
                }
                serviceParams.DeviceServiceParams = null;
            }

            // BypassLoginCheck is set before validation, so the authentication validator runs with
            // it on.
            serviceParams.AuthenticationParams.BypassLoginCheck = true;
            failures = AuthenticationParametersValidator.Validate(serviceParams.AuthenticationParams, logInfo.DbConnection, true);
            if (failures.Count > 0)
            {
                foreach (var failure in failures)
                {
                    Log.Write(failure.LogInfo());
                }
                serviceParams.AuthenticationParams = null;
            }

            // The battery delay is checked again because it may still hold the stored value rather
            // than a validated legacy one. An invalid value is replaced by the validator's
            // minimum.
            if (WcfServiceParametersValidator.ValidateDeviceBatteryControlShutdownDelay(
                serviceParams.DeviceBatteryControlShutdownDelaySeconds, out var shutdownValidationError) == false)
            {
                Log.Write(shutdownValidationError.LogInfo());
                serviceParams.DeviceBatteryControlShutdownDelaySeconds =
                    WcfServiceParametersValidator.MIN_BATTERY_CONTROL_SHUTDOWN_DELAY_SECONDS;
            }

            // All merged parameters are saved in one updater call, together with the separately
            // held SMTP password.
            ExecuteServiceUpdater(new ServiceParameterServiceUpdater(serviceParams, smtpPassEncrypted), logInfo);
        }

        /// <summary>
        /// Picks the first matching behavior in the priority order alert, hide, warning. A type
        /// with both GenerateAlert and HideIssuedToolState becomes KeyNotify, and one with only
        /// ReturnWarning becomes KeyWarning.
        /// </summary>
        private StatusTypeBehaviors TranslateLegacyStatusTypeToBehavior(StatusType legacy)
        {
            if (legacy.GenerateAlert)
            {
                return StatusTypeBehaviors.KeyNotify;
            }
            else if (legacy.HideIssuedToolState)
            {
                return StatusTypeBehaviors.Hide;
            }
            else if (legacy.IssuedWarning || legacy.ReturnWarning)
            {
                return StatusTypeBehaviors.KeyWarning;
            }
            else
            {
                return StatusTypeBehaviors.Regular;
            }
        }

        /// <summary>
        /// Shared by every step. Validation errors are logged as one ToolControlValidationException
        /// and reported as false, without calling ManageUpdate, so callers skip mapping that item.
        /// Exceptions from ManageUpdate are not caught here and abort the transaction.
        /// </summary>
        private bool ExecuteServiceUpdater(AbstractServiceUpdater updater, ToolControlDatabase.ChangeLogging.LogInfo logInfo)
        {
            var errors = updater.Validate(logInfo);
            if (errors.Count > 0)
            {
                Log.Write(new ToolControlValidationException(ConditionLocations.ValidateLegacyImport, errors));
                return false;
            }
            updater.ManageUpdate(logInfo, mManager.EventManager);
            return true;
        }

        /// <summary>
        /// Copies legacy employee images, named by legacy employee id, into the file store of the
        /// matching new employee. For example, 42.jpg is copied for the employee mapped from legacy
        /// id 42 when that employee has an ImageUpdated time.
        /// </summary>
        private void ImportEmployeeImages(string sourceDirectory)
        {
            var directoryInfo = new DirectoryInfo(sourceDirectory);
            // GetFiles throws when the EmployeeImages folder does not exist, which ends the whole
            // import as an error. The progress total counts every file, but the counter advances
            // only for copied images.
            var fileInfos = directoryInfo.GetFiles();
            int totalCount = 0;
            ResetImportCount(GUIStrings.EmployeeImage, fileInfos.Length);

            // This step opens its own connection through DalFactory instead of using the one
            // carried in LogInfo.
            using (DbConnection conn = DalFactory.GetDbConnection(mManager.DbConnectionString))
            {
                conn.Open();
                var dbEmployees = new ToolControlDatabase.Update.EmployeeDb(conn, gotoRawData: true);

                foreach (string legacyFileName in fileInfos
                    .Where(f => f.Name.EndsWith("jpg", StringComparison.OrdinalIgnoreCase))
                    .Select(f => f.FullName))
                {
                    // Files whose base name is not an integer, such as photo.jpg, are ignored.
                    if (int.TryParse(Path.GetFileNameWithoutExtension(legacyFileName), out int legacyEmployeeId))
                    {
                        if (mLegacyEmployeeMapping.TryGetValue(legacyEmployeeId, out int currentEmployeeId))
                        {
                            var employee = dbEmployees.GetById(currentEmployeeId);
                            // Employees without an ImageUpdated time are skipped, because that
                            // timestamp is part of the target file location.
                            if (employee != null && employee.ImageUpdated != null)
                            {
                                // The target path is built from the employee-image file type, the
                                // new employee id and the ImageUpdated ticks, with isLocal set to
                                // true.
                                var typeLocator = new FileTypesLocator(new WcfFileTransferRequest
                                {
                                    Type = FileTypes.EmployeeImage,
                                    TypeIndex = currentEmployeeId,
                                    TimeStampTicks = ((DateTime)employee.ImageUpdated).Ticks,
                                },
                                relativePaths: null, isLocal: true);
                                typeLocator.CreateDirectoryIfDoesNotExist();
                                // overwrite: true replaces any file already at the target path
                                // instead of throwing.
                                File.Copy(legacyFileName, typeLocator.FullPath, overwrite: true);
                                IncrementImportCount();
                                ++totalCount;
                            }
                        }
                    }
                }
            }
            SummaryImportCount(totalCount);
        }

        #endregion Private Methods

        #region Private Fields

        /// <summary>
        /// Created in the constructor and passed to every LocationServiceUpdater.
        /// </summary>
        private readonly IUserDefinedFieldCacheProvider mUdfCache;
        /// <summary>
        /// Folder of the picked file. Images are read from it, and the employee mapping is written
        /// into it.
        /// </summary>
        private string mImportDirectoryPath;
        /// <summary>
        /// Progress state shared by ResetImportCount, IncrementImportCount and SummaryImportCount;
        /// each import step overwrites it.
        /// </summary>
        private int mImportCount;
        private int mImportTotal;
        /// <summary>
        /// Starts at 1, not 0, so the modulo in IncrementImportCount has a nonzero divisor even
        /// before the first ResetImportCount.
        /// </summary>
        private int mRefreshInterval = 1;
        private string mImportObjectName = "";
        /// <summary>
        /// Service status saved before the stop, read by FinishProcessWithServiceRestart.
        /// </summary>
        private ServiceControllerStatus mInitialServiceStatus;
        /// <summary>
        /// Set by OnUserOptionsSelected before any import step can run.
        /// </summary>
        private ImportOptions mImportOptions;

        /// <summary>
        /// Legacy-to-new id maps filled by the import steps and read by later steps. Each is null
        /// until its step runs, and the zone map stays null when zones are not imported.
        /// </summary>
        private Dictionary<int, int> mLegacyZoneMapping;
        private Dictionary<int, int> mLegacyEmployeeMapping;
        private Dictionary<int, IdWithOption> mLegacyParentLocationMapping;
        private Dictionary<int, IdWithOption> mLegacyChildLocationMapping;
        private Dictionary<int, int> mLegacyLocalFileServerMapping;

        /// <summary>
        /// Names matched against legacy parameter names by Enum.TryParse in ImportParameters; each
        /// member is handled by its own case in the switch there.
        /// </summary>
        private enum AdminDbParameterNames
        {
            SmtpHost,
            SmtpFromAddress,
            SmtpFromName,
            SmtpUsername,
            SmtpPassword,
            UserDefinedFieldTitleTool01,
            UserDefinedFieldTitleTool02,
            AuthenticationMode,
            AtcMaintenanceDateLockout,
            DeviceBanner,
            SystemFileUpdateDate,
            DeviceServiceAccess,
            CardScannerConfig,
            DeviceServiceLockoutEnabled,
            DeviceServiceLockoutAttempts,
            DeviceServiceLockoutDuration,
            DeviceChargerShutdownDelaySeconds,
            IssuedToolsPastDueTimeLength,
            Language,
            CalibrationWarningTime,
            InspectionWarningtime,
        }

        #endregion Private Fields

    }
}
