/*
 * Event data carrying an array of SettingInfo, stored as the caller's own array without copying.
 */
using System;

namespace GalsaNia.Shared
{
    public class SettingsCollectionEventArgs : EventArgs
    {
        public SettingInfo[] Settings { get; set; }

        public SettingsCollectionEventArgs(SettingInfo[] settings)
        {
            Settings = settings;
        }
    }
}
