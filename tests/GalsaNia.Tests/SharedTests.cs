/*
 * Unit tests for the shared library: update description parsing, string encryption, version
 * comparison, logging level parsing, state text helpers, upgrade and client records, signed
 * assembly checks and email sending. The email test answers SMTP on a loopback listener in a
 * background task and compares the transcript with the message sent. The assembly attribute turns
 * off parallel runs for every test collection in the assembly, so tests that use fixed ports,
 * external processes and the shared notification host run one at a time.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using GalsaNia.Shared;
using GalsaNia.Shared.Authentication;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalsaNia.Tests
{
    public class SharedTests
    {
        [Fact]
        public void UpdateDescriptionParserReadsPackagesAndSkipsIncompleteOnes()
        {
            var file = Path.GetTempFileName();
            // Four packages: the first two are complete, the third has no product name and the
            // fourth no version, so only two are parsed.
            File.WriteAllText(file, @"<Updates>
  <Package><Product Name='Accounts'/><Update Version='2.1' UserFriendlyName='Accounts 2.1' Type='Patch' Urgency='Critical' AdminRequiredForClientInstall='TRUE' ClientFileName='acc.exe'/></Package>
  <Package><Product Name='Payroll'/><Update Version='5.0'/></Package>
  <Package><Product/><Update Version='1.0'/></Package>
  <Package><Product Name='NoVersion'/><Update/></Package>
</Updates>");
            string result;
            var upgrades = UpdateDescriptionParser.Parse(file, out result);
            Assert.Equal("Success", result);
            // Product ids come back lowercased, and packages missing a name or a version are
            // skipped.
            Assert.Equal(new[] { "accounts", "payroll" }, Array.ConvertAll(upgrades, u => u.ProductId));
            Assert.Equal("2.1", upgrades[0].ProductVersion);
            Assert.Equal("acc.exe", upgrades[0].ClientUpgradeFileName);
            // AdminRequiredForClientInstall='TRUE' becomes CredentialsRequired.
            Assert.True(upgrades[0].CredentialsRequired);
            // A package without an Urgency attribute gets Normal.
            Assert.Equal(UpdateUrgency.Normal, upgrades[1].Urgency);

            // A missing file gives an empty array and a message in result instead of an exception.
            upgrades = UpdateDescriptionParser.Parse(file + ".missing", out result);
            Assert.Empty(upgrades);
            Assert.StartsWith("Could not parse", result);
        }

        [Fact]
        public void EncryptionRoundTripsAndRejectsNonBase64()
        {
            var secret = EncryptionHelper.EncryptString("p@ss word");
            Assert.NotEqual("p@ss word", secret);
            Assert.Equal("p@ss word", EncryptionHelper.DecryptString(secret));
            // Non-ASCII characters survive the round trip as well.
            Assert.Equal("pässwörd", EncryptionHelper.DecryptString(EncryptionHelper.EncryptString("pässwörd")));
            // Input that is not base64 decrypts to an empty string instead of throwing.
            Assert.Equal(string.Empty, EncryptionHelper.DecryptString("not base64 !!"));
        }

        [Fact]
        public void VersionComparerOrdersVersions()
        {
            // Versions are compared part by part: the second parts 1 and 0 decide here, whatever
            // follows.
            Assert.Equal(1, VersionComparer.Compare("2.1", "2.0.9"));
            Assert.Equal(-1, VersionComparer.Compare("1.9", "2.0"));
            Assert.Equal(0, VersionComparer.Compare("2.0", "2.0"));
            // A version with an extra part ranks above one that is otherwise equal.
            Assert.Equal(1, VersionComparer.Compare("2.0.1", "2.0"));
            // A null version ranks below any real version.
            Assert.Equal(1, VersionComparer.Compare("1.0", null));
            Assert.Equal(-1, VersionComparer.Compare(null, "1.0"));
            // Here "2.x" compares equal to "2.0".
            Assert.Equal(0, VersionComparer.Compare("2.x", "2.0"));
            Assert.True(VersionComparer.VersionIsZero("0.0.0"));
            Assert.False(VersionComparer.VersionIsZero("0.1"));
        }

        [Fact]
        public void LoggingLevelHelperParsesAndFallsBackToErrors()
        {
            Assert.Equal(LoggingLevel.VerboseTracing, LoggingLevelHelper.FromIntString("4"));
            Assert.Equal(LoggingLevel.None, LoggingLevelHelper.FromIntString("0"));
            // A number out of range (9) and a non-number both fall back to Errors.
            Assert.Equal(LoggingLevel.Errors, LoggingLevelHelper.FromIntString("9"));
            Assert.Equal(LoggingLevel.Errors, LoggingLevelHelper.FromIntString("x"));
            // Level names are matched regardless of case, and null falls back to Errors.
            Assert.Equal(LoggingLevel.ErrorsAndWarnings, LoggingLevelHelper.FromLoggingLevelString("errorsandwarnings"));
            Assert.Equal(LoggingLevel.Errors, LoggingLevelHelper.FromLoggingLevelString(null));
            Assert.Equal(LoggingLevel.DetailedErrors, LoggingLevelHelper.FromInt(3));
        }

        [Fact]
        public void StateHelpersUseResourceTextOrEnumName()
        {
            Assert.Equal("Upgrade succeeded.", ClientUpgradeStateHelper.ClientUpgradeStateToString(ClientUpgradeState.UpgradeSuccess));
            Assert.Equal("Installing...", ClientUpgradeStateHelper.ClientUpgradeStateToString(ClientUpgradeState.Installing));
            Assert.Equal("Error attempting to Check In.", ClientUpgradeStateHelper.ClientUpgradeStateToString(ClientUpgradeState.Error));
            Assert.True(ClientUpgradeStateHelper.CanReinstall(ClientUpgradeState.InstallFailed));
            Assert.False(ClientUpgradeStateHelper.CanReinstall(ClientUpgradeState.UpgradeSuccess));
            // States with a resource text map to that sentence; ServerDownloadError has none, so
            // its enum name is returned.
            Assert.Equal("Upgrade is complete.", UpgradeStateHelper.UpgradeStateToString(UpgradeState.Complete));
            Assert.Equal("ServerDownloadError", UpgradeStateHelper.UpgradeStateToString(UpgradeState.ServerDownloadError));
        }

        [Fact]
        public void UpgradeKeepsOneStatePerClientAndClientInfoFindsProducts()
        {
            var upgrade = new Upgrade();
            Assert.Equal(ClientUpgradeState.Unknown, upgrade.GetClientState("PC1"));
            upgrade.SetClientState("PC1", ClientUpgradeState.Downloading);
            upgrade.SetClientState("PC2", ClientUpgradeState.InstallFailed);
            // Setting PC1 a second time replaces its state, so there are still two clients.
            upgrade.SetClientState("PC1", ClientUpgradeState.UpgradeSuccess);
            Assert.Equal(2, upgrade.Clients.Length);
            Assert.Equal(ClientUpgradeState.UpgradeSuccess, upgrade.GetClientState("PC1"));
            Assert.Equal(ClientUpgradeState.InstallFailed, upgrade.GetClientState("PC2"));

            var info = new ClientInfo();
            InstalledProduct product;
            Assert.False(info.GetProduct("accounts", out product));
            info.Inventory = new[] { new InstalledProduct { ProductId = "Accounts", ProductVersion = "2.0" } };
            // The product lookup ignores case: "accounts" finds "Accounts".
            Assert.True(info.GetProduct("accounts", out product));
            Assert.Equal("2.0", product.ProductVersion);
            Assert.False(info.GetProduct("payroll", out product));
            // A failed lookup sets the out value to null.
            Assert.Null(product);
        }

        [Fact]
        public void AuthenticationAcceptsOnlyThisBuildsKeyToken()
        {
            // The library's own assembly passes; the framework assembly holding Uri is signed with
            // a different key and fails.
            Assert.True(AuthenticationHelper.AuthenticateSignedAssembly(typeof(Upgrade).Assembly.Location));
            Assert.False(AuthenticationHelper.AuthenticateSignedAssembly(typeof(Uri).Assembly.Location));

            // A changed string in a signed assembly keeps its key token but breaks its signature.
            var bytes = File.ReadAllBytes(typeof(Upgrade).Assembly.Location);
            // ASCII decoding maps each byte to one character, so the index found is also the byte
            // offset; the pattern is a UTF-16 type name, with zero bytes between the letters.
            var at = Encoding.ASCII.GetString(bytes).IndexOf("E\0n\0c\0r\0y\0p\0t\0i\0o\0n\0H\0e\0l\0p\0e\0r\0.", StringComparison.Ordinal);
            // Changing one byte of the name keeps the key token but invalidates the signature.
            bytes[at] = (byte)'e';
            var tampered = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
            File.WriteAllBytes(tampered, bytes);
            Assert.False(AuthenticationHelper.AuthenticateSignedAssembly(tampered));

            var text = Path.GetTempFileName();
            File.WriteAllText(text, "not an assembly");
            // A file that is not an assembly throws AuthenticationException instead of returning
            // false.
            Assert.Throws<AuthenticationException>(() => AuthenticationHelper.AuthenticateSignedAssembly(text));
        }

        [Fact]
        public async Task SendEmailDeliversToSmtpServerAndRefusesBadSetup()
        {
            // Port 0 lets the system pick a free port, read back below for the settings.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var received = Task.Run(() => ServeOneMail(listener));
            var settings = new EmailAlertAccountSettings
            {
                SmtpHost = "127.0.0.1",
                Port = ((IPEndPoint)listener.LocalEndpoint).Port,
                UseDefaultNetworkCredentials = true
            };
            string result;
            var mail = new MailMessage("sim@example.test", "admin@example.test", "Upgrade", "Accounts 2.1 installed");
            var sent = new TaskCompletionSource<AsyncCompletedEventArgs>();

            // Made where a service makes it: on a thread with no synchronization context.
            var helper = await Task.Run(() => new SendEmailHelper(settings));
            helper.SendComplete += (s, e) => sent.TrySetResult(e);
            // result is passed as the assertion message, so a failure shows the helper's reason.
            Assert.True(helper.SendEmail(mail, out result), result);
            // Racing each task against a 20 second delay acts as a timeout; Assert.Same checks
            // that the awaited task won.
            Assert.Same(received, await Task.WhenAny(received, Task.Delay(20000)));
            Assert.Same(sent.Task, await Task.WhenAny(sent.Task, Task.Delay(20000)));
            Assert.Null((await sent.Task).Error);
            var conversation = await received;
            Assert.Contains("RCPT TO:<admin@example.test>", conversation);
            Assert.Contains("Accounts 2.1 installed", conversation);
            listener.Stop();

            // Default settings have no host and are refused as invalid.
            Assert.False(new SendEmailHelper(new EmailAlertAccountSettings()).SendEmail(mail, out result));
            Assert.Contains("invalid", result);
            // A message with no sender or recipients is refused before any sending.
            Assert.False(new SendEmailHelper(settings).SendEmail(new MailMessage(), out result));
            Assert.Contains("empty from or to", result);
        }

        private static string ServeOneMail(TcpListener listener)
        {
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                // AutoFlush sends each reply at once, and NewLine gives the CRLF line endings SMTP
                // uses.
                var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
                var log = new StringBuilder();
                writer.WriteLine("220 test");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    log.AppendLine(line);
                    // After DATA, the body is read until a line holding only ".", which ends it
                    // and is not logged.
                    if (line.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go");
                        while ((line = reader.ReadLine()) != null && line != ".")
                        {
                            log.AppendLine(line);
                        }

                        writer.WriteLine("250 queued");
                    }
                    else if (line.StartsWith("QUIT"))
                    {
                        // QUIT ends the session; any other command simply gets 250.
                        writer.WriteLine("221 bye");
                        break;
                    }
                    else
                    {
                        writer.WriteLine("250 ok");
                    }
                }

                return log.ToString();
            }
        }
    }
}
