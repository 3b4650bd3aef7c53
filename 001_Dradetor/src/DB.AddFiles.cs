namespace Dradetor
{
    public static partial class DB
    {
        /// <summary>
        /// Imports files into the part library. Each CAD file becomes a part (its file stored as the
        /// part's content) left ReadyToImport for the engine; a .csv list becomes a job, or an
        /// assembly with ENewJob.Assembly, of the parts its lines name ("file,qty,due,priority,rm").
        /// Parts whose name is already taken are replaced or skipped as the user answers. The
        /// parts imported and the documents made are returned.
        /// </summary>
        /// <summary>No part has been added to the library yet.</summary>
        public static bool PartLibraryEmpty => Query<Id>("SELECT TOP 1 ID FROM Documents WHERE ProfileID={0}", P.Part) == 0;

        static (List<Part> parts, List<Document> docs) AddFiles(IEnumerable<string> files, ImportSettings set = null, IProgressMeter progress = null, ENewJob? import = null, Job newjob = null, TmpDir tmpDir = null, Dictionary<string, RawMaterial> partsRMs = null)
        {
            var parts = new List<Part>();
            var docs = new List<Document>();
            var all = files.Where(x => x.IsFile()).ToList();
            var lists = all.Where(x => Path.GetExtension(x).EqualsIC(".csv")).ToList();
            var items = all.Except(lists)
                           .Where(x => PX.PartExtns.Contains(Path.GetExtension(x).ToLowerInvariant()))
                           .Select(x => (file: x, data: (string[])null))
                           .ToList();
            // The lines of each list name their CAD files relative to the list.
            var rows = new List<(string list, string file, string[] data)>();
            foreach (var list in lists)
            {
                var dir = Path.GetDirectoryName(list);
                foreach (var line in File.ReadAllLines(list).Where(x => !x.IsBlank()))
                {
                    var data = line.Split(',').Select(x => x.Trim()).ToArray();
                    var file = Path.Combine(dir, data[0]);
                    if (!file.IsFile())
                        continue;
                    rows.Add((list, file, data));
                    items.Add((file, data));
                }
            }

            if (progress != null)
                progress.Maximum = items.Count;
            var uploads = items.GroupBy(x => x.file, StringComparer.OrdinalIgnoreCase)
                               .Select(x => x.First())
                               .Select(x => new UploadItem { Part = MakePart(GetPartNameAndExtn(x.file).Name, x.file, x.data) })
                               .ToList();
            foreach (var up in uploads)
            {
                if (partsRMs != null && partsRMs.TryGetValue(up.Part.CADPath, out var rm) && rm != null)
                {
                    up.Part.Material = rm.Matl.Name;
                    up.Part.Thickness = rm.Thickness;
                    up.Part.RM = rm.Name;
                }
            }

            // Names already in the library: the user chooses to replace or skip them.
            var taken = uploads.Where(x => DocByName<Part>(x.Part.Name, DB.Root.ID) != null).ToList();
            if (taken.Count > 0)
            {
                var answer = Hook.AskPartReplaceOrSkip(taken.Select(x => x.Part.Name));
                if (answer.HasFlag(EReplace.Skip) || answer == EReplace.Cancel)
                    taken.ForEach(x => x.Skip = true);
            }

            var byFile = new Dictionary<string, Part>(StringComparer.OrdinalIgnoreCase);
            foreach (var up in uploads)
            {
                if (progress.IsCancelled())
                    break;
                progress?.ReportOne();
                var old = DocByName<Part>(up.Part.Name, DB.Root.ID);
                if (up.Skip)
                {
                    if (old != null)
                        byFile[up.Part.CADPath] = old;
                    continue;
                }
                var part = up.Part;
                if (old != null)
                {
                    part.ID = old.ID;
                    part.RevisionID = old.RevisionID;
                }
                Save(part);
                part.Save(File.ReadAllBytes(part.CADPath), part.CADPath);
                part.SetState(S.ReadyToImport);
                parts.Add(part);
                byFile[part.CADPath] = part;
            }

            foreach (var grp in rows.GroupBy(x => x.list))
            {
                var name = Path.GetFileNameWithoutExtension(grp.Key);
                if (import.HasValue && import.Value.HasFlag(ENewJob.Assembly))
                {
                    var assy = new Assy { Name = name, FolderID = DB.Root.ID, AuthorName = DB.UserName };
                    foreach (var row in grp)
                        if (byFile.TryGetValue(row.file, out var p))
                            assy.Items.Add(new AssyItem { ItemID = p.ID, Qty = Qty(row.data) });
                    Save(assy);
                    docs.Add(assy);
                }
                else
                {
                    var job = new Job { Name = name, FolderID = DB.Root.ID, AuthorName = DB.UserName, SrcFile = grp.Key, JobNumber = PX.GetNextJobNumber() };
                    foreach (var row in grp)
                        if (byFile.TryGetValue(row.file, out var p))
                            job.Items.Add(MakeItem(p, row.data));
                    Save(job);
                    docs.Add(job);
                }
            }

            if (newjob != null && parts.Count > 0)
            {
                parts.ForEach(p => newjob.Items.Add(MakeItem(p, null)));
                Save(newjob);
            }
            return (parts, docs);

            static int Qty(string[] data) => data != null && data.Length > 1 && int.TryParse(data[1], out var q) ? q : 1;

            static JobItem MakeItem(Part p, string[] data)
            {
                var ji = new JobItem { PartID = p.ID, PartName = p.Name, Qty = Qty(data) };
                if (data != null && data.Length > 2 && DateTime.TryParse(data[2], out var due))
                    ji.DueDate = due.DTToDue();
                if (data != null && data.Length > 3 && Enum.TryParse<EPriority>(data[3], true, out var pri))
                    ji.Priority = pri;
                return ji;
            }
        }
    }
}
