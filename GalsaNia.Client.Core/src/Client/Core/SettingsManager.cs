using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace GalsaNia.Client.Core
{
    /// <summary>
    /// Loads and saves settings.
    /// </summary>
    public class SettingsManager : IDisposable
    {
        #region Fields

        /// <summary>
        /// Set when dispose is called.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// File settings are serialized to or deserialized from.
        /// </summary>
        private readonly string fileName;

        /// <summary>
        /// Container for settings.
        /// </summary>
        private readonly XDocument settings;

        /// <summary>
        /// Set when settings have been changed.
        /// </summary>
        private bool dirty;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the SettingsManager class.
        /// </summary>
        /// <param name="path">The path where settings will be saved.</param>
        /// <param name="fileName">The name of the settings file.</param>
        public SettingsManager(string path, string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                // Create folder if it doesn't exist
                string commonDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string dir = Path.Combine(commonDataFolder, path);
                if (!Directory.Exists(dir))
                {
                    try
                    {
                        Directory.CreateDirectory(dir);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("GalsaNia.Client SettingsManager constructor failed to create settings folder: " + ex.Message);
                        return;
                    }
                }

                // Set file name
                this.fileName = Path.Combine(dir, fileName + ".xml");

                // Create or open settings file
                if (File.Exists(this.fileName))
                {
                    try
                    {
                        this.settings = XDocument.Load(this.fileName);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("GalsaNia.Client SettingsManager constructor failed to initialize: " + ex.Message);
                        this.settings = new XDocument(new XElement("Settings"));
                    }
                }
                else
                {
                    // Create empty settings file
                    this.settings = new XDocument(new XElement("Settings"));
                    this.SetString("Version", Assembly.GetExecutingAssembly().FullName);
                    this.dirty = true;
                }
            }
        }

        /// <summary>
        /// Finalizes an instance of the SettingsManager class.
        /// </summary>
        ~SettingsManager()
        {
            this.Dispose(false);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Invokes Dispose.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Saves settings to file.
        /// </summary>
        public void Save()
        {
            if (this.settings != null && !string.IsNullOrEmpty(this.fileName))
            {
                try
                {
                    this.settings.Save(this.fileName);
                    this.dirty = false;
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("GalsaNia.Client SettingsManager.Save() failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Gets a setting.
        /// </summary>
        /// <param name="name">The name of the setting to get.</param>
        /// <returns>A string value or null.</returns>
        public string GetString(string name)
        {
            string ret = null;
            if (this.settings != null)
            {
                XElement root = this.settings.Root;
                if (root != null)
                {
                    var elements = from element in root.Elements()
                                   where element.Name == name
                                   select element;
                    if (elements.Count() > 0)
                    {
                        ret = elements.First().Value;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Sets a setting.
        /// </summary>
        /// <param name="name">The name of the setting to set.</param>
        /// <param name="value">The value of the setting.</param>
        public void SetString(string name, string value)
        {
            if (this.settings != null)
            {
                XElement root = this.settings.Root;
                if (root != null)
                {
                    var elements = from element in root.Elements()
                                   where element.Name == name
                                   select element;
                    if (elements.Count() > 0)
                    {
                        elements.First().Value = value;
                    }
                    else
                    {
                        root.Add(new XElement(name, value));
                    }
                }

                this.dirty = true;
            }
        }

        /// <summary>
        /// Gets a setting.
        /// </summary>
        /// <param name="name">The name of the setting to get.</param>
        /// <returns>A boolean value.</returns>
        public bool GetBool(string name)
        {
            bool ret = false;
            if (this.settings != null)
            {
                XElement root = this.settings.Root;
                if (root != null)
                {
                    var elements = from element in root.Elements()
                                   where element.Name == name
                                   select element;
                    if (elements.Count() > 0)
                    {
                        ret = elements.First().Value == "true";
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Sets a setting.
        /// </summary>
        /// <param name="name">The name of the setting to set.</param>
        /// <param name="value">The value of the setting.</param>
        public void SetBool(string name, bool value)
        {
            if (this.settings != null)
            {
                XElement root = this.settings.Root;
                if (root != null)
                {
                    var elements = from element in root.Elements()
                                   where element.Name == name
                                   select element;
                    if (elements.Count() > 0)
                    {
                        elements.First().Value = value ? "true" : "false";
                    }
                    else
                    {
                        root.Add(new XElement(name, value));
                    }
                }

                this.dirty = true;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Cleans up resources.
        /// </summary>
        /// <param name="disposing">Indicates if this method was called from Dispose.</param>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Save settings
                    if (this.dirty)
                    {
                        this.settings.Save(this.fileName);
                    }
                }
                else
                {
                    Trace.WriteLine("GalsaNia.Client SettingsManager.Dispose() - called from finalizer - your bad.");
                }

                this.disposed = true;
            }
        }

        #endregion
    }
}
