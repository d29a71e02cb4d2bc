/*
 * Builds the manifest entry for the package's furniture.zip the same way FurnitureItem builds its
 * entries. The path relative to the project's simplDeploy folder gets forward slashes and URI
 * escaping, and the SHA-256 checksum and size are read from the file.
 */
using SimplDeploy.IO;

namespace SimplDeploy
{
    public class FurnitureArchive : FurnitureItem
    {
        public const string ArchiveFileName = "furniture.zip";

        public FurnitureArchive()
        {
        }

        private FurnitureArchive(string relativePath, string checkSum, long size) : base(relativePath, checkSum, size)
        {
        }

        /// <summary>
        /// The archive's entry for the manifest, as <see cref="FurnitureItem.CreateForPublishing"/> makes it.
        /// </summary>
        public static FurnitureArchive CreateArchiveForPublishing(ProjectFile projectFile, string file)
        {
            return new FurnitureArchive(GetRelativePathForPublishing(projectFile, file), file.GetSHA256Checksum(out var size), size);
        }
    }
}
