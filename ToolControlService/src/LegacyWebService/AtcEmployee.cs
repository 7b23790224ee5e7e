/*
 * Data contract for an employee record exchanged with the legacy web service, plus a LogInfo
 * helper that renders the declared fields as one semicolon-separated name/value string for
 * logging. Incoming members this class does not declare are kept in ExtensionData so they survive
 * a round-trip, but LogInfo does not print them.
 */
using System;
using System.Runtime.Serialization;
using System.Text;

namespace ToolControlService.LegacyWebService {
    [DataContract]
    public class AtcEmployee : IExtensibleDataObject {
        #region Public Properties
        public ExtensionDataObject ExtensionData { get; set; }

        [DataMember]
        public int EmployeeId { get; set; }

        [DataMember]
        public string EmployeeNumber { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string Password { get; set; }

        [DataMember]
        public bool ForcePasswordChange { get; set; }

        [DataMember]
        public string BadgeNumber { get; set; }

        [DataMember]
        public string Title { get; set; }

        [DataMember]
        public string FirstName { get; set; }

        [DataMember]
        public string MiddleInitial { get; set; }

        [DataMember]
        public string LastName { get; set; }

        [DataMember]
        public bool Deactivated { get; set; }

        [DataMember]
        public int? AdminProfile { get; set; }

        [DataMember]
        public string Email { get; set; }
        #endregion

        #region Utility Methods
        /// <summary>
        /// Builds "Name = value; " pairs in declaration order, e.g. EmployeeId 7 and EmployeeNumber
        /// "E12" start the string as "EmployeeId = 7; EmployeeNumber = E12; ". Null strings
        /// concatenate as empty text, so a missing field still prints its name.
        /// </summary>
        public string LogInfo() {
            StringBuilder parameterLog = new StringBuilder();

            parameterLog.Append(String.Format("{0} = {1}; ", "EmployeeId", EmployeeId));
            parameterLog.Append("EmployeeNumber = " + EmployeeNumber + "; ");
            parameterLog.Append("UserName = " + UserName + "; ");
            // The password value itself is never written: a non-empty value prints as eight
            // asterisks and a null or empty one as nothing, so the log shows only whether one was
            // set.
            parameterLog.Append("Password = " + (String.IsNullOrEmpty(Password) ? "" : "********") + "; ");
            parameterLog.Append(String.Format("{0} = {1}; ", "ForcePasswordChange", ForcePasswordChange));
            parameterLog.Append("BadgeNumber = " + BadgeNumber + "; ");
            parameterLog.Append("Title = " + Title + "; ");
            parameterLog.Append("FirstName = " + FirstName + "; ");
            parameterLog.Append("MiddleInitial = " + MiddleInitial + "; ");
            parameterLog.Append("LastName = " + LastName + "; ");
            parameterLog.Append(String.Format("{0} = {1}; ", "Deactivated", Deactivated));
            // String.Format renders a null AdminProfile as empty text, giving "AdminProfile = ; ".
            parameterLog.Append(String.Format("{0} = {1}; ", "AdminProfile", AdminProfile));
            parameterLog.Append("Email = " + Email + "; ");
            
            return parameterLog.ToString();
        }
        #endregion
    }
}
