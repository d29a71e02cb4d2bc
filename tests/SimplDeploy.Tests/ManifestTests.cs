/*
 * Tests SimplDeployManifest and FurnitureItem: the XML round trip, root URL checks and the
 * replacement of the universal URL, uninstall info that is stable across versions, and the file
 * checks made when settling. Two tests point the process-wide SIMPLDEPLOY variable at their own
 * temp folders, so PathMonkey places package folders there. The expected paths are built through
 * PathMonkey as well.
 */
using SimplDeploy.Exceptions;
using SimplDeploy.IO;
using System;
using System.IO;
using Xunit;

namespace SimplDeploy.Tests
{
    public class ManifestTests
    {
        /// <summary>
        /// Builds a manifest for product "My App" from the given root URL. The other constructor
        /// arguments stay fixed across tests.
        /// </summary>
        private static SimplDeployManifest CreateManifest(string rootUrl) =>
            new SimplDeployManifest("My App", "Publisher", rootUrl, "1.0.0.0", false, false, "", false, "");

        [Fact]
        public void SavedManifestLoadsWithPackageFileNameAppendedToRootUrl()
        {
            var manifest = CreateManifest("https://downloads.test/my-app");
            // The relative path uses a backslash and contains a blank. After the round trip it is
            // expected with a forward slash and %20.
            manifest.Furniture.Add(new FurnitureItem(@"1.0.0.0\bin\My App.exe", "abc", 5));
            // GetTempFileName creates an empty file, which SaveToXml writes over.
            var file = Path.GetTempFileName();

            manifest.SaveToXml(file);
            SimplDeployManifest loaded;
            // Loading only reads, so a reader that shares the file for reading alone does not block it.
            using (new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                loaded = SimplDeployManifest.LoadFromXml(file);

            // The loaded root URL carries the escaped product name plus
            // ".simplDeploy-package.exe", and RootUrlWithoutPackageName gives back the URL passed
            // in.
            Assert.Equal("https://downloads.test/my-app/My%20App.simplDeploy-package.exe", loaded.RootUrl);
            Assert.Equal("https://downloads.test/my-app", loaded.RootUrlWithoutPackageName);
            Assert.Equal("My App", loaded.Product);
            Assert.Equal("1.0.0.0/bin/My%20App.exe", Assert.Single(loaded.Furniture).RelativePath);
            // The identity hash depends only on the root URL, so it must survive the round trip
            // unchanged.
            Assert.Equal(manifest.PackageIdentity.Hash, loaded.PackageIdentity.Hash);
        }

        [Theory]
        [InlineData("ftp://downloads.test/my-app")]
        [InlineData("downloads.test/my-app")]
        public void RootUrlOtherThanHttpOrHttpsIsRefused(string rootUrl)
        {
            // Both a foreign scheme and a missing scheme must fail in the constructor.
            // Assert.Throws demands exactly SimplDeployException, not a subclass.
            Assert.Throws<SimplDeployException>(() => CreateManifest(rootUrl));
        }

        [Fact]
        public void UniversalRootUrlIsReplacedByTheGivenOne()
        {
            var manifest = CreateManifest(DeploymentTarget.UniversalDeploymentRootUrl);
            Assert.True(manifest.HasUniversalRootUrl());

            // After replacement the package file name is appended, as it is for a URL passed to
            // the constructor.
            manifest.ReplaceUniversalRootUrl("http://intranet.test/apps");

            Assert.Equal("http://intranet.test/apps/My%20App.simplDeploy-package.exe", manifest.RootUrl);
            Assert.False(manifest.HasUniversalRootUrl());
            // A second replacement must throw. Assert.Throws<Exception> requires the exact type
            // Exception.
            Assert.Throws<Exception>(() => manifest.ReplaceUniversalRootUrl("http://other.test"));
        }

        [Fact]
        public void UninstallInfoPointsAtThePackageAndIsTheSameAcrossVersions()
        {
            // The variable is process-wide, so the PathMonkey folders used below resolve under
            // this temp folder.
            Environment.SetEnvironmentVariable(Constants.SimplDeployEnvironmentVariable, Path.Combine(Path.GetTempPath(), "sd-manifest-tests"));
            var manifest = CreateManifest("https://downloads.test/my-app");
            manifest.EntryPoint = "MyApp.exe";
            manifest.Furniture.Add(new FurnitureItem("1.0.0.0/a.dll", "x", 5000));
            // Same root URL but another version: the identity must match so that an update reuses
            // the same uninstall entry.
            var newer = CreateManifest("https://downloads.test/my-app");
            newer.Version = "2.0.0.0";
            newer.EntryPoint = "MyApp.exe";

            var info = manifest.GetUninstallInfo();

            Assert.Equal(newer.GetUninstallInfo().Identity, info.Identity);
            Assert.StartsWith("simplDeploy-package:", info.Identity);
            // 5000 bytes is expected as 4 kilobytes: 5000 / 1024 = 4.88, rounded down.
            Assert.Equal(4, info.SizeInKiloBytes);
            // The package folder is the tidied root URL with slashes turned into '!', and the
            // uninstaller inside it is called with /u.
            Assert.Equal(Path.Combine(PathMonkey.GetPackagesFolder(), "downloads.test!my-app!My App.simplDeploy-package.exe", "simplDeploy-package.exe") + " /u", info.UninstallString);
            // A blank root URL yields no uninstall info at all.
            Assert.Null(CreateManifest("").GetUninstallInfo());
        }

        [Fact]
        public void EnsureCorrectSettlingRefusesMissingFileWrongChecksumAndWrongSize()
        {
            Environment.SetEnvironmentVariable(Constants.SimplDeployEnvironmentVariable, Path.Combine(Path.GetTempPath(), "sd-settling-tests"));
            var manifest = CreateManifest("https://downloads.test/settling");
            // Deleting the file first makes the missing-file check hold even when an earlier run
            // left it behind.
            var file = Path.Combine(manifest.GetFurnitureVersionFolder(), "bin", "a.dll");
            FileExtension.DeleteIfExists(file);
            // The relative path includes the version folder and the .simpl.deploy ending, yet the
            // file checked is bin/a.dll under the version folder. The null checksum is never
            // reached, because the missing file fails first.
            var item = new FurnitureItem("1.0.0.0/bin/a.dll.simpl.deploy", null, 3);

            Assert.Contains("has not been found", Assert.Throws<SimpleDeployMayorException>(() => item.EnsureCorrectSettling(manifest)).Message);

            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // "abc" is 3 bytes, since WriteAllText writes UTF-8 without a byte order mark.
            File.WriteAllText(file, "abc");
            item.CheckSum = "wrong";
            Assert.Contains("Checksum", Assert.Throws<SimpleDeployMayorException>(() => item.EnsureCorrectSettling(manifest)).Message);

            // With the checksum now right, only the wrong size of 4 can fail, which shows the
            // order of checks: existence, checksum, size.
            item.CheckSum = file.GetSHA256Checksum(out _);
            item.Size = 4;
            Assert.Contains("Size", Assert.Throws<SimpleDeployMayorException>(() => item.EnsureCorrectSettling(manifest)).Message);

            item.Size = 3;
            // File, checksum and size all match, so no exception is thrown.
            item.EnsureCorrectSettling(manifest);
        }
    }
}
