namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// event args for handling log-received events when a client reports log information to the Server
    /// </summary>
    public class LogInfoEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LogInfoEventArgs"/> class.
        /// </summary>
        public LogInfoEventArgs()
        {
            this.LogEntry = new LogInfo();
        }

        /// <summary>
        /// Gets or sets the log entry.
        /// </summary>
        /// <value>The log entry.</value>
        public LogInfo LogEntry
        {
            get;
            set;
        }
    }
}
