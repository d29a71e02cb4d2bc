using SimplDeploy.Exceptions;
using SimplDeploy.IO;
using System;
using System.IO;
using System.Xml.Serialization;

namespace SimplDeploy
{
    [XmlRoot("furnitureItem")]
    public class FurnitureItem
    {
        protected FurnitureItem()
        {

        }

        public FurnitureItem(string relativePath, string checkSum, long size)
        {
            // Backslashes become forward slashes before escaping, so "bin\My App.exe" is stored as
            // "bin/My%20App.exe". Blank paths stay unchanged.
            relativePath = (string.IsNullOrWhiteSpace(relativePath)) ? relativePath : Uri.EscapeUriString(relativePath.Replace(@"\", "/"));
            RelativePath = relativePath;
            CheckSum = checkSum;
            Size = size;
        }

        /// <summary>
        /// An item for a file under the project's simplDeploy folder, with the path relative to that
        /// folder (so it starts with the version), its checksum and its size.
        /// </summary>
        public static FurnitureItem CreateForPublishing(ProjectFile projectFile, string file)
        {
            return new FurnitureItem(GetRelativePathForPublishing(projectFile, file), file.GetSHA256Checksum(out var size), size);
        }

        protected static string GetRelativePathForPublishing(ProjectFile projectFile, string file)
        {
            return Path.GetFullPath(file).Substring(Path.GetFullPath(projectFile.GetProjectSimplDeployFolder()).Length + 1);
        }

        /// <summary>
        /// Ensures the settled furniture Itemnis settled as expected by manifest
        /// </summary>
        /// <param name="manifest"></param>
        /// <exception cref="SimpleDeployMayorException"></exception>
        public void EnsureCorrectSettling(SimplDeployManifest manifest)
        {
            // Checks run in the order existence, checksum, size, and the first failure throws.
            var fileName = Path.Combine(manifest.GetFurnitureVersionFolder(), GetRelativePathWithoutVersionDecoded(manifest));
            if (!File.Exists(fileName))
            {
                throw new SimpleDeployMayorException($"File '{fileName}' defined in manifest ({RelativePath}) has not been found.");
            }

            var checkSum = fileName.GetSHA256Checksum(out long size);
            // Compared as exact strings, so a checksum differing only in letter case fails.
            if (checkSum != CheckSum)
            {
                throw new SimpleDeployMayorException($"Checksum defined in manifest ({CheckSum}) does not match checksum of settled file ({checkSum}) '{fileName}'.");
            }

            if (size != Size)
            {
                throw new SimpleDeployMayorException($"Size defined in manifest ({Size} bytes) does not match size of settled file ({size} bytes) '{fileName}'.");
            }
        }

        /// <summary>
        /// Returns the relativePath in file system that matches the settled FurnitureItem, without the usual hash prefix
        /// </summary>
        public string GetRelativePathWithoutVersionDecoded(SimplDeployManifest manifest)
        {
            // Drops Version plus one separator: with Version "1.2", "1.2/bin/a.dll.simpl.deploy"
            // becomes "bin/a.dll". A path shorter than that throws ArgumentOutOfRangeException.
            var relativePath = RelativePath?.Substring(manifest.Version.Length + 1);

            if (relativePath?.EndsWith(Constants.SimplDeployFileExtension) == true)
                relativePath = relativePath.Substring(0, relativePath.Length - Constants.SimplDeployFileExtension.Length);

            return relativePath == null ? null : Uri.UnescapeDataString(relativePath);
        }

        [XmlElement("relativePath")]
        public string RelativePath { get; set; }

        [XmlElement("checkSum")]
        public string CheckSum { get; set; }

        [XmlElement("size")]
        public long Size { get; set; }
    }
}
