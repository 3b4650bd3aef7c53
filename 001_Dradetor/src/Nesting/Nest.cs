using Aegis;
using Aegis.API;
using Flux.API;
using MetaCAMLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using Dradetor;

namespace Dradetor.Nesting
{
    /// <summary>
    /// The fundamental nesting class that represents a layout. Everything is based on this class --
    /// MetaCAM Layout, MFlow Layout, Flux generic layout, LightBox Nest or Nest+.
    /// </summary>
    public partial class Nest
    {
        private string mLytKey;
        private Sign mSign;

        /// <summary>
        /// The key part adds up lay.PartsKey which is something like 112345-2:3:4;129098-1:3:7 to figure out how many different parts
        /// and how many of each part this nest has. This tuple tells us what we have as the key and how many of them to order. Note
        /// that this is the count of the same part keys in the associated PartsKey and not the total count of parts.
        /// </summary>
        private class Sign   /* x:10,z:1-10|GK304|1.750|LTT|1618.5|2473.0|30|2|1 */
        {
            public readonly (string, int)[] Parts;
            public readonly string Kind;
            public readonly string Size;
            public readonly int Packing;
            public readonly int Copies;

            public Sign((string, int)[] parts, string kind, string size, int packing, int copies)
            {
                Parts = parts;
                Kind = kind;
                Size = size;
                Packing = packing;
                Copies = copies;
            }

            /// <summary>
            /// Compares this object to the given Sign to return the match score. So this instance is base and the other is the candidate.
            /// A perfect match will return zero. Negative numbers means there is a mismatch. Anything other than a zero indicates
            /// poor candidate. Any arbitrary number closer to zero would mean better match as a candidate. There are 3 general
            /// classes of score ranges. The base score, mismatch scores and weighted scores.
            /// A -ve number means, candidate is not good and anything that is -ve in the 10's makes candidate not even worth
            /// consideration. We use -ve so that decorate-sort-undecorate provides the best fit candidate. To say in other words,
            /// anything less than -10 is an outright mismatch. Anything between -10 and -1 means, we can do some finishing work
            /// with it and that it wouldnt be the best candidate.
            /// 
            /// Our base score is 0. This is considered a perfect match. As we run through different stages of comparison, score drops
            /// to some large negative number inidcating it is not a good candidate. We use the 100s of negative number to qualify status
            /// 10s denote the mismatch weight. Remaining numbers is to weight each tuple against the total as well as each tuple
            /// against the other. For ex, if this instance has parts {R031587-1:7} and the other one has {R031587-1:4} then score
            /// is lower than if the match was {R031587-1:5} because its alot closer to what we want. The scores are weighted in between
            /// because of this direct comparison. Similarly, if there are more than 1 tuples that match, we compare them as well
            /// because its better to have {R031587-1:3, R043255-2:4} vs {R031587-1:3, R043255-2:17} given what we need
            /// is {R031587-1:3, R043255-2:4}. Basically we want more branches on the candidate tree. Note that if 
            /// the group needs {R031587-1:2, R043255-2:21} then we want to give as many branches as we can. So the object is
            /// not to account for the lower limit but for the upper limit. The upper limit is the to-be-released qty where as the
            /// lower limit is the to-be-ordered qty.
            /// </summary>
            public int CompareTo(Sign other, bool useComposition)
            {
                // A missing candidate gets the lowest possible score, so a descending sort puts it
                // last.
                if (other == null)
                    return int.MinValue;

                // A Kind mismatch costs 10000 and outweighs everything else, unless the caller
                // asks to compare by composition only, in which case machine, material, thickness,
                // RM, page and grain are ignored.
                int score = (useComposition || Kind.EqualsIC(other.Kind)) ? 0 : -10000;

                // Size covers width, height, sheet id, state and remnant count, so any difference
                // there costs a flat 10.
                if (Size != other.Size)
                    score -= 10;
                // The candidate's packing above this one's raises the score point for point;
                // packing is in whole percent, so 87 against 85 adds 2.
                score += (other.Packing - Packing);

                var arr = new List<int>();
                // Only part keys found in both nests add to the score; parts in one nest alone add
                // nothing. Because each shared part adds at least 1000, the total can be well
                // above zero.
                for (int i = 0; i < other.Parts.Length; i++)
                    for (int j = 0; j < Parts.Length; j++)
                        if (other.Parts[i].Item1 == Parts[j].Item1)
                        {
                            // Each shared part adds 1000 + (c0 + c1) * 10 - |c0 - c1| * 100, where
                            // c0 is this nest's count and c1 the candidate's. For 7 wanted and 4
                            // offered: 1000 + 110 - 300 = 810; for 7 and 5: 1000 + 120 - 200 =
                            // 920.
                            int prtscore = 1000;
                            int c0 = Parts[j].Item2, c1 = other.Parts[i].Item2;
                            prtscore += (c0 + c1) * 10 - (Math.Abs(c0 - c1) * 100);
                            arr.Add(prtscore);
                        }

                score += arr.Sum();

                return score;
            }

            public override string ToString() => $"{Parts.ToCSV(",", "\"")}={Kind}|{Size}|{Packing}|{Copies}";
        }

        public Nest() : this(new Layout())
        {
        }
        public bool UpdateState = true;
        /// <summary>
        /// Contains the part information on which this nest is based. Each key is the partkey (jobid-partid-partrev) and
        /// the value is the count of those parts in the layout.
        /// </summary>
        public Dictionary<NestPart, int> Parts;

        public Nest(Layout l)
        {
            L = l ?? new Layout();
        }
        public Nest(Layout l, IaLayout a) : this(l)
        {
            mLay = a;
        }

        public string LytKey
        {
            get
            {
                // The key is built once and kept. None of the setters here clear it, so changes
                // made after the first read are not reflected in the key or in the Sign used for
                // matching.
                if (mLytKey != null)
                    return mLytKey;

                var lst = new List<(string, int)>();
                // Parts from the stored layout take priority. The Parts dictionary is used only
                // when the layout has none.
                if ((L.Parts.IsBlank()))
                {
                    if (!Parts.IsBlank())
                    {
                        foreach (var kvp in Parts)
                        {
                            // Parts without a job item or part id fall back to their file name, so
                            // they match only parts with the same file name.
                            if (kvp.Key.JobItemID > 0 && kvp.Key.PartID > 0)
                                lst.Add(($"{kvp.Key.JobItemID}-{kvp.Key.PartID}-{kvp.Key.PartRevision}", kvp.Value));
                            else
                                lst.Add((System.IO.Path.GetFileNameWithoutExtension(kvp.Key.Path) ?? "", kvp.Value));
                        }
                    }
                }
                else
                    lst.AddRange(L.Parts.Select(x => ($"{x.JobItemID}-{x.PartID}-{x.PartRevision}", x.Qty)));

                // With no parts the key stays null and no Sign is built, so GetMatch on such a
                // nest returns int.MinValue.
                if (lst.Count > 0)
                {
                    // Duplicate part keys are merged before the key is built, so ("A",2) and
                    // ("A",3) become ("A",5); sorting by key makes the text the same whatever
                    // order the parts were added in.
                    mSign = new Sign(
                        lst.OrderBy(x => x.Item1).GroupBy(x => x.Item1).
                        Select(x => (x.Key, x.Sum(y => y.Item2))).ToArray(),
                        $"{MachineID}|{Material}|{Thickness.Round(3)}|{RM}|{LTTPage}|{Grain}",
                        $"{Width.Round(3)}|{Height.Round(3)}|{SheetID}|{StateID}|{L.RemnantCount}", (int)(Packing.Round(2) * 100f), Copies);

                    mLytKey = mSign.ToString();
                }
                return mLytKey;
            }
        }

        /// <summary>
        /// Use this to compare this nest to the other and return a relative score to measure some kind of 
        /// similarity. Ofcourse, this is not a consideration on what the nest actually has in terms of
        /// parts, material or other properties. Those are a given because the LytKey property decides that.
        /// </summary>
        public int GetMatch(Nest other, bool usingCompositionOnly = false)
        {
            // Reading LytKey first also builds mSign, which CompareTo needs. A null other throws
            // here.
            if (LytKey.IsBlank() || other.LytKey.IsBlank())
                return int.MinValue;
            return mSign.CompareTo(other.mSign, usingCompositionOnly);
        }

        #region Properties

        public string Name
        {
            get => L.Name;
            set
            {
                L.Name = value;
                //now change the Name in the object being assigned.
                if (mLay != null)
                {
                    // The layout objects keep the bare name, so both ".fxlyt" and ".lyt" are
                    // stripped before comparing and assigning.
                    string name = (value ?? "").Replace(".fxlyt", "").Replace(".lyt", "");
                    if (mLay is Flux.API.Layout fxlay)
                    {
                        if (name != fxlay.Name)
                        {
                            fxlay.Name = name;
                            // The layout is written back only when it already has a file on disk,
                            // so a layout that was never saved stays in memory only.
                            if (fxlay.Filename.IsFile())
                                fxlay.Save();
                        }
                    }
                    else if (mLay is IaLayout iaLay)
                    {
                        iaLay.Name = name;
                        string fileName = iaLay.GetFile();
                        if (fileName.IsFile())
                            iaLay.SaveAs(fileName, 0);
                    }
                }
            }
        }
        public int MachineID
        {
            get => L.MachineID;
            set => L.MachineID = value;
        }
        public string Material
        {
            get => L.Material;
            set => L.Material = value;
        }
        public float Thickness
        {
            get => L.Thickness;
            set => L.Thickness = value;
        }
        public string RM
        {
            get => L.RM;
            set => L.RM = value;
        }
        public EGrain Grain
        {
            get => L.Grain;
            set => L.Grain = value;
        }
        public string LTTPage
        {
            get => L.LTTPage;
            set => L.LTTPage = value;
        }

        public bool HasTwinline
        {
            get => L.HasTwinline;
            set => L.HasTwinline = value;
        }
        public Id SheetID
        {
            get => L.SheetID;
            private set => L.SheetID = value;
        }
        public ESheetFlag SheetKind
        {
            get => L.SheetKind;
            set => L.SheetKind = value;
        }
        public S StateID
        {
            get => L.StateID;
            set => L.StateID = value;
        }
        public E ErrorCode
        {
            get => L.ErrorCode;
            set => L.ErrorCode = value;
        }
        public int Copies
        {
            get => L.Copies;
            set => L.Copies = value;
        }
        public short Algo
        {
            get => L.Algo;
            set => L.Algo = value;
        }
        public float Width
        {
            get => L.Width;
            set => L.Width = value;
        }
        public float Height
        {
            get => L.Height;
            set => L.Height = value;
        }
        public float Packing
        {
            get => L.Packing;
            set => L.Packing = value;
        }
        public float RectPacking
        {
            get => L.RectPacking;
            set => L.RectPacking = value;
        }
        public int TotalParts
        {
            get => L.TotalParts;
            set => L.TotalParts = value;
        }
        public int RunTime
        {
            get => L.RunTime;
            set => L.RunTime = value;
        }
        public int Hits
        {
            get => L.Hits;
            set => L.Hits = value;
        }
        public float PartsArea
        {
            get => L.PartsArea;
            set => L.PartsArea = value;
        }
        public float SkeletonArea
        {
            get => L.SkeletonArea;
            set => L.SkeletonArea = value;
        }
        public float SlugsArea
        {
            get => L.SlugsArea;
            set => L.SlugsArea = value;
        }
        public float CutLength
        {
            get => L.CutLength;
            set => L.CutLength = value;
        }
        public float[] Clamps
        {
            get => L.Clamps;
            set => L.Clamps = value;
        }
        public Margin2 SheetMargin
        {
            get => L.SheetMargin;
            set => L.SheetMargin = value;
        }
        public Bound2 NestBound
        {
            get => L.NestBound;
            set => L.NestBound = value;
        }
        public int PierceCount
        {
            get => L.PierceCount;
            set => L.PierceCount = value;
        }
        public NestSheet Sheet
        {
            get => mSheet;
            set
            {
                mSheet = value;
                // Assigning a null sheet throws here.
                SheetID = mSheet.SheetID;
                Grain = (EGrain)(byte)mSheet.Grain;
                var fullsht = Dradetor.Sheet.GetAll().FirstOrDefault(x => x.ID == mSheet.SheetID);
                if (fullsht != null)
                {
                    SheetKind = (ESheetFlag)(short)fullsht.Flags;
                    // Sub-sheets have their height raised by YDelta so they stay apart from the
                    // parent sheet. The nest takes the real height from the stored sheet instead;
                    // for example, sub-sheet 3 was 0.0006 taller.
                    if (mSheet.YDelta > 0)
                        Height = fullsht.Height;
                }
            }
        }
        private NestSheet mSheet;

        /// <summary>
        /// Optionally this nest could be the root of a heirarchy of nests and this property
        /// tells you which one was the first to be created (ie) this nest is just one iteration
        /// of nesting several. This can help when you want to see which parts were involved etc..
        /// </summary>
        public Nest L0 { get => mL0; set => mL0 = value; }
        #endregion

        #region Setup


        /// <summary>
        /// Sets up all the properties that are necessary for Nest class (pricipal/static propertie
        /// and ones that require calcs.
        /// </summary>
        internal void Set(Flux.API.Layout lay, IReadOnlyList<NestPart> parts = null)
        {
            mLay = lay;
            // These locals hide the Width and Height properties. The properties are assigned from
            // them near the end with this.Width and this.Height.
            var Width = lay.SheetSize.X;
            var Height = lay.SheetSize.Y;
            Act.Try(() =>
            {
                if (lay.Parts.Length == 0) return false;
                if (lay.MachiningTime.TotalSeconds == 0) return false;
                return true;
            });

            var Parts = new Dictionary<NestPart, int>();
            double partsArea = 0, skeleArea = 0, slugsArea = 0;
            if (parts == null)
                parts = new List<NestPart>();

            foreach (Flux.API.LayPart lp in lay.Parts)
            {
                // Parts are matched to the caller's list by file path. Any that are not found get
                // a new NestPart parsed from the file name, so they have no job item data.
                var key = parts.FirstOrDefault(y => y.Path == lp.FileName);
                if (key == null)
                {
                    var name1 = lp.PartInfo.FileName.GetNameWOExtn();
                    key = new NestPart(name1, Material, Thickness, lp.Quantity, lp.FileName);
                    key.Set(LytPart.Parse(name1));
                }
                // TryGetValue leaves val at 0 for a new key, so the quantity for each key adds up
                // across layout entries.
                Parts.TryGetValue(key, out int val);
                Parts[key] = val + lp.Quantity;
                var parea = lp.Size.Area;
                partsArea += lp.Quantity * parea;
                skeleArea += lp.Quantity * lp.Area;
            }

            //-- now gather the remnant from the inserts.
            Bound2 bbInser = Bound2.Empty;
            foreach (LayInsert insert in lay.Inserts)
                bbInser.Union(new Bound2(insert.GetBound()));
            //-- now gather the remants if any for this layout. This projects the remnnat based on the
            //-- inserts picked in IL even though we may use every back of remnant for SNC.
            L.Remnants.Clear();
            L.RemnantCount = 0;
            L.RemnantState = Layout.ERemnantState.None;
            if (FX.HasRemnants(lay))
            {
                lay.RemnantParts.ForEach(prt => L.Remnants.Add(new RemnantData(prt) { UID = Guid.NewGuid() }));
                L.RemnantCount = (short)L.Remnants.Count;
                L.RemnantState = Layout.ERemnantState.Exists;
            }

            // SheetUsed is a percentage, so 87.5 becomes 0.875.
            float Packing = (float)(lay.SheetUsed / 100d);
            var slugs = partsArea - skeleArea;
            // The fill ratio is the bounding box of all inserts over the sheet area. An empty set
            // of inserts gives a ratio of zero.
            float rectPacking = (float)(bbInser.Area / (Width * Height));
            //- cap it at 100%. Sometime SNC can vomit 100.20506 instead of 100.0
            if (rectPacking > 1)
                rectPacking = 1;

            this.Parts = Parts;
            Copies = lay.Copies;
            var (ok, state, code) = PEngine.CheckStatus(L, lay);
            StateID = state;
            ErrorCode = code;
            this.Packing = Packing;
            this.RectPacking = rectPacking;
            this.Width = Width;
            this.Height = Height;
            TotalParts = Parts.Values.Sum();
            RunTime = (int)lay.MachiningTime.TotalSeconds;
            Hits = 0;
            CutLength = (float)lay.CutLength;
            PartsArea = (float)lay.PartArea;
            SlugsArea = (float)slugs;
            SkeletonArea = (float)(lay.SheetSize.Area - lay.PartArea);
            Clamps = null;
            this.NestBound = bbInser;
            this.PierceCount = lay.TimeStudy.PierceCount;
            this.SheetMargin = new Margin2(lay.SheetMargin);
            this.LTTPage = ((Flux.API.IStepCollection)lay).Config?.LaserPage?.Name;
            this.HasTwinline = lay.HasCommonlinedParts;
            // Assigning the name again pushes it into the layout object just attached, which may
            // save that layout's file.
            if (!L.Name.IsBlank())
                Name = L.Name;
        }
        #endregion


        #region Machine

        CutMachine mMachine;
        /// <summary>
        /// The machine is looked up once from MachineID and cached. Changing MachineID later does
        /// not refresh it.
        /// </summary>
        private CutMachine Machine => mMachine ??= CutMachine.Get(MachineID);
        public bool SetLytName { set => mSetLytName = value; }

        /// <summary>
        /// At the layout creation time, we need to know the tools used for the nest because
        /// we will have to check the complete list of tools used for all nests that will
        /// go out for the same material. It is this collective used tool that forms the base
        /// for this layout. Used tools have information like how much use a tool has had
        /// already and how much more it gets used so that we dont over-use it and break
        /// a tool unexpectedly. This method will pick up the list of tools used from each
        /// cut-feature. Multiple cut-features could use the same tool and there are multiple
        /// reports required from this summary. We need to roll-up usage by part then roll up
        /// again to get total usage by layout thereby getting numPierces/part, footage/part and
        /// then numPierces/part * numParts in layout ---> totalPierces/layout.
        /// When layout is nested/updated, ingress calls this method so that tools used will 
        /// reflect what is in the layout without having to reload the complete layout.
        /// </summary>
        internal void GatherUsedTools(IaLayout lay, CutMachine mac)
        {
            UsedTools = EngineExtensions.GatherUsedTools(lay, mac);
        }
        #endregion

        /// <summary>
        /// Gets the extension of the layout file that the CUT machine handles e.g.) .fxlyt, .lyt
        /// </summary>
        private string GetLytExtn() => EntityUtils.GetLytExtn(Machine);

        public string Path;
        public string CodeFile;
        public List<string> NCFiles;
        public IReportMaker Report;
        public EReportKind ReportKind;
        public string RepFile;

        public override string ToString() => Name;

        internal static bool IsNotDeleted(Layout l) => l.StateID != S.Deleted;

        public int GetModified()
        {
            string val = "";
            if (mLay is IaLayout iaLay)
            {
                // An unchanged MCAM layout returns int.MinValue. For other layouts the hash of an
                // empty string is returned.
                if (iaLay.Dirty == 0) return int.MinValue;
                val += iaLay.GetNumericProp(0).ToString();
                val += $",{iaLay.GetToolingStatus()}";
            }

            return val.GetHashCode();
        }

        public Tuple<PTool, UsedTool>[] UsedTools;
        public readonly Layout L;

        /// <summary>
        /// Returns the FXLAY representation of this nest and loads it from disk if it doesnt
        /// already exist.
        /// </summary>
        internal Flux.API.Layout FXLyt
        {
            get
            {
                if (mLay is Flux.API.Layout fxlay)
                    return fxlay;

                //-- if the filename is an .fxl its mcam and we cant load it in FXLyt
                Flux.API.Layout newlay = null;
                // MCAM machines use a file format that Flux cannot load, so on those machines this
                // returns null unless a Flux layout is already attached.
                if (!Machine.IsMCAM && Path.IsFile())
                    newlay = Flux.API.Layout.Load(Path);

                if (newlay != null)
                {
                    // A layout that loads is cached, so later calls return the same object and do
                    // not read the file again.
                    mLay = newlay;
                    if (!Name.IsBlank())
                    {
                        string name = Name.GetNameWOExtn();
                        if (name != newlay.Name)
                            newlay.Name = name;
                    }
                }
                return newlay;
            }
        }

        internal IaLayout MCAMLyt
        {
            get => mLay as IaLayout;
            set => mLay = value;
        }

        private Nest mL0;
        //  - One of the above lay objects depending on which machine this is.
        object mLay;
        bool? mSetLytName;

        private static bool UpdateLayoutProgramNumber(Flux.API.Layout fxLyt, Layout L, TmpDir tmpDir, CutMachine mac)
        {
            bool AssignProgramNo(int value, DRange range)
            {
                // A zero number always needs assigning. Otherwise a new one is taken only when the
                // range is usable (not empty, maximum above 1) and the current number lies outside
                // it.
                if (value == 0) return true;
                if (range.IsEmpty || range.Max <= 1) return false;
                return !range.Contains(value);
            }

            bool ret = false;
            var mainRange = mac.MainProgramNo;
            var subRange = mac.SubProgramNo;
            if (mac.TrackSubProgramNo && AssignProgramNo(L.SubProgNum, subRange))
            {
                string tmpfile = tmpDir.Combine("_tmpfile.nc");
                string type = $"NextSubProgNumber:{mac.ID}";
                // Code generation advances this counter from the "1" seed by one per subprogram it
                // emits. A value of 4 after the run means three subprograms, so three numbers are
                // reserved.
                fxLyt.Dict["NextSubProgramNo"] = "1";
                fxLyt.GenerateCode(tmpfile);
                if (fxLyt.Dict.TryGetValue("NextSubProgramNo", out string v) && int.TryParse(v, out int subProg) && subProg > 1)
                {
                    L.SubProgNum = PX.GetNextProgramNo(type, subRange, subProg - 1);
                    ret = true;
                }
            }

            // Whether it was just assigned or already stored, the subprogram number seeds the
            // counter for the real code generation.
            if (L.SubProgNum > 0)
                fxLyt.Dict["NextSubProgramNo"] = L.SubProgNum.ToString();

            if (AssignProgramNo(L.ProgNo, mainRange))
            {
                ret = true;
                L.ProgNo = PX.GetNextProgramNo($"LayoutProgNo:{mac.ID}", mainRange, 1);
            }

            if (L.ProgNo > 0)
                fxLyt.MainProgNo = L.ProgNo;

            // Returns true only when a main or subprogram number was newly assigned, so the caller
            // can tell whether the layout changed.
            return ret;
        }
    }

    /// <summary>
    /// Represents a part to be nested with its quantity.
    /// </summary>
    public class NestPart
    {
        public Bag WorkItem { get; private set; }
        public int Priority;
        public Id JobItemID { get; private set; }
        public Id PartID { get; private set; }
        public Id ToolingID { get; private set; }
        public short PartRevision { get; private set; }
        public bool IsFiller;
        private JobItem mJI;
        public int Group;
        public object Tag;
        /// <summary>
        /// -1 means no rotation was set; GetFxRotation passes it through unchanged.
        /// </summary>
        public int Rotation { get; set; } = -1;
        public string Name { get; private set; }
        public string Material { get; private set; }
        public float Thickness { get; private set; }
        public double BridgeGap = -1;
        public bool Commonline { get; set; }
        public string Path { get; private set; }
        public int Quantity { get; set; }
        public int QtyRenesting { get; set; }
        public int QtyNested { get; set; }
        public object MetalID { get; internal set; }
        public bool MarkNoSheets;
        public float Height, Width;
        public EFlags Flags;
        /// <summary>
        /// Parts carrying either flag are left out together; test with a bitwise AND against this
        /// mask.
        /// </summary>
        public const EFlags IgnoredParts = EFlags.Ignored | EFlags.Bad;

        [Flags]
        public enum EFlags
        {
            None = 0,
            Ignored = 1,
            Unpacked = 2,
            Bad = 4
        }

        public bool IsRenesting => QtyRenesting > 0;
        public bool ApplyTextMarking
        {
            get
            {
                // The job item is looked up once and cached. Without a job, or without a matching
                // item, no text marking is applied.
                var ji = mJI ??= (Job as Job)?.Items.FirstOrDefault(x => x.ID == JobItemID);
                if (ji == null) return false;
                return ji.Settings.ApplyTextMarking;
            }
        }
        public NestPart(JobItem item, string mat, float thk, int qty, string path)
        : this(item.PartName, mat, thk, qty, path)
        {
            PartID = item.PartID;
            JobItemID = item.ID;
            PartRevision = item.PartRevision;
        }
        public NestPart(Plannable item, string partname, string mat, float thk, int qty, string path)
        : this(partname, mat, thk, qty, path)
        {
            PartID = item.PartID;
            JobItemID = item.JobItem;
            PartRevision = item.Revision;
            WorkItem = item;
        }
        public NestPart(Bag item, string mat, float thk, int qty, string path)
        : this(item.GetS("PartName"), mat, thk, qty, path)
        {
            JobItemID = DataUtil.GetID(item, "JobItem");
            PartID = DataUtil.GetID(item, "PartID");
            PartRevision = DataUtil.Get<short>(item, "PartRevision");
            WorkItem = item;
        }

        public NestPart(string name, string mat, float thk, int qty, string path)
        {
            Name = name;
            Material = mat;
            Thickness = thk;
            Quantity = qty;
            Path = path;
        }
        public void SetPath(string path)
        {
            Path = path;
        }

        public Document Job { get; set; }
        public void Set((Id a, Id b, short) ids)
        {
            JobItemID = ids.a;
            PartID = ids.b;
            PartRevision = ids.Item3;
        }

        public int GetFxRotation()
        {
            return Rotation;
        }
    }
    public class NestSheet : ISheafSite
    {
        public (string, float, string, (string, float, string)) Material;
        public NestSheet(Sheet sh, int subID = 0)
        : this(sh.Material, sh.Thickness, sh.RM, sh.Width, sh.Height, sh.Qty, sh.Priority, subID)
        {
            SheetID = sh.ID;
            Grain = (byte)sh.Grain;
            IsRemnant = sh.IsRemnant();
            SHParent = ShtObj = sh;
        }

        /// <summary>
        /// -1 marks a quantity that was never set; every constructor shown overwrites it.
        /// </summary>
        private int mQty = -1;
        NestSheet(string mtl, float thk, string rm, float w, float h, int qty, int priority, int subID)
        {
            // Each sub-sheet is made 0.0002 taller per index so sub-sheets of the same stock
            // differ in size; index 0 keeps the true height.
            YDelta = (SubSheetID = subID) * 0.0002f;
            Width = w;
            Height = h + YDelta;
            mQty = qty;
            // The last element repeats material and thickness with an empty RM, giving a form that
            // ignores RM.
            Material = (mtl, thk, rm, (mtl, thk, ""));
            Priority = priority;
        }

        public void SetMachine(CutMachine cutMac)
        {
            if (cutMac == null) return;
            // Machine-specific sheet data, when there is any, replaces the stock sheet as the
            // settings parent; otherwise the stock sheet stays the parent.
            MacSheetInfo msh = ShtObj.MacInfos?.FirstOrDefault(x => x.MachineID == cutMac.MachineID);
            if (msh != null)
                SHParent = msh;
        }

        #region Properties
        public string RM => Material.Item3;
        public string HeatNumber => ShtObj?.HeatNumber;
        public Id SheetID { get; private set; }
        public int SubSheetID { get; private set; }
        public float YDelta { get; private set; }
        public float Width { get; private set; }
        public float Height { get; private set; }
        public int Grain { get; private set; }
        public bool IsRemnant { get; private set; }
        public int Priority { get; set; }
        public string Clamps { get; set; }
        public Sheet ShtObj { get; private set; }
        /// <summary>
        /// Available count is stock plus repacked minus uncommitted, for example 10 + 2 - 3 = 9.
        /// </summary>
        public int Quantity => mQty + mRepackQty - mUncommittedQty;
        public int InventoryQty { get => mQty; set => mQty = value; }
        public int RepackQty { get => mRepackQty; set => mRepackQty = value; }
        public int UncommittedQty { get => mUncommittedQty; set => mUncommittedQty = value; }
        private int mUncommittedQty, mRepackQty;
        /// <summary>
        /// Settings are created on first use and kept for the life of the sheet.
        /// </summary>
        public CAMSettings Settings => mNestSettings ??= new CAMSettings(this);
        public string SHName => "NestSheet";
        public Dictionary<SH, object> SHDict { get => mSHDict; set => mSHDict = value; }
        public ISheafSite SHParent { get; private set; }
        #endregion

        #region CAM Settings
        private CAMSettings mNestSettings;
        #endregion

        private Dictionary<SH, object> mSHDict;
    }

    public struct NestProps
    {
        static readonly public NestProps Default = new NestProps()
        {
            Algorithm = 0, // Generic
            StartCorner = 0, // Auto
            RotationLockThreshold = 0,
            SheetMargin = new Margin2(5d, 20d, 5d, 5d),
            SheetClamps = null
        };

        public int Algorithm;
        public int StartCorner;
        public double RotationLockThreshold;
        public Margin2 SheetMargin;
        public float[] SheetClamps;
    }
}
