using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyTitle("Creo.Cmd")]
[assembly: AssemblyDescription("Creo.Cmd")]
[assembly: AssemblyConfiguration("")]
[assembly: AssemblyCompany("")]
[assembly: AssemblyProduct("Creo.Cmd")]
[assembly: AssemblyCopyright("Copyright ©  2022")]
[assembly: AssemblyTrademark("")]
[assembly: AssemblyCulture("")]

[assembly: ComVisible(false)]
[assembly: Guid("efe2f579-3c68-4fc6-81d6-2e200923af12")]

[assembly: AssemblyVersion("1.0.0.0")]
[assembly: CreoCmdVersion("Creo-2023")]
