/*
 * Implements the admin duplex callback contract by sending every pushed notification into one
 * Action<object>. Each interface method passes its argument through Received unchanged, so the
 * handler gets the WCF data object itself and must tell the kinds apart by runtime type. The
 * handler is null-checked on each call, so an instance built with null can still back a channel
 * that ignores pushes.
 */
using System;
using System.Collections.Generic;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

namespace ToolControlGUI.ServiceInterface
{
    /// <summary>
    /// Receives the changes the service pushes to an admin channel and hands each one to the
    /// given handler; without a handler (a channel that only tests the endpoint) they are dropped.
    /// </summary>
    public class ServiceCallbacks : IAdminClientServiceCallback
    {
        /// <summary>
        /// May be null; it is checked on every notification rather than once at construction.
        /// </summary>
        private readonly Action<object> mOnUpdate;

        public ServiceCallbacks(Action<object> onUpdate)
        {
            mOnUpdate = onUpdate;
        }

        /// <summary>
        /// Every callback goes through this one point. With no handler, the update is dropped
        /// without an exception.
        /// </summary>
        private void Received(object update) => mOnUpdate?.Invoke(update);

        public void OnAuditTypeUpdated(WcfAuditTypeUpdate auditTypeUpdate) => Received(auditTypeUpdate);
        public void OnCertificationUpdated(WcfCertification certificationUpdate) => Received(certificationUpdate);
        /// <summary>
        /// List payloads are forwarded as the list object itself, so a handler that switches on
        /// type sees List&lt;WcfDefaultTool&gt; or List&lt;WcfMasterToolUpdate&gt;, not their
        /// elements.
        /// </summary>
        public void OnDefaultToolsUpdated(List<WcfDefaultTool> defaultToolUpdateList) => Received(defaultToolUpdateList);
        public void OnDeviceDrawerSyncUpdated(WcfDeviceDrawerSyncInfo deviceDrawerSyncInfo) => Received(deviceDrawerSyncInfo);
        public void OnDeviceUpdated(WcfDeviceUpdate deviceUpdate) => Received(deviceUpdate);
        public void OnEmployeeUpdated(WcfEmployeeUpdate employeeUpdate) => Received(employeeUpdate);
        /// <summary>
        /// Array payloads, such as these event logs and the location tree below, are likewise
        /// forwarded as whole arrays.
        /// </summary>
        public void OnEventLogsUpdated(WcfEventLog[] eventLogs) => Received(eventLogs);
        public void OnFileTransferComplete(WcfFileTransferRequest request) => Received(request);
        public void OnGroupUpdated(WcfGroupUpdate groupUpdate) => Received(groupUpdate);
        public void OnLocalFileServerUpdated(WcfLocalFileServer localFileServer) => Received(localFileServer);
        public void OnLocationContactUpdated(WcfIdRelation locationContact) => Received(locationContact);
        public void OnLocationGenericUpdate(WcfLocationGeneric locationGeneric) => Received(locationGeneric);
        public void OnLocationTemplateUpdated(WcfTemplateUpdate templateUpdate) => Received(templateUpdate);
        public void OnLocationTreeUpdated(WcfLocationClosure[] locationTree) => Received(locationTree);
        public void OnLocationUpdated(WcfLocationUpdate locationUpdate) => Received(locationUpdate);
        public void OnMaintenanceTypeUpdated(WcfMaintenanceType maintenanceType) => Received(maintenanceType);
        public void OnMasterToolsUpdated(List<WcfMasterToolUpdate> masterToolUpdateList) => Received(masterToolUpdateList);
        public void OnNotificationsUpdated(WcfNotificationUpdate notificationUpdate) => Received(notificationUpdate);
        public void OnParametersUpdated(WcfServiceParameters parameters) => Received(parameters);
        public void OnPocketUpdated(WcfPocket pocket) => Received(pocket);
        public void OnProfileUpdated(WcfProfile profile) => Received(profile);
        public void OnProfilesGrantingUpdated(WcfProfilesGrantingUpdate profilesGrantingUpdate) => Received(profilesGrantingUpdate);
        public void OnReportUpdated(WcfReport report) => Received(report);
        public void OnScheduledReportsUpdated(WcfScheduledReport scheduledReport) => Received(scheduledReport);
        public void OnShiftUpdated(WcfShift shift) => Received(shift);
        public void OnStatusTypeUpdated(WcfStatusType statusType) => Received(statusType);
        /// <summary>
        /// This is the only callback with two scalar arguments. They are packed into an int array
        /// in the order toolId, deviceLocationId, so tool 12 at location 40 arrives as {12, 40} and
        /// a handler must read them by position.
        /// </summary>
        public void OnToolResponsibilityUpdateComplete(int toolId, int deviceLocationId) => Received(new[] { toolId, deviceLocationId });
        public void OnToolUpdated(WcfToolUpdate toolUpdate) => Received(toolUpdate);
        public void OnUnitUpdated(WcfUnit unit) => Received(unit);
        public void OnUserDefinedFieldUpdated(WcfUserDefinedField userDefinedField) => Received(userDefinedField);
        public void OnVerificationUpdated(WcfVerificationUpdate verificationUpdate) => Received(verificationUpdate);
    }
}
