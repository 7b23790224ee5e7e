/*
 * Carries a condition and optional validation errors as the fault detail of the WCF services, and
 * flattens both into one log line.
 */
using System.Linq;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Detail of the faults the WCF services return: the condition and any validation errors.
    /// </summary>
    [DataContract]
    public class CustomFault
    {
        public CustomFault(ConditionInfo condition, ValidationError[] validationErrors = null)
        {
            Condition = condition;
            ValidationErrors = validationErrors;
        }

        [DataMember]
        public ConditionInfo Condition { get; set; }

        [DataMember]
        public ValidationError[] ValidationErrors { get; set; }

        public string GetConditionForLog()
        {
            // A condition with two errors gives the condition's DevInfo text, then each error's
            // LogInfo, joined by "; ". A null condition starts the line with "No condition", and a
            // null or empty error array adds nothing.
            string text = Condition?.DevInfo() ?? "No condition";
            if (ValidationErrors != null && ValidationErrors.Length > 0)
            {
                text += "; " + string.Join("; ", ValidationErrors.Select(e => e.LogInfo()));
            }
            return text;
        }
    }
}
