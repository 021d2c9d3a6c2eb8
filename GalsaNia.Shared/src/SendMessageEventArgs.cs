namespace GalsaNia.Shared
{
    /// <summary>
    /// Event args with a message to send.
    /// </summary>
    public class SendMessageEventArgs : ClientsCollectionEventArgs
    {
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>The message.</value>
        public string Message
        {
            get;
            set;
        }
    }
}
