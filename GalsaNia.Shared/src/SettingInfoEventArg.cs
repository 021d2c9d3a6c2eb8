/*
 * Event data carrying one SettingInfo; the parameterless constructor fills it with a SettingInfo
 * made from two empty strings, so it is not null.
 */
using System;

namespace GalsaNia.Shared
{
    public class SettingInfoEventArg : EventArgs
    {
        public SettingInfo Setting { get; set; }

        public SettingInfoEventArg()
        {
            Setting = new SettingInfo(string.Empty, string.Empty);
        }

        public SettingInfoEventArg(SettingInfo setting)
        {
            Setting = setting;
        }
    }
}
