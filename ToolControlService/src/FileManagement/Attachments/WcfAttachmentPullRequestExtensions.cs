/*
 * Opens a stored attachment for reading after checking that the object's attachment index exists
 * and lists an entry with the requested id and file name; a missing index or entry raises
 * FileNotFoundOnTe.
 */
using ToolControlSystem;
using ToolControlSystem.Wcf;
using ToolControlSystem.Enums;
using System.IO;
using System.Linq;
using Common;
using ToolControlOperations.FileTransfer;
using ToolControlOperations.Attachments;

namespace ToolControlService.FileManagement.Attachments
{
    public static class WcfAttachmentPullRequestExtensions
    {
        public static Stream GetStream(this WcfAttachmentPullRequest request, FileTypesLocator locator)
        {
            // Reads the live index only, and a null result means neither the index nor its backup
            // was found.
            var attachmentInfo = ObjectAttachmentInfoExtensions.LoadFromFile(request.ObjectType, request.TypeIndex);

            if (attachmentInfo == null)
            {
                Log.Write(text: $"Attachment Info file does not exist: {request.LogInfo()}");
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFoundOnTe, ToolControlSystem.Enums.ConditionLocations.LocationWcfAttachmentPullRequestExtensionsGetStream, null), null);
            }

            if (attachmentInfo.Attachments.FirstOrDefault(a => a.Id == request.AttachmentId && a.FileName?.Equals(request.FileName) == true) == null)
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFoundOnTe, ToolControlSystem.Enums.ConditionLocations.LocationWcfAttachmentPullRequestExtensionsGetStream, null), null);
            }

            // The file opened is the one the caller's locator points to; the index check above
            // does not tie it to the request. Other readers, but not writers, may open it
            // meanwhile.
            return File.Open(path: locator.FullPath, mode: FileMode.Open, access: FileAccess.Read, share: FileShare.Read);
        }
    }
}
