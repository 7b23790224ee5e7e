/*
 * Serves admin clients, attendant seats and devices over WCF from one class, and most public
 * methods run their work inside ClientOperationWrapper.TryClientRequest tagged with a
 * ConditionLocations code. Instance fields remember the session: Connect or JoinServiceStart
 * record the device serial and location, while AdminLogIn, LogIn or JoinServiceStart record the
 * employee id, and later calls check these before acting. Writes go to the static Mediator, either
 * as IServiceUpdateManager lists run for an employee id or as callbacks sent to a device by
 * location id. Reads open a short-lived DbConnection and use getter classes. The drop-off,
 * pick-up, delivery, confirm, receive and complete calls share one pipeline that loads or creates
 * process records, derives status changes and submits them as one update list.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceModel;
using System.Transactions;
using Common;
using ToolControlDatabase;
using ToolControlDatabase.ChangeLogging;
using ToolControlDatabase.DisplayClasses;
using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;
using ToolControlDatabase.UpdateManagers;
using ToolControlOperations;
using ToolControlOperations.FileManagement;
using ToolControlReports;
using ToolControlService.CallbackManagement;
using ToolControlService.CallbackUpdates;
using ToolControlService.FileManagement;
using ToolControlService.FileManagement.Attachments;
using ToolControlService.ToolCribSeatManagement;
using ToolControlService.UpdateManagers;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;
using ToolControlSystem.Wcf.DbStreaming;
using ToolControlSystem.Wcf.Reports;
using IAdminClientService = ToolControlSystem.Interfaces.IAdminClientService;
using IDeviceService = ToolControlSystem.Interfaces.IDeviceService;
using IDropOffDeviceService = ToolControlSystem.Interfaces.IDropOffDeviceService;
using IFileStreamService = ToolControlSystem.Interfaces.IFileStreamService;
using IToolCribSeat = ToolControlService.ToolCribSeatManagement.IToolCribSeat;

namespace ToolControlService
{
	/// <summary>
	/// Implements the admin, drop-off device, seat, device and file stream contracts on one object,
	/// so the state fields below are visible to every call on the same instance. A value of -1 in
	/// an id field means not set, and null in a reference field means not set.
	/// </summary>
	public class SystemService : IAdminClientService, IDropOffDeviceService, IToolCribSeat, IDeviceService, IFileStreamService
	{
		/// <summary>
		/// Client IP recorded on the first AdminConnect. Once it is non-null, later AdminConnect
		/// calls take the already-registered branch and do not register another admin channel.
		/// </summary>
		private string mIpAddress = null;
		/// <summary>
		/// Serial number of the connected or joined device. Device-side updaters that store
		/// per-device data receive it.
		/// </summary>
		private string mSerialNumber = null;
		private string mDeviceName = null;
		/// <summary>
		/// Employee acting on this instance, or -1. AdminLogIn, LogIn and JoinServiceStart set it,
		/// and AdminLogOut and LogOut reset it. ExecuteUpdater and the login checks refuse to work
		/// while it is -1.
		/// </summary>
		private int mLoggedInEmployeeId = -1;
		/// <summary>
		/// Non-null only while an attendant holds a seat on a device. It carries the device
		/// location id and, once a session starts, the session data used by the seat callbacks.
		/// </summary>
		private EventLogInfo mSeatEventInfo = null;
		/// <summary>
		/// Employee whose seat session is running, or -1. It is only set while mSeatEventInfo is
		/// non-null, and logout clears both together, so code that sees this field set can rely on
		/// mSeatEventInfo being present.
		/// </summary>
		private int mSeatSessionEmpId = -1;
		/// <summary>
		/// Inventory location of the connected device, or -1 until Connect or a full
		/// JoinServiceStart sets it. LocationCheck rejects device calls while it is -1.
		/// ExecuteUpdater honours an employee override only when this value is positive.
		/// </summary>
		private int mLocationId = -1;
		/// <summary>
		/// Employee who joined the device in JoinServiceStart. Sync and merge calls use it as the
		/// acting employee, separately from the employee currently logged in.
		/// </summary>
		private int mDeviceEmployeeId = -1;
		/// <summary>
		/// Device channel returned by the mediator on a matching-version Connect. HeartBeat only
		/// succeeds while it is set.
		/// </summary>
		private ChannelManagerDevice mChannel = null;
		/// <summary>
		/// Shared by all instances and must be assigned before the first instance is built, because
		/// the constructor reads Initialized from it.
		/// </summary>
		public static Mediator mMediator;
		/// <summary>
		/// Optional override for Mediator_AdminInterface. While it is null, the property returns
		/// mMediator instead.
		/// </summary>
		private static IMediator_AdminInterface mMediator_AdminInterface;

		/// <summary>
		/// Refuses to create a service instance until the mediator finishes initializing. The
		/// FaultException carries the BlockedUntilServiceInitializationCompletes code back to the
		/// connecting client instead of serving requests against a half-ready mediator.
		/// </summary>
		public SystemService()
		{
			if (!mMediator.Initialized)
			{
				Log.Write("Blocking channel connection attempt until initialization is complete");
				throw new FaultException<CustomFault>(new CustomFault(new ConditionInfo(ConditionCodes.BlockedUntilServiceInitializationCompletes, ConditionLocations.SystemService_Construct)));
			}
		}

		/// <summary>
		/// Runs the initialization guard first, then presets the acting employee so updater calls
		/// can proceed without a login call.
		/// </summary>
		public SystemService(int loggedInEmployeeId)
			: this()
		{
			mLoggedInEmployeeId = loggedInEmployeeId;
		}

		/// <summary>
		/// Set only by AdminConnect when the client version matches. It stays null for other
		/// clients.
		/// </summary>
		public ChannelManager AdminChannel { get; private set; }

		/// <summary>
		/// Guard for device-only calls. It throws ToolControlException with the caller's location
		/// code unless Connect or JoinServiceStart has stored a device location on this instance.
		/// </summary>
		private void LocationCheck(ConditionLocations callingLocation)
		{
			if (mLocationId == -1)
			{
				Log.Write(Log.Type.Error, "LocationId must be set by Connect() prior to this call");
				throw new ToolControlException(new ConditionInfo(ConditionCodes.LocationIdMustBeSet, callingLocation));
			}
		}

		/// <summary>
		/// Requires a logged-in employee, and by default a connected device as well. Admin-side
		/// callers pass false so the location requirement is skipped and only the employee id is
		/// checked. For example, with mLocationId -1 and employee 7, a call passing false succeeds
		/// and a call passing true throws LocationIdMustBeSet.
		/// </summary>
		private void LoggedInCheck(ConditionLocations callingLocation, bool checkForDeviceConnect = true)
		{
			if (checkForDeviceConnect)
				LocationCheck(callingLocation);

			if (mLoggedInEmployeeId == -1)
			{
				Log.Write(Log.Type.Error, "employeeId must be set by LogIn() prior to this call");
				throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeIdMustBeSet, callingLocation));
			}
		}

		/// <summary>
		/// Registers an admin client the first time this instance is called. It stores the caller's
		/// IP and, only if the client reports the exact version literal the service compares
		/// against, creates the admin channel. A later call on the same instance just logs that it
		/// is already registered. Either way it returns the mediator's current connection info, so
		/// a client with a different version still gets the data it needs to see the mismatch.
		/// </summary>
		public WcfAdminConnectionInfo AdminConnect(string id, string softwareVersion)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_AdminConnect,
				() =>
				{
					if (mIpAddress == null)
					{
						mIpAddress = ServiceTools.GetClientIpAddress();
						Log.Write("Admin connecting from " + mIpAddress);
						if (softwareVersion == "9.6.6.0508")
						{
							// create AdminStreamingService instance
							AdminChannel = mMediator.RegisterAdminChannel();
						}
					}
					else
					{
						Log.Write(Log.Type.Error, $"Admin {mIpAddress} id {mLoggedInEmployeeId} is already registered");
					}
					return mMediator.GetAdminConnectionInfo();
				});
		}

		/// <summary>
		/// Authenticates through the mediator, which writes the employee id straight into
		/// mLoggedInEmployeeId through the out parameter. Any exception is logged, the id is reset
		/// to -1 so a half-finished attempt leaves no session behind, and ServiceError is returned
		/// instead of throwing.
		/// </summary>
		public AuthenticationResult AdminLogIn(string userName, string password, string newPassword)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_AdminLogIn,
				() =>
				{
					AuthenticationResult result;
					try
					{
						result = mMediator.AuthenticateUser(userName, password, newPassword, out mLoggedInEmployeeId);
					}
					catch (Exception e)
					{
						mLoggedInEmployeeId = -1;
						Log.Write(e);
						result = AuthenticationResult.ServiceError;
					}

					Log.Write($"Username {userName} authentication result {result} id {mLoggedInEmployeeId}");
					return result;
				});
		}

		/// <summary>
		/// The check runs inside the wrapper so a missing login is reported as an
		/// EmployeeNotLoggedIn condition. On success it returns the stored employee id.
		/// </summary>
		public int AdminLogInCheck()
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_AdminLogInCheck,
				() =>
				{
					if (mLoggedInEmployeeId == -1)
						throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, ConditionLocations.SystemService_AdminLogInCheck));
				});

			return mLoggedInEmployeeId;
		}

		/// <summary>
		/// Only clears the employee id. The admin channel and the recorded IP stay, so AdminConnect
		/// will still treat this instance as registered.
		/// </summary>
		public void AdminLogOut()
		{
			Log.Write($"Admin {mIpAddress} id {mLoggedInEmployeeId} LogOut");
			mLoggedInEmployeeId = -1;
		}

		public WcfServiceInfo GetServiceInfo()
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_GetServiceInfo,
				() => mMediator.GetAdminConnectionInfo().ServiceInfo);
		}

		/// <summary>
		/// Shared read path for admin queries. It requires a login, opens a fresh connection, runs
		/// the getter and disposes the connection afterwards. The getter must therefore build its
		/// full result before returning, because anything read lazily after that point would find
		/// the connection closed.
		/// </summary>
		private T DbGetter<T>(Func<DbConnection, T> getter, ConditionLocations location)
		{
			return ClientOperationWrapper.TryClientRequest(location,
				() =>
				{
					if (mLoggedInEmployeeId == -1)
						throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, location));

					using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						return getter.Invoke(dbConnection);
					}
				});
		}

		/// <summary>
		/// Loads the session by location and session index. Available files are loaded only when a
		/// session is found, and null is passed back to the caller otherwise.
		/// </summary>
		public WcfSession GetSessionInfo(int locationID, int sessionID)
		{
			return DbGetter(dbConnection =>
			{
				WcfSession session = new SessionDb(dbConnection).GetFromIndex(locationID, sessionID);
				session?.LoadAvailableFiles();
				return session;
			}, ConditionLocations.SystemService_GetSessionInfo);
		}

		public WcfRoi GetRoiInfo(int roiID)
		{
			return DbGetter(dbConnection => new WcfRoiGetter(dbConnection).GetByPrimaryKey(roiID), ConditionLocations.SystemService_GetRoiInfo);
		}

		/// <summary>
		/// Reads the stored token record for the employee id in the request, ignoring its other
		/// fields, and returns the token string that JwtManager builds from it.
		/// </summary>
		public string GetEmployeeToken(WcfEmployeeToken token)
		{
			return DbGetter(dbConnection =>
			{
				var tokenDb = new EmployeeTokensDb(dbConnection);
				JwtManager jwt = new JwtManager(tokenDb.GetByEmployeeId(token.EmployeeId));
				return jwt.Token;
			}, ConditionLocations.SystemService_GetEmployeeToken);
		}

		public WcfPersonalTool GetPersonalTool(int id)
		{
			return DbGetter(dbConnection => new WcfPersonalToolGetter(dbConnection).GetByPrimaryKey(id), ConditionLocations.SystemService_GetPersonalTool);
		}

		public WcfToolInProcess GetToolInProcessByPersonalToolId(int id)
		{
			return DbGetter(dbConnection => new WcfToolInProcessGetter(dbConnection).GetByPersonalToolId(id), ConditionLocations.SystemService_GetToolInProcessByPersonalToolId);
		}

		/// <summary>
		/// Throws only when this instance has neither a device location nor a logged-in employee,
		/// so either Connect or a login is enough to read attachments. A missing object file yields
		/// null rather than an empty list.
		/// </summary>
		public List<WcfAttachmentFileInfo> GetAttachmentInfo(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_GetAttachmentInfo,
			() =>
			{
				if (mLocationId == -1 && mLoggedInEmployeeId == -1)
					throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, ConditionLocations.SystemService_GetAttachmentInfo));

				return objectType.LoadFromFile(objectId)?.Attachments;
			});
		}

		/// <summary>
		/// Requires a login. The send is skipped without error when the mediator has no
		/// EmailManager.
		/// </summary>
		public void SendEmail(string subject, string body, string[] emailAddresses)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_SendEmail, () =>
			{
				if (mLoggedInEmployeeId == -1)
					throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, ConditionLocations.SystemService_SendEmail));

				Log.Write($"Request to send email ({subject}) from employeeId {mLoggedInEmployeeId} to {emailAddresses.Count()} address(es)");
				mMediator.EmailManager?.SendEmail(subject, body, emailAddresses);
			});
		}

		/// <summary>
		/// Reserves the tool crib seat for this instance before telling the device. If the device
		/// callback fails, the seat is released and the error rethrown, so no reservation is left
		/// without a device that knows about it. The event info is stored only after both steps
		/// succeed, which is what blocks a second login.
		/// </summary>
		public void SeatAttendantLoginRequest(int deviceLocationId)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_SeatAttendantLoginRequest,
				() =>
				{
					Log.Write($"Attendant Employee {mLoggedInEmployeeId} requesting seat to device {deviceLocationId}");

					if (mSeatEventInfo != null)
						throw new InvalidOperationException("Attendant already logged in");

					mMediator.ToolCribSeatManager.RequestSeat(this);
					try
					{
						RequestDeviceUpdater(new SeatAttendantLoginRequestCallback(mLoggedInEmployeeId), deviceLocationId);
					}
					catch
					{
						mMediator.ToolCribSeatManager.RemoveSeat(this);
						throw;
					}

					mSeatEventInfo = new EventLogInfo
					{
						DeviceLocationId = deviceLocationId,
						CurrentEmployeeId = mLoggedInEmployeeId
					};
				});
		}

		/// <summary>
		/// Releases the seat before contacting the device, and ignores callback failures, so the
		/// local seat and session state are always cleared even when the device is gone.
		/// </summary>
		public void SeatAttendantLogoutRequest()
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_SeatAttendantLogoutRequest,
				() =>
				{
					if (mSeatEventInfo == null)
						throw new InvalidOperationException("No attendant logged in");

					Log.Write($"Attendant Employee {mLoggedInEmployeeId} requesting seat logout to device {mSeatEventInfo.DeviceLocationId}");

					mMediator.ToolCribSeatManager.RemoveSeat(this);

					try
					{
						RequestDeviceUpdater(new SeatAttendantLogoutRequestCallback(mLoggedInEmployeeId), mSeatEventInfo.DeviceLocationId);
					}
					catch (Exception)
					{
						// ignore the exception if the device can't be found
					}

					mSeatEventInfo = null;
					mSeatSessionEmpId = -1;
				});
		}

		/// <summary>
		/// Allowed only while an attendant holds a seat and no session is running. The event info
		/// is populated before the callback so the device receives the work location and order. The
		/// session employee is recorded only after the callback returns, so a failed callback
		/// leaves no session marked as active.
		/// </summary>
		public void SeatSessionStartRequest(int sessionEmpId, WcfLocation workLocation, int? workLocationParentId, WcfLocationGeneric locationGeneric, string workOrder)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_SeatSessionStartRequest,
				() =>
				{
					if (mSeatEventInfo == null)
						throw new InvalidOperationException("No attendant logged in");

					if (mSeatSessionEmpId != -1)
						throw new InvalidOperationException("Session already started");

					Log.Write($"Attendant Employee {mLoggedInEmployeeId} requesting session start for employee {sessionEmpId} on device {mSeatEventInfo.DeviceLocationId}");

					mSeatEventInfo.StartSession(workLocationParentId, workLocation, locationGeneric, workOrder);

					RequestDeviceUpdater(new SeatSessionStartRequestCallback(mSeatEventInfo, sessionEmpId), mSeatEventInfo.DeviceLocationId);
					mSeatSessionEmpId = sessionEmpId;
				});
		}

		/// <summary>
		/// A signature is saved only when one was sent and the event info already has a session id.
		/// The file is keyed by the serial of the device at the seat's location and by the session
		/// id. Signature and device failures are logged or swallowed so the session is always ended
		/// locally. mSeatEventInfo is dereferenced without a null check here, which relies on a
		/// running session implying a held seat.
		/// </summary>
		public void SeatSessionCompleteRequest(string sigString)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_SeatSessionCompleteRequest,
				() =>
				{
					Log.Write($"Attendant Employee {mLoggedInEmployeeId} requesting session complete for employee {mSeatSessionEmpId} on device {mSeatEventInfo?.DeviceLocationId}");

					if (mSeatSessionEmpId == -1)
						throw new InvalidOperationException("No active session");

					try
					{
						if (sigString != null && mSeatEventInfo.SessionID != null)
						{
							string sn;
							using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
							{
								dbConnection.Open();
								sn = new WcfDeviceGetter(dbConnection).GetByInventoryLocationId(mSeatEventInfo.DeviceLocationId).SerialNumber;
							}
							EmployeeSignatureMaker.Save(sigString, sn, mSeatEventInfo.SessionID.Value);
						}

					}
					catch (Exception e)
					{
						Log.Write($"Failed to save signature: {e}");
					}

					try
					{
						RequestDeviceUpdater(new SeatSessionCompleteRequestCallback(mSeatEventInfo, mSeatSessionEmpId), mSeatEventInfo.DeviceLocationId);
					}
					catch (Exception)
					{
						// ignore the exception if the device can't be found
					}

					mSeatSessionEmpId = -1;
					mSeatEventInfo.EndSession();
				});
		}

		// Operations performed by Administrator Client
		public WcfCustomizationUpdate CustomizationUpdate(WcfCustomizationUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_CustomizationUpdate,
				() =>
				{
					ExecuteUpdater(new CustomizationServiceUpdater(update));
					return update;
				});
		}

		/// <summary>
		/// Builds one updater per field and runs them all in a single ExecuteUpdater call. It then
		/// refreshes the shared field cache so later getters and device updaters see the new
		/// definitions.
		/// </summary>
		public List<WcfUserDefinedField> UserDefinedFieldUpdates(List<WcfUserDefinedField> updates)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_UserDefinedFieldUpdate,
				() =>
				{
					ExecuteUpdater(updates.Select(u => new UserDefinedFieldServiceUpdater(u)).ToList<IServiceUpdateManager>());
					mMediator.UserDefinedFieldCache.RefreshCache();
					return updates;
				});
		}

		public WcfCertification CertificationUpdate(WcfCertification update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_CertificationUpdate,
				() =>
				{
					ExecuteUpdater(new CertificationServiceUpdater(update));
					return update;
				});
		}

		public List<WcfEmployeeUpdate> EmployeeUpdates(List<WcfEmployeeUpdate> updates)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_EmployeeUpdates,
				() =>
				{
					ExecuteUpdater(updates.Select(u => new EmployeeServiceUpdater(u)).ToList<IServiceUpdateManager>());
					return updates;
				});
		}

		public void EmployeeTokenUpdate(WcfEmployeeToken update)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_EmployeeTokenUpdate,
				() => ExecuteUpdater(new EmployeeTokenServiceUpdater(update)));
		}

		public WcfGroupUpdate GroupUpdate(WcfGroupUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_GroupUpdate,
				() =>
				{
					ExecuteUpdater(new GroupServiceUpdater(update));
					return update;
				});
		}

		public WcfLocalFileServer LocalFileServerUpdate(WcfLocalFileServer update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_LocalFileServerUpdate,
				() =>
				{
					ExecuteUpdater(new LocalFileServerServiceUpdater(update));
					return update;
				});
		}

		public WcfLocationGeneric LocationGenericUpdate(WcfLocationGeneric update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_LocationGenericUpdate,
				() =>
				{
					ExecuteUpdater(new LocationGenericServiceUpdater(update));
					return update;
				});
		}

		/// <summary>
		/// When a device location is being deactivated without deactivating its tools, a
		/// ToolAbandonServiceUpdater is inserted at index 0, ahead of the location updater in the
		/// list handed to the mediator. The device check reads the stored location type, not the
		/// incoming one.
		/// </summary>
		public WcfLocationUpdate LocationUpdate(WcfLocationUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_LocationUpdate,
				() =>
				{
					List<IServiceUpdateManager> updates = new List<IServiceUpdateManager> { new LocationServiceUpdater(update, mMediator.UserDefinedFieldCache) };

					if (update.Location?.Deactivated == true && !update.DeactivateToolsOfDeactivatedDevice)
					{
						using (DbConnection dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
						{
							dbConnection.Open();
							if (new WcfLocationGetter(dbConnection).GetByPrimaryKey(update.Location.Id).LocationType.IsDevice())
								updates.Insert(0, new ToolAbandonServiceUpdater(update.Location.Id, false, mMediator.UserDefinedFieldCache));
						}
					}

					ExecuteUpdater(updates);
					return update;
				});
		}

		/// <summary>
		/// Asks the device at the given location to transfer a file through a callback. The string
		/// returned by the mediator is copied into the request's SerialNumber before the request is
		/// returned.
		/// </summary>
		public WcfFileTransferRequest DeviceFileTransferRequest(WcfFileTransferRequest request, int deviceLocationId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DeviceFileTransferRequest,
				() =>
				{
					request.SerialNumber = RequestDeviceUpdater(new FileTransferRequestCallback(request), deviceLocationId);
					return request;
				});
		}

		public WcfMaintenanceType MaintenanceTypeUpdate(WcfMaintenanceType update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_MaintenanceTypeUpdate,
				() =>
				{
					ExecuteUpdater(new MaintenanceTypeServiceUpdater(update));
					return update;
				});
		}

		public List<WcfMasterToolUpdate> MasterToolsUpdate(List<WcfMasterToolUpdate> updateList)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_MasterToolsUpdate,
				() =>
				{
					ExecuteUpdater(new MasterToolServiceUpdater(updateList, mMediator.UserDefinedFieldCache));
					return updateList;
				});
		}

		public WcfNotificationUpdate NotificationUpdate(WcfNotificationUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_NotificationUpdate,
				() =>
				{
					ExecuteUpdater(new NotificationServiceUpdater(update));
					return update;
				});
		}

		/// <summary>
		/// Encrypts the SMTP password with KeyManager before storing it. Null or empty passwords
		/// pass through unencrypted. The optional employee override lets a device-connected caller
		/// act as another employee, as described in ExecuteUpdater.
		/// </summary>
		public WcfServiceParameters ParametersUpdate(WcfServiceParameters update, string smtpPassword, int? deviceLoggedInEmployeeIdOverride = null)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ParameterUpdate,
				() =>
				{
					string encSmtpPw = string.IsNullOrEmpty(smtpPassword) ? smtpPassword : KeyManager.EncryptKey(smtpPassword);
					ExecuteUpdater(new ServiceParameterServiceUpdater(update, encSmtpPw), deviceLoggedInEmployeeIdOverride);
					return update;
				});
		}

		public WcfProfile ProfileUpdate(WcfProfile update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ProfileUpdate,
				() =>
				{
					ExecuteUpdater(new ProfileServiceUpdater(update, null));
					return update;
				});
		}

		public WcfScheduledReport ScheduledReportUpdate(WcfScheduledReport update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ScheduledReportUpdate,
				() =>
				{
					ExecuteUpdater(new ScheduledReportServiceUpdater(update));
					return update;
				});
		}

		public WcfShift ShiftUpdate(WcfShift update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ShiftUpdate,
				() =>
				{
					ExecuteUpdater(new ShiftServiceUpdater(update));
					return update;
				});
		}

		public WcfStatusType StatusTypeUpdate(WcfStatusType update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_StatusTypeUpdate,
				() =>
				{
					ExecuteUpdater(new StatusTypeServiceUpdater(update));
					return update;
				});
		}

		/// <summary>
		/// Wraps a single manager in a one-item list so both overloads share the same employee
		/// resolution.
		/// </summary>
		private void ExecuteUpdater(IServiceUpdateManager manager, int? deviceLoggedInEmployeeIdOverride = null)
		{
			ExecuteUpdater(new List<IServiceUpdateManager> { manager }, deviceLoggedInEmployeeIdOverride);
		}

		/// <summary>
		/// Resolves the acting employee and submits all managers in one mediator call. The override
		/// is used only when it has a value and this instance is a connected device (mLocationId
		/// &gt; 0). For example, override 5 with location 12 runs as employee 5, while override 5
		/// with location -1 falls back to mLoggedInEmployeeId. If the resolved id is -1, it throws
		/// EmployeeNotLoggedIn before anything is written.
		/// </summary>
		private void ExecuteUpdater(List<IServiceUpdateManager> managers, int? deviceLoggedInEmployeeIdOverride = null)
		{
			int employeeId = mLoggedInEmployeeId;
			if (deviceLoggedInEmployeeIdOverride.HasValue && mLocationId > 0)
			{
				employeeId = deviceLoggedInEmployeeIdOverride.Value;
			}

			if (employeeId == -1)
				throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, ConditionLocations.SystemService_Other));

			mMediator.ExecuteUpdater(managers, employeeId);
		}

		/// <summary>
		/// Sends the callback to the device at the given location on behalf of the logged-in
		/// employee, and returns the string the mediator reports.
		/// </summary>
		private string RequestDeviceUpdater(ICallbackUpdate callback, int deviceLocationId)
		{
			return mMediator.RequestDeviceUpdater(callback, mLoggedInEmployeeId, deviceLocationId);
		}

		/// <summary>
		/// Uses the seat's event info when an attendant is seated, so the change is tied to the
		/// running seat session. Otherwise it builds a bare event info holding only the device
		/// location.
		/// </summary>
		public List<WcfToolChangeUpdate> ToolChangeUpdate(List<WcfToolChangeUpdate> update, int deviceLocationId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ToolChangeUpdate,
				() =>
				{
					var eventInfo = mSeatEventInfo ?? new EventLogInfo { DeviceLocationId = deviceLocationId };
					RequestDeviceUpdater(new ToolChangeUpdateCallback(update, mLoggedInEmployeeId, eventInfo), deviceLocationId);
					return update;
				});
		}

		public bool ToolInstanceChangeMasterToolUpdate(int toolId, int newMasterToolId, int deviceLocationId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ToolChangeUpdate,
				() =>
				{
					RequestDeviceUpdater(new ToolInstanceMasterUpdateCallback(toolId, newMasterToolId, mLoggedInEmployeeId), deviceLocationId);
					return true;
				});
		}

		public WcfToolResponsibilityUpdate ToolResponsibilityUpdate(WcfToolResponsibilityUpdate update, int deviceLocationId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ToolResponsibilityUpdate,
				() =>
				{
					RequestDeviceUpdater(new ToolResponsibilityUpdateCallback(update, mLoggedInEmployeeId), deviceLocationId);
					return update;
				});
		}

		/// <summary>
		/// Returns ExecutedUpdates from the updater rather than echoing the input, so the caller
		/// sees the tool updates the updater recorded while running.
		/// </summary>
		public List<WcfToolUpdate> ToolScrapAtOrgLoc(List<int> ids)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ScrapAtOrgLoc,
				() =>
				{
					var updater = new ToolScrapServiceUpdater(ids, mMediator.UserDefinedFieldCache);
					ExecuteUpdater(updater);
					return updater.ExecutedUpdates;
				});
		}

		public WcfUnit UnitUpdate(WcfUnit update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_UnitUpdate,
				() =>
				{
					ExecuteUpdater(new UnitServiceUpdater(update));
					return update;
				});
		}

		public WcfVerificationUpdate VerificationUpdate(WcfVerificationUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_VerificationUpdate,
				() =>
				{
					ExecuteUpdater(new VerificationServiceUpdater(update));
					return update;
				});
		}

		public WcfProfilesGrantingUpdate ProfilesGrantingUpdate(WcfProfilesGrantingUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ProfilesGrantingUpdate,
				() =>
				{
					ExecuteUpdater(new ProfilesGrantingServiceUpdater(update));
					return update;
				});
		}

		public WcfTemplateUpdate TemplateUpdate(WcfTemplateUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_TemplateUpdate,
				() =>
				{
					ExecuteUpdater(new LocationTemplateServiceUpdater(update));
					return update;
				});
		}

		public List<WcfDefaultTool> DefaultToolsUpdate(List<WcfDefaultTool> updateList)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DefaultToolsUpdate,
				() =>
				{
					ExecuteUpdater(new DefaultToolServiceUpdater(updateList));
					return updateList;
				});
		}

		public WcfAuditTypeUpdate AuditTypeUpdate(WcfAuditTypeUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_AuditTypeUpdate,
				() =>
				{
					ExecuteUpdater(new AuditTypeServiceUpdater(update));
					return update;
				});
		}

		public WcfPocket PocketChangeUpdate(WcfPocket update, int deviceLocationId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_PocketChangeUpdate,
				() =>
				{
					RequestDeviceUpdater(new PocketChangeUpdateCallback(update, mLoggedInEmployeeId), deviceLocationId);
					return update;
				});
		}

		/// <summary>
		/// Returns the TrackingBagId that the updater exposes after running, so a caller that adds
		/// a bag learns its id.
		/// </summary>
		public int TrackingBagUpdate(string bagTag, bool isDeleting, int? deviceLoggedInEmployeeIdOverride = null)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_TrackingBagUpdate,
				() =>
				{
					var updater = new TrackingBagServiceUpdater(bagTag, isDeleting);
					ExecuteUpdater(updater, deviceLoggedInEmployeeIdOverride);
					return updater.TrackingBagId;
				});

		}

		/// <summary>
		/// Creates one updater per personal tool with the same delete flag, and submits them all
		/// through a single ExecuteUpdater call.
		/// </summary>
		public List<WcfPersonalTool> PersonalToolUpdate(List<WcfPersonalTool> updates, bool isDeleting, int? deviceLoggedInEmployeeIdOverride = null)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_EmployeeUpdates,
				() =>
				{
					ExecuteUpdater(updates.Select(u => new PersonalToolServiceUpdater(u, isDeleting)).ToList<IServiceUpdateManager>(), deviceLoggedInEmployeeIdOverride);

					return updates;
				});
		}

		public WcfReport ReportUpdate(WcfReport update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ReportUpdate,
				() =>
				{
					ExecuteUpdater(new ReportServiceUpdater(update));
					return update;
				});
		}

		/// <summary>
		/// Requires a login. The object type dispatches the delete and receives the employee id and
		/// the mediator.
		/// </summary>
		public void DeleteAttachment(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DeleteAttachmentRequest,
			() =>
			{
				if (mLoggedInEmployeeId == -1)
					throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, ConditionLocations.SystemService_DeleteAttachmentRequest));

				objectType.DeleteAttachment(objectId, attachmentInfo, mLoggedInEmployeeId, mMediator);
			});
		}

		/// <summary>
		/// Only link attachments are accepted here. An attachment without a FileLink is rejected
		/// with OperationNotSupported before anything is stored.
		/// </summary>
		public void AddAttachmentLink(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_AddAttachmentLink,
				() =>
				{
					if (mLoggedInEmployeeId == -1)
						throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, ConditionLocations.SystemService_AddAttachmentLink));

					if (attachmentInfo.FileLink == null)
						throw new ToolControlException(new ConditionInfo(ConditionCodes.OperationNotSupported, ConditionLocations.SystemService_AddAttachmentLink, "Attachment must be link"));

					objectType.AddAttachment(objectId, attachmentInfo);
				});
		}

		/// <summary>
		/// Returns the explicitly assigned admin interface when one is set, and otherwise the
		/// shared mediator, so callers always get a usable instance once the mediator exists.
		/// </summary>
		public static IMediator_AdminInterface Mediator_AdminInterface
		{
			get => mMediator_AdminInterface ?? mMediator;
			set => mMediator_AdminInterface = value;
		}

		// Operations performed by DeviceClient
		public WcfBasicConnectionInfo Connect(string serialNumber, string softwareVersion)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_Connect,
				() =>
				{
					mSerialNumber = serialNumber;

					if (softwareVersion == "9.6.6.0508")
					{
						WcfDevice wcfDevice;
						WcfLocation wcfLocation;

						using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
						{
							dbConnection.Open();

							// Rejects serials with no device row, so only devices created through
							// JoinServiceStart can connect.
							wcfDevice = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(serialNumber);
							if (wcfDevice == null)
							{
								// don't accept connections from other instances
								Log.Write(Log.Type.Warning, $"Device serial number {serialNumber} is not registered in dB");
								throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidSerialNumber, ConditionLocations.SystemService_Connect));
							}

							wcfLocation = new WcfLocationGetter(dbConnection).GetByPrimaryKey(wcfDevice.InventoryLocationId);

							// don't accept connections from attendant consoles that have been deactivated
							if (wcfLocation.Deactivated)
							{
								Log.Write(Log.Type.Warning, $"Device serial number {serialNumber} has been deactivated, terminating connection");
								throw new ToolControlException(new ConditionInfo(ConditionCodes.DeviceHasBeenDeactivated, ConditionLocations.SystemService_Connect));
							}

							mLocationId = wcfDevice.InventoryLocationId;
							mDeviceName = wcfLocation.Name;

							// update existing device fields
							WcfDeviceUpdate update = new WcfDeviceUpdate
							{
								Device = new WcfDevice
								{
									SerialNumber = serialNumber,
									LastConnect = DateTime.UtcNow,
									SoftwareVersion = softwareVersion,
									InventoryLocationId = wcfDevice.InventoryLocationId,
									ToolId = wcfDevice.ToolId,
									DetectionTolerance = wcfDevice.DetectionTolerance
								}
							};

							mMediator.ExecuteUpdater(new DeviceServiceUpdater(update, mMediator.UserDefinedFieldCache), -1);
						}

						Log.Write($"Registering device connection serial number {serialNumber} locationId {mLocationId}/{mDeviceName}");
						// create DeviceStreamingService instance
						mChannel = mMediator.RegisterDeviceChannel(wcfDevice, wcfLocation);
					}
					else
					{
						Log.Write(Log.Type.Warning, $"Device serial number {serialNumber} software version {softwareVersion} does not match");
					}

					return GetBasicInfo();
				});
		}

		/// <summary>
		/// Reports the version literal and the mediator's streaming port. Connect and
		/// JoinServiceStart both use it.
		/// </summary>
		private WcfBasicConnectionInfo GetBasicInfo()
		{
			return new WcfBasicConnectionInfo("9.6.6.0508", mMediator.StreamingServicePort);
		}

		/// <summary>
		/// Refreshes the channel heartbeat and reports UTC service time, with time synchronization
		/// off. Without a channel from a matching-version Connect, it throws, and the wrapper turns
		/// that into a client fault.
		/// </summary>
		public WcfHeartBeatData HeartBeat()
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_HeartBeat,
				() =>
				{
					if (mChannel != null)
					{
						mChannel.UpdateHeartbeat();
						return new WcfHeartBeatData
						{
							ServiceTime = DateTime.UtcNow,
							SoftwareVersion = "9.6.6.0508",
							SynchronizeTime = false
						};
					}

					throw new Exception();
				});
		}

		/// <summary>
		/// Forwards the device's event logs to the mediator unchanged, without any connection or
		/// login check.
		/// </summary>
		public void ReportEventLog(List<WcfEventLog> eventLogs)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_EventLog,
				() =>
				{
					mMediator.ReportEventLogs(eventLogs);
				});
		}

		/// <summary>
		/// Runs as the employee stored by JoinServiceStart. No -1 check is made here, so on an
		/// instance that never joined, the updater receives -1. It returns the sync info the
		/// updater produced.
		/// </summary>
		public List<WcfDevicePartNumberSyncInfo> SyncDevicePartNumbers(List<WcfNewToolMasterInfo> devicePartInfo)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DevicePartNumberSync,
					() =>
					{
						var updater = new DevicePartNumberSyncServiceUpdater(devicePartInfo, mMediator.UserDefinedFieldCache);
						ExecuteDeviceUpdater(updater, mDeviceEmployeeId);
						return updater.SyncInfo;
					});
		}

		/// <summary>
		/// Rejects a drawer sync whose location differs from this device's location, so one device
		/// cannot write another device's drawers. The responsible employee comes from the caller,
		/// not from the session.
		/// </summary>
		public List<WcfPocketSyncData> SyncDeviceDrawer(WcfDeviceDrawerSyncInfo drawerInfo, int responsibleEmployeeId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DeviceDrawerSync,
		() =>
		{
			if (drawerInfo.DeviceLocationID != mLocationId)
				throw new ToolControlException(new ConditionInfo(ConditionCodes.OperationNotSupported, ConditionLocations.SystemService_DeviceDrawerSync, "*DeviceLocationID does not match"));
			ExecuteDeviceUpdater(new DeviceDrawerSyncServiceUpdater(drawerInfo, mSerialNumber), responsibleEmployeeId);
			return drawerInfo.PocketInfo;
		});
		}

		/// <summary>
		/// The pocket signature, drawer data, parameter, battery, pocket, ROI and device updates
		/// below all run as employee -1 through ExecuteDeviceUpdater, which skips the login
		/// requirement.
		/// </summary>
		public void UpdatePocketSignatures(List<WcfPocketSignature> pocketSignatures)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DevicePocketSignatureUpdate, () =>
			{
				ExecuteDeviceUpdater(new PocketSignatureServiceUpdater(pocketSignatures, mSerialNumber), -1);
			});
		}

		public void UpdateDrawerData(WcfDrawerData drawerData)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DeviceDrawerDataUpdate, () =>
			{
				ExecuteDeviceUpdater(new DeviceDrawerDataServiceUpdater(drawerData, mSerialNumber), -1);
			});
		}

		/// <summary>
		/// Requires a device that completed JoinServiceStart, because the updater runs as the
		/// joining employee. The input object is returned after the updater runs.
		/// </summary>
		public WcfDeviceSubLocationSyncInfo SyncSubLocations(WcfDeviceSubLocationSyncInfo deviceSubLocationInfo)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_SubLocationSync,
				() =>
				{
					if (mDeviceEmployeeId == -1)
						throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, ConditionLocations.SystemService_SubLocationSync));

					DeviceSubLocationSyncServiceUpdater updater = new DeviceSubLocationSyncServiceUpdater(deviceSubLocationInfo, mMediator.UserDefinedFieldCache);
					ExecuteDeviceUpdater(updater, mDeviceEmployeeId);
					return deviceSubLocationInfo;
				});
		}

		/// <summary>
		/// Resolves the employee for a device login. A badge needs only credential1.
		/// Username/password is authenticated with no new password, and the employee row is loaded
		/// only on Success. Any other credential type, an unknown badge or a failed authentication
		/// returns null.
		/// </summary>
		private WcfEmployee GetEmployeeByCredentials(DbConnection dbConnection, int credentialType, string credential1, string credential2)
		{
			WcfEmployee employee = null;

			if (credentialType == (int)CredentialTypes.Badge)
			{
				employee = new EmployeeDb(dbConnection).GetByBadge(credential1);
			}
			else if (credentialType == (int)CredentialTypes.UserNamePassword)
			{
				int employeeId;
				var authResult = mMediator.AuthenticateUser(credential1, credential2, null, out employeeId);

				if (authResult == AuthenticationResult.Success)
					employee = new EmployeeDb(dbConnection).GetById(employeeId);
			}

			return employee;
		}

		/// <summary>
		/// Decides whether the license allows a non-tool-crib device to join. Drop-off and fixture
		/// stations need no license. Attendant consoles and kiosks need at least one licensed
		/// product with AllowSmartDevices. Tool cribs are rejected because JoinServiceStart handles
		/// them separately, organisational location types are not supported, and any other type
		/// throws NotImplementedException.
		/// </summary>
		public static void LicenseCheckForNonToolCribServiceJoin(LocationTypes locationType, LicenseInfo licenseInfo)
		{
			switch (locationType)
			{
				case LocationTypes.ToolCrib:
					throw new NotSupportedException("Tool crib location type not handled by this method");
				case LocationTypes.DropOff:
				case LocationTypes.FixtureStation:
					Log.Write($"No license check required for {locationType} to join service");
					break;
				case LocationTypes.AttendantConsole:
				case LocationTypes.Kiosk:
					if (!licenseInfo.Products.Any(p => p.AllowSmartDevices))
						throw new ToolControlException(new ConditionInfo(ConditionCodes.NoLicensesForSoftwareType, ConditionLocations.SystemService_JoinServiceStart));
					break;

				case LocationTypes.Company:
				case LocationTypes.Department:
				case LocationTypes.Section:
					throw new NotSupportedException(locationType.ToString());

				default:
					throw new NotImplementedException(locationType.ToString());
			}
		}

		/// <summary>
		/// Adds a device to the service or re-adds an existing one. It validates the serial and
		/// credentials, chooses a parent location the employee may use, checks the license, creates
		/// or reactivates the device records, and queues the first data the device must download.
		/// It then binds this instance to the device and employee. When the version does not match,
		/// it returns early from inside the connection block, before the session fields at the end
		/// are set.
		/// </summary>
		public WcfDeviceJoinServiceInfo JoinServiceStart(string serialNumber, string versionNumber, int credentialType, string credential1, string credential2)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_JoinServiceStart,
				() =>
				{
					Log.Write($"Device {serialNumber} requested JoinService, version {versionNumber}, credentialType {credentialType}, credential1 {credential1}");

					WcfDeviceJoinServiceInfo joinInfo = new WcfDeviceJoinServiceInfo();

					// get device location type from serial number
					LocationTypes deviceType;

					// The device type comes only from the serial number format. A malformed serial
					// surfaces as a validation error on the SerialNumber field rather than as a
					// generic fault.
					try
					{
						deviceType = SerialNumberValidator.GetDeviceInfoFromSerialNumber(serialNumber).Type;
					}
					catch (ArgumentException)
					{
						Log.Write("Invalid serial number");

						throw new ToolControlValidationException(ConditionLocations.SystemService_JoinServiceStart, new List<ValidationError>
						{
							new ValidationError(-1, ValidationErrorTypes.IdCardConflict, FieldTypes.SerialNumber, serialNumber)
						});
					}

					WcfEmployee finalEmployee = null;
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();

						finalEmployee = GetEmployeeByCredentials(dbConnection, credentialType, credential1, credential2);

						// verify credentials
						if (finalEmployee == null)
						{
							Log.Write(Log.Type.Warning, "Employee credentials not valid");
							throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeInvalidCredentials, ConditionLocations.SystemService_JoinServiceStart));
						}

						// verify upwards permission path
						if (new LocationTreeDb(dbConnection).PermissionCheck(finalEmployee.Id, finalEmployee.HomeLocationId, Permissions.AddDeviceToExistingInstance))
						{
							joinInfo.JoiningLocationId = finalEmployee.HomeLocationId;
						}
						else
						{
							var targetLocationId = new LocationDb(dbConnection).GetLocationsWithPermission(finalEmployee.Id, Permissions.AddDeviceToExistingInstance)
															  .Where(loc => deviceType.IsParentTypeValid(loc.Item2))
															  .Select(loc => loc.Item1)
															  .FirstOrDefault();
							if (targetLocationId <= 0)
							{
								Log.Write(Log.Type.Warning, "Employee " + finalEmployee.DisplayName + " did not have permission to join device to service");
								throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeTSAAccessDenied, ConditionLocations.SystemService_JoinServiceStart));
							}

							joinInfo.JoiningLocationId = targetLocationId;
						}

						joinInfo.JoiningEmployeeId = finalEmployee.Id;
						joinInfo.ConnectionInfo = GetBasicInfo();

						// On a version mismatch, the caller still learns the employee and target
						// location and can tell that it must upgrade. No device row is touched.
						if (versionNumber != "9.6.6.0508")
						{
							Log.Write($"Supplied software version {versionNumber} does not match current version 9.6.6.0508");
							return joinInfo;
						}

						// look up device
						var wcfDeviceGetter = new WcfDeviceGetter(dbConnection);
						var wcfDevice = wcfDeviceGetter.GetByPrimaryKey(serialNumber);
						// tool can be null for the first join service call: it will be inserted into the db later
						var wcfTool = wcfDevice == null ? null : new WcfToolGetter(dbConnection).GetByPrimaryKey(wcfDevice.ToolId.Value);
						var toolIsDeactivated = wcfTool?.Deactivated ?? false;

						LicenseInfo liceneseInfo = LicensingHelper.GetCurrent(false);
						if (liceneseInfo == null)
						{
							throw new ToolControlException(new ConditionInfo(ConditionCodes.LicenseNotFound, ConditionLocations.SystemService_JoinServiceStart));
						}

						// tool crib specific logic to create and verify device limit
						if (deviceType == LocationTypes.ToolCrib)
						{
							// A tool crib must already be registered, unless it presents the one
							// fixed serial literal checked here. Only that literal leads to a new
							// serial being generated below.
							if (wcfDevice == null && serialNumber != "Z99AA000")
							{
								throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidSerialNumber, ConditionLocations.SystemService_JoinServiceStart));
							}

							// new serial number for new one
							if (wcfDevice == null)
							{
								// Picks the next free number under today's prefix. Suffixes that
								// do not parse as integers count as 0. For example, with existing
								// PREFIX001 and PREFIX007 the highest is 7, and the new serial is
								// PREFIX008. "D3" pads to three digits.
								var wcfDevices = wcfDeviceGetter.GetAll();
								string snPrefix = SerialNumberValidator.GetSerialNumberPrefix(deviceType, DateTime.UtcNow);

								int highestSn = wcfDevices.Where(tc => tc.SerialNumber.StartsWith(snPrefix))
									.Select(tc => int.TryParse(tc.SerialNumber.Substring(snPrefix.Length), out int sn) ? sn : 0).DefaultIfEmpty(0).Max();

								serialNumber = snPrefix + (highestSn + 1).ToString("D3");
								Log.Write("Created new serial number: " + serialNumber);
							}

							// New or reactivated tool cribs count against the licensed instance
							// limit. For example, 3 licensed instances with 3 active cribs is
							// rejected, while 3 with 2 passes. A crib that is already active skips
							// the check so that it can rejoin.
							if (wcfDevice == null || toolIsDeactivated)
							{
								int activeDevices = wcfDeviceGetter.FilterByActiveToolCribs().Count;

								if ((liceneseInfo?.NumberOfToolCribInstances ?? 0) <= activeDevices)
									throw new ToolControlException(new ConditionInfo(ConditionCodes.ToolCribLimitExceeded, ConditionLocations.SystemService_JoinServiceStart));

								Log.Write($"Tool crib license check passed for {serialNumber}");
							}
							else
							{
								Log.Write($"Active tool crib {serialNumber} rejoining: Skip license check");
							}
						}
						else
						{
							LicenseCheckForNonToolCribServiceJoin(deviceType, liceneseInfo);
						}

						// insert new device
						if (wcfDevice == null)
						{
							Log.Write($"Preparing to insert new device for {serialNumber}");

							// create a new device entry
							DeviceServiceUpdater updater = new DeviceServiceUpdater(new WcfDeviceUpdate
							{
								Device = new WcfDevice { SerialNumber = serialNumber, SoftwareVersion = "9.6.6.0508" },
								ParentLocationId = joinInfo.JoiningLocationId
							}, mMediator.UserDefinedFieldCache);

							ExecuteDeviceUpdater(updater, finalEmployee.Id);
							wcfDevice = wcfDeviceGetter.GetByPrimaryKey(serialNumber);
						}
						else if (toolIsDeactivated)
						{
							joinInfo.BackupIsAvailable = false;

							var wcfLocation = new WcfLocationGetter(dbConnection).GetByPrimaryKey(wcfDevice.InventoryLocationId);
							if (wcfLocation.Deactivated)
							{
								wcfLocation.Deactivated = false;
								ExecuteDeviceUpdater(new LocationServiceUpdater(new WcfLocationUpdate { Location = wcfLocation }, mMediator.UserDefinedFieldCache), finalEmployee.Id);
							}

							if (wcfTool.Deactivated)
							{
								wcfTool.Deactivated = false;
								ExecuteDeviceUpdater(new ToolServiceUpdater(new List<WcfToolUpdate> { new WcfToolUpdate { ToolID = wcfDevice.ToolId.Value, Tool = wcfTool } },
																			wcfDevice.InventoryLocationId, mMediator.UserDefinedFieldCache), finalEmployee.Id);
							}
						}
						else
						{
							// An active existing device is offered a backup only if it has
							// connected before.
							joinInfo.BackupIsAvailable = wcfDevice.LastConnect.HasValue;
						}

						// setup the inventory to be sent to the device
						PendingUpdateDb pendingUpdateDb = new PendingUpdateDb(dbConnection);
						pendingUpdateDb.UpdateForDevice(new WcfPendingUpdate
						{
							LocationId = wcfDevice.InventoryLocationId,
							TimeUpdated = DateTime.UtcNow,
							UpdateType = PendingUpdateTypes.EmployeeUpdate,
							UpdateId = joinInfo.JoiningEmployeeId
						});
						pendingUpdateDb.UpdateForDevice(new WcfPendingUpdate
						{
							LocationId = wcfDevice.InventoryLocationId,
							TimeUpdated = DateTime.UtcNow,
							UpdateType = PendingUpdateTypes.UserDefinedFieldTitles,
							UpdateId = 0
						});

						// Replaces the parent location chosen earlier with the device's own
						// inventory location, which is the location the device works under from
						// now on.
						joinInfo.JoiningLocationId = wcfDevice.InventoryLocationId;
						joinInfo.JoiningToolId = wcfDevice.ToolId.Value;
						mLocationId = joinInfo.JoiningLocationId;
					}

					// Binds this instance to the device and the joining employee, so follow-up
					// calls such as sync and merge can run without a separate login.
					mSerialNumber = serialNumber;
					mDeviceEmployeeId = joinInfo.JoiningEmployeeId;
					mLoggedInEmployeeId = joinInfo.JoiningEmployeeId;
					joinInfo.JoiningSerialNumber = serialNumber;
					Log.Write($"Returning join info to {serialNumber}: {joinInfo.LogInfo()}");
					return joinInfo;
				});
		}

		public void BackupDeviceParameters(List<WcfParameter> parameters)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_BackupDeviceParameters,
				() =>
				{
					ExecuteDeviceUpdater(new DeviceParametersServiceUpdater(parameters, mSerialNumber), -1);
				});
		}

		/// <summary>
		/// Applies tool updates against this device's location, as employee -1.
		/// </summary>
		public List<WcfToolUpdate> UpdateTools(List<WcfToolUpdate> updates)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_UpdateTools,
				() =>
				{
					ExecuteDeviceUpdater(new ToolServiceUpdater(updates, mLocationId, mMediator.UserDefinedFieldCache), -1);
					return updates;
				});
		}

		/// <summary>
		/// Detaches the joined device. It first adds an abandon updater for the tools at the device
		/// location, honouring deactivateTools, then a location update that deactivates it with
		/// OperateOnSubLocationsOnly set. Both run in one ExecuteUpdater call. If the serial has no
		/// device row, location id -1 is looked up, and a missing entry throws
		/// DatabaseUpdateFailed.
		/// </summary>
		public void JoinServiceMerge(bool deactivateTools)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_JoinServiceMerge,
				() =>
				{
					if (mDeviceEmployeeId == -1)
						throw new ToolControlException(new ConditionInfo(ConditionCodes.EmployeeNotLoggedIn, ConditionLocations.SystemService_JoinServiceMerge));
					WcfLocation deviceEntry;
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();

						var deviceLocationId = new WcfDeviceGetter(dbConnection).GetByPrimaryKey(mSerialNumber)?.InventoryLocationId ?? -1;

						deviceEntry = new WcfLocationGetter(dbConnection).GetByPrimaryKey(deviceLocationId);
					}

					if (deviceEntry == null)
						throw new ToolControlException(new ConditionInfo(ConditionCodes.DatabaseUpdateFailed, ConditionLocations.SystemService_JoinServiceMerge, "no device entry"));

					List<IServiceUpdateManager> updates = new List<IServiceUpdateManager>();

					// deactivate both location and tools. tools will be updated separately
					deviceEntry.Deactivated = true;

					updates.Add(new ToolAbandonServiceUpdater(deviceEntry.Id, deactivateTools, mMediator.UserDefinedFieldCache));
					updates.Add(new LocationServiceUpdater(new WcfLocationUpdate { Location = deviceEntry, OperateOnSubLocationsOnly = true, DeactivateToolsOfDeactivatedDevice = false }, mMediator.UserDefinedFieldCache));
					ExecuteUpdater(updates, mLoggedInEmployeeId);
				});
		}

		public void ReportBatteryStatus(List<WcfBattery> statuses)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ReportBatteryStatus,
				() => { ExecuteDeviceUpdater(new BatteryServiceUpdater(statuses, mLocationId), -1); });
		}


		public WcfDefaultTool AddDefaultTool(WcfDefaultTool defaultTool)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_AddDefaultTool,
				() =>
				{
					ExecuteDeviceUpdater(new DefaultToolServiceUpdater(new List<WcfDefaultTool> { defaultTool }), -1);
					return defaultTool;
				});
		}

		/// <summary>
		/// Tells every admin that a device finished a file transfer.
		/// </summary>
		public void FileTransferComplete(WcfFileTransferRequest request)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_FileTransferComplete,
				() =>
				{
					mMediator.SendCallbacksToAllAdmins(new[] { new FileTransferCompleteCallback(request) });
				});
		}

		public void ReportSession(WcfSession session)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ReportSession,
				() =>
				{
					ExecuteDeviceUpdater(new SessionServiceUpdater(session), -1);
				});
		}

		/// <summary>
		/// Assembles a full tool snapshot in one connection: the tool, its issued record,
		/// maintenances, statuses and kit children. UpdateIssuedTool is set so the receiver also
		/// applies the issued record.
		/// </summary>
		public WcfToolUpdate GetToolUpdate(int toolId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_GetToolUpdate,
				() =>
				{
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();

						return new WcfToolUpdate
						{
							ToolID = toolId,
							Tool = new WcfToolGetter(dbConnection).GetByPrimaryKey(toolId),
							UpdateIssuedTool = true,
							IssuedTool = new IssuedToolDb(dbConnection).GetById(toolId),
							ToolMaintenances = new WcfToolMaintenanceGetter(dbConnection).FilterByToolId(toolId).ToArray(),
							ToolStatuses = new WcfToolStatusGetter(dbConnection).FilterByToolId(toolId).ToArray(),
							KitTools = new WcfToolsParentChildGetter(dbConnection).FilterByParentId(toolId).ToArray()
						};
					}
				});
		}

		/// <summary>
		/// Broadcasts completion to all admins and all devices, tagged with this device's location.
		/// The same callback array goes to both.
		/// </summary>
		public void ToolResponsibilityUpdateComplete(int toolId)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_FileTransferComplete,
				() =>
				{
					ToolResponsibilityUpdateCompleteCallback[] callbacks = { new ToolResponsibilityUpdateCompleteCallback(toolId, mLocationId) };
					mMediator.SendCallbacksToAllAdmins(callbacks);
					mMediator.SendCallbacksToAllDevices(callbacks);
				});
		}

		public WcfPocket UpdatePocket(WcfPocket update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_UpdatePocket,
				() =>
				{
					ExecuteDeviceUpdater(new PocketServiceUpdater(update), -1);
					return update;
				});
		}

		public void UpdateDrawerRois(WcfDeviceDrawerSyncInfo update)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_UpdateDrawerRois,
				() =>
				{
					ExecuteDeviceUpdater(new RoiServiceUpdater(update, mLocationId), -1);
				});
		}

		public WcfDeviceUpdate DeviceUpdate(WcfDeviceUpdate update)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DeviceUpdate,
				() =>
				{
					ExecuteDeviceUpdater(new DeviceServiceUpdater(update, mMediator.UserDefinedFieldCache), -1);
					return update;
				});
		}

		/// <summary>
		/// Unlike ExecuteUpdater, this passes the employee id straight to the mediator without a -1
		/// check, which is what lets device calls run as -1.
		/// </summary>
		private void ExecuteDeviceUpdater(IServiceUpdateManager updater, int employeeId)
		{
			mMediator.ExecuteUpdater(updater, employeeId);
		}

		/// <summary>
		/// Requires a connected device. It gathers the location, its optional contact employee, the
		/// applied config, service parameters and display cache values into one reply. A missing
		/// location row throws DatabaseUpdateFailed.
		/// </summary>
		public WcfKioskInfo GetKioskInfo()
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_GetKioskInfo,
				() =>
				{
					LocationCheck(ConditionLocations.SystemService_GetKioskInfo);

					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						var location = new WcfLocationGetter(dbConnection).GetByPrimaryKey(mLocationId);

						if (location != null)
						{
							var kioskInfo = new WcfKioskInfo
							{
								DeviceLocation = location
							};

							if (location.ContactId.HasValue)
							{
								kioskInfo.ContactEmployee = new EmployeeDb(dbConnection).GetById(location.ContactId.Value);
							}

							kioskInfo.DeviceConfig = new WcfConfigGetter(dbConnection).GetAppliedConfigForLocationId(location.Id);
							kioskInfo.ServiceParameters = new ServiceParametersDb(dbConnection).GetServiceParameters();

							ToolDisplayCache cache = new ToolDisplayCache(dbConnection, mMediator.UserDefinedFieldCache);
							kioskInfo.StatusTypes = cache.StatusTypes.ToArray();
							kioskInfo.UserDefinedFieldTitle01 = cache.UserDefinedFieldTitle01;
							kioskInfo.UserDefinedFieldTitle02 = cache.UserDefinedFieldTitle02;

							kioskInfo.IssuedToolsPastDueTimeMinutes = cache.IssuedToolsPastDueTimeMinutes;

							return kioskInfo;
						}

						throw new ToolControlException(new ConditionInfo(ConditionCodes.DatabaseUpdateFailed, ConditionLocations.SystemService_GetKioskInfo));
					}
				});
		}

		/// <summary>
		/// Clears any previous employee first, so every failed attempt leaves the device logged
		/// out. The employee needs CreateCompleteToolSessions in the permissions combined for this
		/// device location. A failure of any kind returns null rather than throwing, and only
		/// success stores the employee id.
		/// </summary>
		public WcfDropOffDeviceLogInInfo LogIn(int credentialType, string credential1, string credential2)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_LogIn,
				() =>
				{
					// log out previously logged in employee
					mLoggedInEmployeeId = -1;

					LocationCheck(ConditionLocations.SystemService_LogIn);
					Log.Write($"Log in attempt @ {mLocationId}/{mSerialNumber}: credentialType {credentialType}: {credential1}");

					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();

						var foundEmployee = GetEmployeeByCredentials(dbConnection, credentialType, credential1, credential2);
						if (foundEmployee != null)
						{
							ProfileDb profileDb = new ProfileDb(dbConnection);

							// The result is indexed by the Permissions enum value. It is also
							// returned to the client so the device can apply the same flags.
							bool[] permissions = profileDb.GetEmployeeCombinedPermissions(foundEmployee.Id, mLocationId);
							if (!permissions[(int)Permissions.CreateCompleteToolSessions])
							{
								Log.Write($"Log in attempt @ {mLocationId}/{mSerialNumber} failed: no permission for employee {foundEmployee.Id}/{foundEmployee.DisplayName}");
								return null;
							}

							WcfConfigGetter configGetter = new WcfConfigGetter(dbConnection);
							WcfConfig config = configGetter.GetAppliedConfigForLocationId(mLocationId);

							mLoggedInEmployeeId = foundEmployee.Id;
							Log.Write($"Log in attempt @ {mLocationId}/{mSerialNumber} succeeded");

							return new WcfDropOffDeviceLogInInfo
							{
								Employee = foundEmployee,
								Permissions = permissions,
								Configuration = config
							};
						}

						Log.Write($"Log in attempt @ {mLocationId}/{mSerialNumber} failed: no employee found");
						return null;
					}
				});
		}

		/// <summary>
		/// Requires a connected device and a login, but lists candidates for the employee id passed
		/// in, not the logged-in one.
		/// </summary>
		public WcfPersonalTool[] GetPersonalToolDropOffCandidatesList(int employeeId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_GetPersonalToolDropOffCandidatesList,
				() =>
				{
					LoggedInCheck(ConditionLocations.SystemService_GetPersonalToolDropOffCandidatesList);
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						return new WcfPersonalToolGetter(dbConnection).FilterByOwnerIdAndDropOffCandidate(employeeId).ToArray();
					}
				});
		}

		/// <summary>
		/// Lists bags with process records at this device's location, excluding those whose tools
		/// have ChargingIn status.
		/// </summary>
		public WcfTrackingBag[] TrackingBagPickupListGet()
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_TrackingBagPickupListGet,
				() =>
				{
					LoggedInCheck(ConditionLocations.SystemService_TrackingBagPickupListGet);
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						return new WcfTrackingBagGetter(dbConnection).FilterByToolInProcessLocationIdAndNotToolStatus(mLocationId, ToolStatuses.ChargingIn).ToArray();
					}
				});
		}

		/// <summary>
		/// Pairs each process record at the location with its tool display or its personal tool,
		/// depending on which id the record holds, and leaves the other item null. Each row costs
		/// one extra getter call.
		/// </summary>
		public List<(WcfToolInProcess toolInProcess, WcfToolDisplay toolDisplay, WcfPersonalTool personalToolDisplay)> ToolsInProcessWithToolFilterByLocationId(int locationId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ToolsInProcessWithToolFilterByLocationId,
				() =>
				{
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();

						var toolsInProcess = new WcfToolInProcessGetter(dbConnection).FilterByLocationId(locationId);
						var toolDisplayGetter = new WcfToolDisplayGetter(dbConnection, mMediator.UserDefinedFieldCache);
						var personalToolGetter = new WcfPersonalToolGetter(dbConnection);

						return toolsInProcess.Select(tip => (tip,
															 tip.ToolID.HasValue ? toolDisplayGetter.GetByPrimaryKey(tip.ToolID.Value) : null,
															 tip.PersonalToolID.HasValue ? personalToolGetter.GetByPrimaryKey(tip.PersonalToolID.Value) : null)).ToList();
					}
				});
		}

		/// <summary>
		/// Holds one process record together with the single tool or personal tool it concerns. The
		/// constructors require exactly one of the two ids, so later steps can split tools from
		/// personal tools by checking which id is present.
		/// </summary>
		class ToolInProcessUpdate
		{
			public int? ToolId { get; }
			public int? PersonalToolId { get; }
			public WcfToolInProcess ToolInProcess { get; set; }

			/// <summary>
			/// Takes both ids from the record. A null record leaves both ids null and fails the "at
			/// least one" check.
			/// </summary>
			public ToolInProcessUpdate(WcfToolInProcess toolInProcess)
				: this(toolInProcess?.ToolID, toolInProcess?.PersonalToolID, toolInProcess)
			{
			}

			public ToolInProcessUpdate(int? toolId, int? personalToolId, WcfToolInProcess toolInProcess = null)
			{
				if (toolId.HasValue && personalToolId.HasValue)
					throw new ArgumentException("Only one id can be defined.");
				if (!(toolId.HasValue || personalToolId.HasValue))
					throw new ArgumentException("At least one id must be defined.");

				ToolId = toolId;
				PersonalToolId = personalToolId;
				ToolInProcess = toolInProcess;
			}

			/// <summary>
			/// A null input gives an empty list, so callers never have to check for null.
			/// </summary>
			public static List<ToolInProcessUpdate> GetUpdates(List<WcfToolInProcess> toolsInProcess)
			{
				return toolsInProcess?.Select(tip => new ToolInProcessUpdate(tip)).ToList() ?? new List<ToolInProcessUpdate>(0);
			}

			/// <summary>
			/// Builds status changes for tools only, skipping personal tools. For each tool it sets
			/// the new process status if given and clears every other process status. For example,
			/// if the process statuses were A, B and C and the new one is B, each tool gets B
			/// applied and A and C cleared. With no new status, all process statuses are cleared.
			/// All entries share one event time, UTC now by default.
			/// </summary>
			public static List<WcfToolStatusUpdate> CreateProcessToolStatusUpdates(List<ToolInProcessUpdate> updates, ToolStatuses? newProcessStatus, int respEmpId, DateTime? eventTime = null)
			{
				var statusesToRemove = EnumHelpers.ValuesWhereTrue<ToolStatuses>(ts => ts.IsToolProcessStatus()).Where(ts => ts != newProcessStatus);
				eventTime = eventTime ?? DateTime.UtcNow;

				return updates?.Where(u => u.ToolId.HasValue)
							  .SelectMany(u =>
							  {
								  List<WcfToolStatusUpdate> tsu = new List<WcfToolStatusUpdate>();
								  if (newProcessStatus.HasValue)
								  {
									  tsu.Add(GetStatusUpdateFromStatusType(newProcessStatus.Value, u.ToolId.Value, false));
								  }
								  tsu.AddRange(statusesToRemove.Select(st => GetStatusUpdateFromStatusType(st, u.ToolId.Value, true)));
								  return tsu;
							  }).ToList() ?? new List<WcfToolStatusUpdate>(0);

				// Captures eventTime and respEmpId from the enclosing method, so every update in
				// one call carries the same time and employee.
				WcfToolStatusUpdate GetStatusUpdateFromStatusType(ToolStatuses statusType, int toolId, bool clearing)
				{
					return new WcfToolStatusUpdate(new WcfToolStatus
					{
						DateApplied = eventTime.Value,
						StatusID = (int)statusType,
						EmployeeID = respEmpId,
						ToolID = toolId
					}, respEmpId, StatusLogReasons.None, clearing);
				}
			}
		}

		/// <summary>
		/// Loads existing process records by their own ids. There is no create fallback, so an
		/// unknown id throws DatabaseEntryNotFound.
		/// </summary>
		private List<ToolInProcessUpdate> CreateUpdatesFromExisting_ProcessId(List<int> processIds, ConditionLocations conditionLocation,
			Action<WcfToolInProcess, DbConnection> updateAction)
		{
			return CreateUpdatesFromExisting(processIds, conditionLocation, updateAction,
				null,
				(getter, dbConnection, id) => getter.GetByPrimaryKey(id));
		}

		/// <summary>
		/// Loads records by tool id and then by personal tool id, tools first. When no record
		/// exists, the create functions may supply a new one. Both lists share the same update
		/// action.
		/// </summary>
		private List<ToolInProcessUpdate> CreateUpdatesFromExisting_ToolId(List<int> toolIds, List<int> personalToolIds, ConditionLocations conditionLocation,
			Func<int, WcfToolInProcess> createToolFunc, Func<int, WcfToolInProcess> createPersonalToolFunc,
			Action<WcfToolInProcess, DbConnection> updateAction)
		{
			// tool instances
			List<ToolInProcessUpdate> updates = CreateUpdatesFromExisting(toolIds, conditionLocation, updateAction,
																		  createToolFunc,
																		  (getter, dbConnection, id) => getter.GetByToolId(id));
			// personal tools
			updates.AddRange(CreateUpdatesFromExisting(personalToolIds, conditionLocation, updateAction,
													   createPersonalToolFunc,
													   (getter, dbConnection, id) => getter.GetByPersonalToolId(id)));

			return updates;
		}

		/// <summary>
		/// Reads every id over one connection, using the getter first and the create function as a
		/// fallback. It then applies the update action with the open connection. A null id list
		/// gives an empty result. If any id has neither a record nor a created one, the whole call
		/// throws, so no partial list is returned.
		/// </summary>
		private List<ToolInProcessUpdate> CreateUpdatesFromExisting(List<int> processIds, ConditionLocations conditionLocation,
			Action<WcfToolInProcess, DbConnection> updateAction,
			Func<int, WcfToolInProcess> createFunc,
			Func<WcfToolInProcessGetter, DbConnection, int, WcfToolInProcess> getterFunc)
		{
			List<WcfToolInProcess> updates = new List<WcfToolInProcess>();

			if (processIds != null)
			{
				using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
				{
					dbConnection.Open();
					var getter = new WcfToolInProcessGetter(dbConnection);
					foreach (var processId in processIds)
					{
						WcfToolInProcess tip = getterFunc(getter, dbConnection, processId) ?? createFunc?.Invoke(processId);

						if (tip == null)
							throw new ToolControlException(new ConditionInfo(ConditionCodes.DatabaseEntryNotFound, conditionLocation, "ToolInProcess Not Found"));

						updateAction?.Invoke(tip, dbConnection);
						updates.Add(tip);
					}
				}
			}

			return ToolInProcessUpdate.GetUpdates(updates);
		}


		/// <summary>
		/// Defers building the managers into a lambda, so the database reads run inside the
		/// wrapper, after the login and location check.
		/// </summary>
		private void ToolsInProcessUpdate(Func<List<ToolInProcessUpdate>> updatesGetter, List<WcfToolStatusUpdate> nonProcessStatusUpdates, ToolStatuses? processStatus, string bagTag,
										  Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> logGetter, int? updateIssuedToEmployeeId, int? updateIssuedLocationId,
										   bool clearIssuedLocationId, bool isDeleting,
										  ConditionLocations conditionLocation, DateTime eventTime, bool isFromDevice = true)
		{
			ToolsInProcessUpdate(() => GetToolsInProcessUpdates(updatesGetter, nonProcessStatusUpdates, processStatus, bagTag, logGetter,
																updateIssuedToEmployeeId, updateIssuedLocationId, clearIssuedLocationId, isDeleting, eventTime),
								conditionLocation, isFromDevice);
		}

		/// <summary>
		/// Checks login (and device location when isFromDevice is true), builds the managers, and
		/// submits them as the logged-in employee in one ExecuteUpdater call. An empty list is
		/// logged and nothing is executed.
		/// </summary>
		private void ToolsInProcessUpdate(Func<List<IServiceUpdateManager>> serviceUpdatesGetter, ConditionLocations conditionLocation, bool isFromDevice = true)
		{
			ClientOperationWrapper.TryClientRequest(conditionLocation,
				() =>
				{
					LoggedInCheck(conditionLocation, isFromDevice);


					var updates = serviceUpdatesGetter();
					if (updates.Count == 0)
					{
						Log.Write($"Unexpected empty update: {nameof(mLoggedInEmployeeId)}={mLoggedInEmployeeId}; {nameof(mLocationId)}={mLocationId}; ");
						return;
					}

					ExecuteUpdater(updates, mLoggedInEmployeeId);
				});
		}

		/// <summary>
		/// Turns the process records into three kinds of updater. Personal tool updaters with
		/// rewritten statuses come first in the list, then one status updater holding the caller's
		/// extra status changes plus the generated process-status changes, then one
		/// tools-in-process updater carrying bag, log, issued and delete settings. Generated status
		/// changes are attributed to the logged-in employee.
		/// </summary>
		private List<IServiceUpdateManager> GetToolsInProcessUpdates(Func<List<ToolInProcessUpdate>> updatesGetter, List<WcfToolStatusUpdate> nonProcessStatusUpdates,
			ToolStatuses? processStatus, string bagTag,
			Func<List<WcfToolInProcess>, LogInfo, List<WcfEventLog>> logGetter, int? updateIssuedToEmployeeId, int? updateIssuedLocationId,
			bool clearIssuedLocationId, bool isDeleting, DateTime eventTime)
		{
			var updates = updatesGetter();
			var toolsInProcess = updates.Where(u => u.ToolInProcess != null).Select(u => u.ToolInProcess).ToList();

			var statusUpdates = (nonProcessStatusUpdates ?? new List<WcfToolStatusUpdate>())
				.Concat(ToolInProcessUpdate.CreateProcessToolStatusUpdates(updates, processStatus, mLoggedInEmployeeId, eventTime)).ToList();

			var personalTools = PersonalProcessToolsStatusUpdate(updates, processStatus);

			Log.Write($"ToolsInProcess update request for {toolsInProcess.Count} tools, {statusUpdates.Count} status changes, " +
						$"{personalTools.Count} personal tool updates, bagtag = {bagTag} from location {mLocationId}/{mSerialNumber}");

			// update status, bag association, and issued tool current tracking id
			var updateManagers = personalTools.Select(pt => new PersonalToolServiceUpdater(pt, false)).ToList<IServiceUpdateManager>();

			updateManagers.Add(new ToolStatusRequestServiceUpdater(statusUpdates, mMediator.ProcessToolStatusChangeRequestsForNotifications));
			updateManagers.Add(new ToolsInProcessServiceUpdater(toolsInProcess, bagTag, logGetter, updateIssuedToEmployeeId,
																updateIssuedLocationId, clearIssuedLocationId, isDeleting));

			return updateManagers;
		}

		/// <summary>
		/// Loads each personal tool in the updates, drops every process status from it, and adds
		/// the new one if given. For example, statuses {X, ProcessA} with new ProcessB become {X,
		/// ProcessB}. Non-process statuses are kept.
		/// </summary>
		private List<WcfPersonalTool> PersonalProcessToolsStatusUpdate(List<ToolInProcessUpdate> updates, ToolStatuses? newProcessStatus)
		{
			updates = updates ?? new List<ToolInProcessUpdate>(0);
			using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
			{
				dbConnection.Open();
				var personalToolGetter = new WcfPersonalToolGetter(dbConnection);
				return updates.Where(u => u.PersonalToolId.HasValue).Select(u =>
				{
					var pt = personalToolGetter.GetByPrimaryKey(u.PersonalToolId.Value);
					var newStatuses = pt.Statuses.Except(EnumHelpers.ValuesWhereTrue<ToolStatuses>(ts => ts.IsToolProcessStatus())).ToList();
					if (newProcessStatus != null)
						newStatuses.Add(newProcessStatus.Value);
					pt.Statuses = newStatuses.ToArray();
					return pt;
				}).ToList();
			}
		}

		/// <summary>
		/// Creates a new process record for each dropped tool and personal tool at this device and
		/// compartment, marks them ReadyForPickup, and ties them to the bag tag. Null id lists
		/// count as empty. The returned list is the one built inside the getter, so it is only
		/// filled once that getter has run.
		/// </summary>
		public List<WcfToolInProcess> DropOffTools(List<int> toolIds, List<int> personalToolIds, int compartment, List<WcfToolStatusUpdate> statusUpdates, string bagTag)
		{
			DateTime eventTime = DateTime.UtcNow;

			toolIds = toolIds ?? new List<int>(0);
			personalToolIds = personalToolIds ?? new List<int>(0);
			List<WcfToolInProcess> updates = null;
			ToolsInProcessUpdate(() =>
			{
				updates = toolIds.Select(id => CreateToolInProcess(toolId: id))
								 .Concat(personalToolIds.Select(id => CreateToolInProcess(personalToolId: id))).ToList();
				return ToolInProcessUpdate.GetUpdates(updates);
			}, statusUpdates, ToolStatuses.ReadyForPickup, bagTag, ToolsInProcessChangeLogger.LogChanges_DroppedOff,
				null, mLocationId, false, false, ConditionLocations.SystemService_DropOffTools, eventTime);
			return updates;

			// Every drop-off record starts with Id -1 and no tracking id. The logged-in employee
			// is both originator and responsible employee, and all records share the same start
			// time.
			WcfToolInProcess CreateToolInProcess(int? toolId = null, int? personalToolId = null) =>
				new WcfToolInProcess
				{
					Id = -1, // it will always be a new entry
					PersonalToolID = personalToolId,
					ToolID = toolId,
					OriginatorID = mLoggedInEmployeeId,
					RespEmpId = mLoggedInEmployeeId,
					LocationId = mLocationId,
					StartTime = eventTime,
					TrackingID = null,
					Compartment = compartment
				};
		}

		/// <summary>
		/// Moves existing records to the logged-in employee at this device, clears the compartment
		/// and sets ChargingIn. The bag is left unchanged.
		/// </summary>
		public void PickUpTools(List<int> processIds, List<WcfToolStatusUpdate> statusUpdates)
		{
			ToolsInProcessUpdate(() => CreateUpdatesFromExisting_ProcessId(processIds, ConditionLocations.SystemService_PickUpTools, (tip, _) =>
																											   {
																												   tip.RespEmpId = mLoggedInEmployeeId;
																												   tip.LocationId = mLocationId;
																												   tip.Compartment = null;
																											   }),
								 statusUpdates,
								 ToolStatuses.ChargingIn, null,
								 ToolsInProcessChangeLogger.LogChanges_PickedUp,
								 null, null, false, false, ConditionLocations.SystemService_PickUpTools, DateTime.UtcNow);
		}

		/// <summary>
		/// Handles two groups in one submission with a shared event time. Confirmed records become
		/// Received and are issued to the logged-in employee at this location. Records not found in
		/// the bag get no process status, so all process statuses are cleared, the caller's status
		/// changes are added, and they are marked for deletion. Passing false skips the
		/// device-location check, so a login alone is enough.
		/// </summary>
		public void ConfirmTools(List<int> confirmedProcessIds, List<int> notInBagProcessIds, List<WcfToolStatusUpdate> statusUpdates)
		{
			// Both groups are reset the same way: held by the logged-in employee at this location,
			// with tracking id and compartment cleared.
			void CreateAccuracyMetricUpdate(WcfToolInProcess tip, DbConnection _)
			{
				tip.RespEmpId = mLoggedInEmployeeId;
				tip.LocationId = mLocationId;
				tip.TrackingID = null;
				tip.Compartment = null;
			}

			ToolsInProcessUpdate(() =>
			{
				DateTime eventTime = DateTime.UtcNow;
				var updates = GetToolsInProcessUpdates(() => CreateUpdatesFromExisting_ProcessId(confirmedProcessIds, ConditionLocations.SystemService_ConfirmTools, CreateAccuracyMetricUpdate),
													   null, ToolStatuses.Received, null,
													   ToolsInProcessChangeLogger.LogChanges_Confirmed, mLoggedInEmployeeId, mLocationId, false, false, eventTime);
				updates.AddRange(GetToolsInProcessUpdates(() => CreateUpdatesFromExisting_ProcessId(notInBagProcessIds, ConditionLocations.SystemService_ConfirmTools, CreateAccuracyMetricUpdate),
														  statusUpdates, null, null,
														  ToolsInProcessChangeLogger.LogChanges_NotConfirmed, null, null, false, true, eventTime));

				return updates;
			}, ConditionLocations.SystemService_ConfirmTools, false);
		}

		/// <summary>
		/// Puts tools in a courier's hands toward a destination. Existing records are reused, and
		/// missing ones are created. The status becomes ChargingIn, and the tools are issued to the
		/// courier, at this device's location when one is connected. The returned list reads the
		/// process records from the getter's result.
		/// </summary>
		public List<WcfToolInProcess> DeliveringTools(List<int> toolIds, List<int> personalToolIds, int courierId, int destinationEmpId, int destinationLocationId, bool isFromDevice)
		{
			List<ToolInProcessUpdate> updates = null;
			var eventTime = DateTime.UtcNow;

			ToolsInProcessUpdate(() =>
			{
				WcfIssuedToolGetter issuedGetter = null;
				WcfToolGetter toolGetter = null;
				WcfPersonalToolGetter personalToolGetter = null;
				WcfEmployeeGetter employeeGetter = null;

				updates = CreateUpdatesFromExisting_ToolId(toolIds, personalToolIds, ConditionLocations.SystemService_DeliveringTools,
														   toolId => CreateToolInProcess(toolId: toolId),
														   personalToolId => CreateToolInProcess(personalToolId: personalToolId),
														   (tip, dbConnection) =>
														   {
															   tip.Compartment = null;

															   tip.DestEmpId = destinationEmpId;
															   tip.DestLocationId = destinationLocationId;

															   // Resolves a location for each record. This device's
															   // location wins when connected; otherwise the record
															   // keeps its own. If that is still not positive, a
															   // tool falls back to its issued location and then
															   // its home location, and a personal tool falls back
															   // to its owner's home location. The getters are
															   // created on first use and reused across records.
															   if (mLocationId > 0)
																   tip.LocationId = mLocationId;

															   if (tip.LocationId <= 0)
															   {
																   if (tip.ToolID.HasValue)
																   {
																	   issuedGetter = issuedGetter ?? new WcfIssuedToolGetter(dbConnection);
																	   toolGetter = toolGetter ?? new WcfToolGetter(dbConnection);
																	   tip.LocationId = issuedGetter.GetByPrimaryKey(tip.ToolID.Value)?.LocationId
																					  ?? toolGetter.GetByPrimaryKey(tip.ToolID.Value).HomeLocationID;
																   }
																   else
																   {
																	   employeeGetter = employeeGetter ?? new WcfEmployeeGetter(dbConnection);
																	   personalToolGetter = personalToolGetter ?? new WcfPersonalToolGetter(dbConnection);
																	   tip.LocationId = employeeGetter.GetByPrimaryKey(personalToolGetter.GetByPrimaryKey(tip.PersonalToolID.Value).OwnerId).HomeLocationId;
																   }
															   }

															   tip.RespEmpId = courierId;
															   tip.TrackingID = null;
														   });
				return updates;
			}, null, ToolStatuses.ChargingIn, null,
				ToolsInProcessChangeLogger.LogChanges_Delivering, courierId, mLocationId > 0 ? mLocationId : (int?)null, false, false, ConditionLocations.SystemService_DeliveringTools, eventTime, isFromDevice);
			return updates.Select(u => u.ToolInProcess).ToList();

			// Delivery records start with Id -1 and the logged-in employee as originator. Location
			// and responsible employee are filled in by the update action.
			WcfToolInProcess CreateToolInProcess(int? toolId = null, int? personalToolId = null) =>
				new WcfToolInProcess
				{
					Id = -1, // it will always be a new entry
					ToolID = toolId,
					PersonalToolID = personalToolId,
					StartTime = eventTime,
					OriginatorID = mLoggedInEmployeeId
				};
		}

		/// <summary>
		/// Parks existing records in a compartment at this device for the destination employee,
		/// sets ReceivedWaiting, and issues the tools to that employee at this location.
		/// </summary>
		public void ToolsWaitingToBeReceived(int compartment, int destinationEmployeeId, List<int> processIds)
		{
			ToolsInProcessUpdate(() => CreateUpdatesFromExisting_ProcessId(processIds, ConditionLocations.SystemService_ToolsWaitingToBeReceived,
																 (tip, _) =>
																 {
																	 tip.Compartment = compartment;
																	 tip.LocationId = mLocationId;
																	 tip.RespEmpId = destinationEmployeeId;
																 }), null, ToolStatuses.ReceivedWaiting, null,
								 ToolsInProcessChangeLogger.LogChanges_WaitingToBeReceived, destinationEmployeeId, mLocationId, false, false, ConditionLocations.SystemService_ToolsWaitingToBeReceived, DateTime.UtcNow);
		}

		/// <summary>
		/// Requires existing records for every id, because no create function is passed. It clears
		/// all process statuses, issues the tools to the logged-in employee at this location with
		/// the issued location flag set, and marks the records for deletion.
		/// </summary>
		public void ReceiveTools(List<int> toolIds, List<int> personalToolIds)
		{
			ToolsInProcessUpdate(() =>
			{
				return CreateUpdatesFromExisting_ToolId(toolIds, personalToolIds, ConditionLocations.SystemService_ReceiveTools, null, null, null);
			}, null, null, null,
				ToolsInProcessChangeLogger.LogChanges_Received, mLoggedInEmployeeId, mLocationId, true, true, ConditionLocations.SystemService_ReceiveTools, DateTime.UtcNow);
		}

		/// <summary>
		/// Clears all process statuses and deletes the existing records for the given tools,
		/// without changing their issued state.
		/// </summary>
		public void CompleteToolProcesses(List<int> toolIds, List<int> personalToolIds, bool isFromDevice)
		{
			ToolsInProcessUpdate(() =>
			{
				return CreateUpdatesFromExisting_ToolId(toolIds, personalToolIds, ConditionLocations.SystemService_CompleteToolProcesses, null, null, null);
			}, null, null, null,
				ToolsInProcessChangeLogger.LogChanges_Completed, null, null, false, true, ConditionLocations.SystemService_CompleteToolProcesses, DateTime.UtcNow, isFromDevice);
		}

		/// <summary>
		/// Only clears the employee. The device binding, the seat and the joined employee stay as
		/// they were.
		/// </summary>
		public void LogOut()
		{
			Log.Write($"Log out employee {mLoggedInEmployeeId} @ {mLocationId}/{mSerialNumber}");
			mLoggedInEmployeeId = -1;
		}

		public WcfToolDisplay[] GetToolsByTrackingId(int id)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_GetToolsByTrackingId,
				() =>
				{
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						return new WcfToolDisplayGetter(dbConnection, mMediator.UserDefinedFieldCache)
							.FilterByTrackingId(id)
							.ToArray();

					}
				});
		}

		public WcfPersonalTool[] PersonalToolsGetByTrackingId(int trackingId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_PersonalToolsGetByTrackingId,
				() =>
				{
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						return new WcfPersonalToolGetter(dbConnection).FilterByTrackingId(trackingId).ToArray();
					}
				});
		}

		/// <summary>
		/// Requires a connected device and a login. The query receives the logged-in employee id.
		/// </summary>
		public WcfEmployee[] GetEmployeesWithIssuedTools()
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_GetEmployeesWithIssuedTools,
				() =>
				{
					LoggedInCheck(ConditionLocations.SystemService_GetEmployeesWithIssuedTools);
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						return new EmployeeDb(dbConnection).GetDistinctEmployeesWithIssuedTools(mLoggedInEmployeeId).ToArray();
					}
				});
		}

		/// <summary>
		/// A null or empty tag returns null without opening a connection.
		/// </summary>
		public WcfTrackingBag TrackingBagGet(string tag)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_TrackingBagGet,
				() =>
				{
					if (string.IsNullOrEmpty(tag))
						return null;

					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						return new WcfTrackingBagGetter(dbConnection).GetByTag(tag);
					}
				});
		}

		public List<WcfToolInProcess> ToolsInProcessFilterByLocationIdOrDestLocationId(int locationId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ToolsInProcessFilterByLocationIdOrDestLocationId,
				() =>
				{
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						return new WcfToolInProcessGetter(dbConnection).FilterByLocationIdOrDestLocationId(locationId);
					}
				});
		}

		public List<(WcfToolInProcess toolInProcess, WcfToolDisplay toolDisplay, WcfPersonalTool personalToolDisplay)> ToolsInProcessFilterByDestLocationId(int destLocationId)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ToolsInProcessFilterByDestLocationId,
				() =>
				{
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();

						var toolsInProcess = new WcfToolInProcessGetter(dbConnection).FilterByDestLocationId(destLocationId);
						var toolDisplayGetter =  new WcfToolDisplayGetter(dbConnection, mMediator.UserDefinedFieldCache);
						var personalToolGetter = new WcfPersonalToolGetter(dbConnection);

						return toolsInProcess.Select(tip => (tip,
															 tip.ToolID.HasValue ? toolDisplayGetter.GetByPrimaryKey(tip.ToolID.Value) : null,
															 tip.PersonalToolID.HasValue ? personalToolGetter.GetByPrimaryKey(tip.PersonalToolID.Value) : null)).ToList();
					}
				});
		}

		/// <summary>
		/// Returns true only when the bag tag validator finds no errors. Otherwise it throws a
		/// validation exception listing them, so it never returns false.
		/// </summary>
		public bool ValidateAvailableTag(string tag)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_ValidateAvailableTag,
				() =>
				{
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						List<ValidationError> validationError = ToolsInProcessUpdater.ValidateBagTag(dbConnection, tag);

						if (validationError.Count > 0)
							throw new ToolControlValidationException(ConditionLocations.SystemService_ValidateAvailableTag, validationError);

						return true;
					}
				});
		}

		/// <summary>
		/// The stream is the message body, so the file's metadata is read from the current
		/// GenericContext value instead of from a parameter. A missing context is logged as "null",
		/// and both values are then passed to the mediator.
		/// </summary>
		public void PushFile(Stream data)
		{
			ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_PushFile,
				() =>
				{
					var fileInfo = GenericContext<WcfFileTransferRequest>.Current.Value;
					Log.Write("Client " + ServiceTools.GetClientIpAddress() + " requested file push: " + (fileInfo?.LogInfo() ?? "null"));
					mMediator.PushFile(data, fileInfo);
				});
		}

		public Stream PullFile(WcfFileTransferRequest fileInfo)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_PullFile,
				() =>
				{
					Log.Write("Client " + ServiceTools.GetClientIpAddress() + " requested file pull: " + (fileInfo?.LogInfo() ?? "null"));

					return mMediator.PullFile(fileInfo);
				});
		}

		/// <summary>
		/// Fills the requested data over one connection, closes it, and then serializes the result
		/// with BinaryFormatter into a memory stream. The stream is rewound to position 0 so the
		/// client reads from the start.
		/// </summary>
		public Stream DbStream(WcfDbStreamRequest request)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_DbStream,
				() =>
				{
					MemoryStream stream = new MemoryStream();

					object dbStream;
					using (var dbConnection = DalFactory.GetDbConnection(mMediator.DbConnectionString))
					{
						dbConnection.Open();
						dbStream = DbStreamRequestFiller.FillRequest(request, dbConnection, mMediator.UserDefinedFieldCache);
					}

					BinaryFormatter bf = new BinaryFormatter();
					bf.Serialize(stream, dbStream);
					stream.Flush();
					stream.Position = 0;
					return stream;
				});
		}

		/// <summary>
		/// This and the following download methods ask PullFile for the file named after the
		/// service's version literal, each under its own file type.
		/// </summary>
		public Stream DownloadAdminUpdate()
		{
			return PullFile(new WcfFileTransferRequest { Type = FileTypes.ServiceFiles, FileName = "9.6.6.0508" });
		}

		public Stream DownloadDeviceUpdate()
		{
			return PullFile(new WcfFileTransferRequest { Type = FileTypes.Upgrades, FileName = "9.6.6.0508" });
		}

		public Stream DownloadToolCribUpdate()
		{
			return PullFile(new WcfFileTransferRequest { Type = FileTypes.ToolCribUpgrades, FileName = "9.6.6.0508" });
		}

		public Stream DownloadKioskUpdate()
		{
			return PullFile(new WcfFileTransferRequest { Type = FileTypes.KioskUpgrades, FileName = "9.6.6.0508" });
		}

		public Stream DownloadPortalUpdate()
		{
			return PullFile(new WcfFileTransferRequest { Type = FileTypes.PortalUpgrades, FileName = "9.6.6.0508" });
		}

		/// <summary>
		/// Runs a report with the service's own connection string and returns the rows serialized
		/// with BinaryFormatter, rewound to position 0. Failures are logged with full request
		/// details and mapped to condition codes: a missing culture becomes InvalidLocalization,
		/// SqlClient error number -2 (its command-timeout code) becomes ReportTimeout, other SQL
		/// errors become DatabaseGenericFailure, and TimeoutException becomes ServiceNotRespnding.
		/// ToolControlException and any other exception are rethrown unchanged.
		/// </summary>
		public Stream PullSectionReportData(WcfReportRequestData request)
		{
			return ClientOperationWrapper.TryClientRequest(ConditionLocations.SystemService_PullSectionReportData,
				() =>
				{
					Log.Write(request?.LogInfo(false));
					request.DbConnectionString = mMediator.DbConnectionString;
					try
					{
						List<string[]> data = ReportFactory.GetReportData(request);
						Log.Write("Got data for report from DB.");

						MemoryStream stream = new MemoryStream();
						BinaryFormatter bf = new BinaryFormatter();
						bf.Serialize(stream, data);
						stream.Flush();
						stream.Position = 0;
						Log.Write($"Serialized the report data. ReportId={request.ReportId}");
						return stream;
					}
					catch (ToolControlException)
					{
						Log.Write(request?.LogInfo(true));
						throw;
					}
					catch (System.Globalization.CultureNotFoundException e)
					{
						Log.Write(Log.Type.Error, $"{e}\n{request?.LogInfo(true)}");
						throw new ToolControlException(new ConditionInfo(ConditionCodes.InvalidLocalization, ConditionLocations.SystemService_PullSectionReportData));
					}
					catch (System.Data.SqlClient.SqlException e)
					{
						Log.Write(Log.Type.Error, $"{e}\n{request?.LogInfo(true)}");

						if (e.Number == -2)
							throw new ToolControlException(new ConditionInfo(ConditionCodes.ReportTimeout, ConditionLocations.SystemService_PullSectionReportData));

						throw new ToolControlException(new ConditionInfo(ConditionCodes.DatabaseGenericFailure, ConditionLocations.SystemService_PullSectionReportData));
					}
					catch (TimeoutException e)
					{
						Log.Write(Log.Type.Error, $"{e}\n{request?.LogInfo(true)}");
						throw new ToolControlException(new ConditionInfo(ConditionCodes.ServiceNotRespnding, ConditionLocations.SystemService_PullSectionReportData));
					}
					catch (Exception e)
					{
						Log.Write(Log.Type.Error, $"{e}\n{request?.LogInfo(true)}");
						throw;
					}
				});
		}
	}
}
