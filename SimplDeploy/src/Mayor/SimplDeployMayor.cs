using SimplDeploy;
using SimplDeploy.Async;
using SimplDeploy.Diagnostics;
using SimplDeploy.IO;
using SimplDeploy.RegEdit;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace simplDeploy.Mayor
{
    /// <summary>
    /// Settles, updates, starts and says goodbye to the package that <see cref="Manifest"/> names.
    /// </summary>
    public class SimplDeployMayor
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        public SimplDeployMayor(SimplDeployManifest manifest)
        {
            Manifest = manifest;
        }

        public SimplDeployManifest Manifest { get; }

        /// <summary>
        /// The package folder holds a manifest.
        /// </summary>
        public bool IsPackageInstalled()
        {
            return File.Exists(Manifest.GetManifestPath());
        }

        /// <summary>
        /// The installed manifest has the version of <see cref="Manifest"/>.
        /// </summary>
        public bool IsPackageInstalledWithCurrentVersion()
        {
            return IsPackageInstalled() && GetMayorForInstalledVersion().Manifest.Version == Manifest.Version;
        }

        /// <summary>
        /// A mayor for the manifest in the package folder.
        /// </summary>
        public SimplDeployMayor GetMayorForInstalledVersion()
        {
            return new SimplDeployMayor(SimplDeployManifest.LoadFromXml(Manifest.GetManifestPath()));
        }

        public bool UninstallInfoExists()
        {
            var uninstallInfo = Manifest.GetUninstallInfo();
            return uninstallInfo != null && UninstallInfo.Exists(uninstallInfo.Identity);
        }

        /// <summary>
        /// Downloads the package at the root URL to a temp file and compares its file version with
        /// the manifest's version. Failures and cancellation come back as results, never thrown.
        /// The temp folder is removed unless an updated package in it is handed back.
        /// </summary>
        /// <param name="backgroundMode">True when no window shows the work; changes nothing here.</param>
        public RootCallResult ReachForPackagesRoots(CancellationToken token, bool backgroundMode)
        {
            string tempFolder = null;
            try
            {
                tempFolder = PathMonkey.CreateSimplDeployTempDir();
                var package = Path.Combine(tempFolder, Constants.SimplDeployPackageExe);
                Download(Manifest.RootUrl, package, token);

                if (Version.Parse(FileVersionInfo.GetVersionInfo(package).FileVersion) > Version.Parse(Manifest.Version))
                {
                    tempFolder = null;
                    return RootCallResult.CreateUpdateAvailable(package);
                }

                return RootCallResult.CreateUpToDate();
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                return RootCallResult.CreateCanceled();
            }
            catch (Exception e)
            {
                return RootCallResult.CreateFailed(e);
            }
            finally
            {
                DirectoryExtension.DeleteIfExists(tempFolder);
            }
        }

        /// <summary>
        /// Settles the manifest's version: copies the Mayor's files into the package folder, downloads
        /// and extracts the furniture archive, checks every file, saves the manifest and writes the
        /// uninstall entry.
        /// </summary>
        /// <param name="backgroundMode">True when no window shows the work; changes nothing here.</param>
        /// <param name="progress">Bytes of the archive downloaded so far.</param>
        /// <param name="extracting">Called once the archive is downloaded and checked.</param>
        /// <exception cref="SimplDeploy.Exceptions.SimpleDeployMayorException">A settled file differs from the manifest.</exception>
        public void SettlePackageVersion(CancellationToken token, bool backgroundMode, Action<FileActionProgressChangedEventArgs> progress = null, Action extracting = null)
        {
            var packageFolder = Manifest.GetPackageFolder();
            foreach (var file in new[] { Constants.SimplDeployMayorExe, Constants.SimplDeployMayorExeConfig, Constants.SimplDeployCore, Constants.SimplDeployPackageExe })
            {
                var source = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
                if (File.Exists(source))
                    FileExtension.Copy(source, Path.Combine(packageFolder, file));
            }

            // Reset, so that files left by a canceled settling do not stop the extraction.
            var versionFolder = Manifest.GetFurnitureVersionFolder();
            versionFolder.ResetDirectory();
            var archive = Path.Combine(versionFolder, FurnitureArchive.ArchiveFileName);
            Download(Manifest.RootUrlWithoutPackageName + "/" + Manifest.FurnitureArchive.RelativePath, archive, token, progress);
            Manifest.FurnitureArchive.EnsureCorrectSettling(Manifest);

            extracting?.Invoke();
            ZipFile.ExtractToDirectory(archive, versionFolder);
            File.Delete(archive);
            Manifest.Furniture.ForEach(item => item.EnsureCorrectSettling(Manifest));

            Manifest.SaveToXml(Manifest.GetManifestPath());
            Manifest.GetUninstallInfo()?.Write();
        }

        /// <summary>
        /// Starts the entry point with the startup arguments in its folder.
        /// </summary>
        public void StartPackage()
        {
            var entryPoint = Manifest.GetEntryPointPath();
            Process.Start(new ProcessStartInfo(entryPoint, Manifest.StartupArguments ?? "")
            {
                WorkingDirectory = Path.GetDirectoryName(entryPoint),
                UseShellExecute = false
            });
        }

        public bool PackageIsRunning()
        {
            return GetPackageProcesses().Any();
        }

        public void WaitUntilPackageExits()
        {
            GetPackageProcesses().ForEach(p => p.WaitForExit());
        }

        /// <summary>
        /// Asks the package's processes to close their main window and kills those without one or
        /// still running after five seconds.
        /// </summary>
        public void ClosePackage()
        {
            foreach (var process in GetPackageProcesses())
            {
                if (!process.CloseMainWindow() || !process.WaitForExit(5000))
                    process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Deletes the furniture folders of other versions, as far as it can; never throws.
        /// </summary>
        public void TryCleanupOlderVersions()
        {
            try
            {
                foreach (var folder in Directory.GetDirectories(Manifest.GetFurnitureFolder()).Where(f => Path.GetFileName(f) != Manifest.Version))
                {
                    try
                    {
                        DirectoryExtension.DeleteIfExists(folder);
                    }
                    catch (Exception)
                    {
                        // A file in use keeps its version folder until the next cleanup.
                    }
                }
            }
            catch (Exception)
            {
                // Nothing to clean up.
            }
        }

        /// <summary>
        /// Runs the custom uninstall when enabled, deletes the package folder and removes the
        /// uninstall entry.
        /// </summary>
        /// <param name="progress">Bytes deleted so far of all bytes in the package folder.</param>
        public void SayGoodByToThePackage(CancellationToken token, Action<FileActionProgressChangedEventArgs> progress = null)
        {
            if (Manifest.CustomUninstallEnabled)
                ProcessExtension.StartProcessAndWait(Manifest.GetEntryPointPath(), Manifest.UninstallArgs, token);

            var packageFolder = Manifest.GetPackageFolder();
            var files = new DirectoryInfo(packageFolder).GetFiles("*", SearchOption.AllDirectories);
            var totalBytes = files.Sum(f => f.Length);
            long deletedBytes = 0;
            foreach (var file in files)
            {
                token.ThrowIfCancellationRequested();
                deletedBytes += file.Length;
                file.Delete();
                progress?.Invoke(new FileActionProgressChangedEventArgs(deletedBytes, totalBytes));
            }

            DirectoryExtension.DeleteIfExists(packageFolder);
            var uninstallInfo = Manifest.GetUninstallInfo();
            if (uninstallInfo != null)
                UninstallInfo.Remove(uninstallInfo.Identity);
        }

        /// <summary>
        /// The arguments the updated package gets in addition to this process's arguments.
        /// </summary>
        public string ArgsToRunUpdatedPackage()
        {
            return Constants.UpdateSwitch;
        }

        /// <summary>
        /// Processes whose main module is the entry point of any version folder under furniture/:
        /// during an update the product that runs is the older version. Mono runs a managed exe in
        /// its runtime's process, whose command line names the exe after the runtime's options.
        /// </summary>
        private List<Process> GetPackageProcesses()
        {
            var furnitureFolder = Path.GetFullPath(Manifest.GetFurnitureFolder());
            bool IsEntryPoint(string file) => file != null && string.Equals(Path.GetFileName(file), Manifest.EntryPoint, StringComparison.OrdinalIgnoreCase)
                                              && string.Equals(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(file))), furnitureFolder, StringComparison.OrdinalIgnoreCase);

            return Process.GetProcesses().Where(p =>
            {
                try
                {
                    var commandLine = $"/proc/{p.Id}/cmdline";
                    return IsEntryPoint(p.MainModule.FileName)
                           || File.Exists(commandLine) && IsEntryPoint(File.ReadAllText(commandLine).Split('\0').Skip(1).FirstOrDefault(a => !a.StartsWith("-")));
                }
                catch (Exception)
                {
                    // Processes of other users or ended meanwhile.
                    return false;
                }
            }).ToList();
        }

        /// <summary>
        /// Downloads the URL to the file, reporting the bytes written so far.
        /// </summary>
        private static void Download(string url, string file, CancellationToken token, Action<FileActionProgressChangedEventArgs> progress = null)
        {
            using (var response = HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).GetAwaiter().GetResult())
            {
                response.EnsureSuccessStatusCode();
                var totalBytes = response.Content.Headers.ContentLength;
                using (var source = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var target = File.Create(file))
                {
                    var buffer = new byte[81920];
                    long bytes = 0;
                    int read;
                    while ((read = source.ReadAsync(buffer, 0, buffer.Length, token).GetAwaiter().GetResult()) > 0)
                    {
                        target.Write(buffer, 0, read);
                        bytes += read;
                        progress?.Invoke(new FileActionProgressChangedEventArgs(bytes, totalBytes));
                    }
                }
            }
        }
    }
}
