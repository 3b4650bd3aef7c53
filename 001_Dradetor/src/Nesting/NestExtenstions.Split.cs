namespace Dradetor.Nesting
{
    internal static partial class NestExtenstions
    {
        /// <summary>
        /// The layout keeps newCopies copies; the other copies go to a new layout with the next
        /// layout name, the same sheet, parts (counts per copy) and files.
        /// </summary>
        static void DoSplitLayout(Layout L, int newCopies, DBSet dbset, string tmpDir)
        {
            var file = L.GetFile();
            var code = L.GetFile(System.IO.Path.ChangeExtension(L.Name, "ic"));
            var split = PX.Clone(L);
            split.ID = 0;
            split.UID = Guid.Empty;
            split.Name = PEngine.NextLytName + System.IO.Path.GetExtension(L.Name);
            split.Copies = L.Copies - newCopies;
            split.Parts = L.Parts.Select(x =>
            {
                var lp = PX.Clone(x);
                lp.ID = 0;
                lp.LytID = 0;
                return lp;
            }).ToList();
            L.Copies = newCopies;
            DB.Save(L);
            split = DB.Save(split);
            if (file.IsFile())
                split.Save(File.ReadAllBytes(file));
            if (code.IsFile())
                split.Save(File.ReadAllBytes(code), System.IO.Path.ChangeExtension(split.Name, "ic"));
        }
    }
}
