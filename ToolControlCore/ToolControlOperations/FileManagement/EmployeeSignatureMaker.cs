using System;
using System.IO;
using Common;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlOperations.FileManagement
{
    /// <summary>
    /// Keeps the signature an employee gave at the end of a tool-crib seat session as acquired
    /// data of the device, under the session's id.
    /// </summary>
    public static class EmployeeSignatureMaker
    {
        /// <summary>
        /// Writes the signature image, sent Base64-encoded, replacing one saved before for the
        /// session. Throws FormatException when the text is not Base64.
        /// </summary>
        public static void Save(string sigString, string serialNumber, int sessionId)
        {
            var image = Convert.FromBase64String(sigString);
            var request = new WcfFileTransferRequest { Type = FileTypes.kAcquiredData, SerialNumber = serialNumber, TypeIndex = sessionId };
            request.Validate();
            var locator = new FileTypesLocator(request, true);
            File.WriteAllBytes(locator.FullPath, image);
            Log.Write($"Saved signature of session {sessionId} of device {serialNumber} ({image.Length} bytes)");
        }
    }
}
