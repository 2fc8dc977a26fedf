using System.Reflection;

// Both assemblies are stamped from the constants in Web2Version.cs.
[assembly: AssemblyCompany(Web2Version.SwCompany)]
[assembly: AssemblyCopyright(Web2Version.SWCopyright)]
[assembly: AssemblyProduct(Web2Version.ProdName)]
[assembly: AssemblyVersion(Web2Version.ProdAppVersion)]
[assembly: AssemblyFileVersion(Web2Version.ProdFileVersion)]
