using System;
using System.Runtime.Serialization;

namespace ToolControlSystem.Wcf
{
    /// <summary>
    /// Settings of the mail server notifications are sent through; the password travels
    /// separately, encrypted. Mail is sent only when a host name is set.
    /// </summary>
    [Serializable]
    [DataContract]
    public class SmtpParameters
    {
        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public int HostPort { get; set; } = 25;

        /// <summary>SSL on; the user name and password are then used to authenticate.</summary>
        [DataMember]
        public bool UseSsl { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string FromName { get; set; }

        [DataMember]
        public string FromAddress { get; set; }

        public bool Enable => !string.IsNullOrEmpty(HostName);

        public string LogInfo()
        {
            return $"SmtpParameters: HostName={HostName}; HostPort={HostPort}; UseSsl={UseSsl}; UserName={UserName}; FromName={FromName}; FromAddress={FromAddress}";
        }
    }
}
