/*
 * Declares the WCF contracts that clients call. There is an admin contract and a drop-off kiosk
 * contract, and a device contract inherits both so one session endpoint serves every client. A
 * separate streaming contract with no session requirement carries files, database streams, report
 * data and update packages. The admin and device contracts require a session and a duplex
 * callback. Every operation except AdminLogOut and LogOut declares CustomFault, so a failure can
 * reach the client as a typed FaultException of CustomFault holding a condition and validation
 * errors.
 */
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Operations of the admin clients (and of attendant consoles for the tool crib seats). The
    /// per-session state (the logged-in employee) lives in the service instance of the session.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IAdminClientServiceCallback))]
    public interface IAdminClientService
    {
        /// <summary>
        /// AdminConnect sends a client id and software version; the device contract's Connect takes
        /// a serial number and software version instead.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfAdminConnectionInfo AdminConnect(string id, string softwareVersion);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        AuthenticationResult AdminLogIn(string userName, string password, string newPassword);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        int AdminLogInCheck();

        /// <summary>
        /// Declares no FaultContract, so a CustomFault detail is not part of this operation's
        /// contract; LogOut on the drop-off contract is the same.
        /// </summary>
        [OperationContract]
        void AdminLogOut();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfServiceInfo GetServiceInfo();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfSession GetSessionInfo(int locationID, int sessionID);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfRoi GetRoiInfo(int roiID);

        /// <summary>
        /// GetEmployeeToken takes a WcfEmployeeToken and returns a string; EmployeeTokenUpdate
        /// takes the same type and returns nothing.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        string GetEmployeeToken(WcfEmployeeToken token);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPersonalTool GetPersonalTool(int id);

        /// <summary>
        /// Takes the id of a WcfPersonalTool, the type GetPersonalTool returns.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolInProcess GetToolInProcessByPersonalToolId(int id);

        /// <summary>
        /// The attachment operations name the object by an object id and the ObjectTypes enum
        /// nested in WcfAttachmentInfoTransferRequest. FileTypesLocator uses the same enum value as
        /// a folder name under Attachments.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfAttachmentFileInfo> GetAttachmentInfo(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void DeleteAttachment(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void AddAttachmentLink(WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo);

        /// <summary>
        /// Takes the same arguments as the plain IEmailSupport.SendEmail overload.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SendEmail(string subject, string body, string[] emailAddresses);

        /// <summary>
        /// SeatAttendantLoginRequest names the device location of the seat.
        /// SeatAttendantLogoutRequest takes nothing, so the seat it acts on is not given in its
        /// arguments.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SeatAttendantLoginRequest(int deviceLocationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SeatAttendantLogoutRequest();

        /// <summary>
        /// workLocationParentId is nullable and may be left unset; SeatSessionCompleteRequest sends
        /// only a signature string.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SeatSessionStartRequest(int sessionEmpId, WcfLocation workLocation, int? workLocationParentId, WcfLocationGeneric locationGeneric, string workOrder);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void SeatSessionCompleteRequest(string sigString);

        /// <summary>
        /// From here, the update operations mostly take one object or list and return the same
        /// type, the one the matching callback member carries. For example, ProfileUpdate and
        /// OnProfileUpdated both use WcfProfile.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfCustomizationUpdate CustomizationUpdate(WcfCustomizationUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfUserDefinedField> UserDefinedFieldUpdates(List<WcfUserDefinedField> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfCertification CertificationUpdate(WcfCertification update);

        /// <summary>
        /// EmployeeUpdates, MasterToolsUpdate, DefaultToolsUpdate and UserDefinedFieldUpdates take
        /// a list, so one call carries a batch.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfEmployeeUpdate> EmployeeUpdates(List<WcfEmployeeUpdate> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void EmployeeTokenUpdate(WcfEmployeeToken update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfGroupUpdate GroupUpdate(WcfGroupUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfLocalFileServer LocalFileServerUpdate(WcfLocalFileServer update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfLocationGeneric LocationGenericUpdate(WcfLocationGeneric update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfLocationUpdate LocationUpdate(WcfLocationUpdate update);

        /// <summary>
        /// Takes a WcfFileTransferRequest and a device location id; devices receive the same
        /// request type through OnFileTransferRequest.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfFileTransferRequest DeviceFileTransferRequest(WcfFileTransferRequest request, int deviceLocationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfMaintenanceType MaintenanceTypeUpdate(WcfMaintenanceType update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfMasterToolUpdate> MasterToolsUpdate(List<WcfMasterToolUpdate> updateList);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfNotificationUpdate NotificationUpdate(WcfNotificationUpdate update);

        /// <summary>
        /// smtpPassword travels as its own argument beside WcfServiceParameters. The null default
        /// of deviceLoggedInEmployeeIdOverride binds only for C# callers compiled against this
        /// interface; on the wire the argument is always sent, null or not.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfServiceParameters ParametersUpdate(WcfServiceParameters update, string smtpPassword, int? deviceLoggedInEmployeeIdOverride = null);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfProfile ProfileUpdate(WcfProfile update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfScheduledReport ScheduledReportUpdate(WcfScheduledReport update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfShift ShiftUpdate(WcfShift update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfStatusType StatusTypeUpdate(WcfStatusType update);

        /// <summary>
        /// Takes a batch of changes plus one device location id that covers the whole list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolChangeUpdate> ToolChangeUpdate(List<WcfToolChangeUpdate> update, int deviceLocationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        bool ToolInstanceChangeMasterToolUpdate(int toolId, int newMasterToolId, int deviceLocationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolResponsibilityUpdate ToolResponsibilityUpdate(WcfToolResponsibilityUpdate update, int deviceLocationId);

        /// <summary>
        /// Takes bare tool ids and answers with full WcfToolUpdate records.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolUpdate> ToolScrapAtOrgLoc(List<int> ids);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfUnit UnitUpdate(WcfUnit update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfVerificationUpdate VerificationUpdate(WcfVerificationUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfProfilesGrantingUpdate ProfilesGrantingUpdate(WcfProfilesGrantingUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfTemplateUpdate TemplateUpdate(WcfTemplateUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfDefaultTool> DefaultToolsUpdate(List<WcfDefaultTool> updateList);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfAuditTypeUpdate AuditTypeUpdate(WcfAuditTypeUpdate update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPocket PocketChangeUpdate(WcfPocket update, int deviceLocationId);

        /// <summary>
        /// isDeleting is one flag for the whole call. TrackingBagUpdate covers a single bag tag,
        /// and PersonalToolUpdate applies its flag to every entry of its list.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        int TrackingBagUpdate(string bagTag, bool isDeleting, int? deviceLoggedInEmployeeIdOverride = null);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfPersonalTool> PersonalToolUpdate(List<WcfPersonalTool> updates, bool isDeleting, int? deviceLoggedInEmployeeIdOverride = null);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfReport ReportUpdate(WcfReport update);
    }

    /// <summary>
    /// Operations of drop-off kiosks, after Connect has set the kiosk's location.
    /// </summary>
    [ServiceContract]
    public interface IDropOffDeviceService
    {
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfKioskInfo GetKioskInfo();

        /// <summary>
        /// credentialType is a bare int, sent with up to two credential strings; JoinServiceStart
        /// takes the same three credential arguments.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDropOffDeviceLogInInfo LogIn(int credentialType, string credential1, string credential2);

        [OperationContract]
        void LogOut();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfEmployee[] GetEmployeesWithIssuedTools();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPersonalTool[] GetPersonalToolDropOffCandidatesList(int employeeId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPersonalTool[] PersonalToolsGetByTrackingId(int trackingId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolDisplay[] GetToolsByTrackingId(int id);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfTrackingBag TrackingBagGet(string tag);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfTrackingBag[] TrackingBagPickupListGet();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        bool ValidateAvailableTag(string tag);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolInProcess> ToolsInProcessFilterByLocationIdOrDestLocationId(int locationId);

        /// <summary>
        /// The tuple element names exist only in C#; at runtime each entry holds the three values
        /// in Item1, Item2 and Item3.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<(WcfToolInProcess toolInProcess, WcfToolDisplay toolDisplay, WcfPersonalTool personalToolDisplay)> ToolsInProcessWithToolFilterByLocationId(int locationId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<(WcfToolInProcess toolInProcess, WcfToolDisplay toolDisplay, WcfPersonalTool personalToolDisplay)> ToolsInProcessFilterByDestLocationId(int destLocationId);

        /// <summary>
        /// The drop-off operations name tools in two ways. DropOffTools, DeliveringTools,
        /// ReceiveTools and CompleteToolProcesses take separate lists of tool ids and personal tool
        /// ids. PickUpTools, ConfirmTools and ToolsWaitingToBeReceived take process ids instead.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolInProcess> DropOffTools(List<int> toolIds, List<int> personalToolIds, int compartment, List<WcfToolStatusUpdate> statusUpdates, string bagTag);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void PickUpTools(List<int> processIds, List<WcfToolStatusUpdate> statusUpdates);

        /// <summary>
        /// confirmedProcessIds and notInBagProcessIds arrive as two lists in one call, with the
        /// status updates alongside.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ConfirmTools(List<int> confirmedProcessIds, List<int> notInBagProcessIds, List<WcfToolStatusUpdate> statusUpdates);

        /// <summary>
        /// isFromDevice is also a parameter of CompleteToolProcesses.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolInProcess> DeliveringTools(List<int> toolIds, List<int> personalToolIds, int courierId, int destinationEmpId, int destinationLocationId, bool isFromDevice);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ToolsWaitingToBeReceived(int compartment, int destinationEmployeeId, List<int> processIds);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReceiveTools(List<int> toolIds, List<int> personalToolIds);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void CompleteToolProcesses(List<int> toolIds, List<int> personalToolIds, bool isFromDevice);
    }

    /// <summary>
    /// The contract of the service's one session endpoint: device operations, and through it the
    /// admin and drop-off operations, so every client reaches the service on the same port. Device
    /// channels receive IDeviceServiceCallback; admin channels use its admin part.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IDeviceServiceCallback))]
    public interface IDeviceService : IAdminClientService, IDropOffDeviceService
    {
        /// <summary>
        /// JoinServiceStart carries the serial number, version and credentials; JoinServiceMerge
        /// takes only deactivateTools and no device identity of its own.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceJoinServiceInfo JoinServiceStart(string serialNumber, string versionNumber, int credentialType, string credential1, string credential2);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void JoinServiceMerge(bool deactivateTools);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfBasicConnectionInfo Connect(string serialNumber, string softwareVersion);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfHeartBeatData HeartBeat();

        /// <summary>
        /// Takes a list of WcfEventLog, the element type that OnEventLogsUpdated delivers to
        /// clients as an array.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportEventLog(List<WcfEventLog> eventLogs);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportSession(WcfSession session);

        /// <summary>
        /// ReportBatteryStatus and BackupDeviceParameters send lists and return nothing.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ReportBatteryStatus(List<WcfBattery> statuses);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void BackupDeviceParameters(List<WcfParameter> parameters);

        /// <summary>
        /// Answers one list of WcfNewToolMasterInfo with a list of WcfDevicePartNumberSyncInfo.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfDevicePartNumberSyncInfo> SyncDevicePartNumbers(List<WcfNewToolMasterInfo> devicePartInfo);

        /// <summary>
        /// SyncDeviceDrawer and UpdateDrawerRois take WcfDeviceDrawerSyncInfo, the payload of
        /// OnDeviceDrawerSyncUpdated.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfPocketSyncData> SyncDeviceDrawer(WcfDeviceDrawerSyncInfo drawerInfo, int responsibleEmployeeId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdatePocketSignatures(List<WcfPocketSignature> pocketSignatures);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdateDrawerData(WcfDrawerData drawerData);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void UpdateDrawerRois(WcfDeviceDrawerSyncInfo update);

        /// <summary>
        /// Takes a WcfPocket with no device location id, unlike the admin operation
        /// PocketChangeUpdate.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfPocket UpdatePocket(WcfPocket update);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceSubLocationSyncInfo SyncSubLocations(WcfDeviceSubLocationSyncInfo deviceSubLocationInfo);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        List<WcfToolUpdate> UpdateTools(List<WcfToolUpdate> updates);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfToolUpdate GetToolUpdate(int toolId);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDefaultTool AddDefaultTool(WcfDefaultTool defaultTool);

        /// <summary>
        /// Takes and returns WcfDeviceUpdate, the type OnDeviceUpdated carries.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        WcfDeviceUpdate DeviceUpdate(WcfDeviceUpdate update);

        /// <summary>
        /// Sends a WcfFileTransferRequest, the type OnFileTransferComplete carries.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void FileTransferComplete(WcfFileTransferRequest request);

        /// <summary>
        /// Takes only a tool id; OnToolResponsibilityUpdateComplete carries a device location id as
        /// well.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void ToolResponsibilityUpdateComplete(int toolId);
    }

    /// <summary>
    /// File and data transfers on the streaming endpoint. PushFile takes the file's
    /// WcfFileTransferRequest from the GenericContext message header.
    /// </summary>
    [ServiceContract]
    public interface IFileStreamService
    {
        /// <summary>
        /// A streamed WCF operation may have the Stream as its only body parameter, so the request
        /// cannot sit beside it as an argument.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        void PushFile(Stream data);

        /// <summary>
        /// Takes its request as a normal argument, since only the reply is streamed.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream PullFile(WcfFileTransferRequest fileInfo);

        /// <summary>
        /// DbStream and PullSectionReportData take a request object and stream back their result,
        /// the same shape as PullFile.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DbStream(WcfDbStreamRequest request);

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream PullSectionReportData(WcfReportRequestData request);

        /// <summary>
        /// The five Download operations take no arguments, so the package each returns is fixed by
        /// which operation is called.
        /// </summary>
        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadAdminUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadDeviceUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadToolCribUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadKioskUpdate();

        [OperationContract]
        [FaultContract(typeof(CustomFault))]
        Stream DownloadPortalUpdate();
    }
}
