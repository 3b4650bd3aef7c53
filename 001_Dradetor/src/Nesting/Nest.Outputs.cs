namespace Dradetor.Nesting
{
    public partial class Nest
    {
        /// <summary>
        /// Writes the layout's outputs into the machine's output folder: its code as the NC file
        /// (SaveSheetNC) and its layout file (SaveLayoutFile); with a report maker set, the report
        /// of obj (the layout when none) goes to RepFile, kept unless Regenerate asks for a new one.
        /// OnlyDelete removes the files written before (unless the settings keep them), OnlyReport
        /// writes the report alone. A layout without a known cut machine, or without job settings (they need
        /// the job licence), has no outputs.
        /// </summary>
        public bool ExportOutputs(JobWorkflowSettings set, PEngine.ESaveOutput option = PEngine.ESaveOutput.None, object obj = null)
        {
            set ??= PX.Settings.Job;
            if (Report != null)
            {
                RepFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Fennoza", "Reports",
                    System.IO.Path.ChangeExtension(L.Name, Report.ReportType.IsBlank() ? "html" : Report.ReportType));
                if (option.HasFlag(PEngine.ESaveOutput.Regenerate) || !RepFile.IsFile())
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RepFile));
                    File.WriteAllBytes(RepFile, Report.MakeReport(obj ?? L, ReportKind) ?? new byte[0]);
                }
                if (option.HasFlag(PEngine.ESaveOutput.OnlyReport))
                    return true;
            }
            var mac = CutMachine.Get(L.MachineID);
            if (mac == null || set == null)
                return false;
            var ext = mac.NCExtension.IsBlank() ? "nc" : mac.NCExtension.TrimStart('.');
            var dir = L.ExpandPath(mac.GetOutDirs(PX.Settings, option).FirstOrDefault().Directory ?? "", PX.Env);
            var nc = System.IO.Path.Combine(dir, System.IO.Path.ChangeExtension(L.Name, ext));
            var lyt = System.IO.Path.Combine(dir, L.Name);
            if (option.HasFlag(PEngine.ESaveOutput.OnlyDelete))
            {
                if (!set.IgnoreDeleteLayoutOuputs)
                {
                    nc.DeletePath();
                    lyt.DeletePath();
                }
                return true;
            }
            if (dir.IsBlank() || !(set.SaveSheetNC || set.SaveLayoutFile))
                return false;
            Directory.CreateDirectory(dir);
            var any = false;
            var code = L.GetFile(System.IO.Path.ChangeExtension(L.Name, "ic"));
            if (set.SaveSheetNC && code.IsFile())
            {
                File.Copy(code, nc, true);
                NCFiles = new List<string> { nc };
                any = true;
            }
            var file = L.GetFile();
            if (set.SaveLayoutFile && file.IsFile())
            {
                File.Copy(file, lyt, true);
                any = true;
            }
            return any;
        }
    }
}
