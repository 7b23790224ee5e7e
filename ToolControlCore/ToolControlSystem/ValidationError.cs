/*
 * Holds one refused value as a data contract so it can cross the service boundary, and renders it
 * either as a short line for users or as a full line for logs.
 */
using System.Runtime.Serialization;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// One reason an update or setting was refused: the object's id, the kind of error, the field
    /// and the offending value.
    /// </summary>
    [DataContract]
    public class ValidationError
    {
        /// <summary>
        /// The description is optional; the SMTP validator passes -1 as the id because those
        /// settings belong to no object.
        /// </summary>
        public ValidationError(int id, ValidationErrorTypes type, FieldTypes field, string value, string description = null)
        {
            Id = id;
            Type = type;
            Field = field;
            Value = value;
            Description = description;
        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public ValidationErrorTypes Type { get; set; }

        [DataMember]
        public FieldTypes Field { get; set; }

        [DataMember]
        public string Value { get; set; }

        [DataMember]
        public string Description { get; set; }

        public string ToDisplayString()
        {
            string text = $"{Field}: {Type}";
            // An empty value is left out, so the SMTP password error reads "SmtpPassword: Required
            // - A password is required with SSL".
            if (!string.IsNullOrEmpty(Value))
            {
                text += $" ({Value})";
            }
            // Port 0 yields "SmtpHostPort: OutOfRange (0) - Port must be between 1 and 65535".
            return string.IsNullOrEmpty(Description) ? text : text + " - " + Description;
        }

        public string LogInfo()
        {
            // Unlike ToDisplayString, every field is written, even when empty.
            return $"ValidationError Id={Id}; Type={Type}; Field={Field}; Value={Value}; Description={Description}";
        }
    }
}
