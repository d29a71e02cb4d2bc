using System;
using System.IO;

namespace SimplDeploy.IO
{
    /// <summary>
    /// Knows where simplDeploy keeps its packages, its packager files and its temporary files.
    /// </summary>
    public static class PathMonkey
    {
        /// <summary>
        /// The value of the SIMPLDEPLOY environment variable when set, else
        /// &lt;LocalApplicationData&gt;/simplDeploy.
        /// </summary>
        public static string GetSimplDeployRootFolder()
        {
            var root = Environment.GetEnvironmentVariable(Constants.SimplDeployEnvironmentVariable);
            return root.HasValue()
                ? root
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Constants.SimplDeployFolderName);
        }

        public static string GetPackagesFolder()
        {
            return Path.Combine(GetSimplDeployRootFolder(), Constants.PackagesFolderName);
        }

        public static string GetPackageFolder(SimplDeployManifest manifest)
        {
            return Path.Combine(GetPackagesFolder(), manifest.RootUrlTidy.EscapeNameForFileSystem());
        }

        public static string GetPackagerFolder()
        {
            return Path.Combine(GetSimplDeployRootFolder(), Constants.PackagerFolderName);
        }

        public static string GetPackageTemplateProjectFolder()
        {
            return Path.Combine(GetPackagerFolder(), Constants.PackageTemplateProjectFolder);
        }

        public static string GetPackageTemplateProjectZip()
        {
            return Path.Combine(GetPackagerFolder(), Constants.PackageTemplateProjectZip);
        }

        /// <summary>
        /// Creates a new empty folder under &lt;temp&gt;/simplDeploy and returns its path.
        /// </summary>
        public static string CreateSimplDeployTempDir()
        {
            var folder = Path.Combine(GetSimplDeployTempFolder(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Returns the path of a new log file name under &lt;temp&gt;/simplDeploy; the file is not created.
        /// </summary>
        public static string CreateSimplDeployTempLogFile()
        {
            var folder = GetSimplDeployTempFolder();
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Guid.NewGuid().ToString("N") + ".log");
        }

        /// <summary>
        /// Replaces the root folder at the start of the path with %SIMPLDEPLOY%.
        /// </summary>
        public static string ReplaceSimplDeployRootFolderWithEnvironmentVariable(string path)
        {
            var root = GetSimplDeployRootFolder();
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return path;
            return "%" + Constants.SimplDeployEnvironmentVariable + "%" + path.Substring(root.Length);
        }

        private static string GetSimplDeployTempFolder()
        {
            return Path.Combine(Path.GetTempPath(), Constants.SimplDeployFolderName);
        }
    }
}
