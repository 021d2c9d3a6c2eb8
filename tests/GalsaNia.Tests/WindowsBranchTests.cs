/*
 * Sends upgrades from a ServerRig to a ClientHost, then checks the statuses the server records and
 * the InstalledVersion written to the product's state file. The patch test writes a .msp file that
 * names the state file and the new version. The impersonation tests fill the download info through
 * Impersonate, and Uid reads an account's numeric uid with the Unix id command for comparison.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GalsaNia.Shared;
using Xunit;

namespace GalsaNia.Tests
{
    /// <summary>The install branches that call Windows: the patch installer and impersonation, with their stand-ins.</summary>
    public class WindowsBranchTests
    {
        private const string Account = "nobody";

        [Fact]
        public void PatchUpgradeRunsThePatchInstaller()
        {
            using (var server = new ServerRig())
            using (var client = new ClientHost(server: server))
            {
                // AddProduct returns the path of the product's state file, which the patch names
                // and the final assertion reads.
                var state = client.AddProduct("alpha", "1.0");
                client.Start();
                // The upgrade is sent only after the server has recorded the client's starting
                // ping.
                Assert.True(server.Saw("Ping Starting"));
                var patch = Path.Combine(client.Work, "alpha-2.0.msp");
                // With its notes the patch installer logs more than a pipe holds.
                File.WriteAllText(patch, "State=" + state + "\nVersion=2.0\n" + string.Join("\n", Enumerable.Repeat("patch notes", 8000)));
                var id = server.Server.Upgrade("alpha", "2.0", patch, string.Empty);
                Assert.True(server.Saw(ServerRig.Status(id, ClientUpgradeState.UpgradeSuccess, 100)));
                Assert.Contains("InstalledVersion=2.0", File.ReadAllText(state));
            }
        }

        [Fact]
        public void ImpersonatedUpgradeRunsAsTheNamedAccountAndUnknownAccountsAreRefused()
        {
            using (var server = new ServerRig())
            using (var client = new ClientHost(server: server))
            {
                var state = client.AddProduct("alpha", "1.0");
                // a+rwX lets every account read and write the work tree and enter its directories.
                // The impersonated installer needs this to write whoami.txt and the state file.
                Process.Start("chmod", "-R a+rwX " + client.Work).WaitForExit();
                client.Start();
                Assert.True(server.Saw("Ping Starting"));
                var whoami = Path.Combine(client.Work, "whoami.txt");

                // An unknown account must end in InstallFailed at progress 0. A missing whoami
                // file shows the installer never ran.
                var id = server.Server.Upgrade("alpha", "2.0", ClientHost.Installer, "/version:2.0 /whoami:" + whoami, i => Impersonate(i, "nosuchuser"));
                Assert.True(server.Saw(ServerRig.Status(id, ClientUpgradeState.InstallFailed, 0)));
                Assert.False(File.Exists(whoami));

                id = server.Server.Upgrade("alpha", "2.0", ClientHost.Installer, "/version:2.0 /whoami:" + whoami, i => Impersonate(i, Account));
                Assert.True(server.Saw(ServerRig.Status(id, ClientUpgradeState.UpgradeSuccess, 100)));
                // The installer writes the uid it ran under, so equality with id -u shows it ran
                // as the named account.
                Assert.Equal(Uid(Account), File.ReadAllText(whoami));
                Assert.Contains("InstalledVersion=2.0", File.ReadAllText(state));
            }
        }

        [Fact]
        public void CanImpersonateOnlyExistingAccounts()
        {
            object result;
            var password = EncryptionHelper.EncryptString("secret");
            // Concatenating with "" turns the out result into the failure message, even when it is
            // null.
            Assert.True(ImpersonationHelper.CanImpersonate(ImpersonationHelper.LogonType.Interactive, EncryptionHelper.EncryptString(Account), null, password, out result), "" + result);
            Assert.False(ImpersonationHelper.CanImpersonate(ImpersonationHelper.LogonType.Interactive, EncryptionHelper.EncryptString("nosuchuser"), null, password, out result));
            // On refusal, CanImpersonate still returns a non-null result.
            Assert.NotNull(result);
        }

        /// <summary>
        /// Both the user name and the password are stored encrypted with EncryptionHelper, and
        /// every account gets the same password.
        /// </summary>
        private static void Impersonate(ClientDownloadInfo info, string account)
        {
            info.ImpersonationRequired = true;
            info.ImpersonateUserName = EncryptionHelper.EncryptString(account);
            info.ImpersonatePassword = EncryptionHelper.EncryptString("secret");
        }

        private static string Uid(string account)
        {
            // Redirecting standard output requires UseShellExecute to be false. Reading to the end
            // before WaitForExit keeps the child from blocking on a full pipe. Trim drops the
            // trailing newline.
            var id = Process.Start(new ProcessStartInfo("id", "-u " + account) { UseShellExecute = false, RedirectStandardOutput = true });
            var uid = id.StandardOutput.ReadToEnd().Trim();
            id.WaitForExit();
            return uid;
        }
    }
}
