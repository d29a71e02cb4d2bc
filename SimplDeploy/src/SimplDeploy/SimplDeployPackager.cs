/*
 * Builds a desktop product, packs its output into a checksummed archive, and produces a signed,
 * self-installing package plus a landing page for every activated deployment target. Package
 * drives a fixed sequence: build or publish the product, copy its files into a per-version
 * template folder, zip that folder, unpack the package template, then call TieUpTarget once per
 * target. A single mutable manifest is shared by all steps, and each step fills in more of it:
 * entry point and icon, furniture checksums, archive data, then the root URL and startup arguments
 * of the current target. Every step reports progress through the output handler given to the
 * constructor. Failures are caught once, at the top, and returned to the caller.
 */
using SimplDeploy.Collections.Generic;
using SimplDeploy.Diagnostics;
using SimplDeploy.Drawing;
using SimplDeploy.Exceptions;
using SimplDeploy.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using SimplDeploy.Xml.Linq;

namespace SimplDeploy
{
    public class SimplDeployPackager
    {
        public const string DotnetExe = "dotnet.exe";
        /// <summary>
        /// The package template project is always built with this configuration, whatever
        /// configuration the product uses.
        /// </summary>
        private const string BuildConfigForPackage = "Release";
        private const string PdbFileExtension = ".pdb";

        private readonly string _buildConfigForProduct;

        /// <summary>
        /// The manifest is filled in step by step during Package and saved several times. The
        /// values for each target overwrite those of the previous target, so the targets must be
        /// processed one after another.
        /// </summary>
        private readonly SimplDeployManifest _manifest;

        private readonly bool _startupArgumentsEnabled;

        private readonly ProjectFile _productProjectFile;

        private readonly Action<string> _outputEventHandler;
        private readonly IEnumerable<DeploymentTarget> _deploymentTargets;
        private readonly bool _signPackageEnabled;
        private readonly string _certificatePath;
        private readonly string _certificatePassword;
        private readonly string _timeStampServerUrl;

        private readonly SimplDeployPackagerConfig _packagerConfig;

        /// <summary>
        /// Only the project file, build configuration and output handler are checked for null here.
        /// Deployment targets and signing settings are read later, when Package runs.
        /// </summary>
        public SimplDeployPackager(SimplDeployPackagerConfig packagerConfig, Action<string> outputEventHandler)
        {
            if (packagerConfig == null) throw new ArgumentNullException(nameof(packagerConfig));

            // The two empty string arguments leave those manifest values blank at this point. The
            // other values are copied from the configuration.
            _manifest = new SimplDeployManifest(packagerConfig.Product, packagerConfig.Publisher, "",
                packagerConfig.Version,
                packagerConfig.QuietMayor, packagerConfig.InAppUpdate, "",
                packagerConfig.CustomUninstallProcedureEnabled, packagerConfig.UninstallArgs);

            _startupArgumentsEnabled = packagerConfig.StartupArgumentsEnabled;
            _signPackageEnabled = packagerConfig.SignPackageEnabled;
            _certificatePath = packagerConfig.CertificatePath;
            _certificatePassword = packagerConfig.CertificatePassword;
            _timeStampServerUrl = packagerConfig.TimeStampServerUrl;

            _deploymentTargets = packagerConfig.DeploymentTargets;
            _productProjectFile = new ProjectFile(packagerConfig.ProjectFile ?? throw new ArgumentNullException(nameof(packagerConfig.ProjectFile)));
            _buildConfigForProduct = packagerConfig.BuildConfig ?? throw new ArgumentNullException(nameof(packagerConfig.BuildConfig));

            _outputEventHandler = outputEventHandler ?? throw new ArgumentNullException(nameof(outputEventHandler));

            _packagerConfig = packagerConfig;
        }

        /// <summary>
        /// Returns true only if every activated target was packaged. Any exception, cancellation
        /// included, is caught, reported, and handed back through the out parameter instead of
        /// being rethrown.
        /// </summary>
        public bool Package(out Exception exception, bool buildProject, CancellationToken cancellationToken)
        {
            int createdPackagesCount = 0;
            // Inactive targets are filtered out before anything is built. The count in the log
            // therefore covers only the packages that will actually be made.
            var targets = _deploymentTargets.Where(t => t.IsActivated).ToArr();
            exception = null;

            try
            {
                OutputLine(PrepareLine($"{targets.Length} Package/s for [{_manifest.Product}] are being tied up"));

                // The version string is checked before any build work starts. For example, "1.2.3"
                // passes, while "1.2-beta" fails and stops the run.
                if (!Version.TryParse(_manifest.Version, out var _))
                    throw new SimplDeployException("Version is malformed: " + _manifest.Version);

                // The flag is inverted because BuildProduct expects "already built" rather than
                // "build now".
                var productBinFolder = BuildProduct(!buildProject, cancellationToken);
                // This must run after the build, because it copies the build output and records
                // the checksum of every file in the manifest.
                var templateFolderForThisVersion = CreateTemplateFolderAndFurniture(productBinFolder, cancellationToken);

                var furnitureArchiveFilePath = CreateFurnitureArchive(templateFolderForThisVersion);

                // The template zip is extracted once. Every target later copies its own project
                // from this extracted folder, so the folder must stay in place until the loop
                // ends.
                var mayorExe = Path.Combine(ExtractProjectTemplate(), Constants.SimplDeployMayorExe);
                SignExeIfNeeded(mayorExe, cancellationToken);

                // Each successful target raises the counter, so the error message can tell how
                // many packages were finished before the failure.
                foreach (var target in targets)
                {
                    TieUpTarget(furnitureArchiveFilePath, target, cancellationToken);

                    createdPackagesCount++;
                }

                // Temporary files are removed only on success. After an exception, the extracted
                // template and the version folder are left behind.
                RemoveTemplateDebris();

                DirectoryExtension.DeleteIfExists(templateFolderForThisVersion);

                OutputLine(PrepareLine($"{createdPackagesCount} Package/s for [{_manifest.Product}] have successfully been tied"));

                return true;
            }
            catch (Exception e)
            {
                OutputLine(e.GetFullTechnicalExceptionMessage());
                OutputLine(PrepareLine($"ERROR: Package/s for [{_manifest.Product}] did not want to be tied up - total succeeded: {createdPackagesCount}"));
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// The zip is written to the project's deploy folder first and only then moved into the
        /// version folder. This keeps the archive outside the folder being zipped while it is
        /// written. Any old temporary copy is deleted first.
        /// </summary>
        private string CreateFurnitureArchive(string templateFolderForVersion)
        {
            var furnitureArchiveFilePathTemp = Path.Combine(_productProjectFile.GetProjectSimplDeployFolder(), FurnitureArchive.ArchiveFileName + Constants.SimplDeployFileExtension);
            var furnitureArchiveFilePath = Path.Combine(_productProjectFile.GetProjectSimplDeployFolder(), _manifest.Version, FurnitureArchive.ArchiveFileName + Constants.SimplDeployFileExtension);

            FileExtension.DeleteIfExists(furnitureArchiveFilePathTemp);

            OutputLine($"Create furniture-archive '{furnitureArchiveFilePath}'");

            ZipFile.CreateFromDirectory(templateFolderForVersion,
                furnitureArchiveFilePathTemp, CompressionLevel.Fastest,
                false);

            // This move lands inside the version folder that CreateTemplateVersionFolder has just
            // reset, so no archive from an earlier run can be in the way.
            File.Move(furnitureArchiveFilePathTemp, furnitureArchiveFilePath);

            // The archive data is recorded in the manifest after the move, so it describes the
            // file at its final path.
            _manifest.FurnitureArchive = FurnitureArchive.CreateArchiveForPublishing(_productProjectFile, furnitureArchiveFilePath);

            return furnitureArchiveFilePath;
        }

        private void RemoveTemplateDebris()
        {
            DirectoryExtension.DeleteIfExists(PathMonkey.GetPackageTemplateProjectFolder());
            FileExtension.DeleteIfExists(PathMonkey.GetPackageTemplateProjectZip());
        }

        /// <summary>
        /// Throws if the template zip is missing. The target folder is reset before extraction so
        /// no files from an earlier run remain.
        /// </summary>
        private string ExtractProjectTemplate()
        {
            var templateZip = PathMonkey.GetPackageTemplateProjectZip();
            if (!File.Exists(templateZip)) throw new SimplDeployPackageTemplateMayCorruptedException("Project-Template-Zip file not found: " + templateZip);

            var templateFolder = PathMonkey.GetPackageTemplateProjectFolder();

            templateFolder.ResetDirectory();

            ZipFile.ExtractToDirectory(templateZip, templateFolder);

            return templateFolder;
        }

        /// <summary>
        /// Targets without a destination folder stop the whole run. The manifest's root URL and
        /// startup arguments are set here, before the manifest is saved for this target.
        /// </summary>
        private void TieUpTarget(string furnitureArchiveFilePath, DeploymentTarget target, CancellationToken cancellationToken)
        {
            var destinationFolder = target.DestinationFolder;

            if (String.IsNullOrWhiteSpace(destinationFolder))
                throw new ArgumentSuccessorOrFieldIsNullOrEmptyException(nameof(destinationFolder));

            _manifest.RootUrl = target.RootUrl;
            // When startup arguments are disabled, an empty string is stored instead, so a
            // previous target's arguments never carry over.
            _manifest.StartupArguments = _startupArgumentsEnabled ? target.StartupArguments : "";

            BuildPackageForDestination(furnitureArchiveFilePath, target.DestinationFolder, cancellationToken);

            // Backslashes are turned into forward slashes and the path is escaped, so the log
            // shows a clickable file URL.
            OutputLine("package successfully created in 'file:///" + Uri.EscapeUriString(destinationFolder.Replace("\\", "/")) + "'");
            OutputLine("package roots at '" + _manifest.RootUrlWithoutPackageName + "'");
        }

        /// <summary>
        /// The order matters. The version folder is reset, then it receives the archive and a
        /// manifest carrying this target's root URL. Only then are the package built and signed and
        /// the landing page written. Finally, copies of the package and landing page go into the
        /// version's _rootBak folder.
        /// </summary>
        private void BuildPackageForDestination(string furnitureArchiveFilePath, string destinationFolder, CancellationToken cancellationToken)
        {
            _productProjectFile.EnsureDestinationFolderDoesNotConflictWithProject(destinationFolder);

            var versionFolder = PrepareEmptyDestinationVersionFolder(destinationFolder);

            OutputLine("Copy furniture-archive into version destination folder ...");
            furnitureArchiveFilePath.CopyFileToFolder(versionFolder);
            SaveManifest(versionFolder);

            var package = CreatePackage(destinationFolder, cancellationToken);
            SignExeIfNeeded(package, cancellationToken);

            var landingPage = CreateLandingPage(destinationFolder);
            var hasLandingPage = landingPage != null;

            OutputLine($"Copy package {(hasLandingPage ? "and landing-page " : "")}into version destination folder > _rootBak (for possible restore of the version) ...");

            var versionBackupFolder = Path.Combine(versionFolder, "_rootBak");

            package.CopyFileToFolder(versionBackupFolder);

            if (hasLandingPage) landingPage.CopyFileToFolder(versionBackupFolder);
        }

        /// <summary>
        /// Returns the destination subfolder named after the version, emptied first. Rebuilding the
        /// same version replaces its earlier contents.
        /// </summary>
        private string PrepareEmptyDestinationVersionFolder(string destinationFolder)
        {
            var versionFolder = Path.Combine(destinationFolder, _manifest.Version);

            OutputLine($"Reset destination version-folder '{versionFolder}'");

            versionFolder.ResetDirectory();

            return versionFolder;
        }

        /// <summary>
        /// Does nothing unless signing is enabled. Otherwise the file is signed twice with the same
        /// certificate: first with the default digest, then with a SHA-256 signature appended
        /// through /as.
        /// </summary>
        private void SignExeIfNeeded(string exe, CancellationToken cancellationToken)
        {
            if (!_signPackageEnabled) return;

            var fileName = Path.GetFileName(exe);
            OutputLine("Signing '" + fileName + "' ...");

            // The newest Windows SDK signing tool, else the ClickOnce one. If it is missing, the run
            // stops with a FileNotFoundException as the inner cause.
            var signTool = Constants.Paths.SigningTool;

            if (!File.Exists(signTool)) throw new SimplDeployException("SignExeIfNeeded() failed", new FileNotFoundException("SigningTool not found '" + signTool + "'", signTool));

            var cert = new X509Certificate2(_certificatePath, _certificatePassword, X509KeyStorageFlags.DefaultKeySet);
            // The certificate hash is passed through /sha1, so the tool picks exactly the
            // certificate loaded from the file.
            var thumbprint = cert.GetCertHashString();

            var signParams1 = $"sign {GetTimeStampParameter("/t")}/f \"{_certificatePath}\" /p \"{_certificatePassword}\" /sha1 {thumbprint} \"{exe}\"";
            ExecuteSignTool(cancellationToken, signTool, signParams1);

            var signParams2 = $"sign {GetTimeStampParameter("/td sha256 /tr")}/fd sha256 /as /f \"{_certificatePath}\" /p \"{_certificatePassword}\" /sha1 {thumbprint} \"{exe}\"";
            ExecuteSignTool(cancellationToken, signTool, signParams2);
        }

        /// <summary>
        /// The result ends with a space so the next switch stays separate. For example, with server
        /// X and "/t" it gives "/t X ". With no server configured it gives an empty string, and no
        /// time stamp switch is added.
        /// </summary>
        private string GetTimeStampParameter(string parameterName)
        {
            return !String.IsNullOrWhiteSpace(_timeStampServerUrl) ? parameterName + " " + _timeStampServerUrl + " " : "";
        }

        /// <summary>
        /// Runs the tool and waits. A non-zero exit code becomes an exception that carries the
        /// trimmed standard output and error text joined by a space.
        /// </summary>
        private static void ExecuteSignTool(CancellationToken cancellationToken, string signToolExe, string args)
        {
            var exitCode = ProcessExtension.StartProcessAndWait(signToolExe, args, cancellationToken,
                out var stdOut, out var stdErr);

            if (exitCode != 0) throw new SimplDeployException($"The exit code of the process '{signToolExe}' did not indicate success: {exitCode}\r\ndetails:\r\n{(stdOut?.Trim() + " " + stdErr?.Trim()).Trim()}");
        }

        /// <summary>
        /// Returns the path of the written index.html, or null if there is no template or anything
        /// fails. A null result tells the caller to skip the backup copy of the page.
        /// </summary>
        private string CreateLandingPage(string destinationFolder)
        {
            OutputLine("Create landing page ...");

            var bytes = TryGetLandingPage();

            if (bytes == null)
            {
                OutputLine(PrepareLine("WARNING: Unable to create landing page, template was not found"));
                return null;
            }

            try
            {
                // Each placeholder in the embedded HTML template is replaced with the matching
                // manifest value. The icon goes in as the Base64 string stored during
                // BuildProduct.
                var fileText = Encoding.UTF8.GetString(bytes)
                    .Replace("[#simpleDeployTitle#]", _manifest.Product + " - " + _manifest.Publisher)
                    .Replace("[#simpleDeployBase64Icon#]", _manifest.Icon)
                    .Replace("[#simpleDeployProduct#]", _manifest.Product)
                    .Replace("[#simpleDeployPublisher#]", _manifest.Publisher)
                    .Replace("[#simpleDeployVersion#]", _manifest.Version)
                    .Replace("[#simpleDeployRootUrlWithoutPackageNameTidy#]", _manifest.RootUrlWithoutPackageNameTidyUI)
                    .Replace("[#simpleDeployRootUrlWithoutPackageName#]", _manifest.RootUrlWithoutPackageName)
                    .Replace("[#simpleDeployRootUrlTidy#]", _manifest.RootUrlTidy)
                    .Replace("[#simpleDeployRootUrl#]", _manifest.RootUrl);

                // The page is written to the destination root, not the version folder, so each run
                // replaces the previous page.
                var landingPageFile = Path.Combine(destinationFolder, "index.html");
                File.WriteAllText(landingPageFile, fileText);

                return landingPageFile;
            }
            catch (Exception)
            {
                OutputLine(PrepareLine("WARNING: Unable to create landing page, reason unknown"));
                return null;
            }
        }

        /// <summary>
        /// Reads the HTML template embedded in this assembly. The null-conditional yields null when
        /// no resource by that name exists, and any exception also yields null.
        /// </summary>
        private byte[] TryGetLandingPage()
        {
            try
            {
                var resourceName = "SimplDeploy." + "landingPage.html";

                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    return stream?.ReadAllBytes();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Surrounds the text with spaces and centers it in a bar of '=' characters. For " abc "
        /// (length 5) the left offset is (119-5)/2 = 57. The loop inserts the text once the result
        /// holds 57 characters (at once for an offset of 0), and appends '=' up to 120: 57 '=', the
        /// text, 58 '='. Text of 119 characters or more is returned without a bar.
        /// </summary>
        private string PrepareLine(string line)
        {
            line = " " + line + " ";

            if (line.Length >= 119) return line;

            var leftCenter = (119 - line.Length) / 2;

            var result = "";
            // The loop exits only after the length passes 119, so a centered result is always 120
            // characters long.
            while (result.Length <= 119)
            {
                if (result.Length == leftCenter)
                    result += line;
                result += "=";
            }

            return result;
        }

        /// <summary>
        /// Resets the version folder, copies the build output into it, and stores a checksum entry
        /// for every copied file in the manifest. The manifest's furniture list therefore matches
        /// the folder that is zipped next.
        /// </summary>
        private string CreateTemplateFolderAndFurniture(string productBinFolder, CancellationToken cancellationToken)
        {
            var templateFolderForThisVersion = CreateTemplateVersionFolder();

            var furnitures = PrepareFurniture(productBinFolder, templateFolderForThisVersion, cancellationToken);

            OutputLine("Collecting furniture-items checksum for manifest ...");

            _manifest.Furniture = furnitures.Select(file => FurnitureItem.CreateForPublishing(_productProjectFile, file))
                .ToList();

            return templateFolderForThisVersion;
        }

        /// <summary>
        /// SDK-style projects are always published, whatever the flag says. Other projects are
        /// built with MSBuild unless the flag says they are already built, in which case their bin
        /// folder is used as is.
        /// </summary>
        private string BuildProduct(bool projectAlreadyBuilt, CancellationToken cancellationToken)
        {
            if (!File.Exists(_productProjectFile.ProjectFilePath))
                throw new ProductBuildAbortedException($"Project file '{_productProjectFile}' does not exist.");

            if (_packagerConfig.SdkStyleProject)
                OutputLine($"Publish product-project '{_productProjectFile}' according to publish-profile '{_packagerConfig.SdkStyleProjectProperties.FolderPublishProfileName}'");
            else if (!projectAlreadyBuilt)
                OutputLine($"Build product-project '{_productProjectFile}' with build-config '{_buildConfigForProduct}'");

            var productBinPath = DeployAndGetOutputForProduct(_productProjectFile, _buildConfigForProduct, cancellationToken, projectAlreadyBuilt);

            // The entry point is predicted from the project, then checked on disk. A wrong
            // prediction stops the run here instead of shipping a package without its executable.
            var assemblyExePath = new AssemblyInfoFactory(_productProjectFile).TryPredictAssemblyEntryPoint();

            var productExe = Path.Combine(productBinPath, assemblyExePath);

            if (!File.Exists(productExe)) throw new SimplDeployException($"Entry point of product not found: {assemblyExePath}", new FileNotFoundException($"File not found: {productExe}", productExe));

            // Signing happens before the files are copied into the template folder, so the signed
            // executable is the one that gets archived and checksummed.
            SignExeIfNeeded(productExe, cancellationToken);

            _manifest.EntryPoint = assemblyExePath;
            // The icon associated with the executable is stored as Base64 in the manifest. The
            // landing page reuses it later.
            _manifest.Icon = ImageSerializer.ImageToBase64(System.Drawing.Icon.ExtractAssociatedIcon(productExe)?.ToBitmap());

            return productBinPath;
        }

        /// <summary>
        /// Collects the destination paths of the copied files. Files ending in .pdb are left out
        /// unless the configuration asks to ship them.
        /// </summary>
        private IEnumerable<string> PrepareFurniture(string binariesFolder, string versionFolder, CancellationToken cancellationToken)
        {
            var furniture = new List<string>();

            CopyDirectory(binariesFolder, versionFolder, cancellationToken, (srcFile, destFile) =>
            {
                if (!_packagerConfig.ShipPdb && srcFile.EndsWith(PdbFileExtension)) return;

                OutputLine($"Copy furniture-item '{srcFile}'");

                FileExtension.Copy(srcFile, destFile);

                furniture.Add(destFile);
            });

            return furniture;
        }

        /// <summary>
        /// The template folder sits under the project's deploy folder and is named after the
        /// version. It is emptied before use.
        /// </summary>
        private string CreateTemplateVersionFolder()
        {
            var templateFolderForThisVersion = Path.Combine(
                _productProjectFile.GetProjectSimplDeployFolder(),
                _manifest.Version);

            OutputLine($"Reset template-folder '{templateFolderForThisVersion}'");

            templateFolderForThisVersion.ResetDirectory();
            return templateFolderForThisVersion;
        }

        /// <summary>
        /// The line break comes before the text, so every message starts on a new line of the
        /// handler's output.
        /// </summary>
        private void OutputLine(string line)
        {
            OutputString("\r\n" + line);
        }

        private void OutputString(string str)
        {
            _outputEventHandler.Invoke(str);
        }

        /// <summary>
        /// Builds one package in a temporary copy of the template project. The steps are: save the
        /// manifest, stamp the assembly info with a new GUID, rename the assembly, build, and move
        /// the result. Any failure is rethrown as a
        /// SimplDeployPackageTemplateMayCorruptedException, unless it already is one, so it is
        /// never wrapped twice.
        /// </summary>
        private string CreatePackage(string destinationFolder, CancellationToken cancellationToken)
        {
            try
            {
                OutputLine($"Copy package-template ...");
                var projectPath = CopyPackageTemplateProject(cancellationToken);

                OutputLine($"Create package-manifest ...");
                SaveManifest(projectPath);

                // The same fresh GUID goes into both the assembly info and the project file, so
                // every package gets its own identity.
                var projectId = Guid.NewGuid();
                new AssemblyInfoFactory(new ProjectFile(BuildProjectFileFullPath(projectPath))).UpdateAssemblyInfo(
                    projectId, _manifest);

                OutputLine($"Prepare package ...");
                UpdateProjectFile(projectPath, projectId);

                OutputLine($"Build package ...");
                var packageFile = BuildPackage(projectPath, cancellationToken);

                OutputLine($"Move package to destination folder ...");
                var packageDestination = MovePackageToDestinationFolder(packageFile, destinationFolder);

                OutputLine($"Remove package-template ...");
                // The temporary project is deleted only when everything succeeds. After a failure
                // it stays in the temp directory.
                DeleteProject(projectPath);

                return packageDestination;
            }
            catch (Exception e) when (!(e is SimplDeployPackageTemplateMayCorruptedException))
            {
                throw new SimplDeployPackageTemplateMayCorruptedException(e.Message, e);
            }
        }

        /// <summary>
        /// File.Move does not overwrite, so any package with the same name in the destination is
        /// deleted first.
        /// </summary>
        private static string MovePackageToDestinationFolder(string packageFile, string destinationFolder)
        {
            if (packageFile == null) throw new ArgumentNullException(nameof(packageFile));

            Directory.CreateDirectory(destinationFolder);

            var targetPackage = Path.Combine(destinationFolder, Path.GetFileName(packageFile));
            RemoveFileIfExists(targetPackage);
            File.Move(packageFile, targetPackage);

            return targetPackage;
        }

        private string CopyPackageTemplateProject(CancellationToken cancellationToken)
        {
            var destinationPath = PathMonkey.CreateSimplDeployTempDir();
            CopyDirectory(PathMonkey.GetPackageTemplateProjectFolder(), destinationPath, cancellationToken);
            return destinationPath;
        }

        /// <summary>
        /// Writes the manifest in its current state. It is called for the version folder and for
        /// the package project, both with the current target's values.
        /// </summary>
        private void SaveManifest(string targetPath)
        {
            _manifest.SaveToXml(Path.Combine(targetPath, Constants.SimplDeployManifestFileName));
        }

        /// <summary>
        /// The assembly name is derived from the escaped product name. BuildPackageFileName adds
        /// ".exe" to it, so both must use the same rule for the built package to be found.
        /// </summary>
        private string BuildAssemblyName()
        {
            return _manifest.Product.EscapeNameForFileSystem() + "." + Constants.SimplDeployPackageSuffix;
        }

        /// <summary>
        /// Sets the project GUID and the assembly name in the template's project file. The stop
        /// condition given to DoUntil becomes true once both have been updated. Throws if the
        /// template project file is missing.
        /// </summary>
        private void UpdateProjectFile(string projectPath, Guid projectGuid)
        {
            var projectFile = BuildProjectFileFullPath(projectPath);
            if (!File.Exists(projectFile)) throw new SimplDeployPackageTemplateMayCorruptedException("The file '" + projectFile + "' does not exist.");

            var guidUpdated = false;
            var assemblyNameUpdated = false;
            var doc = XDocument.Load(projectFile);
            var propertyGroups = AssemblyInfoFactory.GetPropertyGroups(doc);
            propertyGroups?.DoUntil(element =>
                {
                    if (TryUpdateProjectGuid(projectGuid, element)) guidUpdated = true;
                    if (TryUpdateAssemblyName(element)) assemblyNameUpdated = true;
                },
                () => guidUpdated && assemblyNameUpdated, false);

            doc.Save(projectFile);
        }

        private static string BuildProjectFileFullPath(string projectPath)
        {
            return Path.Combine(projectPath, Constants.PackageTemplateProjectFile);
        }

        private bool TryUpdateAssemblyName(XContainer propertyGroup)
        {
            if (!AssemblyInfoFactory.TryGetAssemblyName(propertyGroup, out var assemblyName)) return false;

            assemblyName.SetValue(BuildAssemblyName());

            return true;
        }

        /// <summary>
        /// Changes a property group only when it holds exactly one ProjectGuid element. The GUID is
        /// written in braced, upper-case form, for example {1A2B...}.
        /// </summary>
        private static bool TryUpdateProjectGuid(Guid projectGuid, XContainer propertyGroup)
        {
            var projectGuids = propertyGroup.ElementsByLocalName(Constants.ProjectFileElements.PropertyGroupElements.ProjectGuid).ToArr();
            if (projectGuids.Length != 1) return false;

            projectGuids[0].SetValue(projectGuid.ToString("B").ToUpper());

            return true;
        }

        /// <summary>
        /// Builds the temporary project with MSBuild in the package configuration. The executable
        /// is expected in its bin folder under the assembly name set earlier, and a
        /// FileNotFoundException is thrown if it is not there.
        /// </summary>
        private string BuildPackage(string projectPath, CancellationToken cancellationToken)
        {
            var project = new ProjectFile(BuildProjectFileFullPath(projectPath));
            var projectBuildBinPath = DeployNetFrameworkProject(project, BuildConfigForPackage, cancellationToken);
            var packageFile = Path.Combine(projectBuildBinPath, BuildPackageFileName());

            if (!File.Exists(packageFile))
                throw new FileNotFoundException("Built package could not be found: " + packageFile);

            return packageFile;
        }

        private string BuildPackageFileName()
        {
            return BuildAssemblyName() + ".exe";
        }

        /// <summary>
        /// The result is the folder holding the product's output. It is the publish output for
        /// SDK-style projects, otherwise the bin folder for the build configuration, built first
        /// unless already built.
        /// </summary>
        private string DeployAndGetOutputForProduct(ProjectFile projectFile, string buildConfig, CancellationToken cancellationToken, bool netFrameworkProjectAlreadyBuilt)
        {
            if (String.IsNullOrWhiteSpace(projectFile.ProjectDirectory)) throw new ArgumentSuccessorOrFieldIsNullOrEmptyException(nameof(projectFile));

            if (_packagerConfig.SdkStyleProject) return PublishWithPublishProfile(projectFile, cancellationToken);

            return netFrameworkProjectAlreadyBuilt 
                ? projectFile.GetBinFolder(buildConfig) 
                : DeployNetFrameworkProject(projectFile, buildConfig, cancellationToken);
        }

        /// <summary>
        /// Runs "dotnet publish" with the parameters from the configured publish profile plus
        /// error-log switches. It echoes the command, fails on a non-zero exit code, and returns
        /// the profile's output folder.
        /// </summary>
        private string PublishWithPublishProfile(ProjectFile projectFile, CancellationToken cancellationToken)
        {
            var logFile = new LogFile();

            var publishProfile = _packagerConfig.GetPublishProfile();

            var args = $"publish \"{projectFile}\" {publishProfile.GetPublishParams()} {logFile.BuildParams()}";

            OutputLine($"{DotnetExe} {args}");

            var exitCode = ProcessExtension.StartProcessAndWait(DotnetExe, args, cancellationToken);
            logFile.CheckExitCode(exitCode);

            return publishProfile.GetOutputDir(projectFile);
        }

        /// <summary>
        /// Of the known MSBuild install paths, Last keeps the last one that exists, so entries
        /// later in the list take priority. If none exists, Last throws and initialization of the
        /// class fails.
        /// </summary>
        public static readonly string MSBuildExe =
            new[]
                {
                    @"C:\Program Files (x86)\Microsoft Visual Studio\2019\Enterprise\MSBuild\Current\Bin\MSBuild.exe",
                    @"C:\Program Files (x86)\Microsoft Visual Studio\2019\Professional\MSBuild\Current\Bin\MSBuild.exe",
                    @"C:\Program Files (x86)\Microsoft Visual Studio\2019\Community\MSBuild\Current\Bin\MSBuild.exe",
                    @"C:\Program Files (x86)\Microsoft Visual Studio\2017\Enterprise\MSBuild\15.0\Bin\MSBuild.exe",
                    @"C:\Program Files (x86)\Microsoft Visual Studio\2017\Professional\MSBuild\15.0\Bin\MSBuild.exe",
                    @"C:\Program Files (x86)\Microsoft Visual Studio\2017\Community\MSBuild\15.0\Bin\MSBuild.exe",
                    @"C:\Program Files\Microsoft Visual Studio\2022\Enterprise\Msbuild\Current\Bin\MSBuild.exe",
                    @"C:\Program Files\Microsoft Visual Studio\2022\Professional\Msbuild\Current\Bin\MSBuild.exe",
                    @"C:\Program Files\Microsoft Visual Studio\2022\Community\Msbuild\Current\Bin\MSBuild.exe"
                }
                .Last(File.Exists);

        /// <summary>
        /// Builds the project with MSBuild in the given configuration, with errors logged to a temp
        /// file, and returns that configuration's bin folder.
        /// </summary>
        private string DeployNetFrameworkProject(ProjectFile projectFile, string buildConfig, CancellationToken cancellationToken)
        {
            var logFile = new LogFile();
            var args = $"\"{projectFile}\" /p:Configuration={buildConfig} {logFile.BuildParams()}";

            OutputLine(MSBuildExe);

            logFile.CheckExitCode(ProcessExtension.StartProcessAndWait(MSBuildExe, args, cancellationToken));

            return projectFile.GetBinFolder(buildConfig);
        }

        private static void RemoveFileIfExists(string targetPackage)
        {
            if (File.Exists(targetPackage)) File.Delete(targetPackage);
        }

        private void DeleteProject(string projectPath)
        {
            Directory.Delete(projectPath, true);
        }

        /// <summary>
        /// Recreates the full folder tree first, so every file copy has an existing parent folder.
        /// Cancellation is checked before each file. When a callback is given, it replaces the
        /// plain overwriting copy for every file.
        /// </summary>
        private void CopyDirectory(string sourcePath, string destinationPath, CancellationToken cancellationToken, Action<string, string> overrideFileCopy = null)
        {
            // The trailing separator makes Replace strip the whole prefix. For example, source
            // "C:\bin" becomes "C:\bin\", so "C:\bin\x\a.dll" maps to "x\a.dll" under the
            // destination.
            if (!sourcePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                sourcePath += Path.DirectorySeparatorChar;

            var subDirs = Directory.GetDirectories(sourcePath, "*", SearchOption.AllDirectories);
            foreach (var dirPath in subDirs) Directory.CreateDirectory(Path.Combine(destinationPath, dirPath.Replace(sourcePath, "")));

            var files = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var destFile = Path.Combine(destinationPath, file.Replace(sourcePath, ""));

                cancellationToken.ThrowIfCancellationRequested();

                if (overrideFileCopy != null)
                    overrideFileCopy(file, destFile);
                else
                    File.Copy(file, destFile, true);
            }
        }

        /// <summary>
        /// Each instance owns a new temp log file. The same instance must supply the build switches
        /// and then check the exit code, so that the errors read back come from that run.
        /// </summary>
        private class LogFile
        {
            public LogFile()
            {
                LogFilePath = PathMonkey.CreateSimplDeployTempLogFile();
            }

            private string LogFilePath { get; }

            /// <summary>
            /// A non-zero exit code throws, and the message includes the log's contents. The log
            /// file is read and deleted only in this failure case.
            /// </summary>
            public void CheckExitCode(int exitCode)
            {
                if (exitCode == 0) return;

                throw new SimplDeployException($"The exit code of the process '{MSBuildExe}' did not indicate success: {exitCode}" + "\r\n\r\n\r\n" + GetAndClearErrorLogDetails());
            }

            /// <summary>
            /// Returns null if the log cannot be read or deleted, so a logging problem never hides
            /// the exit code error.
            /// </summary>
            private string GetAndClearErrorLogDetails()
            {
                try
                {
                    var errors = File.ReadAllText(LogFilePath);
                    File.Delete(LogFilePath);
                    return errors;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// Limits console output to errors, and sends errors to the log file with the append
            /// option. The path is quoted, as the temp folder can contain spaces.
            /// </summary>
            public string BuildParams()
            {
                return "/clp:ErrorsOnly /fl1 /flp1:logfile=\"" + LogFilePath + "\";append;verbosity=n;errorsonly";
            }
        }
    }
}
