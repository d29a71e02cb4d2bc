using SimplDeploy.Xml;
using System.Xml.Serialization;

namespace SimplDeploy
{
    [XmlRoot("simplDeployDeploymentTarget")]
    public class DeploymentTarget
    {
        public const string UniversalDeploymentRootUrl = "*";
        public static string UniversalRootUrlPrefix() => UniversalDeploymentRootUrl + "/";

        public DeploymentTarget()
        {
        }

        public DeploymentTarget(string rootUrl, string destinationFolder, bool useDefaultDestinationFolder, bool isActivated, string startupArguments)
        {
            RootUrl = rootUrl;
            DestinationFolder = destinationFolder;
            UseDefaultDestinationFolder = useDefaultDestinationFolder;
            IsActivated = isActivated;
            StartupArguments = startupArguments;
        }

        public static DeploymentTarget CreateForProject(string rootUrl, string projectDefaultDestinationFolder)
        {
            return new DeploymentTarget(rootUrl, projectDefaultDestinationFolder);
        }

        /// <summary>
        /// Targets created for a project start activated, with the default-folder flag false and no
        /// startup arguments.
        /// </summary>
        private DeploymentTarget(string rootUrl, string destinationFolder)
        {
            RootUrl = rootUrl;
            DestinationFolder = destinationFolder;
            IsActivated = true; // dedault for initial creation
        }

        [XmlElement("rootUrl")]
        public string RootUrl { get; set; }

        [XmlElement("destinationFolder")]
        public string DestinationFolder { get; set; }

        /// <summary>
        /// Do not show dialog, but to directly start the app. The Destination folder is the default one
        /// </summary>
        [XmlElement("useDefaultDestinationFolder")]
        public bool UseDefaultDestinationFolder { get; set; }

        [XmlElement("isActivated")]
        public bool IsActivated { get; set; }

        [XmlElement("startupArguments")]
        public string StartupArguments { get; set; }

        public bool UniversalDeployment()
        {
            return UniversalDeployment(RootUrl);
        }

        /// <summary>
        /// The comparison with "*" is exact and case-sensitive.
        /// </summary>
        public static bool UniversalDeployment(string rootUrl) => rootUrl == UniversalDeploymentRootUrl;

        /// <summary>
        /// Identify if directory contains a universal deployment target for this package
        /// </summary>
        /// <param name="manifest">manifest of the package</param>
        public static bool UniversalDeployment(SimplDeployManifest manifest, string rootUrl)
        {
            if (UniversalDeployment(rootUrl))
            {
                return true;
            }

            // rootUrl must not be null here, because a null passes the first check and then fails
            // on StartsWith.
            if (!rootUrl.StartsWith(UniversalRootUrlPrefix()))
            {
                return false;
            }

            rootUrl = rootUrl.Substring(UniversalRootUrlPrefix().Length);

            return rootUrl.Equals(manifest.GetUriEscapedPackageFileName(), System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
