namespace Dradetor.Nesting
{
    public partial class Nest
    {
        /// <summary>
        /// Stores the nest as its layout document: a new nest takes the next layout name (unless told
        /// not to), the layout lists the sheet and the parts it holds (rows already there are kept and
        /// given the new counts), the tools it uses are collected for the tool library, and the layout
        /// file and its code file become the layout's content.
        /// </summary>
        public bool Save(ref Dictionary<Guid, PTool> tools, JobWorkflowSettings set)
        {
            if (mSetLytName != false && L.ID == 0)
                L.Name = PEngine.NextLytName + System.IO.Path.GetExtension(Path ?? "");
            if (Sheet != null)
                L.SheetID = Sheet.SheetID;
            if (Parts != null)
            {
                var old = L.Parts.GroupBy(x => (x.PartID, x.JobItemID)).ToDictionary(x => x.Key, x => x.First());
                L.Parts = Parts.Select(kv =>
                {
                    if (!old.TryGetValue((kv.Key.PartID, kv.Key.JobItemID), out var lp))
                        lp = new LytPart { PartID = kv.Key.PartID, JobItemID = kv.Key.JobItemID, PartRevision = kv.Key.PartRevision };
                    lp.Qty = kv.Value;
                    return lp;
                }).ToList();
            }
            if (UsedTools != null)
            {
                tools ??= new Dictionary<Guid, PTool>();
                foreach (var used in UsedTools)
                    tools[used.Item1.UID] = used.Item1;
                L.UsedTools = UsedTools.Select(x => x.Item2).ToArray();
            }
            if (UpdateState)
                L.StateID = S.Nested;
            DB.Save(L);
            if (Path.IsFile())
                L.Save(File.ReadAllBytes(Path));
            if (CodeFile.IsFile())
                L.Save(File.ReadAllBytes(CodeFile), System.IO.Path.ChangeExtension(L.Name, "ic"));
            return true;
        }
    }
}
