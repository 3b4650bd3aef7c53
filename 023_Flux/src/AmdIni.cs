/*
 * Loads a machine's post-processor options from the [Options] section of its post.ini into six
 * read-only integers. Each integer is 0 when its key is absent. If the file cannot be opened, a
 * template with every option at 0 is written to the machine's data folder, unless BA.Testing is
 * set. In that case all fields stay 0, and the template is not read back during this construction.
 */
using System.IO;
using System.Text;
using Flux;

public class AmdIni
{
    public readonly int ReturnHome;
    public readonly int StartIsOrg;
    public readonly int M103Bparam;
    public readonly int Loader;
    public readonly int LoaderType;
    public readonly int NeedEdgeDetection;
    public AmdIni(string macID)
    {
        Stream? strm = BA.OpenRead("mc:" + macID + "/post.ini");
        if (strm == null)
        {
            if (!BA.Testing)
            {
                var sb = new StringBuilder();
                // Each comment line written before a key lists the values that option accepts.
                sb.AppendLine("[Options]")
                  .AppendLine(";G92 [0=Machine Origin,1=Program Origin]")
                  .AppendLine("StartIsOrg=0")
                  .AppendLine(";Return Origin at Program End [0=None,1=G50,2=M30]")
                  .AppendLine("ReturnHome=0")
                  .AppendLine(";Output B value for power pierce[0=No,Non-zero=Actual B value]")
                  .AppendLine("M103Bparam=0")
                  .AppendLine(";OutPut Loader/Unloader M-Code[0=No,1=Yes]")
                  .AppendLine("Loader=0")
                  .AppendLine(";Loader type [Changed it to 6 or 9 ]")
                  .AppendLine("LoaderType=0")
                  .AppendLine(";Output G121 sheet edge detection code[0=No,1=Yes]")
                  .AppendLine("NeedEdgeDetection=0");
                File.WriteAllText(FX.DataDir + "\\Machine\\" + macID + "\\post.ini", sb.ToString());
            }

            return;
        }

        // strm cannot be null here because the null case returned above. Keys are looked up by
        // field name, so renaming a field changes which ini key it reads.
        var ini = new IniFile(strm!.ReadAllLines(), "Options");
        StartIsOrg           = ini.GetN(nameof(StartIsOrg),        0);
        ReturnHome           = ini.GetN(nameof(ReturnHome),        0);
        M103Bparam           = ini.GetN(nameof(M103Bparam),        0);
        Loader               = ini.GetN(nameof(Loader),            0);
        LoaderType           = ini.GetN(nameof(LoaderType),        0);
        NeedEdgeDetection    = ini.GetN(nameof(NeedEdgeDetection), 0);
    }
}
