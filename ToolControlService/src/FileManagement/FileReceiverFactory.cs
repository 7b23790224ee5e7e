/*
 * Holds guard and housekeeping steps for received files: a process-wide limit on concurrent image
 * handling, a size check that deletes an oversize image and throws a validation error, a rename
 * that keeps the previous copy of a foam file, and a check that a sound archive holds only .wav
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common;
using Newtonsoft.Json;
using ToolControlOperations;
using ToolControlOperations.FileTransfer;
using ToolControlService.FileManagement.Attachments;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

using ToolControlDatabase.Getters;
using ToolControlDatabase.Update;

namespace ToolControlService.FileManagement
{
    public static partial class FileReceiverFactory
    {
        /// <summary>
        /// Shared by all callers in the process and starting with all four slots free, so at most
        /// four holders run at once.
        /// </summary>
        private static readonly Semaphore mImageSemaphore = new Semaphore(4, 4);

        /// <summary>
        /// Takes the stream's current Position as the received size, so the check means something
        /// only once the data has been read through; over the limit, the file already written is
        /// deleted and a kMaxSize error carrying the size is thrown.
        /// </summary>
        private static void ValidateImageSize(WcfFileTransferRequest request, FileTransferInfo fileInfo,
            Stream data)
        {
            var writtenFile = Path.Combine(fileInfo.FileDirectoryPath, fileInfo.FileName);
            if (data.Position > 4095548) //4 MB - a little extra margin of error
            {
                try
                {
                    if (File.Exists(writtenFile))
                    {
                        File.Delete(writtenFile);
                    }
                }
                catch (Exception e)
                {
                    // A failed delete is only logged, so the size error below is still thrown.
                    Log.Write(Log.Type.kVerbose, string.Format("ValidateImageSize() Failed to delete too large image: {0}", e));
                }

                var error = new ValidationError(request.ID, ValidationErrorTypes.kMaxSize, FieldTypes.kImageData,
                    data.Position.ToString(), "Image size must be less than 4 MB");
                throw new ToolControlValidationException(ConditionLocations.kImageValidation, new List<ValidationError> {error});
            }
        }
        
        private static void AcquireImageSemaphore(FileTransferInfo fileInfo)
        {
            // If no slot frees up within 300000 ms, no slot is held, so ReleaseImageSemaphore must
            // not be called for that attempt.
            if (!mImageSemaphore.WaitOne(300000)) //5 minutes
            {
                throw new TimeoutException("Gave up waiting for semaphore");
            }
        }

        private static void ReleaseImageSemaphore(FileTransferInfo fileInfo, Stream stream)
        {
            // Each successful acquire needs exactly one release; releasing past the maximum count
            // of four throws SemaphoreFullException.
            mImageSemaphore.Release();
        }

        private static void BackupExistingFoamFile(FileTransferInfo fileInfo)
        {
            var filePath = Path.Combine(fileInfo.FileDirectoryPath, fileInfo.FileName);
            if (File.Exists(filePath))
            {
                // Appending the current UTC tick count gives the old file a distinct name and
                // frees the original path for the incoming file.
                string newPath = string.Format("{0}.{1}", filePath, DateTime.UtcNow.Ticks);
                File.Move(filePath, newPath);
            }
        }
        private static void SoundFileCustomZipValidate(IEnumerable<string> fileNames)
        {
            // One name whose extension is not .wav in any letter case rejects the whole archive;
            // an empty name list passes.
            if (fileNames.Any(fn => !Path.GetExtension(fn).Equals(".wav", StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException("Zip contains invalid files");
            }
        }
    }
}
