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
            DeveloperInfo = devInfo;
        }

        [DataMember]
        public ConditionCodes Condition { get; set; }

        [DataMember]
        public ConditionLocations Location { get; set; }

        [DataMember]
        public string DeveloperInfo { get; set; }

        public string DevInfo()
        {
            string text = $"{Condition} ({(int)Condition}) at {Location}";
            return string.IsNullOrEmpty(DeveloperInfo) ? text : text + ": " + DeveloperInfo;
        }

        public override string ToString()
        {
            return DevInfo();
        }
    }
}
