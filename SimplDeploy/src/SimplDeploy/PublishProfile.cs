using SimplDeploy.Xml.Linq;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SimplDeploy
{
    /// <summary>
    /// A publish profile (.pubxml) of an SDK-style project.
    /// </summary>
    public class PublishProfile
    {
        private readonly XDocument _document;

        private PublishProfile(string path, XDocument document)
        {
            Path = path;
            _document = document;
        }

        public string Path { get; }

        public static PublishProfile LoadFromFile(string path)
        {
            return new PublishProfile(path, XDocument.Load(path));
        }

        /// <summary>
        /// What dotnet publish needs to publish with this profile: the profile and its configuration.
        /// </summary>
        public string GetPublishParams()
        {
            var configuration = GetProperty("Configuration");
            return $"-p:PublishProfile=\"{System.IO.Path.GetFileNameWithoutExtension(Path)}\"" + (configuration.HasValue() ? $" -c {configuration}" : "");
        }

        /// <summary>
        /// The profile's publish folder, relative paths taken from the project's folder.
        /// </summary>
        public string GetOutputDir(ProjectFile projectFile)
        {
            var publishDir = GetProperty("PublishDir") ?? GetProperty("PublishUrl");
            return System.IO.Path.Combine(projectFile.ProjectDirectory, ProjectFile.ToSystemSeparator(publishDir));
        }

        private string GetProperty(string name)
        {
            return AssemblyInfoFactory.GetPropertyGroups(_document)
                .SelectMany(g => g.ElementsByLocalName(name))
                .Select(e => e.Value)
                .FirstOrDefault();
        }
    }
}
