/*
 * Produces one WcfEventLog per attachment change by passing the object's id to
 * AttachmentLogBuilder.CreateAttachmentLog in the field that matches its object type, with the
 * other id fields left null. Location objects are the one case that also fills whomId, a
 * location-specific EventLogDataTypes value and the root location id. Every other type passes the
 * enum's default data type. The requesting user's id and the add or delete flag go through
 * unchanged for each type. Nothing is written here, so the caller decides when and where the entry
 * is reported.
 */
using Common;
using ToolControlSystem.Wcf;

namespace ToolControlService.FileManagement.Attachments
{
    /// <summary>
    /// Builds the event log for adding or deleting an attachment.
    /// </summary>
    public static class WcfAttachmentFileInfoExtensions
    {
        /// <summary>
        /// DeleteAttachment calls this with isDeleting true and reports the result before it
        /// removes the index entry. For example, a tool attachment with objectId 42 gives a log
        /// with toolId 42, while assetId, employeeId, whomId and eventlogSlnId stay null. A
        /// location with objectId 7 gives whomId 7 and ROOT_LOCATION_ID instead. FileLink is read
        /// only when FileName is null, so an entry with neither set throws NullReferenceException
        /// before any log is built.
        /// </summary>
        public static WcfEventLog ChangeLogger(this WcfAttachmentFileInfo attachmentInfo, bool isDeleting, WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, int requesterId)
        {
            // Link attachments have no file name, so the link text is logged instead.
            var name = attachmentInfo.FileName ?? attachmentInfo.FileLink.OriginalString;

            // Each object type places objectId in a different log field, for example toolId for
            // tools and assetId for assets. Any new object type must be added here or it throws
            // NotImplementedException.
            return objectType switch
            {
                WcfAttachmentInfoTransferRequest.ObjectTypes.LocationObjectType => ToolControlOperations.EventLog.FileChange.AttachmentLogBuilder.CreateAttachmentLog(
                    isDeleting: isDeleting,
                    requesterId: requesterId,
                    assetId: null,
                    toolId: null,
                    employeeId: null,
                    objectType: ToolControlSystem.Enums.EventLogDataTypes.ChangedLocationAttachment,
                    whomId: objectId,
                    file: name,
                    eventlogSlnId: ToolControlOperations.EventLog.EventLog.ROOT_LOCATION_ID),
                WcfAttachmentInfoTransferRequest.ObjectTypes.ToolObjectType => ToolControlOperations.EventLog.FileChange.AttachmentLogBuilder.CreateAttachmentLog(
                    isDeleting: isDeleting,
                    requesterId: requesterId,
                    assetId: null,
                    toolId: objectId,
                    employeeId: null,
                    eventlogSlnId: null,
                    objectType: default(ToolControlSystem.Enums.EventLogDataTypes),
                    whomId: null,
                    file: name),
                WcfAttachmentInfoTransferRequest.ObjectTypes.AssetObjectType => ToolControlOperations.EventLog.FileChange.AttachmentLogBuilder.CreateAttachmentLog(
                    isDeleting: isDeleting,
                    requesterId: requesterId,
                    assetId: objectId,
                    toolId: null,
                    employeeId: null,
                    eventlogSlnId: null,
                    objectType: default(ToolControlSystem.Enums.EventLogDataTypes),
                    whomId: null,
                    file: name),
                WcfAttachmentInfoTransferRequest.ObjectTypes.EmployeeObjectType => ToolControlOperations.EventLog.FileChange.AttachmentLogBuilder.CreateAttachmentLog(
                    isDeleting: isDeleting,
                    requesterId: requesterId,
                    assetId: null,
                    toolId: null,
                    employeeId: objectId,
                    objectType: default(ToolControlSystem.Enums.EventLogDataTypes),
                    whomId: null,
                    file: name,
                    eventlogSlnId: null),
                WcfAttachmentInfoTransferRequest.ObjectTypes.TransactionObjectType => ToolControlOperations.EventLog.FileChange.AttachmentLogBuilder.CreateAttachmentLog(
                    isDeleting: isDeleting,
                    requesterId: requesterId,
                    assetId: null,
                    toolId: null,
                    employeeId: objectId,
                    objectType: default(ToolControlSystem.Enums.EventLogDataTypes),
                    whomId: null,
                    file: name,
                    eventlogSlnId: null),
                _ => throw new System.NotImplementedException(objectType.ToString()),
            }; 
        }
    }
}
