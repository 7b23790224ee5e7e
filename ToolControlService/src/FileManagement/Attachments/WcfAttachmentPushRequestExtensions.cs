/*
 * Supports an attachment upload at two points: before the file is received, ReceiverPrehook
 * refuses a target file that already exists, and afterwards UpdateAttachmentInfoFile adds the
 * upload to the object's attachment index and reports a change-log entry for it.
 */
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlOperations.FileTransfer;
using ToolControlSystem.Enums;
using System.IO;
using ToolControlSystem.Interfaces;
using ToolControlOperations.Attachments;
using Common;

namespace ToolControlService.FileManagement.Attachments
{
    public static class WcfAttachmentPushRequestExtensions
    {
        /// <summary>
        /// Throws AttachmentSaveFailedPrecondition when a file with that name is already in the
        /// target directory, so the upload is refused rather than overwriting an existing
        /// attachment.
        /// </summary>
        public static void ReceiverPrehook(this WcfAttachmentPushRequest xfrRequest, FileTransferInfo fileInfo)
        {
            //ensure file doesn't already exist, return error otherwise
            if (File.Exists(Path.Combine(fileInfo.FileDirectoryPath, fileInfo.FileName)))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.AttachmentSaveFailedPrecondition, 
                    ConditionLocations.LocationWcfAttachmentXferRequestExtensionsReceiverPrehook, null), null);
            }
        }

        /// <summary>
        /// AddAttachment replaces the -1 id with the next free id and saves the index, and the
        /// returned entry, carrying that id, is what the change log records with the uploader as
        /// requester.
        /// </summary>
        public static void UpdateAttachmentInfoFile(this WcfAttachmentPushRequest xfrRequest, IReportEventLog eventLogInterface)
        {
            // add file to the ObjectAttachmentInfo file
            var attachmentFileInfo = ObjectAttachmentInfoExtensions.AddAttachment(
                objectType: xfrRequest.ObjectType,
                objectId: xfrRequest.TypeIndex,
                attachmentFileInfo: new WcfAttachmentFileInfo(
                    id: -1, // placeholder ... the actual value is set when the attachment is added to the ObjectAttachmentInfo
                    displayName: xfrRequest.DisplayName,
                    description: xfrRequest.Description,
                    uploadedByEmployeeId: xfrRequest.UploadedByEmployeeId,
                    fileInfo: new FileInfo(fileName: xfrRequest.FileName),
                    dateUploaded: null));

            eventLogInterface.ReportEventLogs(eventLogs: new System.Collections.Generic.List<WcfEventLog>
            {
                attachmentFileInfo.ChangeLogger(isDeleting: false, objectType: xfrRequest.ObjectType, objectId: xfrRequest.TypeIndex, requesterId: xfrRequest.UploadedByEmployeeId)
            });
        }
    }
}
