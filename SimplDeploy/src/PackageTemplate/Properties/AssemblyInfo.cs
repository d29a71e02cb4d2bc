using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("simplDeploy.PackageTemplate")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("simplDeploy.PackageTemplate")]
[assembly: AssemblyCopyright("")]
[assembly: Guid("6c1f3a52-8e0b-4d7a-9b2e-3f4d5a6b7c8d")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
