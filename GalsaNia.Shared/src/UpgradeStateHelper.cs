namespace GalsaNia.Shared
{
    /// <summary>
    /// Provides help for converting the UpgradeState enum into strings.
    /// </summary>
    public static class UpgradeStateHelper
    {
        /// <summary>
        /// Converts the <see cref="UpgradeState"/> to its string representation.
        /// </summary>
        /// <param name="status">The upgrade status.</param>
        /// <returns>String representation</returns>
        public static string UpgradeStateToString(UpgradeState status)
        {
            string result = GalsaNia.Shared.Properties.Resources.ResourceManager.GetString("UpgradeState_" + status);

            if (string.IsNullOrEmpty(result))
            {
                result = status.ToString();
            }

            return result;
        }
    }
}
