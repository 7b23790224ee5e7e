/*
 * Failures carry a ConditionInfo, and the exception message comes from that condition's developer
 * info. The validation subclass joins its errors' display texts into that info and also keeps the
 * errors themselves, so a catcher can read either one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ToolControlSystem.Enums;

namespace ToolControlSystem
{
    /// <summary>
    /// An expected failure, described by its <see cref="ConditionInfo"/>.
    /// </summary>
    public class ToolControlException : Exception
    {
        /// <summary>
        /// With a null condition, the base gets a null message and falls back to its default text,
        /// and Condition stays null.
        /// </summary>
        public ToolControlException(ConditionInfo condition, Exception innerException = null)
            : base(condition?.DevInfo(), innerException)
        {
            Condition = condition;
        }

        public ToolControlException(ConditionLocations location, ConditionCodes condition, string devInfo = null)
            : this(new ConditionInfo(condition, location, devInfo))
        {
        }

        public ConditionInfo Condition { get; }
    }

    /// <summary>
    /// An update or setting refused for the listed validation errors; its condition is
    /// <see cref="ConditionCodes.ValidationFailed"/>.
    /// </summary>
    public class ToolControlValidationException : ToolControlException
    {
        /// <summary>
        /// For example, errors displaying "A" and "B" give the developer info "A; B".
        /// </summary>
        public ToolControlValidationException(ConditionLocations location, List<ValidationError> validationErrors)
            : base(new ConditionInfo(ConditionCodes.ValidationFailed, location,
                string.Join("; ", (validationErrors ?? new List<ValidationError>()).Select(e => e.ToDisplayString()))))
        {
            // A null list is stored as empty, so ValidationErrors is never null.
            ValidationErrors = validationErrors ?? new List<ValidationError>();
        }

        public List<ValidationError> ValidationErrors { get; }
    }
}
