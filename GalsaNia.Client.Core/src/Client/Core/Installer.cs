/*
 * Runs a downloaded upgrade installer on a background worker and reports its progress, errors and
 * end to subscribers. InstallUpgrade first checks the signature of any file that is not an .msp,
 * then hands an InstallData to RunInstaller on the worker. An .exe is started by DoInstall,
 * optionally under an impersonated user, and its standard output and error are read on two
 * asynchronous delegate calls that turn lines into InstallProgress and InstallError events. An
 * .msp is instead handed to a patch-installer executable copied to the temp folder.
 * InstallerCompleted raises InstallComplete, then releases the process and the worker; Cancel only
 * sets a flag that DoInstall polls.
 */
namespace GalsaNia.Client.Core
{
    #region Usings

    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Security;
    using System.Threading;

    using GalsaNia.Shared;
    using GalsaNia.Shared.Authentication;

    #endregion

    /// <summary>
    /// wraps data members so we can pass them to worker thread.
    /// </summary>
    internal class InstallData
    {
        #region Properties

        /// <summary>
        /// Full path of the installer file; its extension picks the .exe or .msp branch in
        /// RunInstaller.
        /// </summary>
        public string Installer { get; set; }

        /// <summary>
        /// Command line for an .exe installer; the .msp branch ignores it and builds its own
        /// arguments.
        /// </summary>
        public string Arguments { get; set; }

        /// <summary>
        /// When true, an .exe install runs inside an ImpersonationHelper built from the next three
        /// properties.
        /// </summary>
        public bool ImpersonationRequired { get; set; }

        public string ImpersonationDomain { get; set; }

        public string ImpersonateUserName { get; set; }

        public string ImpersonatePassword { get; set; }

        #endregion
    }

    /// <summary>
    /// download and installation class.
    /// </summary>
    public class Installer : IDisposable
    {
        #region Fields

        /// <summary>
        /// Used both as the delay between HasExited checks in DoInstall (one second) and as the
        /// longest wait after killing the process in DisposeInstallProcess.
        /// </summary>
        private const int SleepInterval = 1000;
        /// <summary>
        /// Matches ReadStdOut and ReadStdError so each can be started with BeginInvoke and read a
        /// stream without blocking the worker.
        /// </summary>
        private delegate void ReadStdDelegate();
        /// <summary>
        /// Set by DoInstall on the .exe branch only; the stream readers read it, and
        /// DisposeInstallProcess sets it back to null.
        /// </summary>
        private Process installProcess;
        private BackgroundWorker installWorker;
        /// <summary>
        /// Written by Cancel on the caller's thread and read by DoInstall and RunInstaller on the
        /// worker; each InstallUpgrade call resets it to false.
        /// </summary>
        private bool cancelPending;
        private bool disposed;
        /// <summary>
        /// The download being installed; copied into every event's args and returned by
        /// CurrentInstall.
        /// </summary>
        private ClientDownloadInfo product;

        #endregion

        #region Events

        /// <summary>
        /// Raised from the worker or a stream-reader thread, not the caller's thread, for failures
        /// and for each non-empty line the installer writes to standard error.
        /// </summary>
        public event EventHandler<ErrorEventArgs> InstallError;

        /// <summary>
        /// Raised from the standard-output reader for each output line that parses as an integer.
        /// </summary>
        public event EventHandler<InstallProgressEventArgs> InstallProgress;

        /// <summary>
        /// Raised from RunWorkerCompleted, which BackgroundWorker posts to the synchronization
        /// context that was current when RunWorkerAsync was called, if there was one.
        /// </summary>
        public event EventHandler<InstallCompleteEventArgs> InstallComplete;

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// From the finalizer only the disposed flag is set; the process and worker are released
        /// only through Dispose().
        /// </summary>
        ~Installer()
        {
            this.Dispose(false);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Returns false with a reason when authentication fails. On true the install has only been
        /// started, result is "success", and the outcome arrives later through InstallComplete and
        /// InstallError.
        /// </summary>
        public bool InstallUpgrade(ClientDownloadInfo downloadInfo, string upgradeFile, out string result)
        {
            // Verify the digital signature of non-.msp installers before install work, but don't throw
            try
            {
                var fileInfo = new FileInfo(upgradeFile);
                // Case-insensitive, so .MSP and .msp both skip the check; a file with no extension
                // has an empty Extension and is checked.
                if (string.Compare(fileInfo.Extension, @".msp", true) != 0)
                {
                    if (!AuthenticationHelper.AuthenticateSignedAssembly(upgradeFile))
                    {
                        result = @"upgrade file failed to authenticate - invalid X509 certificate";
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from FileInfo or from the check itself become a false return instead
                // of escaping to the caller.
                result = @"upgrade file failed to authenticate: " + e.Message;
                return false;
            }

            // Create a background thread to run the installer executable
            this.cancelPending = false;
            // Stored before the worker starts because RunInstaller, the readers and every event
            // read the download from this field.
            this.product = downloadInfo;
            this.installWorker = new BackgroundWorker
                                     {
                                         WorkerSupportsCancellation = true, WorkerReportsProgress = true 
                                     };
            this.installWorker.DoWork += this.RunInstaller;
            // No ProgressChanged handler is attached; progress reaches subscribers only through
            // the stdout reader's InstallProgress event.
            this.installWorker.RunWorkerCompleted += this.InstallerCompleted;

            // The impersonation settings and arguments are copied into a new InstallData, so the
            // worker uses the values as they were at this call.
            this.installWorker.RunWorkerAsync(
                new InstallData 
                    {
                        Installer = upgradeFile, 
                        ImpersonationRequired = this.product.ImpersonationRequired,
                        ImpersonationDomain = this.product.ImpersonationDomain,
                        ImpersonateUserName = this.product.ImpersonateUserName,
                        ImpersonatePassword = this.product.ImpersonatePassword,
                        Arguments =
                            this.product.CommandLineArgs
                    });
            result = @"success";
            return true;
        }

        /// <summary>
        /// Does not stop the process: DoInstall sees the flag within one SleepInterval and stops
        /// waiting, and the process is killed later when InstallerCompleted disposes it. The .msp
        /// branch never reads the flag.
        /// </summary>
        public void Cancel()
        {
            this.cancelPending = true;
        }

        /// <summary>
        /// True while the worker runs; false before the first install and once InstallerCompleted
        /// has set the worker to null.
        /// </summary>
        public bool Installing
        {
            get
            {
                return this.installWorker != null && this.installWorker.IsBusy;
            }
        }

        public ClientDownloadInfo CurrentInstall
        {
            get
            {
                return this.product;
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// Performs the actual install of update
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void RunInstaller(object sender, DoWorkEventArgs args)
        {
            Trace.WriteLine(@"Installer.RunInstaller");
            // With no usable InstallData only InstallError is raised; args.Result stays null, so
            // InstallComplete then reports no error.
            if (args == null || !(args.Argument is InstallData))
            {
                if (this.InstallError != null)
                {
                    this.InstallError(this, new ErrorEventArgs(new ArgumentNullException("args", @"Invalid InstallData")));
                }
            }
            else
            {
                var installData = (InstallData)args.Argument;
                var extension = Path.GetExtension(installData.Installer);
                // check for installer and extension type
                if (File.Exists(installData.Installer))
                {
                    Trace.WriteLine(@"Installer.RunInstaller - Patch is .exe");
                    // Each branch is chosen by a case-insensitive extension match: .exe runs
                    // directly, .msp goes through the patch installer, anything else raises an
                    // error.
                    if (string.Compare(extension, @".exe", true) == 0)
                    {
                        // Simple .exe install...
                        try
                        {
                            // DoInstall runs only when BeginImpersonation returns true; otherwise
                            // the object it gives back becomes the result, which
                            // InstallerCompleted reports only if it is an Exception.
                            if (installData.ImpersonationRequired)
                            {
                                using (
                                    var impersonate = new ImpersonationHelper(
                                        ImpersonationHelper.LogonType.Interactive, installData.ImpersonateUserName,
                                        installData.ImpersonationDomain, installData.ImpersonatePassword))
                                {
                                    object exception;
                                    if (impersonate.BeginImpersonation(out exception))
                                    {
                                        args.Result = this.DoInstall(installData);
                                    }
                                    else
                                    {
                                        args.Result = exception;
                                    }
                                }
                            }
                            else
                            {
                                args.Result = this.DoInstall(installData);
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions here are reported through InstallError only; args.Result
                            // stays null, so InstallComplete carries no error for them.
                            Trace.WriteLine(
                                string.Format(
                                    @"Installer.RunInstaller - Exception : {0} - {1}", 
                                    e.GetType(), 
                                    e.Message));
                            if (this.InstallError != null)
                            {
                                this.InstallError(this, new ErrorEventArgs(e));
                            }
                        }

                        // Marks the run canceled if Cancel was called at any point, so
                        // InstallerCompleted reports Canceled and never reads Result.
                        args.Cancel = this.cancelPending;
                    }
                    else if (string.Compare(extension, @".msp", true) == 0)
                    {
                        // msi-style install .msp
                        var sageInstallFolder = Path.Combine(
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), 
                            @"Sage");

                        // Fixed location of the patch-installer executable under the common
                        // program files folder.
                        var patchInstallerExe = Path.Combine(sageInstallFolder, @"SYSAREN", @"SIM", @"Sage.SYSAREN.Sim.PatchInstaller.exe");

                        // Use a local file because we'll hold the file handle and prevent Patch.exe installer from updating the file
                        var localFilePath =
                            Path.Combine(Path.GetTempPath(), Path.GetFileName(patchInstallerExe));

                        try
                        {
                            // Overwrite is true, so a copy left by an earlier run is replaced.
                            File.Copy(patchInstallerExe, localFilePath, true);

                            // The patch path is quoted so spaces in it survive, followed by the
                            // word client; no stream is redirected, so no progress or error lines
                            // are read on this branch.
                            var psi = new ProcessStartInfo
                                               {
                                                   FileName = localFilePath,
                                                   Arguments =
                                                       string.Format("\"{0}\" {1}", installData.Installer,
                                                                     "client"),
                                                   UseShellExecute = false, RedirectStandardError = false, RedirectStandardInput = false, RedirectStandardOutput = false
                                               };
                            using (var process = Process.Start(psi))
                            {
                                // process might possibly be null
                                process.WaitForExit();

                                // Only exit code -1 counts as failure here; any other code raises
                                // nothing, and since Result is never set on this branch
                                // InstallComplete carries no error either way.
                                if (process.ExitCode == -1 && this.InstallError != null)
                                {
                                    this.InstallError(this, new ErrorEventArgs(new Exception("The install did not complete successfully.")));
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            if (this.InstallError != null)
                            {
                                this.InstallError(this, new ErrorEventArgs(ex));
                            }
                        }
                        finally
                        {
                            // Runs whether the copy, the start or the wait failed.
                            File.Delete(localFilePath);
                        }
                    }
                    else if (this.InstallError != null)
                    {
                        // With no InstallError subscriber an unknown extension ends silently and
                        // InstallComplete reports no error.
                        this.InstallError(this, new ErrorEventArgs(new ArgumentException(@"Installer file is neither an .exe nor an .msp", installData.Installer)));
                    }
                }
                else
                {
                    if (this.InstallError != null)
                    {
                        this.InstallError(
                            this, new ErrorEventArgs(new ArgumentException(@"Installer file does not exist", installData.Installer)));
                    }
                }
            }
        }

        /// <summary>
        /// Starts the .exe, waits for it on the worker thread, and returns null on success or an
        /// Exception that becomes the worker's Result.
        /// </summary>
        private object DoInstall(InstallData installData)
        {
            Trace.WriteLine(@"Installer.DoInstall");
            object returnValue = null;
            var psi = new ProcessStartInfo
                          {
                              FileName = installData.Installer,
                              UseShellExecute = false,
                              Arguments = installData.Arguments,
                              CreateNoWindow = false,
                              RedirectStandardError = true,
                              RedirectStandardOutput = true,
                              WorkingDirectory = Path.GetDirectoryName(installData.Installer)
                          };

            try
            {
                // Stored in the field before Start so the reader threads can reach the process and
                // its streams.
                this.installProcess = new Process { StartInfo = psi };
                this.installProcess.Start();

                // Both redirected streams are drained on separate threads so this loop keeps
                // polling for cancel; an unread full output pipe can stall the child process.
                new ReadStdDelegate(this.ReadStdOut).BeginInvoke(null, null);
                new ReadStdDelegate(this.ReadStdError).BeginInvoke(null, null);

                // Polls once per SleepInterval; a canceled install leaves the loop while the
                // process may still be running.
                while (!this.installProcess.HasExited)
                {
                    if (this.cancelPending)
                    {
                        break;
                    }

                    Thread.Sleep(SleepInterval);
                }

                // Only a negative exit code counts as failure: -1 gives the runtime-error
                // exception, 0 or 1 gives null. After a cancel ExitCode is never read, which
                // matters because reading it from a running process throws.
                if (!this.cancelPending && this.installProcess.ExitCode < 0)
                {
                    returnValue = new Exception("A serious runtime error occurred.");
                }
            }
            catch (Exception e)
            {
                // Start failures, such as a missing or non-executable file, come back as the
                // result rather than escaping the worker.
                returnValue = e;
            }

            return returnValue;
        }

        /// <summary>
        /// Builds a SecureString one character at a time; null or empty input gives null, not an
        /// empty SecureString.
        /// </summary>
        private static SecureString ToSecureString(string unsecureString)
        {
            SecureString returnValue = null;

            if (!string.IsNullOrEmpty(unsecureString))
            {
                returnValue = new SecureString();
                foreach (var c in unsecureString)
                {
                    returnValue.AppendChar(c);
                }
            }

            return returnValue;
        }

        #region Event Handlers

        /// <summary>
        /// args.Error holds an exception thrown out of RunInstaller; otherwise an Exception left in
        /// Result is reported unless the run was canceled. Cleanup runs after the event whether or
        /// not anyone subscribed, killing the process if a cancel left it running.
        /// </summary>
        private void InstallerCompleted(object sender, RunWorkerCompletedEventArgs args)
        {
            Trace.WriteLine(@"Installer.InstallerCompleted");

            if (this.InstallComplete != null)
            {
                Exception exceptionEncountered = null;
                if (args.Error != null)
                {
                    exceptionEncountered = args.Error;
                }
                else if (!args.Cancelled && args.Result is Exception)
                {
                    exceptionEncountered = args.Result as Exception;
                }

                var eventArgs = new InstallCompleteEventArgs
                                    {
                                        Product = this.product, 
                                        Canceled = args.Cancelled, 
                                        Error = exceptionEncountered
                                    };
                this.InstallComplete(this, eventArgs);
            }

            this.DisposeInstallProcess();
            this.DisposeInstallWorker();
        }

        /// <summary>
        /// Each line that is a whole integer becomes a progress percentage; other lines are
        /// dropped. The loop ends when the process closes its output or the field has been set to
        /// null.
        /// </summary>
        private void ReadStdOut()
        {
            if (this.installProcess == null)
            {
                return;
            }

            string line;
            while (this.installProcess != null && (line = this.installProcess.StandardOutput.ReadLine()) != null)
            {
                // percentage
                int result;
                if (this.InstallProgress != null && int.TryParse(line, out result))
                {
                    var args = new InstallProgressEventArgs
                                   {
                                       Product = this.product, 
                                       ProgressPercentage = result
                                   };
                    this.InstallProgress(this, args);
                }
            }
        }

        private void ReadStdError()
        {
            if (this.installProcess == null)
            {
                return;
            }

            string line;
            // Each non-empty line becomes its own InstallError event, so a multi-line message
            // reaches subscribers as several separate errors.
            while ((line = this.installProcess.StandardError.ReadLine()) != null)
            {
                if (!string.IsNullOrEmpty(line) && this.InstallError != null)
                {
                    var args =
                        new ErrorEventArgs(new Exception(line));
                    this.InstallError(this, args);
                }
            }
        }
        #endregion

        #region Cleanup

        /// <summary>
        /// Releases the process and worker only when called from Dispose(); any later call does
        /// nothing because the flag is already set.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    this.DisposeInstallProcess();
                    this.DisposeInstallWorker();
                }

                this.disposed = true;
            }
        }

        /// <summary>
        /// Unhooks both handlers before disposing; failures are only traced, and the field stays
        /// set if one occurs before the null assignment.
        /// </summary>
        private void DisposeInstallWorker()
        {
            Trace.WriteLine(@"Installer.DisposeInstallWorker");
            if (this.installWorker != null)
            {
                try
                {
                    this.installWorker.DoWork -= this.RunInstaller;
                    this.installWorker.RunWorkerCompleted -= this.InstallerCompleted;
                    this.installWorker.Dispose();
                    this.installWorker = null;

                    Trace.WriteLine(@"SimClient.Installer - installWorker disposed.");
                }
                catch (Exception e)
                {
                    Trace.WriteLine(@"SimClient.Installer.DisposeInstallWorker() exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Kills a still-running installer, waits up to one SleepInterval for it, then disposes it.
        /// The field is set to null even if that fails, so the cleanup is not retried and
        /// ReadStdOut stops at its next null check.
        /// </summary>
        private void DisposeInstallProcess()
        {
            if (this.installProcess != null)
            {
                try
                {
                    if (!this.installProcess.HasExited)
                    {
                        this.installProcess.Kill();
                        this.installProcess.WaitForExit(SleepInterval);
                    }

                    this.installProcess.Dispose();
                }
                catch (Exception e)
                {
                    Trace.WriteLine(@"SimClient.Installer.DisposeInstallProcess: failed: " + e.Message);
                }
                this.installProcess = null;

                Trace.WriteLine(@"SimClient.Installer - installProcess disposed.");
            }
        }

        #endregion
    }
}
