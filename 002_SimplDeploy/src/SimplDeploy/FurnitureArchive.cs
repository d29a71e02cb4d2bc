namespace SimplDeploy
{
    /// <summary>
    /// Holds the packed furniture file. Its Size is the manifest's download size.
    /// </summary>
    public class FurnitureArchive : FurnitureItem
    {
        public const string ArchiveFileName = "furniture.zip";
    }
}
