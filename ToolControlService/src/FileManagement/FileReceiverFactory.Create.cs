/*
 * Turns a validated transfer request into the receiver that writes its file. A switch on the
 * request type picks the receiver class and the hooks attached to it. The destination always comes
 * from a FileTypesLocator built over the same request. Image types pair a semaphore acquire in
 * PreHook with a release in FinalHook, with a size check in PostHook between them. The device push
 * type and the attachment type set only a PreHook, and custom sounds use a zip receiver that
 * checks its entries. Listed types that need nothing extra get a bare receiver.
 */
using System;
using ToolControlOperations.FileTransfer;
using ToolControlService.FileManagement.Attachments;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.FileManagement
{
    public static partial class FileReceiverFactory
    {
        /// <summary>
        /// The receiver for a pushed file of the request's type, writing where FileTypesLocator
        /// keeps that type. Images are received a few at a time and refused above 4 MB, a device's
        /// own file keeps its earlier copy, custom sounds arrive as a zip of .wav files and an
        /// attachment is refused when attachments are disabled or its file exists. Types that are
        /// not pushed to the service throw ArgumentException.
        /// </summary>
        public static FileReceiver FileReceiverCreate(WcfFileTransferRequest request, ServicePreferences servicePreferences)
        {
            // Validation comes before the switch, so an invalid request throws before any receiver
            // or hook exists.
            request.Validate();
            switch (request.Type)
            {
                // All seven image types share one receiver shape and differ only in where the
                // locator places the file.
                case FileTypes.EmployeeImage:
                case FileTypes.ToolImageApply:
                case FileTypes.ToolImageUpload:
                case FileTypes.ToolImageLow:
                case FileTypes.ToolImageMed:
                case FileTypes.ToolImageHigh:
                case FileTypes.ToolImageFull:
                    return new FileReceiver(new FileTransferInfo(new FileTypesLocator(request)))
                    {
                        // The acquire and the release sit on the same receiver. PostHook closes
                        // over the request so the size check can see its type.
                        PreHook = AcquireImageSemaphore,
                        PostHook = (fileInfo, data) => ValidateImageSize(request, fileInfo, data),
                        FinalHook = ReleaseImageSemaphore,
                    };

                case FileTypes.DevicePush:
                    // Only a PreHook is set here, so the backup step runs before this receiver
                    // writes anything.
                    return new FileReceiver(new FileTransferInfo(new FileTypesLocator(request))) { PreHook = BackupExistingFoamFile };

                case FileTypes.UserSound:
                    // A zip receiver rather than a plain one, with each entry passed to the
                    // custom-sound validator.
                    return new ZipFileReceiver(new FileTransferInfo(new FileTypesLocator(request))) { ValidateEntries = SoundFileCustomZipValidate };

                case FileTypes.AttachmentPush:
                {
                    // A null preferences object counts as attachments allowed. This check runs
                    // first, so a disabled service answers with the condition code even for a
                    // malformed attachment request.
                    if (servicePreferences?.DisableAttachments ?? false)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.kAttachmentsAreDisallowed, ConditionLocations.SERVICE_PUSH));
                    }
                    // The type value alone is not enough. The request must also be the attachment
                    // request class, or it fails with ArgumentException.
                    var attachmentRequest = request as WcfAttachmentPushRequest
                        ?? throw new ArgumentException("Attachment push without attachment request");
                    // Only null is refused here. An empty name passes this check.
                    if (attachmentRequest.FileName == null)
                    {
                        throw new ArgumentException("Attachment push without file name");
                    }
                    // The request supplies its own PreHook, so any check that depends on the
                    // attachment lives with the request.
                    return new FileReceiver(new FileTransferInfo(new FileTypesLocator(request))) { PreHook = attachmentRequest.ReceiverPrehook };
                }

                case FileTypes.LicenseApply:
                case FileTypes.LicenseTransfer:
                case FileTypes.LicenseTransferInstall:
                case FileTypes.LicenseTransferUninstall:
                case FileTypes.LicenseTransferUpload:
                case FileTypes.DesktopPush:
                case FileTypes.DesktopPull:
                case FileTypes.ServiceUpdatePull:
                case FileTypes.DeviceUpdate:
                case FileTypes.DataTransferConfig71:
                case FileTypes.DataTransferConfiguration:
                case FileTypes.DataTransferDevicesSysInput:
                case FileTypes.DataTransferEntryLogs:
                case FileTypes.DataTransferProfile:
                case FileTypes.DataTransferReportEntryLogs:
                case FileTypes.DataTransferReports:
                case FileTypes.DataTransferSystemInput:
                case FileTypes.DataTransferSystemJan2015:
                case FileTypes.DataTransferUserDb:
                    // These types get a receiver with no hooks at all: no semaphore, no size limit
                    // and no backup.
                    return new FileReceiver(new FileTransferInfo(new FileTypesLocator(request)));

                default:
                    // Reached by every type not listed above, including ones that are valid for
                    // pulls but not pushes.
                    throw new ArgumentException("Unsupported file type");
            }
        }
    }
}
