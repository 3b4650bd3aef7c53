// Stand-in for MetaCAM as the host of the Fennoza add-in. MetaCAM creates PXShim over COM, hands it its main
// window and calls it while documents are opened and closed; here the add-in is created in this process, a plain
// window stands for MetaCAM's, and the calls are made in MetaCAM's order, each answer written to the output:
//   MetaCAMAddinHost.exe <px: url of a part or layout> [<RunDialog args>]
using System;
using System.Windows.Forms;

namespace MetaCAMAddinHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string url = args.Length > 0 ? args[0] : "";
            string dialog = args.Length > 1 ? args[1] : "-EDITSHEETS";

            var shim = new Dradetor.PXShim();
            shim.Init();
            using var main = new Form { Text = "MetaCAM", ShowInTaskbar = false };
            shim.SetMainWindow(main.Handle.ToInt32());
            // MetaCAM calls again only after the add-in's UI thread is up.
            for (int i = 0; i < 100 && Dradetor.UI.App == null; i++) System.Threading.Thread.Sleep(100);

            Console.WriteLine("GetDocID: " + shim.GetDocID(url, out short rev) + " rev " + rev);
            Console.WriteLine("GetLocalFile: " + shim.GetLocalFile(url, out int id, out int mode) + " id " + id + " mode " + mode);
            Console.WriteLine("GetN UNIT: " + shim.GetN("UNIT"));
            Console.WriteLine("GetS GETLTTPAGE: " + shim.GetS("GETLTTPAGE," + url));
            Console.WriteLine("RunDialog " + dialog + ": " + shim.RunDialog(dialog));
            shim.SyncConfig(0);
            Console.WriteLine("CancelCheckout: " + shim.CancelCheckout(url));
            shim.Shutdown();   // ends this process, as it ends MetaCAM's add-in host
            Application.Run(main);
            return 0;
        }
    }
}
