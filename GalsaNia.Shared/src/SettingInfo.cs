namespace GalsaNia.Shared
{
    using System;
    using System.Runtime.Serialization;

    /// <summary>
    /// Object that represents configuration setting information as Server
    /// to pass to the Client to override local settings.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://GalsaNia.2.0")]
    public class SettingInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SettingInfo"/> class.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="value">The value.</param>
        public SettingInfo(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SettingInfo"/> class.
        /// </summary>
        public SettingInfo()
        {
            this.Name = string.Empty;

            this.Value = string.Empty;
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>The name.</value>
        [DataMember]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        [DataMember]
        public string Value
        {
            get;
            set;
        }
    }
}
