using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace SimplDeploy.IO
{
    public static class FileExtension
    {
        public static void DeleteIfExists(string file)
        {
            if (File.Exists(file)) File.Delete(file);
        }

        /// <summary>
        /// Copies the file, creating the destination's folder and overwriting an existing file.
        /// </summary>
        public static void Copy(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination)));
            File.Copy(source, destination, true);
        }

        /// <summary>
        /// Copies the file into the folder, which is created if needed, and returns the new path.
        /// </summary>
        public static string CopyFileToFolder(this string file, string folder)
        {
            var destination = Path.Combine(folder, Path.GetFileName(file));
            Copy(file, destination);
            return destination;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the file's content, with the file's size in bytes.
        /// </summary>
        public static string GetSHA256Checksum(this string file, out long size)
        {
            using (var stream = File.OpenRead(file))
            using (var sha = SHA256.Create())
            {
                size = stream.Length;
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }
    }

    public static class DirectoryExtension
    {
        public static void DeleteIfExists(string folder)
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Leaves the folder existing and empty.
        /// </summary>
        public static void ResetDirectory(this string folder)
        {
            DeleteIfExists(folder);
            Directory.CreateDirectory(folder);
        }
    }

    public static class StreamExtension
    {
        public static byte[] ReadAllBytes(this Stream stream)
        {
            using (var memoryStream = new MemoryStream())
            {
                stream.CopyTo(memoryStream);
                return memoryStream.ToArray();
            }
        }
    }
}
