/*
 * Declares the two duplex callback contracts the service uses to push changes to connected
 * clients. Every operation is one-way: it returns void, and the service does not wait for the
 * client to handle it. Several device callbacks carry the same payload as an admin operation, but
 * with respEmpId where that operation takes a deviceLocationId.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ToolControlSystem.Wcf;

namespace ToolControlSystem.Interfaces
{
    /// <summary>
    /// Changes the service pushes to admin clients. Devices receive the same changes, so the
    /// device callback contract extends this one.
    /// </summary>
    public interface IAdminClientServiceCallback
    {
        /// <summary>
        /// Most members carry one changed record. OnDefaultToolsUpdated, OnMasterToolsUpdated,
        /// OnEventLogsUpdated and OnLocationTreeUpdated carry a whole batch in one message.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnAuditTypeUpdated(WcfAuditTypeUpdate auditTypeUpdate);

        [OperationContract(IsOneWay = true)]
        void OnCertificationUpdated(WcfCertification certificationUpdate);

        [OperationContract(IsOneWay = true)]
        void OnDefaultToolsUpdated(List<WcfDefaultTool> defaultToolUpdateList);

        [OperationContract(IsOneWay = true)]
        void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo deviceDrawerSyncInfo);

        [OperationContract(IsOneWay = true)]
        void OnDeviceUpdated(WcfDeviceUpdate deviceUpdate);

        [OperationContract(IsOneWay = true)]
        void OnEmployeeUpdated(WcfEmployeeUpdate employeeUpdate);

        [OperationContract(IsOneWay = true)]
        void OnEventLogsUpdated(WcfEventLog[] eventLogs);

        /// <summary>
        /// Uses the same WcfFileTransferRequest type that devices send to
        /// IDeviceService.FileTransferComplete and that OnFileTransferRequest delivers.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnFileTransferComplete(WcfFileTransferRequest request);

        [OperationContract(IsOneWay = true)]
        void OnGroupUpdated(WcfGroupUpdate groupUpdate);

        [OperationContract(IsOneWay = true)]
        void OnLocalFileServerUpdated(WcfLocalFileServer localFileServer);

        [OperationContract(IsOneWay = true)]
        void OnLocationContactUpdated(WcfIdRelation locationContact);

        [OperationContract(IsOneWay = true)]
        void OnLocationGenericUpdate(WcfLocationGeneric locationGeneric);

        [OperationContract(IsOneWay = true)]
        void OnLocationTemplateUpdated(WcfTemplateUpdate templateUpdate);

        [OperationContract(IsOneWay = true)]
        void OnLocationTreeUpdated(WcfLocationClosure[] locationTree);

        [OperationContract(IsOneWay = true)]
        void OnLocationUpdated(WcfLocationUpdate locationUpdate);

        [OperationContract(IsOneWay = true)]
        void OnMaintenanceTypeUpdated(WcfMaintenanceType maintenanceType);

        [OperationContract(IsOneWay = true)]
        void OnMasterToolsUpdated(List<WcfMasterToolUpdate> masterToolUpdateList);

        [OperationContract(IsOneWay = true)]
        void OnNotificationsUpdated(WcfNotificationUpdate notificationUpdate);

        /// <summary>
        /// Carries the WcfServiceParameters type that ParametersUpdate returns; that operation
        /// takes smtpPassword as a separate argument.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnParametersUpdated(WcfServiceParameters parameters);

        [OperationContract(IsOneWay = true)]
        void OnPocketUpdated(WcfPocket pocket);

        [OperationContract(IsOneWay = true)]
        void OnProfileUpdated(WcfProfile profile);

        [OperationContract(IsOneWay = true)]
        void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate profilesGrantingUpdate);

        [OperationContract(IsOneWay = true)]
        void OnReportUpdated(WcfReport report);

        [OperationContract(IsOneWay = true)]
        void OnScheduledReportsUpdated(WcfScheduledReport scheduledReport);

        [OperationContract(IsOneWay = true)]
        void OnShiftUpdated(WcfShift shift);

        [OperationContract(IsOneWay = true)]
        void OnStatusTypeUpdated(WcfStatusType statusType);

        /// <summary>
        /// The device-side ToolResponsibilityUpdateComplete sends only a tool id; this callback
        /// also carries a device location id.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnToolResponsibilityUpdateComplete(int toolId, int deviceLocationId);

        [OperationContract(IsOneWay = true)]
        void OnToolUpdated(WcfToolUpdate toolUpdate);

        [OperationContract(IsOneWay = true)]
        void OnUnitUpdated(WcfUnit unit);

        [OperationContract(IsOneWay = true)]
        void OnUserDefinedFieldUpdated(WcfUserDefinedField userDefinedField);

        [OperationContract(IsOneWay = true)]
        void OnVerificationUpdated(WcfVerificationUpdate verificationUpdate);
    }

    /// <summary>
    /// Requests and changes the service pushes to devices only.
    /// </summary>
    public interface IDeviceServiceCallback : IAdminClientServiceCallback
    {
        [OperationContract(IsOneWay = true)]
        void OnCustomizationUpdated(WcfCustomizationUpdate customizationUpdate);

        /// <summary>
        /// Carries the WcfFileTransferRequest type that the admin operation
        /// DeviceFileTransferRequest takes together with a device location id.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnFileTransferRequest(WcfFileTransferRequest request);

        /// <summary>
        /// The employee, location, location-to-clear and issued time are nullable, so one message
        /// can leave any of them unset; respEmpId is always given.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnIssuedToolChangeUpdate(int toolId, int? employeeId, int? locationId, int? locationIdToClear, DateTime? issuedTime, int respEmpId);

        /// <summary>
        /// Has the same WcfPocket payload as the admin operation PocketChangeUpdate, with respEmpId
        /// in place of its deviceLocationId. ToolChangeUpdate, ToolInstanceChangeMasterToolUpdate
        /// and ToolResponsibilityUpdate pair with the callbacks below in the same way.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnPocketChangeUpdate(WcfPocket pocket, int respEmpId);

        /// <summary>
        /// The admin operation SeatAttendantLoginRequest names a device location, while this
        /// request carries only respEmpId; the logout pair has the same shape.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSeatAttendantLoginRequest(int respEmpId);

        [OperationContract(IsOneWay = true)]
        void OnSeatAttendantLogoutRequest(int respEmpId);

        /// <summary>
        /// These requests carry an EventLogInfo and the session employee id. The admin operations
        /// SeatSessionStartRequest and SeatSessionCompleteRequest take work-location details and a
        /// signature string instead.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnSeatSessionStartRequest(EventLogInfo eventInfo, int sessionEmpId);

        [OperationContract(IsOneWay = true)]
        void OnSeatSessionCompleteRequest(EventLogInfo eventInfo, int sessionEmpId);

        [OperationContract(IsOneWay = true)]
        void OnToolChangeUpdate(List<WcfToolChangeUpdate> updates, int respEmpId, EventLogInfo eventInfo);

        [OperationContract(IsOneWay = true)]
        void OnToolInstanceMasterUpdate(int toolId, int newMasterToolId, int respEmpId);

        [OperationContract(IsOneWay = true)]
        void OnToolQuantityMonitorUpdated(WcfToolQuantityMonitor toolQuantityMonitor);

        [OperationContract(IsOneWay = true)]
        void OnToolResponsibilityUpdate(WcfToolResponsibilityUpdate update, int respEmpId);
    }
}
