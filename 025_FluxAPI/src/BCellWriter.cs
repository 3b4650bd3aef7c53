/*
 * Converts the cell configuration captured from `bt.Q.Cell` into immutable record arrays: areas,
 * actions, grip frames, layers, piles, stacks and suction mounts. Several of these use matching
 * numbering: piles point into the action list by position, and layer and pile numbers are counted
 * the same way. `SuctionMounts` also fills `mSuctionGroups` as a side effect, so that field holds
 * data only after the getter has run. `Layers` and `Stacks` read `SeparatorInfo`, and
 * `CoordSystems` reads `Waypoints` first. Getters that cast `mCell` to `BM5000Tech` throw
 * `InvalidCastException` for any other cell type.
 */
using System.Collections.Immutable;
using Flux.BNC;

// The cell writer works on the engine's cell types, so it lives beside the cell model in Flux.BNC.
namespace Flux.BNC
{
    internal partial class BCellWriter(Flux.API.BendTech bt)
    {
        public void PrepareForCode() => mCell.PrepareForCode();

        /// <summary>
        /// Builds up to three areas in order: slot 1 is the pickup shelf, slot 2 is the first
        /// deposit shelf, and slot 3 is the first component carrying a separator sheet. A slot
        /// whose item is neither a pallet nor a dispenser adds nothing.
        /// </summary>
        public ImmutableArray<Area> Areas
        {
            get
            {
                List<Area> retval = [];
                BM5000Tech bm = (BM5000Tech)mCell;
                for (int i = 1; i <= 3; i++)
                {
                    int ncomp = bm.CSArea1;
                    BCComponent? comp = mCell.Pickup.Shelf;
                    if (i == 2)
                    {
                        // Assumes the cell has at least one deposit; indexing fails otherwise.
                        comp = mCell.Deposits[0].Shelf;
                        ncomp = bm.CSArea2;
                    }
                    if (i == 3)
                    {
                        // When no component has a separator sheet, `comp` is null, both type
                        // checks fail and slot 3 is left out.
                        comp = mCell.Components.FirstOrDefault(a => a.HasSeparatorSheet);
                        ncomp = bm.CSAreaSep;
                    }
                    BPallet? pal = comp?.Item as BPallet;
                    if (pal != null)
                    {
                        float sx = pal.Floor.Width;
                        float sy = pal.Floor.Height;
                        // A turned pallet swaps its floor extents, so a 1200 by 800 floor is
                        // reported as 800 by 1200.
                        if (comp!.IsTurned90)
                        {
                            float xtmp = sx;
                            sx = sy;
                            sy = xtmp;
                        }
                        // Type codes: a conveyor pallet gets 4 in any slot, a slot-3 pallet gets 6
                        // and any other pallet gets 2. A slot-3 pallet is also reported with index
                        // 1 rather than 3.
                        int type = pal.IsConveyor ? 4 : i == 3 ? 6 : 2;
                        retval.Add(new Area(type, i == 3 ? 1 : i, ncomp, new Size3(sx, sy, pal.FloorHeightNC), pal.StackHeight, pal.Payload));
                    }
                    BDispenser? dsp = comp?.Item as BDispenser;
                    if (dsp != null)
                    {
                        // Dispenser areas use constant dimensions, stack height and payload,
                        // whatever the component holds.
                        Size3 size = new(1124, 818, 1272.3);
                        // Unlike pallets, a dispenser in slot 3 keeps index 3 and takes the
                        // `CSArea2` count.
                        retval.Add(new Area(5, i, i == 1 ? bm.CSArea1 : bm.CSArea2, size, 200, 100));
                    }
                }
                return retval.ToIArray();
            }
        }

        public ImmutableArray<CoordSys> CoordSystems
        {
            get
            {
                // The `Waypoints` getter is run and its result thrown away, so any work that
                // getter does happens before the coordinate systems are read.
                _ = Waypoints;
                return ((BM5000Tech)mCell).CoordSystems.ToIArray();
            }
        }

        public int CSToolStn => ((BM5000Tech)mCell).CSToolStn;

        public ImmutableArray<DriveAction> Actions
        {
            get
            {
                List<DriveAction> retval = [];
                // Regrip is needed with a jaw gripper or a light-table pickup, and it changes the
                // code of the first load action from 1 to 2.
                bool regrip = mCell.Gripper is BJawGrip || mCell.Pickup.UseLightTable;

                retval.Add(new DriveAction("LOAD_SHEET_001", regrip ? 2 : 1));
                // For example, a cup gripper without a light table and with three deposits gives
                // LOAD_SHEET_001 (1), LOAD_SHEET_002 (2) and UNLOAD_SHEET_001 to 003 (3). With a
                // separator, LOAD_LAYER_003 (5) and UNLOAD_SHEET_004 (6) follow.
                if (mCell.Gripper is not BJawGrip)
                {
                    if (mCell.Pickup.UseLightTable)
                        retval.Add(new DriveAction("TRANSMITTED_LIGHT_001", 4));
                    else
                        retval.Add(new DriveAction("LOAD_SHEET_002", 2));
                }
                for (int i = 1; i <= mCell.Deposits.Count; i++)
                    retval.Add(new DriveAction($"UNLOAD_SHEET_{i:000}", 3));
                if (mCell.DPlan.UsesSeparator)
                {
                    retval.Add(new DriveAction("LOAD_LAYER_003", 5));
                    retval.Add(new DriveAction($"UNLOAD_SHEET_{mCell.Deposits.Count + 1:000}", 6));
                }
                return retval.ToIArray();
            }
        }

        /// <summary>
        /// Gives 0 when the gripper is not a jaw gripper; the same fallback applies to the profile
        /// slide below.
        /// </summary>
        public double DXJawGripper => (mCell.Gripper as BJawGrip)?.SledRange.Max ?? 0;

        public double DYProfileGripper => (mCell.Gripper as BProfileGrip)?.YSlide.Max ?? 0;

        public bool FixedNeckJaw => mCell.Gripper is BJawGrip jw && jw.IsNeckFixed;

        public bool UsingGripperS => mCell.Gripper is BGripperS;

        public ImmutableArray<GripFrame> GripFrames
        {
            get
            {
                BM5000Tech bm = (BM5000Tech)mCell;
                List<GripFrame> retval = [];
                // Emits the left and right regrip station frames first, then the gripper's own
                // frames.
                for (int i = 0; i < 2; i++)
                {
                    int nstn = mCell.RegripStnId + i;

                    // Configured regrip stations override the default ids. A side with no
                    // configured station keeps its default id.
                    if (i < mCell.RegripStns.Length)
                        nstn = mCell.RegripStns[i].Item.Id;
                    BRegripStn rss = BRegripStn.SafeGet(nstn);
                    // Configured stations are matched by position here, so the first configured
                    // station feeds side L. `SuctionMounts` instead matches them by their `Right`
                    // flag.
                    IReadOnlyList<double> args = i < mCell.RegripStns.Length ? mCell.RegripStns[i].Args : rss.DefaultArgs;

                    int nbar = 0;
                    // Counts the arms whose third `GetArm` value is not 2 and reports that count
                    // as the frame's bar count.
                    for (int j = 0; j < rss.YPins.Length; j++)
                        if (rss.GetArm(args, j).Item3 != 2)
                            nbar++;
                    retval.Add(new GripFrame(rss.Name, "LR"[i], 0, rss.Size, 0, rss.TPickup, rss.TReleaseNoVacuum, rss.TReleaseNoStop, 0, nbar));
                }

                // If `Pickup` is null, a null config name is passed on.
                if (mCell.Gripper is BCupGrip grp)
                    retval.AddRange(grp.GetGripFrames(bm.CSGripper, mCell.Pickup?.GripConfig.Name));
                else if (mCell.Gripper is BJawGrip jw)
                    retval.Add(new GripFrame(jw.Name, 'J', jw.Weight, Size3.Zero, 0, 0, 0, 0, bm.CSGripper, 1));
                return retval.ToIArray();
            }
        }

        public ImmutableArray<Layer> Layers
        {
            get
            {
                List<Layer> ls = [];

                Vector3 xfm = Vector3.Zero;
                // Layer 1 is the fixed pickup layer. From here on, `ptn` hands out consecutive
                // part ids starting at 2.
                ls.Add(new Layer(1, 1, 1, xfm, 1, [1]));

                BDepositPlan dp = mCell.DPlan;
                BCDeposit dep0 = mCell.Deposits[0];
                // Separator layers sit at the top of each pitch, one separator thickness below the
                // next level. When no separator is used, `SeparatorInfo.Size` is zero.
                Vector3 sepxfm = new(0, 0, dp.Pitch.Z - SeparatorInfo.Size.Z);
                int ptn = 1;
                int nlay = 0;
                List<int> pcs = [];
                List<int> seps = [];

                // Manual plans emit one layer per deposit per Z level, each raised by `Pitch.Z`
                // times the level index.
                if (dp.IsManual)
                {
                    for (int i = 0; i < dp.Qty.Z; i++)
                        foreach (BCDeposit dep in mCell.Deposits)
                        {
                            pcs.Clear();
                            for (int j = 0; j < dp.CPartsPerLayer(dep.NDeposit); j++)
                                pcs.Add(++ptn);
                            ls.Add(new Layer(++nlay, dp.Qty.Y, dp.Qty.X, new(xfm.X, xfm.Y, dp.Pitch.Z * i), 2, pcs));
                        }
                }
                else if (dp.IsInclinedPair)
                {
                    // Inclined pairs emit `Qty.Y` layers of two parts each, stepped along Y by
                    // `Pitch.Y`.
                    for (int i = 0; i < dp.Qty.Y; i++)
                    {
                        pcs.Clear();
                        for (int j = 0; j < 2; j++)
                            pcs.Add(++ptn);
                        ls.Add(new Layer(++nlay, 2, 1, new(xfm.X, dp.Pitch.Y * i, xfm.Z), 2, pcs));
                    }
                }
                else
                {
                    // For example, with `Qty.Z` of 2, one part, three parts per layer and a
                    // non-density separator, the parts get ids 2 to 4 and the separator 5, then
                    // parts 6 to 8 and separator 9. The closing separator layer gets id 10.
                    for (int i = 0; i < dp.Qty.Z; i++)
                    {
                        // In density mode every part is followed by its own separator id, and the
                        // separator layer repeats the part grid.
                        bool sepdens = dp.UsesSeparator && dep0.SeparatorInfo.Mode == BSeparatorInfo.EMode.AsDensity;
                        for (int j = 0; j < (dp.TwoParts ? 2 : 1); j++)
                        {
                            pcs.Clear();
                            seps.Clear();
                            for (int k = 0; k < dp.CPartsPerLayer(j); k++)
                            {
                                pcs.Add(++ptn);
                                if (sepdens)
                                    seps.Add(++ptn);
                            }
                            int yqty = dp.Qty.Y;
                            int xqty = dp.Qty.X;
                            // Weave multiplies the Y count for the first part and the X count for
                            // the second.
                            if (dp.IsWeave)
                            {
                                if (j == 0)
                                    yqty *= dp.WeaveN;
                                else
                                    xqty *= dp.WeaveN;
                            }
                            if (dp.UsesSeparator && !sepdens)
                                seps.Add(++ptn);
                            ls.Add(new Layer(++nlay, yqty, xqty, xfm, 2, pcs));
                            // With two parts, each part layer advances Z by half a pitch, so both
                            // parts share one pitch.
                            xfm.Z += dp.Pitch.Z / (dp.TwoParts ? 2 : 1);

                            if (seps.Count > 0)
                            {
                                if (sepdens)
                                    ls.Add(new Layer(++nlay, yqty, xqty, sepxfm, 2, seps));
                                else
                                    ls.Add(new Layer(++nlay, 1, 1, sepxfm, 2, seps));
                                sepxfm.Z += dp.Pitch.Z / (dp.TwoParts ? 2 : 1);
                            }
                        }
                    }
                }
                // A final layer of type 3 holds one more separator id. Its layer number is 1, not
                // the next `nlay`.
                if (dp.UsesSeparator)
                    ls.Add(new Layer(1, 1, 1, Vector3.Zero, 3, [++ptn]));
                return ls.ToIArray();
            }
        }

        public ImmutableArray<Pile> Piles
        {
            get
            {
                List<Pile> ret = [];

                // The first pile references actions 1 and 2, or only action 1 for a jaw gripper.
                // This matches the one or two load actions emitted by `Actions`.
                int[] pcel = [1, 2];
                if (mCell.Gripper is BJawGrip)
                    pcel = [1];
                ret.Add(new(1, 1, 1, 1, new Vector3(), pcel));
                // `ncel` is the position of the first unload action, so deposit `nitm` maps to
                // `ncel + nitm`. With two load actions, deposit 0 maps to action 3,
                // UNLOAD_SHEET_001.
                int ncel = pcel.Length + 1;
                int itmej = 1;
                int prtpt = 0;
                BDepositPlan dp = mCell.DPlan;
                // Plans that combine a separator with two parts are not supported and throw.
                if (dp.UsesSeparator && dp.TwoParts)
                    throw new NotImplementedException();
                int lasslay = -1, lasmz = -1;
                foreach (BDepositPlan.Item it in dp.Enum())
                {
                    int nitm = it.NDeposit;
                    if (nitm < 0)
                        throw new NotImplementedException();
                    if (dp.ByPile)
                    {
                        prtpt = it.NOverall + 1;
                        // For example, Matrix.Z 1, two parts and deposit 1 give layer 1*2+1+2 = 5.
                        // The +2 skips the pickup layer and makes the count 1-based.
                        itmej = it.Matrix.Z * (dp.IsManual ? dp.Parts.Count : dp.TwoParts ? 2 : 1) + nitm + 2;
                    }
                    else if (dp.IsInclinedPair)
                    {
                        itmej = it.Matrix.Y + 2;
                        prtpt = it.NDeposit + 1;
                    }
                    else
                    {
                        // In other plans the layer number goes up whenever the deposit or the Z
                        // level changes from the previous item.
                        if (lasslay != nitm || lasmz != it.Matrix.Z)
                            itmej++;
                        prtpt++;
                    }
                    // Row and column are the matrix index plus the weave offset, made 1-based.
                    ret.Add(new(prtpt, it.Matrix.Y + it.NWeave.Y + 1, it.Matrix.X + it.NWeave.X + 1, itmej, it.Shift, [ncel + nitm]));
                    if (dp.UsesSeparator)
                    {
                        BSeparatorInfo sepnfo = mCell.Deposits[nitm].SeparatorInfo;
                        // A separator pile is added after the last item of a layer, or after every
                        // item in density mode. It refers to the next layer.
                        if (it.LastInLayer || sepnfo.Mode == BSeparatorInfo.EMode.AsDensity)
                        {
                            Vector3 shf = it.Shift;
                            if (sepnfo.Mode == BSeparatorInfo.EMode.XY)
                            {
                                // In XY mode the separator shift is the part's stagger scaled by
                                // the Z level, keeping the item's Z shift.
                                BDepositPlan.Part prt = dp.Parts[it.NDeposit];
                                Vector2 stg = prt.Stagger * it.Matrix.Z;
                                shf = new(stg.X, stg.Y, it.Shift.Z);
                            }
                            ret.Add(new(1, 1, 1, itmej + 1, shf, [5]));
                            // After a layer's separator, the layer number skips past the separator
                            // layer.
                            if (it.LastInLayer)
                                itmej++;
                        }
                    }
                    // Part positions restart at each new layer, except for inclined pairs, which
                    // take theirs from the deposit index.
                    if (!dp.IsInclinedPair && it.LastInLayer)
                        prtpt = 0;
                    lasslay = nitm;
                    lasmz = it.Matrix.Z;
                }
                if (mCell.DPlan.UsesSeparator)
                    ret.Add(new(1, 1, 1, ++itmej, new(), [4]));
                return ret.ToIArray();
            }
        }

        public ImmutableArray<Recog> Recogs => mCell.Recogs;

        public double[] RegripStnPos
        {
            get
            {
                List<double> xpos = [];
                // Shifts station home positions and per-regrip station positions into NC X
                // coordinates by adding the machine's X centre.
                xpos.AddRange(mCell.RegripStnHome.Select(a => a + mTech.Machine.NCXCenter));
                foreach (BCRegrip rg in mCell.Regrips.Where(a => a.UsesStation))
                    xpos.AddM(rg.RegripStnPos.Select(a => a + mTech.Machine.NCXCenter));
                return [.. xpos];
            }
        }

        public string RobotCode => mCell.RobotCode;

        public (Size3 Size, string Name, Size3 RSize) SeparatorInfo
        {
            get
            {
                if (mCell.DPlan.UsesSeparator)
                {
                    // Uses the first deposit that has separator info. With no info or no sheet,
                    // the result is a zero size, an empty name and a zero rotated size.
                    BSeparatorInfo nfo = mCell.Deposits.Select(a => a.SeparatorInfo).NonNull().FirstOrDefault()!;
                    BSeparator? sheet = nfo?.Sheet;
                    if (sheet != null)
                    {
                        double depxsz = sheet.Size.X;
                        double depysz = sheet.Size.Y;
                        Size3 sz = new(depxsz, depysz, sheet.Thickness);
                        // `RSize` is the sheet footprint rotated by the pick angle. `Stacks` tests
                        // its X to decide whether to add a separator stack.
                        Size2 rsz = new Size2(depxsz, depysz).Rotate(nfo!.PickAngle);
                        return (sz, sheet.Name, new(rsz.X, rsz.Y, sheet.Thickness));
                    }
                }
                return (Size3.Zero, "", Size3.Zero);
            }
        }

        public ImmutableArray<Stack> Stacks
        {
            get
            {
                BM5000Tech bm = (BM5000Tech)mCell;
                List<Stack> ret = [];
                BCPickup pk = mCell.Pickup;
                // The pickup stack size is the bounding box of the flat mesh under the part rest
                // transform multiplied by the shelf transform.
                Matrix3 xfm = pk.PartRestXfm * pk.Shelf.Xfm;
                Size3 sz = mCell.Tech.Model.FlatMesh.GetBound(xfm).Size;
                // Area ids are the configured area numbers plus one, and a dispenser shelf gives
                // type 5.
                ret.Add(new(true, pk.Shelf.Item is BDispenser ? 5 : 3, bm.CSArea1 + 1, sz, 1, 1));

                BDepositPlan dp = mCell.DPlan;
                sz = new Bound3(mCell.Deposits.Select(a => a.DepositBound)).Size;
                // For example, `Qty.Z` of 4 with two parts gives 8 stack items. Manual plans use
                // deposits times `Qty.Z`, inclined pairs use `Qty.Y`, and a separator adds one per
                // Z level, so 8 becomes 12.
                int qty = dp.Qty.Z * (dp.TwoParts ? 2 : 1);
                if (dp.IsManual)
                    qty = mCell.Deposits.Count * dp.Qty.Z;
                if (dp.IsInclinedPair)
                    qty = dp.Qty.Y;
                if (dp.UsesSeparator)
                    qty += dp.Qty.Z;
                int atyp1 = dp.IsBasket ? 2 : 3;
                ret.Add(new(false, atyp1, bm.CSArea2 + 1, sz, qty, 1));

                sz = SeparatorInfo.RSize;
                if (!sz.X.IsZero())
                    ret.Add(new(true, 3, bm.CSAreaSep + 1, sz, 1, 2));
                return ret.ToIArray();
            }
        }

        /// <summary>
        /// Filled only by the `SuctionMounts` getter and stays default until that getter runs.
        /// </summary>
        ImmutableArray<SuctionGroup> mSuctionGroups;

        public ImmutableArray<SuctionMount> SuctionMounts
        {
            get
            {
                List<SuctionMount> retval = [];
                List<SuctionGroup> groups = [];
                int nBase = 1;

                for (int i = 0; i < 2; i++)
                {
                    BRegripStn rss = BRegripStn.Get(mCell.RegripStnId + i);
                    double[] args = [];
                    // The configured station for this side is found by its `Right` flag. When
                    // there is none, the default id and default args are used.
                    BCComponent? comp = mCell.RegripStns.Where(a => ((BRegripStn)a.Item).Right == (i == 1)).FirstOrDefault();
                    if (comp != null)
                    {
                        rss = (BRegripStn)comp.Item;
                        args = comp.Args;
                    }
                    if (args.IsBlank())
                        args = [.. rss.DefaultArgs];

                    string typ = comp != null ? comp.CupTypes[0] : rss.CupType;
                    // Cup type numbers are 1-based positions in `SuctionCups`. A type missing from
                    // that list becomes 0.
                    int ncupt = SuctionCups.IndexOf(BSuctionCup.SafeGet(typ)) + 1;
                    int ncup = 0;
                    for (int j = 0; j < rss.YPins.Length; j++)
                    {
                        Point2 xy = rss.GetArmPos(args, j);
                        // Nil arm positions are skipped. Kept positions are moved by the station's
                        // install Y so they become relative to the install point.
                        if (!xy.IsNil)
                        {
                            xy = xy.Move(0, -rss.InstallPt.Y);
                            retval.Add(new(ncupt, xy, 1));
                            ncup++;
                        }
                    }
                    // Each group numbers its side's cups from `nBase`, and `nBase` then advances.
                    // For example, four left cups make the right side start at 5.
                    groups.Add(new SuctionGroup("LR"[i], 1, ncup.Generate().Select(a => a + nBase)));
                    nBase += ncup;
                }

                if (mCell.Gripper is BCupGrip grp)
                {
                    retval.AddRange(grp.GetSuctionMounts((BCupGripConfig)mCell.Pickup.GripConfig, SuctionCups));
                    groups.AddRange(grp.GetSuctionGroups(nBase));
                    nBase += grp.NCups;
                }
                else if (mCell.Gripper is BJawGrip)
                {
                    // A jaw gripper is modelled as a single mount at the origin with its own
                    // one-member group `G`.
                    retval.Add(new(2, Point2.Zero, 6));
                    groups.Add(new('G', 1, [nBase]));
                }
                mSuctionGroups = groups.ToIArray();
                return retval.ToIArray();
            }
        }

        /// <summary>
        /// Captured once at construction, so later changes to `bt.Q.Cell` are not seen.
        /// </summary>
        BCellTech mCell = bt.Q.Cell;
        Flux.API.BendTech mTech = bt;
        ImmutableArray<BSuctionCup> mCups;

        /// <summary>
        /// A magnetic cup gripper uses a fixed 1.5, other cup grippers use their own value, and any
        /// other gripper gives 0.
        /// </summary>
        public float TSeparation =>
            mCell.Gripper is BCupGrip grp ? (grp.Magnetic ? 1.5f : grp.TSeparation) : 0;

        public bool UsesSeparator => mCell.DPlan.UsesSeparator;

        public ImmutableArray<BCPoint> Waypoints => mCell.Waypoints;

        /// <summary>
        /// Each side gives an empty string when its shelf item is not a `BStorage`. The deposit
        /// side assumes at least one deposit exists.
        /// </summary>
        public (string Pickup, string Deposit) FABContainers => ((mCell.Pickup.Shelf.Item as BStorage)?.FABContainer ?? "",
            (mCell.Deposits[0].Shelf.Item as BStorage)?.FABContainer ?? "");

    }
}
