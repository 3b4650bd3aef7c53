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

        /// <summary>
        /// Writes the CAM settings of every raw material as CSV: RawMaterial, then one column per CAM
        /// setting the editor shows (the Skip ones stay out).
        /// </summary>
        public static bool ExportCAMSettings(string file)
        {
            var props = CAMProps();
            var sb = new StringBuilder();
            sb.AppendLine(new[] { "RawMaterial" }.Concat(props.Select(x => x.Name)).ToCSV());
            foreach (var rm in Material.All.SelectMany(x => x.RawMaterials))
                sb.AppendLine(new[] { rm.Name }.Concat(props.Select(p => p.GetValue(rm.Settings.CAM)?.ToString() ?? "")).ToCSV());
            File.WriteAllText(file, sb.ToString());
            return true;
        }

        /// <summary>
        /// Sets the CAM settings of the raw materials named in a CSV written by ExportCAMSettings;
        /// blank cells and unknown columns are left alone. An unknown raw material stops the import.
        /// </summary>
        public static bool ImportCAMSettings(string file)
        {
            var lines = File.ReadAllLines(file).Where(x => !x.IsBlank()).ToList();
            if (lines.Count == 0) return false;
            var head = lines[0].SplitCSV();
            var props = CAMProps().ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase);
            bool any = false;
            foreach (var ln in lines.Skip(1))
            {
                var cells = ln.SplitCSV();
                var rm = RawMaterial.Find(cells[0].Trim()) ?? throw new DradetorException($"{file}: unknown raw material {cells[0]}");
                var cam = rm.Settings.CAM;
                for (int i = 1; i < head.Length && i < cells.Length; i++)
                    if (props.TryGetValue(head[i].Trim(), out var p) && !cells[i].IsBlank())
                    {
                        p.SetValue(cam, Converter.Convert(cells[i].Trim(), p.PropertyType));
                        any = true;
                    }
            }
            return any;
        }

        static System.Reflection.PropertyInfo[] CAMProps() => typeof(CAMSettings)
            .GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
            .Where(x => x.CanWrite && !Attribute.IsDefined(x, typeof(SkipAttribute))).ToArray();
    }
}
