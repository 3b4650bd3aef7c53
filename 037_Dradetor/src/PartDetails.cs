/*
 * Shows one PartVM in detail. This covers order data, workpiece properties, misc fields, worksteps
 * and the tooling per machine, plus a thumbnail and a RoutingUI of routes built from the machines
 * whose tooling passes OK(). SetPart is the entry point: it moves change subscriptions from the
 * previous SimPart to the new one, rebuilds the list and the route, and picks the mode. The ADD,
 * SELECT, FILTER and BACK commands, station clicks and the Left/Right keys move between the route
 * and the simulation. The chosen machine is kept in the static sMachine, which all instances
 * share.
 */
using Dradetor.Controls;
using PX = Dradetor.PX;
using FBrush = Dradetor.FBrush;
using C = Dradetor.ECmd;
using EToolError = Dradetor.E;

namespace Dradetor;

/// <summary>
/// Details on an item listed in <see cref="OrdersPage"/>, including its order data,
/// the feasible machine routes and the tooling status on each machine.
/// </summary>
[PStatic]
internal class PartDetails : ItemDetails
{
    public PartDetails(ItemsPanel owner)
        : base(owner)
    {
        mShowsThumbnail = true;
    }

    public override void Refresh()
    {
        // The current part is re-applied through SetPart; nothing happens until a part has been
        // set.
        if (SimPart == null) return;

        SetPart(SimPart);
    }

    public override void Set(IVModel vm)
    {
        if (vm is PartVM pVM)
            SetPart(pVM);
    }

    public void SetPart(PartVM part)
    {
        Part nPart = part.Item;
        // Without a Part, BACK is issued and the view keeps its previous part.
        if (nPart == null)
        {
            PX.IssueCmd(ECmd.BACK);
            return;
        }

        base.Set(part);
        if (SimPart != null)
        {
            // Handlers are detached before switching. If the same VM is passed again, it ends with
            // one subscription per handler, not two.
            SimPart.PropertyChanged -= OnItemUpdated;
            SimPart.Toolings.ForEach(x => x.PropertyChanged -= OnToolingsUpdated);
        }
        mPart = nPart;
        SimPart = part;
        SimPart.PropertyChanged += OnItemUpdated;
        SimPart.Toolings.ForEach(x => x.PropertyChanged += OnToolingsUpdated);

        ShowThumbnail();
        SetTitle($"*{mPart.Name}*");

        // PopulateDetails fills feasMacs with each machine whose tooling passes OK(), and
        // Routing.GetFeasible builds the routes from them.
        List<Machine> feasMacs = [];
        PopulateDetails(feasMacs);


        // The old route's handler is detached so a replaced RoutingUI no longer fires
        // OnStationEvent.
        if (mRoute != null)
            mRoute.EventFired -= OnStationEvent;

        RoutingUI route = mRoute = new RoutingUI(Routing.GetFeasible(feasMacs, nPart))
        { Focusable = false}.SetMargin(5, 0, 5, 0);
        route.EventFired += OnStationEvent;

        mContent.Child = route;
        route.Loaded += (a, c) =>
        {
            // mXform is static, so the fit is computed only for the first route laid out and is
            // reused by later routes and instances. A fitting matrix is made only when the route
            // is wider than the content area; its origin is then shifted back to 0,0 so the route
            // starts at the left edge. Otherwise the identity transform is used.
            if (mXform == null)
            {
                Rect rt = new(route.Measure(false));
                Rect rc = new(mContent.RenderSize);
                if (!rt.IsEmpty && !rc.IsEmpty && rt.Width > rc.Width)
                {
                    Matrix m = DwgUtils.ComputeViewMatrix(rt, rc, false);
                    // Shift to the left if too wide.
                    Point pos = m.Transform(new Point());
                    m.Translate(-pos.X, -pos.Y);
                    mXform = new MatrixTransform(m);
                }

                if (mXform == null)
                    mXform = new MatrixTransform();
            }
            route.RenderTransform = mXform;
            ZoomPanWidget.Attach(mContent, mXform, true);

        };

        // With the simulation open, it is remounted for the new part. Otherwise Mode becomes ADD
        // only when it is not already one of sCmds.
        if (IsSimOpen)
        {
            MountSim();
            Mode = ECmd.ADD;
        }
        else if(Machines.Length > 0 && !sCmds.Contains(Mode))
            Mode = ECmd.ADD;

        void ShowThumbnail()
        {
            // A checked-in part shows its stored thumbnail, and an empty result leaves mThumb as
            // it was. Any other state draws the part with PartDrawing.
            if (mPart.StateID == (S)EDocState.CheckedIn)
            {
                byte[] bytes = DB.GetThumbnail(mPart);
                if (bytes.IsNull())
                    return;
                BitmapSource bmp = UI.LoadBitmapFromStream(new MemoryStream(bytes));
                mThumb.Child = new System.Windows.Controls.Image
                {
                    Width = PX.StdThumbSize.X,
                    Height = PX.StdThumbSize.Y,
                    Stretch = Stretch.Uniform,
                    Source = bmp,
                };
            }
            else
                mThumb.Child = new PartDrawing(mPart);
        }
    }

    internal void HighlightItems(IEnumerable<Guid> items, IChoiceContext ctx)
    {
        // Highlighting applies only when the pane currently holds a DorlaNiaDwg.
        if (mPane.Child is not DorlaNiaDwg pane) return;
        pane.Highlight(items, ctx);
    }

    private static MatrixTransform mXform;

    protected void OnToolingsUpdated(object sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes trigger a rebuild, delayed by 10 via Act.Delay. RefreshDetails
        // passes no machine list, so the route is left unchanged.
        if(e.PropertyName == "IsSelected")
            Act.Delay(RefreshDetails, 10);
    }

    protected override void OnInitialized(EventArgs e)
    {
        base.OnInitialized(e);
        // Commands are mounted with NONE at init, then again with the current Mode on Loaded
        // unless they are already mounted.
        MountCmds(sCmds, ECmd.NONE);
        Loaded += (a, c) =>
        {
            if (!mCmdMounted)
                MountCmds(sCmds, Mode);
        };
    }

    private void RefreshDetails() 
    {
        PopulateDetails();
    }

    private void PopulateDetails(IList<Machine> macs = null)
    {
        // The list is cleared and rebuilt from scratch on each call.
        mKVP.Clear();
        short prec = PX.Env.UIDecimals;
        mKVP.Add(Str.Part, mPart.Name);

        if (SimPart.JobItem != null)
        {
            mKVP.BeginGroup(Str.Orders);
            JobItem item = SimPart.JobItem;
            var orderName = $"OR{item.OrderID}";
            // For the order job the title shows the order name, for example OrderID 42 gives
            // `OR42`. Other jobs show the job ref and the PO number.
            var orderRef = item.JobID == Job.OrderID ? $"`{orderName}`" : $"{SimPart.Job.JobRef}, `{item.PONumber}`";
            SetTitle($"*{item.PartName}*  {orderRef}");
            if (!item.Customer.IsBlank())
                mKVP.Add(Str.Client, item.Customer.XL());
            if (!item.PONumber.IsBlank())
                mKVP.Add(Str.ClientRef, item.PONumber.XL());
            if (item.OrderID > 0)
                mKVP.Add(Str.Order, orderName);
            mKVP.Add(Str.Due, UI.MakeDueText(item.DueDate).Text.XL());
            mKVP.Add(Str.Qty, item.Qty);
            mKVP.Add(Str.Priority, item.Priority.XL());
        }
        mKVP.BeginGroup(Str.Workpiece);
        mKVP.Add(Str.Author, mPart.AuthorName);
        if (!mPart.Customer.IsBlank())
            mKVP.Add(Str.Client, mPart.Customer);
        mKVP.Add(Str.LastEdited, mPart.TSModified.TSToDT().XL());
        string mat = mPart.Material;
        if (string.IsNullOrEmpty(mat))
            mat = "-";
        mKVP.Add(Str.Material, mat);
        mKVP.Add(Str.Thickness, mPart.Thickness.ToSWithUnit(prec: prec));
        if (!mPart.RM.IsBlank())
            mKVP.Add(Str.Rmtl, mPart.RM);
        if (mPart.Grain != 0)
            mKVP.Add(Str.Grain, mPart.Grain.XL());
        if (!mPart.DwgMaterial.IsBlank())
            mKVP.Add(Str.DwgMaterial, mPart.DwgMaterial);
        mKVP.Add(Str.Feasible, UI.GetConverter(ESemantics.YesNo).Convert(mPart.Feasible));
        // The row is added only when LegacyPart is true, so its value is always DerivedTrue.
        if (mPart.LegacyPart)
            mKVP.Add(Str.Derived, (mPart.LegacyPart ? Str.DerivedTrue : Str.Derived0).XL());
        if (mPart.CanTwinline)
            mKVP.Add(Str.Twinline, Str.DerivedTrue);
        if (mPart.UserEdited)
            mKVP.Add(Str.IsUserEdited, Str.DerivedTrue);
        mKVP.Add(Str.Size2D, mPart.Size2D.ToUnitS(prec));
        mKVP.Add(Str.Size3D, mPart.Size3D.ToUnitS(prec));
        int bends = mPart.BendCount;
        if (bends > 0)
        {
            mKVP.Add(Str.BendCount, bends);
            mKVP.Add(Str.BendLength, mPart.BendLength.ToSWithUnit(prec: prec));
            mKVP.Add(Str.MaxBend, mPart.LongestBend.ToSWithUnit(prec: prec));
        }

        if (mPart.FormCount > 0)
        {
            // One blank garnish is not counted, and the count is shown only above 1. For example,
            // FormCount 3 with garnishes "A", "", "B" gives garCount 2 and the text "3 (2)".
            int garCount = mPart.Garnishes?.Count ?? 0;
            if (garCount > 0)
            {
                if (mPart.Garnishes.Any(x => x.IsBlank()))
                    garCount--;
            }
            string fc = mPart.FormCount.ToString();
            if (garCount > 1)
                fc += $" ({garCount})";
            mKVP.Add(Str.FormCount, fc);
        }

        mKVP.Add(Str.Weight, ((double)mPart.Weight).ToWtUnitS(prec));

        if (!mPart.MiscFields.IsBlank())
        {
            mKVP.BeginGroup(Str.MiscFields);
            foreach (var kvp in mPart.MiscFields)
            {
                mKVP.Add(kvp.Key, kvp.Value, 80);
            }
        }
        if (SimPart != null)
            mKVP.AddWorksteps([SimPart]);
        // There is one group per technology, over the available machines in StdOrderBy order. A
        // machine header is drawn in the selection brush when the part's tooling for it is
        // selected.
        foreach (var gMac in Machine.Available.StdOrderBy().GroupBy(x => x.Tech))
        {
            ETech gTech = gMac.First().Tech;
            mKVP.BeginGroup(gTech);

            foreach (Machine mac in gMac)
            {
                ToolingVM tool = SimPart?.Toolings.FirstOrDefault(x => x.Machine.ID == mac.ID);
                mKVP.CurFgrd = tool?.IsSelected == true ? FBrush.DarkSelectionBrush : null;
                mKVP.AddHeader(mac.Name);
               
                Tooling t = tool?.Item;
                if (t != null)
                {
                    // macs is non-null only when called from SetPart, where it collects the
                    // machines for the route.
                    if (macs != null && t.OK())
                        macs.Add(mac);

                    // NOT_LICENSED replaces the status and is not repeated as an error row. Any
                    // other non-zero code adds an Error row.
                    string status = t.ErrorCode == EToolError.NOT_LICENSED ?
                       t.ErrorCode.XL() : t.Status.XL();
                    mKVP.Add(Str.Status, status);
                    if (t.ErrorCode is not (0 or EToolError.NOT_LICENSED))
                    {
                        mKVP.Add(Str.Error.XL(), t.ErrorCode.XL());
                    }
                    if (!t.AuthorName.IsBlank())
                        mKVP.Add(Str.Author, t.AuthorName);
                    if (t.UserEdited)
                        mKVP.Add(Str.IsUserEdited, Str.DerivedTrue.XL());
                    if (t.TSModified > 0)
                        mKVP.Add(Str.LastEdited, t.TSModified.TSToDT().XL());
                    if (t.ProgNo > 0)
                        mKVP.Add(Str.ProgID, t.ProgNo);
                    // Fold and Bend toolings are cast to BendTooling, and Setups is shown only for
                    // Bend. continue skips the cut section for these.
                    if (gTech is ETech.Fold or ETech.Bend)
                    {
                        BendTooling bt = t as BendTooling;
                        mKVP.Add(Str.Bends, bt.Ops);
                        if (gTech == ETech.Bend)
                            mKVP.Add(Str.Setups, bt.Setups);
                        if (bt.Size2D != null)
                            mKVP.Add(Str.Size2D, bt.Size2D?.ToUnitS(prec));
                        if (bt.Size3D != null)
                            mKVP.Add(Str.Size3D, bt.Size3D?.ToUnitS(prec));
                        continue;
                    }
                    if (t is CutTooling ct)
                    {
                        // The checks use HasFlag, so a technology with both Punch and Laser flags
                        // lists both sections.
                        if (gTech.HasFlag(ETech.Punch))
                        {
                            mKVP.Add(Str.HitCount, ct.HitCount);
                            if (!ct.Turret.IsBlank())
                                mKVP.Add(EGTag.Turret, ct.Turret);
                        }
                        if (gTech.HasFlag(ETech.Laser))
                        {
                            mKVP.Add(Str.CutLength, ct.CutLength.ToSWithUnit(prec: -1));
                            if (!ct.LTTPage.IsBlank())
                                mKVP.Add(Str.LTT, ct.LTTPage);
                            if (ct.PierceCount > 0)
                                mKVP.Add(Str.Pierces, ct.PierceCount);
                        }
                        if (!ct.CAMProp.IsBlank())
                            mKVP.Add(EGTag.CAMProp, ct.CAMProp);
                        mKVP.Add(Str.EstCutTime, UI.GetConverter(ESemantics.Duration).Convert(Math.Round(ct.EstimatedTime)));
                        int wj1 = ct.WJInner, wj2 = ct.WJOuter;

                        // Leads are summed. For example, inner 2 and outer 3 give "5 [outer: 3,
                        // inner: 2]".
                        if (wj1 > 0 || wj2 > 0)
                            mKVP.Add(Str.Leads, $"{wj1 + wj2} [outer: {wj2}, inner: {wj1}]");
                    }
                }
            }
            // The highlight is reset so the next group's header starts unhighlighted.
            mKVP.CurFgrd = null;
        }
    }

    private static readonly ECmd[] sCmds = [ECmd.SELECT, C.ADD, C.FILTER, C.BACK];

    private PartVM mSimPart;
    public PartVM SimPart
    {
        get => mSimPart;
        // Assigning SimPart also makes it Hub.Active.
        private set => Hub.Active = mSimPart = value;
    }

    protected override bool OnCommand(ECmd cmd, object[] args)
    {
        if (!IsLoaded)
            return false;
        switch (cmd)
        {
            // With the simulation open, ADD closes it. Otherwise a second ADD while already in ADD
            // mode opens it. Mode stays ADD either way.
            case C.ADD:
                if (IsSimOpen)
                    MountSim(false);
                else if (Mode == cmd)
                    MountSim();
                Mode = cmd;
                return true;
            case C.SELECT:
                // SELECT edits the part, or, with the simulation open, the tooling for sMachine if
                // the part has one.
                IWorkItem item = mPart;
                IVModel model = VM;
                if (IsSimOpen)
                {
                    ToolingVM t = SimPart.Toolings.FirstOrDefault(x => x.Machine == sMachine);
                    if (t != null)
                    {
                        model = t;
                        item = t.Item;
                    }
                }
                if (item != null)
                    FSMExtensions.Apply(T.EDIT, item, model);
                return true;
            case C.BACK:
                // BACK is consumed only to close an open simulation; otherwise false lets the
                // command pass on.
                if (IsSimOpen)
                {
                    MountSim(false);
                    return true;
                }
                break;
            case C.FILTER:
                MountSim(false);
                Mode = cmd;
                return true;
        }
        return false;
    }

    protected override void MountSim(bool iMount = true)
    {
        if (iMount)
        {
            // The simulation VM is created only if none exists, then bound to the shared sMachine.
            SimPart ??= new PartVM(mPart);
            SimPart.Machine = sMachine;
        }
        base.MountSim(iMount);
    }

    [Shortcut(Key.Right)]
    [Shortcut(Key.Left)]
    private bool OnRouteNavigationKey(ShortcutKey K)
    {
        if(IsSimOpen)
        {
            // Cycling runs through Machines, which includes the leading null entry.
            sMachine = Machines.NextOrDefault(sMachine, K.Key == Key.Left ? -1 : 1);
            MountSim();
            return true;
        }
        if (mRoute == null || mRoute.Count == 0) return false;
        if (mRoute.SelectedRoute < 0)
            mRoute.SelectedRoute = 0;
        // The index wraps in both directions. For example, with Count 3 and route 0 selected, Left
        // gives (0+3-1)%3 = 2.
        mRoute.SelectedRoute = (mRoute.SelectedRoute + mRoute.Count + (K.Key == Key.Left ? -1 : 1)) % mRoute.Count;
        return true;
    }

    private bool OnStationEvent(RoutingUI.EEvent ev, string stnid)
    {

        // A non-numeric or zero station id leaves macid at 0, so sMachine becomes null.
        int.TryParse(stnid, out int macid);
        Machine mac = null;
        if (macid > 0) 
            mac = Machine.Available.FirstOrDefault(x => x.ID == macid);

        sMachine = mac;

        if (ev == RoutingUI.EEvent.StnDoubleClicked)
        {
            // On a double click, ADD mode mounts the simulation for that machine and SELECT mode
            // opens the part on it.
            switch (Mode)
            {
                case C.ADD:
                    MountSim();
                    break;
                case C.SELECT:
                    PartUtils.Open(mPart, mac);
                    break;
            }
            return true;
        }

        if(ev == RoutingUI.EEvent.StnClicked && SimPart != null)
        {
            // A single click selects the part's tooling for the clicked machine, or null if there
            // is none.
            Hub.SetSelection(SimPart.Toolings.FirstOrDefault(x => x.Machine == mac));
            return true;
        }
        return false;
            
    }

    Part mPart;
    RoutingUI mRoute;
    private static Machine sMachine;
    /// <summary>
    /// The null entry first in Machines lets navigation reach a state with no machine.
    /// </summary>
    private Machine[] Machines = Machine.Available.StdOrderBy().Prepend(null).ToArray();
}
