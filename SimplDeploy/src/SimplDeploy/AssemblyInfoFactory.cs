/*
 * Reads a product's details from an MSBuild project file and its assembly info source, and
 * rewrites attributes in that source. Each query reloads the project file from disk through
 * LoadProject, so nothing is cached between calls. Property lookups take the first non-empty value
 * across all PropertyGroup elements in document order. Reading and rewriting attributes share one
 * regex, so a line counts as an attribute only when it is written on one line with a single string
 * literal argument.
 */
using SimplDeploy.Xml.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Elements = Constants.ProjectFileElements.PropertyGroupElements;
using SdkElements = Constants.ProjectFileElements.SdkStylePropertyGroupElements;
using Attributes = Constants.AssemblyInfoAttributes;

namespace SimplDeploy
{
    /// <summary>
    /// Reads a product's details from its project file and Properties\AssemblyInfo.cs, and writes
    /// them into the package template's assembly info.
    /// </summary>
    public class AssemblyInfoFactory
    {
        private const string PublishProfilesFolder = @"Properties\PublishProfiles";

        public AssemblyInfoFactory(ProjectFile projectFile)
        {
            ProjectFile = projectFile;
        }

        public ProjectFile ProjectFile { get; }

        /// <summary>
        /// SDK-style project files name their SDK on the root element.
        /// </summary>
        public bool IsSdkStyleProject()
        {
            return LoadProject().Root?.Attribute(Constants.ProjectFileElements.SdkAttribute) != null;
        }

        public bool ProjectFileIsFullySupported()
        {
            return IsSdkStyleProject() || ProjectIsFullySupportedFrameworkProject();
        }

        /// <summary>
        /// A classic project is fully supported when it has a Properties\AssemblyInfo.cs.
        /// </summary>
        public bool ProjectIsFullySupportedFrameworkProject()
        {
            // SDK-style projects never count here, even when they also have an AssemblyInfo.cs.
            return !IsSdkStyleProject() && File.Exists(GetAssemblyInfoPath());
        }

        public IEnumerable<string> GetAssemblyLines()
        {
            return File.ReadAllLines(GetAssemblyInfoPath());
        }

        /// <summary>
        /// The value of an attribute written as [assembly: Attribute("value")], or null.
        /// </summary>
        public string GetAssemblyInfo(IEnumerable<string> assemblyInfoLines, string attribute)
        {
            // The first matching line wins. An empty literal gives an empty string; null comes
            // back only when no line matches.
            return assemblyInfoLines
                .Select(l => GetAttributeRegex(attribute).Match(l))
                .FirstOrDefault(m => m.Success)?.Groups["value"].Value;
        }

        /// <summary>
        /// The assembly name, or the project file's name, with the extension its output type gives.
        /// </summary>
        public string TryPredictAssemblyEntryPoint()
        {
            var propertyGroups = GetPropertyGroups(LoadProject()).ToArray();
            // A group without AssemblyName yields null, and FirstOrDefault skips names that
            // HasValue rejects. For example, Foo.csproj with no AssemblyName gives Foo.exe for
            // OutputType WinExe and Foo.dll for Library or a missing OutputType.
            var assemblyName = propertyGroups.Select(g => TryGetAssemblyName(g, out var e) ? e.Value : null).FirstOrDefault(n => n.HasValue())
                               ?? Path.GetFileNameWithoutExtension(ProjectFile.ProjectFilePath);
            var outputType = GetValue(propertyGroups, "OutputType") ?? "";
            // OutputType is compared case-insensitively, so "winexe" also counts as an exe.
            var isExe = outputType.Equals("Exe", StringComparison.OrdinalIgnoreCase) || outputType.Equals("WinExe", StringComparison.OrdinalIgnoreCase);
            return assemblyName + (isExe ? ".exe" : ".dll");
        }

        public void LoadSdkProjectInfos(out string version, out string publisher, out string product)
        {
            var propertyGroups = GetPropertyGroups(LoadProject()).ToArray();
            // Each out value is null when no property group sets it.
            version = GetValue(propertyGroups, SdkElements.AssemblyVersion);
            publisher = GetValue(propertyGroups, SdkElements.Company);
            product = GetValue(propertyGroups, SdkElements.Product);
        }

        /// <summary>
        /// Names of the project's publish profiles that publish to a folder.
        /// </summary>
        public IEnumerable<string> GetFilePublishProfileNames()
        {
            var folder = Path.Combine(ProjectFile.ProjectDirectory, ProjectFile.ToSystemSeparator(PublishProfilesFolder));
            // A project without a publish profiles folder has no profiles rather than an error.
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();

            // A profile counts when either PublishProtocol or WebPublishMethod is exactly
            // "FileSystem", compared case-sensitively. Each .pubxml is loaded in full, so a
            // malformed one throws here.
            return Directory.GetFiles(folder, "*.pubxml")
                .Where(f => new[] { "PublishProtocol", "WebPublishMethod" }.Any(n => GetValue(GetPropertyGroups(XDocument.Load(f)), n) == "FileSystem"))
                .Select(Path.GetFileNameWithoutExtension)
                .ToArray();
        }

        public string GetPublishProfilePath(string publishProfileName)
        {
            return Path.Combine(ProjectFile.ProjectDirectory, ProjectFile.ToSystemSeparator(PublishProfilesFolder), publishProfileName + ".pubxml");
        }

        /// <summary>
        /// Writes the package's identity into the project's assembly info: title, company, product,
        /// copyright, GUID, and the manifest's version as assembly and file version.
        /// </summary>
        public void UpdateAssemblyInfo(Guid guid, SimplDeployManifest manifest)
        {
            // Keys are attribute names matched against each line; attributes missing from the file
            // are not added.
            var values = new Dictionary<string, string>
            {
                [Attributes.AssemblyTitle] = manifest.Product,
                [Attributes.AssemblyCompany] = manifest.Publisher,
                [Attributes.AssemblyProduct] = manifest.Product,
                [Attributes.AssemblyCopyright] = "Copyright © " + manifest.Publisher,
                [Attributes.Guid] = guid.ToString(),
                [Attributes.AssemblyVersion] = manifest.Version,
                [Attributes.AssemblyFileVersion] = manifest.Version
            };

            var lines = GetAssemblyLines().Select(line =>
            {
                // Only the first key whose regex matches is used, and lines matching no key pass
                // through unchanged.
                var attribute = values.Keys.FirstOrDefault(a => GetAttributeRegex(a).IsMatch(line));
                // The matched line is replaced whole, dropping any namespace prefix, Attribute
                // suffix and text after the bracket. For example, a publisher A "B" is written as
                // A \"B\", and a null value gives an empty literal.
                return attribute == null ? line : $"[assembly: {attribute}(\"{values[attribute]?.Replace("\"", "\\\"")}\")]";
            }).ToArray();

            File.WriteAllLines(GetAssemblyInfoPath(), lines);
        }

        public static IEnumerable<XElement> GetPropertyGroups(XDocument document)
        {
            return document.Root?.ElementsByLocalName(Constants.ProjectFileElements.PropertyGroup) ?? Enumerable.Empty<XElement>();
        }

        public static bool TryGetAssemblyName(XContainer propertyGroup, out XElement assemblyName)
        {
            assemblyName = propertyGroup.ElementsByLocalName(Elements.AssemblyName).FirstOrDefault();
            return assemblyName != null;
        }

        /// <summary>
        /// Returns null when no group has a non-empty element of that name.
        /// </summary>
        private static string GetValue(IEnumerable<XElement> propertyGroups, string name)
        {
            return propertyGroups.SelectMany(g => g.ElementsByLocalName(name)).Select(e => e.Value).FirstOrDefault(v => v.HasValue());
        }

        private static Regex GetAttributeRegex(string attribute)
        {
            // The attribute name is inserted as regex text, so it must not contain metacharacters.
            // Spaces are allowed around each token, and the value cannot contain a double quote.
            return new Regex(@"^\s*\[\s*assembly\s*:\s*(System\.Reflection\.|System\.Runtime\.InteropServices\.)?" + attribute + @"(Attribute)?\s*\(\s*""(?<value>[^""]*)""\s*\)\s*\]");
        }

        private XDocument LoadProject()
        {
            return XDocument.Load(ProjectFile.ProjectFilePath);
        }

        private string GetAssemblyInfoPath()
        {
            return Path.Combine(ProjectFile.ProjectDirectory, ProjectFile.ToSystemSeparator(Constants.AssemblyInfoRelativePath));
        }
    }
}
