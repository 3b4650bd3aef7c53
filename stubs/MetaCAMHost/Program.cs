// Stand-in for MetaCAM running on the machine while a program drives it (Solnetix, XMigrate, DrateTo's
// code sender...). MetaCAM is reached over COM on Windows; here the program's own start runs in this
// process, in an application domain based in the program's folder (so it finds its files, libraries and
// settings as when started itself), after the MetaCAM stand-in is made in that domain, where the
// program's ProgID lookups find it. Under Mono the process's command line becomes the program's own
// (what Environment.GetCommandLineArgs, Application.StartupPath and VB's Command() read):
//   MetaCAMHost.exe <program.exe> [its arguments...]
// The program's exit code is this program's exit code.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace MetaCAMHost
{
    static class Program
    {
        [DllImport("__Internal")]
        static extern int mono_runtime_set_main_args(int argc, string[] argv);

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: MetaCAMHost.exe <program.exe> [arguments...]");
                return 1;
            }
            string exe = Path.GetFullPath(args[0]), dir = Path.GetDirectoryName(exe);
            var domain = AppDomain.CreateDomain(Path.GetFileName(exe), null,
                new AppDomainSetup { ApplicationBase = dir, ConfigurationFile = exe + ".config" });
            // The program's own copy of the MetaCAM library where it has one: its casts name those types.
            string lib = Path.Combine(dir, "MetaCAMLib.dll");
            if (!File.Exists(lib))
                lib = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MetaCAMLib.dll");
            domain.CreateInstanceFrom(lib, "MetaCAMLib.MetaCAM");
            if (Type.GetType("Mono.Runtime") != null)
                mono_runtime_set_main_args(args.Length, args.Skip(1).Prepend(exe).ToArray());
            return domain.ExecuteAssembly(exe, args.Skip(1).ToArray());
        }
    }
}
