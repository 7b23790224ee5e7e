using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// Device serial numbers: a letter for the device type, the two-digit year and a letter for the
    /// month (A = January) it was made, a batch letter and a three-digit number, e.g. "Z99AA000"
    /// (the number a new tool crib joins with before the service gives it one).
    /// </summary>
    public static class SerialNumberValidator
    {
        public class DeviceInfo
        {
            public LocationTypes Type { get; set; }
            public int Year { get; set; }
            public int Month { get; set; }
        }

        private static readonly Dictionary<char, LocationTypes> sTypeCodes = new Dictionary<char, LocationTypes>
        {
            { 'T', LocationTypes.Device },
            { 'Z', LocationTypes.ToolCrib },
            { 'D', LocationTypes.DropOff },
            { 'F', LocationTypes.FixtureStation },
            { 'A', LocationTypes.AttendantConsole },
            { 'K', LocationTypes.Kiosk },
        };

        /// <summary>
        /// Throws ArgumentException for a serial number that does not follow the pattern.
        /// </summary>
        public static DeviceInfo GetDeviceInfoFromSerialNumber(string serialNumber)
        {
            if (serialNumber == null || serialNumber.Length != 8 || !sTypeCodes.TryGetValue(serialNumber[0], out var type)
                || !serialNumber.Substring(1, 2).All(char.IsDigit) || serialNumber[3] < 'A' || serialNumber[3] > 'L'
                || serialNumber[4] < 'A' || serialNumber[4] > 'Z' || !serialNumber.Substring(5).All(char.IsDigit))
            {
                throw new ArgumentException($"Invalid device serial number '{serialNumber}'", nameof(serialNumber));
            }
            return new DeviceInfo
            {
                Type = type,
                Year = 2000 + int.Parse(serialNumber.Substring(1, 2), CultureInfo.InvariantCulture),
                Month = serialNumber[3] - 'A' + 1,
            };
        }

        /// <summary>
        /// The first five characters of the serial numbers the service gives devices of the type
        /// made at the date (batch A).
        /// </summary>
        public static string GetSerialNumberPrefix(LocationTypes deviceType, DateTime date)
        {
            var code = sTypeCodes.Where(c => c.Value == deviceType).Select(c => c.Key).DefaultIfEmpty(' ').First();
            if (code == ' ')
            {
                throw new ArgumentException($"{deviceType} is not a device type", nameof(deviceType));
            }
            return code + date.ToString("yy", CultureInfo.InvariantCulture) + (char)('A' + date.Month - 1) + "A";
        }
    }
}
