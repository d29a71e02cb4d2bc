using SimplDeploy.IO;
using System;
using System.IO;
using System.Threading;

namespace SimplDeploy.Example
{
    /// <summary>
    /// Packages the example product (Product/) as the packager's caller does: puts the package
    /// template zip into the packager folder, loads the product's config, points its one target at
    /// the given root URL and destination folder, and runs Package.
    /// Usage: Example.exe ROOT_URL DESTINATION_FOLDER [TEMPLATE_ZIP]
    /// </summary>
    internal static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Example.exe ROOT_URL DESTINATION_FOLDER [TEMPLATE_ZIP]");
                return 1;
            }

            // The example's folder is three up from bin/<config>/net48.
            var exampleFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
            var templateZip = args.Length > 2
                ? args[2]
                : Path.Combine(exampleFolder, "..", "SimplDeploy.Mayor", "src", "bin", "Release", "net48", Constants.PackageTemplateProjectZip);
            FileExtension.Copy(templateZip, PathMonkey.GetPackageTemplateProjectZip());

            var config = SimplDeployPackagerConfig.LoadFromProject(Path.Combine(exampleFolder, "Product", "Product.csproj"), SimplDeployPackagerConfig.BuildConfigRelease);
            var target = config.DeploymentTargets[0];
            target.RootUrl = args[0];
            target.DestinationFolder = Path.GetFullPath(args[1]);

            var packaged = new SimplDeployPackager(config, Console.Write).Package(out _, true, CancellationToken.None);
            Console.WriteLine();
            return packaged ? 0 : 1;
        }
    }
}
