using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// A condition (outcome code), where it arose and, optionally, details for developers.
    /// </summary>
    [DataContract]
    public class ConditionInfo
    {
        public ConditionInfo(ConditionCodes condition, ConditionLocations location, string devInfo = null)
        {
            Condition = condition;
            Location = location;
            Details = devInfo;
        }

        [DataMember]
        public ConditionCodes Condition { get; set; }

        [DataMember]
        public ConditionLocations Location { get; set; }

        /// <summary>Details for developers, such as an exception message.</summary>
        [DataMember]
        public string Details { get; set; }

        /// <summary>The condition's name and number, as shown to users.</summary>
        public string ShortDisplay => $"{Condition} ({(int)Condition})";

        public string DevInfo()
        {
            string text = $"{ShortDisplay} at {Location}";
            return string.IsNullOrEmpty(Details) ? text : text + ": " + Details;
        }

        public override string ToString()
        {
            return DevInfo();
        }
    }
}
