/*
 * Keeps a cache of product plugins found as DLLs in subfolders of a plugin folder, keyed by
 * product id without regard to case, and tells listeners when entries appear, change or vanish.
 * RefreshInventory arms a one-shot timer. Its callback sets up a folder watcher once and then
 * rescans every subfolder, while watcher events and RefreshProductInfo reload single plugins. Each
 * plugin is loaded in a fresh AppDomain through a wrapper type, which reports the product info,
 * changes the supported version or closes the product, and the domain is unloaded afterwards. The
 * dictionary's lock also guards the server list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using GalsaNia.Shared.ManagedProducts;

namespace GalsaNia.Shared.ManagedProductPluginManager
{
    /// <summary>
    /// Pairs a plugin DLL's file location with the product info it reported;
    /// ConvertProductNameToPlugin turns that location back into a loadable path.
    /// </summary>
    public class PluginInfo
    {
        public FileInfo FileInfo { get; set; }
        public ManagedProductInfo ManagedProductInfo { get; set; }
    }
 
    /// <summary>
    /// Public members may run on the caller's thread while timer and watcher callbacks run on pool
    /// threads, so reads and writes of the cache take a lock on managedProducts.
    /// </summary>
    public class PluginManager : IDisposable
    {
        /// <summary>
        /// Keyed by product id ignoring case, so a key stored lowercased in UpdatePluginInfoCache
        /// is still found under "ABC" or "abc".
        /// </summary>
        private readonly Dictionary<string, PluginInfo> managedProducts = new Dictionary<string, PluginInfo>(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Distinct server addresses of loaded products, in order of first appearance; guarded by
        /// the managedProducts lock rather than a lock of its own.
        /// </summary>
        private readonly List<string> servers = new List<string>();
        /// <summary>
        /// Due time in milliseconds for the inventory timer; zero makes the callback start on a
        /// pool thread right away.
        /// </summary>
        private const int StartupDelay = 0;
        private string pluginFolder;
        /// <summary>
        /// Non-null only between RefreshInventory and the start of the callback, which is what
        /// IsBusy reports.
        /// </summary>
        private Timer startupTimer;
        private FileSystemWatcher folderWatcher;
        private bool disposed;
        /// <summary>
        /// Stays false while Initialize fails, so each later callback tries again.
        /// </summary>
        private bool initialized;
        /// <summary>
        /// While true, UpdatePluginInfoCache holds back ProductUpdated; RefreshInventoryComplete is
        /// raised once the scan ends instead.
        /// </summary>
        private bool inventoryInProcess;

        public event EventHandler<ManagedProductInfoEventArgs> ProductUpdated;
        public event EventHandler<ManagedProductInfoEventArgs> ProductRemoved;
        public event EventHandler RefreshInventoryComplete;
        public event EventHandler<PluginStatusEventArgs> PluginStatus;

        /// <summary>
        /// Only stores the path; nothing is read or watched until RefreshInventory runs.
        /// </summary>
        public PluginManager(string pluginFolder)
        {
            this.pluginFolder = pluginFolder;
        }

        /// <summary>
        /// Passes false so the watcher, itself a managed object, is not touched from the finalizer
        /// thread.
        /// </summary>
        ~PluginManager()
        {
            Dispose(false);
        }

        /// <summary>
        /// Returns null when the product is not cached; the lookup ignores case.
        /// </summary>
        public string GetServerAddress(string productName)
        {
            string serverAddress = null;

            lock (managedProducts)
            {
                if (managedProducts.ContainsKey(productName))
                {
                    serverAddress = managedProducts[productName].ManagedProductInfo.ServerAddress;
                }
            }

            return serverAddress;
        }

        /// <summary>
        /// Returns null for an unknown product, otherwise the command line stored with the cached
        /// info.
        /// </summary>
        public string GetCommandLineArgs(string productName)
        {
            string commandLineArgs = null;

            lock (managedProducts)
            {
                if (managedProducts.ContainsKey(productName))
                {
                    commandLineArgs = managedProducts[productName].ManagedProductInfo.CommandLineArgs;
                }
            }

            return commandLineArgs;
        }

        /// <summary>
        /// Works only for a product already in the cache: its id must map to a known plugin file,
        /// which is loaded in a new sandbox domain so its SupportedVersion can be set. On success
        /// description keeps whatever LoadPlugin returned; on any failure it is replaced with a
        /// message and false is returned.
        /// </summary>
        public bool UpdateSupportedProductVersion(Product product, out string description)
        {
            var mpi = GetManagedProduct(product.ProductId);
            if (mpi == null)
            {
                description = product.ProductId + " not a supported product.";
                return false;
            }

            var succeeded = false;
            string pluginFile;
            if (ConvertProductNameToPlugin(product.ProductId, out pluginFile))
            {
                AppDomain domain = null;
                try
                {
                    // A unique domain name per call; the domain is unloaded in finally, so the
                    // plugin assembly is not left loaded in this process's default domain.
                    domain = AppDomain.CreateDomain("Sandbox" + Guid.NewGuid());
                    var assemblyVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    var publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();

                    // Turns the token bytes into lowercase hex, two digits each; bytes 0x0A and
                    // 0xFF give "0aff".
                    var sb = new StringBuilder(publicKeyToken.Length);
                    for (var idx = 0; idx < publicKeyToken.Length; idx++)
                    {
                        sb.Append(publicKeyToken[idx].ToString("x2"));
                    }
                    var assemblyQualifiedName = new StringBuilder();
                    assemblyQualifiedName.Append("GalsaNia.Shared.ManagedProductPluginWrapper");
                    // An empty token, as for an unsigned assembly, leaves just the simple name;
                    // otherwise version, culture and token are added so the wrapper bound has this
                    // assembly's version and signing.
                    if (sb.Length > 0)
                    {
                        assemblyQualifiedName.Append(", Version=" + assemblyVer);
                        assemblyQualifiedName.Append(", Culture=neutral");
                        assemblyQualifiedName.Append(", PublicKeytoken=" + sb);
                    }

                    // The wrapper lives in the sandbox domain; calls on it cross the domain
                    // boundary through the returned proxy.
                    var wrapper = (ManagedProductPluginWrapper.Wrapper)domain.CreateInstanceAndUnwrap(assemblyQualifiedName.ToString(), "GalsaNia.Shared.ManagedProductPluginWrapper.Wrapper");
                    var result = wrapper.LoadPlugin(pluginFile, out description);
                    if (result == ManagedProductPluginWrapper.Wrapper.LoadPluginResult.Success)
                    {
                        // The version is set through the proxy before the domain is unloaded in
                        // finally.
                        wrapper.SupportedVersion = product.ProductVersion;
                        succeeded = true;
                    }
                    else
                    {
                        description = "Failed to load plugin.";
                    }
                }
                catch (Exception ex)
                {
                    description = "Failed to change supported version: " + ex.Message;
                }
                finally
                {
                    if (domain != null)
                    {
                        AppDomain.Unload(domain);
                    }
                }
            }
            else
            {
                description = "Could not find plug-in to support requested product.";
            }

            return succeeded;
        }

        /// <summary>
        /// Uses the same load sequence as UpdateSupportedProductVersion. Success means the
        /// wrapper's CloseProduct returned null or an empty string; any other text is handed back
        /// as description. An empty id, or one not in the cache, fails without creating a domain.
        /// </summary>
        public bool CloseProduct(string productId, out string description)
        {
            if (string.IsNullOrEmpty(productId))
            {
                description = "Invalid productId.";
                return false;
            }

            var succeeded = false;
            string pluginFile;
            if (ConvertProductNameToPlugin(productId, out pluginFile))
            {
                AppDomain domain = null;
                try
                {
                    domain = AppDomain.CreateDomain("Sandbox" + Guid.NewGuid());
                    var assemblyVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    var publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();

                    var sb = new StringBuilder(publicKeyToken.Length);
                    for (var idx = 0; idx < publicKeyToken.Length; idx++)
                    {
                        sb.Append(publicKeyToken[idx].ToString("x2"));
                    }
                    var assemblyQualifiedName = new StringBuilder();
                    assemblyQualifiedName.Append("GalsaNia.Shared.ManagedProductPluginWrapper");
                    if (sb.Length > 0)
                    {
                        assemblyQualifiedName.Append(", Version=" + assemblyVer);
                        assemblyQualifiedName.Append(", Culture=neutral");
                        assemblyQualifiedName.Append(", PublicKeytoken=" + sb);
                    }

                    var wrapper = (ManagedProductPluginWrapper.Wrapper)domain.CreateInstanceAndUnwrap(assemblyQualifiedName.ToString(), "GalsaNia.Shared.ManagedProductPluginWrapper.Wrapper");
                    var result = wrapper.LoadPlugin(pluginFile, out description);
                    if (result == ManagedProductPluginWrapper.Wrapper.LoadPluginResult.Success)
                    {
                        description = wrapper.CloseProduct();
                        succeeded = string.IsNullOrEmpty(description);
                    }
                    else
                    {
                        description = "Failed to load plugin.";
                    }
                }
                catch (Exception ex)
                {
                    description = "Failed to change supported version: " + ex.Message;
                }
                finally
                {
                    if (domain != null)
                    {
                        AppDomain.Unload(domain);
                    }
                }
            }
            else
            {
                description = "Could not find plug-in to support requested product.";
            }

            return succeeded;
        }

        /// <summary>
        /// Turns false as soon as the timer callback starts, so it does not cover the rescan that
        /// follows.
        /// </summary>
        public bool IsBusy
        {
            get { return (startupTimer != null); }
        }

        /// <summary>
        /// Setting this changes what later rescans read; a watcher already made by Initialize keeps
        /// its old folder.
        /// </summary>
        public string PluginFolder
        {
            get { return pluginFolder; }
            set { pluginFolder = value; }
        }

        /// <summary>
        /// The values are copied under the lock and yielded afterwards, so a slow caller does not
        /// hold the lock and sees a snapshot. The copy is taken when enumeration begins, not when
        /// the property is read.
        /// </summary>
        public IEnumerable<ManagedProductInfo> ManagedProducts
        {
            get
            {
                List<PluginInfo> plugins;
                lock (managedProducts)
                {
                    plugins = new List<PluginInfo>(managedProducts.Values);
                }

                foreach (var plugin in plugins)
                {
                    yield return plugin.ManagedProductInfo;
                }
            }
        }

        /// <summary>
        /// Returns a copy taken under the shared lock.
        /// </summary>
        public IEnumerable<string> Servers
        {
            get { lock (managedProducts) { return servers.ToArray(); } }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Returns false and does nothing when a refresh is already pending; otherwise the
        /// inventory runs on a timer thread and this returns true at once.
        /// </summary>
        public bool RefreshInventory()
        {
            bool refreshing = false;

            if (startupTimer == null)
            {
                // Started once assigned: with no delay the callback, which clears the field, may run before the assignment
                startupTimer = new Timer(StartupTimerCallback, pluginFolder, Timeout.Infinite, Timeout.Infinite);
                startupTimer.Change(StartupDelay, Timeout.Infinite);
                refreshing = true;
            }
            return refreshing;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.String.ToLower")]
        public ManagedProductInfo GetManagedProduct(string productName)
        {
            ManagedProductInfo mpi = null;
            lock (managedProducts)
            {
                if (managedProducts.ContainsKey(productName))
                {
                    mpi = managedProducts[productName].ManagedProductInfo;
                }
            }

            return mpi;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.String.ToLower")]
        public ManagedProductInfo RefreshProductInfo(string productName)
        {
            ManagedProductInfo mpi = null;
            string pluginFile;
            if (ConvertProductNameToPlugin(productName, out pluginFile))
            {
                if (File.Exists(pluginFile))
                {
                    mpi = UpdatePluginInfoCache(pluginFile);
                }
                else
                {
                    RemovePluginFromManagedProducts(productName);
                }
            }
            return mpi;
        }

        /// <summary>
        /// Clears the timer first, so RefreshInventory can arm a new one while this scan runs. The
        /// state argument is not used; the scan reads pluginFolder from the field.
        /// </summary>
        private void StartupTimerCallback(object state)
        {
            System.Diagnostics.Trace.WriteLine("PM.StartupTimerCallback");

            if (startupTimer != null)
            {
                startupTimer.Dispose();
                startupTimer = null;
            }

            // The watcher is created only once across refreshes.
            if (!initialized)
            {
                initialized = Initialize();
            }
            UpdateManagedProducts();
            System.Diagnostics.Trace.WriteLine("PM.StartupTimerCallback; complete");
        }

        /// <summary>
        /// Creates the plugin folder if missing and starts watching it. Returns true only when a
        /// watcher was set up; an empty folder name or any exception is traced and gives false.
        /// </summary>
        private bool Initialize()
        {
            var initialized = false;

            try
            {
                if (!string.IsNullOrEmpty(pluginFolder))
                {
                    if (!Directory.Exists(pluginFolder))
                    {
                        Directory.CreateDirectory(pluginFolder);
                    }
                    // The watcher reports entries directly in the plugin folder, such as a
                    // plugin's subfolder, and FindManagedProduct compares those paths to a
                    // plugin's DirectoryName.
                    folderWatcher = new FileSystemWatcher(pluginFolder);
                    folderWatcher.Changed += PluginChanged;
                    folderWatcher.Created += PluginChanged;
                    folderWatcher.Deleted += PluginChanged;
                    folderWatcher.EnableRaisingEvents = true;
                    initialized = true;
                }
                else
                {
                    System.Diagnostics.Trace.WriteLine("PluginManager.StartupTimerCallback() failed: plugin folder name is invalid.");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("PluginManager.StartupTimerCallback() failed: " + ex.Message);
            }

            return initialized;
        }

        [SuppressMessage("Microsoft.Globalization", "CA1304:SpecifyCultureInfo", MessageId = "System.String.ToLower")]
        private void PluginChanged(object sender, FileSystemEventArgs args)
        {
            switch (args.ChangeType)
            {
                case WatcherChangeTypes.Deleted:
                    // No match gives an empty key, which makes the removal a no-op.
                    string key = FindManagedProduct(args.FullPath);
                    RemovePluginFromManagedProducts(key);
                    break;
                case WatcherChangeTypes.Changed:
                    key = FindManagedProduct(args.FullPath);

                    // RefreshProductInfo looks the key up itself
                    if (!string.IsNullOrEmpty(key))
                    {
                        RefreshProductInfo(key);
                    }
                    break;
            }
            UpdateManagedProducts();
        }

        /// <summary>
        /// The removal and the ProductRemoved event both happen under the lock, so handlers run
        /// while it is held. The event carries a new ManagedProductInfo with only the key set as
        /// ProductId. An empty or unknown key does nothing, and with no subscriber the entry is
        /// removed silently.
        /// </summary>
        private void RemovePluginFromManagedProducts(string key)
        {
            lock (managedProducts)
            {
                if (!string.IsNullOrEmpty(key) && managedProducts.ContainsKey(key))
                {
                    managedProducts.Remove(key);
                    if (ProductRemoved != null)
                    {
                        System.Diagnostics.Trace.WriteLine(key + " Plugin removed.");
                        ProductRemoved(this, new ManagedProductInfoEventArgs { ManagedProductInfo = new ManagedProductInfo(null) { ProductId = key } });
                    }
                }
            }
        }

        /// <summary>
        /// Compares the given path with each plugin's directory, ordinal and case-sensitive; the
        /// first match wins and an empty string means none.
        /// </summary>
        private string FindManagedProduct(string folder)
        {
            string key = string.Empty;
            lock (managedProducts)
            {
                foreach (PluginInfo plugin in managedProducts.Values)
                {
                    if (string.Equals(folder, plugin.FileInfo.DirectoryName))
                    {
                        key = plugin.ManagedProductInfo.ProductId;
                        break;
                    }
                }
            }
            return key;
        }

        /// <summary>
        /// Loads every *.dll one subfolder level below the plugin folder; files directly in the
        /// folder, or deeper down, are not scanned. An exception stops the rest of the scan, but
        /// RefreshInventoryComplete is still raised. Products whose files are gone are not removed
        /// here.
        /// </summary>
        private void UpdateManagedProducts()
        {
            System.Diagnostics.Trace.WriteLine("PM.UpdateManagedProducts");
            // Set before loading, so per-plugin ProductUpdated events are held back until the end.
            inventoryInProcess = true;
            try
            {
                if (!string.IsNullOrEmpty(pluginFolder))
                {
                    string[] folders = Directory.GetDirectories(pluginFolder);
                    foreach (var folder in folders)
                    {
                        string[] pluginNames = Directory.GetFiles(folder, "*.dll");
                        foreach (string pluginName in pluginNames)
                        {
                            UpdatePluginInfoCache(pluginName);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("PluginManager.UpdateManagedProducts() failed: " + ex.Message);
            }

            if (RefreshInventoryComplete != null)
            {
                RefreshInventoryComplete(this, new EventArgs());
            }

            inventoryInProcess = false;
            System.Diagnostics.Trace.WriteLine("PM.UpdateManagedProducts; complete");
        }

        /// <summary>
        /// Rebuilds the full path from the cached FileInfo. Returns false with a null path when the
        /// product isn't cached or either part is null.
        /// </summary>
        private bool ConvertProductNameToPlugin(string productName, out string pluginFile)
        {
            bool succeeded = false;
            // retrieve associated file info and return as plugin file
            lock (managedProducts)
            {
                if (managedProducts.ContainsKey(productName))
                {
                    var pluginFolder = managedProducts[productName].FileInfo.DirectoryName;
                    var pluginName = managedProducts[productName].FileInfo.Name;
                    if (pluginFolder != null && pluginName != null)
                    {
                        pluginFile = Path.Combine(pluginFolder, pluginName);
                        succeeded = true;
                    }
                    else
                    {
                        pluginFile = null;
                    }
                }
                else
                {
                    pluginFile = null;
                }
            }
            return succeeded;
        }

        /// <summary>
        /// Loads one plugin in a throwaway domain and merges its product info into the cache.
        /// Returns the info when the plugin loaded and reported one, else null. PluginStatus is
        /// raised when the wrapper can't be created, on authentication or activation failure (with
        /// the wrapper's description), on any exception, and on success; other load results return
        /// null silently.
        /// </summary>
        private ManagedProductInfo UpdatePluginInfoCache(string file)
        {
            AppDomain domain = null;
            ManagedProductInfo mpi = null;

            // create new app domain
            try
            {
                domain = AppDomain.CreateDomain("Sandbox" + Guid.NewGuid());
                var assemblyVer = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                var publicKeyToken = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();

                var sb = new StringBuilder(publicKeyToken.Length);
                for (var idx = 0; idx < publicKeyToken.Length; idx++)
                {
                    sb.Append(publicKeyToken[idx].ToString("x2"));
                }
                var assemblyQualifiedName = new StringBuilder();
                assemblyQualifiedName.Append("GalsaNia.Shared.ManagedProductPluginWrapper");
                if (sb.Length > 0)
                {
                    assemblyQualifiedName.Append(", Version=" + assemblyVer);
                    assemblyQualifiedName.Append(", Culture=neutral");
                    assemblyQualifiedName.Append(", PublicKeytoken=" + sb);
                }

                ManagedProductPluginWrapper.Wrapper wrapper;
                try
                {
                    wrapper = (ManagedProductPluginWrapper.Wrapper)domain.CreateInstanceAndUnwrap(assemblyQualifiedName.ToString(), "GalsaNia.Shared.ManagedProductPluginWrapper.Wrapper");
                }
                catch (Exception ex)
                {
                    if (PluginStatus != null)
                    {
                        var msg = "SimClient.PluginManager.UpdatePluginInfoCache failed to CreateInstanceAndUnwrap(" + file
                                    + "):" + ex.Message;
                        PluginStatus(this, new PluginStatusEventArgs(file, msg));
                    }

                    // The finally block still unloads the domain before this return.
                    return null;
                }

                // load plugin
                string description;
                var result = wrapper.LoadPlugin(file, out description);
                if (result == ManagedProductPluginWrapper.Wrapper.LoadPluginResult.Success)
                {
                    var pluginFile = new FileInfo(file);
                    mpi = wrapper.ProductInfo;
                    // A null info leaves the cache untouched and raises no events.
                    if (mpi != null)
                    {
                        bool updated;
                        lock (managedProducts)
                        {
                            if (managedProducts.ContainsKey(mpi.ProductId))
                            {
                                // Replaces the file and info either way, but updated is true only
                                // if the new info differs from the cached one by Equals; reloading
                                // an unchanged plugin gives false and no ProductUpdated.
                                updated = !managedProducts[mpi.ProductId].ManagedProductInfo.Equals(mpi);
                                managedProducts[mpi.ProductId].FileInfo = pluginFile;
                                managedProducts[mpi.ProductId].ManagedProductInfo = mpi;
                            }
                            else
                            {
                                // Stored lowercased; the case-insensitive comparer still lets
                                // later lookups match any casing.
                                managedProducts.Add(mpi.ProductId.ToLower(),
                                                    new PluginInfo {FileInfo = pluginFile, ManagedProductInfo = mpi});
                                updated = true;
                            }

                            // Keeps servers free of duplicates.
                            if (!servers.Contains(mpi.ServerAddress))
                            {
                                servers.Add(mpi.ServerAddress);
                            }
                        }

                        // During a full scan, per-plugin updates are not raised; listeners learn
                        // of them through RefreshInventoryComplete.
                        if (!inventoryInProcess)
                        {
                            if (updated && ProductUpdated != null)
                            {
                                ProductUpdated(this, new ManagedProductInfoEventArgs { ManagedProductInfo = mpi });
                            }
                        }

                        if (PluginStatus != null)
                        {
                            PluginStatus(this, new PluginStatusEventArgs(file, mpi.ProductId + " plugin successfully loaded"));
                        }
                    }
                }
                else if (result == ManagedProductPluginWrapper.Wrapper.LoadPluginResult.FailedAuthentication || result == ManagedProductPluginWrapper.Wrapper.LoadPluginResult.FailedActivation)
                {
                    if (PluginStatus != null)
                    {
                        PluginStatus(this, new PluginStatusEventArgs(file, description));
                    }
                }
            }
            catch (Exception ex)
            {
                var message = "PluginManager.UpdatePluginInfoCache() failed: " + ex.Message;
                if (PluginStatus != null)
                {
                    PluginStatus(this, new PluginStatusEventArgs(file, message));
                }
            }
            finally
            {
                if (domain != null)
                {
                    AppDomain.Unload(domain);
                }
            }

            return mpi;
        }

        /// <summary>
        /// Only the disposing path releases the watcher; the flag makes later calls do nothing.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    DisposeFolderWatcher();
                }
                disposed = true;
            }
        }

        /// <summary>
        /// Handlers are detached before the watcher is disposed, and the field is cleared, so a
        /// second call does nothing.
        /// </summary>
        private void DisposeFolderWatcher()
        {
            if (folderWatcher != null)
            {
                folderWatcher.Changed -= PluginChanged;
                folderWatcher.Created -= PluginChanged;
                folderWatcher.Deleted -= PluginChanged;
                folderWatcher.Dispose();
                folderWatcher = null;
            }
        }
    }
}
