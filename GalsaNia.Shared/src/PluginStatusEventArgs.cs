/*
 * Event data naming a plugin file and an error description; the parameterless constructor sets
 * both to empty strings rather than null.
 */
using System;

namespace GalsaNia.Shared
{
    public class PluginStatusEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public string ErrorDescription { get; set; }

        public PluginStatusEventArgs()
        {
            FileName = string.Empty;
            ErrorDescription = string.Empty;
        }

        /// <summary>
        /// Stores both arguments as given, without null checks.
        /// </summary>
        public PluginStatusEventArgs(string file, string description)
        {
            FileName = file;
            ErrorDescription = description;
        }
    }
}
