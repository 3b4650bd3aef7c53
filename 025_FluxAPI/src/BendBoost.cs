/*
 * Runs a batch bend-programming job for one part, with the public properties acting as job
 * settings. DoAutoCompute loads the geometry and applies those settings. Unless the existing
 * solution already matches, it then builds a bend or fold solution with automatic tooling.
 * GenerateOutputs writes NC code, reports, an FX file and an .out file, and BatchTSO combines
 * several finished FX files into one optimized batch. Problems found are appended to Messages as
 * Msg entries, so callers read Messages after each step. Language and unit are process-wide
 * settings on FX and Hub: the output and batch steps restore them in finally blocks, but the
 * calculation step leaves them set.
 */
extern alias B;
using System.ComponentModel;
using Flux;
using B::Flux;

namespace Flux.API {

[CS(60130)]
public class BendBoost {
    /// <summary>
    /// Set from the part's GAPAdjusted flag after each successful calculation and exposed read-only
    /// through UnfoldedPartChanged.
    /// </summary>
    bool mUnfoldedPartChanged;
    public List<Msg> Messages { get; } = new List<Msg>();
    public List<OutputFile> Outputs { get; } = new List<OutputFile>();

    public string Author { get; set; }
    public string Comment { get; set; }
    public string Customer { get; set; }
    public string GeometryFile { get; set; }
    public string MeshesFile { get; set; }
    public string Material { get; set; }
    public float TensilStrength { get; set; }
    public string NCMaterialName { get; set; }
    public float Density { get; set; }
    public string BendMaterial { get; set; }
    public string NCReleasePath { get; set; }
    public string Workplace { get; set; }
    public EBendCalc BendDeductionCalculation { get; set; }
    public ELanguage UILanguage { get; set; }
    public EUnit UIUnit { get; set; }
    public ELanguage SetupPlanLanguage { get; set; }
    public EUnit SetupPlanUnit { get; set; }
    public EGapFlags GeometryAdapt { get; set; }
    /// <summary>
    /// -1 means no program number; SetDataAndCalculate writes it to the part only when it is 0 or
    /// more.
    /// </summary>
    public int DlcNumber { get; set; } = -1;
    /// <summary>
    /// Either a placeholder (&lt;Default&gt;, &lt;Inventory&gt;, &lt;Catalog&gt;) or the name of a
    /// tool list; see GetToolList.
    /// </summary>
    public string ToolList { get; set; }

    public bool UnfoldedPartChanged => mUnfoldedPartChanged;

    public string Name { get; set; }
    public Part Part { get; private set; }
    public string DwgNumber { get; set; }

    public BendBoost() {
    }

    /// <summary>
    /// Loads the technology, model, drawing and pattern sections so UpdateBendSolution or
    /// GenerateOutputs can work on the part directly.
    /// </summary>
    public BendBoost(string fxPath) {
        var x = FX.LoadPart(fxPath, B::Flux.Part.EFXLoadFlags.LoadBendTech | B::Flux.Part.EFXLoadFlags.LoadFoldTech
            | B::Flux.Part.EFXLoadFlags.LoadModel | B::Flux.Part.EFXLoadFlags.LoadDrawing
            | B::Flux.Part.EFXLoadFlags.LoadPattern);
        this.Part = Part.Wrap(x);
    }

    public BendBoost(Stream fxFileStream) {
        this.Part = API.Part.LoadFX(fxFileStream);
    }

    /// <summary>
    /// Full run from GeometryFile: Load, apply settings and calculate, then turn the part's status
    /// bits into Messages. BA.BoostCmd is set for the run and cleared in finally even if a step
    /// throws. Returns false when loading or calculation produced no part; the reason is already in
    /// Messages.
    /// </summary>
    [Browsable (false)]
    public bool DoAutoCompute() {
        try {
            BA.BoostCmd = "AUTOCOMPUTE";
            Part = Part.Wrap(SetDataAndCalculate(Load()));
            if (Part is null) return false;
            GenerateMessages(Part.Q);

            mUnfoldedPartChanged = (Part.Flags & API.Part.EFlags.GAPAdjusted) != 0;
            return true;
        }
        finally {
            BA.BoostCmd = null;
        }
    }

    /// <summary>
    /// Recalculates from the part already held, so Part must have been set by a constructor or an
    /// earlier run. It skips Load but reuses the same settings path as DoAutoCompute.
    /// </summary>
    [Browsable (false)]
    public bool UpdateBendSolution() {
        Part = API.Part.Wrap(SetDataAndCalculate(Part.Q));
        if (Part is null) return false;
        GenerateMessages(this.Part.Q);
        mUnfoldedPartChanged = (Part.Flags & API.Part.EFlags.GAPAdjusted) != 0;
        return true;
    }

    /// <summary>
    /// Writes all outputs into outputDir and appends their paths to Outputs, doing nothing when no
    /// part is loaded. The global language and unit are switched for the output and restored in
    /// finally.
    /// </summary>
    [Browsable (false)]
    public void GenerateOutputs(bool console, bool forceSave, string outputDir) {
        if (Part == null)
            return;

        var mainUnit = FX.Env.Language;
        var uiunit = Hub.GetUIUnit();
        try {
            // Outputs use the setup plan language but the UI unit.
            FX.SetLanguage((B::Flux.ELanguage)this.SetupPlanLanguage, false);
            Hub.SetUIUnit((B::Flux.EUnit)this.UIUnit);

            if (console)
                LuxPanel.Create(true);

            if (Part.BendTech is not null) {
                var bt = Part.Q.BendTech;
                bt.Settings.Outputs.BendCodeDestination = outputDir;
                bt.Settings.Outputs.BendRepDestination = outputDir;
                // Bend outputs are written when there are no errors, when forced, or when
                // OverbendBNC is set; fold outputs only in the first two cases.
                if (bt.ErrorCount == 0 || forceSave || bt.OverbendBNC) {
                    bt.GenAllOutputs(true);
                    Outputs.AddRange(GetOutputFilesFromProgOutputs(bt.Outputs));
                }
            }
            else if (Part.FoldTech is not null) {
                var ft = Part.Q.FoldTech;
                ft.Settings.Outputs.FoldCodeDestination = outputDir;
                ft.Settings.Outputs.FoldRepDestination = outputDir;
                if (ft.ErrorCount == 0 || forceSave) {
                    ft.GenAllOutputs(s => true);
                    Outputs.AddRange(GetOutputFilesFromProgOutputs(ft.Outputs));
                }
            }

            // Without GeometryFile the part's own file name is reused. A .fx input of any case
            // gets -out appended, e.g. C:\in\p.fx becomes outputDir\p-out.fx, while C:\in\p.geo
            // becomes outputDir\p.fx.
            var fxOut = GeometryFile;
            if (fxOut.IsBlank()) fxOut = Path.Combine(outputDir, Path.GetFileName(Part.Info.FileName));
            else {
                if (fxOut.ToUpper().EndsWith(".FX")) {
                    var x = fxOut;
                    fxOut = x[..^3] + "-out";
                }
                fxOut = Path.ChangeExtension(fxOut, ".fx");
                fxOut = Path.Combine(outputDir, Path.GetFileName(fxOut));
            }
            Part.SaveFX(fxOut, ESaveFX.Default);

            // The .out file shares the FX file's name, e.g. p-out.fx gives p-out.out.
            var pathOut = Path.ChangeExtension(fxOut, ".out");
            Part.Q.Model.GenOutFileForBoost(pathOut);

            Outputs.Add(new OutputFile(fxOut, EOutputKind.FX));
            Outputs.Add(new OutputFile(pathOut, EOutputKind.OUT));
        }
        finally {
            FX.SetLanguage(mainUnit, false);
            Hub.SetUIUnit(uiunit);
        }
    }

    /// <summary>
    /// Reads the status of an already computed FX file without recalculating, collecting the
    /// messages in a throwaway instance.
    /// </summary>
    [Browsable (false)]
    public static List<Msg> GetMessagesFromFX(string fxFile) {
        var bb = new BendBoost();
        var part = FX.LoadPart(fxFile, B::Flux.Part.EFXLoadFlags.LoadBendTech | B::Flux.Part.EFXLoadFlags.LoadFoldTech
            | B::Flux.Part.EFXLoadFlags.LoadModel | B::Flux.Part.EFXLoadFlags.LoadDrawing
            | B::Flux.Part.EFXLoadFlags.LoadPattern);
        bb.GenerateMessages(part);
        return bb.Messages;
    }

    /// <summary>
    /// Builds the text of one message in each language from 1 to 24 by switching the global
    /// language and calling XL, keyed by the language name. The original language is restored at
    /// the end.
    /// </summary>
    [Browsable (false)]
    public static TranslatedMsg TranslateMessage(Msg m) {
        var ret = new TranslatedMsg();
        ret.ErrorID = (int)m.E;
        var mainLanguage = FX.Env.Language;
        // Stage messages built by Message carry the stage in Args[0]; its name prefixes the text
        // and only the later arguments are copied. Status codes found in the ErrId tables are
        // mapped through them first.
        if (m.EB != 0 || m.EC != 0) {
            for (int i = 1; i < 25; i++) {
                var lang = (ELanguage)i;
                FX.SetLanguage((B::Flux.ELanguage)lang, false);
                string stage = ((B::Flux.IBSimStage)m.Args[0]).Name;
                string msg = null;
                if (m.EB != 0) {
                    if (BSimCell.ErrId.TryGetValue(m.EB, out var id)) msg = id.XL();
                    else msg = m.EB.XL();
                }
                else if (m.EC != 0) {
                    if (BSimCell.CErrId.TryGetValue(m.EC, out var id)) msg = id.XL();
                    else msg = m.EC.XL();
                }
                ret.Msg.Add(lang.ToString(), $"{stage}: {msg}");
            }
            for (int i = 1; i < m.Args.Length; i++)
                ret.Args.Add(m.Args[i].ToString());
        }
        else {
            // Other messages use the FBoost code's text and copy all arguments, with null
            // arguments staying null.
            for (int i = 1; i < 25; i++) {
                var lang = (ELanguage)i;
                FX.SetLanguage((B::Flux.ELanguage)lang, false);
                ret.Msg.Add(lang.ToString(), m.E.XL());
            }
            foreach (var arg in m.Args)
                ret.Args.Add(arg?.ToString());
        }
        FX.SetLanguage(mainLanguage, false);
        return ret;
    }

    /// <summary>
    /// One reported issue: E is the public code, while EB or EC is non-zero only for per-stage bend
    /// status bits.
    /// </summary>
    public class Msg {
        public bool Error;
        public FBoost.E E;
        public B::Flux.EBStatus EB;
        public B::Flux.EBCStatus EC;
        public object[] Args;
    }

    public enum EOutputKind {
        NC,
        Report,
        OUT,
        FX
    }

    public class OutputFile {
        public string FilePath;
        public EOutputKind FileType;
        public OutputFile(string filePath, EOutputKind fileType) {
            this.FilePath = filePath;
            this.FileType = fileType;
        }
    }

    public class TranslatedMsg {
        public List<string> Args { get; set; } = new();
        /// <summary>
        /// Keyed by ELanguage name, one entry per language 1 to 24.
        /// </summary>
        public Dictionary<string, string> Msg = new();
        public int ErrorID;
    }

    /// <summary>
    /// Returns null after recording FileMissing or CantLoadPart. When MeshesFile is given it must
    /// exist, and its meshes are loaded using the sheet thickness read from the geometry file.
    /// </summary>
    private B::Flux.Part Load() {
        if (!GeometryFile.IsFile()) {
            Error(FBoost.E.FileMissing, [GeometryFile]);
            return null;
        }

        Dictionary<string, Flux.Mesh3> meshes = null;
        if (!MeshesFile.IsBlank()) {
            if (!MeshesFile.IsFile()) {
                Error(FBoost.E.FileMissing, [MeshesFile]);
                return null;
            }
            var thickness = GetThicknessFromGeo(GeometryFile);
            meshes = B::Flux.FBoost.LoadBoostMeshes(MeshesFile, thickness);
        }

        B::Flux.Part part;
        try {
            // The meshes reach the loader under the boostFormMeshes option; any exception from
            // loading is recorded as CantLoadPart.
            part = FX.LoadPart(GeometryFile, B::Flux.Part.EFXLoadFlags.LoadBendTech | B::Flux.Part.EFXLoadFlags.LoadFoldTech
                | B::Flux.Part.EFXLoadFlags.LoadModel | B::Flux.Part.EFXLoadFlags.LoadDrawing
                | B::Flux.Part.EFXLoadFlags.LoadPattern, new() {
                    ["boostFormMeshes"] = meshes,
                });
        }
        catch {
            Error(FBoost.E.CantLoadPart, [GeometryFile]);
            return null;
        }

        if (part == null) {
            Error(FBoost.E.CantLoadPart, [GeometryFile]);
            return null;
        }

        // Meshes are attached directly only when the drawing has no form information of its own.
        if (!MeshesFile.IsBlank()) {
            if (part.Dwg?.FormInfos == null)
                part.BoostMeshes = meshes?.Values.ToArray();
        }

        return part;
    }

    /// <summary>
    /// Finds the exact line #~11 and parses the seventh line after it, e.g. a marker at index 3
    /// reads lines[10]. Returns 0 when the path is empty or missing, the marker is absent, or the
    /// file ends too early.
    /// </summary>
    private double GetThicknessFromGeo(string geoPath) {
        if (string.IsNullOrEmpty(geoPath) || !File.Exists(geoPath))
            return 0;

        var lines = File.ReadAllLines(geoPath);
        var index = Array.IndexOf(lines, "#~11");
        if (index == -1)
            return 0;

        if (index + 7 >= lines.Length)
            return 0;
        
        return lines[index + 7].ToDouble();
    }

    /// <summary>
    /// Copies the job settings onto the part, then recalculates only when the part has no bend
    /// solution or the comparison below finds a difference. Non-blank settings overwrite the part's
    /// values; blank ones leave them unchanged.
    /// </summary>
    private B::Flux.Part SetDataAndCalculate(B::Flux.Part part) {
        if (part == null)
            return null;

        bool sameToollist = false;
        // With a Workplace, the solution matches when the machine id equals it; otherwise a chain
        // of tool list, bend calculation and material comparisons decides. GetToolList may record
        // BadToolList here.
        if (part.BendTech != null) {
            sameToollist = !string.IsNullOrEmpty(Workplace) ? part.BendTech.BMachine.Id == Workplace : AreToollistsEqual(GetToolList(part.BendTech.BMachine)) && !string.IsNullOrEmpty(ToolList) ? part.Settings.Bend.BendCalc == GetBendCalcFlag(BendDeductionCalculation) : !Name.IsBlank() ? part.MatlName == Material : TensilStrength > 0.01 ? part.Info.Material.Tensile == TensilStrength : Density > 0.01 ? part.Info.Material.Density == Density : !BendMaterial.IsBlank() ? part.Info.Dict["BendMaterial"] == BendMaterial : true;
        }

        if (DlcNumber > -1) part.Info.ProgNo = this.DlcNumber;
        if (!DwgNumber.IsBlank()) part.Info.Dict["DwgNumber"] = DwgNumber;
        // Renaming keeps the folder and extension, e.g. D:\x\old.fx with Name P1 becomes
        // D:\x\P1.fx.
        if (!Name.IsBlank()) {
            part.Info.Name = this.Name;
            var filepath = Path.GetDirectoryName(part.Info.FileName);
            var ext = Path.GetExtension(part.Info.FileName);
            part.Info.FileName = Path.Combine(filepath, Name + ext);
        }

        if (!NCReleasePath.IsBlank()) part.Info.Dict["NCReleasePath"] = NCReleasePath;
        if (!Comment.IsBlank()) part.Info.Comments = Comment;
        if (!Author.IsBlank()) part.Info.Dict["Author"] = Author;
        if (!Customer.IsBlank()) part.Info.Dict["Customer"] = Customer;
        // The unit is reset to the default before the language is set, then set to UIUnit; these
        // global settings stay in effect after this method returns.
        Hub.SetUIUnit(B::Flux.FX.DefaultUnit);
        FX.SetLanguage((B::Flux.ELanguage)this.UILanguage, false);
        Hub.SetUIUnit((B::Flux.EUnit)this.UIUnit);
        // The setup plan unit is stored on the part itself.
        part.Info.Unit = (B::Flux.EUnit)this.SetupPlanUnit;

        if (!sameToollist)
            part = CalculateBendSolution(part);

        return part;
    }

    /// <summary>
    /// Switches the part to folding on the given machine, with GeometryAdapt applied as part flags
    /// and mirrored into the switch flags. Known failure results map to matching codes and all
    /// others to CantSwitchToBending; on failure null is returned.
    /// </summary>
    private B::Flux.Part ToolUpForFold(B::Flux.FoldMachine fmc, B::Flux.Part part) {
        B::Flux.EDoFlags flags = 0;

        part.Flags |= GetGAPFlags(this.GeometryAdapt);
        if (part.Flags.HasFlag(B::Flux.Part.EFlags.AdaptKeep2D)) flags |= B::Flux.EDoFlags.AdaptKeep2D;
        if (part.Flags.HasFlag(B::Flux.Part.EFlags.AdaptKeep3D)) flags |= B::Flux.EDoFlags.AdaptKeep3D;
        if (part.Flags.HasFlag(B::Flux.Part.EFlags.AdaptAuto)) flags |= B::Flux.EDoFlags.AdaptAuto;
        var result = part.DoSwitchToFolding(flags, fmc);
        if (result != B::Flux.EResult.OK) {
            var err = FBoost.E.CantSwitchToBending;
            switch (result) {
            case B::Flux.EResult.NoLicense: err = FBoost.E.NoLicense; break;
            case B::Flux.EResult.NoMCLicense: err = FBoost.E.NoMCLicense; break;
            case B::Flux.EResult.PartTooThin: err = FBoost.E.PartTooThin; break;
            case B::Flux.EResult.PartTooThick: err = FBoost.E.PartTooThick; break;
            case B::Flux.EResult.PartTooSmall: err = FBoost.E.PartTooSmall; break;
            case B::Flux.EResult.PartTooBig: err = FBoost.E.PartTooBig; break;
            }
            Error(err, [GeometryFile]);
            return null;
        }

        return part;
    }

    /// <summary>
    /// APPSETTING adds no flag, leaving the part's own flags as they are; any value not listed
    /// falls back to AdaptAuto.
    /// </summary>
    private B::Flux.Part.EFlags GetGAPFlags(EGapFlags eGap) {
        switch (eGap) {
        case EGapFlags.KEEP2D:
            return B::Flux.Part.EFlags.AdaptKeep2D;
        case EGapFlags.KEEP3D:
            return B::Flux.Part.EFlags.AdaptKeep3D;
        case EGapFlags.APPSETTING:
            return 0;
        default:
            return B::Flux.Part.EFlags.AdaptAuto;
        }
    }

    /// <summary>
    /// Every value other than KFactor, including unknown ones, gives Default.
    /// </summary>
    private B::Flux.Sheaf.EBendCalc GetBendCalcFlag(EBendCalc bdc) {
        switch (bdc)
        {
            case EBendCalc.Default: return B::Flux.Sheaf.EBendCalc.Default;
            case EBendCalc.KFactor: return B::Flux.Sheaf.EBendCalc.KFactor;
            default: return B::Flux.Sheaf.EBendCalc.Default;
        }
    }

    /// <summary>
    /// Resolves ToolList against the machine. &lt;Default&gt; and &lt;Inventory&gt; both give its
    /// inventory, &lt;Catalog&gt; gives its catalog, and other names use a global lookup. An empty
    /// ToolList gives null; an unknown name records BadToolList and gives null.
    /// </summary>
    private B::Flux.BToolList GetToolList(B::Flux.BendMachine bmc) {
        B::Flux.BToolList ret = null;
        if (!string.IsNullOrEmpty(ToolList)) {
            switch (ToolList) {
            case "<Default>":
            case "<Inventory>":
                ret = bmc.Inventory;
                break;
            case "<Catalog>":
                ret = bmc.Catalog;
                break;
            default:
                if (B::Flux.BToolLists.Find(this.ToolList) is not { } tl) {
                    Error(FBoost.E.BadToolList, this.ToolList);
                    return null;
                }
                ret = tl;
                break;
            }
        }

        return ret;
    }

    /// <summary>
    /// For the placeholder names a list matches only if it holds all tools; otherwise the names
    /// must be equal. A null list does not match.
    /// </summary>
    private bool AreToollistsEqual(B::Flux.BToolList toollist) {
        bool equal = false;
        if (toollist != null) {
            if (ToolList == "<Default>" || ToolList == "<Inventory>" || ToolList == "<Catalog>") equal = toollist.IsAllTools;
            else equal = ToolList == toollist.Name;
        }

        return equal;
    }

    /// <summary>
    /// Builds a new bend solution: applies material settings, makes a 3D model if missing, picks a
    /// machine and runs automatic tooling. Returns null with an error recorded when a step fails,
    /// or hands over to ToolUpForFold when the workplace is a folding machine.
    /// </summary>
    private B::Flux.Part CalculateBendSolution(B::Flux.Part part) {
        if (!this.Material.IsBlank()) {
            part.MatlName = this.Material;
        }

        // Values of 0.01 or less count as unset. Tensile strength and bend material are also
        // stored in Info.Dict, where BatchTSO reads them back.
        if (this.TensilStrength > 0.01) {
            part.Info.Dict["TensileStrength"] = this.TensilStrength.ToS();
            part.Info.Material.Tensile = this.TensilStrength;
        }

        if (!this.NCMaterialName.IsBlank()) {
            part.Info.Dict["NCMaterialName"] = this.NCMaterialName;
        }
        
        if (this.Density > 0.01) {
            part.Info.Dict["Density"] = this.Density.ToS();
            part.Info.Material.Density = this.Density;
        }

        // The alias is cleared first, so a blank BendMaterial removes any earlier alias; a found
        // material sets it to its Id only when its own BendAlias is 0.
        part.Info.Material.BendAlias = 0;
        if (!this.BendMaterial.IsBlank()) {
            part.Info.Dict["BendMaterial"] = this.BendMaterial;
            var matl = B::Flux.Material.Find(this.BendMaterial, true);
            if (matl is not null && matl.BendAlias == 0)
                part.Info.Material.BendAlias = matl.Id;
        }

        if (part.Model == null) {
            var result = part.DoSwitchTo3D(0);
            if (result != B::Flux.EResult.OK) {
                // NeedModel is reported as NoBendLines, any other failure as CantConvertTo3D.
                Error(result == B::Flux.EResult.NeedModel ? FBoost.E.NoBendLines : FBoost.E.CantConvertTo3D, [GeometryFile]);
                return null;
            }
        }

        B::Flux.BendMachine bmc = null;
        B::Flux.MCIndex mci = null;
        // Without a Workplace the part keeps its current machine; otherwise the first installed
        // machine entry matching Workplace is used.
        if (part.BendTech is not null && string.IsNullOrEmpty(Workplace)) {
            bmc = part.BendTech.BMachine; // Match: use part's existing machine
        }
        else {
            mci = B::Flux.MCIndex.Installed.FirstOrDefault(a => a.Matches(this.Workplace));
            if (mci is not null) bmc = B::Flux.BendMachine.Get(mci.Id);
        }
        // With no bend machine, try a fold machine under the matched id, or under the raw
        // Workplace string if nothing matched.
        if (bmc == null) {
            var bmcId = this.Workplace;
            if (mci is not null) bmcId = mci.Id;
            var fmc = B::Flux.FoldMachine.Get(bmcId);
            if (fmc is not null) return ToolUpForFold(fmc, part);
        }

        if (bmc == null) {
            Error(FBoost.E.BadWorkplace, [Workplace]);
            return null;
        }

        // The deduction method is set before BendTech.Make and the geometry adapt flags after it.
        part.Settings.Bend.BendCalc = GetBendCalcFlag(BendDeductionCalculation);

        var result2 = B::Flux.BendTech.Make(part, bmc, 0);
        if (result2 != B::Flux.EResult.OK) {
            Error(FBoost.E.CantSwitchToBending, [GeometryFile]);
            return null;
        }

        part.Flags |= GetGAPFlags(GeometryAdapt);

        var tech = part.BendTech;
        // The tool list is resolved against the chosen machine just before automatic setup.
        tech.Inventory = GetToolList(bmc);
        BendTooler.Process(tech, B::Flux.EDoFlags.AutoBatchBendSetup, null, null);

        return part;
    }

    /// <summary>
    /// Converts status bits into Messages by testing each of 64 bits. A set bit is matched by name
    /// to an FBoost.E value, falling back to Other. For a bend stage, a bit in both the warning and
    /// error masks produces two messages.
    /// </summary>
    private void GenerateMessages(B::Flux.Part part) {
        if (part == null)
            return;

        if (part.BendTech is not null) {
            var tech = part.BendTech;
            foreach (var stage in tech.Stages) {
                var op = stage as B::Flux.BendOp;
                for (int f = 0; f < 64; f++) {
                    var flag = (B::Flux.EBStatus)(1uL << f);
                    if ((stage.State & flag) != 0) {
                        if (!Enum.TryParse(flag.ToString(), out FBoost.E e))
                            e = FBoost.E.Other;
                        object arg;
                        // Some bits carry a number: the reference bend counted from 1, or a load
                        // as a percentage, e.g. force 50 on a die rated 200 gives 25.
                        switch (1L << f) {
                        case 0x4000000L: arg = op.ACB.RefBend + 1; break;
                        case 0x80000000L: arg = (100f * op.LinearForce / ((B::Flux.BTool)op.UsedDie).MaxLoad).ToS(1); break;
                        case 0x100000000L: arg = (100f * op.LinearForce / ((B::Flux.BTool)op.UsedPunch).MaxLoad).ToS(1); break;
                        case 0x200000000L: arg = (100 * op.MCLoadFactor).ToS(1); break;
                        default: arg = null; break;
                        }
                        if ((flag & B::Flux.EBStatus.AllWarnings) != 0)
                            Message(e, flag, default, stage, true, arg);

                        if ((flag & B::Flux.EBStatus.AllErrors) != 0)
                            Message(e, flag, default, stage, false, arg);
                    }
                }

                for (int f = 0; f < 64; f++) {
                    var cFlag = (B::Flux.EBCStatus)(1uL << f);
                    if ((stage.CState & cFlag) != 0) {
                        if (!Enum.TryParse(cFlag.ToString(), out FBoost.E e))
                            e = FBoost.E.Other;
                        object arg;
                        switch (1L << f) {
                            // The percentage is part plus gripper weight over payload, e.g. 30
                            // plus 10 on 80 gives 50.
                            case 0x40000000000L:
                                arg = (100 * (tech.Cell.PartWeight + tech.Cell.Gripper.Weight) /
                                      tech.Cell.Payload).ToS(1);
                                break;
                            default: arg = null; break;
                        }
                        if ((cFlag & B::Flux.EBCStatus.AllErrors) != 0)
                            Message(e, default, cFlag, stage, false, arg);

                        if ((cFlag & B::Flux.EBCStatus.AllWarnings) != 0)
                            Message(e, default, cFlag, stage, true, arg);
                    }
                }
            }

            // A machine without NC permission adds NoMCLicense after the stage messages.
            if (!tech.BMachine.IsNCAllowed) Error(FBoost.E.NoMCLicense);
                
        }
        else if (part.FoldTech is not null) {
            var tech = part.FoldTech;
            foreach (var op in tech.Ops) {
                // Skipped fold ops only warn, numbered from 1. For other ops, a bit in the warning
                // mask takes precedence over the error mask.
                if (op.IsSkipped) Warning(FBoost.E.BendSkipped, op.SeqNo + 1);
                else {
                    for (int f = 0; f < 64; f++) {
                        var flag = (B::Flux.EFStatus)(1uL << f);
                        if ((op.State & flag) != 0) {
                            if (!Enum.TryParse(flag.ToString(), out FBoost.E e))
                                e = FBoost.E.Other;
                            if ((flag & B::Flux.EFStatus.AllWarnings) != 0)
                                Warning(e, op.SeqNo + 1);
                            else if ((flag & B::Flux.EFStatus.AllErrors) != 0)
                                Error(e, op.SeqNo + 1);
                        }
                    }
                }
            }

            if (!part.FoldTech.FMachine.IsNCAllowed)
                Error(FBoost.E.NoMCLicense);
        }
    }

    /// <summary>
    /// Combines finished bend FX files into one TSO batch in outfolder. Each file must load with a
    /// bend solution on the first file's machine and be ready for TSO. The first failure records an
    /// error and returns false before anything is optimized. Language and unit are restored in
    /// finally.
    /// </summary>
    public bool BatchTSO(bool console, List<string> bendSolutionPaths, string outfolder) {
        var mainLanguage = FX.Env.Language;
        var uiunit = Hub.GetUIUnit();
        try {
            FX.SetLanguage((B::Flux.ELanguage)SetupPlanLanguage, false);
            Hub.SetUIUnit((B::Flux.EUnit)SetupPlanUnit);

            if (console)
                LuxPanel.Create(true);

            var parts = new List<B::Flux.Part>();
            if (!outfolder.IsBlank()) Directory.CreateDirectory(outfolder);
            B::Flux.BendMachine bmc0 = null;
            foreach (var fxFile in bendSolutionPaths) {
                var part = FX.TryLoadPart(fxFile);
                if (part == null || part.BendTech == null) {
                    Error(FBoost.E.CantLoadPart, fxFile);
                    return false;
                }

                var tech = part.BendTech;
                if (bmc0 == null) bmc0 = tech.BMachine;
                if (tech.BMachine != bmc0) {
                    Error(FBoost.E.DifferentMachines, fxFile);
                    return false;
                }

                if (!tech.ReadyForTSO) {
                    Error(FBoost.E.NotReadyForTSO, fxFile);
                    return false;
                }

                if (!outfolder.IsBlank()) {
                    tech.Settings.Outputs.BendCodeDestination = outfolder;
                    tech.Settings.Outputs.BendRepDestination = outfolder;
                }

                part.Info.BoostLanguage = (B::Flux.ELanguage)this.SetupPlanLanguage;
                part.Info.BoostUnit = (B::Flux.EUnit)this.SetupPlanUnit;

                // Reapplies the tensile strength and bend material that CalculateBendSolution
                // stored in Info.Dict; a missing or non-positive tensile value is ignored.
                var tensile = part.Info.Dict.SafeGet("TensileStrength", "").ToFloat(0);
                if (tensile > 0)
                    part.Info.Material.Tensile = tensile;

                var matl = part.Info.Dict.SafeGet("BendMaterial", "");
                if (matl != "") {
                    var m = B::Flux.Material.Find(matl, true);
                    if (m is not null && m.BendAlias == 0)
                        part.Info.Material.BendAlias = m.Id;
                }

                parts.Add(part);
            }

            // An empty path list returns false without creating a batch.
            if (parts.Count == 0)
                return false;

            var tso = new B::Flux.TSOBatch();
            tso.Settings.CopyPartsToInput = false;
            // The batch file is named boost.tso inside outfolder.
            tso.Filename = $@"{outfolder}\boost.tso";

            foreach (var p in parts)
                tso.AddPart(p);

            tso.Optimize();
            tso.SaveResults(e => { });
        }
        finally {
            FX.SetLanguage(mainLanguage, false);
            Hub.SetUIUnit(uiunit);
        }

        return true;
    }

    /// <summary>
    /// Converts each ProgOutput in order; kinds with no mapping give a null entry.
    /// </summary>
    private List<OutputFile> GetOutputFilesFromProgOutputs(IEnumerable<ProgOutput> progOutputs) {
        var files = new List<OutputFile>();
        progOutputs.ForEach(s => files.Add(this.GetOutputFileFromProgOutput(s)));
        
        return files;
    }

    /// <summary>
    /// FoldCode is listed as OUT; unmapped kinds give null.
    /// </summary>
    private OutputFile GetOutputFileFromProgOutput(ProgOutput progOutput) {
        return progOutput.Kind switch {
            B::Flux.ProgOutput.EKind.BendCode or B::Flux.ProgOutput.EKind.AnyNCCode => new OutputFile(progOutput.OutputFile, EOutputKind.NC),
            B::Flux.ProgOutput.EKind.Report => new OutputFile(progOutput.OutputFile, EOutputKind.Report),
            B::Flux.ProgOutput.EKind.FXPart => new OutputFile(progOutput.OutputFile, EOutputKind.FX),
            B::Flux.ProgOutput.EKind.FoldCode => new OutputFile(progOutput.OutputFile, EOutputKind.OUT),
            _ => null
        };
    }

    /// <summary>
    /// Error sets Error to true; Warning leaves it false, with EB and EC at zero.
    /// </summary>
    private void Error(FBoost.E e, params object[] args) {
        this.Messages.Add(new Msg() { E = e, Error = true, Args = args });
    }

    /// <summary>
    /// The stage is always Args[0], with the optional extra value second; TranslateMessage relies
    /// on this order.
    /// </summary>
    private void Message(FBoost.E code, B::Flux.EBStatus eb, B::Flux.EBCStatus ec, B::Flux.IBSimStage stage, bool error, object extraArg = null) {
        object[] args = [stage];
        if (extraArg is not null)
            args = [.. args, extraArg];
        this.Messages.Add(new Msg() { E = code, EB = eb, EC = ec, Args = args, Error = error });
    }

    private void Warning(FBoost.E e, params object[] args) {
        this.Messages.Add(new Msg() { E = e, Args = args });
    }
}

}
