// Stand-in for MetaCAM running on the machine while Solnetix drives it. MetaCAM is reached over COM
// on Windows; here the MetaCAM stand-in is created in this process (where Solnetix finds it) and
// Solnetix's own start then runs in the same process with this program's command line:
//   MetaCAMHost.exe <Solnetix input INI>
// Keep this program in Solnetix's folder: Solnetix reads autoset.ini beside the running program.
using System;

namespace MetaCAMHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            var metaCAM = new MetaCAMLib.MetaCAM();
            try
            {
                typeof(Solnetix.Form1).Assembly.EntryPoint.Invoke(null, new object[] { args });
            }
            finally
            {
                metaCAM.Close();
            }
            return 0;
        }
    }
}
