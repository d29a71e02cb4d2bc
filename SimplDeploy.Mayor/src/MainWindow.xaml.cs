using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using simplDeploy.Mayor;
using SimplDeploy.Diagnostics;
using SimplDeploy.Exceptions;
using SimplDeploy.IO;

namespace SimplDeploy.Mayor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// The mayor
        /// </summary>
        private SimplDeployMayor? _mayor;

        /// <summary>
        /// The arguments
        /// </summary>
        private readonly   StartupEventArgs _args;

        /// <summary>
        /// The shutting down
        /// </summary>
        private static bool _shuttingDown;

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow" /> class.
        /// </summary>
        /// <param name="e">The <see cref="StartupEventArgs" /> instance containing the event data.</param>
        public MainWindow(StartupEventArgs e)
        {
            _args = e;

            // Subscribed before InitializeComponent because Initialized is raised during it;
            // subscribing afterwards would miss the event.
            Initialized += (sender, args) =>
                           {
                               try
                               {
                                   Launch();
                                   Shutdown(ExitCode.Normal);
                               }
                               catch (Exception e)
                               {
                                   //write error to file
                                   WriteErrorLogfile(e.GetFullTechnicalExceptionMessage("Mayor failed on settling the package - reason for the misery:"));

                                   //write error to screen
                                   if (!QuietMode)
                                       MessageBoxExtension.ShowExceptionMessage(e.GetFullUserExceptionMessage("Mayor failed on settling the package - reason for the misery:"));

                                   // The error is logged first; the message box appears only
                                   // outside quiet mode.
                                   Shutdown(ExitCode.Error);
                               }
                           };

            InitializeComponent();
        }

        /// <summary>
        /// Gets a value indicating whether [quiet mode].
        /// </summary>
        /// <value>
        ///  <c>true</c> if [quiet mode]; otherwise, <c>false</c>.
        /// </value>
        private bool QuietMode => BackgroundMode() || (_mayor?.Manifest?.QuietMayor ?? false);

        /// <summary>
        /// Determines whether [is on background mode].
        /// </summary>
        /// <returns>A value of type <see cref="bool"/>.</returns>
        private bool BackgroundMode()
        {
            return ArgsContainSwitch("/b");
        }

        /// <summary>
        /// Writes the error logfile.
        /// </summary>
        /// <param name="message">The message.</param>
        private static void WriteErrorLogfile(string message)
        {
            WriteLogfile(message, "ERROR");
        }

        /// <summary>
        /// Writes the logfile.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="type">The type.</param>
        private static void WriteLogfile(string message, string type)
        {
            // The log is rebuilt from the embedded template on every call, so only the latest
            // message is kept.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var logfilePath = Path.Combine(baseDir, Constants.SimplDeployMayorLog);
            FileExtension.DeleteIfExists(logfilePath);

            WriteResourceToFile(Constants.SimplDeployMayorLog, baseDir);

            var oldLines = File.ReadAllLines(logfilePath);

            message = $"{type.ToUpper()} - {DateTime.Now}\r\n\r\n{message}";
            // The message is split only on CRLF; a bare LF stays inside one line.
            var newLines = message.Split(new[] { "\r\n" }, StringSplitOptions.None);

            // The output has as many lines as the longer of the template and the message.
            var lineCount = oldLines.Length > newLines.Length ? oldLines.Length : newLines.Length;

            var logLines = new string[lineCount];
            var templateLine = "";

            for (var i = 0; i < lineCount; i++)
            {
                if (i < oldLines.Length)
                    templateLine = oldLines[i];

                var line = templateLine;
                if (i < newLines.Length)
                    line += newLines[i];

                logLines[i] = line;
            }

            File.WriteAllLines(logfilePath, logLines);
        }

        /// <summary>
        /// Writes the resource to file.
        /// </summary>
        /// <param name="resourceName">Name of the resource.</param>
        /// <param name="directory">The directory.</param>
        /// <exception cref="SimplDeployException">Embedded-Resource '{manifestResourceName}' not found.</exception>
        private static void WriteResourceToFile(string resourceName, string directory)
        {
            var assembly = typeof(MainWindow).Assembly;

            // For example, "simplDeploy.Mayor.log" resolves to
            // "SimplDeploy.Mayor.simplDeploy.Mayor.log".
            var manifestResourceName = typeof(MainWindow).Namespace + "." + resourceName;
            var filePath = Path.Combine(directory, resourceName);

            using var resourceStream = assembly.GetManifestResourceStream(manifestResourceName);
            using var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write);
            (resourceStream ?? throw new SimplDeployException($"Embedded-Resource '{manifestResourceName}' not found.")).CopyTo(fileStream);
        }

        /// <summary>
        /// Shutdowns the specified exit code.
        /// </summary>
        /// <param name="exitCode">The exit code.</param>
        private static void Shutdown(ExitCode exitCode)
        {
            // Only the first call decides the exit code. For example, WhatToDoNext calls
            // Shutdown(Canceled), then the Initialized handler calls Shutdown(Normal), and the
            // guard keeps Canceled. The flag is static, so it holds for the whole process.
            if (_shuttingDown)
                return;
            _shuttingDown = true;

            Application.Current.Shutdown((int) exitCode);
        }

        /// <summary>
        /// Launches this instance.
        /// </summary>
        private void Launch()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var manifestPath = Path.Combine(baseDir, Constants.SimplDeployManifestFileName);
            var manifest = SimplDeployManifest.LoadFromXml(manifestPath);

            // Runs only when the manifest still holds the universal root URL. The value is written
            // back to the manifest file, so later runs skip this step.
            void EnsureRootUrl()
            {
                if (!manifest.HasUniversalRootUrl())
                    return;

                // The "rootUrl" parameter is read from the source named by the package executable
                // path followed by ":SIMPLDEPLOY".
                if (!SharedHelper.TryReadParameterFromIni(Path.Combine(baseDir, Constants.SimplDeployPackageExe) + Constants.SimplDeployAlternateDataStream, Constants.SimplDeployRootUrlParameterName, out var rootUrl))
                    throw new SimplDeployException("RootUrl missing, use /rootUrl=https://somerooturl/ to pass missing rootUrl to mayor.");

                manifest.ReplaceUniversalRootUrl(rootUrl);

                manifest.SaveToXml(manifestPath);
            }

            EnsureRootUrl();

            var mayor = new SimplDeployMayor(manifest);
            var uninstall = ArgsContainSwitch("/u", "/uninstall");
            if (uninstall == false)
                Mayor = mayor;
            else
            {
                // Uninstalling something that is not installed returns without setting Mayor, and
                // the run then ends with ExitCode.Normal.
                if (!mayor.IsPackageInstalled())
                {
                    if (!QuietMode)
                        MessageBox.Show("Package " + mayor.Manifest.Product + " is not installed!", "Package not installed", MessageBoxButton.OK, MessageBoxImage.Asterisk);

                    return;
                }

                // Uninstall acts through the installed version's mayor, not the manifest shipped
                // beside this executable.
                Mayor = mayor.GetMayorForInstalledVersion();
            }

            // Precedence is uninstall, then /up or /update, then a normal start.
            if (uninstall)
                SayGoodByToThePackage();
            else if (ArgsContainSwitch("/up", "/update"))
                SettleUpdate();
            else
                NormalStartupWithCheckForUpdates();
        }

        /// <summary>
        /// Determines whether this instance [contains switch] the specified switches.
        /// </summary>
        /// <param name="switches">The switches.</param>
        /// <returns>
        /// A value of type <see cref="bool" />.
        /// </returns>
        private bool ArgsContainSwitch(params string[] switches)
        {
            // Matches whole arguments only, ignoring case, so "/b" does not match "/bg".
            return _args.Args.Any(a => switches.Any(s => s.ToLower() == a.ToLower()));
        }

        /// <summary>
        /// Says this the good by to package.
        /// </summary>
        private void SayGoodByToThePackage()
        {
            // Quiet uninstall asks nothing and cannot be canceled.
            if (QuietMode)
            {
                Mayor.SayGoodByToThePackage(System.Threading.CancellationToken.None);
                return;
            }

            SayGoodByeInteractive();
        }

        /// <summary>
        /// Says the good bye interactive.
        /// </summary>
        private void SayGoodByeInteractive()
        {
            var askForUninstall = new SettlerWantsToLeaveWindow(Mayor.Manifest);
            // Anything but an explicit true, including closing the window, aborts the uninstall
            // without a message.
            if (askForUninstall.ShowDialog() != true)
                return;

            using (var ltaWindow = new LongTermActionWindow(Mayor.Manifest))
            {
                ltaWindow.UpdateWaitInformation(CreateSettleProgressInformation("to say goodbye", 0, null));
                ltaWindow.Start(token => { Mayor.SayGoodByToThePackage(token, args => { UpdateFileActionProgress("to say goodbye", args, ltaWindow); }); });
            }
        }

        /// <summary>
        /// Starts the package normally and checks for updates.
        /// </summary>
        private void NormalStartupWithCheckForUpdates()
        {
            if (Mayor.IsPackageInstalled())
            {
                StartPackage();

                // The roots check is skipped when the installed version's manifest sets
                // InAppUpdate.
                if (!InAppUpdateActive())
                    WhatToDoNext(ReachForPackagesRoots());
            }
            else
            {
                var result = QuietMode ? ReachForPackagesRoots() : ReachForPackagesRootsInteractive();
                WhatToDoNext(result);
            }
        }

        /// <summary>
        /// Reaches for packages roots.
        /// </summary>
        /// <returns>A value of type <see cref="RootCallResult" />.</returns>
        private RootCallResult ReachForPackagesRoots()
        {
            // This path always passes true, while the interactive path passes BackgroundMode().
            return Mayor.ReachForPackagesRoots(System.Threading.CancellationToken.None, true);
        }

        /// <summary>
        /// Determines whether [is in application update active].
        /// </summary>
        /// <returns>A value of type <see cref="bool"/>.</returns>
        private bool InAppUpdateActive()
        {
            return Mayor.IsPackageInstalled() && Mayor.GetMayorForInstalledVersion().Manifest.InAppUpdate;
        }

        /// <summary>
        /// Reaches for packages roots interactive.
        /// </summary>
        /// <returns>A value of type <see cref="RootCallResult" />.</returns>
        private RootCallResult ReachForPackagesRootsInteractive()
        {
            using (var ltaWindow = new LongTermActionWindow(Mayor.Manifest))
            {
                ltaWindow.UpdateWaitInformation(new Run("reaching for packages roots ..."));
                var result = ltaWindow.Start(cancelToken => Mayor.ReachForPackagesRoots(cancelToken, BackgroundMode()));
                // A canceled window overrides whatever the background work returned.
                if (ltaWindow.Canceled)
                    result = RootCallResult.CreateCanceled();
                return result;
            }
        }

        /// <summary>
        /// Whats to do next.
        /// </summary>
        /// <param name="result">The result.</param>
        private void WhatToDoNext(RootCallResult result)
        {
            // The order matters: auto-repair is tested before NewPackage because both apply only
            // when the package is not installed.
            if (result.Code == RootCallResultCode.RootCallCanceled)
            {
                Shutdown(ExitCode.Canceled);
                return;
            }

            if (result.Code == RootCallResultCode.UpdatedPackageAvailable)
            {
                // A newer package takes over the run, and nothing else is done here.
                RunUpdatedPackage(result);
                return;
            }

            if (InstallationNeedToBeAutoRepaired())
            {
                AutoRepair();
                return;
            }

            if (!Mayor.IsPackageInstalled())
            {
                NewPackage(result);
                return;
            }

            if (!Mayor.IsPackageInstalledWithCurrentVersion())
            {
                SettleUpdate();
            }
        }

        /// <summary>
        /// Auto repairs installation.
        /// </summary>
        private void AutoRepair()
        {
            // Inside the package folder, simplDeploy-package.exe is started; anywhere else, a
            // fresh install is performed.
            if (StartedFromPackageFolder())
                StartProcess(Constants.SimplDeployPackageExe);
            else
                SettleNewcomer();
        }

        /// <summary>
        /// Starts the process.
        /// </summary>
        /// <param name="exe">The exe.</param>
        /// <param name="args">The arguments.</param>
        private void StartProcess(string exe, string args = "")
        {
            var process = Process.Start(exe, args);

            // Only background mode waits for the child to exit; otherwise this process goes on to
            // shut down immediately.
            if (BackgroundMode())
                process?.WaitForExit();
        }

        /// <summary>
        /// Starteds the from package folder.
        /// </summary>
        /// <returns>A value of type <see cref="bool" />.</returns>
        private bool StartedFromPackageFolder()
        {
            // This is a substring test on the path, not a path comparison.
            return AppDomain.CurrentDomain.BaseDirectory.Contains(Mayor.Manifest.GetPackageFolder());
        }

        /// <summary>
        /// News the package.
        /// </summary>
        /// <param name="result">The result.</param>
        /// <exception cref="SimpleDeployMayorException">An unknown error occurred. If error persists, please contact the publisher.</exception>
        private void NewPackage(RootCallResult result)
        {
            // The exception propagates to the Initialized handler, which logs it and exits with
            // ExitCode.Error.
            if (result.Code == RootCallResultCode.RootCallFailed)
                throw result.RootCallException ?? new SimpleDeployMayorException("An unknown error occurred. If error persists, please contact the publisher.");

            //init wants to welcome the newcomer
            if (QuietMode || new NewSettlerHasArrivedWindow(_mayor!.Manifest).ShowDialog() == true)
                SettleNewcomer();
            else
                Shutdown(ExitCode.Canceled);
        }

        /// <summary>
        /// Installations the need to be automatic repaired.
        /// </summary>
        /// <returns>A value of type <see cref="bool" />.</returns>
        private bool InstallationNeedToBeAutoRepaired()
        {
            return !Mayor.IsPackageInstalled() && Mayor.UninstallInfoExists();
        }

        /// <summary>
        /// Settles the new version.
        /// </summary>
        private void SettleNewcomer()
        {
            // The quiet path has no cancel, so it is never aborted.
            var aborted = false;

            if (QuietMode)
                Mayor.SettlePackageVersion(System.Threading.CancellationToken.None, BackgroundMode());
            else
                aborted = DoSettlingInteractive("settled");

            if (aborted)
            {
                Shutdown(ExitCode.Canceled);
                return;
            }

            StartPackage();
        }

        /// <summary>
        /// Settles the update.
        /// </summary>
        private void SettleUpdate()
        {
            // Also reached directly through /up, so an already current install is a no-op.
            if (Mayor.IsPackageInstalledWithCurrentVersion())
                return;

            var aborted = false;

            if (QuietMode)
                Mayor.SettlePackageVersion(System.Threading.CancellationToken.None, BackgroundMode());
            else
                aborted = DoSettlingInteractive("updated");

            if (aborted)
            {
                Shutdown(ExitCode.Canceled);
                return;
            }

            StartUpdatedVersion();
        }

        /// <summary>
        /// Does the settling interactive.
        /// </summary>
        /// <param name="actionDescriptionForUI">The action description for UI.</param>
        /// <returns>A value of type <see cref="bool" />.</returns>
        private bool DoSettlingInteractive(string actionDescriptionForUI)
        {
            using (var ltaWindow = new LongTermActionWindow(Mayor.Manifest))
            {
                ltaWindow.UpdateWaitInformation(CreateSettleProgressInformation(actionDescriptionForUI, 0, null));
                // The second callback switches the bar back to indeterminate for extraction; the
                // next progress event makes it determinate again.
                ltaWindow.Start(token => { Mayor.SettlePackageVersion(token, BackgroundMode(), args => { UpdateFileActionProgress(actionDescriptionForUI, args, ltaWindow); }, () => { Dispatcher?.Invoke(() => { ltaWindow.ProgressBar.IsIndeterminate = true; ltaWindow.UpdateWaitInformation(new Run("extracting package ...")); }); }); });
                // True means the user aborted.
                return ltaWindow.Canceled;
            }
        }

        /// <summary>
        /// Starts the updated version.
        /// </summary>
        private void StartUpdatedVersion()
        {
            if (Mayor.PackageIsRunning())
                AskUserToRestartPackage();
            else
                CleanupAndStartPackage();
        }

        /// <summary>
        /// Asks the user to restart the package.
        /// </summary>
        private void AskUserToRestartPackage()
        {
            // The dialog resolves as Restart by itself once the running package exits.
            if (new UpdateReadyWindow(Mayor.Manifest, Mayor.WaitUntilPackageExits).ShowDialog() != true)
                return;

            // Harmless when the package has already exited.
            Mayor.ClosePackage();
            CleanupAndStartPackage();
        }

        /// <summary>
        /// Cleanups the and start process.
        /// </summary>
        private void CleanupAndStartPackage()
        {
            // The new version is started before older versions are removed.
            StartPackage();
            Cleanup();
        }

        /// <summary>
        /// Cleanups this instance.
        /// </summary>
        private void Cleanup()
        {
            if (QuietMode)
            {
                Mayor.TryCleanupOlderVersions();
                return;
            }

            using (var ltaWindow = new LongTermActionWindow(Mayor.Manifest))
            {
                ltaWindow.UpdateWaitInformation(new Run("Cleanup older versions ..."));
                ltaWindow.Start(cToken => { Mayor.TryCleanupOlderVersions(); });
            }
        }

        /// <summary>
        /// Updates the file action progress.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="args">The arguments.</param>
        /// <param name="ltaWindow">The long term action window.</param>
        private void UpdateFileActionProgress(string action, Async.FileActionProgressChangedEventArgs args, LongTermActionWindow ltaWindow)
        {
            // Called from the worker thread. Invoke is synchronous, so the worker waits until the
            // UI has updated.
            Dispatcher.Invoke(() =>
                              {
                                  // The first progress event switches the bar to a 0-100 range.
                                  if (ltaWindow.ProgressBar.IsIndeterminate)
                                  {
                                      ltaWindow.ProgressBar.IsIndeterminate = false;
                                      ltaWindow.ProgressBar.Maximum = 100;
                                      ltaWindow.ProgressBar.Value = 0;
                                  }

                                  ltaWindow.ProgressBar.Value = args.PercentageCompleted;
                                  ltaWindow.UpdateWaitInformation(CreateSettleProgressInformation(action, args.BytesProcessed, args.TotalBytes));
                              });
        }

        /// <summary>
        /// Creates the settle progress information.
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="bytesSettled">The bytes settled.</param>
        /// <param name="totalBytes">The total bytes.</param>
        /// <returns>An array of <see cref="Inline" /> values.</returns>
        private Inline[] CreateSettleProgressInformation(string action, long bytesSettled, long? totalBytes)
        {
            string GetMegaBytes(long bytes)
            {
                // Zero shows "0.0", although rounding would give "0".
                if (bytes == 0)
                    return "0.0";

                // For example, 1572864 bytes becomes "1.5" and 1048576 becomes "1". Invariant
                // culture always uses a dot.
                return Math.Round(bytes / Math.Pow(1024, 2), 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // This produces, for example, "1.5 MB of unknown MB settled ..." when the total is
            // null.
            return new Inline[]
                   {
                       new Bold(new Run($"{GetMegaBytes(bytesSettled)} MB")),
                       new Run($" of {(totalBytes == null ? "unknown" : GetMegaBytes(totalBytes.Value))} MB {action} ...")
                   };
        }

        /// <summary>
        /// Runs the updated package.
        /// </summary>
        /// <param name="result">The result.</param>
        private void RunUpdatedPackage(RootCallResult result)
        {
            // Forwards this process's arguments plus the mayor's extra ones. Trim drops the space
            // when either part is empty. The file path is set whenever the code is
            // UpdatedPackageAvailable.
            StartProcess(result.UpdatedPackageFilePath,
                $"{ProcessExtension.GetArgsString()} {Mayor.ArgsToRunUpdatedPackage()}".Trim());
        }

        /// <summary>
        /// Starts the package.
        /// </summary>
        private void StartPackage()
        {
            // In background mode, the package is started only when /s is also given.
            if (BackgroundMode() && !ArgsContainSwitch("/s"))
                return;

            Mayor.GetMayorForInstalledVersion().StartPackage();
        }

        /// <summary>
        /// Gets or sets the mayor.
        /// </summary>
        /// <value>
        /// The mayor.
        /// </value>
        public SimplDeployMayor Mayor
        {
            // Throws until assigned; code that must tolerate null reads _mayor directly.
            get => _mayor ?? throw new ArgumentSuccessorOrFieldIsNullOrEmptyException(nameof(_mayor));
            set
            {
                // Mayor can be assigned once only.
                if (_mayor != null)
                    throw new SimplDeployException("Mayor should not be overwritten, once set.");
                _mayor = value;
            }
        }
    }
}
