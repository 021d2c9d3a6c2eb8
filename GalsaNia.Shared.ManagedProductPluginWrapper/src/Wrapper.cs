using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using GalsaNia.Shared.ManagedProducts;
using GalsaNia.Shared.Authentication;

namespace GalsaNia.Shared.ManagedProductPluginWrapper
{
    /// <summary>
    /// Wrapper application that will load a managed product plugin and expose its methods.
    /// Note that this application should only be called in procedural, blocking mode, so that
    /// it waits for its methods to be done before exiting.
    /// </summary>
    public class Wrapper : MarshalByRefObject
    {
        public enum LoadPluginResult
        {
            Unknown,
            FailedAuthentication,
            NotAPlugin,
            FailedActivation,
            Success
        }

        /// <summary>
        /// The library containing the plugin.
        /// </summary>
        private Assembly assembly;

        /// <summary>
        /// A reference to the loaded plugin.
        /// </summary>
        private IManagedProduct plugin; 

        /// <summary>
        /// Our implementation of IManagedProduct that wraps plugin.
        /// Plugin's methods will be invoked from this object first.
        /// </summary>
        private ManagedProduct product;

        /// <summary>
        /// Load a library file and extract a class that implements IManagedProduct.
        /// </summary>
        /// <param name="file">Library containing the class.</param>
        /// <param name="description">Returns loading result description</param>
        /// <returns>The result of loading the library and instantiating the plugin type.</returns>
        public LoadPluginResult LoadPlugin(string file, out string description)
        {
            LoadPluginResult result = LoadPluginResult.Unknown;
            if (AuthenticationHelper.AuthenticateSignedAssembly(file))
            {
                try
                {
                    assembly = Assembly.LoadFrom(file);

                    IEnumerable<Type> types = from type in assembly.GetTypes()
                                           where type.IsClass && type.IsPublic && type.GetInterface("GalsaNia.Shared.ManagedProducts.IManagedProduct") != null 
                                           select type;

                    foreach (Type type in types)
                    {
                        // Create an instance of the object.
                        object instance = Activator.CreateInstance(type);

                        // Create our IProduct object from the plugin
                        product = new ManagedProduct(instance, type);
                        product.ProductName = (string)type.GetMethod("get_ProductName").Invoke(instance, null);
                        product.IsInstalled = (bool)type.GetMethod("get_IsInstalled").Invoke(instance, null);
                        if (product.IsInstalled)
                        {
                            product.InstalledVersion = (string)type.GetMethod("get_InstalledVersion").Invoke(instance, null);
                            product.Executables = (string[])type.GetMethod("get_Executables").Invoke(instance, null);
                            product.supportedVersion = (string)type.GetMethod("get_SupportedVersion").Invoke(instance, null);
                            product.ServerAddress = (string)type.GetMethod("get_ServerAddress").Invoke(instance, null);
                            product.CommandLineArgs = (string)type.GetMethod("get_CommandLineArgs").Invoke(instance, null);
                        }
                        plugin = product;
                        result = LoadPluginResult.Success;
                        break;
                    }

                    if (result == LoadPluginResult.Success)
                    {
                        description = file + " loaded successfully as a plugin.";
                    }
                    else
                    {
                        result = LoadPluginResult.NotAPlugin;
                        description = file + " is not a plugin.";
                    }
                }
                catch (ReflectionTypeLoadException e)
                {
                    StringBuilder sb = new StringBuilder();
                    if (e.LoaderExceptions != null)
                    {
                        for (int i = 0; i < e.LoaderExceptions.Count(); i++)
                        { 
                            sb.Append(e.LoaderExceptions[i].Message + (e.LoaderExceptions.Count() > 1 && i < e.LoaderExceptions.Count() - 1 ? ", " : ""));
                        }
                    }
                    result = LoadPluginResult.FailedActivation;
                    description =
                        file + " failed to load as a plugin, missing dependency: " +
                         sb.ToString();
                }
                catch(Exception e)
                {
                    result = LoadPluginResult.FailedActivation;
                    description = file + " failed to load as a plugin: " + e.ToString();
                }
            }
            else
            {
                result = LoadPluginResult.FailedAuthentication;
                description = file + " failed authentication";
                Trace.WriteLine("Wrapper.LoadPlugin() failed to load the requested plugin - it failed authentication.");
            }
            return result;
        }

        /// <summary>
        /// Information about the loaded product, or null if no plugin has been loaded.
        /// </summary>
        public ManagedProductInfo ProductInfo
        {
            get
            {
                ManagedProductInfo res = null;
                if (plugin != null)
                {
                    res = new ManagedProductInfo(plugin)
                    {
                        IsInstalled = plugin.IsInstalled,
                        ProductId = plugin.ProductName.ToLower(),
                        InstalledVersion = plugin.InstalledVersion,
                        Executables = plugin.Executables,
                        SupportedVersion = plugin.SupportedVersion,
                        ServerAddress = plugin.ServerAddress
                    };
                }
                return res;
            }
        }

        /// <summary>
        /// Shutting down the product
        /// </summary>
        public string CloseProduct()
        {
            if (plugin == null)
            {
                return "A plugin has not been loaded";
            }
            return plugin.CloseProduct();
        }

        /// <summary>
        /// Implementation of IManagedProduct.SupportedVersion, intended to be set prior to invoking interface methods.
        /// </summary>
        public string SupportedVersion
        {
            get
            {
                string res = string.Empty;
                if (plugin != null)
                {
                    res = plugin.SupportedVersion;
                }
                return res;
            }
            set
            {
                if (plugin != null && value != null)
                {
                    plugin.SupportedVersion = value;
                }
            }
        }
    }
}
