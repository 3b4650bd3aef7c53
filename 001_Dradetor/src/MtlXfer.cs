using System.Text;
using EGrain = Flux.API.EGrain;

namespace Dradetor
{
    /// <summary>
    /// Moves the sheet stock to and from a text file: a "[raw material]" line, then one line per
    /// sheet in the form of <see cref="Sheet.ExportSchema"/>, with sizes in the working unit.
    /// </summary>
    public static class MtlXfer
    {
        public static bool ExportSheets(string file)
        {
            var sb = new StringBuilder();
            sb.AppendLine("; " + Sheet.ExportSchema);
            foreach (var grp in Sheet.All.GroupBy(x => x.RM))
            {
                sb.AppendLine($"[{grp.Key}]");
                foreach (var s in grp)
                    sb.AppendLine(s.ToS(PX.Unit));
            }
            File.WriteAllText(file, sb.ToString());
            return true;
        }

        /// <summary>
        /// Replaces the sheet stock with the sheets of the file and saves it. A line that cannot be
        /// read, or a raw material that does not exist, stops the import with a DradetorException
        /// and leaves the stock as it was.
        /// </summary>
        public static bool ImportSheets(string file)
        {
            var list = new List<Sheet>();
            RawMaterial rm = null;
            var n = 0;
            foreach (var raw in File.ReadAllLines(file))
            {
                n++;
                var ln = raw.Trim();
                if (ln.IsBlank() || ln.StartsWith(";"))
                    continue;
                if (ln.StartsWith("[") && ln.EndsWith("]"))
                {
                    rm = RawMaterial.Find(ln.Substring(1, ln.Length - 2))
                        ?? throw new DradetorException($"{file}({n}): unknown raw material {ln}");
                    continue;
                }
                var eq = ln.IndexOf('=');
                var dims = (eq < 0 ? ln : ln.Substring(0, eq)).SplitCSV();
                var more = eq < 0 ? new string[0] : ln.Substring(eq + 1).SplitCSV();
                if (rm == null || dims.Length < 3 || !Enum.TryParse<EGrain>(dims[2].Trim(), true, out var grain))
                    throw new DradetorException($"{file}({n}): cannot read '{ln}'");
                string Opt(int i) => i < more.Length && !more[i].IsBlank() ? more[i] : null;
                list.Add(new Sheet(rm.Matl?.Name, rm.Thickness, rm.Name)
                {
                    Width = ((float)dims[0].ToDouble()).ToMM(PX.Unit),
                    Height = ((float)dims[1].ToDouble()).ToMM(PX.Unit),
                    Grain = grain,
                    Desc = dims.Length > 3 ? dims[3] : null,
                    Qty = (int)(Opt(0)?.ToDouble() ?? 0),
                    Factory = Opt(1),
                    Shelf = Opt(2),
                    Cost = (float)(Opt(3)?.ToDouble() ?? 0),
                    Comments = Opt(4),
                });
            }
            if (!Sheet.StartEditing())
                return false;
            Sheet.All.Clear();
            Sheet.All.AddRange(list);
            Sheet.StopEditing(true);
            return true;
        }
    }
}
