using SimplDeploy.Collections.Generic;
using SimplDeploy.IO;
using SimplDeploy.RegEdit;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

namespace SimplDeploy
{
    [XmlRoot("simplDeployManifest")]
    public class SimplDeployManifest
    {
        /// <summary>
        /// Holds RootUrl after PrepareRootUrl has run on it.
        /// </summary>
        private string _rootUrl;

        /// <summary>
        /// Required for serialization
        /// </summary>
        private SimplDeployManifest()
        {
        }

        public SimplDeployManifest(
            string product,
            string publisher,
            string rootUrl,
            string version,
            bool quietMayor,
            bool inAppUpdate,
            string startupArguments,
            bool customUninstallEnabled,
            string uninstallArgs)
        {
            Product = product;
            Publisher = publisher;
            // Product is assigned first because preparing the URL reads it. The setter prepares
            // the URL again, which leaves an already fixed URL unchanged.
            RootUrl = PrepareRootUrl(rootUrl);
            Version = version;
            QuietMayor = quietMayor;
            InAppUpdate = inAppUpdate;
            StartupArguments = startupArguments;
            CustomUninstallEnabled = customUninstallEnabled;
            UninstallArgs = uninstallArgs;
        }

        public static SimplDeployManifest LoadFromXml(string path)
        {
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                return GetSerializer().Deserialize(reader) as SimplDeployManifest;
            }
        }

        public void SaveToXml(string path)
        {
            // FileMode.Create overwrites an existing manifest.
            using (FileStream writer = new FileStream(path, FileMode.Create))
            {
                GetSerializer().Serialize(writer, this);
            }
        }

        private string PrepareRootUrl(string rootUrl)
        {
            // Null or empty URLs are stored as they are, without validation.
            if (string.IsNullOrEmpty(rootUrl)) return rootUrl;
            return ValidateUrl(FixRootUrl(rootUrl));
        }

        [XmlElement("furniture")]
        public List<FurnitureItem> Furniture { get; set; } = new List<FurnitureItem>();

        public UninstallInfo GetUninstallInfo()
        {
            // Returns null when the identity has no hash, so callers must handle a missing entry.
            if (string.IsNullOrWhiteSpace(PackageIdentity?.Hash)) return null;

            return new UninstallInfo
            {
                Identity = "simplDeploy-package:" + PackageIdentity.Hash,
                Publisher = Publisher,
                DisplayName = Product,
                DisplayVersion = Version,
                DisplayIcon = GetEntryPointPath(),
                Comments = GetDescription(),
                InstallLocation = GetPackageFolder(),
                NoModify = true,
                NoRepair = true,
                SizeInKiloBytes = GetExtractedSizeInBytes() / 1024,
                HelpAndSupportLink = RootUrlWithoutPackageName,
                UpdateUrl = RootUrl,
                UninstallString = GetPackagePath() + " /u"
            };
        }

        public string GetPackageFolder()
        {
            return PathMonkey.GetPackageFolder(this);
        }

        public string GetFurnitureFolder()
        {
            return Path.Combine(GetPackageFolder(), Constants.Furniture);
        }

        public string GetFurnitureVersionFolder()
        {
            return Path.Combine(GetFurnitureFolder(), Version);
        }

        public string GetEntryPointPath()
        {
            return Path.Combine(GetFurnitureVersionFolder(), EntryPoint);
        }

        public string GetEntryPointShortcutPath()
        {
            return GetShortcutPath(GetFurnitureVersionFolder());
        }

        /// <summary>
        /// When startup arguments are set, the .lnk shortcut in the version folder is returned
        /// instead of the entry point.
        /// </summary>
        public string GetExecutablePath()
        {
            if (!HasStartupArguments)
            {
                return GetEntryPointPath();
            }
            else
            {
                return GetEntryPointShortcutPath();
            }
        }

        public string GetShortcutPath(string folder)
        {
            // Product is made safe for the file system first, so My/App gives My!App.lnk.
            return Path.Combine(folder, StringExtensions.EscapeNameForFileSystem(Product) + ".lnk");
        }

        public string GetMayorPath()
        {
            return Path.Combine(GetPackageFolder(), Constants.SimplDeployMayorExe);
        }

        public string GetMayorPathWithEnvironmentVariable()
        {
            return PathMonkey.ReplaceSimplDeployRootFolderWithEnvironmentVariable(GetMayorPath());
        }

        /// <summary>
        /// Icon path is relative to exe
        /// </summary>
        public string GetIconPathWithEnvironmentVariable()
        {
            return PathMonkey.ReplaceSimplDeployRootFolderWithEnvironmentVariable(GetExeForIconPath());
        }

        public string GetExeForIconPath()
        {
            return Path.Combine(GetPackageFolder(), Constants.IconProviderExe);
        }

        public string GetManifestPath()
        {
            return Path.Combine(GetPackageFolder(), Constants.SimplDeployManifestFileName);
        }

        public string GetPackagePath()
        {
            return Path.Combine(GetPackageFolder(), Constants.SimplDeployPackageExe);
        }

        public string GetDescription()
        {
            return "simplDeploy package for <" + Product + "> with roots at <" + RootUrl + ">";
        }

        public string GetPackageName() => Product + "." + Constants.SimplDeployPackageSuffix;

        /// <summary>
        /// Size of extraced package in Bytes or -1 if <see cref="Furniture"/> is null
        /// </summary>
        public long GetExtractedSizeInBytes()
        {
            // Sums the sizes recorded in the manifest, not the sizes of the files on disk.
            return (Furniture == null) ? -1 : Furniture.Sum(i => i.Size);
        }

        public long GetDownloadSizeInBytes()
        {
            // FurnitureArchive must be set, or this throws.
            return FurnitureArchive.Size;
        }

        private string FixRootUrl(string rootUrl)
        {
            var exeFile = GetUriEscapedPackageFileName();
            if (rootUrl.ToLower().EndsWith(exeFile.ToLower())) return rootUrl;
            if (!rootUrl.EndsWith("/")) rootUrl = rootUrl + "/";
            return rootUrl + exeFile;
        }

        public string GetUriEscapedPackageFileName()
        {
            return Uri.EscapeUriString(GetPackageFileName());
        }

        private string GetPackageFileName()
        {
            return StringExtensions.EscapeNameForFileSystem(GetPackageName()) + ".exe";
        }

        private static XmlSerializer GetSerializer()
        {
            return new XmlSerializer(typeof(SimplDeployManifest));
        }

        private string ValidateUrl(string url)
        {
            if (DeploymentTarget.UniversalDeployment(this, url))
            {
                return url;
            }

            if (!SharedHelper.IsWellFormedUri(url))
            {
                throw new Exceptions.SimplDeployException($"Url '{url}' is not well formed.");
            }

            return url;
        }

        private string RemoveProtocolFromUrl(string url)
        {
            Constants.SupportedRootUrl.All.Do(p => url = url.Replace(p, ""));
            return url;
        }

        public bool HasUniversalRootUrl()
        {
            // RootUrl must not be null here.
            return RootUrl.StartsWith(UniversalRootUrl());
        }

        private static string UniversalRootUrl()
        {
            return DeploymentTarget.UniversalRootUrlPrefix();
        }

        public void ReplaceUniversalRootUrl(string rootUrl)
        {
            if (!HasUniversalRootUrl())
            {
                throw new Exception($"RootUrl is not universal ({RootUrl})");
            }

            var appendRootUrl = RootUrl.Substring(UniversalRootUrl().Length);

            RootUrl = rootUrl.AppendSlashIfNotExists() + appendRootUrl;
        }

        [XmlElement("roduct")]
        public string Product { get; set; }

        [XmlElement("publisher")]
        public string Publisher { get; set; }

        [XmlElement("rootUrl")]
        public string RootUrl
        {
            get
            {
                return _rootUrl;
            }
            set
            {
                _rootUrl = PrepareRootUrl(value);
            }
        }

        public string RootUrlWithoutPackageName
        {
            get
            {
                if (!(RootUrl?.Contains("/") ?? false)) return RootUrl;
                return RootUrl.Substring(0, RootUrl.LastIndexOf('/'));
            }
        }

        public string RootUrlWithoutPackageNameTidy
        {
            get
            {
                return RemoveProtocolFromUrl(RootUrlWithoutPackageName);
            }
        }

        public string RootUrlWithoutPackageNameTidyUI
        {
            get
            {
                // Unescapes the URL for display, so %20 shows as a space.
                return Uri.UnescapeDataString(RootUrlWithoutPackageNameTidy);
            }
        }

        public string RootUrlTidy
        {
            get
            {
                return RemoveProtocolFromUrl(RootUrl);
            }
        }

        public string RootUrlTidyUI
        {
            get
            {
                return Uri.UnescapeDataString(RootUrlTidy);
            }
        }

        [XmlElement("version")]
        public string Version { get; set; }

        [XmlElement("packageIdentity")]
        public SimplDeployPackageIdentity PackageIdentity
        {
            get
            {
                // Each read computes a new identity from this manifest, and the setter drops any
                // value read from XML.
                return new SimplDeployPackageIdentity(this);
            }

            set
            {
                //ingore
            }
        }

        [XmlElement("entryPoint")]
        public string EntryPoint { get; set; }

        [XmlElement("quietMayor")]
        public bool QuietMayor { get; set; }

        [XmlElement("inAppUpdate")]
        public bool InAppUpdate { get; set; }

        /// <summary>
        /// Relative path of the icon file to use
        /// </summary>
        [XmlElement("icon")]
        public string Icon { get; set; }

        /// <summary>
        /// Arguments that are only whitespace count as none.
        /// </summary>
        public bool HasStartupArguments => !string.IsNullOrWhiteSpace(StartupArguments);

        [XmlElement("startupArguments")]
        public string StartupArguments { get; set; }

        [XmlElement("customUninstallEnabled")]
        public bool CustomUninstallEnabled { get; set; }

        [XmlElement("uninstallArgs")]
        public string UninstallArgs { get; set; }

        [XmlElement("furnitureArchive")]
        public FurnitureArchive FurnitureArchive { get; set; }
    }
}
