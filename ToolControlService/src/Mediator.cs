/*
 * Acts as the service's central hub, connecting the database, connected admin and device channels,
 * background managers and file transfers. The constructor builds the database connection string
 * from the preferences. Unless told not to, it then subscribes to events and hands schema updates,
 * manager creation and device status resets to a BackgroundWorker; Initialized turns true only
 * when that work succeeds. Data changes go through ExecuteUpdater, which runs a batch of update
 * managers in one transaction and sends the callbacks they collected to admins and devices only
 * after commit. File push and pull map file and stream failures to ToolControlException condition
 * codes, and Dispose undoes the event subscriptions and disposes the managers.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Transactions;
using Common;
using Microsoft.Practices.Composite.Events;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.Getters;
using ToolControlDatabase.UserDefinedFields;
using ToolControlDatabase.Update;
using ToolControlOperations;
using ToolControlOperations.EventLog.Events;
using ToolControlOperations.FileTransfer;
using ToolControlService;
using ToolControlService.CallbackManagement;
using ToolControlService.CallbackUpdates;
using ToolControlService.Constants;
using ToolControlService.FileManagement;
using ToolControlService.FileManagement.Attachments;
using ToolControlService.ToolCribSeatManagement;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Events;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

#endregion

namespace ToolControlService
{
	/// <summary>
	/// </summary>
	public class Mediator : IServiceInfo, IReportEventLog, IMediator_AdminInterface
	{
		#region Constructor
		/// <param name="preferences"></param>
		/// <param name="initialize">False for service verification only</param>
		public Mediator(ServicePreferences preferences, bool initialize = true)
		{
			// Preferences are stored first because the log rollover handler and every later step
			// read them; the file locations, key pair and legacy conversion are set up before the
			// connection string is built.
			mServicePreferences = preferences;
			FileTypesLocator.ConfigForServiceOrServiceConfig(mServicePreferences);
			ServiceKeyManager.MakeNewAsymmetricKeys();
			var fileMgr = new ServicePreferencesFileManager();
			fileMgr.ConvertFromLegacyAndSave(mServicePreferences);
			// DalFactory is static, so this engine choice applies to every connection the process
			// opens afterwards.
			DalFactory.SQLEngine = DalFactory.SQLEngineType.SqlServer; // Implementation may change

			// Windows authentication needs only server and database name; otherwise a stored,
			// encrypted password is required and decrypted through ServiceKeyManager.
			if (preferences.DatabaseUseWindowsAuthentication)
			{
				mDbConnectionString = DalFactory.CreateSqlDatabaseConnectionString(preferences.DatabaseServer, preferences.DatabaseName);
			}
			else
			{
				// A null or empty stored password logs a hint and aborts construction, so no
				// Mediator exists without a usable SQL login.
				if (string.IsNullOrEmpty(preferences.DatabasePassword_V9_0_6_X))
				{
					Common.Log.Write(Common.Log.Type.System1, "Database password is not set.  Please run Service_Config.exe to set database login");
					throw new Exception("No database password defined");
				}
				mDbConnectionString = DalFactory.CreateSqlDatabaseConnectionString(preferences.DatabaseServer, preferences.DatabaseName, preferences.DatabaseUser, ServiceKeyManager.DecryptKey(preferences.DatabasePassword_V9_0_6_X));
			}
			// Log.LogRolloverEvent is a static event and keeps this instance reachable until
			// Dispose removes the handler.
			Common.Log.LogRolloverEvent += OnLogRolloverEvent;

			// With initialize false only the UDF cache is built: no event subscriptions, no
			// background work, Initialized stays false and the managers stay null, which Dispose's
			// null checks allow for.
			if(initialize)
			{
				Initialize();
			}
			else
			{
				UserDefinedFieldCache = new UdfCacheManager(mDbConnectionString, false);
			}
		}

		/// <summary>
		/// Writes a header block (id info, preferences, culture, OS, data folder override) at the
		/// top of each new log file, then re-logs the license. Exceptions are swallowed because the
		/// log itself is what failed.
		/// </summary>
		void OnLogRolloverEvent()
		{
			try
			{
				var newHeaderText = new StringBuilder();
				newHeaderText.AppendLine(LogExtensions.CommonIdInfoString);
				newHeaderText.AppendLine(mServicePreferences?.LogInfo());
				newHeaderText.AppendLine(LogExtensions.CultureInfoString);
				newHeaderText.AppendLine(LogExtensions.OsVersionInfo);
				if (FileTypesLocator.ProgramDataFolderOverride != null)
				{
					newHeaderText.AppendLine("Program data folder override is " + FileTypesLocator.ProgramDataFolderOverride);
				}

				Common.Log.Write(newHeaderText.ToString());
				// Re-log license - incase date has changed
				LicensingHelper.GetCurrent(false);
			}
			catch (Exception)
			{
				// No point logging in the log rollover event as it has failed.
			}
		}

		/// <summary>
		/// Private aggregator that carries DateChangedEvent and ReportSystemErrorEvent and is
		/// handed to every update manager in ExecuteUpdater.
		/// </summary>
		private readonly IEventAggregator mServiceEventAggregator = new EventAggregator();

		#endregion Constructor

		#region Dispose
		/// <summary>
		/// Reverses the subscriptions made by the constructor and Initialize; the null-conditional
		/// disposals cover managers that were never created because initialization was skipped or
		/// had not finished.
		/// </summary>
		public void Dispose()
		{
			Common.Log.LogRolloverEvent -= OnLogRolloverEvent;
			if(mDateChangeMonitor != null)
			{
				mDateChangeMonitor.Dispose();
				mDateChangeMonitor = null;
			}
			mServiceEventAggregator.GetEvent<DateChangedEvent>().Unsubscribe(OnDateChangedEvent);
			ServiceEventAggregator.GetEvent<ServiceEvents.ReportSystemErrorEvent>().Unsubscribe(OnReportSystemErrorEvent);
			mDeviceList.StatusChanged -= OnDeviceListStatusChanged;

			mEmailManager?.Dispose();
			mReportScheduler?.Dispose();
			mNotificationsMgr?.Dispose();
			mDeviceOnlineMgr?.Dispose();
			UserDefinedFieldCache?.Dispose();
		}
		#endregion

		#region Initialization
		/// <summary>
		/// Attaches handlers and creates the authenticator and seat manager synchronously, then
		/// moves the database-heavy work to a BackgroundWorker so the constructor returns without
		/// waiting for it.
		/// </summary>
		private void Initialize()
		{
			mDeviceList.StatusChanged += OnDeviceListStatusChanged;
			ServiceEventAggregator.GetEvent<ServiceEvents.ReportSystemErrorEvent>().Subscribe(OnReportSystemErrorEvent);
			mAuthenticator = new Authenticator();
			ToolCribSeatManager = new ToolCribSeatManager(mAdminList);
			var initializationWorker = new BackgroundWorker();
			initializationWorker.DoWork += InitializeLongRunning;
			initializationWorker.RunWorkerCompleted += OnInitializationCompleted;
			initializationWorker.RunWorkerAsync();
		}

		/// <summary>
		/// Runs on the worker thread and sets up the database before anything relies on it, then
		/// creates the managers and marks every device offline.
		/// </summary>
		private void InitializeLongRunning(object sender, DoWorkEventArgs e)
		{
			// The schema update runs before any other query so that the later reads and writes
			// match the current tables.
			new DbUpdater(mDbConnectionString).DbUpdate();
			using (var dbCon = DalFactory.GetDbConnection(DbConnectionString))
			{
				dbCon.Open();
				ProfileDefaultChecker.VerifyAndFixDefaultProfiles(dbCon);
			}
			UserDefinedFieldCache = new UdfCacheManager(mDbConnectionString, false);
			mEmailManager = new EmailSupport(this);
			mNotificationsMgr = new NotificationsManager(this);
			mDeviceOnlineMgr = new DeviceOnlineManager(this, this);
			mReportScheduler = new ScheduledReportQueue(this);

			// Set any devices that are still online to offline
			using (var dbCon = DalFactory.GetDbConnection(DbConnectionString))
			{
				dbCon.Open();
				var toolStatusUpdater = new ToolStatusDb(dbCon);

				// Reset all tool current status rows
				var defaultStatus = new WcfToolStatus
				{
					ToolID = WcfTool.UnassignedId,
					StatusID = (int)ConditionCodes.RESET,
					DateApplied = DateTime.UtcNow,
				};
				toolStatusUpdater.AddForActiveDevices(defaultStatus);

				// Serial numbers of devices whose tool is not deactivated are sorted and each is
				// reported offline to the online manager.
				var serialNumbers = new WcfDeviceGetter(dbCon)
								.FilterByToolNotDeactivated().Select(d => d.SerialNumber).OrderBy(x => x).ToList();
				serialNumbers.ForEach(d => mDeviceOnlineMgr.DeviceOnlineStatusChange(d, false, true));
				// length 15, split log prints to match log
				int splitLength = 15;
				var devSerLog = new StringBuilder(string.Format("Active Device Serial Numbers: ({0})", serialNumbers.Count));
				for (int i = 0; i < serialNumbers.Count; i += splitLength)
				{
					devSerLog.Append("\n" + string.Join(", ", serialNumbers.Skip(i).Take(splitLength)));
				}
				Common.Log.Write(devSerLog.ToString());
			}

			// The monitor raises DateChangedEvent through the private aggregator, which drives the
			// daily temporary file cleanup.
			mDateChangeMonitor = new DateChangeMonitor(mServiceEventAggregator);
			mServiceEventAggregator.GetEvent<DateChangedEvent>().Subscribe(OnDateChangedEvent);
		}

		/// <summary>
		/// On error the message is flushed to the log before the exception is thrown, and the
		/// ExitCode value is carried as the exception message text.
		/// </summary>
		private void OnInitializationCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Error != null)
			{
				Common.Log.Write(Common.Log.Type.System1, "Error encountered during system Initialization {0}", e.Error);
				Common.Log.Flush();
				throw new Exception(((int)ExitCode.ExceptionOnInitialization).ToString());
			}
			Common.Log.Write("System initialization complete");
			// Set only on success, so Initialized stays false after a failed start.
			mInitialized = true;
			// The handlers are detached and the worker disposed because initialization runs only
			// once.
			var worker = sender as BackgroundWorker;
			if (worker != null)
			{
				worker.DoWork -= InitializeLongRunning;
				worker.RunWorkerCompleted -= OnInitializationCompleted;
				worker.Dispose();
			}

			// Called here because mReportScheduler is created on the worker and does not exist
			// before initialization completes.
			mReportScheduler.OnScheduledReportUpdated(StdId.NewId);
		}
		#endregion Initialization

		#region Callbacks

		private void OnDateChangedEvent(object data)
		{
			Common.Log.Write("Entering...");
			FileTransferFolderCleanup();
		}

		/// <summary>
		/// Skips a disconnect for a serial that is already back in the online list, so closing a
		/// stale channel cannot mark a reconnected device offline. Otherwise the new state is
		/// stored through an updater with no logged-in employee and passed to the online manager.
		/// </summary>
		private void OnDeviceListStatusChanged(DeviceListStatusChangeInfo info)
		{
			// Bug 11630 - getting reboots from teamviewer causes devices to show up as online when they are not
			foreach(var serialNumber in info.SerialNumbers)
			{
				if (!info.IsConnecting && mDeviceList.SerialNumbersOnline.Any(s => s == serialNumber))
				{
					Common.Log.Write(string.Concat("Device ", serialNumber," old channel closed, but has already reconnected so will not be marked offline"));
				}
				else
				{
					ExecuteUpdater(new DeviceOnlineServiceUpdater(serialNumber, info.IsConnecting), StdId.NewId);
					mDeviceOnlineMgr.DeviceOnlineStatusChange(serialNumber, info.IsConnecting);
				}
			}
		}

		/// <summary>
		/// A system error is logged as a one-element batch through the same path as device events.
		/// </summary>
		private void OnReportSystemErrorEvent(WcfEventLog eventLog)
		{
			ReportEventLogs(new List<WcfEventLog> { eventLog });
		}

		/// <summary>
		/// These four methods pass straight to the admin or device channel list.
		/// </summary>
		public void SendCallbacksToAllAdmins(IEnumerable<ICallbackUpdate> callbackUpdates)
		{
			mAdminList.SendCallbacksToAllAdmins(callbackUpdates);
		}

		public void SendCallbacksToAllDevices(IEnumerable<ICallbackUpdate> callbackUpdates)
		{
			mDeviceList.SendCallbacksToAllDevices(callbackUpdates);
		}

		public void SendPendingUpdatesToAllDevices()
		{
			mDeviceList.SendPendingUpdatesToAllDevices();
		}

		public void ExecuteCallbackOnDevice(string serialNumber, ICallbackUpdate callback)
		{
			mDeviceList.ExecuteCallbackOnDevice(serialNumber, callback);
		}
		#endregion

		#region Service Event Aggregator
		public IEventAggregator ServiceEventAggregator
		{
			get { return mServiceEventAggregator; }
		}
		#endregion

		#region ChannelManagement
		/// <summary>
		/// Both lists live as long as the Mediator and are shared with every channel manager
		/// created below; they are the targets of the Send methods.
		/// </summary>
		private readonly AdminChannelList mAdminList = new AdminChannelList();
		private readonly DeviceChannelList mDeviceList = new DeviceChannelList();

		public ChannelManager RegisterAdminChannel()
		{
			return ChannelManagerFactory.CreateAdminChannelManager(mAdminList);
		}

		public ChannelManagerDevice RegisterDeviceChannel(WcfDevice device, WcfLocation deviceLocation)
		{
			return ChannelManagerFactory.CreateDeviceChannelManager(mDeviceList, mDbConnectionString, device, deviceLocation, UserDefinedFieldCache);
		}
		#endregion

		#region Authenticate User
		private Authenticator mAuthenticator;

		/// <summary>
		/// A null newPassword means a plain login, and a non-null one means a password change. On
		/// any non-success result employeeId is reset to StdId.NewId, so callers never receive the
		/// id of a failed login.
		/// </summary>
		public AuthenticationResult AuthenticateUser(string userName, string password, string newPassword, out int employeeId)
		{
			employeeId = StdId.NewId;

			if (newPassword == null)
			{
				using (DbConnection dbCon = DalFactory.GetDbConnection(DbConnectionString))
				{
					dbCon.Open();
					// Authentication parameters are reloaded from the database on every call, so
					// edits take effect at the next login without a restart.
					mAuthenticator.AuthenticationParametersCurrent = new ServiceParametersDb(dbCon).GetAuthenticationParams();
					var result = mAuthenticator.AuthenticateUser(userName, password, dbCon, out employeeId);
					if (result != AuthenticationResult.Success)
					{
						employeeId = StdId.NewId;
					}
					return result;
				}
			}
			else
			{
				// These checks run before any database access: empty gives NoNewPassword, equal to
				// the old password gives OldPasswordIsNew, and under 6 characters (for example
				// "abc12") gives NewPasswordTooShort.
				if (string.IsNullOrEmpty(newPassword))
				{
					return AuthenticationResult.NoNewPassword;
				}
				if (newPassword == password)
				{
					return AuthenticationResult.OldPasswordIsNew;
				}
				if (newPassword.Length < 6)
				{
					return AuthenticationResult.NewPasswordTooShort;
				}
				using (DbConnection dbCon = DalFactory.GetDbConnection(DbConnectionString))
				{
					dbCon.Open();
					mAuthenticator.AuthenticationParametersCurrent = new ServiceParametersDb(dbCon).GetAuthenticationParams();
					var result = mAuthenticator.AuthenticateUser(userName, password, dbCon, out employeeId);
					// SuccessRenewalPeriodExpired is accepted so an expired password can still be
					// changed; after the update the result is reported as plain Success.
					if (result == AuthenticationResult.Success || result == AuthenticationResult.SuccessRenewalPeriodExpired)
					{
						// Update the employee to change password
						var employee = new EmployeeDb(dbCon).GetById(employeeId);
						var manager = new EmployeeServiceUpdater(new WcfEmployeeUpdate()
						{
							Employee = employee,
							EmployeeAccess = new WcfEmployeeAccess()
							{	EmployeeId = employeeId, ForcePwChange = false, PwHash = newPassword }
						});
						// The change runs as the employee's own request, so it is logged and
						// attributed to that id.
						ExecuteUpdater(manager, employeeId);
						result = AuthenticationResult.Success;
					}
					else
					{
						employeeId = StdId.NewId;
					}
					return result;
				}
			}
		}
		#endregion ChannelManagement

		#region Execute Update Methods/Properties
		/// <summary>
		/// Execute a single update
		/// </summary>
		/// <param name="manager"></param>
		/// <param name="loggedInEmployeeId"></param>
		public void ExecuteUpdater(IServiceUpdateManager manager, int loggedInEmployeeId)
		{
			// Wrapped as a one-element batch so single updates share the transaction and callback
			// handling.
			ExecuteUpdater(new List<IServiceUpdateManager> { manager }, loggedInEmployeeId);
		}

		/// <summary>
		/// Execute multiple updates in the same transaction.
		/// </summary>
		/// <param name="managers"></param>
		/// <param name="loggedInEmployeeId"></param>
		public void ExecuteUpdater(IReadOnlyList<IServiceUpdateManager> managers, int loggedInEmployeeId)
		{
			// Starts true so a failed batch is always logged in finally; only after success is it
			// replaced by whether any manager asks for logging.
			var alwaysWriteLogs = true;
			var updateListLog = new StringBuilder();
			try
			{
				// The start message is written only for batches of more than one update.
				if (managers.Count > 1)
				{
					if (loggedInEmployeeId == StdId.NewId)
					{
						Common.Log.Write(string.Format("Starting {0} updates", managers.Count));
					}
					else
					{
						Common.Log.Write(string.Format("Starting {0} update requests by employee {1}", managers.Count, loggedInEmployeeId));
					}
				}
				var adminCallbacks = new List<ICallbackUpdate>();
				bool devicePendingUpdateGenerated = false;
				// The accumulators are cleared at the start so that, if the wrapper invokes the
				// delegate again, nothing from an earlier attempt carries over.
				SqlErrorCatcher.SqlToToolControlWrapper(() =>
				{
					updateListLog.Clear();
					adminCallbacks.Clear();
					devicePendingUpdateGenerated = false;
					// All managers share one TransactionScope and connection; any exception before
					// scope.Complete rolls back the whole batch, so it is all or nothing.
					using (var scope = new TransactionScope())
					{
						using (DbConnection dbCon = DalFactory.GetDbConnection(mDbConnectionString))
						{
							dbCon.Open();
							var logInfo = new LogInfo(dbCon, loggedInEmployeeId, DateTime.UtcNow);
							foreach (var manager in managers)
							{
								try
								{
									updateListLog.AppendLine(manager.GetUpdateType() + ": " + manager.GetUpdateInfo());
									// A single validation error in any manager aborts the entire
									// batch.
									var validationErrors = manager.Validate(logInfo);
									if (validationErrors.Count > 0)
									{
										throw new ToolControlValidationException(ConditionLocations.SERVICE_ON_REQ, validationErrors);
									}
									// Callbacks are only collected here and sent after commit, so
									// admins never see changes that were rolled back.
									manager.ManageUpdate(logInfo, mServiceEventAggregator);
									adminCallbacks.AddRange(manager.Callbacks);
									devicePendingUpdateGenerated |= manager.GeneratesDevicePendingUpdates;
								}
								catch (ToolControlException)
								{
									// ToolControlExceptions pass through unchanged. SqlExceptions
									// are rethrown after recording the previous state, and any
									// other exception becomes a generic EXCEPTION condition after
									// its details are recorded.
									throw;
								}
								catch (SqlException)
								{
									updateListLog.AppendLine("Update failed. Previous =\n" + manager.GetPreviousInfo());
									throw;
								}
								catch (Exception e)
								{
									updateListLog.AppendLine(string.Format("Update failed. Previous =\n{0}\n{1}", manager.GetPreviousInfo(), e));
									throw new ToolControlException(new ConditionInfo(ConditionCodes.EXCEPTION, ConditionLocations.SERVICE_ON_REQ, null), null);
								}
							}
						}
						scope.Complete();
					}
				}, ConditionLocations.SERVICE_ON_REQ);

				// Reached only after the transaction committed; devices are told to fetch pending
				// updates only if some manager generated them.
				SendCallbacksToAllAdmins(adminCallbacks);
				if (devicePendingUpdateGenerated)
				{
					SendPendingUpdatesToAllDevices();
				}
				// Don't flood logs with uninteresting requests, or requests which may throw system on log
				alwaysWriteLogs = managers.Any(m => m.AlwaysWriteLogs);
			}
			catch (ToolControlException)
			{
				throw;
			}
			catch (Exception e)
			{
				// Unexpected failures outside the transaction, including while sending callbacks,
				// are recorded and mapped to the generic EXCEPTION condition.
				updateListLog.AppendLine(e.ToString());
				throw new ToolControlException(new ConditionInfo(ConditionCodes.EXCEPTION, ConditionLocations.SERVICE_ON_REQ, null), null);
			}
			finally
			{
				// Writes the accumulated update descriptions and failure details once, whether the
				// batch succeeded or not.
				if(alwaysWriteLogs)
				{
					Common.Log.Write(updateListLog);
				}
			}
		}
		#endregion

		#region Notifications
		public void CheckForNotifications(List<WcfEventLog> events)
		{
			mNotificationsMgr.FilterEvents(events);
		}
		#endregion

		#region Event Log
		// 9.5.9 - Do not add tool and battery events to this function that are generated from
		// device price/cost event messages. The separate generation of both of these event types
		// is more informative than combining it. Plus, combining price/cost events with battery/tool
		// events make notifications poor. Note, this does not apply to the correspoding location events.
		public void ReportEventLogs(List<WcfEventLog> eventLogs)
		{
			// Events are stored in their own transaction; admin callbacks and notification
			// filtering happen only after commit.
			var manager = new DeviceEventLogManager(eventLogs);
			using (var scope = new TransactionScope())
			{
				using (DbConnection dbCon = DalFactory.GetDbConnection(DbConnectionString))
				{
					dbCon.Open();
					// Log event entry
					manager.ManageUpdate(dbCon);
				}
				scope.Complete();
			}
			SendCallbacksToAllAdmins(manager.Callbacks);
			CheckForNotifications(eventLogs);
		}
		#endregion

		/// <summary>
		/// Rejects callers without a logged-in employee (DISABLED) and locations with no device
		/// (UNASSIGNED_DEVICE). The connection is closed before the callback is sent, and the
		/// device's serial number is returned.
		/// </summary>
		public string RequestDeviceUpdater(ICallbackUpdate callbackUpdate, int loggedInEmployeeId, int deviceLocationId)
		{
			if(loggedInEmployeeId == StdId.NewId)
			{
				throw new ToolControlException(new ConditionInfo(ConditionCodes.DISABLED, ConditionLocations.SERVICE_DEV, null), null);
			}

			try
			{
				string serialNumber;
				using (DbConnection dbCon = DalFactory.GetDbConnection(DbConnectionString))
				{
					dbCon.Open();
					var device = new WcfDeviceGetter(dbCon).GetByInventoryLocationId(deviceLocationId);
					if (device == null)
					{
						throw new ToolControlException(new ConditionInfo(ConditionCodes.UNASSIGNED_DEVICE, ConditionLocations.LOCATION_READ, null), null);
					}
					serialNumber = device.SerialNumber;
				}
				ExecuteCallbackOnDevice(serialNumber, callbackUpdate);
				return serialNumber;
			}
			catch (ToolControlException)
			{
				throw;
			}
			catch (Exception e)
			{
				Common.Log.Write(e);
				throw new ToolControlException(new ConditionInfo(ConditionCodes.EXCEPTION, ConditionLocations.SERVICE_DEV, null), null);
			}
		}

		#region RequestToolStatusChange and TakeTools and TakeTools Soft Delete
		public void ProcessToolStatusChangeRequestsForNotifications(List<WcfEventLog> logs)
		{
			// Uses the location ids of currently connected devices to filter the status change
			// requests.
			mNotificationsMgr.FilterStatusChangeRequests(logs,mDeviceList.LocationIdsOnline);
		}
		#endregion

		#region File Transfer

		/// <summary>
		/// Handle all push and puller requests received.
		/// </summary>
		/// <param name="fileInfo">Info </param>
		/// <param name="fileList">Files extracted from an archive (otherwise null)</param>
		public void FileReceived(WcfFileTransferRequest fileInfo, IEnumerable<string> fileList)
		{
			// Dispatches on file type: license and tool image types notify admins, DevicePush
			// sends pending updates to that device, UserSound logs an event per extracted file,
			// and AttachmentPush updates the attachment info. The listed types do nothing.
			switch (fileInfo.Type)
			{
				case FileTypes.LicenseApply:
				case FileTypes.LicenseTransferInstall:
				case FileTypes.LicenseTransferUpload:
				// Bug fix 11826 - moved these from Update Attachment to Here
				case FileTypes.ToolImageApply: 
				case FileTypes.ToolImageUpload:
					SendCallbacksToAllAdmins(new[] { new FileTransferCompleteCallback(fileInfo) } );
					break;

				case FileTypes.DevicePush:
					// This update only updates LastContactedUTC
					// There are no admins to send this information to
					// It is not logged.
					mDeviceList.SendPendingUpdatesToDevice(fileInfo.SerialNumber);
					break;

				case FileTypes.UserSound:
					// We are not maintaining custom voice names or custom voice file names on the desktop.

					var logInfo = new List<WcfEventLog>();
					using (var dbCon = DalFactory.GetDbConnection(DbConnectionString))
					{
						dbCon.Open();
						var eventLogDb = new EventLogDb(dbCon);
						// One timestamp is shared by every event from this upload.
						var utcTimeStamp = DateTime.UtcNow;
						foreach (var file in fileList)
						{
							var eventLog = SystemLogBuilder.CustomSoundFileUploaded(utcTimeStamp, fileInfo.TypeIndex, file);
							logInfo.Add(eventLog);
							eventLogDb.AddEventLog(eventLog);
						}
					}
					SendCallbacksToAllAdmins(new[] { new EventLogsUpdateCallback(logInfo.ToArray()) });

					break;

				case FileTypes.AttachmentPush:
					// Bug 11048 - remove attachment DB entry and file on admin side if file not sent to device side
					WcfAttachmentPushRequestExtensions.UpdateAttachmentInfoFile(fileInfo as WcfAttachmentPushRequest, this);
					break;

				case FileTypes.None:
				case FileTypes.DesktopPull:
				case FileTypes.DesktopPush:
				case FileTypes.EmployeeImage:
				case FileTypes.ToolImageLow:
				case FileTypes.ToolImageMed:
				case FileTypes.ToolImageHigh:
				case FileTypes.ToolImageFull:
				case FileTypes.DataTransferEntryLogs:
				case FileTypes.DataTransferUserDb:
				case FileTypes.DataTransferSystemInput:
				case FileTypes.DataTransferProfile:
				case FileTypes.DataTransferReports:
				case FileTypes.LicenseTransferUninstall:
				case FileTypes.ServiceUpdatePull:
				case FileTypes.DeviceUpdate:
				case FileTypes.DataTransferReportEntryLogs:
				case FileTypes.DataTransferConfig71:
				case FileTypes.DataTransferDevicesSysInput:
				case FileTypes.LicenseTransfer:
				case FileTypes.DataTransferSystemJan2015:
				case FileTypes.DataTransferConfiguration:
					break;

				// Any FileTypes value not listed throws, so each new enum member needs a case
				// here.
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Deletes files under the temporary transfer folder and its subfolders that were created
		/// more than a day ago; directories are kept. A failure on one file is logged and the rest
		/// continue, and the outer catch covers the enumeration itself.
		/// </summary>
		private void FileTransferFolderCleanup()
		{
			try
			{
				if (Directory.Exists(FileTypesLocator.TemporaryFileDir))
				{
					var files = Directory.GetFiles(FileTypesLocator.TemporaryFileDir, "*.*", SearchOption.AllDirectories);
					foreach (var file in files)
					{
						try
						{
							// Example: cleanup at 09:00 UTC deletes a file created at 08:00 UTC
							// the previous day (25 hours old) but keeps one created at 10:00 (23
							// hours).
							if (File.GetCreationTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
							{
								Common.Log.Write("Removing file {0}", file);
								File.Delete(file);
							}
						}
						catch (Exception e)
						{
							Common.Log.Write(Common.Log.Type.System1, string.Format("Failed during temporary file transfer cleanup of file {0}: {1}", file, e));
						}
					}
				}
			}
			catch (Exception e)
			{ 
				Common.Log.Write(e);
			}
		}

		/// <summary>
		/// The getter is chosen from the request and preferences. Argument errors map to
		/// INVALID_CONFIG, IO errors go through StreamIOExceptionWrapper, access errors map to
		/// FILE_INACCESSIBLE, and other exceptions propagate unchanged.
		/// </summary>
		public Stream PullFile(WcfFileTransferRequest fileInfo)
		{
			try
			{
				return FileGetterFactory.GetFileStream(fileInfo, mServicePreferences);
			}
			catch (ArgumentException e)
			{
				Common.Log.Write(Common.Log.Type.System1, e.Message);
				throw new ToolControlException(new ConditionInfo(ConditionCodes.INVALID_CONFIG, ConditionLocations.SERVICE_PULL, null), null);
			}
			catch (IOException e)
			{
				throw StreamIOExceptionWrapper(e, ConditionLocations.SERVICE_PULL);
			}
			catch (UnauthorizedAccessException e)
			{
				Common.Log.Write(e);
				throw new ToolControlException(new ConditionInfo(ConditionCodes.FILE_INACCESSIBLE, ConditionLocations.SERVICE_PULL, null), null);
			}
		}

		/// <summary>
		/// Push a file to the service. Method may be IO intensive.
		/// An archive file is opened that contains 1 - many files. Here is each file unarchived and written to disk.
		/// Each file written is a service requirement associated with the file type.
		/// A temporary archive file then is deleted
		/// </summary>
		/// <param name="data">Stream containing a file transfer</param>
		/// <param name="fileInfo">Additional information about the stream contents</param>
		/// <returns></returns>
		public void PushFile(Stream data, WcfFileTransferRequest fileInfo)
		{
			try
			{
				// The receiver is chosen by file type. FileReceived runs only after Push succeeds,
				// with the list of files the receiver extracted.
				var manager = FileReceiverFactory.FileReceiverCreate(fileInfo, mServicePreferences);
				manager.Push(data);
				FileReceived(fileInfo, manager.ExtractedFileList);
			}
			catch (ArgumentException e)
			{
				Common.Log.Write(Common.Log.Type.System1, e.Message);
				throw new ToolControlException(new ConditionInfo(ConditionCodes.INVALID_CONFIG, ConditionLocations.SERVICE_PUSH, null), null);
			}
			catch (TimeoutException e)
			{
				Common.Log.Write(e);
				throw new ToolControlException(new ConditionInfo(ConditionCodes.COMM_TIMEOUT, ConditionLocations.SERVICE_PUSH, null), null);
			}
			catch (IOException e)
			{
				throw StreamIOExceptionWrapper(e, ConditionLocations.SERVICE_PUSH);
			}
			catch (UnauthorizedAccessException e)
			{
				Common.Log.Write(e);
				throw new ToolControlException(new ConditionInfo(ConditionCodes.FILE_INACCESSIBLE, ConditionLocations.SERVICE_PUSH, null), null);
			}
		}

		/// <summary>
		/// The subclass checks come before the generic FILE_ERROR fallback; expected cases log only
		/// the message, unknown ones the full exception. It returns the exception rather than
		/// throwing it, so callers write "throw".
		/// </summary>
		private ToolControlException StreamIOExceptionWrapper(IOException e, ConditionLocations location)
		{
			if(e is FileNotFoundException || e is DirectoryNotFoundException)
			{
				Common.Log.Write(e.Message);
				return new ToolControlException(new ConditionInfo(ConditionCodes.FILE_NOT_FOUND, location, null), null);
			}
			else if(e is PathTooLongException)
			{
				Common.Log.Write(e.Message);
				return new ToolControlException(new ConditionInfo(ConditionCodes.FILE_PATH_TOO_LONG, location, null), null);
			}
			else
			{
				Common.Log.Write(e);
				return new ToolControlException(new ConditionInfo(ConditionCodes.FILE_ERROR, location, null), null);
			}
		}

		#endregion

		#region IServiceInfo

		/// <summary>
		/// Built once in the constructor and used for every connection the service opens.
		/// </summary>
		public DbConnectionStringBuilder DbConnectionString
		{
			get
			{
				return mDbConnectionString;
			}
		}

		/// <summary>
		/// Set in the constructor when initialization is skipped, otherwise on the worker thread,
		/// so it is null until that work reaches it.
		/// </summary>
		public IUserDefinedFieldCacheProvider UserDefinedFieldCache
		{
			get;
			private set;
		}

		public IEmailSupport EmailManager
		{
			get { return mEmailManager; }
		}

		public ToolCribSeatManager ToolCribSeatManager
		{
			get; private set;
		}

		public bool Initialized
		{
			get { return mInitialized; }
		}

		/// <summary>
		/// If the localhost lookup fails, the error is logged and the hostname is sent as null. The
		/// result bundles the service version, ports, database connection details with the admin
		/// credentials, and file server settings.
		/// </summary>
		public WcfAdminConnectionInfo GetAdminConnectionInfo()
		{
			string serviceHostname = null;
			try
			{
				serviceHostname = Dns.GetHostEntry("localhost").HostName;
			}
			catch (Exception e)
			{
				Log.Write(Log.Type.System0, string.Format("Failed getting hostname: {0}", e));
			}

			return new WcfAdminConnectionInfo(
				new WcfBasicConnectionInfo("9.6.6.0508", mServicePreferences.ServiceStreamingPort),
				new WcfDbConnectionInfo(mServicePreferences.UseServiceForDbCalls, mServicePreferences.DatabaseServer, mServicePreferences.DatabaseName, mServicePreferences.AdminDatabaseUser,
				                              mServicePreferences.AdminDatabasePassword),
				new WcfServiceInfo(mServicePreferences.ServiceName, serviceHostname, mServicePreferences.ServicePort,
				                                 mServicePreferences.ServiceStreamingPort, mServicePreferences.FileServerPath, mServicePreferences.DisableAttachments));
		}
		#endregion

		#region Private Parameters
		private ScheduledReportQueue mReportScheduler;
		/// <summary>
		/// Assigned only in the constructor.
		/// </summary>
		readonly DbConnectionStringBuilder mDbConnectionString;
		private EmailSupport mEmailManager;
		private NotificationsManager mNotificationsMgr;
		private DeviceOnlineManager mDeviceOnlineMgr;
		private DateChangeMonitor mDateChangeMonitor;
		/// <summary>
		/// Written by OnInitializationCompleted and read through Initialized.
		/// </summary>
		private bool mInitialized;
		public int StreamingServicePort
		{
			get { return mServicePreferences.ServiceStreamingPort; }
		}
		private readonly ServicePreferences mServicePreferences;
		#endregion Private Parameters
	}
}
