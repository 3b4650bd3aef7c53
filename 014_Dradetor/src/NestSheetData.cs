/*
 * Supplies a PXTableData grid with nest sheet rows, optionally grouped by raw material, along with
 * their column headers, widths, cell values and edits. Init runs from the constructor and from
 * every Refresh. It sets each sheet's IsVisible from the search text and remnant filter and
 * regroups the visible sheets, which Groups and Rows then hand to the grid. GetData formats each
 * column from the sheet's NS values and settings, and SetData validates an entered cell before
 * writing it back. Heat and Comment columns are appended only when some sheet carries such text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
    class NestSheetData : PXTableData
    {
        /// <summary>
        /// When false, every visible sheet falls into one group with an empty key, whatever its raw
        /// material.
        /// </summary>
        public bool CanGroup;

        private string mSearchText;
        private ESheetFilter mFilter;
        /// <summary>
        /// Column order; Cols, ColWidth, ColName, GetData, GetSemantics, IsReadOnly and SetData all
        /// index into this list.
        /// </summary>
        protected readonly List<Str> mColumns = new List<Str>()
        {
            Str.Cref,
            Str.Inventory,
            Str.Uncommit,
            Str.Priority,
            Str.BridgeGap,
            Str.Solo,
            Str.Clamps,
            Str.SheetMargin,
        };
        /// <summary>
        /// Columns open to editing; Cref, Uncommit, Heat and Comment stay read-only.
        /// </summary>
        protected readonly List<Str> mEditable = new List<Str>()
        {
            Str.Inventory,
            Str.Priority,
            Str.BridgeGap,
            Str.Solo,
            Str.Clamps,
            Str.SheetMargin
        };

        private Dictionary<string, IList> mByRM = null;
        private List<GroupKey> mGroups = null;
        private readonly IList<NestSheetVM> mSheetVMs;
        private readonly bool mReadOnly;

        /// <summary>
        /// Cutting machine per raw-material name, used for the Clamps column. A null map becomes
        /// empty, so every sheet then shows blank clamps and rejects clamp edits.
        /// </summary>
        private Dictionary<string, CutMachine> mByRMCutMac = new();

        public NestSheetData(IList<NestSheetVM> sheets, bool readmode, bool grouprows = false, Dictionary<string, CutMachine> rmCutMac = null)
        {
            mSheetVMs = sheets;
            mReadOnly = readmode;
            CanPickRows = !readmode;
            CanGroup = grouprows;
            mByRMCutMac = rmCutMac ?? new Dictionary<string, CutMachine>();

            // Each optional column is added once, only if at least one sheet has a non-blank value
            // for it.
            if (sheets.Any(x => !x.Item.HeatNumber.IsBlank()))
            {
                mColumns.Add(Str.Heat);
            }

            if (sheets.Any(x => !x.Item.Comments.IsBlank()))
            {
                mColumns.Add(Str.Comment);
            }

            Init();
        }

        /// <summary>
        /// Group object handed to the grid; a null raw material becomes an empty key, and IsPicked
        /// records the grid's pick state.
        /// </summary>
        class GroupKey
        {
            public readonly string Key;
            public GroupKey(string rm) { Key = rm ?? ""; }
            public bool IsPicked { get; set; }
            public override int GetHashCode() { return Key.GetHashCode(); }
            public override string ToString() { return Key; }
        }

        public string SearchText
        {
            get => mSearchText;
            set { mSearchText = value; Refresh(); }
        }

        public ESheetFilter Filter
        {
            get => mFilter;
            set { mFilter = value; Refresh(); }
        }

        /// <summary>
        /// Hides every sheet first and then re-marks only those passing both filters, so a narrower
        /// search hides rows again. Standard keeps non-remnants, Remnant keeps only remnants, and
        /// any other filter keeps everything. Pick state carries over by key: a picked group A
        /// stays picked after regrouping, while new keys start unpicked.
        /// </summary>
        private void Init()
        {
            mSheetVMs.ForEach(x => x.IsVisible = false);

            IEnumerable<NestSheetVM> visible = mSheetVMs;

            if (!SearchText.IsBlank())
            {
                visible = visible.Where(x => x.SearchTag.ContainsIC(SearchText));
            }

            switch (mFilter)
            {
                case ESheetFilter.Standard: visible = visible.Where(x => !x.Item.IsRemnant()); break;
                case ESheetFilter.Remnant: visible = visible.Where(x => x.Item.IsRemnant()); break;
            }

            visible.ForEach(x => x.IsVisible = true);

            var groups = mGroups;

            mByRM = visible.GroupBy(x => CanGroup ? (x.Item.RM ?? "") : "").ToDict(x => x.Key, x => x.ToArray() as IList);
            mGroups = mByRM.Keys.Select(x => new GroupKey(x) { IsPicked = groups?.Any(y => y.IsPicked && y.Key == x) ?? false }).ToList();
        }

        public override void Refresh()
        {
            Init();
            base.Refresh();
        }


        public override IList Groups => mGroups;

        public override int Cols => mColumns.Count;

        /// <summary>
        /// Fixed widths; Uncommit and Clamps take the default of 110.
        /// </summary>
        public override double ColWidth(int n)
        {
            switch (mColumns[n])
            {
                case Str.Inventory:
                    return 40;
                case Str.Solo:
                case Str.Priority:
                    return 60;
                case Str.Heat:
                case Str.BridgeGap:
                    return 80;
                case Str.Comment:
                case Str.SheetMargin:
                    return 150;
                case Str.Cref:
                    return 40;
                default:
                    return 110;
            }
        }

        public override string ColName(int n)
        {
            return XLator.XL(mColumns[n]);
        }

        public override object GetData(object row, int col)
        {
            NestSheetVM item = (NestSheetVM)row;
            var settings = item.NS.Settings;
            EUnit unit = PX.Env.Unit;
            short dec = PX.Env.UIDecimals;

            switch (mColumns[col])
            {
                case Str.Inventory:
                    return item.NS.InventoryQty;
                case Str.Uncommit: return item.NS.UncommittedQty;
                case Str.BridgeGap:
                    return settings.BridgeGap.ToUnit(unit, dec);
                case Str.SheetMargin:
                    return settings.SheetMargin.XL(unit, dec);
                case Str.Solo:
                    return settings.NoSheetSlice.ToS(ESemantics.Checkmark);
                case Str.Priority:
                    return item.NS.Priority;
                // Grain 0 shows nothing, 1 a right arrow, and any other value an up arrow.
                case Str.Cref:
                    if (item.NS.Grain == 0)
                    {
                        return "";
                    }
                    else
                    {
                        return item.NS.Grain == 1 ? '\u2192' : '\u2191';
                    }
                // ClampIsIndex chooses the converter. The sheet's own clamps are shown, or the
                // machine's default clamps when those format to blank.
                case Str.Clamps:
                    {
                        if (mByRMCutMac.TryGetValue(item.NS.RM, out CutMachine mc))
                        {
                            UIConverter converter = mc.ClampIsIndex ? FloatArrayConverter.It : ClampConverter.It;
                            string s = converter.Convert(settings.SheetClamps, null, null)?.ToString() ?? "";
                            if (s.IsBlank())
                            {
                                s = converter.Convert(mc.Clamps, null, null)?.ToString() ?? "";
                            }
                            return s;
                        }
                        return "";
                    }
                
                case Str.Comment:
                    return item.Item.Comments;
                case Str.Heat:
                    return item.Item.HeatNumber;
            }
            return "";
        }

        public override ESemantics GetSemantics(object row, int col)
        {
            switch (mColumns[col])
            {
                case Str.Inventory:
                    return ESemantics.Quantity;
                case Str.SheetMargin:
                    return ESemantics.Margin;
                case Str.Solo:
                    return ESemantics.Checkmark;
                default:
                    return base.GetSemantics(row, col);
            }
        }

        /// <summary>
        /// A cell is editable only in an mEditable column and on a NestSheetVM row.
        /// </summary>
        public override bool IsReadOnly(object row, int col)
        {
            if (!mEditable.Contains(mColumns[col]))
                return true;
            return !(row is NestSheetVM);
        }

        /// <summary>
        /// Returns every sheet when no grouping exists; otherwise the group's visible sheets, or
        /// null for an unknown key.
        /// </summary>
        public override IList Rows(object group)
        {
            if (mByRM == null)
            {
                return (IList)mSheetVMs;
            }

            var x = group as GroupKey;
            mByRM.TryGetValue(x.Key, out IList rows);
            return rows;
        }

        /// <summary>
        /// Returns false to reject an edit; a null value generally falls back to the raw material's
        /// CAM setting.
        /// </summary>
        public override bool SetData(object row, int col, object data)
        {
            if (mReadOnly) return false;
            var csheet = row as NestSheetVM;
            var rm = RawMaterial.Find(csheet.Item.RM);
            var settingsCam = rm.Settings.CAM;
            var csetts = csheet.NS.Settings;


            switch (mColumns[col])
            {
                case Str.BridgeGap:
                    {
                        // The entry goes through ToMM before storing, and a negative gap is
                        // rejected.
                        double x = (data.IsNull() ? settingsCam?.BridgeGap : data).Convert<double>().ToMM();
                        if (x < 0) return false;
                        csetts.BridgeGap = x;
                        return true;
                    }
                case Str.SheetMargin:
                    {
                        // Null is rejected. The text must split into 1, 2 or 4 comma-separated
                        // parts: "5,5,5" and five or more parts fail, while "5,10" goes on to
                        // MarginFormatConverter.
                        if (!data.IsNull())
                        {
                            string s = data?.ToString() ?? "";
                            var split = s.SplitCSV();
                            if (s.Length > 0 && split.Length == 3)
                            {
                                return false;
                            }
                            if (split.Length > 4)
                            {
                                return false;
                            }

                            data = MarginFormatConverter.It.Convert(s, null, null);
                            // Text the converter cannot parse falls back to the CAM margin, and a
                            // null result is rejected.
                            Margin2 x = (data.IsNull() ? settingsCam?.SheetMargin : data).Convert<Margin2>().ToMM(PX.Env.Unit);
                            if (x.IsNull()) return false;
                            csetts.SheetMargin = x;
                            return true;
                        }
                        return false;
                    }
                case Str.Solo:
                    {
                        // Any non-blank text, such as GetScope's check mark, turns the flag on,
                        // blank turns it off, and null takes the CAM value.
                        bool? solo = data.IsNull() ? settingsCam?.NoSheetSlice : !(data?.ToString() ?? "").IsBlank();
                        csetts.NoSheetSlice = solo.Value;
                        return true;
                    }
                    
                case Str.Inventory:
                    {
                        // Null counts as 0 and negatives fail. A remnant cannot exceed its
                        // Quantity: with Quantity 3, entering 5 fails. Accepted values also update
                        // DisplayQty and mark the quantity as edited.
                        int x = (data.IsNull() ? 0 : data).Convert<int>();
                        if (x < 0 || (csheet.NS.IsRemnant && x > csheet.NS.Quantity))
                        {
                            return false;
                        }
                        csheet.NS.InventoryQty = x;
                        csheet.DisplayQty = x;
                        csheet.IsQtyEdited = true;
                        return true;
                    }
                case Str.Priority:
                    {
                        // Null counts as 0, and negative priorities are rejected.
                        int x = (data.IsNull() ? 0 : data).Convert<int>();
                        if (x < 0)
                        {
                            return false;
                        }
                        csheet.NS.Priority = x;
                        return true;
                    }
                case Str.Clamps:
                    {
                        // If the entry yields no array, the machine's default clamps are converted
                        // back and stored instead; a sheet whose RM has no machine rejects the
                        // edit.
                        if (mByRMCutMac.TryGetValue(csheet.NS.RM, out CutMachine mc))
                        {
                            UIConverter converter = mc.ClampIsIndex ? FloatArrayConverter.It : ClampConverter.It;
                            float[] x = converter.ConvertBack(data.IsNull() ? null : data, null, null) as float[];
                            if (x.IsNull())
                            {
                                x = converter.ConvertBack(mc.Clamps, null, null) as float[];
                            }
                            csetts.SheetClamps = x;
                            return true;
                        }
                        return false;
                    }
                default: return false;
            }
        }
        public override (St, E) GetStatus(object row, int col)
        {
            return (St.OK, default);
        }

        /// <summary>
        /// Offers a check mark or blank, matching how the Solo column is shown and parsed.
        /// </summary>
        public override IList GetScope(object row, int col)
        {
            return new List<string>() { '✓'.ToString(), "" };
        }
    }
}
