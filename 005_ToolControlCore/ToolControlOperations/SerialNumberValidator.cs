using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ToolControlSystem.Enums;

namespace ToolControlOperations
{
    /// <summary>
    /// Device serial numbers: a letter for the kind of device, the two-digit year and two letters
    /// for the month it was numbered (AA for January), then a three-digit count; e.g. Z24AA001 is a
    /// tool crib numbered in January 2024.
    /// </summary>
    public static class SerialNumberValidator
    {
        private static readonly Regex sFormat = new Regex("^([A-Z])([0-9]{2})([A-Z]{2})([0-9]{3})$");

        private static readonly Dictionary<char, LocationTypes> sDeviceLetters = new Dictionary<char, LocationTypes>
        {
            { 'T', LocationTypes.Device },
            { 'Z', LocationTypes.ToolCrib },
            { 'D', LocationTypes.DropOff },
            { 'F', LocationTypes.FixtureStation },
            { 'A', LocationTypes.AttendantConsole },
            { 'K', LocationTypes.Kiosk },
        };

        public class DeviceSerialNumberInfo
        {
            public DeviceSerialNumberInfo(LocationTypes type)
            {
                Type = type;
            }

            public LocationTypes Type { get; }
        }

        /// <summary>
        /// Throws ArgumentException for a serial number of another form or of no known device kind.
        /// </summary>
        public static DeviceSerialNumberInfo GetDeviceInfoFromSerialNumber(string serialNumber)
        {
            var match = sFormat.Match(serialNumber ?? "");
            if (!match.Success || !sDeviceLetters.TryGetValue(match.Groups[1].Value[0], out var type))
            {
                throw new ArgumentException($"Invalid serial number '{serialNumber}'", nameof(serialNumber));
            }
            return new DeviceSerialNumberInfo(type);
        }

        /// <summary>
        /// The serial numbers of devices of the type numbered at <paramref name="time"/> start with
        /// this prefix.
        /// </summary>
        public static string GetSerialNumberPrefix(LocationTypes deviceType, DateTime time)
        {
            var letter = sDeviceLetters.Where(p => p.Value == deviceType).Select(p => (char?)p.Key).FirstOrDefault()
                ?? throw new ArgumentException($"{deviceType} is not a device type", nameof(deviceType));
            return $"{letter}{time.Year % 100:D2}A{(char)('A' + time.Month - 1)}";
        }
    }
}
