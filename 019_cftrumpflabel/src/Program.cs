using System;
using System.Windows.Forms;

namespace cftrumpflabel {
    /// <summary>
    /// Code finisher start: cftrumpflabel.exe [input output]. Without both paths it works on
    /// cf_in.tmp and cf_out.tmp beside the exe.
    /// </summary>
    static class Program {
        [STAThread]
        static void Main(string[] args) {
            if (args.Length < 2)
                args = new string[] { Application.StartupPath + "\\cf_in.tmp", Application.StartupPath + "\\cf_out.tmp" };
            new Label_encode(args).Add_Valdano_Label();
        }
    }
}
