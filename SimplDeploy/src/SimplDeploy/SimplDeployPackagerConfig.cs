using SimplDeploy.Collections.Generic;
using SimplDeploy.Exceptions;
using SimplDeploy.Security.Cryptography;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace SimplDeploy
{
    [XmlRoot("simplDeployPackagerConfig")]
    public class SimplDeployPackagerConfig
    {
        public const string FileName = "simplDeploy-packager.config";
        public const string BuildConfigRelease = "Release";
        public const string BuildConfigDebug = "Debug";
        private const string DefaultTimeStampServerUrl = "http://timestamp.sectigo.com";

        private const string CipherKey = "CERTIFICATE_PASSWORD_KEY_PLACEHOLDER";

        [XmlElement("sdkStyleProjectProperties")]
        public SdkStyleProjectProperties SdkStyleProjectProperties { get; set; } = new SdkStyleProjectProperties();

        /// <summary>
        /// The build config or publish folder name provided in <see cref="SdkStyleProjectProperties"/> if <see cref="SdkStyleProject"/> is <see langword="true"/>.
        /// <br/>
        /// Use this to retrieve build config to determine the path to build result directory.
        /// </summary>
        public string BuildConfigOrFolderProfile => SdkStyleProject ? SdkStyleProjectProperties.FolderPublishProfileName : BuildConfig;

        [XmlElement("buildConfig")]
        public string BuildConfig { get; set; }

        [XmlElement("projectFile")]
        public string ProjectFile { get; set; }

        [XmlElement("product")]
        public string Product { get; set; }

        [XmlElement("publisher")]
        public string Publisher { get; set; }

        [XmlElement("version")]
        public string Version { get; set; }

        [XmlElement("entryPoint")]
        public string EntryPoint { get; set; }

        [XmlElement("deploymentTargets")]
        public List<DeploymentTarget> DeploymentTargets { get; set; } = new List<DeploymentTarget>();

        [XmlElement("quietMayor")]
        public bool QuietMayor { get; set; }

        [XmlElement("inAppUpdate")]
        public bool InAppUpdate { get; set; }

        [XmlElement("StartupArgumentsEnabled")]
        public bool StartupArgumentsEnabled { get; set; }

        [XmlElement("shipPdb")]
        public bool ShipPdb { get; set; }

        [XmlElement("signPackageEnabled")]
        public bool SignPackageEnabled { get; set; }

        [XmlElement("certificatePath")]
        public string CertificatePath { get; set; }

        [XmlElement("savePassword")]
        public bool SavePassword { get; set; }

        [XmlIgnore]
        public string CertificatePassword { get; set; }

        [XmlElement("timeStampServerUrl")]
        public string TimeStampServerUrl { get; set; }

        /// <summary>
        /// Setter used by serializer, users can also use this during object initializer
        /// </summary>
        [XmlElement("certificatePasswordEncrypted")]
        public string CertificatePasswordEncrypted
        {
            get;
            set;
        }

        [XmlElement("customUninstallProcedureEnabled")]
        public bool CustomUninstallProcedureEnabled { get; set; }

        [XmlElement("uninstallArgs")]
        public string UninstallArgs { get; set; }

        [XmlElement("sdkStyleProject")]
        public bool SdkStyleProject { get; set; }

        public static readonly string[] DefaultBuildConfigs = new string[] { BuildConfigDebug, BuildConfigRelease };

        /// <summary>
        /// Loads an <see cref="SimplDeployPackagerConfig"/> starting from values from a project file
        /// </summary>
        /// <param name="projectFilePath"></param>
        /// <param name="buildConfig"></param>
        /// <returns></returns>
        public static SimplDeployPackagerConfig LoadFromProject(string projectFilePath, string buildConfig)
        {
            var factory = GetFactory(projectFilePath);

            if (factory.IsSdkStyleProject())
            {
                return LoadForSdkStyleCsProject(buildConfig, factory);
            }
            else
            {
                return LoadForNetFrameworkProject(buildConfig, factory);
            }
        }

        /// <summary>
        /// Whether there's compatible support to parse the given project file with this tool
        /// </summary>
        /// <param name="projectFilePath"></param>
        /// <returns></returns>
        public static bool ProjectFileIsFullySupported(string projectFilePath)
        {
            return GetFactory(projectFilePath).ProjectFileIsFullySupported();
        }

        private AssemblyInfoFactory GetFactory()
        {
            return GetFactory(ProjectFile);
        }

        private static AssemblyInfoFactory GetFactory(string projectFilePath)
        {
            return new AssemblyInfoFactory(new ProjectFile(projectFilePath));
        }

        /// <summary>
        /// Load config for .NET Framework project
        /// </summary>
        /// <param name="buildConfig"></param>
        /// <param name="factory"></param>
        /// <returns></returns>
        private static SimplDeployPackagerConfig LoadForNetFrameworkProject(string buildConfig, AssemblyInfoFactory factory)
        {
            string[] assemblyInfoLines = factory.ProjectIsFullySupportedFrameworkProject() ? factory.GetAssemblyLines().ToArr() : new string[] { };

            var publisher = factory.GetAssemblyInfo(assemblyInfoLines, Constants.AssemblyInfoAttributes.AssemblyCompany);
            var product = factory.GetAssemblyInfo(assemblyInfoLines, Constants.AssemblyInfoAttributes.AssemblyProduct);
            var version = factory.GetAssemblyInfo(assemblyInfoLines, Constants.AssemblyInfoAttributes.AssemblyVersion);
            var entryPoint = factory.TryPredictAssemblyEntryPoint();

            return new SimplDeployPackagerConfig(
                buildConfigOrFolderProfile: buildConfig,
                projectFile: factory.ProjectFile.ProjectFilePath,
                product: product,
                publisher: publisher,
               version: version,
                entryPoint: entryPoint,
                quietMayor: false,
                inAppUpdate: false,
                startupArgumentsEnabled: false,
                shipPdb: false,
                signPackageEnabled: false,
                certificatePath: null,
                certificatePassword: null,
                false,
                timeStampServerUrl: null,
                customUninstallProcedureEnabled: false,
                uninstallArgs: null,
                sdkStyleProject: false,
                DeploymentTarget.CreateForProject("", factory.ProjectFile.GetDefaultDestinationFolder())
                );
        }

        /// <summary>
        /// Load config for project that follows SDK-style csproj specifications
        /// </summary>
        /// <param name="buildConfig"></param>
        /// <param name="factory"></param>
        /// <returns></returns>
        private static SimplDeployPackagerConfig LoadForSdkStyleCsProject(string buildConfig, AssemblyInfoFactory factory)
        {
            var entryPoint = factory.TryPredictAssemblyEntryPoint();
            factory.LoadSdkProjectInfos(out string version, out string publisher, out string product);

            return new SimplDeployPackagerConfig(
                buildConfigOrFolderProfile: buildConfig,
                projectFile: factory.ProjectFile.ProjectFilePath,
                product: product,
                publisher: publisher,
                version: version,
                entryPoint: entryPoint,
                quietMayor: false,
                inAppUpdate: false,
                startupArgumentsEnabled: false,
                shipPdb: false,
                signPackageEnabled: false,
                certificatePath: null,
                certificatePassword: null,
                false,
                timeStampServerUrl: null,
                customUninstallProcedureEnabled: false,
                uninstallArgs: null,
                sdkStyleProject: true,
                DeploymentTarget.CreateForProject("", factory.ProjectFile.GetDefaultDestinationFolder())
                );
        }

        /// <summary>
        /// Creates an instance for serialization
        /// </summary>
        public SimplDeployPackagerConfig()
        {

        }

        /// <summary>
        /// Creates an instance with the given values and deployment targets
        /// </summary>
        /// <param name="buildConfigOrFolderProfile"></param>
        /// <param name="projectFile"></param>
        /// <param name="product"></param>
        /// <param name="publisher"></param>
        /// <param name="version"></param>
        /// <param name="entryPoint"></param>
        /// <param name="quietMayor"></param>
        /// <param name="inAppUpdate"></param>
        /// <param name="startupArgumentsEnabled"></param>
        /// <param name="shipPdb"></param>
        /// <param name="signPackageEnabled"></param>
        /// <param name="certificatePath"></param>
        /// <param name="certificatePassword"></param>
        /// <param name="savePassword"></param>
        /// <param name="timeStampServerUrl"></param>
        /// <param name="customUninstallProcedureEnabled"></param>
        /// <param name="uninstallArgs"></param>
        /// <param name="sdkStyleProject"></param>
        /// <param name="deploymentTargets">Deployment targets as params</param>
        public SimplDeployPackagerConfig(string buildConfigOrFolderProfile, string projectFile, string product, string publisher, string version, string entryPoint, bool quietMayor, bool inAppUpdate, bool startupArgumentsEnabled, bool shipPdb, bool signPackageEnabled, string certificatePath, string certificatePassword, bool savePassword, string timeStampServerUrl, bool customUninstallProcedureEnabled, string uninstallArgs, bool sdkStyleProject, params DeploymentTarget[] deploymentTargets)
        {
            BuildConfig = sdkStyleProject ? "" : buildConfigOrFolderProfile;
            ProjectFile = projectFile;
            Product = product;
            Publisher = publisher;
            Version = version;
            EntryPoint = entryPoint;
            QuietMayor = quietMayor;
            InAppUpdate = inAppUpdate;
            StartupArgumentsEnabled = startupArgumentsEnabled;
            ShipPdb = shipPdb;
            SignPackageEnabled = signPackageEnabled;
            CertificatePath = certificatePath;
            CertificatePassword = certificatePassword;
            TimeStampServerUrl = timeStampServerUrl;
            SavePassword = savePassword;

            if (SavePassword)
            {
                CertificatePasswordEncrypted =
                    StringCipher.Encrypt(
                        CertificatePassword, CipherKey);
            }

            CustomUninstallProcedureEnabled = customUninstallProcedureEnabled;
            UninstallArgs = uninstallArgs;
            SdkStyleProject = sdkStyleProject;

            SdkStyleProjectProperties = new SdkStyleProjectProperties()
            {
                FolderPublishProfileName = !sdkStyleProject ? "" : buildConfigOrFolderProfile,
            };

            DeploymentTargets.AddRange(deploymentTargets);
        }

        /// <summary>
        /// Parses an XML serialized <see cref="SimplDeployPackagerConfig"/> from a file path.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        /// <exception cref="SimplDeployPackagerConfigIsInvalidException"></exception>
        public static SimplDeployPackagerConfig LoadFromXml(string path)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
                {
                    var config = GetSerializer().Deserialize(stream) as SimplDeployPackagerConfig;

                    if (config?.SavePassword == true && !string.IsNullOrWhiteSpace(config.CertificatePasswordEncrypted))
                    {
                        config.CertificatePassword =
                            StringCipher.Decrypt(config.CertificatePasswordEncrypted, CipherKey);
                    }

                    if (config != null && config.TimeStampServerUrl == null)
                    {
                        // for sake of backwards compatibility
                        config.TimeStampServerUrl = DefaultTimeStampServerUrl;
                    }

                    return config;
                }
            }
            catch (Exception ex)
            {
                throw new SimplDeployPackagerConfigIsInvalidException(path, ex);
            }
        }

        /// <summary>
        /// Saves current instance to an XML file by overwriting <paramref name="path"/> which is located on file system.
        /// </summary>
        /// <param name="path"></param>
        public void SaveToXml(string path)
        {
            using (var stream = new FileStream(path, FileMode.Create))
            {
                GetSerializer().Serialize(stream, this);
            }
        }

        /// <summary>
        /// If the project file isn't set yet, this method will set it. 
        /// If set, this method does not modify it.
        /// Use this to assure the <see cref="ProjectFile"/> is set.
        /// </summary>
        /// <param name="projectFile"></param>
        /// <returns></returns>
        public SimplDeployPackagerConfig EnsureProjectFileIsSet(string projectFile)
        {
            if (string.IsNullOrWhiteSpace(ProjectFile))
            {
                ProjectFile = projectFile;
                return this;
            }

            return this;
        }

        /// <summary>
        /// Gets the serializer for this object
        /// </summary>
        /// <returns></returns>
        static XmlSerializer GetSerializer()
        {
            return new XmlSerializer(typeof(SimplDeployPackagerConfig));
        }

        public static bool TryLoadFromXml(string configPath, out SimplDeployPackagerConfig config)
        {
            try
            {
                config = LoadFromXml(configPath);
                return true;
            }
            catch { config = null; return false; }
        }

        /// <summary>
        /// Gets an enumerable of publish profiles in the directory of this current project.
        /// </summary>
        public IEnumerable<string> GetFilePublishProfiles() => GetFactory().GetFilePublishProfileNames();

        /// <summary>
        /// This code assumes you are sure that the <see cref="SdkStyleProjectProperties"/> folder profile is valid and that project file has the profile
        /// <br/>
        /// Gets the Xml path to your sdk-style .NET project file which is currently used as target application
        /// </summary>
        /// <returns></returns>
        /// <exception cref="SimplDeployException"></exception>
        public string GetPublishProfilePath()
        {
            EnsurePublishProfile();
            return GetFactory().GetPublishProfilePath(SdkStyleProjectProperties.FolderPublishProfileName);
        }

        /// <summary>
        /// Ensures the Publish profile is set for Sdk-style projects.
        /// </summary>
        /// <exception cref="SimplDeployException"></exception>
        private void EnsurePublishProfile()
        {
            if (SdkStyleProject && SdkStyleProjectProperties.FolderPublishProfileName.HasValue()) return;
            throw new SimplDeployException("Has no Publish Profile", null);
        }

        /// <summary>
        /// This code assumes you are sure that the <see cref="SdkStyleProjectProperties"/> folder profile is valid and that project file has the profile
        /// <br/>
        /// Gets current .XXXProj file's publish profile
        /// </summary>
        /// <returns></returns>
        public PublishProfile GetPublishProfile()
        {
            // Usually does not have a publish profile if not using sdk-style cs project
            return PublishProfile.LoadFromFile(GetPublishProfilePath());
        }

        public bool ProductInfosAreEqual(SimplDeployPackagerConfig toCompare)
        {
            static bool valuesAreEqual(string prop, string propValueInThis, string propValueInOther)
            {
                // an empty value here does not match a set value in the other instance
                if (string.IsNullOrWhiteSpace(propValueInThis) && !string.IsNullOrWhiteSpace(propValueInOther)) return false;

                // whitespace-insensitive value
                propValueInThis = propValueInThis?.Trim();
                propValueInOther = propValueInOther?.Trim();

                if (propValueInThis != propValueInOther) return false;
                else return true;
            }

            if (toCompare == null) throw new ArgumentNullException(nameof(toCompare));
            // null-safety
            if (!valuesAreEqual(nameof(toCompare.Product), Product, toCompare.Product)) return false;
            if (!valuesAreEqual(nameof(toCompare.Version), Version, toCompare.Version)) return false;
            if (!valuesAreEqual(nameof(toCompare.Publisher), Publisher, toCompare.Publisher)) return false;

            return true;
        }

        /// <summary>
        /// Whether there's compatible support to parse the project file with this tool
        /// </summary>
        /// <returns></returns>
        public bool ProjectFileIsFullySupported()
        {
            return GetFactory().ProjectFileIsFullySupported();
        }
    }
}
