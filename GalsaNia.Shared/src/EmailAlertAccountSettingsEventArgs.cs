/*
 * Event data wrapping one EmailAlertAccountSettings instance, given to the constructor and stored
 * unchanged.
 */
using System;

namespace GalsaNia.Shared
{
    public class EmailAlertAccountSettingsEventArgs : EventArgs
    {
        public EmailAlertAccountSettings Settings { get; set; }

        public EmailAlertAccountSettingsEventArgs(EmailAlertAccountSettings settings)
        {
            Settings = settings;
        }
    }
}
