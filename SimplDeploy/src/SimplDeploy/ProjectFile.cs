using SimplDeploy.Exceptions;
using SimplDeploy.Xml.Linq;
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SimplDeploy
{
    /// <summary>
    /// A product's project file (.csproj) and the folders simplDeploy derives from it.
    /// </summary>
    public class ProjectFile
    {
        public ProjectFile(string projectFilePath)
        {
            ProjectFilePath = projectFilePath;
        }

        public string ProjectFilePath { get; }

        public string ProjectDirectory => Path.GetDirectoryName(ProjectFilePath);

        /// <summary>
        /// The output folder of the build configuration: the OutputPath of the property group whose
        /// condition names that configuration, else bin\&lt;config&gt;\.
        /// </summary>
        public string GetBinFolder(string buildConfig)
        {
            var outputPath = AssemblyInfoFactory.GetPropertyGroups(XDocument.Load(ProjectFilePath))
                .Where(g => ((string)g.Attribute(Constants.ProjectFileElements.PropertyGroupAttributes.Condition) ?? "").Contains("'" + buildConfig + "|"))
                .SelectMany(g => g.ElementsByLocalName(Constants.ProjectFileElements.PropertyGroupElements.OutputPath))
                .Select(e => e.Value)
                .FirstOrDefault() ?? @"bin\" + buildConfig + @"\";

            return Path.Combine(ProjectDirectory, ToSystemSeparator(outputPath));
        }

        public string GetProjectSimplDeployFolder()
        {
            return Path.Combine(ProjectDirectory, Constants.SimplDeployFolderName);
        }

        public string GetDefaultDestinationFolder()
        {
            return Path.Combine(GetProjectSimplDeployFolder(), Constants.PackagesFolderName);
        }

        /// <summary>
        /// Throws when the destination is the project's folder or its simplDeploy folder, which
        /// resetting or filling the destination would spoil.
        /// </summary>
        /// <exception cref="SimplDeployException"></exception>
        public void EnsureDestinationFolderDoesNotConflictWithProject(string destinationFolder)
        {
            var destination = NormalizeFolder(destinationFolder);
            if (destination == NormalizeFolder(ProjectDirectory) || destination == NormalizeFolder(GetProjectSimplDeployFolder()))
                throw new SimplDeployException($"Destination folder '{destinationFolder}' conflicts with the project folder '{ProjectDirectory}'.");
        }

        public override string ToString()
        {
            return ProjectFilePath;
        }

        /// <summary>
        /// Project files are written with Windows separators; they are read as the running system's.
        /// </summary>
        internal static string ToSystemSeparator(string path)
        {
            return path.Replace('\\', Path.DirectorySeparatorChar);
        }

        private static string NormalizeFolder(string folder)
        {
            return Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).ToLowerInvariant();
        }
    }
}
