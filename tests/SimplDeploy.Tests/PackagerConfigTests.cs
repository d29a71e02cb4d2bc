/*
 * Checks how SimplDeployPackagerConfig reads product data from a project file and how it
 * round-trips through its own XML form. Each project test writes a throwaway project with
 * CreateProject, loads it with LoadFromProject and compares the filled fields: publisher, product,
 * version, entry point, build configuration and the default deployment target. Classic projects
 * take their data from Properties/AssemblyInfo.cs, while SDK-style ones take it from the csproj
 * and its .pubxml profiles. The last two tests cover saving and reloading a config with a
 * certificate password, and rejecting a file that is not XML.
 */
using SimplDeploy.Exceptions;
using System.IO;
using System.Linq;
using Xunit;

namespace SimplDeploy.Tests
{
    public class PackagerConfigTests
    {
        /// <summary>
        /// Writes the text as Product.csproj in a new randomly named temp folder, so the project's
        /// base name is always Product. That is why entry points come out as Product.exe or
        /// Product.dll when no AssemblyName is set. AssemblyInfo.cs is written under Properties
        /// only when text is passed; null gives a project without one.
        /// </summary>
        private static string CreateProject(string csproj, string assemblyInfo = null)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sd-config-" + Path.GetRandomFileName())).FullName;
            var projectFile = Path.Combine(folder, "Product.csproj");
            File.WriteAllText(projectFile, csproj);
            if (assemblyInfo != null)
            {
                Directory.CreateDirectory(Path.Combine(folder, "Properties"));
                File.WriteAllText(Path.Combine(folder, "Properties", "AssemblyInfo.cs"), assemblyInfo);
            }

            return projectFile;
        }

        [Fact]
        public void ClassicProjectIsReadFromItsAssemblyInfo()
        {
            // The first AssemblyCompany line is commented out, so Publisher must come from the
            // uncommented line; the expected Calc.exe joins AssemblyName with the WinExe output
            // type.
            var projectFile = CreateProject(
                "<Project ToolsVersion=\"15.0\" xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><PropertyGroup><OutputType>WinExe</OutputType><AssemblyName>Calc</AssemblyName></PropertyGroup></Project>",
                "using System.Reflection;\n// [assembly: AssemblyCompany(\"Commented\")]\n[assembly: AssemblyCompany(\"Acme\")]\n[assembly: AssemblyProduct(\"Calculator\")]\n[assembly: AssemblyVersion(\"1.2.3.4\")]\n");

            var config = SimplDeployPackagerConfig.LoadFromProject(projectFile, SimplDeployPackagerConfig.BuildConfigRelease);

            Assert.True(SimplDeployPackagerConfig.ProjectFileIsFullySupported(projectFile));
            Assert.Equal(new[] { "Acme", "Calculator", "1.2.3.4", "Calc.exe", "Release" }, new[] { config.Publisher, config.Product, config.Version, config.EntryPoint, config.BuildConfig });
            var target = Assert.Single(config.DeploymentTargets);
            Assert.True(target.IsActivated);
            // With nothing saved yet, exactly one activated target is expected, writing to
            // simplDeploy/packages beside the project file.
            Assert.Equal(Path.Combine(Path.GetDirectoryName(projectFile), "simplDeploy", "packages"), target.DestinationFolder);
        }

        [Fact]
        public void ClassicProjectWithoutAssemblyInfoIsNotFullySupported()
        {
            // A Library project with no AssemblyInfo: the entry point falls back to the file name
            // plus .dll, the product stays null and the project counts as not fully supported.
            var projectFile = CreateProject("<Project><PropertyGroup><OutputType>Library</OutputType></PropertyGroup></Project>");

            var config = SimplDeployPackagerConfig.LoadFromProject(projectFile, SimplDeployPackagerConfig.BuildConfigDebug);

            Assert.False(config.ProjectFileIsFullySupported());
            Assert.Null(config.Product);
            Assert.Equal("Product.dll", config.EntryPoint);
        }

        [Fact]
        public void SdkStyleProjectIsReadWithItsFolderPublishProfile()
        {
            // SDK-style: version, company and product sit in the csproj itself; with no
            // AssemblyName the entry point again comes from the file name.
            var projectFile = CreateProject("<Project Sdk=\"Microsoft.NET.Sdk\"><PropertyGroup><OutputType>Exe</OutputType><AssemblyVersion>2.0.0.0</AssemblyVersion><Company>Acme</Company><Product>Tool</Product></PropertyGroup></Project>");
            var profiles = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(projectFile), "Properties", "PublishProfiles")).FullName;
            File.WriteAllText(Path.Combine(profiles, "FolderProfile.pubxml"), "<Project><PropertyGroup><Configuration>Release</Configuration><PublishDir>bin\\publish\\</PublishDir><PublishProtocol>FileSystem</PublishProtocol></PropertyGroup></Project>");
            // Only the FileSystem profile is expected back from GetFilePublishProfiles, so this
            // MSDeploy profile must be left out.
            File.WriteAllText(Path.Combine(profiles, "Azure.pubxml"), "<Project><PropertyGroup><PublishProtocol>MSDeploy</PublishProtocol></PropertyGroup></Project>");

            // For an SDK-style project the second argument is a publish profile name rather than a
            // build configuration.
            var config = SimplDeployPackagerConfig.LoadFromProject(projectFile, "FolderProfile");

            Assert.True(config.SdkStyleProject);
            Assert.Equal(new[] { "Acme", "Tool", "2.0.0.0", "Product.exe" }, new[] { config.Publisher, config.Product, config.Version, config.EntryPoint });
            Assert.Equal(new[] { "FolderProfile" }, config.GetFilePublishProfiles().ToArray());
            var profile = config.GetPublishProfile();
            // The parameters join the profile name with its Configuration property; the output dir
            // resolves the relative PublishDir against the project folder and keeps its trailing
            // separator.
            Assert.Equal("-p:PublishProfile=\"FolderProfile\" -c Release", profile.GetPublishParams());
            Assert.Equal(Path.Combine(Path.GetDirectoryName(projectFile), "bin", "publish") + Path.DirectorySeparatorChar, profile.GetOutputDir(new ProjectFile(projectFile)));
        }

        [Fact]
        public void SavedConfigKeepsThePasswordEncrypted()
        {
            // The positional arguments include a certificate file, its password and a timestamp
            // server, plus one deployment target created for the project.
            var config = new SimplDeployPackagerConfig("Release", "p.csproj", "Tool", "Acme", "1.0.0.0", "Tool.exe", false, false, false, false, true, "cert.pfx", "pfx secret", true, "http://timestamp.test", false, null, false,
                DeploymentTarget.CreateForProject("https://downloads.test", "out"));
            var file = Path.GetTempFileName();

            config.SaveToXml(file);
            SimplDeployPackagerConfig loaded;
            // The file stays open with FileShare.Read while loading, so this test fails unless
            // LoadFromXml can read a file that another handle holds open.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                loaded = SimplDeployPackagerConfig.LoadFromXml(file);

            // The plain password must not appear in the saved text, yet it must come back after
            // loading.
            Assert.DoesNotContain("pfx secret", File.ReadAllText(file));
            Assert.Equal("pfx secret", loaded.CertificatePassword);
            Assert.True(loaded.ProductInfosAreEqual(config));
            Assert.Equal("https://downloads.test", Assert.Single(loaded.DeploymentTargets).RootUrl);
        }

        [Fact]
        public void ConfigFileThatIsNotXmlIsInvalid()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "not xml");

            // LoadFromXml throws the invalid-config exception on this content, while
            // TryLoadFromXml returns false and a null config.
            Assert.Throws<SimplDeployPackagerConfigIsInvalidException>(() => SimplDeployPackagerConfig.LoadFromXml(file));
            Assert.False(SimplDeployPackagerConfig.TryLoadFromXml(file, out var config));
            Assert.Null(config);
        }
    }
}
