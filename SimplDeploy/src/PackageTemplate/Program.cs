using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace simplDeploy.PackageTemplate
{
    /// <summary>
    /// The package: unpacks the manifest and the Mayor into a new temp folder beside a copy of
    /// itself, hands the Mayor the root URL of a universal package and starts the Mayor without
    /// waiting for it: the uninstall entry runs the package folder's copy of this exe with /u, and
    /// the Mayor then deletes that folder, which Windows refuses for a running exe.
    /// </summary>
    internal static class Program
    {
        private const string RootUrlSwitch = "/" + Constants.SimplDeployRootUrlParameterName + "=";
        private const string UniversalRootUrlPrefix = "*/";

        /// <summary>
        /// The /rootUrl=X argument is taken out of the arguments handed on to the Mayor. Without it
        /// and without a referrer the root URL is written blank, which the Mayor reads as missing.
        /// </summary>
        public static void Main(string[] args)
        {
            var self = Assembly.GetExecutingAssembly().Location;
            var folder = Path.Combine(Path.GetTempPath(), Constants.SimplDeployFolderName, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);

            foreach (var name in new[] { Constants.SimplDeployManifestFileName, Constants.SimplDeployMayorExe, Constants.SimplDeployMayorExeConfig, Constants.SimplDeployCore })
                using (var resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (var file = File.Create(Path.Combine(folder, name)))
                    resource.CopyTo(file);

            var package = Path.Combine(folder, Constants.SimplDeployPackageExe);
            File.Copy(self, package);

            var rootUrlArg = args.FirstOrDefault(a => a.StartsWith(RootUrlSwitch, StringComparison.OrdinalIgnoreCase));
            if (ReadRootUrl(Path.Combine(folder, Constants.SimplDeployManifestFileName)).StartsWith(UniversalRootUrlPrefix))
                SharedHelper.SetParameterForIni(package + Constants.SimplDeployAlternateDataStream, Constants.SimplDeployRootUrlParameterName,
                    rootUrlArg?.Substring(RootUrlSwitch.Length) ?? ReferrerFolder(self));

            var mayorArgs = string.Join(" ", args.Where(a => a != rootUrlArg).Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
            Process.Start(new ProcessStartInfo(Path.Combine(folder, Constants.SimplDeployMayorExe), mayorArgs) { UseShellExecute = false, WorkingDirectory = folder })?.Dispose();
        }

        /// <summary>
        /// The rootUrl element of the manifest, as SimplDeployManifest writes it.
        /// </summary>
        private static string ReadRootUrl(string manifest)
        {
            var doc = new XmlDocument();
            doc.Load(manifest);
            return doc.DocumentElement["rootUrl"]?.InnerText ?? "";
        }

        /// <summary>
        /// The folder of the URL this file was downloaded from (the ReferrerUrl that Windows writes
        /// into its Zone.Identifier stream), or null when there is none.
        /// </summary>
        private static string ReferrerFolder(string self)
        {
            if (!SharedHelper.TryReadParameterFromIni(self + Constants.ZoneIdentifierAlternateDataStream, Constants.ZoneIdentifierReferrerUrlParameterName, out var referrer))
                return null;
            return referrer.Substring(0, referrer.LastIndexOf('/'));
        }
    }
}
