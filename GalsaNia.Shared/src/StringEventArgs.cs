namespace GalsaNia.Shared
{
    using System;

    /// <summary>
    /// Simple event arg with a string value in it.
    /// </summary>
    public class StringEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="StringEventArgs"/> class.
        /// </summary>
        /// <param name="value">The string value to use.</param>
        public StringEventArgs(string value)
        {
            this.Value = value;
        }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>The value string.</value>
        public string Value
        {
            get;
            set;
        }
    }
}
