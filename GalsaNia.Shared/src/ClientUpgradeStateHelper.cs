/*
 * Turns upgrade states into display text and marks which states allow a reinstall.
 */
using System;
using GalsaNia.Shared.Properties;

namespace GalsaNia.Shared
{
    public static class ClientUpgradeStateHelper
    {
        public static string ClientUpgradeStateToString(ClientUpgradeState status)
        {
            // The key is built from the enum name, so InstallFailed looks up
            // "ClientUpgradeState_InstallFailed"; a missing or empty resource falls back to the
            // bare name "InstallFailed".
            var state = Resources.ResourceManager.GetString("ClientUpgradeState_" + status);
            return String.IsNullOrEmpty(state) ? status.ToString() : state;
        }

        public static bool CanReinstall(ClientUpgradeState state)
        {
            // True only for the five canceled, failed or stopped states listed.
            return state == ClientUpgradeState.InstallCanceled
                   || state == ClientUpgradeState.InstallFailed
                   || state == ClientUpgradeState.InstallAbortedInsufficientCredentials
                   || state == ClientUpgradeState.DownloadErrorRetryLimitReached
                   || state == ClientUpgradeState.Error;
        }
    }
}
