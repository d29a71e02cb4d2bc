/*
 * Exercises SimplDeployMayor as it settles, checks for updates, cleans up, runs and removes a
 * package, using releases that Publish writes into a destination folder. An HttpListener on a free
 * loopback port serves that folder as the root URL, so the Mayor's downloads hit real files. Each
 * request path is unescaped and mapped to a file, and missing files answer 404. Each test
 * publishes one or two versions, whose exe file version and a.dll content carry the version, then
 * checks files, uninstall info or running state. Dispose closes the listener, removes any
 * uninstall entry left for the product and deletes the temp tree.
 */
using simplDeploy.Mayor;
using SimplDeploy.Async;
using SimplDeploy.Exceptions;
using SimplDeploy.IO;
using SimplDeploy.RegEdit;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SimplDeploy.Tests
{
    /// <summary>
    /// Settles packages published by hand into a destination folder served on loopback.
    /// </summary>
    public class SimplDeployMayorTests : IDisposable
    {
        /// <summary>
        /// A GUID folder per instance; the destination and the SimplDeploy root both live inside
        /// it, so Dispose removes them together.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "sd-mayor-tests", Guid.NewGuid().ToString("N"));
        private readonly string _destination;
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _rootUrl;

        public SimplDeployMayorTests()
        {
            _destination = Path.Combine(_temp, "destination");
            Directory.CreateDirectory(_destination);
            // Each test points the variable at its own path under _temp before creating any Mayor.
            Environment.SetEnvironmentVariable(Constants.SimplDeployEnvironmentVariable, Path.Combine(_temp, "root"));
            // The port was free a moment earlier, and the trailing slash is required for an
            // HttpListener prefix.
            _rootUrl = $"http://127.0.0.1:{GetFreePort()}/";
            _listener.Prefixes.Add(_rootUrl);
            _listener.Start();
            // The serving loop runs in the background until the listener is closed in Dispose.
            Task.Run(ServeDestinationAsync);
        }

        public void Dispose()
        {
            _listener.Close();
            // Builds a manifest with the same product and publisher that the tests use, to look up
            // the uninstall entry a test may have created.
            var identity = CreateManifest("1.0.0.0").GetUninstallInfo().Identity;
            if (UninstallInfo.Exists(identity))
                UninstallInfo.Remove(identity);
            DirectoryExtension.DeleteIfExists(_temp);
        }

        [Fact]
        public void SettlingPutsFurnitureManifestAndUninstallEntryInPlace()
        {
            var mayor = new SimplDeployMayor(Publish("1.0.0.0"));
            var progress = new List<FileActionProgressChangedEventArgs>();
            var extracted = false;

            // Progress reports are collected and the extraction callback sets a flag, and both are
            // checked below.
            mayor.SettlePackageVersion(CancellationToken.None, true, progress.Add, () => extracted = true);

            var versionFolder = mayor.Manifest.GetFurnitureVersionFolder();
            Assert.True(File.Exists(Path.Combine(versionFolder, "app.exe")));
            Assert.Equal("1.0.0.0", File.ReadAllText(Path.Combine(versionFolder, "bin", "a.dll")));
            // The downloaded archive must not stay in the version folder after extraction.
            Assert.False(File.Exists(Path.Combine(versionFolder, FurnitureArchive.ArchiveFileName)));
            Assert.True(File.Exists(Path.Combine(mayor.Manifest.GetPackageFolder(), Constants.SimplDeployCore)));
            Assert.True(extracted);
            // The last progress report must count every byte of the archive.
            Assert.Equal(mayor.Manifest.FurnitureArchive.Size, progress.Last().BytesProcessed);
            Assert.True(mayor.IsPackageInstalledWithCurrentVersion());
            Assert.True(mayor.UninstallInfoExists());
        }

        [Fact]
        public void RootsWithThePackageOfTheSameVersionAreUpToDate()
        {
            var mayor = new SimplDeployMayor(Publish("1.0.0.0"));

            // The served package exe carries the same version as the manifest, and an up-to-date
            // result is expected.
            Assert.Equal(RootCallResultCode.UpToDate, mayor.ReachForPackagesRoots(CancellationToken.None, true).Code);
        }

        [Fact]
        public void RootsWithANewerPackageHandItBack()
        {
            var mayor = new SimplDeployMayor(CreateManifest("1.0.0.0"));
            // Publishing 1.1 writes the package exe under the same escaped name that the 1.0
            // manifest asks for, so the served package is newer.
            Publish("1.1.0.0");

            var result = mayor.ReachForPackagesRoots(CancellationToken.None, false);

            Assert.Equal(RootCallResultCode.UpdatedPackageAvailable, result.Code);
            // The file handed back must be byte-for-byte the published exe.
            Assert.Equal(File.ReadAllBytes(Path.Combine(_destination, mayor.Manifest.GetUriEscapedPackageFileName())), File.ReadAllBytes(result.UpdatedPackageFilePath));
        }

        [Fact]
        public void RootsWhereNothingAnswersFail()
        {
            // The root URL uses a port that was found free and is never listened on, so the call
            // cannot connect.
            var manifest = new SimplDeployManifest("Prod", "Pub", $"http://127.0.0.1:{GetFreePort()}/", "1.0.0.0", true, false, "", false, "");
            var tempFolders = GetSimplDeployTempFolders();

            var result = new SimplDeployMayor(manifest).ReachForPackagesRoots(CancellationToken.None, true);

            Assert.Equal(RootCallResultCode.RootCallFailed, result.Code);
            Assert.NotNull(result.RootCallException);
            // The same temp folder list before and after shows that the failed call leaves no
            // download folder behind.
            Assert.Equal(tempFolders, GetSimplDeployTempFolders());
        }

        [Fact]
        public void SettlingAnUpdateAndCleaningUpLeavesOnlyTheNewVersion()
        {
            // A separate Mayor settles 1.0 first, so 1.1 then settles as an update beside it.
            new SimplDeployMayor(Publish("1.0.0.0")).SettlePackageVersion(CancellationToken.None, true);
            var mayor = new SimplDeployMayor(Publish("1.1.0.0"));

            mayor.SettlePackageVersion(CancellationToken.None, true);
            mayor.TryCleanupOlderVersions();

            // Cleanup must leave only the 1.1 folder under the furniture folder, and the installed
            // version must read as 1.1.
            Assert.Equal(new[] { "1.1.0.0" }, Directory.GetDirectories(mayor.Manifest.GetFurnitureFolder()).Select(Path.GetFileName));
            Assert.Equal("1.1.0.0", mayor.GetMayorForInstalledVersion().Manifest.Version);
        }

        [Fact]
        public void SayingGoodbyeRemovesPackageFolderAndUninstallEntry()
        {
            var mayor = new SimplDeployMayor(Publish("1.0.0.0"));
            mayor.SettlePackageVersion(CancellationToken.None, true);
            var progress = new List<FileActionProgressChangedEventArgs>();

            mayor.SayGoodByToThePackage(CancellationToken.None, progress.Add);

            Assert.False(Directory.Exists(mayor.Manifest.GetPackageFolder()));
            Assert.False(mayor.UninstallInfoExists());
            // Removal progress must finish at 100 percent.
            Assert.Equal(100, progress.Last().PercentageCompleted);
        }

        [Fact]
        public void SettlingAFileWithAnotherChecksumThrows()
        {
            var manifest = Publish("1.0.0.0");
            manifest.Furniture.Last().CheckSum = new string('0', 64);

            // Settling must throw when a recorded checksum differs from the extracted file's, and
            // afterwards the package must not count as installed.
            Assert.Throws<SimpleDeployMayorException>(() => new SimplDeployMayor(manifest).SettlePackageVersion(CancellationToken.None, true));
            Assert.False(new SimplDeployMayor(manifest).IsPackageInstalled());
        }

        [Fact]
        public void StartedPackageIsRunningUntilANewerVersionsMayorClosesIt()
        {
            var mayor = new SimplDeployMayor(Publish("1.0.0.0"));
            mayor.SettlePackageVersion(CancellationToken.None, true);
            var newerMayor = new SimplDeployMayor(Publish("1.1.0.0"));

            // The started exe sleeps for a minute, so it is still running when the newer version's
            // Mayor checks for it and closes it.
            mayor.StartPackage();
            Assert.True(newerMayor.PackageIsRunning());
            newerMayor.ClosePackage();

            Assert.False(mayor.PackageIsRunning());
        }

        private static string[] GetSimplDeployTempFolders()
        {
            var folder = Path.Combine(Path.GetTempPath(), Constants.SimplDeployFolderName);
            // A missing folder gives an empty array, so before and after lists can still be
            // compared.
            return Directory.Exists(folder) ? Directory.GetDirectories(folder) : new string[0];
        }

        /// <summary>
        /// Every manifest shares product, publisher and root URL and differs only in version;
        /// app.exe matches the exe that Publish writes.
        /// </summary>
        private SimplDeployManifest CreateManifest(string version) =>
            new SimplDeployManifest("Prod", "Pub", _rootUrl, version, true, false, "", false, "") { EntryPoint = "app.exe" };

        /// <summary>
        /// Writes what the packager would for the version: the package exe, the product's furniture
        /// archive (app.exe and bin/a.dll) and returns the manifest.
        /// </summary>
        private SimplDeployManifest Publish(string version)
        {
            var manifest = CreateManifest(version);
            var product = Path.Combine(_temp, "product", version);
            WriteExe(Path.Combine(product, "app.exe"), version);
            Directory.CreateDirectory(Path.Combine(product, "bin"));
            File.WriteAllText(Path.Combine(product, "bin", "a.dll"), version);
            foreach (var file in Directory.GetFiles(product, "*", SearchOption.AllDirectories))
                manifest.Furniture.Add(new FurnitureItem(version + "/" + file.Substring(product.Length + 1), file.GetSHA256Checksum(out var size), size));

            // The archive goes into the version's folder in the destination, named ArchiveFileName
            // plus the SimplDeploy extension, matching the relative path recorded below.
            var archive = Path.Combine(_destination, version, FurnitureArchive.ArchiveFileName + Constants.SimplDeployFileExtension);
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            ZipFile.CreateFromDirectory(product, archive);
            manifest.FurnitureArchive = new FurnitureArchive { RelativePath = version + "/" + Path.GetFileName(archive), CheckSum = archive.GetSHA256Checksum(out var archiveSize), Size = archiveSize };
            // The package exe is written under the escaped file name the server will be asked for,
            // with the version as its file version.
            WriteExe(Path.Combine(_destination, manifest.GetUriEscapedPackageFileName()), version);
            return manifest;
        }

        /// <summary>
        /// Writes a managed exe with the given file version that sleeps for a minute.
        /// </summary>
        private static void WriteExe(string file, string fileVersion)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            var name = Path.GetFileNameWithoutExtension(file);
            // Save access lets the dynamic assembly be written to disk in the target file's
            // folder.
            var assembly = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(name), AssemblyBuilderAccess.Save, Path.GetDirectoryName(file));
            assembly.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { fileVersion }));
            // Turns the assembly attributes, including the file version set above, into a Win32
            // version resource so the version can be read from the exe file.
            assembly.DefineVersionInfoResource();
            var type = assembly.DefineDynamicModule(name, Path.GetFileName(file)).DefineType("Program");
            var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), Type.EmptyTypes);
            var il = main.GetILGenerator();
            // Main calls Thread.Sleep(60000) and returns, so a started process lives about a
            // minute.
            il.Emit(OpCodes.Ldc_I4, 60000);
            il.Emit(OpCodes.Call, typeof(Thread).GetMethod(nameof(Thread.Sleep), new[] { typeof(int) }));
            il.Emit(OpCodes.Ret);
            // The type must be created before Save writes the module to disk.
            type.CreateType();
            assembly.SetEntryPoint(main, PEFileKinds.ConsoleApplication);
            assembly.Save(Path.GetFileName(file));
        }

        private static int GetFreePort()
        {
            // Port 0 makes the OS pick a free port, which is read back before the listener is
            // stopped.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private async Task ServeDestinationAsync()
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // The URL path, without its leading slash and unescaped, maps to a file under the
                // destination, so %20 becomes a space again.
                var file = Path.Combine(_destination, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/')));
                if (File.Exists(file))
                {
                    var bytes = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                    context.Response.StatusCode = 404;
                // Closing the response sends it, whether it carries the file bytes or the 404.
                context.Response.Close();
            }
        }
    }
}
