using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace SimplDeploy
{
    /// <summary>
    /// Identifies a package across its versions: a hash of its root URL, which holds the product's
    /// package name.
    /// </summary>
    public class SimplDeployPackageIdentity
    {
        /// <summary>
        /// XmlSerializer needs this parameterless constructor.
        /// </summary>
        public SimplDeployPackageIdentity()
        {
        }

        public SimplDeployPackageIdentity(SimplDeployManifest manifest)
        {
            Hash = GetHash(manifest.RootUrl);
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the lower-cased root URL; blank where the root URL is blank.
        /// </summary>
        [XmlElement("hash")]
        public string Hash { get; set; }

        private static string GetHash(string rootUrl)
        {
            if (string.IsNullOrWhiteSpace(rootUrl)) return "";
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(rootUrl.ToLowerInvariant())).Select(b => b.ToString("x2")));
        }
    }
}
