using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Example Product")]
[assembly: AssemblyCompany("Example Publisher")]
[assembly: AssemblyProduct("Example Product")]
[assembly: AssemblyCopyright("Copyright © Example Publisher")]
[assembly: ComVisible(false)]
[assembly: Guid("3d2b6e41-7c58-4a0f-9e13-5b8c2d4f6a70")]
[assembly: AssemblyVersion("1.0.0.0")]
[assembly: AssemblyFileVersion("1.0.0.0")]
