/*
 * Turns a validated transfer request into a readable stream, picking how the bytes are produced
 * from the request's Type. Most types open the file on disk at the path FileTypesLocator derives
 * from the request. Other types build the stream differently: the current licence serialized to
 * XML in memory, a zip of logs in a time range or of one located file, a key file loaded through
 * ServiceKeyManager, or the attachment pull request's own stream. Types with no download path
 * throw. No state is shared between calls, and servicePreferences is consulted only for attachment
 * zips.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Common;
using ToolControlOperations;
using ToolControlOperations.FileTransfer;
using ToolControlService.FileManagement.Attachments;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlService.FileManagement
{
    /// <summary>
    /// Maps a transfer request to a readable stream; the caller owns and must dispose the returned
    /// stream.
    /// </summary>
    public static class FileGetterFactory
    {
        /// <summary>
        /// fileInfo must be non-null because Validate is called on it; servicePreferences may be
        /// null.
        /// </summary>
        public static Stream GetFileStream(WcfFileTransferRequest fileInfo, ServicePreferences servicePreferences)
        {
            // Validation runs before FileTypesLocator builds any path from the request.
            fileInfo.Validate();

            // The locator is built for every type, including types that never use FullPath, such
            // as the licence and log zip.
            var filePaths = new FileTypesLocator(fileInfo);
            switch (fileInfo.Type)
            {
                // These types return the stored file as is, with no copy or zip; File.Open throws
                // if the file is absent, since FileMode.Open never creates it.
                case FileTypes.kAcquiredData:
                case FileTypes.kApparelEmployeeImage:
                case FileTypes.kPocketImage:
                case FileTypes.kToolImage:
                case FileTypes.kLabelTypePdf:
                case FileTypes.kLabelTypeImage:
                case FileTypes.kContainerImage:
                case FileTypes.kDevicePreferences:
                case FileTypes.kDeviceParameters:
                case FileTypes.kDrawerData:
                case FileTypes.kPocketLightBitmap:
                case FileTypes.kPocketLightsFile:
                case FileTypes.kLocationOverrideParameters:
                case FileTypes.kLocationOverrideLedPattern:
                case FileTypes.kHelpFlexFile:
                case FileTypes.kHelpDocument:
                case FileTypes.kDeviceAdminHelpDocument:
                case FileTypes.kDeviceUserHelpDocument:
                case FileTypes.kLedPatternFile:
                case FileTypes.kDeviceNavigationInfoFile:
                case FileTypes.kToolVendorsFile:
                case FileTypes.kApparelCompanyImage:
                case FileTypes.kDeviceNavigationInfoIconFile:
                case FileTypes.kDeviceHelpFile:
                case FileTypes.kHelpDescriptionFile:
                case FileTypes.kReportParameterFile:
                case FileTypes.kEmployeeImage:
                case FileTypes.EmployeeImage:
                case FileTypes.ServiceFiles:
                case FileTypes.Upgrades:
                case FileTypes.ToolCribUpgrades:
                case FileTypes.KioskUpgrades:
                case FileTypes.PortalUpgrades:
                    // FileShare.Read lets other readers open the file at the same time but blocks
                    // writers while it is open.
                    return File.Open(filePaths.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                // Braces scope the request variable to this case.
                case FileTypes.kAttachmentZip:
                {
                    // A null preferences object counts as attachments allowed.
                    if (servicePreferences?.DisableAttachments ?? false)
                    {
                        // The preferences check comes before the cast, so disabled attachments
                        // report kAttachmentsAreDisallowed even when the request has the wrong
                        // type.
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.kAttachmentsAreDisallowed,
                            ConditionLocations.kAttachmentPull));
                    }

                    // An attachment request not of type WcfAttachmentPullRequest gives null here
                    // and throws on the next line.
                    var request = fileInfo as WcfAttachmentPullRequest;
                    // The pull request itself decides how its stream is built from the located
                    // paths.
                    return request.GetStream(filePaths);
                }

                case FileTypes.kCurrentLicense:
                {
                    var licenseInfo = LicensingHelper.GetCurrent(true);
                    // No current licence is reported as kNoLicenseFile at the kFileGetterFactory
                    // location rather than as an empty stream.
                    if (licenseInfo == null)
                    {
                        throw new ToolControlException(new ConditionInfo(ConditionCodes.kNoLicenseFile,
                            ConditionLocations.kFileGetterFactory));
                    }

                    // The serializer is built from the runtime type, so a derived licence class
                    // serializes its own fields too.
                    var xmlSerializer = new XmlSerializer(licenseInfo.GetType());
                    // The stream is not disposed here; ownership passes to the caller.
                    var ms = new MemoryStream();
                    xmlSerializer.Serialize(ms, licenseInfo);
                    // Rewound so the caller reads from the start of the serialized licence.
                    ms.Seek(0, SeekOrigin.Begin);
                    return ms;
                }

                // No located path is used; only StartTime and EndTime from the request select the
                // logs.
                case FileTypes.kLogZip:
                    // Zips every log whose range falls between StartTime and EndTime into one
                    // stream.
                    return StreamSaving.ZipFilesIntoStream(Log.GetRangeOfLogs(fileInfo.StartTime, fileInfo.EndTime).Select(lp => lp.FullName));
                // A single file is still wrapped in a zip, so the caller receives zip data for
                // each of these types.
                case FileTypes.kReportArchive:
                case FileTypes.kHelpFlexZip:
                case FileTypes.kHelpZipFile:
                case FileTypes.kDbZipFile:
                    return StreamSaving.ZipFilesIntoStream(new[] {filePaths.FullPath});
                case FileTypes.kPlatformKey:
                    // The key file is read through ServiceKeyManager instead of being opened raw
                    // like the types above.
                    return ServiceKeyManager.LoadEncryptedFile(filePaths.FullPath);
                case FileTypes.kCustomSimpleQuery:
                case FileTypes.kDevToolRadiobuttonHelp:
                case FileTypes.kDynamicReports:
                case FileTypes.kSystemReport:
                case FileTypes.kEntityAttachmentRevealReqInfoFile:
                case FileTypes.kEntityAttachmentRevealClientKeyPairFile:
                case FileTypes.kIdentityAuthenticationKeyFile:
                case FileTypes.kIdentityAuthenticationPrivateKeyBackupFile:
                case FileTypes.kClientPlatformKeyPairFile:
                case FileTypes.kDBTriggerControlFile:
                case FileTypes.kCustomControlDllFile:
                case FileTypes.kAttachmentRevealLogFile:
                case FileTypes.kAttachmentRevealArchiveFile:
                case FileTypes.kAttachmentRevealResultFile:
                case FileTypes.kAttachmentRevealAuthorizationClientKeyPairFile:
                case FileTypes.kAttachmentRevealAuthorizationServerPublicKeyFile:
                case FileTypes.kUpdateManifest:
                case FileTypes.kPlatformUpdate:
                case FileTypes.kPluginComponentFile:
                case FileTypes.kPocketSignature:
                    // Known types that cannot be downloaded here are rejected with
                    // ArgumentException; unlisted types fall to NotImplementedException.
                    throw new ArgumentException("Unsupported file type");
                // A FileTypes value with no case above, including any value added later, lands
                // here.
                default:
                    throw new NotImplementedException();
            }
        }
    }
}
