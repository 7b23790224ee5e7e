/*
 * Keeps a per-object JSON index of attachments on disk, with a .bak copy of the previous index
 * beside it, plus a separate recycle-bin index. LoadFromFile reads the primary, falls back to the
 * backup and restores the primary from it, or can start an empty index; WriteToFile backs up
 * before overwriting. AddAttachment and DeleteAttachment each load, change and write the index,
 * and deleting a stored file also moves it into the bin and its index.
 */
namespace ToolControlService.FileManagement.Attachments;

using Common;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using ToolControlOperations.Attachments;
using ToolControlOperations.FileTransfer;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Interfaces;
using ToolControlSystem.Wcf;

public static class ObjectAttachmentInfoExtensions
{
    /// <summary>
    /// Serializes the whole index as single-line JSON to the primary or recycle-bin location,
    /// creating the directory first when needed.
    /// </summary>
    public static void WriteToFile(this ObjectAttachmentInfo attachmentInfo, bool recycleBin = false)
    {
        var locator = attachmentInfo.GetLocator(recycleBin);

        locator.CreateDirectoryIfDoesNotExist();

        // The file about to be overwritten is first copied to the .bak path, so the backup holds
        // the content from before this write; if the copy fails it is only logged and the write
        // still goes ahead.
        if (File.Exists(locator.FullPath))
        {
            try
            {
                File.Copy(sourceFileName: locator.FullPath, destFileName: GetBackupFilePath(filePath: locator.FullPath), overwrite: true);
            }
            catch (Exception e)
            {
                Log.Write(logType: Log.Type.Exception, text: $"Failed to make backup ... ignoring: {e}");
            }
        }

        File.WriteAllText(path: locator.FullPath, contents: JsonConvert.SerializeObject(value: attachmentInfo, formatting: Formatting.None));
    }

    private static FileTypesLocator GetLocator(this ObjectAttachmentInfo attachmentInfo, bool recycleBin = false)
    {
        return new FileTypesLocator(
            request: new WcfAttachmentInfoTransferRequest(
                objectType: attachmentInfo.ObjectType,
                attachmentId: attachmentInfo.Id,
                recycleBin: recycleBin), 
            extension: null, 
            constructingFileTransferrables: false);
    }

    /// <summary>
    /// Tries the primary file, then the backup, then returns a new empty index when createIfNull is
    /// set or else null. A missing primary is not an error, and any exception reading it is logged
    /// before the backup is tried.
    /// </summary>
    public static ObjectAttachmentInfo LoadFromFile(
        this WcfAttachmentInfoTransferRequest.ObjectTypes objectType,
        int objectId,
        bool recycleBin = false,
        bool createIfNull = false)
    {
        ObjectAttachmentInfo Load(string fullPath)
        {
            if (File.Exists(path: fullPath))
            {
                var json = File.ReadAllText(path: fullPath);
                return JsonConvert.DeserializeObject<ObjectAttachmentInfo>(value: json);
            }
            return null;
        }
        
        var locator = new FileTypesLocator(
            request: new WcfAttachmentInfoTransferRequest(
                objectType: objectType,
                attachmentId: objectId,
                recycleBin: recycleBin),
            extension: null,
            constructingFileTransferrables: false);

        try
        {
            var attachmentInfo = Load(fullPath: locator.FullPath);

            if (attachmentInfo != null)
            {
                return attachmentInfo;
            }
        }
        catch (Exception e)
        {
            Log.Write(logType: Log.Type.Exception, text: $"Failed to load info ... trying backup: {e}");
        }

        try
        {
            var attachmentInfo = Load(fullPath: GetBackupFilePath(filePath: locator.FullPath));

            if (attachmentInfo != null)
            {
                // A backup that loads means the primary is missing or unreadable, so an existing
                // primary is first renamed aside as <path>.<UTC ticks> and the backup is then
                // copied into its place.
                Log.Write(logType: Log.Type.Exception, text: "File not found ... loaded from backup");

                // replace attachment info file from backup
                try
                {
                    if (File.Exists(path: locator.FullPath))
                    {
                        File.Move(sourceFileName: locator.FullPath, destFileName: locator.FullPath + string.Format(".{0}", DateTime.UtcNow.Ticks));
                    }

                    File.Copy(sourceFileName: GetBackupFilePath(filePath: locator.FullPath), destFileName: locator.FullPath);
                }
                catch
                {
                    // The rethrown file error reaches the last handler below, which logs it and
                    // reports UnexpectedError.
                    Log.Write(logType: Log.Type.Exception, text: "Failed to restore primary file ... time to give up");
                    throw;
                }

                return attachmentInfo;
            }

            // If the directories don't exist -> error 
            if (!Directory.Exists(path: locator.FullPath.Split(new[] { "Attachments" }, StringSplitOptions.None)[0]))
            {
                // With neither file loaded, the text before the first "Attachments" in the path
                // must be an existing directory, e.g. D:\Data\ for D:\Data\Attachments\...,
                // otherwise the root is treated as missing.
                throw new ToolControlException(new ConditionInfo(ConditionCodes.RootDirectoryNotFoundOnTe, ToolControlSystem.Enums.ConditionLocations.LocationObjectAttachmentInfoLoadFromFile, null), null);
            }

            return createIfNull ? new ObjectAttachmentInfo(id: objectId, objectType: objectType) : null;
        }
        catch (ToolControlException)
        {
            throw;
        }
        catch (Exception e)
        {
            Log.Write(logType: Log.Type.Exception, text: $"Failed to load backup: {e}");
            throw new ToolControlException(new ConditionInfo(ConditionCodes.UnexpectedError, ToolControlSystem.Enums.ConditionLocations.LocationObjectAttachmentInfoLoadFromFile, null), null);
        }
    }

    private static string GetBackupFilePath(string filePath) => $"{filePath}.bak";

    /// <summary>
    /// Loads or creates the live index, gives the new entry the next id, saves, and returns the
    /// same object with its id set. The id is one more than the largest present, e.g. ids 1 and 3
    /// give 4, and an empty index gives 1.
    /// </summary>
    public static WcfAttachmentFileInfo AddAttachment(this WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentFileInfo)
    {
        var attachmentInfo = LoadFromFile(objectType: objectType, objectId: objectId, recycleBin: false, createIfNull: true);

        // find free id
        attachmentFileInfo.Id = attachmentInfo.Attachments.Select(a => a.Id).DefaultIfEmpty(0).Max() + 1;

        attachmentInfo.Attachments.Add(attachmentFileInfo);

        attachmentInfo.WriteToFile();
        return attachmentFileInfo;
    }

    /// <summary>
    /// Removes one entry from the live index; a link entry is matched by id and link text, a file
    /// entry by id and file name. For a file, the stored file is then moved to the recycle bin and
    /// the entry added to the bin index.
    /// </summary>
    public static void DeleteAttachment(this WcfAttachmentInfoTransferRequest.ObjectTypes objectType, int objectId, WcfAttachmentFileInfo attachmentInfo, int requesterId, IReportEventLog eventLogInterface)
    {
        var attachmentInfoFile = LoadFromFile(
                objectType: objectType,
                objectId: objectId,
                recycleBin: false,
                createIfNull: false);

        var isLink = attachmentInfo.FileLink != null;

        var attachment = isLink ? attachmentInfoFile?.Attachments.FirstOrDefault(a => a.Id == attachmentInfo.Id && attachmentInfo.FileLink.OriginalString.Equals(a.FileLink.OriginalString)) :
                 attachmentInfoFile?.Attachments.FirstOrDefault(a => a.Id == attachmentInfo.Id && a.FileName?.Equals(attachmentInfo.FileName) == true);

        // A missing index file also lands here, since createIfNull is false and the
        // null-conditional lookups leave attachment null.
        if (attachment == null)
        {
            throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFoundOnTe, ToolControlSystem.Enums.ConditionLocations.LocationObjectAttachmentInfoDeleteAttachment, "Not in index"), null);
        }

        eventLogInterface.ReportEventLogs(eventLogs: new System.Collections.Generic.List<WcfEventLog>
        {
            attachment.ChangeLogger(isDeleting: true, objectType: objectType, objectId: objectId, requesterId: requesterId)
        });

        attachmentInfoFile.Attachments.Remove(attachment);

        attachmentInfoFile.WriteToFile();

        if (!isLink)
        {
            // delete attachment file
            var attachmentFileLocator = new FileTypesLocator(
            request: new WcfAttachmentInfoTransferRequest(
                objectType: objectType,
                attachmentId: objectId,
                fileName: attachment.FileName,
                recycleBin: false),
            extension: null,
            constructingFileTransferrables: false);

            // The index has already been saved without the entry by this point, so a missing file
            // throws with the removal kept.
            if (!File.Exists(path: attachmentFileLocator.FullPath))
            {
                throw new ToolControlException(new ConditionInfo(ConditionCodes.FileNotFoundOnTe, ToolControlSystem.Enums.ConditionLocations.LocationObjectAttachmentInfoDeleteAttachment, "Not in directory"), null);
            }

            // The bin name prefixes the upload time in ticks, e.g. 638000000000000000-report.pdf,
            // so files of the same name uploaded at different times do not collide in the bin.
            var recycleBinFileLocator = new FileTypesLocator(
                request: new WcfAttachmentInfoTransferRequest(
                    objectType: objectType,
                    attachmentId: objectId,
                    fileName: $"{attachment.DateUploaded.Ticks}-{attachment.FileName}",
                    recycleBin: true),
                extension: null,
                constructingFileTransferrables: false);

            recycleBinFileLocator.CreateDirectoryIfDoesNotExist();

            File.Move(sourceFileName: attachmentFileLocator.FullPath, destFileName: recycleBinFileLocator.FullPath);

            // add to recycle bin info file
            var recycleBinInfo = LoadFromFile(
                objectType: objectType,
                objectId: objectId,
                recycleBin: true,
                createIfNull: true);

            // The bin index is loaded or created only after the move, and receives the same entry
            // with the id it had in the live index.
            recycleBinInfo.Attachments.Add(attachment);
            recycleBinInfo.WriteToFile(recycleBin: true);
        }
    }

}
