/*
 * Holds the fixed names the deployer shares: folder and file names of packages and their helper
 * executables, alternate data stream names with the keys read from them, the accepted URL schemes,
 * and the element and attribute names looked up in AssemblyInfo and project files. The only member
 * that searches the disk is Paths.SigningTool. On first read it takes signtool.exe from the newest
 * Windows 10 SDK bin folder, or falls back to a fixed ClickOnce SDK path, and keeps that answer
 * for later reads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public static class Constants
{
    public static readonly DateTime ExpirationDate = DateTime.Now;

    public const string SimplDeployEnvironmentVariable = "SIMPLDEPLOY";
    public const string PackagesFolderName = "packages";
    public const string PackagerFolderName = "packager";
    public const string SimplDeployFolderName = "simplDeploy";
    /// <summary>
    /// FurnitureItem strips this extension from the end of a manifest relative path to get the name
    /// of the file that is settled on disk.
    /// </summary>
    public const string SimplDeployFileExtension = ".simpl.deploy";
    public const string SimplDeployPackageSuffix = "simplDeploy-package";
    public const string SimplDeployMayorExe = "simplDeploy.Mayor.exe";
    public const string SimplDeployMayorExeConfig = "simplDeploy.Mayor.exe.config";
    public const string SimplDeployMayorLog = "simplDeploy.Mayor.log";
    public const string SimplDeployCore = "simplDeploy.Core.dll";
    public const string SimplDeployWindowsCore = "simplDeploy.Windows.Core.dll";
    public const string MicrosoftWin32RegistryDll = "Microsoft.Win32.Registry.dll";
    public const string SimplDeployPackageExe = "simplDeploy-package.exe";
    public const string SimplDeployManifestFileName = "simplDeploy-manifest.xml";
    public const string IconProviderExe = "IconProvider.exe";
    public const string AssemblyInfoRelativePath = @"Properties\AssemblyInfo.cs";
    public const string PackageTemplateProjectFolder = "simplDeploy.PackageTemplate";
    public const string PackageTemplateProjectFile = "simplDeploy.PackageTemplate.csproj";
    public const string PackageTemplateProjectZip = "simplDeploy.PackageTemplate.zip";
    /// <summary>
    /// This folder sits under a package folder and holds one subfolder per version;
    /// SimplDeployManifest builds paths as package folder, then furniture, then version, then entry
    /// point.
    /// </summary>
    public const string Furniture = "furniture";

    /// <summary>
    /// Suffix in the Windows file:stream form, naming an alternate data stream on a file.
    /// </summary>
    public const string SimplDeployAlternateDataStream = ":SIMPLDEPLOY";
    public const string SimplDeployRootUrlParameterName = "rootUrl";

    /// <summary>
    /// Zone.Identifier is the alternate data stream Windows writes on downloaded files. ReferrerUrl
    /// is one of its name=value lines, which SharedHelper.TryReadParameterFromIni can read.
    /// </summary>
    public const string ZoneIdentifierAlternateDataStream = ":Zone.Identifier";
    public const string ZoneIdentifierReferrerUrlParameterName = "ReferrerUrl";

    public const string UpdateSwitch = "/update";

    public const string FileToBeSignedPlaceholder = "[FilePathToBeSigned]";

    public static class SupportedRootUrl
    {
        public const string Http = "http://";
        public const string Https = "https://";
        /// <summary>
        /// SharedHelper.IsWellFormedUri accepts only URLs that start with one of these, compared
        /// case-sensitively, and SimplDeployManifest strips them to build its Tidy URLs.
        /// </summary>
        public static readonly IEnumerable<string> All = new string[] { Http, Https };
    }

    public class Paths
    {
        #region Legacy
        /// <summary>
        /// SigningTool returns this path when no SDK signtool is found, and its existence is not
        /// checked.
        /// </summary>
        public const string SigningToolClickOnceLegacy = @"C:\Program Files (x86)\Microsoft SDKs\ClickOnce\SignTool\signtool.exe";
        #endregion

        /// <summary>
        /// Null until SigningTool is first read; after that the search result, or the fallback,
        /// stays for the life of the process.
        /// </summary>
        private static string _signingToolCache;

        public static string SigningTool
        {
            get
            {
                // A failed search is not retried, because the fallback is cached the same way.
                if (_signingToolCache == null)
                    _signingToolCache = SigningToolFinder.TryFindLatestSignTool64(out var signTool)
                        ? signTool
                        : SigningToolClickOnceLegacy;
                return _signingToolCache;
            }
        }

        private static class SigningToolFinder
        {
            /// <summary>
            /// Looks in Program Files (x86)\Windows Kits\10\bin for subfolders whose names parse as
            /// System.Version and takes the highest. For example, with 10.0.19041.0, 10.0.22621.0
            /// and x64 present, x64 is dropped and 10.0.22621.0 wins. Returns false when the root
            /// is missing, when no name parses, or when the winner has no x64\signtool.exe; lower
            /// versions are not tried in that last case.
            /// </summary>
            public static bool TryFindLatestSignTool64(out string signTool)
            {
                signTool = null;

                var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Windows Kits", "10", "bin");
                if (!Directory.Exists(root))
                    return false;

                var candidates = Directory.GetDirectories(root)
                    .Select(dir =>
                    {
                        var version = Version.TryParse(Path.GetFileName(dir), out var v) ? v : null;
                        return new { Dir = dir, Version = version };
                    })
                    .Where(x => x.Version != null)
                    .OrderByDescending(x => x.Version)
                    .ToList();

                var best = candidates.FirstOrDefault();
                if (best == null)
                    return false;

                var candidate = Path.Combine(best.Dir, "x64", "signtool.exe");
                if (!File.Exists(candidate))
                    return false;

                signTool = candidate;
                return true;
            }
        }
    }

    public class AssemblyInfoAttributes
    {
        public const string AssemblyTitle = "AssemblyTitle";
        public const string AssemblyCompany = "AssemblyCompany";
        public const string AssemblyProduct = "AssemblyProduct";
        public const string AssemblyVersion = "AssemblyVersion";
        public const string AssemblyFileVersion = "AssemblyFileVersion";
        public const string AssemblyCopyright = "AssemblyCopyright";
        public const string Guid = "Guid";
    }

    public class ProjectFileElements
    {
        /// <summary>
        /// This attribute on the Project root element marks an SDK-style MSBuild project file.
        /// </summary>
        public const string SdkAttribute = "Sdk";
        public const string PropertyGroup = "PropertyGroup";


        public class PropertyGroupElements
        {
            /// <summary>
            /// Guid
            /// </summary>
            public const string ProjectGuid = "ProjectGuid";
            public const string AssemblyName = "AssemblyName";
            public const string ApplicationIcon = "ApplicationIcon";
            public const string OutputPath = "OutputPath";
        }

        public class SdkStylePropertyGroupElements
        {
            /// <summary>
            /// Version
            /// </summary>
            public const string AssemblyVersion = "AssemblyVersion";
            public const string Product = "Product";
            public const string Company = "Company";
        }

        public class PropertyGroupAttributes
        {
            /// <summary>
            /// PropertyGroup elements can carry this attribute, as in MSBuild
            /// configuration-specific groups.
            /// </summary>
            public const string Condition = "Condition";
        }
    }
}
