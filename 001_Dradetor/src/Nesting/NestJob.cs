/*
 * Runs a nesting job for a set of parts and sheets and keeps the chosen outcome in Result. MCAM
 * machines use an external command-driven nester, and other machines go through DoFXNesting.
 * DoAsync either runs the configured algorithm once or, when Props.Algorithm is -1, runs several
 * algorithms, each in its own numbered subfolder of WorkDir, and keeps the best. The MCAM path
 * writes an NDF project and a command.ini, runs PRAXCMD, then reads results.ini pattern by pattern
 * into Nest layouts. Solutions sort ascending by weight, so the last one after sorting is the
 * best.
 */
using System.IO;
using Aegis.API;
using MetaCAMLib;

namespace Dradetor.Nesting;

internal partial class NestJob
{
    /// <summary>
    /// Algorithm ids tried in order when Props.Algorithm is -1; a loop index equal to algos.Length
    /// means the greedy pass, run with algorithm -1.
    /// </summary>
    private static int[] algos = [1, 2, 3];

    /// <summary>
    /// 0 runs only the algos entries, 1 starts at index 3 (equal to algos.Length) so only the
    /// greedy pass runs, and any other positive value runs all algos plus greedy.
    /// </summary>
    private static int UseGreedyBestNesting = 0;

    private static string[] sMarkingPlaceholders = ["$partname", "$partorder", "$ordercustomer", "$jobid", "$jobreference", "$heatnumber", "$shelf"];

    public readonly IProgressMeter Progress;

    public IReadOnlyList<NestPart> Parts;

    public IReadOnlyList<NestSheet> Sheets;

    public NestProps Props;
    public JobWorkflowSettings WorkflowSettings;

    public CutMachine Machine;

    /// <summary>
    /// Item3 becomes each Nest's RM, and Item4.Item3, when not blank, is written as LTTPage into
    /// the nester command file.
    /// </summary>
    public (string ID, float Thickness, string MTRTemplate, (string ID, float Thickness, string Name)) Material;

    public string WorkDir;

    public ENestFlag RunFlags;

    public Solution Result;
    public CutSettings CutSet;

    public NestJob(IReadOnlyList<NestPart> parts, IReadOnlyList<NestSheet> sheets, NestProps props, JobWorkflowSettings set,
        CutSettings cset,
        CutMachine mac, (string, float, string, (string, float, string)) rm, string workDir, ENestFlag flags, IProgressMeter progress)
    {
        Parts = parts;
        Sheets = sheets;
        Props = props;
        Machine = mac;
        RunFlags = flags;
        Material = rm;
        WorkDir = workDir;
        Result = null;
        WorkflowSettings = set;
        CutSet = cset;
        // Created up front so the NDF, command and result files can be written into it; an
        // existing folder is left as is.
        Directory.CreateDirectory(workDir);
        Progress = progress;
    }

    /// <summary>
    /// Passes a null mcam so DoNesting picks the branch by machine type; an exception leaves Result
    /// null, which falls back to a Solution with algorithm 9999, whose OK is false.
    /// </summary>
    public bool Do(IaMetaCAM mcam)
    {
        var solutions = new List<Solution>();
        try
        {
            Result = DoNesting(null, this, WorkDir, RunFlags);
        }
        catch
        {
        }
        if (Result == null)
        {
            if (solutions.Count > 0)
            {
                solutions.Sort();
                Result = solutions.LastOrDefault();
            }
            else
            {
                Result = new Solution(null, 9999);
            }
        }
        return Result.OK;
    }

    public async Task<bool> DoAsync(IaMetaCAM mcam)
    {
        var nestIn = this;
        var solutions = new List<Solution>();
        try
        {
            // A fixed algorithm runs once directly in WorkDir; -1 triggers the multi-algorithm
            // search below.
            if (Props.Algorithm != -1)
            {
                var solution = await DoNestingAsync(mcam, nestIn, nestIn.WorkDir, RunFlags);
                Result = solution;
            }
            else
            {
                int i = 0; int max = algos.Length;
                if (UseGreedyBestNesting > 0)
                {
                    if (UseGreedyBestNesting == 1)
                        i = 3;
                    max = algos.Length + 1;
                }
                for (; i < max; i++)
                {
                    var tmpDir = Path.Combine(nestIn.WorkDir, i.ToString());
                    Directory.CreateDirectory(tmpDir);
                    bool greedy = i == algos.Length;
                    // Props.Algorithm is overwritten on each pass, so after the loop it holds the
                    // last algorithm tried rather than -1.
                    nestIn.Props.Algorithm = greedy ? -1 : algos[i];
                    var solution = await DoNestingAsync(mcam, nestIn, tmpDir, RunFlags);
                    // One failed run ends the whole search with false, leaving Result as it was.
                    if (!solution.OK)
                        return false;
                    // A turret conflict stops the search and takes that run as the result even if
                    // other candidates exist.
                    if (solution.TurretConflict != null)
                    {
                        Result = solution;
                        break;
                    }
                    // Only runs that produced layouts compete; if none did, the fallback gives a
                    // failed 9999 Solution.
                    if (!solution.Nests.IsBlank())
                        solutions.Add(solution);
                }
            }
        }
        catch (Exception)
        {
        }
        if (Result == null)
        {
            if (solutions.Count > 0)
            {
                solutions.Sort();
                Result = solutions.LastOrDefault();
            }
            else
            {
                Result = new Solution(null, 9999);
            }
        }
        return Result.OK;
    }

    /// <summary>
    /// Only handles a null mcam; with a non-null mcam it returns null, which Do then treats as
    /// failure.
    /// </summary>
    private static Solution DoNesting(IaMetaCAM? mcam, NestJob nestIn, string tmpDir, ENestFlag flags = ENestFlag.None)
    {
        if (mcam == null)
        {
            if (nestIn.Machine.IsMCAM)
                return DoNesting(nestIn, tmpDir, flags).Result;
            return DoFXNesting(nestIn, tmpDir, flags).Result;
        }
        return null;

    }

    private static async Task<Solution> DoNestingAsync(IaMetaCAM mcam, NestJob nestIn, string tmpDir, ENestFlag flags = ENestFlag.None, bool? iNestAll = null)
    {
        // Marks the run as async so the MCAM path awaits the external process on a background
        // task.
        flags |= ENestFlag.NestAsync;
        if (nestIn.Machine.IsMCAM)
            return await DoNesting(nestIn, tmpDir, flags);
        return await DoFXNesting(nestIn, tmpDir, flags);
    }

    private static async Task<Solution> DoNesting(NestJob nestIn, string tmpDir, ENestFlag flags)
    {
        var async = flags.HasFlag(ENestFlag.NestAsync);
        var parts = nestIn.Parts;
        var sheets = nestIn.Sheets.Where(x => x.Quantity > 0);
        var nprops = nestIn.Props;
        var mac = nestIn.Machine;
        var mat = nestIn.Material;

        // Punch machines get a fixed 5/50/5/5 margin and the machine clamps; a nonzero machine
        // margin then overrides the margin.
        if (EntityUtils.IsPunch(mac))
        {
            nprops.SheetMargin = new Margin2(5, 50, 5, 5);
            nprops.SheetClamps = mac.Clamps;
        }

        if (!mac.SheetMargin.IsZero)
            nprops.SheetMargin = mac.SheetMargin;

        var layouts = new List<Nest>();
        var sol = new Solution(layouts, nprops.Algorithm);

        if (nestIn.Progress.IsCancelled()) return sol;
        // Nested quantities are reset before a run so the counts cannot carry over from an earlier
        // nesting.
        parts.ForEach(x => x.QtyNested = 0);
        var projectFile = sol.JobFile = Path.Combine(tmpDir, JobName(flags, ".ndf"));
        int unit = (int)PX.Unit;

        MCAMNesting.SaveNDF(projectFile,
            parts,
            sheets,
            nprops);

        // With SaveNestJobAndStop the NDF is kept and an empty, still OK solution is returned
        // without running the nester.
        if (nestIn.RunFlags.HasFlag(ENestFlag.SaveNestJobAndStop))
            return sol;

        var cmdfile = tmpDir + "\\command.ini";
        var outfile = tmpDir + "\\results.ini";

        // Command file for PRAXCMD: one DoNesting action reading the NDF, writing results.ini into
        // tmpDir, with the unit as an integer.
        var nestcmd = $"""
                       [Header]
                       Count=1
                       [Action 1]
                       Command=DoNesting
                       Input={projectFile}
                       Output={outfile}
                       Folder={tmpDir}\
                       Unit={unit}
                       
                       """;

        if (!mat.Item4.Item3.IsBlank())
        {
            nestcmd += $"LTTPage={mat.Item4.Item3}\n";
        }
        File.WriteAllText(cmdfile, nestcmd);

        if (async)
            await Task.Run(() => MCAM.TrekExec("PRAXCMD", cmdfile ?? ""), nestIn.Progress?.CT ?? default);
        else
            MCAM.TrekExec("PRAXCMD", cmdfile);

        if (nestIn.Progress.IsCancelled()) return sol;

        var saver = new INI(outfile, "Header");
        // Patterns gives the number of "Pattern n" sections, numbered from 1.
        var len = saver.GetN("Patterns");

        for (var i = 0; i < len; i++)
        {
            if (nestIn.Progress.IsCancelled()) break;

            saver.Section = "Pattern " + (i + 1);
            var _SheetGrain = saver.GetN("SheetGrain");
            var pname = (i + 1).ToString();
            // Each comma-separated entry is quantity x 1-based part index, so "3x2" maps parts[1]
            // to quantity 3.
            var qtyParts = saver.GetS("Parts").Split(',')
                .Select(x => x.Split('x').Select(y => int.Parse(y)).ToArray())
                .ToDict(arr => parts[arr[1] - 1], arr => arr[0]);

            var L = new Nest()
            {
                Name = pname,
                MachineID = mac.ID,
                RM = mat.Item3,
                Parts = qtyParts,
                TotalParts = qtyParts.Values.Sum(),
                Algo = (short)(nprops.Algorithm),
            };

            MCAMNesting.ReadLytDef(L, saver, mac);

            // The sheet is matched using the pattern's grain value and assigned only when a match
            // is found.
            var sheet = NestExtenstions.SearchNestSheet(sheets, L, _SheetGrain);
            if (!sheet.IsNull())
                L.Sheet = sheet;

            nestIn.UpdateCopies(L);
            layouts.Add(L);
            nestIn.Progress.ReportOne();
        }

        return sol;
    }

    private static string JobName(ENestFlag flags, string extn)
    {
        // Saved jobs get a readable timestamp name; normal runs use hex ticks.
        var fname = Path.ChangeExtension(flags.HasFlag(ENestFlag.SaveNestJobAndStop) ?
            DateTime.Now.ToString("yyMMdd-HHmmss") :
            DateTime.Now.Ticks.ToString("X"), extn);
        return fname;
    }

    /// <summary>
    /// Under auto planning, caps Copies at MaxSheetsPerNest: with a cap of 4, 7 copies become 4; a
    /// cap of 0 or less means no cap.
    /// </summary>
    void UpdateCopies(Nest L)
    {

        var set = WorkflowSettings;
        if (set.AutoPlanning)
        {
            var mps = set.MaxSheetsPerNest;
            if (set.MaxSheetsPerNest > 0 && L.Copies > mps)
                L.Copies = mps;
        }
    }

    public class Solution : IComparable<Solution>
    {
        public string JobFile;
        public bool OK;
        public int Algorithm;

        public IList<Nest> Nests;

        public int RunFlags;

        public string TurretConflict;

        public Solution(IList<Nest> res, int algo)
        {
            Nests = res ?? new List<Nest>();
            Algorithm = algo;
            // Algorithm 9999 is the failure marker; any other value is OK.
            OK = algo != 9999;
        }

        public int CompareTo(Solution other)
        {
            // A null other returns -1, so this solution sorts before it.
            if (other == null)
                return -1;

            var ts = GetWeight(this);
            var ots = GetWeight(other);
            return Math.Sign(ts - ots);
        }

        /// <summary>
        /// Scales each nest's packing, rounded to 2 places, by band: 0.823 rounds to 0.82, times 4
        /// gives 3.28, and 2 copies give 6.56. A nest with an error code counts negative. The sum
        /// is divided by the square of the nest count, so weights 6.56 and 2.0 give 8.56/4 = 2.14,
        /// which favours fewer nests. Packing from 0.3 up to 0.5 is left unscaled.
        /// </summary>
        private double GetWeight(Solution ns)
        {
            if (ns.Nests.Count == 0)
                return 0;
            var weight = ns.Nests.Sum(x =>
            {
                var pk = Math.Round(x.RectPacking, 2);
                if (pk >= 0.8)
                    pk *= 4;
                else if (pk >= 0.65)
                    pk *= 3;
                else if (pk >= 0.5)
                    pk *= 2;
                else if (pk < 0.3)
                    pk *= 0.5;
                pk *= x.Copies;

                if (x.ErrorCode > 0)
                    pk *= -1;

                return pk;
            });

            return weight / (ns.Nests.Count * ns.Nests.Count);
        }
    }
}
