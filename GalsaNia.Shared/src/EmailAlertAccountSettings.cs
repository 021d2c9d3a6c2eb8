/*
 * SMTP account settings for alert mail, carried as a data contract.
 */
using System;
using System.Runtime.Serialization;

namespace GalsaNia.Shared
{
    [Serializable]
    [DataContract]
    public class EmailAlertAccountSettings
    {
        [DataMember]
        public string SenderEmailAddress { get; set; }
        [DataMember]
        public bool UseDefaultNetworkCredentials { get; set; }
        [DataMember]
        public bool UseSsl { get; set; }
        /// <summary>
        /// SendEmailHelper runs Logon and Password through EncryptionHelper.DecryptString before
        /// using them.
        /// </summary>
        [DataMember]
        public string Logon { get; set; }
        [DataMember]
        public string Password { get; set; }
        [DataMember]
        public string SmtpHost { get; set; }
        /// <summary>
        /// SendEmailHelper leaves the SmtpClient port unchanged when this is 0.
        /// </summary>
        [DataMember]
        public int Port { get; set; }
    }
}
