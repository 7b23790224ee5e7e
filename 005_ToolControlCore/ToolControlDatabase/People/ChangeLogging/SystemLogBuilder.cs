using System;
using System.IO;
using ToolControlSystem.Enums;
using ToolControlSystem.Wcf;

namespace ToolControlDatabase.ChangeLogging
{
    /// <summary>
    /// Event logs of changes the system itself makes (no employee).
    /// </summary>
    public static class SystemLogBuilder
    {
        /// <summary>
        /// A custom sound file was uploaded for the device sound with this index.
        /// </summary>
        public static WcfEventLog CustomSoundFileUploaded(DateTime eventTime, int soundIndex, string file) =>
            ChangeLogBuilder.Build(eventTime, null, ChangeActions.Changed, EventLogDataTypes.Data, null, soundIndex,
                $"Custom sound {soundIndex} uploaded: {Path.GetFileName(file)}");
    }
}
