using System.Xml.Serialization;

namespace SimplDeploy
{
    /// <summary>
    /// Settings for SDK-style projects, read and written through XmlSerializer.
    /// </summary>
    [XmlRoot("simplDeploySdkStyleProjectProperties")]
    public class SdkStyleProjectProperties
    {
        /// <summary>
        /// Publish profiles that will be used to filter the publish output.
        /// </summary>
        [XmlElement("folderPublishProfileName")]
        public string FolderPublishProfileName { get; set; }
    }
}
