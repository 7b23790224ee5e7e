using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// A text in every product language; each property is named by the language's culture string.
    /// Localized is false when one text stands for all languages.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfCustomText
    {
        public WcfCustomText()
        {
        }

        /// <summary>
        /// Reads the text stored under key in each language's resources.
        /// </summary>
        public WcfCustomText(ResourceManager resources, string key)
        {
            Localized = true;
            foreach (Languages language in Enum.GetValues(typeof(Languages)))
            {
                var culture = language.ToCultureString();
                SetText(culture, resources.GetString(key, new CultureInfo(culture)));
            }
        }

        [DataMember] public int Id { get; set; }
        [DataMember] public bool Localized { get; set; }
        [DataMember] public string en { get; set; }
        [DataMember] public string de { get; set; }
        [DataMember] public string es { get; set; }
        [DataMember] public string fr { get; set; }
        [DataMember] public string it { get; set; }
        [DataMember] public string ja { get; set; }
        [DataMember] public string ko { get; set; }
        [DataMember] public string pt { get; set; }
        [DataMember] public string zh { get; set; }

        /// <summary>
        /// Formats each language's text from the same language's texts of the parts, as
        /// string.Format(format, parts).
        /// </summary>
        public static WcfCustomText CreateWcfCustomText(int id, string format, List<WcfCustomText> parts)
        {
            var text = new WcfCustomText { Id = id, Localized = true };
            foreach (Languages language in Enum.GetValues(typeof(Languages)))
            {
                var culture = language.ToCultureString();
                text.SetText(culture, string.Format(format, parts.Select(p => (object)p?.GetText(culture)).ToArray()));
            }
            return text;
        }

        public string GetText(string culture)
        {
            switch (culture)
            {
                case "de": return de;
                case "es": return es;
                case "fr": return fr;
                case "it": return it;
                case "ja": return ja;
                case "ko": return ko;
                case "pt": return pt;
                case "zh": return zh;
                default: return en;
            }
        }

        private void SetText(string culture, string value)
        {
            switch (culture)
            {
                case "de": de = value; break;
                case "es": es = value; break;
                case "fr": fr = value; break;
                case "it": it = value; break;
                case "ja": ja = value; break;
                case "ko": ko = value; break;
                case "pt": pt = value; break;
                case "zh": zh = value; break;
                default: en = value; break;
            }
        }
    }

    [Serializable]
    [DataContract]
    public class WcfStatusType
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public WcfCustomText NameText { get; set; }
        [DataMember] public WcfCustomText AbbrevText { get; set; }
        /// <summary>
        /// Background colour shown with the status.
        /// </summary>
        [DataMember] public string Background { get; set; }
        [DataMember] public StatusTypeBehaviors Behavior { get; set; }
        [DataMember] public StatusTypeSupportedDevices SupportedDevices { get; set; }
        /// <summary>
        /// A built-in status that cannot be edited.
        /// </summary>
        [DataMember] public bool Protected { get; set; }

        /// <summary>
        /// The name in the current UI language, or the English one when it has none there.
        /// </summary>
        public string DisplayName
        {
            get
            {
                var text = NameText?.Localized == true ? NameText.GetText(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName) : null;
                return string.IsNullOrEmpty(text) ? NameText?.en : text;
            }
        }
    }

    [Serializable]
    [DataContract]
    public class WcfMaintenanceType
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public WcfCustomText CustomText { get; set; }
        [DataMember] public bool Delete { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfUnit
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public WcfCustomText CustomText { get; set; }
        [DataMember] public bool AllowDecimals { get; set; }
        [DataMember] public bool Delete { get; set; }
    }

    /// <summary>
    /// A check shown to the employee when a tool is issued or returned.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfVerification
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Description { get; set; }
        [DataMember] public WcfCustomText CustomText { get; set; }
        /// <summary>
        /// A second employee must confirm the verification.
        /// </summary>
        [DataMember] public bool DualUserVerify { get; set; }
        [DataMember] public DateTime? ImageUpdated { get; set; }
        [DataMember] public DateTime? SoundUpdated { get; set; }
    }

    /// <summary>
    /// A verification with the master tools that use it on issue and on return.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfVerificationUpdate
    {
        [DataMember] public WcfVerification Verification { get; set; }
        [DataMember] public int[] MasterToolIdsForIssue { get; set; }
        [DataMember] public int[] MasterToolIdsForReturn { get; set; }
        [DataMember] public bool Delete { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfCertification
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public bool Delete { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfShift
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public bool Delete { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfAuditType
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public string Name { get; set; }
    }

    /// <summary>
    /// An audit type with the locations, maintenance types and status types (by id) it covers.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfAuditTypeUpdate
    {
        [DataMember] public WcfAuditType AuditType { get; set; }
        [DataMember] public int[] Locations { get; set; }
        [DataMember] public int[] MaintenanceTypes { get; set; }
        [DataMember] public int[] StatusTypes { get; set; }
        [DataMember] public bool Delete { get; set; }
    }

    /// <summary>
    /// A customer-defined field of a target table (such as master tools).
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfUserDefinedField
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public string Title { get; set; }
        [DataMember] public UserDefinedFieldTargets TargetTable { get; set; }
        [DataMember] public UserDefinedFieldDataTypes DataType { get; set; }
        [DataMember] public bool Delete { get; set; }
    }

    /// <summary>
    /// Stored client settings (layouts, filters) that employees or locations use by default.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfCustomization
    {
        [DataMember] public int ID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Data { get; set; }
    }

    [Serializable]
    [DataContract]
    public class WcfCustomizationUpdate
    {
        [DataMember] public WcfCustomization Customization { get; set; }
    }

    /// <summary>
    /// Who is told when a tool at LocationId gets status StatusTypeId: an employee or a group.
    /// </summary>
    [Serializable]
    [DataContract]
    public class WcfNotificationUpdate
    {
        [DataMember] public int Id { get; set; }
        [DataMember] public int LocationId { get; set; }
        [DataMember] public int StatusTypeId { get; set; }
        [DataMember] public int? EmployeeId { get; set; }
        [DataMember] public int? GroupId { get; set; }
        [DataMember] public bool Delete { get; set; }
    }
}
