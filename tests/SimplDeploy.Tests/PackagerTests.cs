/*
 * Runs the packager end to end on a tiny classic net48 console project that CreateConfig writes.
 * The constructor runs lay-stubs.sh into a work folder, makes that folder the current directory
 * and points the SimplDeploy environment variable at a root under the temp folder. Dispose
 * restores the directory and deletes the whole temp tree, so each test starts clean. The first
 * test copies the package template zip into place, then checks the package exe, landing page,
 * backups, manifest and furniture archive. The second checks that a bad version or a missing
 * template zip stops packaging before any output appears.
 */
using SimplDeploy.Diagnostics;
using SimplDeploy.Exceptions;
using SimplDeploy.IO;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace SimplDeploy.Tests
{
    /// <summary>
    /// Packages a small classic product with the stand-ins of stubs/ laid in a temp working folder,
    /// where the packager looks for MSBuild.
    /// </summary>
    public class PackagerTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own GUID folder, and
        /// all files the tests write live under it.
        /// </summary>
        private readonly string _temp = Path.Combine(Path.GetTempPath(), "sd-packager-tests", Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Saved so Dispose can restore the process-wide current directory that the constructor
        /// changes.
        /// </summary>
        private readonly string _previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// The test assembly's output folder; the paths to stubs/ and to the Mayor's build output
        /// are walked up from here.
        /// </summary>
        private readonly string _testFolder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly string _destination;
        private readonly StringBuilder _output = new StringBuilder();

        public PackagerTests()
        {
            var work = Directory.CreateDirectory(Path.Combine(_temp, "work")).FullName;
            // Five levels up from tests/SimplDeploy.Tests/bin/<config>/net48 reaches the folder
            // that holds stubs/ and SimplDeploy.Mayor/.
            var layStubs = Path.Combine(_testFolder, "..", "..", "..", "..", "..", "stubs", "lay-stubs.sh");
            // The script must exit with 0, otherwise the constructor fails and the test does not
            // run.
            Assert.Equal(0, ProcessExtension.StartProcessAndWait("bash", $"\"{layStubs}\" \"{work}\"", CancellationToken.None));
            // The current directory is process-wide state, which is why Dispose has to put the
            // saved one back.
            Environment.CurrentDirectory = work;
            // The root is placed under _temp, so the single delete in Dispose also removes
            // whatever was written there.
            Environment.SetEnvironmentVariable(Constants.SimplDeployEnvironmentVariable, Path.Combine(_temp, "root"));
            _destination = Path.Combine(_temp, "destination");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = _previousDirectory;
            DirectoryExtension.DeleteIfExists(_temp);
        }

        [Fact]
        public void PackageWritesPackageLandingPageArchiveAndManifestIntoTheDestination()
        {
            // The Mayor's output of the configuration the tests run under: tests/SimplDeploy.Tests/bin/<config>/net48.
            var configuration = new DirectoryInfo(_testFolder).Parent.Name;
            // Takes the template zip from the Mayor project's build of the same configuration and
            // copies it to the path where the packager looks for it.
            FileExtension.Copy(Path.Combine(_testFolder, "..", "..", "..", "..", "..", "SimplDeploy.Mayor", "src", "bin", configuration, "net48", Constants.PackageTemplateProjectZip),
                PathMonkey.GetPackageTemplateProjectZip());

            // If packaging fails, the collected packager output becomes the assertion message.
            Assert.True(Package(CreateConfig(), out var exception), _output.ToString());

            Assert.Null(exception);
            var package = Path.Combine(_destination, "Calc Tool.simplDeploy-package.exe");
            var versionFolder = Path.Combine(_destination, "1.2.3.4");
            // The package exe and index.html must land in the destination root, with copies of
            // both under the version's _rootBak folder.
            foreach (var file in new[] { package, Path.Combine(_destination, "index.html"), Path.Combine(versionFolder, "_rootBak", "Calc Tool.simplDeploy-package.exe"), Path.Combine(versionFolder, "_rootBak", "index.html") })
                Assert.True(File.Exists(file), file);
            Assert.Equal("1.2.3.4", AssemblyName.GetAssemblyName(package).Version.ToString());
            // Packaging is expected to consume the template zip, so the copied file no longer
            // exists afterwards.
            Assert.False(File.Exists(PathMonkey.GetPackageTemplateProjectZip()));

            var manifest = SimplDeployManifest.LoadFromXml(Path.Combine(versionFolder, "simplDeploy-manifest.xml"));
            // The root URL is the target URL plus the escaped package name, with the space in
            // "Calc Tool" written as %20.
            Assert.Equal("http://127.0.0.1:8080/calc/Calc%20Tool.simplDeploy-package.exe", manifest.RootUrl);
            Assert.Equal("Calc.exe", manifest.EntryPoint);
            var archive = Path.Combine(versionFolder, "furniture.zip.simpl.deploy");
            Assert.Equal("1.2.3.4/furniture.zip.simpl.deploy", manifest.FurnitureArchive.RelativePath);
            // The archive checksum and size in the manifest must match the file on disk, computed
            // with the same SHA-256 helper.
            Assert.Equal(archive.GetSHA256Checksum(out var archiveSize), manifest.FurnitureArchive.CheckSum);
            Assert.Equal(archiveSize, manifest.FurnitureArchive.Size);

            // The pdb is left out of the furniture; the exe is the only item.
            var extracted = Path.Combine(_temp, "extracted");
            ZipFile.ExtractToDirectory(archive, extracted);
            var item = Assert.Single(manifest.Furniture);
            Assert.Equal("1.2.3.4/Calc.exe", item.RelativePath);
            Assert.Equal(Path.Combine(extracted, "Calc.exe").GetSHA256Checksum(out var itemSize), item.CheckSum);
            Assert.Equal(itemSize, item.Size);
            // Exactly one file after extraction confirms that the pdb built by the pdbonly setting
            // was not packed.
            Assert.Single(Directory.GetFiles(extracted));
        }

        [Fact]
        public void MalformedVersionAndMissingTemplateZipStopThePackaging()
        {
            var config = CreateConfig();
            // A version with a non-numeric suffix is expected to fail the version check.
            config.Version = "1.2-beta";

            Assert.False(Package(config, out var exception));
            Assert.Equal("Version is malformed: 1.2-beta", Assert.IsType<SimplDeployException>(exception).Message);
            // No bin folder means the check stopped packaging before any build ran.
            Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(config.ProjectFile), "bin")));

            // A valid config this time, but this test never copied the template zip, so packaging
            // fails with the template exception and the destination is never created.
            Assert.False(Package(CreateConfig(), out exception));
            Assert.IsType<SimplDeployPackageTemplateMayCorruptedException>(exception);
            Assert.False(Directory.Exists(_destination));
        }

        private bool Package(SimplDeployPackagerConfig config, out Exception exception)
        {
            // Collects every packager message in _output and returns Package's result, passing
            // true and no cancellation in both tests.
            return new SimplDeployPackager(config, s => _output.Append(s)).Package(out exception, true, CancellationToken.None);
        }

        /// <summary>
        /// A classic net48 console project with its assembly info (no publisher), and one target into the destination.
        /// </summary>
        private SimplDeployPackagerConfig CreateConfig()
        {
            // Creating Calc/Properties and taking its parent gives the project folder with the
            // Properties subfolder already in place.
            var folder = Directory.CreateDirectory(Path.Combine(_temp, "Calc", "Properties")).Parent.FullName;
            File.WriteAllText(Path.Combine(folder, "Program.cs"), "static class Program { static void Main() { } }");
            File.WriteAllText(Path.Combine(folder, "Properties", "AssemblyInfo.cs"),
                "using System.Reflection;\n[assembly: AssemblyProduct(\"Calc Tool\")]\n[assembly: AssemblyVersion(\"1.2.3.4\")]\n");
            var projectFile = Path.Combine(folder, "Calc.csproj");
            // pdbonly makes the build produce a pdb, which the first test expects to stay out of
            // the archive; OutputPath follows the configuration, so a Release build goes to
            // bin\Release.
            File.WriteAllText(projectFile, @"<Project ToolsVersion=""15.0"" xmlns=""http://schemas.microsoft.com/developer/msbuild/2003"">
  <Import Project=""$(MSBuildExtensionsPath)\$(MSBuildToolsVersion)\Microsoft.Common.props"" />
  <PropertyGroup>
    <OutputType>Exe</OutputType>
    <AssemblyName>Calc</AssemblyName>
    <TargetFrameworkVersion>v4.8</TargetFrameworkVersion>
    <DebugType>pdbonly</DebugType>
    <OutputPath>bin\$(Configuration)\</OutputPath>
  </PropertyGroup>
  <ItemGroup>
    <Reference Include=""System"" />
    <Compile Include=""Program.cs"" />
    <Compile Include=""Properties\AssemblyInfo.cs"" />
  </ItemGroup>
  <Import Project=""$(MSBuildToolsPath)\Microsoft.CSharp.targets"" />
</Project>");

            var config = SimplDeployPackagerConfig.LoadFromProject(projectFile, SimplDeployPackagerConfig.BuildConfigRelease);
            // The default target from LoadFromProject is redirected: its root URL is replaced and
            // its destination is moved under _temp.
            config.DeploymentTargets[0].RootUrl = "http://127.0.0.1:8080/calc";
            config.DeploymentTargets[0].DestinationFolder = _destination;
            return config;
        }
    }
}
