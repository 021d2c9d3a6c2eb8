namespace GalsaNia.Shared.ManagedProducts
{
    public class Constants
    {
        #region Constants

        /// <summary>
        /// The registry key which contains the managed products plugin folder value.
        /// </summary>
        public static string ManagedProductsPluginFolderRegistryKey
        {
            get { return @"Sage\Sim"; }
        }

        /// <summary>
        /// The base registry value for the plugins folder.
        /// </summary>
        public static string ManagedProductsPluginFolderValueName
        {
            get { return "ManagedClientProductsPluginsFolder"; }
        }

        /// <summary>
        /// The string to use in the plugins folder registry value  to indicate the folder containing
        /// the primary process.
        /// </summary>
        public static string CurrentFolderPluginsFolder
        {
            get { return "$CurrentFolder"; }
        }

        #endregion
    }
}
