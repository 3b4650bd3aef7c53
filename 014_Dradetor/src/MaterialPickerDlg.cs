/*
 * Shows a modal window for choosing a material or raw material for one or more parts. FillChoices
 * rebuilds four expanders in fixed order: suggestions derived from the parts' material and
 * thickness, recently used raw materials, materials referenced by sheets, and all raw materials,
 * each from a lazily cached list and filtered by the text bound to SearchText. Clicking a button
 * whose tag is an IMaterial sets RM, which also records its name in a static list shared by all
 * instances so later dialogs rank it first among used items. Pick runs the dialog and returns RM
 * unless Cancelled.
 */
using EGrain = Flux.API.EGrain;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Dradetor.Controls;

namespace Dradetor {
    public class MaterialPickerDlg : PXWindow {
        /// <summary>
        /// Static, so names picked in any instance persist for the rest of the process and feed the
        /// ordering in Used.
        /// </summary>
        static List<string> sLastUsed = new List<string>();
        IMaterial mRM;
        /// <summary>
        /// Setting a non-null material appends its name once; a name already listed keeps its
        /// position.
        /// </summary>
        public IMaterial RM { get => mRM; private set { mRM = value; if (value != null && !sLastUsed.Contains(value.Name)) sLastUsed.Add(value.Name); } }
        List<Material>     mMaterials;
        IEnumerable<RawMaterial> mAll;
        List<RawMaterial>  mSuggestions,
                           mUsed;

        /// <summary>
        /// Read once from Sheet.RawMaterials and reused by Suggestions, the last section and
        /// tooltips.
        /// </summary>
        IEnumerable<RawMaterial> AllRawMaterials {
            get {
                if (mAll != null) return mAll;
                return mAll = Sheet.RawMaterials;
            }
        }
        string mSearchText = "";
        public string SearchText { 
            get => mSearchText;
            set { 
                if (value == mSearchText) return;
                mSearchText = value;
                // Same deferred refresh as the customer picker: FillChoices is passed to Act.Delay
                // instead of being called directly.
                Act.Delay(FillChoices, 500, int.MaxValue, true);
            }
        }

        DockPanel mTop,
                  mContent;

        List<Part> mParts = new List<Part>();

        MaterialPickerDlg (IEnumerable<Part> parts) {
            string title = XLator.XL((Str)610);
            Init(title, EFlag.EnterKeyClose|EFlag.EscapeKeyClose|EFlag.MinimizeBox|EFlag.CenterOwner);
            if (parts != null) 
                mParts.AddRange(parts);

            // A single part's name is shortened to keep the title readable; several parts show a
            // count instead.
            if (mParts.Count() == 1) 
                 title += "  *" + Shorten(mParts.First().Name) + "*";
            else if (mParts.Count() > 1) 
                title += "  `" + XLator.XL((Str)169, mParts.Count()) +"`";

            
            mTop = new DockPanel { Background = System.Windows.Media.Brushes.LightGray }.SetMargin(4);
            mTop.Add(title.Render(), Dock.Top);
            var search = new PXSearchBox { Width = 120, Background = FBrush.CtrlBgrd }.SetMargin(2)
                                                                                       .Set(VerticalAlignment.Center)
                                                                                       .Set(HorizontalAlignment.Right);
            search.TextBox.Prompt = (Str)192;
            mTop.Add(search, Dock.Right);
            search.TextBox.DataBind(TextBox.TextProperty, nameof(SearchText), this);
            Panel.Add(mTop, Dock.Top);
            Panel.Add(new ScrollViewer { Content = mContent = new DockPanel() }, Dock.Top);
            Loaded += (_,_) => { 
                FillChoices();
                search.FocusEx();
                Keyboard.Focus(search.TextBox);
            };
            KeyDown += (s, e) => {
                if (UI.CtrlPressed) { 
                    if (e.Key == Key.F) { 
                        search.FocusEx();
                        Keyboard.Focus(search.TextBox);
                    }
                }
            };

            // Names up to 20 characters pass unchanged; a 25-character name is cut with Limit(20,
            // true) and gets "..." appended.
            string Shorten(string s) { 
                return s.Length <= 20 ? s : s.Limit(20, true) + "...";
            }
        }

        void FillChoices() { 
            mContent.Children.Clear();
            // Sections are built in this order, so suggestions appear at the top; an item can
            // appear in more than one section.
            Fill((Str)612, Suggestions);
            Fill((Str)611, Used);
            Fill((Str)309, AllMaterials); 
            Fill((Str)613, AllRawMaterials);
        }

        void Fill(Str title, IEnumerable rms) { 
            if (rms == null) return;
            // Items of any type are accepted and captioned by ToString, which is also the text the
            // search filter matches.
            var select = rms.Cast<object>().NonNull().Select(x => (x.ToString(), x));
            if (!mSearchText.IsBlank()) 
                select = select.Where(x => x.Item1.ContainsIC(mSearchText));
            var wrap = new WrapPanel();
            // The parts' current RM values, compared by caption text for highlighting.
            var matched = mParts.Select(x => x.RM).Distinct().ToList();
            foreach ((string name, object rm) in select) {
                var btn = new PXButton() { 
                            MinWidth        = 100,
                            MinHeight       = 23,
                            Content         = name,
                            Tag             = rm,
                            ToolTip         = name
                         }.SetFont(Theme.EFont.FORM);
                if (matched.Contains(name))
                    btn.Background = FBrush.SelectionBgrd;
                // Long captions are capped at 150 wide only when no search text is active.
                if (SearchText.IsBlank()) 
                    btn.MaxWidth = 150;
                btn.SetMargin(5);
                btn.ToolTipOpening += OnBtnToolTipOpening;
                btn.Click += OnRMClick;
                wrap.Children.Add(btn);
            }
            // A section with no buttons after filtering is omitted entirely.
            if (wrap.Children.Count == 0) 
                return;
            var expander = new PXExpander((XLator.XL(title)+$"  `{wrap.Children.Count}`").Render().SetTooltip(title.XLTip()).SetMargin(0,0,0,1).SetFgrd(FBrush.GroupDivText)
                                         ,$"MaterialPickerDlg.{title}")
                           .SetMargin(1);
            expander.Panel.Add(wrap);        
            mContent.Add(expander, Dock.Top);        
        }

        List<Material> AllMaterials {
            get {
                if (mMaterials != null) return mMaterials;

                // Materials named by sheets, each resolved through Material.Find, unresolved ones
                // dropped, sorted by FName.
                mMaterials =
                                     Sheet.All
                                          .Select(x => x.Material)
                                          .Distinct()
                                          .Select(x => Material.Find(x))
                                          .NonNull()
                                          .OrderBy(x => x.FName)
                                          .ToList();

                // When no sheet yields a usable material the full material list is used instead.
                if (mMaterials.IsBlank()) 
                    mMaterials = Material.All.ToList();
                return mMaterials;
            }
        }
        List<RawMaterial> Suggestions {
            get { 
                if (mSuggestions != null) return mSuggestions;
                mSuggestions = new List<RawMaterial>();
                // Only parts without an RM contribute; their (material, thickness) pairs are
                // grouped and ordered by how many parts share each pair, so the most common
                // combination is suggested first.
                var combos = mParts.Where(x => x.RM.IsBlank()).Select(x => (x.Material, x.Thickness))
                                                              .GroupBy(x => x)
                                                              .OrderByDescending(x => x.Count())
                                                              ;
                foreach (var key in combos.Select(x => x.Key)) {
                    // A pair with a blank material and zero thickness gives no suggestion.
                    if (!key.Item1.IsBlank() || key.Item2 != 0) {
                        var whole = AllRawMaterials;
                        // A material name that Material.Find cannot resolve applies no material
                        // filter, so matching falls back to thickness alone.
                        if (!key.Item1.IsBlank()) {
                            var mtl = Material.Find(key.Item1);
                            if (mtl != null)
                                whole = whole.Where(x => x.Matl == mtl);
                        }
                        // Thickness matches within 0.1 either way: a 3.0 part suggests raw
                        // materials from 2.9 to 3.1.
                        if (key.Item2 > 0f)
                            whole = whole.Where(x => Math.Abs(x.Thickness - key.Item2) <= 0.1);
                        // Duplicates across combinations are skipped, so each raw material appears
                        // once, at the position of its first match.
                        whole.ForEach(x => {
                            if (!mSuggestions.Contains(x))
                                mSuggestions.Add(x);
                        });
                    }
                }
                return mSuggestions;
            }
        }
        List<RawMaterial> Used {
            get {
                if (mUsed != null) return mUsed;
                // Counts RM names over the 10,000 most recent parts by ID, most frequent first.
                var used = DB.QueryCol<string>("SELECT RM, Count (*) AS Cnt FROM (SELECT TOP 10000 RM FROM Parts WHERE RM IS NOT NULL AND RM <> '' ORDER BY ID DESC) T GROUP BY RM ORDER BY Cnt DESC");
                used ??= new List<string>();
                // Each remembered name is moved to the front in turn, so the latest pick ends
                // first: used [X, A] with remembered [A, B] becomes [A, X], then [B, A, X].
                sLastUsed?.ForEach(x => {
                    used.Remove(x);
                    used.Insert(0, x);
                });
                mUsed = new List<RawMaterial>();
                // Names that RawMaterial.Find cannot resolve are skipped and also dropped from the
                // shared remembered list.
                foreach (var m in used) {
                    var rm = RawMaterial.Find(m);
                     if (rm == null)
                        sLastUsed.Remove(m);
                    else
                        mUsed.Add(rm);
                }
                return mUsed; 
            }
        }

        void OnRMClick(object sender, RoutedEventArgs e) { 
            if ((sender as Button) is not Button btn) return;
                // Only IMaterial tags count as a choice; any other tag leaves the dialog open.
                if (btn.Tag is not IMaterial rm) return;
            RM = rm;
            Close();
        }

        void OnBtnToolTipOpening(object sender, ToolTipEventArgs e) {
            if ((sender as PXButton) is not PXButton btn) return;
            if (btn.ToolTip is not string) return;

            var rm = btn.Tag as RawMaterial;
            // Detached on first opening so the tooltip is built once; only raw materials get the
            // fuller tip, other buttons keep their name text.
            btn.ToolTipOpening -= OnBtnToolTipOpening;
            if (rm != null) {
                string tip = $"*{rm.Name}*\n" 
                           + $"---\n"
                           + $"{(46).XL()}|*{rm.Matl.Name}*\n"
                           + $"{(49).XL()}|*{rm.Thickness.ToSThk()}*"
                           + CamInfo();
                // Lists sheets whose RM equals this name, largest quantity first, one line per
                // sheet from SheetText.
                var stk = Sheet.All.Where(x => x.RM == rm.Name).OrderByDescending(x => x.Qty).Select(sh => SheetText(sh)).ToList();
                if (stk.Count > 0)
                    tip += $"\n---\n*{491.XL()}*  `{stk.Count}`\n---\n" + string.Join("\n", stk);    
                btn.SetTooltip(tip);
            }

            string CamInfo() {
                    var prec = PX.Env.UIDecimals;
                    var unit = UI.Unit;
                    var cam  = rm.Settings.CAM;
                    // A raw material with no CAM settings adds nothing to the tooltip.
                    if (cam.IsNull())
                        return "";
                    return new StringBuilder()
                        .Append($"\n---\n*{116.XL()}*\n"
                                + $"---\n"
                                + $"{457.XL()}|*{cam.BridgeGap.ToUnit(prec)}*")
                        .Append($"\n{459.XL()}|*{cam.SheetMargin.XL(unit, prec)}*")
                        .Append($"\n{458.XL()}|*{(cam.NoSheetSlice?'✓':"")}*")
                        .ToString();
            }
        }

        /// <summary>
        /// Gives sheet size in the UI unit and precision, then the quantity, then an arrow for
        /// vertical or horizontal grain.
        /// </summary>
        internal static string SheetText(Sheet sh) {
            var unit = UI.Unit;
            var prec = PX.Env.UIDecimals;
            var str = new Size2(sh.Width, sh.Height).ToUnitS(prec);
            str += $"|*{sh.Qty}*";
            // Sheets with no grain get no marker; vertical shows an up arrow, any other grain a
            // right arrow.
            if (sh.Grain != EGrain.None) {
                str += " ";
                    str += sh.Grain == EGrain.Vertical ? '↑' : '→';
            }
            return str;
        }

        /// <summary>
        /// A single part is wrapped in a one-element array; null passes null.
        /// </summary>
        public static IMaterial Pick(Part part = null)                            => Pick(part == null ? null : new[] { part });
        public static IMaterial Pick(IEnumerable<Part> parts) {
            var dlg = new MaterialPickerDlg(parts) {
                Width = 600,
                Height = 400
            };
            PX.RunDialog(dlg);
            // Cancelled returns null; otherwise RM, which stays null if the window closed without
            // a button click.
            return dlg.Cancelled ? null : dlg.RM;
        }
    }
}
