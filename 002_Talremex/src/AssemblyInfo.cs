using System.Reflection;
using System.Runtime.CompilerServices;
[assembly: AssemblyProduct("Renvavik")]
[assembly: AssemblyCopyright("Copyright © 2021")]
[assembly: AssemblyVersion("3.1.2.2")]
