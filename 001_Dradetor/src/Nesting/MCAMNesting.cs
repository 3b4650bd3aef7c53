using MetaCAMLib;

namespace Dradetor.Nesting
{
    /// <summary>
    /// The bridge between the nests and MetaCAM's nesting: the nesting definition (.ndf) the Trek
    /// engine nests from, the layout results it reports ("Pattern n" sections of its results
    /// INI), and layouts open in MetaCAM.
    /// </summary>
    internal static class MCAMNesting
    {
        /// <summary>
        /// Writes the nesting definition: a Header with the counts and the nesting properties, a
        /// "Part n" section per part (file, quantity, priority, rotation, common line, bridge
        /// gap) and a "Sheet n" section per sheet (size, quantity, grain, priority, clamps).
        /// </summary>
        public static void SaveNDF(string file, IReadOnlyList<NestPart> parts, IEnumerable<NestSheet> sheets, NestProps nprops)
        {
            var ini = new INI(file, "Header");
            var lsheets = sheets.ToList();
            var m = nprops.SheetMargin;
            ini.Set("Parts", parts.Count).Set("Sheets", lsheets.Count)
                .Set("Algorithm", nprops.Algorithm).Set("StartCorner", nprops.StartCorner)
                .Set("RotationLockThreshold", nprops.RotationLockThreshold)
                .Set("SheetMargin", $"{m.Left},{m.Bottom},{m.Right},{m.Top}")
                .Set("SheetClamps", nprops.SheetClamps?.ToCSV());
            for (int i = 0; i < parts.Count; i++)
            {
                var p = parts[i];
                ini.SetSection($"Part {i + 1}").Set("File", p.Path).Set("Name", p.Name)
                    .Set("Quantity", p.Quantity).Set("Priority", p.Priority).Set("Rotation", p.Rotation)
                    .Set("Commonline", p.Commonline ? 1 : 0).Set("BridgeGap", p.BridgeGap).Set("Filler", p.IsFiller ? 1 : 0);
            }
            for (int i = 0; i < lsheets.Count; i++)
            {
                var s = lsheets[i];
                ini.SetSection($"Sheet {i + 1}").Set("Width", s.Width).Set("Height", s.Height)
                    .Set("Quantity", s.Quantity).Set("Grain", s.Grain).Set("Priority", s.Priority).Set("Clamps", s.Clamps);
            }
        }

        /// <summary>
        /// Takes a layout result (the current section of ini) into the nest: its layout and code
        /// files, sheet size, copies, packing, run time and cut figures, and the laser page.
        /// Values the result leaves out keep what the nest had.
        /// </summary>
        public static Nest ReadLytDef(Nest nest, INI ini, CutMachine mac)
        {
            nest.MachineID = mac.ID;
            string S(string key) => ini.GetS(key);
            float F(string key, float def) => ini.GetF(key, def);
            int N(string key, int def) => ini.GetN(key, def);
            nest.Path = S("Layout") ?? nest.Path;
            nest.CodeFile = S("ICode") ?? nest.CodeFile;
            nest.Width = F("SheetX", nest.Width);
            nest.Height = F("SheetY", nest.Height);
            nest.Copies = N("Copies", nest.Copies);
            nest.Packing = F("Packing", nest.Packing);
            nest.RectPacking = F("RectPacking", nest.RectPacking);
            nest.RunTime = N("RunTime", nest.RunTime);
            nest.Hits = N("Hits", nest.Hits);
            nest.CutLength = F("CutLength", nest.CutLength);
            nest.PierceCount = N("Pierces", nest.PierceCount);
            nest.LTTPage = S("LTTPage") ?? nest.LTTPage;
            return nest;
        }

        /// <summary>
        /// A nest of the layout open in MetaCAM: its sheet size, the layout saved into dir (and its
        /// code when withCode), and the tools it uses. pnests holds the nest parts known by file
        /// name.
        /// </summary>
        public static Nest ReadLytDef(IaLayout lyt, Dictionary<string, NestPart> pnests, CutMachine mac, TmpDir dir, bool withCode)
            => Fill(new Nest(), lyt, mac, dir.FullPath, withCode);

        static Nest Fill(Nest nest, IaLayout lyt, CutMachine mac, string dir, bool withCode)
        {
            nest.MachineID = mac.ID;
            nest.Width = (float)lyt.GetNumericProp(12);
            nest.Height = (float)lyt.GetNumericProp(13);
            var name = (lyt.Name.IsBlank() ? "layout" : System.IO.Path.GetFileNameWithoutExtension(lyt.Name)) + ".lyt";
            nest.Path = System.IO.Path.Combine(dir, name);
            lyt.SaveAs(nest.Path, 0);
            if (withCode)
            {
                nest.CodeFile = System.IO.Path.ChangeExtension(nest.Path, "ic");
                lyt.GenerateCode(nest.CodeFile);
            }
            nest.GatherUsedTools(lyt, mac);
            return nest;
        }

        /// <summary>Saves the layout open in MetaCAM as L: its layout and code files and the tools it uses.</summary>
        public static void Save(IaLayout lyt, Layout L, string dir, ref Dictionary<Guid, PTool> tools)
        {
            var nest = Fill(new Nest(L, lyt) { UpdateState = false, SetLytName = false }, lyt, CutMachine.Get(L.MachineID), dir, true);
            nest.Save(ref tools, PX.Settings.Job);
        }

        /// <summary>
        /// The tooling state of a MetaCAM layout: OK when MetaCAM reports no tooling errors, else
        /// the layout has errors; toolingStatus is MetaCAM's own figure (-1 without a layout).
        /// </summary>
        public static (St, S, E) CheckForErrors(Layout L, IaLayout lyt, CutMachine mac, string dir, out int toolingStatus)
        {
            toolingStatus = lyt?.GetToolingStatus() ?? -1;
            return toolingStatus == 0 ? (St.OK, Dradetor.S.LayoutOK, E.Success) : (St.Err, Dradetor.S.LayoutHasErrors, E.Tooling);
        }
    }
}
