using System.IO;

namespace Dradetor.Nesting;

internal partial class NestJob
{
    /// <summary>
    /// Nests the job with the Flux nester (machines that are not run by MetaCAM): the parts and the
    /// sheets in stock go into a Flux nest job, and each layout it makes becomes a Nest.
    /// </summary>
    private static async Task<Solution> DoFXNesting(NestJob nestIn, string tmpDir, ENestFlag flags)
    {
        var async = flags.HasFlag(ENestFlag.NestAsync);
        var parts = nestIn.Parts;
        var sheets = nestIn.Sheets.Where(x => x.Quantity > 0).ToList();
        var nprops = nestIn.Props;
        var mac = nestIn.Machine;
        var mat = nestIn.Material;

        var layouts = new List<Nest>();
        var sol = new Solution(layouts, nprops.Algorithm);

        if (nestIn.Progress.IsCancelled()) return sol;
        parts.ForEach(x => x.QtyNested = 0);

        var job = new Flux.API.NestJob(JobName(flags, ""), mat.ID, mat.Thickness, Flux.API.CutMachine.Get(mac.ID),
            Flux.API.EFilm.None, Flux.API.ETreatment.None);
        foreach (var part in parts)
            job.AddPart(part.Path, part.Quantity, part.Quantity, false);
        foreach (var sheet in sheets)
            job.AddSheetSize(new Flux.API.Size2(sheet.Width, sheet.Height), sheet.Quantity);

        // When the job is only being saved, the nester is never called and the solution has no
        // layouts.
        if (nestIn.RunFlags.HasFlag(ENestFlag.SaveNestJobAndStop))
            return sol;

        if (async)
            await Task.Run(() => job.DoNesting(null), nestIn.Progress?.CT ?? default);
        else
            job.DoNesting(null);

        if (nestIn.Progress.IsCancelled()) return sol;

        var lays = job.Layouts;
        for (var i = 0; i < lays.Length; i++)
        {
            if (nestIn.Progress.IsCancelled()) break;

            var L = new Nest()
            {
                Name = (i + 1).ToString(),
                MachineID = mac.ID,
                RM = mat.Item3,
                Algo = (short)(nprops.Algorithm),
            };
            L.Set(lays[i], parts);

            var sheet = NestExtenstions.SearchNestSheet(sheets, L, (int)lays[i].SheetGrain);
            if (!sheet.IsNull())
                L.Sheet = sheet;

            nestIn.UpdateCopies(L);
            layouts.Add(L);
            nestIn.Progress.ReportOne();
        }

        return sol;
    }
}
