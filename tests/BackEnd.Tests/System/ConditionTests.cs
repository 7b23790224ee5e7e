/*
 * Checks three separate things: that a validation failure survives a DataContract round trip
 * inside a CustomFault, that generated resource texts are found by key, and that the
 * status-behavior, supported-device and location-parent helpers answer as expected. The first test
 * builds exception, then fault, then serializes and reads back, so each assertion after the read
 * tests what actually crossed the wire.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using ToolControlSystem;
using ToolControlSystem.Enums;
using ToolControlSystem.LocalizedEnums;
using ToolControlSystem.LocalizedText;
using ToolControlSystem.Wcf;
using Xunit;

namespace BackEnd.Tests.System
{
    public class ConditionTests
    {
        [Fact]
        public void ValidationExceptionCarriesErrorsThroughAFault()
        {
            // One error for id 7, typed StaleUpdate on the ToolID field; the later message and log
            // assertions look for these names.
            var error = new ValidationError(7, ValidationErrorTypes.StaleUpdate, FieldTypes.ToolID, "7", "gone");
            var exception = new ToolControlValidationException(ConditionLocations.SystemService_UpdateTools, new List<ValidationError> { error });
            // The fault is built from the exception's condition and errors, not from the error
            // directly, so the exception must expose what it was given.
            var fault = new CustomFault(exception.Condition, exception.ValidationErrors.ToArray());

            var serializer = new DataContractSerializer(typeof(CustomFault));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, fault);
            // Rewind after writing; otherwise ReadObject starts at the end of the stream and finds
            // nothing to read.
            stream.Position = 0;
            var received = (CustomFault)serializer.ReadObject(stream);

            // Only a location and errors were passed in, so the exception itself must supply the
            // ValidationFailed code.
            Assert.Equal(ConditionCodes.ValidationFailed, received.Condition.Condition);
            Assert.Equal(ConditionLocations.SystemService_UpdateTools, received.Condition.Location);
            Assert.Equal("gone", Assert.Single(received.ValidationErrors).Description);
            // Message is checked on the sender's exception and the log text on the received fault,
            // so the error type and field names must reach both.
            Assert.Contains("StaleUpdate", exception.Message);
            Assert.Contains("ToolID", received.GetConditionForLog());
        }

        [Fact]
        public void TextsAreServedByKey()
        {
            Assert.Equal(GUIStrings.SystemConfiguration, GUIStrings.ResourceManager.GetString("SystemConfiguration", new global::System.Globalization.CultureInfo("de")));
            // A null culture makes ResourceManager use the current UI culture, so these English
            // strings assume English or neutral resources.
            Assert.Equal("Read Tool", EnumStrings.ResourceManager.GetString("Permissions_ReadTool", null));
            Assert.Equal("Employees Tab", EnumStrings.ResourceManager.GetString("HotLinkTargetTypes_EmployeesTab", null));
        }

        [Fact]
        public void StatusBehaviorFlagsAndLocationParents()
        {
            // GenerateAlert counts as a warning too, while GenerateWarning alone does not raise an
            // alert.
            Assert.True(StatusTypeBehaviorsHelper.GetGenerateWarning(StatusTypeBehaviors.GenerateAlert));
            Assert.False(StatusTypeBehaviorsHelper.GetGenerateAlert(StatusTypeBehaviors.GenerateWarning));
            Assert.True(StatusTypeBehaviorsHelper.GetHideToolStatus(StatusTypeBehaviors.Hide));
            var flags = new List<StatusTypeSupportedDevices>();
            // Collects every flag passed to the callback; five are expected, with None left out.
            StatusTypeSupportedDevicesHelper.IterateAllFlags(flags.Add);
            Assert.Equal(5, flags.Count);
            Assert.DoesNotContain(StatusTypeSupportedDevices.None, flags);

            // A tool crib may sit under a department but not under a shelf, a shelf may sit under
            // a tool crib, and an organization may not sit under a company.
            Assert.True(LocationTypes.ToolCrib.IsParentTypeValid(LocationTypes.Department));
            Assert.False(LocationTypes.ToolCrib.IsParentTypeValid(LocationTypes.Shelf));
            Assert.True(LocationTypes.Shelf.IsParentTypeValid(LocationTypes.ToolCrib));
            Assert.False(LocationTypes.Organization.IsParentTypeValid(LocationTypes.Company));
        }
    }
}
