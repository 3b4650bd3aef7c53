/*
 * Lays out job, layout and label reports on a page device that writes either HTML or PDF. It moves
 * a drawing cursor (X, Y) and keeps a stack of nested rectangular sections whose bounds grow as
 * content is drawn. The registered report makers pick a report class by object type and report
 * kind, and construct it, which opens the device and the root section. They then call Generate,
 * which draws everything and returns the device's bytes. Each drawing helper draws at the cursor,
 * unions its rectangle into the innermost section and the page bound, and moves the cursor;
 * disposing a section folds it into the page and either continues the row or schedules a new line.
 * A layout report can run as a sub-report inside a job report by sharing the parent's section
 * stack, device and colour tags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aegis.API;
using Flux.API;
using static Dradetor.BConverters;
using FontWeight = System.Windows.FontWeight;
using FontWeights = System.Windows.FontWeights;
using Geometry = System.Windows.Media.Geometry;
using Matrix = System.Windows.Media.Matrix;
using Pline = Flux.API.Pline;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using Vector = System.Windows.Vector;
using System.Windows.Controls;

namespace Dradetor
{
    public abstract partial class HtmlReport
    {
        /// <summary>
        /// Sub-report index; when nonzero it becomes the "_s{n}" suffix that DrawLyt appends to
        /// shape-reference keys, so each layout drawn inside one job report gets its own set of
        /// keys.
        /// </summary>
        protected int mnSubRep;
        /// <summary>
        /// Set when a column (non-row) section is disposed. The next Section constructor consumes
        /// it and calls NewLine first, so the following block starts below the finished one.
        /// </summary>
        private bool StartNewLine;
        /// <summary>
        /// Union of everything drawn on the current device page. Its YMax is where NewLine and the
        /// table helpers put the next line. EnsureAvailableHeight and AddNewPage reset it to a
        /// point at the margins when a PDF page is started.
        /// </summary>
        protected Bound2 Page;
        /// <summary>
        /// Section opened with NewSection(tile: true). Every section disposed on the same page
        /// while it is set is also unioned into it, so the tile grows to cover its children.
        /// </summary>
        private Section Tile;
        public readonly IPageDevice Dev;
        /// <summary>
        /// Stack of open sections: the first entry is the root created by the format constructor,
        /// and Last() is the innermost one that drawing helpers grow. Sub-reports share this same
        /// list with their parent.
        /// </summary>
        private readonly List<Section> mSections;
        /// <summary>
        /// Factor 96/72 used by Pt2Px to turn point sizes into pixel sizes, and by the layout
        /// preview to enlarge its box.
        /// </summary>
        private const double Scale = 1.3333333333333333;
        /// <summary>
        /// Left margin; row sections starting here get no extra 5-unit gap, and CheckSpace never
        /// wraps at this X.
        /// </summary>
        private const int Left = 20;
        /// <summary>
        /// Content width used by full-width titles and tables, and as the right limit in
        /// CheckSpace.
        /// </summary>
        private const int Width = 560;
        /// <summary>
        /// Top margin the cursor returns to when a new PDF page is started.
        /// </summary>
        private const int Top = 20;
        private const int MaxTotalTextLength = 105;
        private const int MaxTextLength = 22;

        /// <summary>
        /// Drawing cursor; X starts at the left margin, Y at 0.
        /// </summary>
        protected float X { get; set; } = Left;
        protected float Y { get; set; }
        /// <summary>
        /// Default total width of a key/value pair in KV, split by KVRatio: with 180 and 0.4 the
        /// key gets 72 units and the value box 108. Report code changes both between blocks, and
        /// the values stay in effect until set again.
        /// </summary>
        protected int KVWidth = 180;
        protected float KVRatio = 0.4f;
        /// <summary>
        /// Colour and counter per drawing tag, filled lazily by GetInstance. A sub-report shares
        /// its parent's dictionary, so one tag keeps the same colour across a job report and its
        /// layout sub-reports.
        /// </summary>
        private readonly Dictionary<string, Instance> mTags = new();

        #region API
        /// <summary>
        /// Registers the HTML and PDF report makers with the hub. The static flag makes every call
        /// after the first a no-op, so the makers are registered only once.
        /// </summary>
        public static void Init()
        {
            if (sInitialized)
                return;
            sInitialized = true;
            Hub.RegisterReportMakers(new HtmlReportMaker());
            Hub.RegisterReportMakers(new PDFReportMaker());
        }
        /// <summary>
        /// Implemented by each report: lays out all content through the helpers below and returns
        /// the device output.
        /// </summary>
        protected abstract byte[] Generate();
        #endregion

        #region SubClasses
        /// <summary>
        /// Fill and border colour for one drawing tag, plus a use counter. The one-argument
        /// constructor uses the theme's part border colour as the stroke.
        /// </summary>
        protected class Instance
        {
            public readonly Color32 Clr; // Background color
            public readonly Color32 Stroke; // Border color
            public int N;                // The count of the instance tag
            public Instance(Color32 clr) : this(clr, Theme.PartBorderColor) { }
            public Instance(Color32 clr, Color32 stroke)
            {
                Clr = clr;
                Stroke = stroke;
            }
        }
        partial class Section : IDisposable
        {
            /// <summary>
            /// A section is a rectangle that starts as a zero-size point at the cursor and is
            /// widened by UpdateBounds and by its disposed children. Row sections place the next
            /// sibling to their right; column sections push the next content onto a new line.
            /// </summary>
            public readonly bool IsRow;
            /// <summary>
            /// Device page on which the section was opened. Dispose folds the section into the page
            /// bound only if the device is still on that page.
            /// </summary>
            public int PageNo = 1;
            HtmlReport mReport;
            Bound2 B;
            /// <summary>
            /// Order matters: a pending new line is applied first, then EnsureAvailableHeight may
            /// start a new PDF page and move the cursor to the margins. Only after that is the
            /// start point taken from the cursor.
            /// </summary>
            public Section(HtmlReport rep, bool row = false, int minHeight = 50)
            {
                if (rep.StartNewLine)
                {
                    rep.StartNewLine = false;
                    rep.NewLine();
                }

                // For PDF, if fewer than minHeight units remain below Y, a new page is started
                // here and X/Y are reset to Left/Top.
                PageNo = rep.EnsureAvailableHeight(minHeight);
                B = new Bound2(rep.X, rep.Y, rep.X, rep.Y);
                IsRow = row;
                mReport = rep;
                // The stack is empty only for the root section made by the format constructor, so
                // the root's bound also starts the page bound.
                if (mReport.mSections.IsBlank())
                    rep.Page = B;
                mReport.mSections.Add(this);
            }
            public float Left => B.XMin;
            public float Top => B.YMin;
            public float Right => B.XMax;
            public float Bottom => B.YMax;
            public float Width => B.Width;
            public void Union(Section other) => B.Union(other.B);
            public void Union(Bound2 bound) => B.Union(bound);
            public override string ToString() => $"Section: {B}";

            /// <summary>
            /// Pops the innermost section, which under nested using blocks is this one. Clearing
            /// mReport at the end makes a second Dispose do nothing.
            /// </summary>
            public void Dispose()
            {
                if (mReport == null) return;

                var section = mReport.mSections.RemoveLast();
                // A section opened on an earlier PDF page is not merged, so its coordinates do not
                // stretch the new page's bound or the tile.
                if (mReport.Dev.PageNo == section.PageNo)
                {
                    mReport.Page.Union(section.B);
                    mReport.Tile?.Union(section);
                }

                // Row: the cursor moves to this section's right edge at its top, so the next row
                // section sits beside it. Column: the cursor is left as is and the new line is
                // deferred to the next Section constructor.
                if (section.IsRow)
                {
                    mReport.X = section.Right;
                    mReport.Y = section.Top;
                }
                else
                {
                    mReport.StartNewLine = true;
                }
                // The tile reference ends with the tile itself; disposing a child leaves it in
                // place.
                if (mReport.Tile == this)
                    mReport.Tile = null;
                mReport = null;
            }
        }
        #endregion

        #region PDFReport
        /// <summary>
        /// Draws one label block per item: a column of key/value rows, an optional barcode under
        /// them and an optional QR code to their right. Blocks follow each other down the page in
        /// the order GetItems returns them.
        /// </summary>
        private abstract class LabelReport : HtmlReport
        {
            protected abstract IEnumerable<(PartVM Vm, Job J, JobItem JI)> GetItems();
            protected LabelReport(Sheaf.ERepFormat format) : base(format) { }
            protected override byte[] Generate()
            {
                var settings = PX.Settings.Report;
                foreach (var (P, J, ji) in GetItems())
                {
                    // Chooses the text encoded in the barcode or QR code from the label setting;
                    // any setting other than part name or order number encodes an empty string.
                    string TextToCode(ECodeLabel label)
                    {
                        switch (label)
                        {
                            case ECodeLabel.PartName:
                                return P.Title;
                            case ECodeLabel.OrderNumber:
                                return ji.PONumber;
                            default:
                                return "";
                        }
                    }

                    // Used as the starting Y of the first label, as the left indent, and as the
                    // gap between the key/value column and the QR code.
                    const int LabelPrintHeight = 10;
                    // Y is 0 only before anything has been placed, so only the first label is
                    // pushed down; later labels continue from where the previous one ended.
                    if (Y == 0) Y = LabelPrintHeight;
                    float y = Y;
                    X = LabelPrintHeight; using (NewSection(false))
                    {
                        // NewSection(false) has already moved Y down 10, so y ends 5 units above
                        // the first row; it becomes the top of the QR code. With Y at 10 the
                        // section starts at 20 and y is 15.
                        y = Y - 5; KV(Str.PartName, ji.PartName);
                        if (settings.LabelInBarcode == ECodeLabel.None)
                            KV(Str.RawMaterial, P.Item.RM);
                        KV(Str.JobRef, J.JobRef);
                        KV(Str.OrderNumber, ji.PONumber);
                        KV(Str.Customer, ji.Customer.IsBlank() ? J.Customer : ji.Customer);
                        KV(Str.DueDate, BConverters.DueToDT(ji.DueDate).ToShortDateString());
                        KV(Str.Qty, ji.Qty.ToString());
                        if (settings.LabelInBarcode != ECodeLabel.None)
                        {
                            var cpx = settings.LabelSize.X * 1;
                            // The barcode is drawn at x 5 just below the last row, as wide as the
                            // configured label width and 20 units high.
                            DrawBarcode(TextToCode(settings.LabelInBarcode), (5, Y + 1), cpx, 20);
                        }
                    }
                    if (settings.LabelInQRCode != ECodeLabel.None)
                    {
                        // The QR code goes to the right of the key/value column. With X at 20 and
                        // KVWidth 180 it starts at 210 and is 60 units square from y.
                        X = X + KVWidth + LabelPrintHeight;
                        const int QRWidth = 60;
                        DrawQRCode(TextToCode(settings.LabelInQRCode), new Bound2(X, y, X + QRWidth, y + QRWidth));
                    }
                }
                Dev.FillColor = Color32.NearWhite;
                return Dev.GetBytes(true);
            }

        }
        /// <summary>
        /// Makes one label per job item, pairing it with the part view model whose JobItemID
        /// matches, or with null when none does.
        /// </summary>
        private class JobLabelReport : LabelReport
        {
            readonly Job J;
            readonly JobVM JVM;
            public JobLabelReport(Job j, Sheaf.ERepFormat format) : base(format)
            {
                J = j;
                JVM = new (j);
            }
            public JobLabelReport(JobVM jvm, Sheaf.ERepFormat format) : base(format)
            {
                JVM = jvm;
                J = jvm.Item;
            }
            protected override IEnumerable<(PartVM Vm, Job J, JobItem JI)> GetItems()
            {
                // Refreshed so that Parts reflects the current job before matching.
                JVM.Refresh();
                var _ = PX.Settings.Report;
                foreach (var ji in J.Items)
                {
                    var P = JVM.Parts.FirstOrDefault(x => x.JobItemID == ji.ID);
                    yield return (P, J, ji);
                }
            }
        }
        /// <summary>
        /// Makes one label per part in the layout. The job item comes from the part's job by ID, or
        /// from the part's own JobItem when it has no job.
        /// </summary>
        private class LayoutLabelReport : LabelReport
        {
            readonly Layout L;
            readonly LytVM LVM;
            public LayoutLabelReport(Layout l, Sheaf.ERepFormat format) : base(format)
            {
                L = l;
                LVM = new (l);
            }
            public LayoutLabelReport(LytVM lvm, Sheaf.ERepFormat format) : base(format)
            {
                LVM = lvm;
                L = lvm.Item;
            }
            protected override IEnumerable<(PartVM Vm, Job J, JobItem JI)> GetItems()
            {
                LVM.Refresh();
                foreach (var part in LVM.Parts)
                {
                    var p = part as PartInLyt;
                    var ji = p.Job == null ? p.JobItem : p.Job.Items.FirstOrDefault(x => x.ID == p.JobItemID);
                    var lp = p.LytPart;
                    yield return ((PartVM)p, p.Job, ji);
                }
            }
        }
        #endregion

        #region HtmlReport
        /// <summary>
        /// Full layout report. The first two constructors make a stand-alone report with its own
        /// device. The third makes a sub-report that draws into a parent report's device and
        /// section stack.
        /// </summary>
        private class LayoutReport : HtmlReport
        {
            readonly LytVM VM;
            readonly Layout L;
            /// <summary>
            /// Null for a stand-alone report; when set, blocks start with an extra NewLine and the
            /// final GetBytes call receives false under PDF.
            /// </summary>
            readonly HtmlReport Parent;
            public LayoutReport(Layout lyt, Sheaf.ERepFormat format) : base(format)
            {
                L = lyt;
                VM = new LytVM(L);
            }
            public LayoutReport(LytVM vm, Sheaf.ERepFormat format) : base(format)
            {
                L = vm.Item;
                VM = vm;
            }
            public LayoutReport(LytVM vm, HtmlReport parent, int subrep = 1) : base(parent, subrep)
            {
                L = vm.Item;
                VM = vm;
                Parent = parent;
            }
            protected override byte[] Generate()
            {
                // Widens the key/value column for inch units with more than three decimals: 25
                // units per extra digit, plus 30 from the third extra digit on. With 180: 4 digits
                // gives 205, 6 digits gives 180 + 75 + 30 = 285.
                int GetKVWidth(int kvwidth, short digit)
                {
                    if (digit <= 3)
                        return kvwidth;
                    int dt = digit - 3;
                    kvwidth += dt * 25;
                    if (dt >= 3)
                        kvwidth += 30;
                    return kvwidth;
                }

                VM.Refresh();
                var ndg = PX.Env.UIDecimals;
                var unit = PX.Env.Unit;

                // Report title in its own column section, full content width and 30 units high.
                using (NewSection(tile: false))
                    Title("Layout report", Width, 30);

                // Sheet size, used for the weight, the nest-extent percentage and the drawing box.
                var sz = new Size2(L.Width, L.Height);
                bool isLaser = Machine.Get(L.MachineID).IsLaser();
                // Summary block: three row sections side by side, with title and headings first,
                // then sheet and material values, then packing and cutting values.
                using (NewSection())
                {
                    // As a sub-report, starts below the parent's last content.
                    if (!Parent.IsNull())
                        NewLine();

                    // Narrower key share for this block; it stays in effect until the parts block
                    // resets it.
                    KVRatio = .35f;
                    using (NewSection(true))
                    {
                        const int sz1 = 150;
                        // The title wraps only when its bold 15-point measured width exceeds the
                        // 150-unit box.
                        Title(VM.Title, sz1, 40, MeasureElemSize(VM.Title, 15, FontWeights.Bold).Width > sz1);
                        H3(VM.Machine.Name);
                        H3(L.RM);
                        if (!L.LTTPage.IsBlank())
                            H3(L.LTTPage);
                        var s = L.GetSheetSize();
                        if (L.Grain != EGrain.None)
                            s += " (" + L.Grain.XL() + ")";
                        H3(s);
                        H3(((double)L.RunTime).ToS(ESemantics.Duration));
                        H3(Str.Patterns.XL(VM.Copies));
                    }

                    // Widened once here for inch units; the parts block recomputes it from 140.
                    if (unit == EUnit.inch)
                        KVWidth = GetKVWidth(KVWidth, ndg);
                    // A weight of zero or less means no material density, which is shown in red
                    // instead of a number.
                    double wgt = RawMaterial.Find(L.RM).GetWeight(L, sz);
                    var machine = Machine.Get(L.MachineID);
                    using (NewSection(true))
                    {
                        KV(Str.Metric, $"{PX.Unit}");
                        KV(Str.Material, L.Material);
                        KV(Str.Thickness, L.Thickness.ToSThk());
                        AppendArea(Str.SheetArea, L.Width * L.Height);
                        AppendArea(Str.PartsArea, L.PartsArea);
                        AppendArea(Str.SlugsArea, L.SlugsArea);
                        AppendArea(Str.SkeletonArea, L.SkeletonArea);

                        if (wgt > 0)
                            KV(Str.SheetWeight, wgt.ToS(ESemantics.Weight));
                        else
                            KV(Str.SheetWeight, Str.MatlDensityNotSet.XL(), Color32.Red);
                    }

                    using (NewSection(true))
                    {
                        // Packing values are fractions and are shown as percentages with one
                        // decimal, for example 0.8234 as 82.3%.
                        KV(Str.RectPacking, (L.RectPacking * 100).Round(1) + "%");
                        KV(Str.Packing, (L.Packing * 100).Round(1) + "%");
                        KV(Str.SheetMargin, L.SheetMargin.ToS(ESemantics.Margin));
                        var sz2 = L.NestBound.Size;
                        // Nest extent as a percentage of the sheet area: a 1000 x 500 nest on a
                        // 2000 x 1000 sheet gives 25%.
                        string prc = (sz2.X * sz2.Y * 100 / (sz.X * sz.Y)).ToS(PX.PercentageDecimals);
                        KV(Str.NestExtent, sz2.ToS(ESemantics.FlatSize) + " (" + prc + "%)");
                        if (!L.Clamps.IsNull())
                            KV(Str.Clamps, L.Clamps.ToS(ESemantics.Clamps));

                        // Number of distinct parts, then their total quantity, for example "4/37".
                        KV(Str.Parts, L.Parts.Count + "/" + L.Parts.Sum(x => x.Qty));
                        if (isLaser)
                        {
                            KV(Str.CutLength, UnitExtensions.ToSWithUnit(L.CutLength));
                            // Total pierces on the sheet: each part's pierce count times its
                            // quantity, summed; the row is omitted when the total is 0.
                            int pc = VM.Parts.OfType<PartInLyt>().Select(x => x.PierceCount * x.Qty).Sum();
                            if (pc > 0)
                                KV(Str.PierceCount, $"{pc}");
                        }
                        else
                            KV(Str.PunchHits, L.Hits.ToString());

                        if (!machine.IsLaser())
                            KV(Str.SheetWeight, wgt.ToS(ESemantics.Weight));
                        if (!L.HeatNumber.IsBlank())
                            KV(Str.HeatNumber, L.HeatNumber);
                    }
                }

                // NC file name, then the sheet drawing in a box derived from a quarter of the
                // sheet size and Geo.Clamp with 500.
                using (NewSection())
                {
                    Dev.StrokeWidth = 0;
                    Out(Str.NCFile.XL() + ": ", RC(40, 20));
                    OutL(VM.NCFile, RC(Width, 20), 9.5f, true);

                    var bound = RC(Geo.Clamp(sz * .25, 500));
                    // Pairs each layout geometry with the part whose DwgTag equals the geometry's
                    // file name without extension, or null when none does. The first pair is
                    // treated as the sheet by DrawLyt and DrawLyt2.
                    var shapes = Dwg.GetLayoutGeometry(L).Select(x =>
                    {
                        string dwgtag = Path.GetFileNameWithoutExtension(x.Item1);
                        return (VM.Parts.FirstOrDefault(y => y.DwgTag == dwgtag), dwgtag, x.Item2);
                    });
                    string suffix = mnSubRep != 0 ? $"_s{mnSubRep}" : "";
                    // When simulation output is on and the device writes HTML, the static drawing
                    // goes in a summary and an animated GIF preview in a detail block. PDF output
                    // and disabled simulation get only the static drawing.
                    if (PX.Settings.Job.OutputLayoutSimulation)
                    {
                        const double PreviewScale = Scale;

                        var html = Dev as HTMLWriter;
                        if (html != null)
                        {
                            html.StartSummary();
                            DrawLyt(shapes, bound, suffix);
                            html.EndSummary();
                            // The preview box is the drawing box enlarged by 4/3, and its size is
                            // converted to pixels for the renderer.
                            bound = bound.InflatedL(PreviewScale);

                            var previewSize = bound.Size;
                            html.StartDetail(bound);
                            var images = Hub.RenderAnimationFigures(L, Pt2Px(previewSize), Machine.Get(L.MachineID), false);
                            DrawImage(images.ToGIF(true), previewSize, "gif");
                            html.EndDetail();
                        }
                        else
                        {
                            DrawLyt(shapes, bound, suffix);
                        }
                    }
                    else
                    {
                        DrawLyt(shapes, bound, suffix);
                    }
                }

                // The remnants block is drawn only when the layout has remnants.
                if (VM.Remnants.Any())
                    DrawRemnantsInfo(new[] { VM });

                using (NewSection())
                {
                    if (!Parent.IsNull())
                        NewLine();

                    // Jobs table: DrawTable looks these field names up through reflection on the
                    // job type.
                    var jobs = VM.Jobs.Select(x => x.Item).ToList();
                    H1($"{Str.JobsTitle.XL()} ({jobs.Count})");
                    OutL("", RC(Width, 5));
                    var columns = new[] { "JobNumber", "JobRef", "Customer", "AuthorName", "TSCreated" };
                    DrawTable(jobs, columns);
                }

                // One tile per part with a drawing on the left and values on the right. KV sizes
                // are reset here because earlier blocks changed them.
                using (NewSection())
                {
                    H1($"{Str.AllParts.XL()} ({VM.Parts.Count})");
                    KVWidth = 140;
                    KVRatio = 0.4f;
                    if (unit == EUnit.inch)
                        KVWidth = GetKVWidth(KVWidth, ndg);

                    for (int i = 0, n = VM.Parts.Count; i < n; i++)
                    {
                        // Before each part after the first, a 250-wide probe rectangle is checked,
                        // so a part that would pass the content width starts a new line.
                        if (i > 0)
                        {
                            var space = RC(250, 5);
                            CheckSpace(ref space);
                        }
                        // Row and tile section with a 185-unit minimum height, so a PDF part tile
                        // that does not fit moves to a new page as a whole.
                        using (NewSection(true, true, 185))
                        {
                            var part = (PartInLyt)VM.Parts[i];
                            var p = part.Item;
                            Dev.FillColor = Color32.Yellow;
                            // Yellow fill for the part heading only; it is reset to Nil straight
                            // after.
                            H2(part.Title, 230); Dev.FillColor = Color32.Nil;
                            using (NewSection(true))
                            {
                                // Part geometry comes from the part's local drawing file; the
                                // drawing is skipped when none is loaded.
                                var geo = Dwg.GetPartGeometry(Local.GetFile(p, null, false), false);
                                if (!geo.IsBlank())
                                    DrawPart(geo, RC(120, 150), part.DwgTag);
                            }
                            using (NewSection(true))
                            {
                                var job = VM.Jobs.FirstOrDefault(x => x.ID == part.JobItem?.JobID);
                                KV(Str.FlatSize, p.Size2D.ToS(ESemantics.FlatSize));

                                if (part.JobItem != null)
                                {
                                    KV(Str.OrderNumber, part.JobItem.PONumber);
                                    KV(Str.Job, job?.Title ?? "");
                                    KV(Str.Quantity, Str.MofN.XL(part.Qty, part.JobItem.Qty));
                                    KV(Str.DueDate, part.JobItem.DueDate.ToS(ESemantics.DueDate));
                                    // Priorities at or above Rush are printed in red.
                                    Color32 pclr = (int)part.JobItem.Priority >= (int)EPriority.Rush ? Color32.Red : Color32.Nil;
                                    KV(Str.Priority, part.JobItem.Priority.XL(), pclr);
                                }
                                else
                                    KV(Str.Quantity, part.Qty.ToString() ?? "");
                                if (part.Item.Grain != Flux.EGrain.None)
                                    KV(Str.Grain, part.Item.Grain.XL());

                                AddRunTime(Str.RunTime, part.EstimatedTime);
                                AppendArea(Str.PartsArea, part.Area);
                                AppendArea(Str.EstimatedSheetArea, part.SheetArea);
                                KV(Str.Weight, part.Weight.ToS(ESemantics.Weight));

                                if (isLaser)
                                {
                                    KV(Str.CutLength, UnitExtensions.ToSWithUnit(part.CutLength));
                                    if (part.PierceCount > 0)
                                        KV(Str.PierceCount, $"{part.PierceCount}");
                                }
                                else
                                    KV(Str.PunchHits, $"{part.HitCount}");
                            }
                        }
                    }
                }
                // Tool list only when the layout uses tools, ordered by station ID.
                if (!L.UsedTools.IsBlank())
                {
                    using (NewSection())
                    {
                        if (!Parent.IsNull())
                            NewLine();
                        KVWidth = 80;
                        KVRatio = 0.6f;
                        H1($"{(Str.UsedTools.XL())} ({L.UsedTools.Length})");
                        var punches = L.UsedTools.OrderBy(x => x.StnID).ToArray();
                        for (int i = 0; i < punches.Length; i++)
                        {
                            var pun = punches[i];
                            var desc = pun.PTool;
                            // Same 150-wide probe as the part tiles, so tool tiles wrap to a new
                            // line at the content width.
                            if (i > 0)
                            {
                                var space = RC(150, 5);
                                CheckSpace(ref space);
                            }
                            using (NewSection(true, true, 90))
                            {
                                using (NewSection(true))
                                {
                                    var geo = Dwg.GetGeometry(desc);
                                    var sz2 = geo.Bounds.Size;
                                    // Icon width grows with the 0.4 power of the tool width, and
                                    // the height keeps the aspect ratio: a 100 x 50 tool gives
                                    // about 63.1 x 31.5.
                                    double width = 10 * Math.Pow(sz2.Width, 0.4);
                                    double height = sz2.Height * (width / sz2.Width);
                                    DrawShape(geo, new Size2(width, height), RC(70), Theme.PunchColor);
                                }
                                using (NewSection(true))
                                {
                                    OutL(desc.FName, RC(110, 20), 9.5f, true);
                                    KV(Str.PunchHits, $"{pun.Hits}");
                                    KV(Str.StationID, $"{pun.StnID}");
                                    KV(Str.Angle, pun.Angle.ToS(ESemantics.Angle));
                                    KV(Str.Indexing, pun.Indexing.ToS(ESemantics.YesNo));
                                }
                            }
                        }
                    }
                }
                // A 5-unit blank line with near-white fill ends the report and extends the page
                // bound.
                Dev.FillColor = Color32.NearWhite;
                OutL(" ", RC(Width, 5));

                // True for a stand-alone report and for any HTML report; false only for a PDF
                // sub-report.
                return Dev.GetBytes(Parent.IsNull() || (Dev as PDFWriter == null));
            }

            /// <summary>
            /// Both helpers hand AddAggregated a reference value: the whole sheet area for areas
            /// and the layout run time for times.
            /// </summary>
            void AppendArea(Str name, float value) => AddAggregated(name, value, L.Width * L.Height, ESemantics.Area);
            void AddRunTime(Str name, float value) => AddAggregated(name, value, L.RunTime, ESemantics.Duration);
        }
        /// <summary>
        /// Full job report: logo, title, job values and queue counts, nest summary, parts table and
        /// images, layouts table and previews, remnants, and optionally one layout sub-report per
        /// layout.
        /// </summary>
        private class JobReport : HtmlReport
        {
            readonly Job J;
            readonly JobVM VM;
            public JobReport(Job job, Sheaf.ERepFormat format) : base(format)
            {
                J = job;
                VM = new(J);
            }
            public JobReport(JobVM vm, Sheaf.ERepFormat format) : base(format)
            {
                VM = vm;
                J = VM.Item;
            }
            protected override byte[] Generate()
            {
                VM.Refresh();
                var settings = PX.Settings.Report;
                byte[] bytes = Array.Empty<byte>();
                // The logo path depends on the application flavor. When the stream is null, bytes
                // becomes null and the image is skipped.
                using (var stm = PX.OpenRead($"wad:ui/{PX.Flavor}.jpg"))
                    bytes = stm?.ReadAllBytes();
                if (!bytes.IsBlank())
                    using (NewSection())
                        DrawImage(bytes, new Size2(120, 30), "jpg");

                using (NewSection())
                    Title(VM.Item.JobRef ?? "", Width, 30);

                using (NewSection())
                {
                    using (NewSection(true))
                    {
                        KVRatio = 0.4f;

                        KV(Str.JobID, J.JobNumber.ToString());
                        KV(Str.Customer, J.Customer);
                        KV(Str.Created, BConverters.TSToDT(J.TSCreated).XL());
                        // Earliest due date among the job items, or 0 when there are none.
                        var due = J.Items.Count > 0 ? J.Items.Min(x => x.DueDate) : 0;
                        KV(Str.Due, BConverters.DueToDT(due).XL());
                        KV(Str.Author, J.AuthorName);
                        KV(Str.Comments, J.JobComments);
                    }

                    using (NewSection(true))
                    {
                        // The queue counts are listed in EQueue order; zero counts are hidden.
                        // Overshoot is shown but kept out of the total, and Nested counts both
                        // parts queued for cutting and parts being cut, so Cutting is shown but
                        // also kept out of the total.
                        var status = JobStatus.Get(J.ID);
                        int iTotal = 0;
                        var queues = new[]
                        {
                                (EQueue.NotReady, status.Error),
                                (EQueue.Ready, status.ActualTodo),
                                (EQueue.Error, status.NestError),
                                (EQueue.InNestQueue, status.Nesting),
                                (EQueue.Nested, status.InCutQ+status.Cutting),
                                (EQueue.InBendQueue, status.InBendQ),
                                (EQueue.InMiscQueue, status.InMiscQ),
                                (EQueue.Processing, status.Processing),
                                (EQueue.Completed, status.Completed),
                                (EQueue.Overshoot, status.Overshoot),
                                (EQueue.BendPlanned, status.ActualBendPlanned),
                                (EQueue.Cutting, status.Cutting),
                                (EQueue.Bending, status.Bending),
                                (EQueue.SheetMissing, status.SheetError),
                            };
                        // Rows follow EQueue order. Example: Ready 5, Nested 3 (2 in cut queue
                        // plus 1 cutting) and Cutting 1 gives a total of 8; the Cutting row is
                        // shown but not added.
                        foreach (var def in queues.OrderBy(x => x.Item1))
                        {
                            if (def.Item2 != 0)
                            {
                                if (def.Item1 != EQueue.Overshoot && def.Item1 != EQueue.Cutting)
                                    iTotal += def.Item2;
                                KV(def.Item1, def.Item2.ToString());
                            }
                        }
                        KV(EQueue.Total, iTotal.ToString());
                        if (VM.Lyts.Any())
                            KV(Str.JobRunTime, VM.TotalProcessTime.ToS(ESemantics.Duration));
                    }
                }

                if (VM.Lyts.Any())
                    DrawNestSummary();

                // Serial number shared by the numbered lists below and reset before each of them.
                int SerialNo = 0;
                using (NewSection())
                {
                    Title($"{Str.AllParts.XL()} ({VM.Parts.Count})", Width, 20);
                    OutL("", RC(Width, 5));

                    var columns = new List<string>() { "#", Str.PartName.XL(), Str.OrderNumber.XL(), Str.Customer.XL(),
                                                              Str.Quantity.XL(), EQueue.Nested.XL(), Str.DueDate.XL(),
                                                              Str.Priority.XL(), Str.Material.XL(), Str.FlatSize.XL(),Str.Weight.XL() };
                    var rows = new List<string[]>();
                    foreach (var pvm in VM.Parts)
                    {
                        // First requires every part's JobItemID to match an item of the job.
                        var ji = VM.Item.Items.First(x => x.ID == pvm.JobItemID);
                        var status = pvm.JobItemStatus;
                        // Fully completed items show the ordered count. Otherwise the count is
                        // what is in the cut queue plus being cut: ordered 10, completed 4, InCutQ
                        // 3 and Cutting 1 gives 4.
                        int done = status.Ordered == status.Completed ? status.Ordered : status.InCutQ + status.Cutting;
                        rows.Add(new string[] {
                                $"{++SerialNo}",
                                pvm.Item.Name,
                                pvm.JobItem.PONumber ?? "",
                                (ji.Customer.IsBlank() ? pvm.Item.Customer : ji.Customer) ?? "",
                                $"{pvm.Qty}",
                                $"{done}",
                                BConverters.DueToDT(pvm.JobItem.DueDate).XL(),
                                pvm.JobItem.Priority.XL(),
                                pvm.Item.RM ?? "",
                                pvm.Item.Size2D.ToS(ESemantics.FlatSize),
                                ((double)pvm.Item.Weight).ToS(ESemantics.Weight)});
                    }
                    DrawTable2(columns, rows);

                    // Part images as tiles, with a new line after every fourth numbered image.
                    if (settings.ShowPartImages)
                    {
                        NewLine();
                        using (NewSection())
                        {
                            SerialNo = 0;
                            foreach (var pvm in VM.Parts)
                            {
                                var part = pvm.Item;
                                using (NewSection(true, true, 70))
                                {
                                    var logo = Dwg.GetPartGeometry(Local.GetFile(part, null, false), false);
                                    // A part without geometry skips the rest of the loop body,
                                    // including the new-line check, and its serial number is not
                                    // used.
                                    if (logo.IsBlank())
                                        continue;
                                    float lines = 1;
                                    int width = 140;
                                    // Adds a line per 140 units of measured name width and makes
                                    // the drawing 60 units tall per line: a 300-wide name gives 3
                                    // lines and a 180-unit drawing.
                                    while (MeasureElemSize(pvm.Item.Name, 10.5, FontWeights.Bold).Width > width)
                                    {
                                        lines += 1; width += 140;
                                    }
                                    H3($"{++SerialNo}. {pvm.Item.Name}", 140);
                                    DrawPart(logo, RC(100, 60 * lines), pvm.DwgTag);
                                }
                                if (SerialNo % 4 == 0) NewLine();
                            }
                        }
                    }
                }

                if (VM.Lyts.Any())
                {
                    using (NewSection())
                    {
                        Title($"{Str.Layouts.XL()} ({Str.UniqueNests.XL(VM.Lyts.Count)} / {Str.Patterns.XL(VM.Lyts.Sum(x => x.Copies))})", Width, 20);
                        OutL("", RC(Width, 5));
                        SerialNo = 0;

                        using (NewSection(true))
                        {
                            var columns = new List<string>() { "#", Str.LayoutName.XL(), Str.Machine.XL(), Str.Sheet.XL(),
                                                              Str.Packing.XL(), Str.RunTime.XL(), Str.Copies.XL(),
                                                              Str.PartsTitle.XL(), Str.JobsTitle.XL(), Str.State.XL() };
                            // Layouts are sorted by package name and then title, and grouped by
                            // package. Each non-blank package name adds a one-cell row that
                            // DrawTable2 draws across the full width.
                            var lyts = VM.Lyts.OrderBy(x => x.PkgName).ThenBy(x => x.Title).GroupBy(x => x.PkgName);
                            var allLyts = lyts.SelectMany(x => x);
                            var rows = new List<string[]>();
                            foreach (var files in lyts)
                            {
                                var grp_name = files.Key;
                                if (!grp_name.IsBlank())
                                    rows.Add(new[] { grp_name });

                                foreach (var lvm in files)
                                {
                                    lvm.Refresh();
                                    var row = new List<string>
                                    {
                                        $"{++SerialNo}",
                                        lvm.Title,
                                        lvm.Machine.Name,
                                        $"{lvm.Item.RM ?? ""}: {lvm.Item.GetSheetSize()}",
                                        $"{((lvm.Item.Packing <= 1 ? lvm.Item.Packing : 1f) * 100).ToS(0)}%",
                                        lvm.Item.RunTime.ToS(ESemantics.Duration),
                                        $"{lvm.Copies}",
                                        $"{lvm.Parts.Count}/{lvm.Parts.Sum(x=>x.Qty)}" ,
                                        $"{lvm.Jobs.Count}",
                                        lvm.Item.StateID.XL()
                                    };
                                    rows.Add(row.ToArray());
                                }
                            }
                            DrawTable2(columns, rows);

                            if (settings.ShowLayoutImages)
                            {
                                NewLine();
                                SerialNo = 0;

                                // One scale from the widest layout is used for every preview, so
                                // the drawings are comparable. The scale is the clamped width
                                // divided by the real width.
                                var longest = allLyts.MaxBy(x => x.Item.Width);
                                var sz = new Size2(longest.Item.Width, longest.Item.Height);

                                float scale = Geo.Clamp(sz * .25, 250).X / sz.X;
                                foreach (var vm in allLyts)
                                {
                                    var lyt = vm.Item;
                                    // Each layout is reloaded by ID before its geometry is read.
                                    lyt = DB.Load<Layout>(lyt.ID, -1);
                                    var sz2 = new Size2(lyt.Width, lyt.Height);
                                    // Parts of all jobs on the layout, used to match drawing tags
                                    // to part view models.
                                    var pvms = vm.Jobs.SelectMany(x => x.Parts);
                                    var bound = RC(250, 5);
                                    CheckSpace(ref bound);

                                    var bnd = RC(sz2 * scale);
                                    using (NewSection(true, true, (int)(bnd.Height + 10)))
                                    {
                                        using (NewSection(true))
                                        {
                                            var lSize = lyt.NestBound.Size;
                                            string prc = (lSize.X * lSize.Y * 100 / (sz2.X * sz2.Y)).ToS(0);
                                            string s = $"{++SerialNo}. {vm.Title}  ";
                                            string txt = $"{sz2.ToUnitS()}, {Str.Patterns.XL(vm.Copies)}, {vm.TotalRunTime.ToS(ESemantics.Duration)}, {prc}% ({lSize.ToS(ESemantics.FlatSize)})";
                                            // The caption width is estimated at 5 units per
                                            // character, and the rest of 280 goes to the details:
                                            // "3. Nest A  " has 11 characters, giving 55 and 225.
                                            int xpos = s.Length * 5, run = 280 - xpos;
                                            Out(s, RC(xpos, 14), 10.5f, true);
                                            OutL(txt, RC(run, 14), 8.5f, true);
                                            Dev.StrokeWidth = 0;
                                            bnd = RC(sz2 * scale);
                                            var data = Dwg.GetLayoutGeometry(lyt)?.Select(x =>
                                            {
                                                string dwgtag = Path.GetFileNameWithoutExtension(x.Item1);
                                                return (pvms.FirstOrDefault(y => y.DwgTag == dwgtag), dwgtag, x.Item2);
                                            });
                                            DrawLyt(data, bnd, $"_{SerialNo}");
                                        }
                                        // Two previews per line.
                                        if (SerialNo % 2 == 0) NewLine();
                                    }
                                }
                            }
                        }
                    }
                }

                // Remnants block for the layouts that have remnants.
                var sheets = VM.Lyts.Where(x => !x.Remnants.IsBlank());
                if (sheets.Any())
                    DrawRemnantsInfo(sheets);

                // GetLytNCPath fills each layout's NC file before the sub-reports print it.
                if (settings.AddLayoutReport)
                {
                    GetLytNCPath(VM);
                    using (NewSection())
                    {
                        int s = 1;
                        foreach (var lyt in VM.Lyts)
                        {
                            // Sub-reports are numbered from 1, which gives each one its own
                            // shape-key suffix.
                            var subrep = new LayoutReport(lyt, this, s++);
                            // PDF: each sub-report starts on a new page. HTML: it draws in place,
                            // then a column section is opened and this report's Y is moved to the
                            // sub-report's Y, so the next layout continues below it.
                            if (Dev as PDFWriter != null)
                            {
                                AddNewPage();
                                subrep.Generate();
                            }
                            else
                            {
                                subrep.Generate();
                                using (subrep.NewSection())
                                    Y = subrep.Y;
                            }
                        }
                    }
                }

                // Same closing 5-unit line as the layout report.
                Dev.FillColor = Color32.NearWhite;
                OutL(" ", RC(Width, 5));
                return Dev.GetBytes(true);
            }
            /// <summary>
            /// Nest summary table with one row per entry from GetNestSummaries, headed by the total
            /// sheet and part counts.
            /// </summary>
            void DrawNestSummary()
            {
                (List<JobVM.NestSummary> Summaries, int SheetQty, int PartQty) = VM.GetNestSummaries();
                using (NewSection())
                {
                    Title($"{Str.NestSummary.XL()} ({Str.Patterns.XL(SheetQty)} / {Str.Parts.XL(PartQty)})", Width, 20);
                    OutL("", RC(Width, 5));

                    int serial = 0;
                    using (NewSection(true))
                    {
                        var columns = new List<string>() { "#", Str.Sheet.XL(), Str.Quantity.XL(),Str.PartsQty.XL(), Str.RunTime.XL() };
                        var summaries = Summaries;
                        var rows = new List<string[]>();
                        for (int i = 0; i < summaries.Count; i++)
                        {
                            var row = new List<string>();
                            var sum = summaries[i];
                            row.Add($"{++serial}");
                            row.Add(sum.SheetSize);
                            row.Add($"{sum.SheetQty}");
                            row.Add($"{sum.PartQty}");
                            row.Add(sum.TotalRunTime.ToS(ESemantics.Duration));
                            rows.Add(row.ToArray());
                        }
                        DrawTable2(columns, rows);
                    }
                }
            }
            /// <summary>
            /// Sets the expected NC file path for each layout. The extension comes from the
            /// machine, and the folder comes from the machine's output folders or from its
            /// code-sender device.
            /// </summary>
            void GetLytNCPath(JobVM jvm)
            {
                var lyts = jvm.Lyts;
                if (lyts.IsBlank())
                    return;

                Dictionary<CutMachine, string> mcOutDir = new();
                foreach (var lvm in lyts)
                {
                    var lyt = lvm.Item;
                    var machine = CutMachine.Get(lvm.Machine.ID);
                    string ext = machine.NCExtension;
                    // A blank extension becomes ".nc" and one without a dot gets one: "cnc"
                    // becomes ".cnc".
                    if (ext.IsBlank()) ext = ".nc";
                    else if (ext[0] != '.') ext = $".{ext}";
                    string sOutDir;
                    // A folder found earlier for the same machine is reused. Only the code-sender
                    // branch stores folders in this cache.
                    if (mcOutDir.TryGetValue(machine, out sOutDir))
                        lvm.NCFile = Path.Combine(sOutDir, Path.ChangeExtension(lyt.Name, ext));
                    else
                    {
                        string filename = Path.ChangeExtension(lyt.Name, ext);
                        var tuples = machine.GetOutDirs(PX.Settings, PEngine.ESaveOutput.None);
                        string path = null;
                        // Takes the first output folder whose expanded path plus layout name is a
                        // directory. If none is, path keeps the last candidate.
                        foreach (var (part, _) in tuples)
                        {
                            path = Path.Combine(EntExtensions.ExpandPath(lyt, part, PX.Env), PathExtensions.GetPathWOExtn(lyt.Name));
                            if (path.IsDir())
                                break;
                        }
                        // With a code sender, the NCOut argument names a device, and that device's
                        // argument gives the folder.
                        if (!machine.CodeSender.IsBlank() &&
                             machine.CSArgs.TryGet(ESemantics.NCOut.ToString() ?? "", out string devname) &&
                             machine.CSArgs.TryGet(devname, out string devpath))
                        {
                            lvm.NCFile = Path.Combine(devpath, filename);
                            mcOutDir[machine] = Path.GetDirectoryName(lvm.NCFile);
                        }
                        else
                            lvm.NCFile = path.IsBlank() ? filename : Path.Combine(path, filename);
                    }
                }
            }
        }
        #endregion

        #region HtmlReportMaker
        /// <summary>
        /// Makes HTML reports for layouts and jobs, given as entities or as view models.
        /// </summary>
        private class HtmlReportMaker : IReportMaker
        {
            #region IReportMaker
            public string Name => $"Html Report";
            public string ReportType => "html";

            // The maker must be able to accommodate the obj given; otherwise return false
            public bool CanMakeReport(object obj) => obj is Layout || obj is LytVM || obj is Job || obj is JobVM;

            /// <summary>
            /// Label kind picks the label report, and any other kind the full report. A view model
            /// is used as given, and a bare entity is wrapped in a new one. Other objects give
            /// null.
            /// </summary>
            public byte[] MakeReport(object obj, EReportKind report)
            {
                bool label = report == EReportKind.Label;
                if (obj is Layout || obj is LytVM)
                {
                    if (!label)
                        return new LayoutReport(obj as LytVM ?? new LytVM(obj as Layout), Sheaf.ERepFormat.HTML).Generate();
                    else
                        return new LayoutLabelReport(obj as LytVM ?? new LytVM(obj as Layout), Sheaf.ERepFormat.HTML).Generate();
                }
                if (obj is Job || obj is JobVM)
                {
                    if (!label)
                        return new JobReport(obj as JobVM ?? new JobVM(obj as Job), Sheaf.ERepFormat.HTML).Generate();
                    else
                        return new JobLabelReport(obj as JobVM ?? new JobVM(obj as Job), Sheaf.ERepFormat.HTML).Generate();
                }
                return null;
            }
            #endregion
        }
        #endregion

        #region PDFReportMaker
        /// <summary>
        /// Makes PDF reports for the same inputs as the HTML maker, and starts the first page
        /// before generating.
        /// </summary>
        private class PDFReportMaker : IReportMaker
        {
            #region IReportMaker
            public string Name => $"PDF Report";
            public string ReportType => "pdf";

            public bool CanMakeReport(object obj) => obj is Layout || obj is LytVM || obj is Job || obj is JobVM;

            public byte[] MakeReport(object obj, EReportKind report)
            {
                bool label = report == EReportKind.Label;
                HtmlReport HReport = null;

                if (obj is Layout || obj is LytVM)
                {
                    var lvm = obj as LytVM ?? new LytVM(obj as Layout);
                    HReport = !label ? new LayoutReport(lvm, Sheaf.ERepFormat.PDF) : new LayoutLabelReport(lvm, Sheaf.ERepFormat.PDF);
                }
                else if (obj is Job || obj is JobVM)
                {
                    var jvm = obj as JobVM ?? new JobVM(obj as Job);
                    HReport = !label ? new JobReport(jvm, Sheaf.ERepFormat.PDF) : new JobLabelReport(jvm, Sheaf.ERepFormat.PDF);
                }

                if (HReport == null)
                    return null;

                // Labels use the configured label size as the page. Full reports use 595 x 842
                // points, the A4 size.
                var labelSize = PX.Settings.Report.LabelSize;
                if (label)
                {
                    HReport.Dev.StartPage(labelSize.X, labelSize.Y);
                }
                else
                    HReport.Dev.StartPage(595, 842);

                HReport.Dev.StrokeWidth = 0;
                return HReport.Generate();
            }
            #endregion
        }
        #endregion

        #region ReportFunctions
        /// <summary>
        /// Sub-report constructor: shares the section stack, device and colour tags with the
        /// parent. An HTML sub-report starts at the parent's Y; a PDF one keeps its own cursor.
        /// </summary>
        protected HtmlReport(HtmlReport parent, int subrep)
        {
            mSections = parent.mSections;
            Dev = parent.Dev;
            mTags = parent.mTags;

            if (Dev as HTMLWriter != null)
                Y = parent.Y;

            mnSubRep = subrep;
        }
        /// <summary>
        /// The root section is created before Dev is assigned, so EnsureAvailableHeight sees no PDF
        /// writer, attempts no page break and returns page 1. The root also becomes the first page
        /// bound.
        /// </summary>
        protected HtmlReport(Sheaf.ERepFormat format)
        {
            mSections = new List<Section>();
            new Section(this);
            Dev = format == Sheaf.ERepFormat.PDF ? new PDFWriter() : new HTMLWriter(null) { StrokeWidth = 0 };
            Dev.StartDoc("Sent by Fennoza", "Segoe UI", 9.5f);
        }
        /// <summary>
        /// Rectangles anchored at the cursor: a square, a size, or a width and height.
        /// </summary>
        protected Bound2 RC(float xy) => new(X, Y, X + xy, Y + xy);
        protected Bound2 RC(Size2 size) => new(X, Y, X + size.X, Y + size.Y);
        protected Bound2 RC(float cx, float cy) => new(X, Y, X + cx, Y + cy);

        /// <summary>
        /// Row sections go right of the cursor, 5 units after earlier content and without the gap
        /// at the left margin. Column sections move down 10 and back to the left margin.
        /// </summary>
        protected IDisposable NewSection(bool row = false, bool tile = false, int minHeight = 50)
        {
            if (row)
            {
                if (X != Left)
                    X += 5;
            }
            else
            {
                Y += 10;
                X = Left;
            }
            var section = new Section(this, row, minHeight);
            if (tile)
                Tile = section;
            return section;
        }
        protected IDisposable NewSection(Size2 labelSize)
        {
            X = labelSize.X;
            Y = labelSize.Y;
            if (X != Left)
                X += 5;
            Y += 10;
            var section = new Section(this, false, (int)labelSize.Y);
            return Tile = section;
        }
        /// <summary>
        /// Wraps to a new line when a rectangle starting at X would end beyond the content width.
        /// Example: X at 400 and a 250-wide rectangle ends at 650, more than 560, so it wraps. The
        /// rectangle is then rebuilt at the new cursor with the same size.
        /// </summary>
        protected void CheckSpace(ref Bound2 bound)
        {
            var last = mSections.Last();
            // No wrap at the left margin, or at the bottom-left corner of a non-empty innermost
            // section, which is already the start of a fresh line.
            if (X == Left || X == last.Left && Y == last.Bottom && !last.IsEmpty)
                return;
            if (X + bound.Width > Width)
            {
                NewLine();
                bound = RC((int)bound.Width, (int)bound.Height);
            }
        }
        /// <summary>
        /// Moves the cursor to the start of the next line below the page bound. A non-empty
        /// innermost section keeps its left edge. An empty one is replaced by a fresh section of
        /// the same kind at the left margin, 10 units lower.
        /// </summary>
        protected void NewLine()
        {
            var last = mSections.Last();
            var bound = Page;
            if (!last.IsEmpty)
            {
                X = last.Left;
                Y = bound.YMax;
            }
            else
            {
                bool row = mSections.RemoveLast().IsRow;
                X = Left;
                Y = bound.YMax + 10;
                new Section(this, row);
            }
        }
        /// <summary>
        /// Grows the innermost section and, when that section is on the current device page, the
        /// page bound too.
        /// </summary>
        protected void UpdateBounds(Bound2 bound)
        {
            var section = mSections.Last();
            section.Union(bound);
            if (section.PageNo == Dev.PageNo)
                Page.Union(bound);
        }
        protected static NPoint2 Pt2Px(Size2 size) => (size * Scale).ToNPt();
        protected void KV(Str key, string value, int kvwidth = 0, float kvratio = 0) => KV(key, value, Color32.Nil, kvwidth, kvratio);
        protected void KV(Str key, string value, Color32 valclr, int kvwidth = 0, float kvratio = 0) => KV(XLator.XL(key), value, valclr, kvwidth, kvratio);
        protected void KV(EQueue key, string value, int kvwidth = 0, float kvratio = 0) => KV(XLator.XL(key), value, Color32.Nil, kvwidth, kvratio);
        /// <summary>
        /// Width 0 uses KVWidth and a negative width uses the full content width. Ratio 0 uses
        /// KVRatio, and a negative ratio splits by text length: key "Qty" and value "12" give 4/6.
        /// The key is right-aligned; the value goes in a box 5 units to its right.
        /// </summary>
        private void KV(string key, string value, Color32 valclr, int kvwidth = 0, float kvratio = 0)
        {
            if (kvwidth <= 0)
            {
                if (kvwidth == 0)
                    kvwidth = KVWidth;
                else
                    kvwidth = Width;
            }
            string skey = key;
            if (kvratio <= 0)
            {
                if (kvratio == 0)
                    kvratio = KVRatio;
                else
                    kvratio = (skey.Length + 1) * 1f / (skey.Length + value.Length + 1);
            }
            const int KVHeight = 15;
            var bound = RC(kvwidth * kvratio, KVHeight);
            Dev.Alignment = ETextAlign.MidRight;

            Out(skey, bound, 9.5f, false, false);
            bound = RC(kvwidth * (1 - kvratio), KVHeight).Translated(5, 0);
            Dev.DrawRectangle(bound);
            if (!valclr.IsNil)
            {
                Dev.TextColor = valclr;
                OutL(value, bound, 9.5f, true);
                // The text colour goes back to black after a coloured value, so later text is not
                // affected.
                Dev.TextColor = Color32.Black;
                return;
            }
            OutL(value, bound, 9.5f, true);
        }
        /// <summary>
        /// Near-white filled box with 15-point bold text; wrap lets long titles break inside the
        /// box.
        /// </summary>
        protected void Title(string text, int cx, int cy, bool wrap = false)
        {
            Dev.FillColor = Color32.NearWhite;
            var bound = RC(cx, cy);
            Dev.DrawRectangle(bound);
            OutL(text, bound, 15f, true, true, wrap);
        }
        /// <summary>
        /// Full-width 15-unit heading box with 13-point bold text.
        /// </summary>
        protected void H1(string text)
        {
            Dev.FillColor = Color32.NearWhite;
            var bound = RC(Width, 15);
            Dev.DrawRectangle(bound);
            OutL(text, bound, 13f, true);
        }
        protected void H2(string text, int cx = 120) => OutL(text, RC(cx, 20), 11.5f, true);
        protected void H3(string text) => H3(text, KVWidth);
        protected void H3(string text, int cx) => OutL(text, RC(cx, 14), 10.5f, true);
        /// <summary>
        /// Inline output: X moves past the rectangle and Y stays, so the next piece continues on
        /// the same line.
        /// </summary>
        protected void Out(string text, Bound2 bound, float size = 9.5f, bool bold = false, bool left = true)
        {
            float y = Y;
            DrawText(text, bound, size, bold, left);
            X += bound.Width; Y = y;
        }
        /// <summary>
        /// Line output: after drawing, the cursor goes to the left edge and bottom of the innermost
        /// section, which is the start of its next line.
        /// </summary>
        protected void OutL(string text, Bound2 bound, float size = 9.5f, bool bold = false, bool left = true, bool wrap = false)
        {
            DrawText(text, bound, size, bold, left, wrap);
            var last = mSections.Last();  // Not using UpdateBounds() here because the outer section is recorded in mSection[0]
            X = last.Left; Y = last.Bottom;
        }
        /// <summary>
        /// Wrapping overrides the left/right choice. The drawn rectangle is recorded in the
        /// innermost section and, when on the current page, the page bound.
        /// </summary>
        protected void DrawText(string text, Bound2 bound, float size = 9.5f, bool bold = false, bool left = true, bool iswrap = false)
        {
            Dev.FontSize = size;
            Dev.Bold = bold;
            Dev.Alignment = iswrap ? ETextAlign.MidWrap : (left ? ETextAlign.MidLeft : ETextAlign.MidRight);
            Dev.FillColor = Color32.NearWhite;
            Dev.DrawText(text, bound);
            UpdateBounds(bound);
        }
        /// <summary>
        /// Table of objects read through reflection: column names are matched to the printable
        /// fields of the first item's type, null items are skipped, and nothing is drawn for an
        /// empty list.
        /// </summary>
        protected void DrawTable(IList items, string[] colnames)
        {
            if (items.Count == 0)
                return;
            var allcols = items[0].GetType().GetAllPrintableColumns()?.ToList();
            if (allcols.IsBlank())
                return;
            var cols = colnames.Select(x => allcols.FirstOrDefault(y => y.Field?.Name == x)).ToList();
            var rows = new List<string[]>();
            // Width weights start at the header name length, at least 5, and grow to the longest
            // cell text.
            int[] lens = colnames.Select(x => Math.Max(x.Length, 5)).ToArray();
            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                if (!item.IsNull())
                {
                    var row = colnames.Select(x => "").ToArray();
                    rows.Add(row);
                    for (int j = 0; j < colnames.Length; j++)
                    {
                        row[j] = cols[j].Field.GetValue(item).ToS(cols[j].Semantics).Trim();
                        if (row[j].Length > lens[j])
                            lens[j] = row[j].Length;
                    }
                }
            }
            int lenTotal = lens.Sum();
            // Columns share the current page bound's width by their weights: weights 10, 5 and 5
            // over 560 give 280, 140 and 140.
            var colWidth = lens.Select(len => (len * Page.Width / lenTotal).RoundN()).ToList();
            int colHeight = 20;
            Dev.StrokeWidth = 0;
            for (int i = 0; i < cols.Count; i++)
            {
                var bound = RC(colWidth[i], colHeight);
                Dev.DrawRectangle(bound);
                DrawText(cols[i].FName.XL(), bound, 9.5f, true);
                X += bound.Width;
            }
            Dev.FillColor = Color32.Transparent;
            for (int i = 0; i < rows.Count; i++)
            {
                // Each row starts at the left margin just below everything drawn so far.
                X = Left; Y = Page.YMax;
                for (int j = 0; j < cols.Count; j++)
                {
                    var bound = RC(colWidth[j], colHeight);
                    DrawText(rows[i][j] ?? "", bound, 9.5f);
                    X += bound.Width;
                }
            }
        }
        /// <summary>
        /// Measures text with a WPF TextBlock, measuring with unlimited space when no desired size
        /// is set yet.
        /// </summary>
        Size MeasureElemSize(string text, double fsize, FontWeight fw)
        {
            var textblock = new TextBlock() { Text = text, FontSize = fsize, FontWeight = fw };
            if (textblock.DesiredSize.Width <= 0)
                textblock.Measure(new Size(Double.MaxValue, Double.MaxValue));
            return textblock.DesiredSize;
        }
        /// <summary>
        /// Table of ready-made strings. One-cell rows act as group headers across the full width,
        /// and a new PDF page repeats the header row.
        /// </summary>
        protected void DrawTable2(List<string> cols, List<string[]> rows)
        {
            // Column weight is the longest of the full-width rows' cells, the header and 4: header
            // "Qty" with cells "12" and "1500" gives 4.
            var lens = cols.Select((x, n) => rows.Where(r => r.Length == cols.Count).Select(y => y[n].Length).Append(x.Length).Append(4).Max()).ToArray();
            int lenTotal = lens.Sum();
            var colWidth = lens.Select(len => (Page.Width * len / lenTotal).RoundN()).ToList();
            bool doWrap = false;
            int colHeight = 20;

            // Measure columns; if any of them width larger, turn wrap on
            for (int i = 0; i < cols.Count; i++)
            {
                if (doWrap) break;
                // The header row wraps, and is 10 units taller, as soon as any header is measured
                // wider than its column.
                doWrap = MeasureElemSize(cols[i], 9.5, FontWeights.Bold).Width > colWidth[i];
            }

            // Draw column titles
            for (int i = 0; i < cols.Count; i++)
            {
                var bound = RC(colWidth[i], doWrap ? colHeight + 10 : colHeight);
                Dev.DrawRectangle(bound);
                DrawText(cols[i], bound, 9.5f, true, true, doWrap);
                X += bound.Width;
            }

            // Draw cell text
            Dev.FillColor = Color32.Transparent;
            for (int i = 0; i < rows.Count; i++)
            {
                X = Left; Y = Page.YMax; // New line

                // Measure rows in a row; if any of them width larger, turn wrap on
                var row = rows[i];
                // Each row decides wrapping on its own; one-cell rows never wrap.
                doWrap = false;
                for (int j = 0; j < cols.Count; j++)
                {
                    if (doWrap || rows[i].Count() == 1) break;
                    doWrap = MeasureElemSize(rows[i][j], 9.5, FontWeights.Normal).Width > colWidth[j];
                }

                // Opening the row section may start a new PDF page through EnsureAvailableHeight,
                // which changes the page number compared here.
                int pageNo = Dev.PageNo; // Remember current page number
                using (new Section(this, true, 20))
                {
                    if (pageNo != mSections.Last().PageNo) // new page is created
                    {
                        // Redraw column titles on a new page
                        for (int x = 0; x < cols.Count; x++)
                        {
                            var bound = RC(colWidth[x], doWrap ? colHeight + 10 : colHeight);
                            Dev.DrawRectangle(bound);
                            DrawText(cols[x], bound, 9.5f, true, true, doWrap);
                            X += bound.Width;
                        }
                        X = Left; Y = Page.YMax; // New line
                    }

                    if (rows[i].Count() == 1) // It is only one field; draw it over the full width of the report
                    {
                        var bound = RC(Width, colHeight);
                        DrawText(row[0], bound, 9.5f, true);
                        X += bound.Width;
                    }
                    else
                    {
                        for (int j = 0; j < cols.Count; j++)
                        {
                            var bound = RC(colWidth[j], doWrap?colHeight+10:colHeight);
                            DrawText(row[j] ?? "", bound, 9.5f, false, true, doWrap);
                            X += bound.Width;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Encodes the text as a QR code with medium error correction and draws it pixelated in the
        /// given rectangle.
        /// </summary>
        protected void DrawQRCode(string text, Bound2 bound)
        {
            var bits = QRCode.Encode(text, QRCode.ECC.M);
            Figure fig = bits.ToFigure(false);
            Dev.ImgInterp = EImgInterp.Pixelated;
            Dev.DrawFigure(fig, bound);
        }
        /// <summary>
        /// Fits the geometry into a square as large as the larger size side and centres it in
        /// rcBound. A null geometry draws nothing.
        /// </summary>
        protected void DrawShape(Geometry geo, Size2 size, Bound2 rcBound, Color32 color)
        {
            if (geo == null)
                return;
            CheckSpace(ref rcBound);
            Dev.FillColor = color;
            Dev.StrokeColor = Theme.PartBorderColor;
            Dev.StrokeWidth = 0.45f;
            var box_size = Math.Max(size.X, size.Y);
            var bnd = RC(box_size);
            var matrix = DwgUtils.ComputeViewMatrix(geo.Bounds, bnd.Size, 2);
            // Offset that centres the square in rcBound: a 70-unit bound and a 63-unit square give
            // 3.5 on each axis.
            var gap = rcBound.Center - bnd.Center;
            matrix.Translate(X + gap.X, Y + gap.Y);
            Dev.PushMatrix(matrix);
            Dev.DrawShape(geo, null);
            Dev.PopMatrix();
            Dev.StrokeWidth = 0;
            UpdateBounds(rcBound);
        }
        private const float DwgPenWidth = 0.9f;
        /// <summary>
        /// Drawn with the tag's colour: the first non-empty geometry is the outline, and the others
        /// are dashed inner lines in the laser colour. At least one geometry must have non-empty
        /// bounds, because First() reads it.
        /// </summary>
        protected void DrawPart(IEnumerable<Geometry> geos, Bound2 rcBound, string tag)
        {
            CheckSpace(ref rcBound);
            Dev.FillColor = GetInstance(tag).Clr;
            Dev.StrokeColor = Theme.PartBorderColor; // Part border color
            Dev.StrokeWidth = DwgPenWidth; //Pen width should be exactly the same
            geos = geos.Where(x => x.Bounds != Geometry.Empty.Bounds).ToList();
            var matrix = DwgUtils.ComputeViewMatrix(geos, rcBound.Size);
            matrix.Translate(X, Y);
            Dev.PushMatrix(matrix);
            Dev.DrawShape(geos.First(), null);

            Dev.StrokeWidth = 0.8f;
            Dev.StrokeColor = Theme.LaserColor; // Inner borders color
            Dev.LineType = ELType.Dash;
            Dev.DrawShapes(geos.Skip(1), null);
            Dev.LineType = ELType.Continuous;
            Dev.PopMatrix();
            Dev.StrokeWidth = 0;
            UpdateBounds(rcBound);
        }
        /// <summary>
        /// HTML drawing by shape references: each distinct tag is defined once and then placed per
        /// instance with a tooltip. Other devices use DrawLyt2, and an empty list draws nothing.
        /// </summary>
        protected void DrawLyt(IEnumerable<(PartVM vm, string dwgtag, Geometry geo)> geos, Bound2 rcBound, string tagsuffix = "")
        {
            HTMLWriter w = Dev as HTMLWriter;
            if (w == null)
            {
                DrawLyt2(geos, rcBound);
                return;
            }
            if (geos.IsBlank())
                return;

            Dev.StrokeColor = Theme.PartBorderColor; // Part border color
            Dev.StrokeWidth = DwgPenWidth; //Pen width should be exactly the same
            Dev.FillColor = Theme.SheetBgrdColor;

            w.StartShapeRef(rcBound);

            var matrix = DwgUtils.ComputeViewMatrix(DwgUtils.GetBounds(geos.Select(x => x.geo)), rcBound.Size, false);
            // Tooltip text: part title, order number, and the job's reference with its number, or
            // only the number. It is empty for shapes without a part, and each call counts one use
            // of the tag.
            string GetTitle(PartVM p, Instance instance)
            {
                if (p == null)
                    return "";
                instance.N++;
                string content = p.Title + "\n";
                if (p.JobItem != null)
                {
                    if (!p.JobItem.PONumber.IsBlank())
                        content += p.JobItem.PONumber + "\n";
                    if (p.Job == null)
                        return content;
                    var job = p.Job.JobNumber.ToString() ?? "";
                    if (!p.Job.JobRef.IsBlank())
                        job = p.Job.JobRef + $" (ID: {p.Job.JobNumber})";
                    content += Str.Job.XL() + ": " + job + "\n";
                }
                return content;
            }
            w.PushMatrix(matrix);
            Dictionary<string, Instance> effects = new();
            string add = "sheet" + tagsuffix;
            // Pass 1 defines the sheet and one shape per distinct key, and pass 2 places the sheet
            // and every instance, so all definitions precede their uses.
            for (int i = 1; i <= 2; i++)
            {
                var sheet = geos.First();
                if (i == 1)
                    w.AddShapeRef(sheet.geo, add);
                else
                    w.UseShapeRef(add, sheet.geo.Transform);
                foreach (var (vm, dwgtag, geo) in geos.Skip(1))
                {
                    bool isRemnant = dwgtag.StartsWith("_Remnant-");
                    string key = dwgtag + tagsuffix;
                    // The key carries the suffix so each sub-report defines its own shapes.
                    // Definitions are made only in pass 1, for the first occurrence of a key.
                    if (!effects.TryGetValue(key, out Instance item) && i == 1)
                    {
                        effects[key] = item = GetInstance(dwgtag);
                        // GetInstance has just counted this use, so the counter is cleared and
                        // then counts placements in this drawing through GetTitle.
                        item.N = 0;
                        w.FillColor = item.Clr;
                        w.StrokeColor = isRemnant ? Theme.RemnantBorderColor : Theme.PartBorderColor; // Part border color
                        w.AddShapeRef(geo, key);
                    }
                    if (i == 2)
                        w.UseShapeRef(key, geo.Transform, GetTitle(vm, item));
                }
            }
            w.EndShapeRef();

            w.PopMatrix();
            Dev.StrokeWidth = 0;
            UpdateBounds(rcBound);
        }
        /// <summary>
        /// Direct drawing: the sheet first, then each part with the fill and label set by
        /// SetFillAndGetLabel.
        /// </summary>
        protected void DrawLyt2(IEnumerable<(PartVM vm, string dwgtag, Geometry geo)> geos, Bound2 rcBound)
        {
            Dev.StrokeColor = Theme.PartBorderColor; // Part border color
            Dev.StrokeWidth = DwgPenWidth; //Pen width should be exactly the same
            Dev.FillColor = Theme.SheetBgrdColor;

            var matrix = DwgUtils.ComputeViewMatrix(geos.Select(x => x.geo), rcBound.Size);
            matrix.Translate(X, Y);

            Dev.PushMatrix(matrix);
            Dev.DrawShape(geos.First().geo, null);
            Dev.FillColor = Theme.PartBgrdColor;
            foreach (var (vm, dwgtag, geo) in geos.Skip(1))
                Dev.DrawShape(geo, SetFillAndGetLabel(vm, dwgtag));

            Dev.PopMatrix();
            Dev.StrokeWidth = 0;
            UpdateBounds(rcBound);
        }
        /// <summary>
        /// Draws image bytes at the cursor, wrapping first when needed. With rcW and rcH both above
        /// 0 the image is centred in that box, and the box becomes the recorded bound.
        /// </summary>
        protected void DrawImage(byte[] image, Size2 size, string fmt = "png", int rcW = 0, int rcH = 0)
        {
            Dev.StrokeWidth = 0;
            var bound = new Bound2(X, Y, X + size.X, Y + size.Y);
            CheckSpace(ref bound);

            // Move to the center
            var sect = bound;
            if (rcW > 0 && rcH > 0)
            {
                sect = RC(rcW, rcH);
                CheckSpace(ref sect);
                var gap = sect.Center - bound.Center;
                bound = bound.Translated(gap.X, gap.Y);
            }

            var html = Dev as HTMLWriter;
            if (html != null)
            {
                html.DrawImage(image, bound, "png");
            }
            else
            {
                var fig = Figure.LoadBitmap(new MemoryStream(image));
                Dev.DrawFigure(fig, bound);
            }
            UpdateBounds(sect);
        }
        /// <summary>
        /// PDF only: when Y plus dy passes the page height, a new page of the same size is started
        /// and the cursor and page bound reset to the margins. Example: Y 800 and dy 50 on an
        /// 842-high page breaks. Returns the device page, or 1 for HTML.
        /// </summary>
        private int EnsureAvailableHeight(int dy)
        {
            if (Dev is PDFWriter pdf)
            {
                if (Y + dy > pdf.PageHeight)
                {
                    Dev.EndPage();
                    Dev.StartPage((float)pdf.PageWidth, (float)pdf.PageHeight);
                    X = Left;
                    Y = Top;
                    Page = new Bound2(X, Y, X, Y);
                }
                return Dev.PageNo;
            }
            return 1;
        }
        /// <summary>
        /// Starts a new A4 PDF page unconditionally and resets the cursor and page bound; HTML
        /// output is unchanged and gets 1.
        /// </summary>
        private int AddNewPage()
        {
            if (Dev is PDFWriter)
            {
                Dev.EndPage();
                Dev.StartPage(595, 842);
                X = Left;
                Y = Top;
                Page = new Bound2(X, Y, X, Y);
                return Dev.PageNo;
            }
            return 1;
        }
        static bool sInitialized = false;

        /// <summary>
        /// Returns the tag's shared entry, creating it on first use: "_Remnant-" tags get remnant
        /// colours, other tags a colour from the shader. Every call adds 1 to the counter.
        /// </summary>
        protected Instance GetInstance(string tag)
        {
            if(!mTags.TryGetValue(tag, out var item))
                item = mTags[tag] = tag.StartsWith("_Remnant-") ? new Instance(Theme.RemnantBgrdColor, Theme.RemnantBorderColor) : new Instance(Shader.GetColor(tag));
            item.N++;
            return item;
        }
        /// <summary>
        /// Sets the fill for a part in DrawLyt2 and returns its label: title, order number if any,
        /// and job name without extension. Without a part the label is empty, and remnant tags get
        /// the remnant border with the sheet fill.
        /// </summary>
        string SetFillAndGetLabel(PartVM p, string tag)
        {
            if (p == null)
            {
                if (tag.StartsWithIC("_Remnant-"))
                {
                    Dev.StrokeColor = Theme.RemnantBorderColor; // Part border color
                    Dev.FillColor = Theme.SheetBgrdColor;
                }
                return "";
            }
            string content = p.Title + "\n";
            var item = GetInstance(p.DwgTag);
            if (p.JobItem?.PONumber.IsBlank() == false)
                content += p.JobItem.PONumber + "\n";
            content += Str.Job.XL() + ": " + p.Job?.Name?.GetPathWOExtn() + "\n";
            Dev.FillColor = item.Clr;
            return content;
        }
        /// <summary>
        /// One shader for all reports, used by GetInstance to colour tags.
        /// </summary>
        static IDwgShader Shader = new DwgShader();
        #endregion

    }
}
