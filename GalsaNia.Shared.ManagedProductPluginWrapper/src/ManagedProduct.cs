using System;
using System.Linq;
using System.Reflection;
using GalsaNia.Shared.ManagedProducts;

namespace GalsaNia.Shared.ManagedProductPluginWrapper
{
    /// <summary>
    /// Wrapper class for an instance of a plugin (a plugin that implements IManagedProduct).  Wraps
    /// how the members are invoked so that they may be properly propogated to member of the instance.
    /// </summary>
    internal class ManagedProduct : IManagedProduct
    {
        public ManagedProduct(object instance, Type type) 
        {
            this.instance = instance;
            this.type = type;
        }

        private object instance;
        private Type type;

        public string ProductName { get; set; }

        public bool IsInstalled { get; set; }

        public string InstalledVersion { get; set; }        

        public string[] Executables { get; set; }

        /// <summary>
        /// Set by the wrapper when the plugin is loaded, separately from the constructor,
        /// and by the SupportedVersion setter once the plugin took the value.
        /// </summary>
        public string supportedVersion;
        public string SupportedVersion 
        {
            get
            {
                return supportedVersion;
            }
            set
            {
                try
                {
                    type.GetMethod("set_SupportedVersion").Invoke(instance, new object[] { value });
                    supportedVersion = value;
                }
                catch (Exception)
                {
                }
            }
        }

        public string ServerAddress { get; set; }
        
        public string CloseProduct() 
        {
            try
            {
                return (string)type.GetMethod("CloseProduct").Invoke(instance, null);
            }
            catch (Exception e)
            {
                return "Error" + e.Message;
            }
        }

        public string CommandLineArgs { get; set; }
    }
}
