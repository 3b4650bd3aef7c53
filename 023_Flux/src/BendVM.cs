/*
 * Two view models for the bend setup view. BendMountVM draws a mounted bend tool. Normally it
 * draws the mesh and the profile outlines repeated at each split line, plus shadow points, excess
 * markers and mounting holes. In segment mode it draws the cached piece meshes with one piece
 * highlighted. It also rebuilds child groups for sensor disks, wings, spring hems and pneumatic
 * hems whenever the mount's properties change, and its Update methods move those children by
 * replacing their transforms. BendNoVM draws a numbered billboard label for each bend operation,
 * and clicking a label toggles that operation in the manual sequence stage before re-running
 * tooling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux
{
// Bend-related view model classes

//================================================================
//================================================================
//================================================================
//================================================================
public partial class BendMountVM : VModel, INotifyPropChanged
{
    // Public methods
    public BendMountVM(BendMount mount) : base(mount)
    {
        // Sensor disks are built only when a sensor pair exists; the other Regen methods check the
        // tool type themselves and return early.
        mMount = mount;
        if (mMount.SensorPair != null)
        {
            RegenSensors();
        }
        RegenWings();
        RegenSpringHems();
        RegenPneumaticHems();
    }

    void DrawSegments()
    {
        using var shading = new LuxShading(mShading);

        // Piece meshes are built lazily, shifted from each piece's mount point into this mount's
        // frame. The cache is cleared when Segment returns to -1 or the mesh changes.
        if (mSegMeshes == null)
        {
            mSegMeshes =
                mMount.GetSegmentMounts(false).Select(a => a.Mesh + (a.MountPt - mMount.MountPt)).ToList();
        }
        // Every mesh other than the selected one is drawn with the Hidden mood. When segment 0 is
        // selected, index 0 sets Selected itself, so the mood only needs setting up front for any
        // other index.
        if (mnSegment != 0)
        {
            Lux.Mood = EMood.Hidden;
        }
        for (int i = 0; i < mSegMeshes.Count; ++i)
        {
            if (i == mnSegment)
            {
                Lux.Mood = EMood.Selected;
            }
            Lux.DrawMesh(mSegMeshes[i]);
            if (i == mnSegment)
            {
                Lux.Mood = EMood.Hidden;
            }
        }
    }

    public override void Draw()
    {
        using var shading = new LuxShading(mShading);


        Lux.Layer = ELayer.BendMount;
        // Maps the 2D tool profile into the mount frame: a quarter turn about Y (reversed when
        // flipped), then a quarter turn about X.
        var mat = Matrix3.Rotation(EAxis.Y, mMount.IsFlipped ? -Math.PI/2 : Math.PI / 2);
        mat *= Matrix3.Rotation(EAxis.X, Math.PI / 2);

        // Any segment index other than -1 switches to segment mode and skips the outlines, split
        // lines, shadow and mounting holes.
        if (mnSegment != -1)
        {
            DrawSegments();
            DrawExcessMarkers(mat);
            return;
        }
        // When a pneumatic hem child exists on a die, the plain mesh is skipped.
        if (mPneumaticHemVM == null || mMount.Tool is not BDie)
        {
            Lux.DrawMesh(mMount.Mesh);
        }

        var pts = new List<List<Point3f>>();
        var lines = mMount.Tool.Shape;
        // With a moving part only the first outline is the fixed body; the others belong to the
        // child view models.
        if (mMount.HasMovingPart)
        {
            lines = new Pline[] { lines[0] };
        }
        foreach (var line in lines)
        {
            var pline = line.Discretize(BTool.TessErr);
            var ptsU = pline.Select(a => (Point3f)(a * mat)).ToList();
            pts.Add(ptsU);
        }

        if (mShading != EShading.Solid)
        {
            Lux.Layer = ELayer.BendToolSegments;
            // Each split line gets its own copy of every outline, shifted along X by that split's
            // offset.
            foreach (var dx in mMount.SplitLines)
            {
                var vx = new Vector3f(dx, 0, 0);
                pts.ForEach(pts =>
                            Lux.Draw(EDraw.Lines, pts.Select(a => a + vx).ToList()));
            }
            Lux.Layer = ELayer.Generic;

            //Shadow lines
            if (!mdxShadow.IsZero())
            {
                // The shadow is the mount's wire points shifted along X by the value set through
                // DXShadow.
                var vec = new Vector3f(mdxShadow, 0, 0);
                Lux.Draw(EDraw.Points, mMount.Mesh.GetWires().Select(a => a + vec));
            }
            
            DrawExcessMarkers(mat);
        }
        DrawMountingHoles();
    }

    void DrawMountingHoles()
    {
        // Holes are drawn only for blade-window tools, and blades use a smaller marker (0.8
        // instead of 1).
        if (!mMount.IsBladeWindowTool)
        {
            return;
        }
        var vx = mMount.Setup.GetXOverlappingMountingHoles();
        var cframe = new CoordSystem(Point3.Zero, Vector3.XAxis, Vector3.ZAxis);
        var clr = Lux.Color;
        double dz = 1;
        if (mMount.Tool.IsBlade)
        {
            dz = 0.8;
        }
        foreach (var pt in mMount.MountingHoles)
        {
            var @out = Color32.Yellow;
            // A hole turns dark green when its absolute X, the hole X plus the mount X, equals any
            // X returned for overlapping mounting holes; otherwise it stays yellow. The previous
            // draw colour is restored afterwards.
            if (vx.Any(p => (p).EQ(pt.X + mMount.MountPt.X)))
            {
                @out = Color32.DarkGreen;
            }
            Lux.Color = @out;
            cframe.Org = Geo.P3(pt.X, pt.Y, pt.Z );
            Lux.DrawMarker(EMarker2D.Circle1, cframe, dz, true);
        }
        Lux.Color = clr;
    }

    void DrawExcessMarkers(Matrix3 xfm)
    {
        if (!mMount.HasExcess)
        {
            return;
        }
        var cframe = new CoordSystem(Point3.Zero, Vector3.XAxis, Vector3.ZAxis);
        // Pieces are laid end to end from -Length/2. Each excess piece gets X markers at its
        // midpoint, one at the height of each of the first two transformed label points.
        var dx = -mMount.Length / 2;
        var labelPts = mMount.Tool.LabelPts.Select(a => a * xfm).ToArray();
        var clr = Lux.Color;
        Lux.Color = Color32.Yellow;
        for (int i = 0, iN = mMount.Pieces.Count; i < iN; ++i)
        {
            var piece = mMount.Pieces[i];
            var x2 = dx + piece.Length;
            if (piece.IsExcess)
            {
                for (int j = 0; j < 2; ++j)
                {
                    cframe.Org = Geo.P3((dx + x2) / 2, labelPts[j].Y, labelPts[j].Z);
                    Lux.DrawMarker(EMarker2D.X, cframe, 2, true);
                }
            }
            dx = x2;
        }
        Lux.Color = clr;
    }

    protected override void OnPropChanged(object obj, EProp prop)
    {
        base.OnPropChanged(obj, prop);
        switch (prop)
        {
            case EProp.Selection:
                // A selection change always leaves segment mode.
                Segment = -1;
                break;
            case EProp.Xfm:
                XfmChanged();
                break;
            case EProp.Pose2:
                Redraw();
                RegenSensors();
                break;
            case EProp.Mesh:
                // A new mesh invalidates the cached piece meshes and rebuilds every child group.
                mSegMeshes = null;
                Redraw();
                RegenSensors();
                RegenWings();
                RegenSpringHems();
                RegenPneumaticHems();
                break;
            case EProp.Thickness:
                RegenSensors();
                break;
            case EProp.SensorDiskProximity:
                RegenSensors();
                break;
            case EProp.ColliderMoodChanged:
                RecolorSensors();
                break;
        }
    }

    public override VModel? GetChildVM(int n)
    {
        // Only one child is exposed: the first non-null group in the order sensors, wings, spring
        // hem, pneumatic hem.
        return n == 0 ? mSensorVM ?? mWingVM ?? mSpringHemVM ?? mPneumaticHemVM : null;
    }

    #region Public properties
    public override EMood Mood
    {
        get
        {
            if (!mMount.IsVisible)
            {
                return EMood.Invisible;
            }
            if (mMount.IsColliding)
            {
                return mMount.IsSelected ? EMood.SelectedColliding : EMood.Colliding;
            }
            return mMount.IsSelected ? EMood.Selected : EMood.Normal;
        }
    }
    public override Matrix3 GetXFM() =>
        Matrix3.Translation((Vector3)mMount.MountPt);
    public double DXShadow
    {
        // Redraws only when the offset actually changes, compared with EQ.
        set { if (!mdxShadow.EQ(value)) { mdxShadow = value; Redraw(); } }
    }
    public EShading Shading
    {
        set
        {
            if (mShading != value)
            {
                mShading = value;
                // Each group child is an XfmVModel whose child 0 is a MeshVM, as built by the
                // Regen methods, so the new shading is pushed down to every mesh.
                mSensorVM?.Children.ForEach(a => ((MeshVM)a.GetChildVM(0)!).Shading = value);
                mWingVM?.Children.ForEach(a => ((MeshVM)a.GetChildVM(0)!).Shading = value);
                mSpringHemVM?.Children.ForEach(a => ((MeshVM)a.GetChildVM(0)!).Shading = value);
                mPneumaticHemVM?.Children.ForEach(a => ((MeshVM)a.GetChildVM(0)!).Shading = value);
                Redraw();
            }
        }
    }
    public int Segment
    {
        get { return mnSegment; }
        set
        {
            if (mnSegment == value)
            {
                return;
            }

            mnSegment = value;
            if(mnSegment == -1)
            {
                mSegMeshes = null;
            }
            PFire(EProp.Segment);
            Redraw();
        }
    }

    /// <summary>
    /// Walks the pieces from -Length/2. For example, Length 100 with pieces 30, 40, 30 and n = 1
    /// gives (-20, 20). An index past the end, or -1, gives the zero-width range (50, 50). With no
    /// pieces the result is (-50, -50).
    /// </summary>
    public DRange GetSegBounds(int n)
    {
        var x1 = -mMount.Length / 2;
        var x2 = x1;
        for (int i = 0; i < mMount.Pieces.Count; ++i)
        {
            x2 = x1 + mMount.Pieces[i].Length;
            if (i == n)
            {
                break;
            }
            x1 = x2;
        }
        return new DRange(x1, x2);
    }
    #endregion Public properties

    //Protected methods ========================
    //Private methods ==========================
    protected override void OnShow()
    {
        // While shown, the mount keeps a back reference to this view model; hiding clears it.
        mMount.VModel = this;
    }
    protected override void OnHide()
    {
        mMount.VModel = null;
    }

    public void UpdateHemHolder(double zSpring)
    {
        if (mPneumaticHemVM != null)
        {
            // Raises or lowers the holder's moving part, built by RegenPneumaticHems, to zSpring.
            var xfmVM = (XfmVModel)mPneumaticHemVM.Children[0];
            xfmVM.Xfm = Matrix3.Translation(0, 0, zSpring);
        }
    }

    public void UpdateSpringDie(double zSpring)
    {
        if (mSpringHemVM != null)
        {
            var xfmVM = (XfmVModel)mSpringHemVM.Children[0];
            xfmVM.Xfm = Matrix3.Translation(0, 0, zSpring);
        }
    }

    public void UpdateWingDie(double angle)
    {
        // Requires a wing die, since mWingVM exists only after RegenWings built it. Wing 0 turns
        // by -angle about an X-parallel axis at (-SplParams[0], SplParams[1]); wing 1 turns by
        // +angle about the mirrored axis.
        var wingVMs = mWingVM!.Children;
        var dieM = (BDie)mMount.Tool;
        for (int i = 0; i < 2; ++i)
        {
            int sign = i == 0 ? -1 : 1;
            var ptRot = Geo.P3(0, dieM.SplParams[0] * sign, dieM.SplParams[1]);
            var xfmVM = (XfmVModel)wingVMs[i];
            xfmVM.Xfm = Matrix3.Rotation(ptRot, ptRot + Vector3.XAxis, angle * sign);
        }
    }

    public void UpdateACBDisk(BendMount dieM, double yTip)
    {
        var dieT = (BDie)dieM.Tool;
        var tech = mMount.Setup.Owner;
        //Tangent line is the edge connecting the tools's outer top corner and the disk center.
        var shoulder = dieT.ShoulderCenter.MoveY(dieM.MountPt.Z + dieT.Height).HMirror();
        // The tangent direction is half the current step's turn angle. It is offset from the
        // shoulder by die radius plus sheet thickness, perpendicular to that direction, then
        // lowered by yTip. The second point lies 100 units along it.
        var tAng = tech.SimStep.TurnAngle(tech.Frame.Lie) / 2;
        var tang1 = shoulder.RadialMove(dieT.Radius + tech.Thickness, tAng + Math.PI / 2)
            .MoveY(-yTip);
        var tang2 = tang1.RadialMove(100, tAng);
        var mat = mMount.IsFlipped ? Matrix3.RotZ180 : Matrix3.Identity;
        if (mDisks != null)
        {
            var dxy = mDisks.Select(a => a.GetLift(tang1, tang2)).ToArray();

            var children = mSensorVM!.Children;
            for (int i = 0; i < children.Count; ++i)
            {
                var xfmVM = (XfmVModel)children[i];
                var dx = xfmVM.Xfm.DX;
                // Children alternate disk 0 and disk 1 per sensor position, as RegenSensors adds
                // them, so i & 1 picks the matching disk. The existing X offset is kept and only
                // the height is replaced by the lift less the tool height.
                var dy = (dxy[i & 1] - mMount.Tool.Height);
                xfmVM.Xfm = mat * Matrix3.Translation(Geo.V3(dx, 0, dy));
            }
        }
    }

    void RecolorSensors()
    {
        if (mSensorVM is null)
        {
            return;
        }
        // The whole group takes one mood from the setup's collision flag, and is only reset when
        // that mood changes.
        var mood = mMount.Setup.ACBColliding ? EMood.Colliding : EMood.Normal;
        if (mSensorVM.Mood != mood)
        {
            mSensorVM.SetMood(mood);
        }
    }

    void RegenSensors()
    {
        // Clears the old disks and group before any early return, so a mount that loses its
        // sensors or positions ends with no disk children.
        mDisks = null;
        if(mSensorVM != null)
        {
            mSensorVM.Removed(this);
            mSensorVM = null;
        }
        if (mMount.SensorPair == null)
        {
            return;
        }

        var dxs = mMount.SensorXPos;
        if (dxs.Length == 0)
        {
            return;
        }
        var children = new List<VModel>();
        mDisks = mMount.SensorPair.Disks;
        foreach (var dx in dxs)
        {
            // A disk pair is rotated 180° when exactly one of the mount and the piece under it is
            // flipped.
            var rotFlip = mMount.IsFlipped ^ mMount.IsPieceAtXPosFlipped(dx);
            var mat = rotFlip ? Matrix3.RotZ180 : Matrix3.Identity;
            // The two disks sit 0.5 either side of each sensor X, below the tool by its height.
            var vec = Geo.V3(dx - 0.5, 0, -mMount.Tool.Height);
            for (int i = 0; i < 2; ++i)
            {
                var mvm = new MeshVM(mDisks[i].Mesh)
                {
                    Layer = ELayer.BendMount, Proxy = new SensorDiskProxy(mMount), Shading = mShading
                };
                children.Add(new XfmVModel("Disk" + i, mat * Matrix3.Translation(vec), mvm));
                vec.X += 1;
            }
        }
        mSensorVM = new GroupVModel("Disks", children);
        RecolorSensors();
        ChildAdded();
    }

    void RegenSpringHems()
    {
        if (!mMount.Tool.IsSpringHemDie)
        {
            return;
        }
        if (mSpringHemVM != null)
        {
            mSpringHemVM.Removed(this);
        }
        // The second profile outline is extruded over the mount length as the moving part that
        // UpdateSpringDie shifts in Z.
        var shape = mMount.Tool.Shape[1];
        var holder = Mesh3.MakeXTube(new Pline[] { shape }, mMount.Length, true);
        var mvm = new MeshVM(holder)
        {
            Layer = ELayer.BendMount, Proxy = this, Shading = mShading
        };
        var xfmVM = new XfmVModel("Spring", Matrix3.Identity, mvm);
        mSpringHemVM = new GroupVModel("Spring", new[] { xfmVM });
        ChildAdded();
    }

    void RegenPneumaticHems()
    {
        if (!mMount.Tool.IsPneumaticHemHolder)
        {
            return;
        }
        if (mPneumaticHemVM != null)
        {
            mPneumaticHemVM.Removed(this);
        }
        // The holder's second outline is its moving part, moved by UpdateHemHolder.
        var shape = mMount.Tool.Shape[1];
        var holder = Mesh3.MakeXTube(new Pline[] { shape }, mMount.Length, true);
        var mvm = new MeshVM(holder)
        {
            Layer = ELayer.BendMount, Proxy = this, Shading = mShading
        };
        var xfmVM = new XfmVModel("PneumaticHem", Matrix3.Identity, mvm);
        mPneumaticHemVM = new GroupVModel("PneumaticHem", new[] { xfmVM });
        ChildAdded();
    }

    void RegenWings()
    {
        if (!mMount.Tool.IsWingDie)
        {
            return;
        }
        if (mWingVM != null)
        {
            mWingVM.Removed(this);
        }
        var children = new List<VModel>();
        // Outlines 1 and 2 are the two wings. Each is extruded, centred on the mount length, and
        // turned into the same frame that Draw uses for outlines, so UpdateWingDie can rotate them
        // about X.
        for (int i = 1; i <= 2; ++i)
        {
            var line = mMount.Tool.Shape[i];
            var wingM = Mesh3.MakeExtrusion(new Pline[] { line }, mMount.Length, true, true, BTool.TessErr);
            var mat = Matrix3.Translation(0, 0, -mMount.Length / 2);
            mat *= Matrix3.Rotation(EAxis.Y, Math.PI / 2);
            mat *= Matrix3.Rotation(EAxis.X, Math.PI / 2);
            wingM.Xform(mat);
            var mvm = new MeshVM(wingM)
            {
                Layer = ELayer.BendMount, Proxy = this, Shading = mShading
            };
            children.Add(new XfmVModel("Wing" + i, Matrix3.Identity, mvm));
        }
        mWingVM = new GroupVModel("Wings", children);
        ChildAdded();
    }

    public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
    {
        BA.PWatch(ref mPCHandler, handler, file, line);
    }
    public void PUnwatch(PropChangedHandler handler)
    {
        BA.PUnwatch(ref mPCHandler, handler);
    }
    public void PFire(EProp prop)
    {
        mPCHandler.Fire(this, prop);
    }

    #region Private data
    private readonly BendMount mMount;
    private List<CMesh> mSegMeshes;
    private GroupVModel mSensorVM;
    private GroupVModel mWingVM;
    private GroupVModel mSpringHemVM;
    private GroupVModel mPneumaticHemVM;
    private int mnSegment = -1;
    private double mdxShadow;
    private EShading mShading;
    private BSensorDisk[] mDisks;
    private PropChangedHandler mPCHandler;
    public BendMount Mount => mMount;
    #endregion Private data
} // BendMountVM

//================================================================
internal class BendNoVM : VModel
{
    public BendNoVM(PoseSheet.Entry entry, int nPhase) : base(null)
    {
        mPose = entry;
        mnPhase = nPhase;
        var part = entry.Owner.Model.Owner;
        mTech = part.BendTech;
        // Called once with OpDetails to request the first redraw; after that the tech's
        // notifications drive it while shown.
        OnTechPropChanged(this, EProp.OpDetails);
    }
    void OnTechPropChanged(object obj, EProp prop)
    {
        if(prop == EProp.OpDetails)
        {
            Redraw();
        }
    }

    protected override void OnShow()
    {
        mTech.PWatch(OnTechPropChanged);
    }
    protected override void OnHide()
    {
        mTech.PUnwatch(OnTechPropChanged);
    }

    public override void OnClick(PickData pdata)
    {
        // ManualSeqStage is a direction letter followed by a count. 'F' counts from the front of
        // the op list; any other letter counts from the back.
        var manSeq = mTech.ManualSeqStage;
        if (manSeq == null)
        {
            return;
        }
        var isForward = manSeq[0] == 'F';
        var ops = new List<BendOp>();
        int n = manSeq[1..].ToInt();
        if(isForward)
        {
            ops.AddRange(mTech.Ops.Take(n));
        }
        else
        {
            ops.AddRange(mTech.Ops.Reversed().Take(n));
        }
        // mnIndex is set by Draw, so clicks act on the index found in the last draw.
        var op = mTech.Ops[mnIndex];
        // Toggles the clicked op in the staged set. With "F3", clicking op 2 removes it and gives
        // "F2", while clicking op 5 appends it and gives "F4".
        if(ops.Contains(op))
        {
            ops.Remove(op);
            n--;
        }
        else
        {
            ops.Add(op);
            n++;
        }
        var src = isForward ? mTech.Ops : mTech.Ops.Reversed();
        // The unstaged ops follow in their existing order. For the backward case the list was
        // built from the reversed ops, so it is reversed back afterwards.
        foreach(var op1 in src)
        {
            if(!ops.Contains(op1))
            {
                ops.Add(op1);
            }
        }
        if (!isForward)
        {
            ops.Reverse();
        }
        // An order that fails IsValidOrder raises warning 796 and changes nothing.
        if (!ops.IsValidOrder())
        {
            FX.Out(EOut.Warning, 796);
            return;
        }
        // Tech notifications are deferred while the sequence, stage, lock and tooling are updated
        // together.
        using (new DeferTechNotify(mTech))
        {
            mTech.SetSequence(string.Join(", ", ops.Select(a => a.SequenceSign)), false);
            mTech.ManualSeqStage = string.Format("{0}{1}", manSeq[0], n);
            mTech.IsSequenceLocked = true;
            mTech.Owner.DoBendTooling(EDoFlags.KeepSetups | EDoFlags.Incremental);
        }
        mTech.CodeDirty = true;
    }
    public override EMood Mood => EMood.Hidden;

    public override void Draw()
    {
        var flex = (E3Flex)mPose.Ent;
        var xr = new Bound2(flex.Trims);
        // The label sits at fraction (phase + 1) / (PhaseCount + 1) of the trim X range. For
        // example, phase 0 of 3 lands at 0.25.
        double std = (mnPhase + 1) / (flex.PhaseCount + 1d);
        var pt = flex.GetMarkerPoint(std.Along(xr.XMin, xr.XMax), mPose.FlexLie);
        var manSeq = mTech.ManualSeqStage;
        mnIndex = mTech.Ops.IndexOf(mTech.FindOp(flex, mnPhase));
        // A flex/phase pair with no matching op draws nothing.
        if(mnIndex < 0)
        {
            return;
        }
        var clr = BA.Clr(160, 160, 168);
        if (manSeq != null)
        {
            var n = manSeq[1..].ToInt();
            if (manSeq[0] == 'F')
            {
                // Staged ops are highlighted: the first n with 'F', otherwise the last n. With 5
                // ops and a count of 2, indices 3 and 4 are highlighted.
                if (n > mnIndex)
                {
                    clr = BA.Clr(64, 216, 96);
                }
            }
            else
            {
                if (mnIndex >= mTech.Ops.Count - n)
                {
                    clr = BA.Clr(64, 216, 96);
                }
            }
        }
        var op = mTech.Ops[mnIndex];
        string txt;
        if (op.Flexes.Length == 1 && op.Flexes[0].OuterTrims.Count == 1)
        {
            // A single-trim op is labelled by its 1-based index and '-' for mountain or '+'
            // otherwise, such as "3-".
            txt = $"{mnIndex + 1}{(op.Flexes[0].IsMountain ? '-' : '+')}";
            if (Debug.GetBool(EDbg.BendSeqVM))
            {
                // In debug mode the label shows the op's TwigLeaf code instead: the high byte is
                // moved down four bits and OR-ed with the low byte. For example, 0x0305 gives
                // 0x35, printed "35".
                var code = ((op.TwigLeaf & 0xFF00) >> 4) |
                            (op.TwigLeaf & 0xFF);
                txt = code.ToString("X");
            }
            DrawText(pt, txt, clr);
            return;
        }
        int n1 = 0;
        // Letters continue across the op's flexes: n1 counts the outer trims of the flexes before
        // this one. If two trims come first, this flex's trims are labelled c, d, and so on.
        foreach(var flex1 in op.Flexes)
        {
            if(flex1 == flex)
            {
                break;
            }
            n1 += flex1.OuterTrims.Count;
        }
        for (int j = 0; j < flex.OuterTrims.Count; ++j)
        {
            xr = flex.OuterTrims[j].Bound;
            pt = flex.GetMarkerPoint(std.Along(xr.XMin, xr.XMax), mPose.FlexLie);
            txt = $"{mnIndex + 1}{(char)(n1 + j + 'a')}{(flex.IsMountain ? '-' : '+')}";
            if (Debug.GetBool(EDbg.BendSeqVM))
            {
                var code = ((op.TwigLeaf & 0xFF00) >> 4) |
                            (op.TwigLeaf & 0xFF);
                txt = code.ToString("X");
            }
            DrawText(pt, txt, clr);
        }
    }
    static void DrawText(Point3 pt, string text, Color32 color)
    {
        Lux.Layer = ELayer.BillboardBgrd;
        Lux.Color = color;
        // Two-character labels get a smaller ellipse (19) than longer ones (23). The layer is
        // reset to Generic afterwards.
        Lux.DrawBillboardEllipse(pt, text.Length == 2 ? 19 : 23);

        Lux.Layer = ELayer.BillboardText;
        Lux.DrawBillboardText(text, pt, 16);
        Lux.Layer = ELayer.Generic;
    }
    #region Private data
    int mnIndex;
    PoseSheet.Entry mPose;
    int mnPhase;
    BendTech mTech;
    #endregion Private data
} // BendNoVM
} // Flux
