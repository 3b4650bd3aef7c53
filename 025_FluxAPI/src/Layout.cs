/*
 * Exposes a Flux.Layout sheet to API callers. It reads and sets sheet, material and machine values
 * through the wrapped layout and its Config, and derives weights, burning loss and sheet-usage
 * percentages from them. It also drives the main workflows: adding, reloading and renesting parts,
 * part tooling edits, code and output generation, loading and saving. Load turns failures into
 * APIException carrying an EResult. LayoutTimeStudy wraps the layout's Estimates table and scales
 * its entries into lengths, counts and TimeSpans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Flux.API
{
    public class Layout : FlatArranger
    {
        /// <summary>
        /// Holds the same object passed to the FlatArranger base, typed as Flux.Layout so
        /// layout-only members can be reached without casts.
        /// </summary>
        internal readonly Flux.Layout Lay;

        protected internal Layout(Flux.Layout lay) : base(lay) => Lay = lay;

        internal static Layout Wrap(Flux.Layout lay) => lay is null ? null : new Layout(lay);

        /// <summary>
        /// Returns null when obj is not a Flux.Layout.
        /// </summary>
        public static Layout Wrap(object obj) => Wrap(obj as Flux.Layout);

        [Rep(EGTag.Author)]
        public string Author { get => Lay.Author; set => Lay.Author = value; }

        /// <summary>
        /// Cut length times kerf width gives the burned area, which is then multiplied by density
        /// and thickness and divided by 1E+6. For example, 10000 × 0.2 × 7.85 × 5 / 1E6 gives
        /// 0.0785. Returns 0 when no laser page is set.
        /// </summary>
        [Rep(EGTag.BurningLoss)]
        public double BurningLoss => (Lay.Config.LaserPage is null) ? 0 : Lay.CutLength * Lay.Config.LaserPage.StdKerfWidth * Lay.Config.Material.Density * Lay.Config.Thickness / 1E+6;

		/// <summary>
		/// Burned area as a percent of sheet area. For example, 10000 × 0.2 = 2000 over a 3000 by
		/// 1500 sheet (4500000) gives about 0.044.
		/// </summary>
		[Rep(EGTag.BurningLossPercent)]
        public double BurningLossPercent => (Lay.Config.LaserPage is null) ? 0 : Lay.CutLength * Lay.Config.LaserPage.StdKerfWidth / Lay.SheetSize.Area * 100;

        [Rep(EGTag.Copies)]
        public int Copies { get => Lay.Copies; set => Lay.Copies = value; }

		[Rep(EGTag.FileName)]
        public string Filename { get => Lay.Filename; set => Lay.Filename = value; }

        [Rep(EGTag.Film)]
        public EFilm Film => (EFilm)Lay.Config.Film;

        /// <summary>
        /// True while an EditTooling session is active. BeginPartToolingEdit then hands back that
        /// session instead of starting another.
        /// </summary>
        public bool IsInEditToolingMode => Lay.EditToolingMode is not null;

        [Rep(EGTag.LaserPage)]
        LaserDBPage LaserPage => new LaserDBPage(Lay.Config.LaserPage);
        
        [Rep(EGTag.MachineName)]
        public string MachineName => Lay.Config.Machine.Name;
       
        [Rep(EGTag.MachiningTime)]
        public TimeSpan MachiningTime => TimeSpan.FromSeconds(Lay.MachiningTime);
        
        [Rep(EGTag.MainProgNo)]
        public int MainProgNo { get => Lay.MainProgNo; set => Lay.MainProgNo = value; }
        
        [Rep(EGTag.MatlName)]
        public string MatlName => Lay.Config.MaterialName;
        
        public bool Modified => Lay.Modified; 

        [Rep(EGTag.Name)]
        public string Name { get => Lay.Name; set => Lay.Name = value; }

		[Rep(EGTag.SheetName)]
        public string SheetName { get => Lay.SheetName; set => Lay.SheetName = value; }

		[Rep(EGTag.Parts)]
        public LayPart[] Parts => Lay.Parts.Select(a => new LayPart(a)).ToArray();

        LayPicture mPicture;
		[Rep(EGTag.Picture)]
        LayPicture Picture => mPicture ?? (mPicture = new LayPicture(Lay));

        /// <summary>
        /// Gives an empty sequence, not null, when the layout has no remnant list.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Pline> RemnantParts => Lay.RemnantParts?.Select(a => new Pline(a)) ?? Enumerable.Empty<Pline>();

        [Rep(EGTag.RemnantSize)]
        public Size2 RemnantSize
        {
            get
            {
                Flux.Pline[] a = Lay.RemnantParts?.ToArray();
                // Only the bound size of the first remnant is reported; any further remnants are
                // ignored. A blank array gives Size2.Zero.
                return (!a.IsBlank()) ? new Size2(a[0].Bound.Size) : Size2.Zero;
            }
        }

        [Rep(EGTag.SheetSize, Semantics = ESemantics.IsSettable)]
        public Size2 SheetSize { get => new Size2(Lay.SheetSize); set => Lay.SheetSize = value.Q; }

		[Rep(EGTag.SkeletonWeight)]
        public double SkeletonWeight => (Lay.SheetSize.Area - PartArea) * Lay.Config.Thickness * Lay.Material.Density / 1E+6;

		[Rep(EGTag.SheetWeight)]
        public double SheetWeight => Lay.SheetSize.Area * Lay.Config.Thickness * Lay.Material.Density / 1E+6;

        public Margin2 SheetMargin { get => new Margin2(Lay.SheetMargin); set => Lay.SheetMargin = value.Q; }

        /// <summary>
        /// Converts between the API and inner EGrain by underlying value.
        /// </summary>
        public EGrain SheetGrain { get => (EGrain)Lay.SheetGrain; set => Lay.SheetGrain = (Flux.EGrain)value; }

        [Rep(EGTag.SurfaceTreatment)]
        public ETreatment SurfaceTreatment => (ETreatment)Lay.Config.SurfaceTreatment;

		[Rep(EGTag.Thickness)]
        public double Thickness => Lay.Config.Thickness;
        
        [Rep(EGTag.SerialNo)]
        public int SerialNo { get; set; }

        public LayoutSettings Settings => new LayoutSettings(Lay.Settings);

		public CutCAMSettings SettingsCAM => new CutCAMSettings(Lay.Config.Settings);

        [Rep(EGTag.SheetUsed)]
        public double SheetUsed => Fa.PartArea / Lay.SheetArea * 100;
        
        [Rep(EGTag.SheetWasted)]
        public double SheetWasted => 100 - SheetUsed;
        
		[Rep(EGTag.TimeStudy)]
        public LayoutTimeStudy TimeStudy => new LayoutTimeStudy(Lay.Estimate);
        
        public EUnit Unit => (EUnit)Lay.Unit;
        
        [Rep(EGTag.UnitName)]
        internal string UnitName => Unit == EUnit.MM ? "mm" : "in.";

		[Rep(EGTag.WeightUnitName)]
        internal string WeightUnitName => Unit == EUnit.MM ? "kg" : "lbs";

        [Rep(EGTag.NCFilePath)]
        public string NCFilePath { get => Lay.CodeFilePath; set => Lay.CodeFilePath = value; }
        
        [Rep(EGTag.NCFileName)]
        internal string NCFileName => Path.GetFileName(Lay.CodeFilePath ?? "");

        [Rep(EGTag.Vaporize)]
        internal Sheaf.EVaporization Vaporize => Lay.Config.SettingsLaserCAM.Vaporize;

        public Dictionary<string, string> Dict => Lay.Dict;

        /// <summary>
        /// True when any placed item's original technology is a CLGroup.
        /// </summary>
        public bool HasCommonlinedParts => Lay.Children.Any(a => a.OriginalTech is Flux.CLGroup);

        /// <summary>
        /// Loads each file, checks whether it can be nested, and places all the accepted parts in
        /// one call. Returns the rejected files with their reasons. When the layout has a Pattern,
        /// nothing is loaded and a single entry with an empty name and InvalidLayout is returned.
        /// </summary>
        public IEnumerable<(string, EResult)> AddParts(List<string> partFiles)
        {
            var failedParts = new List<(string, EResult)>();
            if (Lay.Pattern is null)
            {
                var parts = new List<Flux.Part>();
                // A null list gives no parts and no failures.
                partFiles?.ForEach(file =>
                {
                    // Only the drawing and the part's misc data are loaded, no technology.
                    var part = FX.LoadPart(file,
                        Flux.Part.EFXLoadFlags.Dwg |
                        Flux.Part.EFXLoadFlags.Misc, null);

                    // Checks run in order: unreadable file, no drawing, then no standard outer
                    // contour. The first one that fails decides the result.
                    var result = (part is null) ? EResult.InvalidFile :
                        (part.Dwg is null) ? EResult.NeedDrawing :
                        (!part.Dwg.OuterPlinesStd.Any()) ? EResult.NeedOneOuterContour : EResult.OK;

                    if (result == EResult.OK)
                    {
                        // Records the source path on the part's info before it is added.
                        part.Info.FileName = file;
                        parts.Add(part);
                    }
                    else failedParts.Add((file, result));
                });
                // Positions are computed for the whole batch at once, and the call is skipped when
                // no file was accepted.
                if (parts.Count > 0)
                    Lay.ComputePosAndAddParts(parts);
            }
            else failedParts.Add(("", EResult.InvalidLayout));
            return failedParts;
        }

        /// <summary>
        /// If a tooling session is already active, it is returned and inserts is ignored. Otherwise
        /// a new session edits the given inserts, or every child of the layout when inserts is
        /// null. AutoExit is turned off; EndPartToolingEdit calls Finish on the active session.
        /// </summary>
        public IDisposable BeginPartToolingEdit(IEnumerable<LayInsert> inserts = null)
        {
            if (Lay.EditToolingMode is not null)
                return Lay.EditToolingMode;
            else if (inserts == null)
                return new Flux.FlatArranger.EditTooling(Lay.Children.ToArray(), false)
                { AutoExit = false };
            return new Flux.FlatArranger.EditTooling(inserts.Select(a => a.Q).ToArray(), false)
            { AutoExit = false };
        }
        
        public bool BringWithinMargin() => Lay.BringWithinMargin();
        
        public void EndPartToolingEdit() => Lay.EditToolingMode?.Finish();

        public string GenerateCode(string ncFilepath) => Lay.GenerateCode(ncFilepath);

        /// <summary>
        /// A non-null dir overwrites both the code and report destinations in the layout's config,
        /// and that change remains after the call. Only outputs whose status is OK are returned,
        /// and the filter runs lazily when the caller enumerates.
        /// </summary>
        public IEnumerable<string> GenerateOutputs(string dir = null)
        {
            if (dir != null)
            {
                Lay.Config.Settings.Outputs.LayoutCodeDestination = dir;
                Lay.Config.Settings.Outputs.LayoutRepDestination = dir;
            }
            Lay.GenAllOutputs(true);
            return Lay.Outputs.Where(x => x.Status == ProgOutput.EStatus.OK).Select(x => x.OutputFile);
        }

        public Figure GetThumbnail(int cx, int cy, Color32 bgrd, bool noTooling)
        {
            using var _ = new HiddenLuxPanel();
            // The hidden panel exists until the method returns, which covers the MakeThumbnail
            // call.
            return new Figure(Lay.MakeThumbnail(new NPoint2(cx, cy), bgrd.Q, noTooling));
        }

        public ECutStatus GetWarnings() => (ECutStatus)Lay.GetWarnings();

        public static Layout Load(Stream stm)
        {
            // A stream that is not a FileStream gives an empty name, which fails the IsFile check.
            // So only FileStreams over an existing file get as far as loading.
            var file = ((stm as FileStream)?.Name) ?? "";
            if (!file.IsFile())
               throw new APIException(EResult.FileNotFound) { File = file};

            // A load exception is kept so it can be rethrown as InvalidFile, wrapping the original
            // and carrying the file name.
            Exception ex = null;
            Flux.Layout lay = null;
            try
            {
                lay = Flux.Layout.Load(stm, true);
            }
            catch (Exception ex0) { ex = ex0; }
            if (lay is not null) return Wrap(lay);
            else if (ex is not null) throw new APIException(EResult.InvalidFile, ex) { File = file};
            // Reached only when loading returned null without throwing; that case is reported as
            // NoMachines.
            throw new APIException(EResult.NoMachines);
        }

        public static Layout Load(string filename)
        {
            // The stream is closed whether Load returns or throws.
            using (var stm = BA.OpenRead(filename))
                return Load(stm);
        }

        public LayoutTimeStudy RedoTimestudyWithZelos()
        {
            // Writes code to tmp.LST in the system temp folder, then returns a new TimeStudy over
            // Lay.Estimate.
            GenerateCode(System.IO.Path.GetTempPath()+"tmp.LST");
            return TimeStudy;
        }

        public void Renest(bool spreadOut)
        {
            Lay.Renest(spreadOut, null);
        }

        public void ReloadPart(LayPart part, string newFilePath)
        {
            Lay.ReloadPart(part.Q.Part, newFilePath);
        }
        public int ReloadParts(IEnumerable<(LayPart, string)> partsToReload)
        {
            // Maps each API row to its inner part before passing the pairs on, and returns the
            // count given by the inner call.
            return Lay.ReloadParts(partsToReload.Select(a => (a.Item1.Q.Part, a.Item2)));
        }

        public bool Save() => Lay.SaveFX(Flux.ESaveFX.Default);
        
        /// <summary>
        /// Casts the API flag to the inner ESaveFX by underlying value.
        /// </summary>
        public bool Save(Stream stm, ESaveFX flag = ESaveFX.Default) => Lay.SaveFX(stm, (Flux.ESaveFX)flag);

        public override string ToString() => Lay.ToString();
        
        public override int GetHashCode() => Lay.GetHashCode();

        public override bool Equals(object obj) => obj is Layout a && a.Lay.Equals(Lay);
    }

    /// <summary>
    /// Read-only view over an Estimates table. Lengths and times are divided by 1000, and times are
    /// then given to TimeSpan as seconds; for example, a CutTime entry of 125000 becomes 125
    /// seconds.
    /// </summary>
    public class LayoutTimeStudy
    {
        readonly Estimates mEst;

        internal LayoutTimeStudy(Estimates est)
        {
            mEst = est;
        }

        public override string ToString() => mEst.ToString();
        
        public override int GetHashCode() => mEst.GetHashCode();

        public override bool Equals(object obj) => obj is LayoutTimeStudy a && a.mEst.Equals(mEst);
        
        [Rep(EGTag.CutLength)]
        public double CutLength => mEst[EST.CutLength] / 1000.0;
        
        [Rep(EGTag.CutTime)]
        public TimeSpan CuttingTime => TimeSpan.FromSeconds(mEst[EST.CutTime] / 1000.0);
        
        [Rep(EGTag.DwellTime)]
        public TimeSpan DwellTime => TimeSpan.FromSeconds(mEst[EST.DwellTime] / 1000.0);
        
        [Rep(EGTag.InnerCutLength)]
        public double InnerCutLength => mEst[EST.InnerCutLength] / 1000.0;
        
        [Rep(EGTag.MarkingLength)]
        public double MarkingLength => mEst[EST.MarkingLength] / 1000.0;
        
        [Rep(EGTag.VaporizeLength)]
        public double VaporizeLength => mEst[EST.VaporizeLength] / 1000.0;
        
        /// <summary>
        /// Counts are returned unscaled, unlike the lengths and times.
        /// </summary>
        [Rep(EGTag.MarkPierceCount)]
        public double MarkPierceCount => mEst[EST.MarkPierceCount];
        
        [Rep(EGTag.OuterCutLength)]
        public double OuterCutLength => mEst[EST.OuterCutLength] / 1000.0;
        
        [Rep(EGTag.PierceCount)]
        public int PierceCount => mEst[EST.PierceCount];
        
        [Rep(EGTag.TotalPierceTime)]
        public TimeSpan PierceTime => TimeSpan.FromSeconds(mEst[EST.PierceTime] / 1000.0);
        
        [Rep(EGTag.TotalTime)]
        public TimeSpan TotalTime => TimeSpan.FromSeconds(mEst[EST.TotalTime] / 1000.0);
       
        [Rep(EGTag.TraverseLength)]
        public double TraverseLength => mEst[EST.TraverseLength] / 1000.0;
       
        [Rep(EGTag.VaporizeTime)]
        public TimeSpan VaporizeTime => TimeSpan.FromSeconds(mEst[EST.VaporizeTime] / 1000.0);
        
        [Rep(EGTag.TraverseTime)]
        public TimeSpan TraverseTime => TimeSpan.FromSeconds(mEst[EST.TraverseTime] / 1000.0);
    }
}
