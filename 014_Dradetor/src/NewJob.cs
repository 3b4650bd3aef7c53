/*
 * Builds and runs the dialog in which a job, an order or an assembly is put together from selected
 * parts, and imports jobs from CSV, Excel and JSON files. The command callbacks (DoNew,
 * DoNewAssembly) merge the selected PartVMs by part and revision and show the dialog through a Run
 * overload. They then write the result as a temporary CSV that DB.AddParts turns into the job. The
 * import path reads or converts a file to that same CSV form, resolves part files and raw
 * materials, and flags errors per row; unless the dialog is skipped, it shows the dialog before
 * the same DB.AddParts step. The Run overloads for AssyVM and JobVM edit existing records: they
 * hold NoReload while the modal dialog runs, check the record in, and then apply the removed rows
 * and the edited fields. Static fields keep the page-switch option, the show-errors choice and the
 * picked-row editing mode from one dialog to the next.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dradetor;
using Dradetor.Controls;
using Dradetor.Nesting;
using Line = System.Windows.Shapes.Line;

namespace Dradetor
{
    [TCallback]
    [PStatic]
    public partial class NewJob : PXWindow
    {
        // Profile ID of part rows in a BOM.
        private const int kPartProfileID = 1001;

        // Current mode. To check which mode we are in
        private static Str sCurMode = 0;
        // Mode and switch page option. When new job is made, users' desire to swith pages automatically.
        [PStatic]
        private static Dictionary<Str, bool> sSwitchOption = new Dictionary<Str, bool>();
        // Switch Page option 
        private static bool sSwitchPage
        {
            // A mode with no stored entry reads as true, so pages switch unless a choice was saved
            // for the current mode.
            get => sSwitchOption.TryGetValue(sCurMode, out var v) ? v : true;
            set
            {
                // Mode 0 stores nothing, so the getter keeps returning the default true.
                if (sCurMode == 0)
                    return;
                sSwitchOption[sCurMode] = value;
            }
        }

        // Base table. UI.
        private NewJobData mJobData;

        /// <summary>
        /// Starting value given to each new table's EditPickedRows; F2 in KeyWatch flips the
        /// table's own value, not this one.
        /// </summary>
        [PStatic]
        private static bool sEditPickedRows = true;
        [PStatic]
        private static List<Str> sPickedFields = new List<Str>();

        #region UI components
        // Error check checkbox
        private readonly PXCheckBox ShowErrorCheck;
        /// <summary>
        /// F6 in KeyWatch toggles this box only when it is present; while it is null, F6 falls
        /// through to the base window.
        /// </summary>
        private readonly PXCheckBox JobsViewCheck;
        // Editing picked parts part of the table, or other part
        private readonly PXCheckBox EditPickedCheck;
        // Twinline check box
        private readonly PXCheckBox TwinlineCheck;
        /// <summary>
        /// Kept between dialogs: each show-errors checkbox starts from it and writes its state back
        /// when toggled.
        /// </summary>
        [PStatic]
        private static bool sShowErrors = false;
        // Search box for main table
        private readonly PXSearchBox SearchBox;
        // Quantity of assemblies to make
        private readonly PXSpinBox mQty;
        // Order line of the assembly order, total parts to make
        private readonly PXTextBox mAssyPartOrder;
        /// <summary>
        /// Shows mQty times the summed BOM quantity, and is rewritten whenever mQty changes.
        /// </summary>
        private readonly TextBlock mTotalParts;
        // Job ref, comments, customer textbox
        private TextBox mJobRefTextBox, mJobCommentsTextBox;
        private ComboBox mCustomerCombo;
        /// <summary>
        /// Table bound to mJobData; KeyWatch uses it for F5 (pick all rows) and F2 (edit picked
        /// rows).
        /// </summary>
        private PXTable mTable;
        #endregion

        // Collection of PartVMs(parts that are in selection)
        public readonly List<PartVM> Parts = new List<PartVM>();
        // Collection of PartVMs(parts that are removed on the table by user)
        private List<PartVM> mRemoved = new List<PartVM>();

        /// <summary>
        /// Base setup shared by both dialog forms: readmode leaves out the OK button, so the dialog
        /// can only be closed without accepting. The height cap keeps the window 100 units below
        /// PX.RCMain's height, or below the screen height when that height is not positive.
        /// </summary>
        private NewJob(bool readmode = false)
        {
            // UI: Window for Job.
            EFlag flags = EFlag.CancelButton | EFlag.SizeToContent | EFlag.NoMinimize;
            if (!readmode)
                flags |= EFlag.OKButton;
            Init(XLator.XL(Str.NewJob), flags); // Determine X, Ok, cancel buttons.
            // Every TextBlock in the window gets a 2-unit margin through this implicit style,
            // which is keyed by type.
            Style style = new Style() { TargetType = typeof(TextBlock) };
            style.Setters.Add(new Setter(FrameworkElement.MarginProperty, Geo.Thk(2)));
            Resources[typeof(TextBlock)] = style; // Set the text block style
            if (PX.RCMain.Height > 0)
                MaxHeight = PX.RCMain.Height - 100;
            else
                MaxHeight = PX.ScreenHeight - 100;
        }

        /// <summary>
        /// Quantity dialog for making a whole assembly: it shows how many part types and pieces one
        /// assembly has and asks how many assemblies to make, plus an order line when isOrder is
        /// set. Run(Assy, bool) reads mQty and mAssyPartOrder after the dialog closes.
        /// </summary>
        public NewJob(Assy asm, bool isOrder) : this()
        {
            // Retrieve Assy thumbnail
            var thumbcnt = DB.GetThumbnail(asm);
            // Assy thumbnail image pannel
            if (thumbcnt != null)
            {
                // The thumbnail panel is added only when the database returns a thumbnail for the
                // assembly.
                var border = new Border().SetMargin(8, 8, 0, 8);
                var bi = UI.LoadBitmapFromStream(new MemoryStream(thumbcnt)); // Load thumbnail image
                var img = new Image() { Width = PX.StdThumbSize.X, Height = PX.StdThumbSize.Y, Stretch = System.Windows.Media.Stretch.Uniform, Source = bi };
                border.Child = img;
                Panel.Add(border, Dock.Left); // Add thumbnail image to the panel.
            }
            // Assy bom objects.
            BOMItem[] bom = asm.BOM.Where(x => (int)x.ProfileID == kPartProfileID).ToArray(); // Retrieve bom data.
            // Assy and qty data panel
            var panel = new UniformGrid() { Columns = 2 }.Set(VerticalAlignment.Top);
            // Only BOM rows with the part profile count. The grid fills row by row, label then
            // value; for example, BOM rows with 3 and 4 pieces show 2 part types and a total of 7.
            panel.Children.Add(UI.MakeTextBlock(XLator.XL(Str.PartTypes) + ":").Set(HorizontalAlignment.Right)); // Assy text block.
            panel.Children.Add(UI.MakeTextBlock(bom.Length)); // Assy value
            panel.Children.Add(UI.MakeTextBlock(XLator.XL(Str.Total) + ":").Set(HorizontalAlignment.Right)); // Qty text block
            panel.Children.Add(UI.MakeTextBlock(bom.Sum(x => x.Qty).ToString())); // Qty count
            panel.Children.Add(UI.MakeTextBlock(XLator.XL(Str.ToMake) + ":").Set(HorizontalAlignment.Right)); // Qty Desired text block
            // Spinner for the number of assemblies, from 1 to 9999, starting at 1.
            mQty = new PXSpinBox(1, 1, 9999, 1, 1).SetWidth(60).Set(HorizontalAlignment.Left).Set(VerticalAlignment.Center);
            panel.Children.Add(mQty);
            if (isOrder)
            {
                panel.Children.Add(UI.MakeTextBlock(XLator.XL(Str.Line) + ":").Set(HorizontalAlignment.Right));
                mAssyPartOrder = new PXTextBox().SetWidth(60).Set(HorizontalAlignment.Left).Set(VerticalAlignment.Center);
                // Suggests the next order line from the stored OrderNumber: a stored 41 gives
                // OR42, and no stored value gives OR1.
                mAssyPartOrder.Text = "OR" + ((DB.Ints["OrderNumber"] ?? 0) + 1);
                panel.Children.Add(mAssyPartOrder);
            }
            // The two lines fill both cells of one grid row, drawing a rule above the total.
            panel.Children.Add(new Line { X1 = 0, X2 = 150, Y1 = 0, Y2 = 0, Stroke = FBrush.CellBorder, StrokeThickness = 1, Height = 1 }.SetMargin(0, -2));
            panel.Children.Add(new Line { X1 = -20, X2 = 30, Y1 = 0, Y2 = 0, Stroke = FBrush.CellBorder, StrokeThickness = 1, Height = 1 }.SetMargin(0, -2));
            panel.Children.Add(UI.MakeTextBlock(XLator.XL(Str.TotalToMake) + ":").Set(HorizontalAlignment.Right).Set(VerticalAlignment.Bottom)); // Total amount
            // Total = assemblies × pieces per assembly; for example, 5 × 7 = 35.
            panel.Children.Add(mTotalParts = UI.MakeTextBlock((mQty.Value * bom.Sum(x => x.Qty)).ToString()).Set(VerticalAlignment.Bottom)); // Total amount value
            mTotalParts.SetWeight(System.Windows.FontWeights.SemiBold);
            // bom is captured, so each change recomputes the total from the same filtered rows.
            mQty.ValueChanged += (a, b) => mTotalParts.Text = (mQty.Value * bom.Sum(x => x.Qty)).ToString();

            panel.SetMargin(8);
            Panel.Add(panel, Dock.Left);
        }

        // The parts table of a job, order or assembly with its job ref, comments, customer and
        // twinline fields. ReadBom opens it read-only.
        private NewJob(List<PartVM> parts, ItemVM item, ENewJob flag) : this(flag.HasFlag(ENewJob.ReadBom))
        {
            // ReadBom also adds ReadOnly to the flags passed to NewJobData, and it locks or
            // disables every editable field below except the show-errors box.
            bool readmode = flag.HasFlag(ENewJob.ReadBom);
            Parts.AddRange(parts);
            mJobData = new NewJobData(Parts, readmode ? flag | ENewJob.ReadOnly : flag);
            // Header-part changes from the data refresh the part and quantity count in the
            // caption.
            mJobData.PropChanged += OnNewJobDataUpdated;
            mTable = new PXTable(mJobData) { EditPickedRows = sEditPickedRows };
            var g = new Grid();
            // Two-by-two layout: job ref and customer on the top row, comments and the checkboxes
            // on the bottom row.
            g.AddCells(2, 2);
            AddField(g, Str.JobRef, mJobRefTextBox = new TextBox() { IsReadOnly = readmode }, 0, 0);
            AddField(g, Str.Comments, mJobCommentsTextBox = new TextBox() { IsReadOnly = readmode }, 1, 0);
            AddField(g, Str.Customer, mCustomerCombo = new ComboBox() { IsEditable = true, IsEnabled = !readmode }, 0, 1);
            // The customer names are filled in only when the combo loads.
            mCustomerCombo.Loaded += CustomerComboLoaded;
            var checks = new StackPanel { Orientation = Orientation.Horizontal };
            checks.Children.Add(TwinlineCheck = new PXCheckBox(XLator.XL(Str.Twinline), false) { IsEnabled = !readmode });
            checks.Children.Add(ShowErrorCheck = new PXCheckBox(XLator.XL(Str.ShowErrors), sShowErrors));
            ShowErrorCheck.IsCheckedChanged += (a, b) => sShowErrors = ShowErrorCheck.IsChecked;
            g.Add(checks, 1, 1);
            SearchBox = new PXSearchBox();
            // BeginInvoke queues the read behind the current key event, so the search text already
            // holds the typed key when it is copied to mJobData.
            SearchBox.SearchTextKeyDown += (a, b) => Dispatcher.BeginInvoke(new Action(() => mJobData.SearchText = SearchBox.Text));
            var top = new DockPanel();
            DockPanel.SetDock(SearchBox, Dock.Right);
            top.Children.Add(SearchBox);
            top.Children.Add(g);
            // The search box docks right inside the top bar; the bar docks to the top, and the
            // table is added after it.
            Panel.Add(top, Dock.Top);
            Panel.Children.Add(mTable);
            UpdateCaption(Parts);
        }

        // Event handler: mJobData update
        private void OnNewJobDataUpdated(Str col)
        {
            // Only the header-part column changes the counts shown in the caption.
            if (col == Str.HeaderPart)
                UpdateCaption(Parts);
        }

        private void CustomerComboLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on each load, setting the customer names again in alphabetical order each time.
            var combo = sender as ComboBox;
            var items = Customer.All.Select(x => x.Name).OrderBy(x => x);
            combo.ItemsSource = items;
        }

        private void UpdateCaption(IList<PartVM> parts)
        {
            // Captions are split on backticks. The text before the first backtick is kept, and the
            // backtick-wrapped part-and-quantity segment is rebuilt from the current parts; with
            // no parts the segment is dropped, leaving only the leading text.
            var h = Caption.Split('`');
            var h2 = GetCaption(Str.Job, "", parts).Split('`');
            Caption = parts.Count == 0 ? h.First() : h.First() + "`" + h2.Skip(1).First() + "`";
        }

        // Get caption
        private static string GetCaption(Str action, string jobtitle, IList<PartVM> parts)
        {
            // With action 0 there is no prefix, and the colon separator is added only when a title
            // follows; for example, an action with the title Job-12 gives the translated action, a
            // colon, then Job-12.
            string s = (action == 0 ? "" : XLator.XL(action) + (jobtitle.IsBlank() ? "" : ": ")) + jobtitle;
            if (parts.Count == 0)
                return s;
            // distinct counts part names, not revisions, and n sums the quantities. For example,
            // two rows of part A (Qty 2 and 3) and one row of B (Qty 1) give 2 names and 6 pieces.
            // The result is wrapped in backticks so UpdateCaption can find the segment.
            int distinct = parts.GroupBy(x => x.Item.Name).Count();
            int n = parts.Sum(x => x.Qty);
            return s + "  `" + XLator.XL(Str.PartsAndQty, distinct, n) + "`";
        }

        // Called for the key being down.
        protected override bool KeyWatch(Key key)
        {
            // Returns true when the key is handled here; all other keys go to the base window.
            if (key == Key.F6 && JobsViewCheck != null)
            {
                JobsViewCheck.IsChecked = !JobsViewCheck.IsChecked;
                return true;
            }
            if (key == Key.F5)
            {
                // F5 flips between picking all rows and picking none.
                mTable.AllRowsPicked = !mTable.AllRowsPicked;
                return true;
            }
            if (key == Key.F && UI.CtrlPressed)
            {
                SearchBox.TextBox.Focus();
                Keyboard.Focus(SearchBox.TextBox);
                return true;
            }
            if (key == Key.F2 && EditPickedCheck != null)
            {
                // F2 flips the table's mode and mirrors it into the checkbox in one assignment
                // chain.
                EditPickedCheck.IsChecked = mTable.EditPickedRows = !mTable.EditPickedRows;
                return true;
            }

            return base.KeyWatch(key);
        }

        #region New Job command callbacks
        /// <summary>
        /// One handler serves both commands. With ApplyNow false it only reports whether the
        /// command is available and may set its menu name. With ApplyNow true it asks which kind to
        /// create and runs it.
        /// </summary>
        [TCallback(T.NewJob)]
        [TCallback(T.GoToNewJob)]
        public static bool DoNew(TArgs args)
        {
            // The choice list is built from the licences. With all three licences and only parts
            // selected: Job is added, Order is inserted at 0 and a 0 separator at 1, then Assembly
            // is added, giving Order, separator, Job, Assembly. Without the assembly choice, the
            // separator is removed.
            var ccmds = new List<Str>();
            if (Lic.Jobs)
                ccmds.Add(Str.Job); // Job
            if (Lic.Orders)
            {
                ccmds.Insert(0, Str.Order); // Order
                ccmds.Insert(1, 0);
            }
            if (args.VMs.All(x => x is PartVM) && Lic.Kitting)
                ccmds.Add(Str.Assembly); // Assembly
            else
                ccmds.Remove(0);

            if (!args.ApplyNow)
            {
                // A single choice names the menu item directly, such as New Job, or New plus the
                // choice's name.
                if (ccmds.Count == 1)
                    args.FName = ccmds[0] == Str.Job ? XLator.XL(Str.NewJob) : XLator.XL(Str.New) + " " + XLator.XL(ccmds[0]);
                // Available only when some choice is left and at least one part or assembly is
                // selected.
                return ccmds.Any() && args.VMs?.Any(x => x is PartVM || x is AssyVM) == true;
            }

            int i = 0;
            if (ccmds.Count > 1)
            {
                // When every selected item is a part already on the order, Order moves to the end:
                // Order, separator, Job, Assembly becomes Job, separator, Assembly, Order.
                if (args.VMs?.All(x => x is PartVM partVM && partVM.JobItem?.JobID == Job.OrderID) == true)
                {
                    if (ccmds.Remove(Str.Order))
                    {
                        ccmds.Remove(0);
                        ccmds.Insert(1, 0);
                        ccmds.Add(Str.Order);
                    }
                }

                // If multiple select Job/Order/Asmb Choice
                i = UI.PickOne(ccmds.Select(x => x == 0 ? "---" : XLator.XL(x)), -1);
                if (i < 0)
                    return false;
            }

            // determine operations.
            switch (ccmds[i])
            {
                // Picking the separator matches no case, so nothing is created; each path returns
                // false.
                case Str.Job:   // Job
                    DoNew(args, false);
                    break;
                case Str.Order:
                    DoNew(args, true);
                    break;
                case Str.Assembly:
                    DoNewAssembly(args);
                    break;
            }

            return false;
        }

        /// <summary>
        /// Offered only when label reports are enabled in settings and the selection holds a job or
        /// layout but no static-nest layout. Running it asks for a Build or Nest report, uses the
        /// first report maker for the item, and opens the produced file unless the call is silent.
        /// </summary>
        [TCallback(T.ViewReport)]
        public static bool DoViewReport(TArgs args)
        {
            if (PX.Settings.Report?.EnableLabelReports != true)
                return false;

            if (!args.ApplyNow)
                return !args.VMs.Any(x => x is LytVM lyt && lyt.Item.StaticNest == true) && args.VMs.Any(x => x is JobVM || x is LytVM);

            var kinds = new EReportKind[] { EReportKind.Build, EReportKind.Nest, };
            var i = UI.PickOne(kinds.Select(x => XLator.XL(Str.ReportKind, x)));
            if (i < 0)
                return false;

            // No report maker, or an empty list of them, ends the command.
            var makers = Hub.GetReportMakers(args.Item)?.ToArray();
            if (makers.IsBlank())
                return false;

            // The VM is passed when present, otherwise the item; whether Shift is held is passed
            // on as well.
            var path = PEngine.MakeReport(makers.FirstOrDefault(), args.VM ?? (object)args.Item, Hub.Modifiers.HasFlag(EModifiers.Shift), PEngine.ESaveOutput.None, kinds[i]);
            if (path.IsFile() && !args.Silent)
            {
                BA.ShellExec(path);
                // Waits 250 ms after launching the file.
                System.Threading.Thread.Sleep(250);
            }
            return false;
        }

        /// <summary>
        /// Creates an assembly from the selected parts: they are merged by part and revision,
        /// edited in the dialog, and then imported from a temporary CSV with the FromBom and
        /// Assembly flags. Assembly VMs in the selection are ignored here, and with no parts the
        /// command does nothing.
        /// </summary>
        public static bool DoNewAssembly(TArgs args)
        {
            if (!args.ApplyNow)
                return Lic.Kitting && args.VMs?.Any(x => x is PartVM || x is AssyVM) == true;

            var parts = args.VMs.OfType<PartVM>().ToList();
            var repeat = 1;
            var title = "";
            if (parts.IsBlank())
                return false;
            if (title.IsBlank())
                title = "Assy-" + PX.GetNextAssyNumber();
            var tmp = TmpDir.New();
            var file = tmp.Combine(title + ".csv");
            var unique = new Dictionary<(Id part, short rev), PartVM>();
            parts.ForEach(vm =>
            {
                // A Qty of 0 or less counts as 1 and is then scaled by repeat, which is 1 here.
                // For example, two selections of one part revision with Qty 3 and 0 become one
                // entry: the first is stored with 3 and the second adds 1.
                var n = repeat * (vm.Qty > 0 ? vm.Qty : 1);
                var p = vm.Item;
                if (unique.TryGetValue((p.ID, p.RevisionID), out var uvm))
                    uvm.Qty += n;
                else
                {
                    // A new JobItem is made for each distinct part.
                    vm.Qty = n;
                    var job = new JobItem() { PartID = p.ID, PartRevision = p.RevisionID, PartName = p.Name, Qty = n };
                    // The first PartVM for each key stands for all its duplicates; its JobItem
                    // carries the starting quantity.
                    unique[(p.ID, p.RevisionID)] = new PartVM(p, job, null);
                }
            });
            parts = unique.Values.ToList();
            var newjob = new Job();
            // A cancelled dialog leaves nothing created.
            if (Run(parts, title, ref newjob, ENewJob.Assembly) == 0)
                return false;
            File.WriteAllText(file, ToCSV(parts).ToString());
            DB.AddParts(new[] { file }, null, null, ENewJob.FromBom | ENewJob.Assembly, newjob);
            // If the assembly page is already open, only the BOM page is issued; otherwise the
            // assembly page is issued first and then the BOM page.
            if (sSwitchPage)
            {
                if (CmdBar.SelectedCmd == ECmd.AssyPage)
                    PX.IssueCmd(ECmd.BOMPage);
                else
                {
                    PX.IssueCmd(ECmd.AssyPage);
                    PX.IssueCmd(ECmd.BOMPage);
                }
            }
            return true;
        }

        /// <summary>
        /// Makes a job, or with isorder adds to the order job. The selected parts are copied to
        /// fresh PartVMs; a selection without parts first asks for an assembly multiplier and takes
        /// the assembly's parts and layouts. The parts are then merged, given PO numbers and edited
        /// in the dialog. Finally they are either moved straight into the new job (order items) or
        /// imported through a temporary CSV.
        /// </summary>
        private static bool DoNew(TArgs args, bool isorder)
        {
            if (!args.ApplyNow)
                return args.VMs?.Any(x => x is PartVM || x is AssyVM) == true;
            var parts = args.VMs.OfType<PartVM>().ToList();
            var repeat = 1;
            string assyPOValue = "";
            var title = "";
            var lyts = new List<Layout>();

            // When VMs are all AsmbVM, the user selected Asmb
            if (parts.IsBlank())
            {
                // Only the first selected VM is used, and it is cast to AssyVM, so the first entry
                // must be an assembly.
                if (args.VMs.Any(x => x is AssyVM))
                {
                    var asm = (AssyVM)args.VMs.First();
                    var t = Run(asm.Item, isorder);
                    repeat = t.qty;
                    assyPOValue = t.value;
                    // A multiplier of 0 means the quantity dialog was cancelled; true is returned
                    // with nothing made.
                    if (repeat == 0)
                        return true;
                    parts = asm.Parts?.Select(x => x).ToList();
                    title = asm.Item.Title;
                    if (!asm.Lyts.IsBlank())
                        lyts.AddRange(asm.Lyts.Select(x => x.Item));
                }
            }
            if (parts.IsBlank())
                return false;

            // Setup new JobItem or new PartVM
            for (int i = 0; i < parts.Count; i++)
            {
                PartVM vm = parts[i];

                // Part is from Job or Order. Base on replacemnet JobItem
                if (vm.JobItem != null)
                {
                    // Existing job items are cloned, so the dialog edits copies, not the
                    // originals. The PO number is cleared when the item is not from an order or
                    // when an order is being made, so that a number is assigned further down.
                    JobItem ji = PX.Clone(vm.JobItem);
                    if (vm.JobItem.OrderID == 0 | isorder)
                        ji.PONumber = "";
                    parts[i] = new PartVM(vm.Item, ji, vm.Job);
                }
                // Part Only. Make a new PartVM
                else
                    parts[i] = new PartVM(vm.Item) { Qty = vm.Qty };
            }

            // The job number is taken before the dialog, so it names both the job and its
            // generated PO numbers.
            int jobnumber = PX.GetNextJobNumber();
            if (title.IsBlank())
                title = "Job-" + jobnumber;

            using (var tmp = TmpDir.New())
            {
                var file = tmp.Combine(title + ".csv");
                // New job items are due three days from today.
                var due = DateTime.Today.AddDays(3);
                // The merge key includes the JobItem ID, so the same part revision from two
                // different job items stays as two rows.
                var unique = new Dictionary<(Id part, short rev, Id jobitem), PartVM>();
                int nPO = 0;
                parts.ForEach(vm =>
                {
                    // Quantities are multiplied by the assembly multiplier; for example, Qty 2
                    // with 5 assemblies gives 10.
                    var n = repeat * (vm.Qty > 0 ? vm.Qty : 1);
                    var p = vm.Item;
                    if (unique.TryGetValue((p.ID, p.RevisionID, vm.JobItemID), out var uvm))
                    {
                        uvm.Qty += n;
                        return;
                    }
                    vm.Qty = n;
                    var ji = vm.JobItem ?? new JobItem() { PartID = p.ID, PartRevision = p.RevisionID, PartName = p.Name, Qty = n, DueDate = BConverters.DTToDue(due), Priority = EPriority.Normal };
                    // With an assembly order line, POs are numbered from it in merge order.
                    // Otherwise order items get OR plus their order ID, and other items get a
                    // number built from jobnumber, counting up from 1. Only blank POs are filled,
                    // and they stay blank when an order is being made.
                    if (!assyPOValue.IsBlank())
                        ji.PONumber = PX.NewPONumber(assyPOValue, ++nPO);
                    else
                    {
                        var po = ji.OrderID == 0 ? PX.NewPONumber(jobnumber, ++nPO) : $"OR{ji.OrderID}";
                        if (ji.PONumber.IsBlank())
                            ji.PONumber = isorder ? "" : po;
                    }
                    unique[(p.ID, p.RevisionID, vm.JobItemID)] = new PartVM(p, ji, null);
                });
                parts = unique.Values.ToList();

                // An order reuses the stored order job; a job is new and named after its number,
                // for example 57.job.
                ENewJob eflag = isorder ? ENewJob.NewOrder : 0;
                Job newjob;
                if (isorder)
                {
                    newjob = DB.FetchOne<Job>(Job.OrderID);
                }
                else
                    newjob = new Job { JobNumber = jobnumber, Name = $"{jobnumber}.job" };
                if (Run(parts, title, ref newjob, eflag) == 0)
                    return false;
                // When the dialog left the customer blank, a single distinct non-blank customer
                // among the items becomes the job's customer.
                var customers = parts.Select(x => x.JobItem?.Customer).Distinct().Where(x => !x.IsBlank());
                if (newjob.Customer.IsBlank() && customers.Count() == 1)
                    newjob.Customer = customers.First();
                // Order items going into a job are moved directly instead of being reimported:
                // newjob is saved first, then each item takes newjob.ID and joins its Items, and
                // the job is saved again as Claimed.
                if (!isorder && parts.Any(x => x.JobItem?.JobID == Job.OrderID))
                {
                    DB.Save(newjob);
                    foreach (var vm in parts)
                    {
                        vm.JobItem.JobID = newjob.ID;
                        newjob.Items.Add(vm.JobItem);
                    }
                    newjob.StateID = S.Claimed;
                    DB.Save(newjob);

                    // With page switching off, the catalog manager is shown; with it on, the job
                    // page is opened at the end instead.
                    if (!sSwitchPage)
                        PX.IssueCmd(ECmd.ShowCatalogManager);
                }
                else
                {
                    File.WriteAllText(file, ToCSV(parts).ToString());
                    // One progress step for the import plus one per static-nest layout.
                    using (var prg = args.ProgressMeter(lyts.Count + 1))
                    {
                        DB.AddParts(new[] { file }, null, prg, null, newjob);
                        // Static nests from the assembly's layouts are assigned using the same
                        // multiplier.
                        if (newjob != null && lyts.Count > 0)
                            newjob.AssignStaticNests(lyts, repeat, tmp, prg);
                    }
                }
            }

            if (sSwitchPage)
                PX.IssueCmd(isorder ? ECmd.OrderPage : ECmd.JobPage);
            return true;
        }
        #endregion

        #region Import csv data
        /// <summary>
        /// Outcome of an import; UnknownSchema makes the CSV import retry through the Excel
        /// converter.
        /// </summary>
        public enum ECSVResult { OK, UnknownSchema, UnsupportedFormat, EmptyOrDamagedFile, DataValidationErrors, Canceled }
        /// <summary>
        /// Import result: ID holds the created job only when the result is built with an ID, and
        /// error results carry ID 0. OK compares only Result.
        /// </summary>
        public struct CSVResult
        {
            public CSVResult(ECSVResult res)
            {
                Result = res;
                ID = 0;
            }
            public CSVResult(Id id, ECSVResult res = ECSVResult.OK)
            {
                Result = res;
                ID = id;
            }
            public ECSVResult Result { get; private set; }
            public Id ID { get; private set; }
            public bool OK => Result == ECSVResult.OK;
        }

        /// <summary>
        /// Dispatches on the lower-cased extension; any other extension returns UnsupportedFormat
        /// without reading the file.
        /// </summary>
        public static CSVResult ImportJob(string file, ENewJob flags = ENewJob.Normal)
        {
            switch (Path.GetExtension(file).ToLower())
            {
                case ".csv":
                    return ImportCSV(file, flags);
                case ".xls":
                case ".xlsx":
                    return ImportExcel(file, flags);
                case ".json":
                    return ImportJson(file, flags);
                default:
                    return new CSVResult(ECSVResult.UnsupportedFormat);
            }
        }

        // Imports Job from csv file.
        private static CSVResult ImportCSV(string file, ENewJob flags)
        {
            // A CSV whose headers are not recognised is retried through the Excel pre-import
            // converter, which calls the three-argument overload rather than this one.
            CSVResult result = ImportCSV(file, null, flags);
            return result.Result == ECSVResult.UnknownSchema ? ImportExcel(file, flags) : result;
        }

        // Imports Job from csv file. Preprocessed from import xls/xlsx.
        private static CSVResult ImportCSV(string file, string parentfile, ENewJob flags)
        {
            // Reads a job CSV. Header names are matched to columns, rows become PartVMs merged by
            // part name and PO, part files and raw materials are looked up, and each row collects
            // error codes. The result is shown in the dialog unless that step is skipped, and then
            // imported. When parentfile is given, it is the file that was converted, and its
            // folder is the first one searched for part files.
            if (!Lic.JobPro)
                throw new DradetorException(XLator.XL(Str.RequiresLicense, Str.JobPro));

            #region Set flag and some basic variables
            var workflow = PX.Settings.Job;
            bool isassy = flags.HasFlag(ENewJob.Assembly);
            bool isorder = flags.HasFlag(ENewJob.NewOrder);
            string title = Path.GetFileNameWithoutExtension(file);
            // An empty file ends here with EmptyOrDamagedFile.
            string[] lines = File.ReadAllLines(file);
            if (lines.IsBlank())
                return new CSVResult(ECSVResult.EmptyOrDamagedFile);
            #endregion

            #region Analyse and split a first line.
            // Each BFind call appends its index to indexes, which later tells found columns from
            // missing ones.
            var columns = lines[0].SplitCSV();
            int len = columns.Length;
            var indexes = new List<int>();
            #region Find Part name and Quantity
            // Both a part column and a quantity column are required; either listed name is
            // accepted, regardless of case.
            int iPart = BFind(new[] { "part", "partname" });
            if (iPart < 0)
                return new CSVResult(ECSVResult.UnknownSchema);
            int iQty = BFind(new[] { "qty", "quantity" });
            if (iQty < 0)
                return new CSVResult(ECSVResult.UnknownSchema);
            #endregion
            #region Find raw material, material, thickness
            (Str matlMode, var iMatl, var iThk) = BFindMaterialAndOrThickness(workflow.IsNull() || !workflow.MaterialAsRawMaterial);
            // For RM both should be specified. e.g.S275xx@2.0 or S275xx
            if (iMatl < 0)
                return new CSVResult(ECSVResult.UnknownSchema);
            #endregion
            // Find Due, Priority, Customer, PONumber
            int iDue = BFind(new[] { "duedate" });
            // The due date, priority, customer, part order and rotate columns are optional.
            int iProi = BFind(new[] { "priority" });
            int iCust = BFind(new[] { "customer" });
            int iPono = BFind(new[] { "partorder" });
            int iRota = BFind(new[] { "Rotate" });

            // Count columns that were not found
            var nFound = indexes.Count(n => n >= 0);
            // Extra columns are allowed only when every searched column was found. For example,
            // headers part, qty, rawmaterial and an unknown fourth column return UnknownSchema,
            // because duedate and the other optional columns are missing.
            if (len - nFound > 0)
                // Check remaining columns, whether it is unknown or not
                if (indexes.Any(idx => idx < 0))
                    return new CSVResult(ECSVResult.UnknownSchema);
            #endregion

            #region Looking for part directories and a part.
            // Check pre-import setting.
            var lookupdirs = BA.Ini.SetSection("Options").GetS("CADLookupDirs").SplitCSV();

            // Read and parse the csv.
            var dicPart2PartVM = new Dictionary<(string, string), PartVM>();

            // Loaded parts go into this set. The rows are parsed first, so that every part name
            // can be looked up in one LoadByName call.
            var dics = new DBSet(true);
            #region Get extension
            var fields = new List<(string[] line, string file, string partExt)>();
            for (int i = 1; i < lines.Length; i++)
            {
                // Blank lines, rows whose field count differs from the header's, and rows with a
                // blank part name are all skipped.
                if (!lines[i].IsBlank())
                {
                    var sLine = lines[i].SplitCSV();
                    if (len == sLine.Length)
                    {
                        string p = (iPart > -1) ? sLine[iPart] : sLine[0];
                        // Valid data detected, read the data now.
                        if (!p.IsBlank())
                        {
                            string ext = "";
                            // A name that is itself a supported CAD file is split into the name
                            // and its lower-cased extension; the extension later limits which file
                            // may match.
                            if (PX.IsSupportedFile(p))
                            {
                                (string path, string pExt) ext2 = DB.GetPartNameAndExtn(p);
                                p = ext2.path;
                                ext = ext2.pExt.ToLower();
                            }
                            // This value will be added.
                            fields.Add((sLine, p, ext));
                        }
                    }
                }
            }
            #endregion
            // h maps each part name already in the database to its part ID.
            var h = dics.Parts.LoadByName(fields.Select(x => x.file));
            var importSetting = PX.Settings.Import;
            for (int i = 0; i < fields.Count; i++)
            {
                var (sLine, p, ext) = fields[i];
                // MainGet Qty, Due, Priority
                var q = iQty > -1 ? sLine[iQty].ToInt() : sLine[1].ToInt();
                var due = iDue > -1 ? sLine[iDue] : "";
                var i_proi = iProi > -1 ? sLine[iProi].ToLower() : "";
                string RM = "";
                string ponumber = iPono >= 0 ? sLine[iPono] : "";
                #region Material search with Stock and thickness
                // A RawMaterial column is used as the stock name, with double quotes trimmed.
                // Otherwise the first raw material of the named material whose thickness, rounded
                // to the UI's decimal places, equals the row's thickness is chosen; a missing
                // material leaves RM null.
                if (matlMode == Str.RawMaterial)
                    RM = sLine[iMatl].TrimDQ();
                else if (matlMode == Str.Thickness)
                {
                    float fThk = sLine[iThk].ToFloat();
                    RM = Material.Find(sLine[iMatl].Trim())?.RawMaterials.FirstOrDefault(x => x.Thickness.ToUnit(PX.Env.UIDecimals).EqThk(fThk))?.Name;
                }
                #endregion
                // Below will determine what part it is, and its revision.
                var ereasons = new List<E>();
                // Find check if the part already exists in the database.
                Part part = h.TryGetValue(p, out var partid) ? dics.Parts[partid] : null;

                // Rows with the same part name and PO number merge: only the quantity is added,
                // and the first row's material, due date, priority, customer and errors are kept.
                if (dicPart2PartVM.TryGetValue((p, ponumber), out var partVM))
                {
                    // If PartVM already exist, just add and then make it done for this loop
                    partVM.Qty += q;
                }
                else
                {
                    // No PartVM previously found, now newly searching process.
                    var newpart = new Part { ID = 0, Name = p, Size2D = part?.Size2D ?? default };
                    // Search order: the folder of the imported file (or of parentfile), then each
                    // CADLookupDirs entry, trying every extension in PX.PartExtns; the first
                    // existing file ends both loops.
                    bool found = false;
                    // The folder of the imported file is searched first, then the lookup folders.
                    foreach (string lookupdir in new[] { Path.GetDirectoryName(parentfile.IsBlank() ? file : parentfile) }.Concat(lookupdirs))
                    {
                        if (found)
                            break;
                        // multiple extension cause searching all the extension allowed. Try to minimise it
                        foreach (string extn in PX.PartExtns)
                        {
                            string path = Path.Combine(lookupdir, p + extn);
                            if (extn == ".prt")
                            {
                                // It is useful if .prt.xxx format was only used for Siemens NX file
                                try
                                {
                                    // For .prt, the first file matching name.prt.* in that folder
                                    // is preferred; errors such as a missing folder are ignored.
                                    string tmp = Directory.GetFiles(lookupdir, p + ".prt.*").FirstOrDefault();
                                    if (!tmp.IsBlank())
                                        path = tmp;
                                }
                                catch { }
                            }
                            // A file matches only when the row gave no extension or gave this same
                            // one.
                            if (File.Exists(path) && (ext.IsBlank() || ext == extn))
                            {
                                newpart.CADPath = path;
                                found = true;
                                // A part not yet in the database becomes the new part with this
                                // path.
                                if (part.IsNull())
                                {
                                    part = newpart;
                                    break;
                                }
                                // updates is filled by the revision check, and only its PXCADPATH
                                // entry is read below.
                                Dictionary<string, string> updates = null;
                                // A newer file replaces the matched part.
                                if (!PEngine.IsRevisionLessOrEqual(ref newpart, importSetting, new Dictionary<string, Part> { { p, newpart } }, dics, ref updates))
                                    part = newpart;
                                // Otherwise the path is only taken over when the revision check reports an existing file.
                                else if (updates?.TryGetValue("PXCADPATH", out var path_) == true && path_.IsFile())
                                    part.CADPath = path;
                                break;
                            }
                        }
                    }

                    // With no database part and no file, the row still imports as a new part,
                    // flagged PartFileNotFound.
                    if (!found && part.IsNull())
                    {
                        // It means that the part wasn't available in the both database and lookupdirs.
                        part = newpart;
                        ereasons.Add(E.PartFileNotFound);
                    }
                    // RM check
                    RawMaterial rm = RawMaterial.Find(RM);
                    // When the stock differs from the part's RM, the material, RM and thickness
                    // are all taken from the stock. A saved part (non-nil ID) that already had a
                    // different RM is also flagged RecalcNeeded.
                    if (!rm.IsNull())
                    {
                        if (part.RM.IsBlank() || part.RM != rm.Name)
                        {
                            if (!part.ID.IsNil() && !part.RM.IsBlank())
                                ereasons.Add(E.RecalcNeeded);
                            part.Material = rm.Matl.Name;
                            part.RM = rm.Name;
                            part.Thickness = rm.Thickness;
                            
                        }
                    }
                    else
                    {
                        // An unknown stock is flagged RMNotFound, and the part keeps its existing
                        // RM.
                        ereasons.Add(E.RMNotFound);
                        if (part.RM.IsBlank())
                            part.RM = "";
                    }
                    if (q <= 0)
                        ereasons.Add(E.QtyBelowZero);
                    // The due date is first tried with the general parse, then its first
                    // space-separated token is tried as dd-MM-yyyy. Text such as n/a fails both
                    // and becomes three days from now; dates before today are flagged PastDueDate.
                    if (!DateTime.TryParse(due, out DateTime t) && !DateTime.TryParseExact(due.Trim().Split(' ')[0], "dd-MM-yyyy", null, DateTimeStyles.None, out t))
                        t = DateTime.Now.AddDays(3);
                    if (t < DateTime.Today)
                        ereasons.Add(E.PastDueDate);
                    int i_dt = BConverters.DTToDue(t);
                    // A row with no problems carries the single code OK, which the later issue
                    // check ignores.
                    if (ereasons.IsBlank())
                        ereasons.Add(E.OK);
                    // Priority accepts a name in any case or a number, but only defined EPriority
                    // values; anything else becomes Normal.
                    var job = new JobItem()
                    {
                        PartID = part.ID,
                        PartRevision = part.RevisionID,
                        PartName = p,
                        Qty = q,
                        DueDate = i_dt,
                        Priority = Enum.TryParse(i_proi, true, out EPriority priority) && Enum.IsDefined(typeof(EPriority), priority) ? priority : EPriority.Normal,
                        _Errors = ereasons
                    };
                    if (iCust >= 0)
                        job.Customer = sLine[iCust];
                    if (iPono >= 0)
                        job.PONumber = ponumber;
                    // Rotation is set only when the trimmed cell parses as a whole number of
                    // degrees.
                    if (iRota >= 0 && Int32.TryParse(sLine[iRota].Trim(), out int degree))
                        job.SetRotation(degree);
                    partVM = new PartVM(part) { JobItem = job, Qty = q };
                    dicPart2PartVM.Add((p, ponumber), partVM);
                }
            }
            #endregion

            var parts = dicPart2PartVM.Values.ToList();
            // An order import adds to the stored order job; otherwise a new job number is taken.
            Job newjob = isorder ? DB.FetchOne<Job>(Job.OrderID) : new Job() { JobNumber = PX.GetNextJobNumber() };

            #region po number check (grouping)
            // po number for job/order should be unique.
            if (iPono >= 0)
            {
                // With a PO column, POs already present in JobItems, and POs shared by several
                // merged rows, are flagged PONumberExist. Rows merge on name and PO, so a shared
                // PO here means two different part names.
                var lst = parts.Where(x => !x.JobItem.PONumber.IsBlank());
                var dt = lst.Select(x => x.JobItem.PONumber).Distinct().ToList();
                if (!dt.IsBlank())
                {
                    // check all po numbers
                    var exiting = DB.QueryCol<string>("SELECT PONumber FROM JobItems WHERE PONumber IN ({0})", dt);

                    if (exiting.Any())
                        lst.Where(x => exiting.ContainsIC(x.JobItem.PONumber)).ForEach(x => x.JobItem._Errors.Add(E.PONumberExist));

                    // check duplication.
                    var dup = lst.GroupBy(x => x.JobItem.PONumber).Where(g => g.Count() > 1).SelectMany(g => g);
                    if (dup.Any())
                        dup.ForEach(x => x.JobItem._Errors.Add(E.PONumberExist));
                }
            }
            #endregion
            // Add PONumber only when no po number is provided in previous code. Otherwise jobs or orders will have distinct po number
            else
            {
                // Without a PO column, each blank PO is numbered from the job number in row order:
                // 1, 2, 3 and so on.
                int n = 0;
                parts.Select(x => x.JobItem).ForEach(x =>
                {
                    if (x.PONumber.IsBlank())
                        x.PONumber = PX.NewPONumber(newjob.JobNumber, ++n);
                });
            }

            // Customer entry to database
            var customers = parts.Select(x => x.JobItem?.Customer)
                .Where(x => !x.IsBlank())
                .Distinct();
            // The customer is copied onto the job only when there is exactly one distinct
            // customer.
            if (newjob.Customer.IsBlank() && customers.Count() == 1)
                newjob.Customer = customers.First();

            // Instant imports skip the dialog, but with PreventErrors any non-OK code stops them.
            bool iCommit = flags.HasFlag(ENewJob.Instant);
            bool iIssue = parts.Any(x => x.JobItem._Errors.Any(y => y != E.OK));
            bool iRemove = !workflow.IsNull() && workflow.HideJobOverview;
            // The dialog is skipped only when there are no issues and the workflow hides the job
            // overview; the job then keeps its default fields.
            if (!(!iIssue && iRemove))
            {
                if (!iCommit)
                {
                    if (Run(parts, title, ref newjob, flags) == 0)
                        return new CSVResult(ECSVResult.Canceled);
                }
                else
                {
                    if (iIssue && flags.HasFlag(ENewJob.PreventErrors))
                        return new CSVResult(ECSVResult.DataValidationErrors);
                    // Instant imports use the file name as the job reference.
                    newjob.JobRef = title;
                }
            }
            Id jobid = 0;
            using (TmpDir tmp = TmpDir.New())
            {
                string path = tmp.Combine(title + ".csv");
                // The edited parts are written back to a temporary CSV, because DB.AddParts takes
                // file paths.
                File.WriteAllText(path, ToCSV(parts).ToString());
                using (ProgressMeter prg = new ProgressMeter() { Maximum = 1 })
                {
                    Hub.SetProgress(prg);
                    // Item2 is treated as a count: customer registration and page switching happen
                    // only when it is above 0.
                    int ret = DB.AddParts(new[] { path }, PX.Settings.Import, prg, flags, newjob).Item2;
                    jobid = newjob.ID;
                    if (ret > 0 && sSwitchPage) // Show jobs page when page switch enabled.
                    {
                        parts.Select(x => x.JobItem?.Customer).Distinct().ForEach(x => Customer.Add(x));
                        // Assembly imports open the assembly page and then the BOM page; orders
                        // open the order page, and jobs open the job page.
                        PX.IssueCmd(isassy ? ECmd.AssyPage : isorder ? ECmd.OrderPage : ECmd.JobPage);
                        if (isassy)
                            PX.IssueCmd(ECmd.BOMPage);
                    }

                }
            }

            // jobid holds whatever ID DB.AddParts left in newjob.ID; ImportJson attaches the
            // source file only when that ID is not nil.
            return new CSVResult(jobid , ECSVResult.OK);

            #region local finder
            // Local finder
            (Str Material, int iMatl, int iThk) BFindMaterialAndOrThickness(bool iMatThkAsRM)
            {
                // A RawMaterial column wins; otherwise Material together with Thickness is used.
                // Each name not found has its -1 taken back out of indexes, so the alternative
                // columns never count as missing. If neither form is complete, iMatl is -1 and the
                // import reports UnknownSchema.
                var BRM = BFind(new[] { "RawMaterial" });
                if (BRM == -1)
                    indexes.RemoveLast();
                else
                    return (Str.RawMaterial, BRM, -1);
                var MATL = BFind(new[] { "Material" });
                if (MATL == -1)
                    indexes.RemoveLast();
                else
                {
                    var THK = BFind(new[] { "Thickness" });
                    if (THK == -1)
                        indexes.RemoveLast();
                    else
                        return (Str.Thickness, MATL, THK);
                }
                return (Str.RawMaterial, BRM, -1);
            }
            // Returns the column of the last listed name that is found, ignoring case; for
            // example, with both part and partname present, partname's index is returned. The
            // result is always recorded in indexes.
            int BFind(string[] fields)
            {
                if (columns.Length == 0)
                    return -1;
                var idx = -1;
                foreach (var st in fields)
                {
                    var col = columns.IndexOf(x => st.EqualsIC(x));
                    if (col >= 0)
                    {
                        idx = col;
                    }

                }
                indexes.Add(idx);
                return idx;
            }
            #endregion
        }

        /// <summary>
        /// Builds the CSV read by DB.AddParts: eight fixed columns, plus Customer, Rotate or
        /// TextMarking only when at least one part needs them. Rows with Qty 0 or less are dropped,
        /// and the path column holds the CAD file when it exists, otherwise the part name.
        /// </summary>
        private static StringBuilder ToCSV(IEnumerable<PartVM> parts, Job newjob = null)
        {
            // Set column header.
            var headers = "PartName,Quantity,DueDate,Priority,Material,Thickness,RawMaterial,PONumber";
            // The first non-blank customer decides whether the column appears, and fills newjob's
            // blank customer when a job is passed.
            var jiCustomer = parts.FirstOrDefault(x => !x.JobItem.Customer.IsBlank())?.JobItem.Customer;
            bool IncludeCustomerColumn = false;
            if (!jiCustomer.IsBlank())
            {
                headers += ",Customer";
                IncludeCustomerColumn = true;
                if (newjob != null && newjob.Customer.IsBlank())
                    newjob.Customer = jiCustomer;
            }
            bool iRotate = false;
            if (parts.Any(x => (x.JobItem?.GetRotation() ?? -1) > -1))
            {
                headers += ",Rotate";
                iRotate = true;
            }

            bool iApplyMarking = false;
            if (parts.Any(x => x.JobItem.Settings.ApplyTextMarking))
            {
                headers += ",TextMarking";
                iApplyMarking = true;
            }


            var sb = new StringBuilder(headers).AppendLine();
            var col = new List<object>();
            parts.Where(x => x.Qty > 0).ForEach(vm =>
            {
                col.Clear();
                var p = vm.Item;
                var j = vm.JobItem;
                var pp = p.CADPath.IsFile() ? p.CADPath : j.PartName;
                // The column order must match the header order built above, including the optional
                // columns that follow.
                col.AddM(pp, vm.Qty, BConverters.DueToDT(j.DueDate).ToShortDateString(), j.Priority, p.Material, p.Thickness, p.RM, j.PONumber);
                if (IncludeCustomerColumn)
                    col.Add(j.Customer);
                if (iRotate)
                    col.Add(j.GetRotation());
                if (iApplyMarking)
                    col.Add(j.Settings.ApplyTextMarking);
                sb.AppendLine(col.ToCSV());
            });
            return sb;
        }
        #endregion

        #region Import from excel
        // Imports Job from xls.
        private static CSVResult ImportExcel(string file, ENewJob flag = ENewJob.Normal)
        {
            // Converts the file to CSV with the pre-import applet, then imports that CSV with the
            // original file as its parent. Holding Ctrl turns on the converter's column editor,
            // and Instant makes it silent.
            using (var tmp = TmpDir.New())
            {
                var title = Path.GetFileName(file);
                var output = Path.Combine(tmp, Path.GetFileName(Path.ChangeExtension(file, "csv")));
                var ColumnEditorMode = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                var silent = flag.HasFlag(ENewJob.Instant);
                // The four values are joined with a quote, a space and a quote between each.
                if (Applets.PreImport(file + "\" \"" + output + "\" \"" + ColumnEditorMode + "\" \"" + silent, tmp))
                {
                    if (output.IsFile())
                        return ImportCSV(output, file, flag);
                }
                else
                {
                    // A failed run is logged unless its status still reads Succeeded; a failure or
                    // a missing output returns DataValidationErrors.
                    var (code, args) = Applets.Cmd.GetStatus();
                    if (code != Dradetor.Tools.CmdCode.Succeeded)
                        BA.Out(EOut.Error, $"{title}: {XLator.XL(code)}({args.FirstOrDefault()})");
                }
                return new CSVResult(ECSVResult.DataValidationErrors);
            }
        }

        // This will work with server, client import.
        private static CSVResult ImportJson(string file, ENewJob flag)
        {
            // Converts the JSON into tmp with the pre-import applet; the first argument of the
            // status names the produced CSV, which then goes through the normal CSV import. On
            // success, the JSON itself is stored with the new job under its file name.
            using (var tmp = TmpDir.New())
            {
                if (Applets.PreImport(file + "\" \"" + tmp.FullPath, tmp))
                {
                    var src = Applets.Cmd.GetStatus().Item2.FirstOrDefault();
                    if (src.IsFile())
                    {
                        var result = ImportCSV(src, flag);
                        // This part should be run on server for large json file as well.
                        if (result.OK && !result.ID.IsNil())
                        {
                            // The job is reloaded by ID, saved with the JSON stream, and saved
                            // again.
                            var job = DB.Load<Job>(result.ID);
                            job.SrcFile = Path.GetFileName(file);
                            using (var stream = PX.OpenRead(file))
                            {
                                DB.Save(job, stream, job.SrcFile);
                                DB.Save(job);
                            }
                        }
                        return result;
                    }
                }
                // A failed conversion or a missing output file gives a warning and
                // UnsupportedFormat.
                BA.Out(EOut.Warning, XLator.XL(Str.NoJsonData) + ": " + file);
                return new CSVResult(ECSVResult.UnsupportedFormat);
            }

        }
        #endregion


        // Collects PartVMs and returns run result
        private static (int qty, string value) Run(Assy asm, bool isOrder)
        {
            // Runs the assembly quantity dialog. Cancel returns (0, null), which DoNew reads as a
            // cancel; the order line text is null when no order is being made, because that box is
            // not created.
            var job = new NewJob(asm, isOrder) { Caption = (isOrder ? XLator.XL(Str.NewOrder) : XLator.XL(Str.NewJob)) + ": " + asm.Title };
            job.Focus();
            PX.RunDialog(job);
            if (job.Cancelled)
                return (0, null);
            // The selection is cleared after an accepted dialog, as in the other Run overloads.
            Hub.Selection = null;
            return ((int)job.mQty.Value, job.mAssyPartOrder?.Text);
        }

        // Warns when a part to be removed is already in progress.
        private static bool HasRemovedInProgress(List<PartVM> toremove)
        {
            // Shows a warning and returns true when any part to remove already has progress.
            if (toremove.Any(x => x.JobItemStatus != null && x.JobItemStatus.AnyProgress))
            {
                MsgBox.Display(MsgBox.EStyle.OK, XLator.XL(Str.Warning), XLator.XL(Str.RemoveInProgress));
                return true;
            }
            return false;
        }

        //Set Title string for new job. Ex: 7 Parts、90 Qty
        internal static string SetTitle(List<PartVM> parts)
        {
            // Saved parts count once per ID and revision, and every unsaved part counts
            // separately: A rev1 twice, A rev2 and two unsaved parts give 4. The text reads like
            // "` 4 Parts, 90 Qty`", using the translated words.
            string title = "";
            if (parts.IsBlank())
                return title;
            // Set caption, either input or with detail.
            int distinct = parts.Where(x => x.ID > 0).Select(x => (x.ID, x.Item.RevisionID)).Distinct().Count() + parts.Where(y => y.ID.IsNil()).Count();
            title = string.Format(distinct.ToString() + " {0},{1} ", XLator.XL(Str.Parts), "");

            var n = parts.Sum(x => x.Qty);
            title += string.Format(n.ToString() + " {0}", XLator.XL(Str.Qty));
            return string.Format("` {0}`", title);
        }

        // Purpose: called when user is trying to make a new job. <parts> would be filled with the selected parts.
        // <title> is set as the value 'JobRef'. this.Caption would have the title, if there is no details, it is input, otherwise the detail such as how many parts are there.
        internal static int Run(List<PartVM> parts, string title, ref Job job, ENewJob flag = ENewJob.Normal)
        {
            // Set caption, either input or with detail.
            Str action;
            (action, title) = (flag & (ENewJob.Assembly | ENewJob.NewOrder)) switch
            {
                ENewJob.Assembly => (Str.NewAssembly, title),
                ENewJob.NewOrder => (Str.NewOrder, ""),
                _ => (Str.NewJob, title)
            };
            // Assembly and NewOrder choose the action, and a NewOrder title is dropped; a flag
            // with both set matches neither and falls back to NewJob. After OK, the dialog's parts
            // replace the list only when there are any, and ref job receives the job ref,
            // comments, customer and twinline flag. Returns 1 on OK and 0 on cancel.
            var d = new NewJob(parts, null, flag) { Caption = GetCaption(action, title, parts) };
            d.mJobRefTextBox.Text = title;
            d.mCustomerCombo.Text = job.Customer;
            d.TwinlineCheck.IsChecked = job.GetFlag(Dradetor.EFlag.IsTwinline);
            d.Focus();
            PX.RunDialog(d);
            if (d.Cancelled)
                return 0;
            Hub.Selection = null;
            if (d.Parts.Count() > 0)
            {
                parts.Clear();
                parts.AddRange(d.Parts);
            }
            job.JobRef = d.mJobRefTextBox.Text;
            job.JobComments = d.mJobCommentsTextBox.Text;
            job.Customer = d.mCustomerCombo.Text;
            job.SetFlag(Dradetor.EFlag.IsTwinline, d.TwinlineCheck.IsChecked);
            return 1;
        }

        internal static void AddField(Grid g, Str key, FrameworkElement value, int row, int col)
        {
            // The label is 70 wide and right-aligned, the value 180 by 24; a key of 0 gives an
            // empty label.
            var ttl = UI.MakeTextBlock(key).Set(HorizontalAlignment.Right).Set(VerticalAlignment.Center)
                .SetWidth(70).SetMargin(2);

            if (key == 0)
                ttl.Text = "";
            ttl.TextAlignment = TextAlignment.Right;
            value.Set(VerticalAlignment.Center).SetWidth(180).SetHeight(24).SetMargin(2, 2, 20, 2);
            var sp = new StackPanel { Orientation = Orientation.Horizontal }.Set(VerticalAlignment.Center);
            sp.Children.Add(ttl);
            sp.Children.Add(value);
            g.Add(sp, row, col);
        }

        // Base process for po number check and provision.
        internal static void CheckAndSetPONumbers(Job job, bool checkerror)
        {
            // Skip when it is an order.
            if (job.ID == Job.OrderID)
                return;

            // With checkerror, each job item with a PO is flagged PONumberExist when JobItems
            // holds the same PO under another ID. Then each blank PO is numbered from the job
            // number; for example, job 120 with two blanks gets numbers 1 and 2.
            int nPO = 0;
            if (checkerror)
            {
                // check PO number validity.
                var fitems = job.Items.Where(x => !x.PONumber.IsBlank()).ToList();
                if (fitems.Count > 0)
                {
                    foreach (var grp in DB.Query("SELECT ID, PONumber FROM JobItems WHERE PONumber IN ({0})", fitems.Select(x => x.PONumber).Distinct()).ToBags().GroupBy(x => x.GetS("PONumber")))
                        fitems.Where(x => x.PONumber == grp.Key && grp.Any(y => x.ID != y.GetID("ID"))).ForEach(x => x.AddError(E.PONumberExist));
                }
            }

            // check empty po number input
            job.Items.Where(x => x.PONumber.IsBlank()).ForEach(x => x.PONumber = PX.NewPONumber(job.JobNumber, ++nPO));
        }

        // The return values are 1 (change, or cancel of an edit), 0 (no change)
        public static int Run(AssyVM assy, bool readmode)
        {
            // NoReload stays set while the dialog is open and is cleared in finally on every exit.
            assy.NoReload = true;
            try
            {
                var data = assy.Item;
                // Only part-profile BOM rows become table rows, each wrapped as a BOMPart with its
                // loaded part.
                var bom = data.BOM.Where(x => (int)x.ProfileID == kPartProfileID).ToList();
                var db = new DBSet(false);
                db.Parts.Load(bom.Select(x => x.ItemID).Distinct());
                List<PartVM> parts = bom.Select(x => (PartVM)new BOMPart(db.Parts[x.ItemID], x)).ToList();
                ENewJob flag = ENewJob.Assembly;
                if (readmode)
                    flag |= ENewJob.ReadBom;
                // Read mode shows no action in the caption.
                var d = new NewJob(parts, assy, flag) { Caption = GetCaption(readmode ? 0 : Str.EditAssembly, data.Title ?? "", parts) };
                d.mJobRefTextBox.Text = data.Title;
                d.mJobCommentsTextBox.Text = data.Comments;
                d.TwinlineCheck.IsChecked = data.GetFlag(Dradetor.EFlag.IsTwinline);
                d.Focus();
                PX.RunDialog(d);
                // A cancelled edit releases the checkout, refreshes the VM and returns 1; a cancel
                // in read mode returns 0.
                if (d.Cancelled)
                {
                    if (!readmode)
                    {
                        assy.NoReload = false;
                        DB.CancelCheckout(data);
                        assy.Refresh();
                        return 1;
                    }
                    return 0;
                }
                Hub.Selection = null;
                // Changes are applied only when the check-in succeeds; otherwise 0 is returned.
                if (DB.Checkin(data, ""))
                {
                    data.Title = d.mJobRefTextBox.Text;
                    data.Comments = d.mJobCommentsTextBox.Text;
                    var jids = new List<Id>();
                    // Removing BOM rows that were removed from the table.
                    d.mRemoved.OfType<BOMPart>().ForEach(x =>
                    {
                        // Only part rows with a positive item ID whose BOM equals the removed
                        // row's BOM are dropped.
                        data.BOM.RemoveIf(y => (int)y.ProfileID == kPartProfileID && y.ItemID > 0 && y == x.BOM);
                        if (!x.JobItemID.IsNil())
                            jids.Add(x.JobItemID);
                    });
                    // The JobItemID values of the removed rows are deleted from BOMItems in one
                    // statement.
                    if (jids.Count > 0)
                        DB.Exec("DELETE FROM BOMItems WHERE ID IN ({0})", jids);
                    data.SetFlag(Dradetor.EFlag.IsTwinline, d.TwinlineCheck.IsChecked);
                    DB.Save(data);
                    assy.NoReload = false;
                    assy.List?.Refresh();
                    // After the save, the assembly's job status is reset and an update event is
                    // fired.
                    JobStatus.Reset(data.ID);
                    DB.FireEvent(P.Assy, data.ID, Dradetor.Net.EventOp.Update);
                    return 1;
                }
            }
            finally
            {
                assy.NoReload = false;
            }
            return 0;
        }

        // The return values are 1 (change), 0 (cancel or no change)
        public static int Run(JobVM job, bool readmode)
        {
            // Edits or views a job. Editing first checks the existing PO numbers, so duplicates
            // show up as errors in the table.
            job.NoReload = true;
            try
            {
                var jobData = job.Item;
                if (!readmode)
                    CheckAndSetPO(jobData, true);
                // Each job item becomes one table row.
                var parts = jobData.Items.Select(x => new PartVM(x)).ToList();
                var d = new NewJob(parts, job, readmode ? ENewJob.ReadBom : 0)
                { Caption = GetCaption(readmode ? Str.Job : (job.ID.IsNil() ? Str.NewJob : Str.EditJob), jobData.JobRef ?? "", parts) };
                d.mJobRefTextBox.Text = jobData.JobRef;
                d.mJobCommentsTextBox.Text = jobData.JobComments;
                d.mCustomerCombo.Text = jobData.Customer;
                d.TwinlineCheck.IsChecked = jobData.GetFlag(Dradetor.EFlag.IsTwinline);
                d.Focus();
                PX.RunDialog(d);
                // A cancelled edit releases the checkout and refreshes the VM; every cancel
                // returns 0.
                if (d.Cancelled)
                {
                    if (!readmode)
                    {
                        job.NoReload = false;
                        DB.CancelCheckout(jobData);
                        job.Refresh();
                    }
                    return 0;
                }
                Hub.Selection = null;
                // A job that has never been saved (nil ID) is applied even without a check-in.
                if (DB.Checkin(jobData, "") || jobData.ID.IsNil())
                {
                    // Handle jobref, job comment
                    jobData.JobRef = d.mJobRefTextBox.Text;
                    jobData.JobComments = d.mJobCommentsTextBox.Text;
                    Customer.Add(jobData.Customer = d.mCustomerCombo.Text);
                    var removed = d.mRemoved;
                    var jids = new List<Id>();
                    if (removed.Count > 0)
                    {
                        // Removed items that came from the order go back to it. The order's loaded
                        // Items is cleared first, so only these returned items are in it when it
                        // is saved.
                        Job orderPage = null;
                        var jiin = removed.Where(x => x.JobItem.OrderID != 0).ToList();

                        // Removed order items go back to the order.
                        if (jiin.Any())
                            if ((orderPage = DB.FetchOne<Job>(Job.OrderID)) != null)
                            {
                                orderPage.Items.Clear();
                                foreach (var x in jiin)
                                {
                                    var ji = x.JobItem;
                                    ji.JobID = orderPage.ID;
                                    orderPage.Items.Add(ji);
                                }
                                DB.Save(orderPage);
                            }
                    }

                    // Removing Job Item that were removed from t/he table.
                    d.mRemoved.ForEach(x =>
                    {
                        // Items equal to a removed row's JobItem are dropped from the job. Only
                        // those with an ID that are not order items are deleted from JobItems,
                        // since order items were moved back.
                        jobData.Items.RemoveIf(y => y.PartID > 0 && y == x.JobItem);
                        if (!x.JobItem.ID.IsNil() && x.JobItem.OrderID == 0)
                            jids.Add(x.JobItem.ID);
                    });
                    // A job in the Removed state has every item marked as fully done.
                    if (jobData.StateID == S.Removed)
                        jobData.Items.ForEach(x => x.QtyDone = x.Qty);

                    if (jids.Count > 0)
                        DB.Exec("DELETE FROM JobItems WHERE ID IN ({0})", jids);

                    // Customer names from the items are registered after trimming.
                    jobData.Items.Where(x => x.Customer != null).ForEach(x => Customer.Add(x.Customer.Trim()));

                    // po number check and provision
                    CheckAndSetPO(jobData, false);

                    jobData.SetFlag(Dradetor.EFlag.IsTwinline, d.TwinlineCheck.IsChecked);

                    // The page switch is issued before the save, while the ID is still nil.
                    if (jobData.ID.IsNil() && sSwitchPage)
                        PX.IssueCmd(ECmd.JobPage);
                    DB.Save(jobData);
                    DB.FireEvent(P.Job, jobData.ID, Dradetor.Net.EventOp.Update);
                    job.NoReload = false;
                    job.Refresh();
                    return 1;
                }
            }
            finally
            {
                job.NoReload = false;
            }

            // base process for po number check and provision.
            void CheckAndSetPO(Job job, bool checkerror)
            {
                // Skip when it is an order.
                if (job.ID == Job.OrderID)
                    return;

                // Same steps as CheckAndSetPONumbers, applied to the edited job.
                int nPO = 0;
                if (checkerror)
                {
                    // check PO number validity.
                    var fitems = job.Items.Where(x => !x.PONumber.IsBlank()).ToList();
                    if (fitems.Count > 0)
                    {
                        foreach (var grp in DB.Query("SELECT ID, PONumber FROM JobItems WHERE PONumber IN ({0})", fitems.Select(x => x.PONumber).Distinct()).ToBags().GroupBy(x => x.GetS("PONumber")))
                            fitems.Where(x => x.PONumber == grp.Key && grp.Any(y => x.ID != y.GetID("ID"))).ForEach(x => x.AddError(E.PONumberExist));
                    }
                }

                //check empty po number input
                job.Items.Where(x => x.PONumber.IsBlank()).ForEach(x => x.PONumber = PX.NewPONumber(job.JobNumber, ++nPO));
            }

            return 0;
        }
    }
}
