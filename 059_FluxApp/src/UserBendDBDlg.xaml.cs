/*
 * Edits a custom bend database made of scenarios, each owning airbend, hem and coin datums, and
 * adds a value converter for length columns. The constructor loads everything through
 * Refresh(true). Selecting a scenario runs OnScenarioChanged, which filters mData.Datums into
 * three per-kind lists bound to the grids. The add, edit and copy buttons open AddUserBendScenario
 * or AddUserBendValue and pass one of this class's methods as a callback; that callback changes
 * mData and then rebinds the grids. The selection handlers set mCurrentScenario and mCurrentDatum,
 * and the button handlers read them, so a button only acts on what was last selected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using Flux.API;
using static Flux.TBS;
using System.IO;
using System.Windows.Data;

namespace Flux.App
{
    public partial class UserBendDBDlg
    {
        /// <summary>
        /// Holds every scenario and datum. It is replaced only when Refresh(true) reloads from the
        /// store.
        /// </summary>
        TBSCustomDB         mData;
        /// <summary>
        /// Set by OnScenarioChanged whenever a valid scenario row is selected.
        /// </summary>
        TBSScenario         mCurrentScenario;
        /// <summary>
        /// Shared by all three datum grids and holds the row last picked in any of them. Add
        /// handlers clone it as a template, and edit and copy handlers pass it on.
        /// </summary>
        TBSDatum            mCurrentDatum;
        List<TBSScenario>   mScenarios;
        /// <summary>
        /// Per-kind lists for the current scenario; each grid's SelectedIndex indexes into its
        /// list.
        /// </summary>
        List<TBSDatum>      mAirbend, mCoin, mHem;
        /// <summary>
        /// Only the first airbend add in the dialog's lifetime is seeded from the current part's
        /// simulation.
        /// </summary>
        Boolean             mFirstAdd = true;
        /// <summary>
        /// True exactly while a scenario is selected; it decides whether the actions menu offers
        /// the graph.
        /// </summary>
        Boolean             mGraphEnabled = false;

        /// <summary>
        /// Private; the dialog is opened through Run.
        /// </summary>
        private UserBendDBDlg()
        {
            InitializeComponent();

            // Init the window.
            ALib.InitWindow(this, FXWindow.EFlag.TopMost | FXWindow.EFlag.IgnoreEscape | FXWindow.EFlag.IgnoreEnter);

            // Window caption.
            cCaption.Text = EGTag.TBSCustomDB.XL();

            // Text
            ALib.TranslateCtrls(this, "lblPages|964|lblAirbend|965|lblHem|966|cAddAB|171|cEditAB|827");
            ALib.TranslateCtrls(this, "cCopyAB|8548|cDeleteAB|934|cAddHem|171|cDeleteHem|934");
            ALib.TranslateCtrls(this, "lblCoin|1081|cAddCoin|171|cEditCoin|827|cDeleteCoin|934");
            ALib.TranslateCtrls(this, "cAddScenario|171|cEditScenario|827|cCopyScenario|8548|cDeleteScenario|934");            

            // Set grid titles.
            SetGridTitle(cScenarios, 961, 0);
            SetGridTitle(cAirbends, 962, 0);
            SetGridTitle(cHems, 963, 0);
            // The coin grid reuses the airbend titles but skips the first entry, so its first
            // column gets the second title.
            SetGridTitle(cCoins, 962, 1);

            // Refresh.
            Refresh(true);

            // Load errors are written out only under the Valdano permit without Boost.
            if(Permit.Valdano && !Permit.Boost)
            {
                // Each error string collected by mData is written out as text.
                foreach (string error in mData.Errors)
                {
                    FX.Out(EOut.iText, error);
                }
            }
        }
        #region IO

        /// <summary>
        /// With full set, reloads from the store; otherwise rebinds the existing mData after
        /// in-memory edits. The datum grids are emptied here and refilled only when
        /// OnScenarioChanged sees a selected scenario.
        /// </summary>
        void Refresh(bool full = false)
        {
            if (full) mData = TBSCustomDB.GetScenarios();
            
            // Refresh scenarios.
            cScenarios.ItemsSource = null;
            // Setting null first makes the grid rebind even though the same list instance is
            // assigned again.
            cScenarios.ItemsSource = mScenarios = mData.Scenarios;

            // The rest.
            cHems.ItemsSource = null;
            cAirbends.ItemsSource = null;
            cCoins.ItemsSource = null;

            // log
            cEntries.Text = 991.XL(mData.Scenarios.Count);
        }

        /// <summary>
        /// Shows the dialog modally, then always calls Hub.ConfigChanged once it closes, whether or
        /// not anything was edited.
        /// </summary>
        public static void Run()
        {
            BA.RunDialog(new UserBendDBDlg());

            Hub.ConfigChanged();
        }

        /// <summary>
        /// Callback for AddUserBendValue. Re-running OnScenarioChanged refilters the grids so the
        /// new row appears.
        /// </summary>
        void AddNewDatum(TBSDatum data)
        {
            mData.AddDatum(data);
            OnScenarioChanged(null, null);
        }

        void UpdateDatum(TBSDatum data)
        {
            // Matches on RowId. If no datum matches, nothing is stored or refreshed.
            int i = mData.Datums.IndexOf(d => d.RowId == data.RowId);

            if (i != -1)
            {
                // updated data doesn't have an updated rowID.
                mData.Datums[i] = data;
                data.Update();

                OnScenarioChanged(null, null);
            }
        }

        /// <summary>
        /// The clone is stored as an extra datum, and the object returned by the dialog is left as
        /// it was.
        /// </summary>
        void CopyDatum(TBSDatum data)
        {
            TBSDatum clone = data.Clone();
            mData.AddDatum(clone);
            OnScenarioChanged(null, null);
        }
    
        /// <summary>
        /// Does not refresh, so delete handlers can remove several rows and then call
        /// OnScenarioChanged once.
        /// </summary>
        void RemoveDatum(TBSDatum data)
        {
            mData.DeleteDatum(data);
        }

        #endregion
        #region scenario functions

        /// <summary>
        /// Refresh without a reload rebinds the scenario grid and clears the datum grids until a
        /// scenario is selected again.
        /// </summary>
        void AddNewScenario(TBSScenario scen)
        {
            mData.AddScenario(scen);            
            
            Refresh();
        }

        void UpdateScenario(TBSScenario scen)
        {
            // Matches on Id. If no scenario matches, the edit is dropped.
            int i = mData.Scenarios.IndexOf(d => d.Id == scen.Id);

            if (i != -1)
            {
                // updated data doesn't have an updated ID.
                mData.Scenarios[i] = scen;
                scen.Update();

                Refresh();
            }
        }

        void CopyScenario(TBSScenario scen)
        {
            // The source id is read before AddScenario; the id that call returns becomes the
            // copy's id.
            int baseId = scen.Id;
        
            int scenId = mData.AddScenario(scen);

            var currentData = mData.GetDatumsById(baseId);

            // Each datum of the source scenario is cloned and moved to the new scenario id, so the
            // copy starts with the same table.
            foreach (TBSDatum datum in currentData)
            {
                TBSDatum clone = datum.Clone();
                clone.ScenarioId = scenId;
                mData.AddDatum(clone);
            }

            Refresh();
        }

        /// <summary>
        /// Splits translated text n into parts, drops the first skip parts, and gives column i part
        /// i, with its first space turned into a line break. For example, "Bend angle" becomes
        /// "Bend" over "angle". When there are fewer parts than columns, the index error is
        /// swallowed and the remaining headers stay as they are.
        /// </summary>
        void SetGridTitle(DataGrid grid, int n, int skip = 0)
        {
            string[] s = n.XLSplit().Skip(skip).ToArray();
            
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                try
                {
                    // NOTE: Kludge to make header use two lines.
                    string str = s[i];
                    int k = str.IndexOf(' ');
                    if (k != -1)
                        str = str.Substring(0, k) + "\n" + str[(k + 1)..];
                    grid.Columns[i].Header = str;
                }
                catch
                {

                }
            }
        }

        double[] UsedAngle()
        {
            // Takes the angles of every datum in the current scenario, whatever its kind.
            // mCurrentScenario must be set.
            return mData.Datums.Where(d => d.ScenarioId == mCurrentScenario.Id).Select(d => d.BAngle).ToArray();
        }

        double[] UsedAngleWithoutCurrent()
        {
            var list = UsedAngle().ToList();
            // Removes one occurrence of the current datum's angle, so an edit does not clash with
            // itself. Angles [90, 90, 45] with current 90 give [90, 45]. mCurrentDatum must be
            // non-null.
            list.Remove(mCurrentDatum.BAngle);
            return list.ToArray();
        }

        #endregion
        #region events
        
        // Whenever user changes scenario, it's attributes updates.
        void OnScenarioChanged(object sender, SelectionChangedEventArgs e)
        {
            // Enables or disables the scenario-dependent buttons and the graph flag together.
            void SetUI(bool o)
            {
                cDeleteScenario.IsEnabled = 
                cEditScenario.IsEnabled = 
                cCopyScenario.IsEnabled =
                cAddAB.IsEnabled =
                cAddHem.IsEnabled =
                cAddCoin.IsEnabled = o;

                mGraphEnabled = o;
            }

            // SelectedIndex is -1 with no selection, which is also the case right after Refresh
            // resets ItemsSource.
            int scenarioIndex = cScenarios.SelectedIndex;

            if (scenarioIndex >= 0 && scenarioIndex < mScenarios.Count)
            {
                mCurrentScenario = mScenarios[scenarioIndex];
                
                mData.GetDatums(mCurrentScenario.Id);

                // get airbends
                mAirbend = mData.Datums.Where(a => a.ScenarioId == mCurrentScenario.Id && a.Kind == Kind.Bend).ToList();
                cAirbends.ItemsSource = mAirbend;

                //get hems
                mHem = mData.Datums.Where(a => a.ScenarioId == mCurrentScenario.Id && a.Kind == Kind.Hem).ToList();
                cHems.ItemsSource = mHem;

                //get coins
                mCoin = mData.Datums.Where(a => a.ScenarioId == mCurrentScenario.Id && a.Kind == Kind.Coin).ToList();
                cCoins.ItemsSource = mCoin;

                // A scenario gets at most one coin through Add. Once any coin exists, Add is
                // swapped for Edit.
                if (mCoin.Count > 0)
                {
                    cAddCoin.Visibility = Visibility.Collapsed;
                    cEditCoin.Visibility = Visibility.Visible;
                }
                else
                {
                    cAddCoin.Visibility = Visibility.Visible;
                    cEditCoin.Visibility = Visibility.Collapsed;
                }

                
                // Add Hem is hidden once two hems exist, matching the two hem methods OnAddHem can
                // offer.
                cAddHem.Visibility = mHem.Count > 1 ? Visibility.Collapsed : Visibility.Visible;

                SetUI(true);
            }
            else
            {
                // Empty arrays rather than null keep the grids bound but blank.
                cAirbends.ItemsSource =
                cHems.ItemsSource = 
                cCoins.ItemsSource = Array.Empty<TBSDatum>();

                SetUI(false);
            }
        }
        
        void OnAddScenario(object sender, RoutedEventArgs e)
        {
            // Starts from a clone of the selected scenario, or from defaults when none is
            // selected. Only in the latter case is it prefilled from the current part.
            var scen = mCurrentScenario != null ? mCurrentScenario.Clone() : TBSScenario.MakeDefault();

            // if there's no scenario.
            if(mCurrentScenario == null)
            {
                // try to get a current scenario.
                var tech = Part.Current?.BendTech;

                if(tech != null)
                {
                    var op = tech.SimOp;

                    scen.Matl = tech.Owner.Info.Material.Name;
                    scen.Thickness = tech.Thickness;

                    var punch = op.PunchMounts.SafeGet(0)?.Tool as BPunch;

                    if (punch != null)
                    {
                        scen.PRadius = punch.Radius;
                    }

                    var die = op.UsedDie;
                    
                    if(die != null)
                    {
                        scen.VWidth = die.VWidthBase;
                        // Uses TBSAngle when it is a number, and always for a roll-bend die even
                        // if it is NaN; otherwise uses the die's plain Angle.
                        scen.DAngle = (!Single.IsNaN(die.TBSAngle) || die.SplFlavor == BTool.ESplFlavor.RollBend) ? die.TBSAngle : die.Angle;
                        scen.DRadius = die.Radius;
                    }
                }
            }

            AddUserBendScenario.Run(scen, AddNewScenario, mScenarios, 8550);    
        }

        void OnDeleteScenario(object sender, RoutedEventArgs e)
        {
            // The selection is copied first because deleting rows can change SelectedItems during
            // the loop. A failed delete is swallowed, and the rest still run.
            object[] items = new object[cScenarios.SelectedItems.Count];
            cScenarios.SelectedItems.CopyTo(items, 0);

            foreach (var item in items)
            {
                try
                {
                    mData.DeleteScenario((TBSScenario)item);
                }
                catch { }
            }

            Refresh();
        }

        void OnEditScenario(object sender, RoutedEventArgs e)
        {
            AddUserBendScenario.Run(mCurrentScenario, UpdateScenario, mScenarios, 8551);
        }

        void OnCopyScenario(object sender, RoutedEventArgs e)
        {
            AddUserBendScenario.Run(mCurrentScenario, CopyScenario, mScenarios, 8552);
        }

        void OnAirBendSelected(object sender, SelectionChangedEventArgs e)
        {
            int s = cAirbends.SelectedIndex;
            int c = cAirbends.SelectedItems.Count;

            // Edit and copy need exactly one row, while delete needs one or more. With two rows
            // selected, the first assignment clears all three, then the else branch re-enables
            // delete and nulls mCurrentDatum, so Add falls back to defaults. With none selected,
            // mCurrentDatum keeps its last value.
            if (cDeleteAB.IsEnabled = cEditAB.IsEnabled = cCopyAB.IsEnabled = c==1 && (s < mAirbend.Count))
            {
                mCurrentDatum = mAirbend[s];
            }
            else if (cDeleteAB.IsEnabled = c>=1)
            {
                mCurrentDatum = null;
            }
        }

        void OnAddAirbend(object sender, RoutedEventArgs e)
        {
            // The template's kind is forced to Bend and its RowId cleared, so it is stored as a
            // new row.
            var datum = mCurrentDatum != null ? mCurrentDatum.Clone() : TBSDatum.MakeDefault(Kind.Bend, mCurrentScenario.Id);
            datum.Kind = Kind.Bend;
            datum.ClearRowId();

            if (mFirstAdd)
            {
                mFirstAdd = false;

                // try to get the current bend.
                var tech = Part.Current?.BendTech;

                if (tech != null)
                {
                    var op = tech.SimOp;
                   
                    // The simulated angle is converted from radians to degrees.
                    datum.BAngle = (float)op.IntAngle.R2D();
                    
                    datum.IRadius = (float)op.Radius;
                    // Both deductions take the simulated deduction.
                    datum.DeductionE = datum.DeductionT = (float)op.Deduction; 
                }
            }

            // A zero angle, from defaults or a simulation, falls back to 90.
            if(datum.BAngle.IsZero())
            {
                datum.BAngle = 90;
            }

            // The angles already in use are passed so the value dialog can compare against them.
            AddUserBendValue.Run(datum, mCurrentScenario, AddNewDatum, title: 968, used: UsedAngle());
        }
        
        void OnDeleteAirbend(object sender, RoutedEventArgs e)
        {
            object[] items = new object[cAirbends.SelectedItems.Count];
            cAirbends.SelectedItems.CopyTo(items, 0);

            foreach (var item in items)
            {
                try
                {
                    RemoveDatum((TBSDatum)item);
                }
                catch { }
            }

            OnScenarioChanged(null, null);
        }

        void OnEditAirbend(object sender, RoutedEventArgs e)
        {
            // Editing passes the used angles minus the datum's own angle.
            AddUserBendValue.Run(mCurrentDatum, mCurrentScenario, UpdateDatum, title: 8553, used: UsedAngleWithoutCurrent());
        }

        void OnCopyAirbend(object sender, RoutedEventArgs e)
        {
            AddUserBendValue.Run(mCurrentDatum, mCurrentScenario, CopyDatum, title: 8549, used: UsedAngle());
        }

        void OnHemSelected(object sender, SelectionChangedEventArgs e)
        {
            int i = cHems.SelectedIndex;

            // Only delete depends on the hem selection. Clearing the selection leaves
            // mCurrentDatum unchanged.
            if (cDeleteHem.IsEnabled = i >= 0 && i < mHem.Count)
            {
                mCurrentDatum = mHem[i];
            }
        }

        void OnAddHem(object sender, RoutedEventArgs e)
        {
            var datum = mCurrentDatum != null ? mCurrentDatum.Clone() : TBSDatum.MakeDefault(Kind.Hem, mCurrentScenario.Id);
            datum.Kind = Kind.Hem;
            datum.ClearRowId();            

            // Offers Tear and Open, minus any method an existing hem already uses. With one Tear
            // hem, only Open is offered.
            var hems = new[] { EHemMethod.Tear, EHemMethod.Open }.Where(method => !mHem.Any(h=>h.HemMethod == method)).ToList();
            
            AddUserBendValue.Run(datum, mCurrentScenario, AddNewDatum, title: 171, hemMethod: hems);
        }

        void OnDeleteHem(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no selection the index is -1 and the error is swallowed, but the grids are
                // still refreshed.
                RemoveDatum(mHem[cHems.SelectedIndex]);
            }
            catch { }

            OnScenarioChanged(null, null);
        }

        void OnCoinSelected(object sender, SelectionChangedEventArgs e)
        {
            int i = cCoins.SelectedIndex;

            // Delete and Edit share one condition: a valid row in mCoin.
            if (cDeleteCoin.IsEnabled = cEditCoin.IsEnabled = i >= 0 && i < mCoin.Count)
            {
                mCurrentDatum = mCoin[i];
            }
        }

        void OnAddCoin(object sender, RoutedEventArgs e)
        {
            var datum = mCurrentDatum != null ? mCurrentDatum.Clone() : TBSDatum.MakeDefault(Kind.Coin, mCurrentScenario.Id);
            datum.Kind = Kind.Coin;
            datum.ClearRowId();
            
            // Unlike airbends, no used-angle list is passed for coins.
            AddUserBendValue.Run(datum, mCurrentScenario, AddNewDatum, title: 968);
        }

        void OnDeleteCoin(object sender, RoutedEventArgs e)
        {
            try
            {
                RemoveDatum(mCoin[cCoins.SelectedIndex]);
            }
            catch { }

            OnScenarioChanged(null, null);
        }

        void OnEditCoin(object sender, RoutedEventArgs e)
        {
            AddUserBendValue.Run(mCurrentDatum, mCurrentScenario, UpdateDatum, title: 8553);
        }

        void OnShowGraph(object sender, RoutedEventArgs e)
        {
            // A wait cursor is shown while the modal graph dialog runs.
            this.Cursor = Cursors.Wait;
            BA.RunDialog(new BendDeductionGrapher(mCurrentScenario));
            this.Cursor = Cursors.Arrow;
        }

        void OnReset(object sender, RoutedEventArgs e)
        {
            // Only after the user confirms is the custom data reset and reloaded from the store.
            if (MsgBox.Display(MsgBox.EStyle.YesNo, 989.XL(), 988.XL(), this) == MsgBox.EResult.Yes)
            {
                TBSBendCalc.ResetCustom();
                Refresh(true);
            }
        }

        void OnImport(object sender, RoutedEventArgs e)
        {
            if(FX.GetOpenFilename(this, FileDialog.EPath.Bends, out var fileName))
            {
                // A nonzero code is reported with the file name and leaves the grids as they were.
                // Zero triggers a full reload.
                int errorCode = TBSBendCalc.ImportCustom(fileName);

                if(errorCode != 0)
                {
                    FX.Out(EOut.iText, 990, Path.GetFileName(fileName), errorCode);
                }
                else
                {
                    Refresh(true);
                }
            }
        }

        void OnExport(object sender, RoutedEventArgs e)
        {
            // check if there's more than one material.
            string matl = null;

            // With more than one distinct material, the user picks one, or the extra last entry,
            // which is preselected, to export all. For [A, B, last], index 0 exports A only, index
            // 2 leaves matl null for a full export, and -1 cancels.
            var matls = mScenarios.Select(a => a.Matl).Unique().ToList();

            if(matls.Count() > 1)
            {
                matls.Add(4527.XL());
                int ind = UI.PickOne(matls, matls.Count - 1);
                if (ind == -1) return;
                if (ind <= matls.Count - 2) matl = matls[ind];
            }

            FileDialog file = new FileDialog(FileDialog.Mode.Save, FileDialog.EPath.Bends);

            if (file.Run(this))
            {
                int errorCode = 0;

                if (matl == null)
                {                    
                    errorCode = TBSBendCalc.ExportCustom(file.FileName);
                }
                else
                {
                    // get a valid material.
                    Material mat = Material.Find(matl);

                    // A known material is exported under its lowercased TechName. An unknown one
                    // keeps the scenario's text.
                    if(mat!=null)
                    {
                        matl = mat.TechName.ToLower();
                    }

                    errorCode = TBSBendCalc.ExportMatlCustom(matl, file.FileName);
                }

                if (errorCode != 0)
                {
                    // A nonzero export code is shown as a warning.
                    FX.Out(EOut.iWarning, "Error: {0}", errorCode);
                }
            }
        }

        void OnActionsClicked(object sender, RoutedEventArgs e)
        {
            var opt = new List<EGTag>();

            // Graph is listed only while a scenario is selected. Reload, Import and Export are
            // always listed.
            if (mGraphEnabled) opt.Add(EGTag.TBSCGraph);
            
            opt.AddRange(new []{ EGTag.Reload, EGTag.Import, EGTag.Export});
            
            var fun = UI.PickOne(opt.ToArray());

            switch (fun)
            {
                case EGTag.TBSCGraph:   OnShowGraph(null, null); break;
                case EGTag.Reload:      OnReset(null, null); break;
                case EGTag.Import:      OnImport(null, null); break;
                case EGTag.Export:      OnExport(null, null); break;
            }
        }

        #endregion
    }
    #region data conversion

    /// <summary>
    /// Converts between stored lengths and text in display units for bindings. As a markup
    /// extension it can be written inline in XAML with Min and Max set.
    /// </summary>
    class LengthConverter : System.Windows.Markup.MarkupExtension, IValueConverter
    {
        /// <summary>
        /// The default bounds make the clamp in ConvertBack have no effect.
        /// </summary>
        private double mMin = Double.MinValue, mMax = Double.MaxValue;

        public double Min { get => mMin; set => mMin = value; }
        public double Max { get => mMax; set => mMax = value; }

        public LengthConverter() : base() { }

        #region IValueConverter Members

        /// <summary>
        /// Converts a stored length to display text in the current units.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (Converter.TryConvert<float>(value, out float data))
            {                
                // Multiplies by UnitScale and formats with the UI decimal count. Values that are
                // not numbers pass through unchanged.
                return (data * UI.UnitScale).ToS((int)FX.Env.UIDecimals);
            }

            return value;
        }

        /// <summary>
        /// Converts entered text back to a stored length, clamped to Min and Max.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value != null && BA.TryParse(value.ToString(), out double data))
            {
                // Divides by UnitScale, then clamps. With scale 10, "25" gives 2.5, or 2 if Max is
                // 2. Unparsable text returns DoNothing, so the source keeps its old value.
                return (data / UI.UnitScale).Clamp(mMin, mMax);
            }

            return Binding.DoNothing;
        }

        #endregion

        //The following methods are required as part of MarkupExtension's base implementation.
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Returns itself, so XAML uses this instance directly as the converter.
            return this;
        }

    }

    #endregion
}
