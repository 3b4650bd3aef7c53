/*
 * Keeps a tree of view models, turns what they draw into sorted GL batches, and renders them
 * through either a 2D bound or a 3D orthographic projection. Constructors register the root
 * through AddVM, which queues it for gathering. ChildAdded, RegatherGeometry and the property
 * setters only set dirty flags and queue work. Prep must run before Render: it recomputes the
 * projection, runs GatherGeometry to draw queued VMs and link their children, then runs
 * GatherBatches to flatten the tree into mBatch. Render draws grouped batches normally, or one
 * batch at a time while picking, and PickdataFromBatch maps that batch index back to its VM. VMs
 * share one id space: an id indexes mVMs, and parent and child links live in mFamily_.
 */
using Flux.Internal;
using Flux.OpenGL;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    /// <summary>
    /// Ids handed out by AddVM index mVMs and are recycled through mFreeId when RemoveImp drops a
    /// VM, so an id is only meaningful while its VM is in the scene.
    /// </summary>
    public class Scene
    {
        /// <summary>Renders this scene off screen into a figure of the given size (see Lux.RenderToFigure).</summary>
        public Figure RenderToFigure(NPoint2 size, bool adaptiveScale = false) => Lux.RenderToFigure(this, size, adaptiveScale);

        /// <summary>
        /// Assigning through the Bound3 property puts the scene in 3D projection mode and marks the
        /// projection dirty before the root is queued.
        /// </summary>
        public Scene(VModel root, Bound3 bound)
        {
            mRoot = root;
            this.Bound3 = bound;
            AddVM(mRoot);
        }
        /// <summary>
        /// TotalBound2 starts equal to the initial bound; ZoomExtents returns to it and Zoom
        /// measures its 2D zoom limits against it.
        /// </summary>
        public Scene(VModel root, Bound2 bound)
        {
            mRoot = root;
            this.Bound2 = bound;
            TotalBound2 = bound;
            AddVM(mRoot);
        }

        /// <summary>
        /// Raised once, from the first Dispose call, before the VM tree is torn down.
        /// </summary>
        public event EventHandler<EventArgs> OnDisposed;

        /// <summary>
        /// Each access builds a new scene whose SimpleVM root draws one small rectangle, shown in
        /// 2D.
        /// </summary>
        public static Scene Blank => new Scene(new SimpleVM(() => Lux.DrawPline(Pline.MakeRectangle(500, 500, 510, 510))), new Bound2(0, 0, 100, 100));

        public bool Antialias = true;

        /// <summary>
        /// The setter returns early only when the value is equal and the scene is already 2D;
        /// assigning an equal bound while in 3D still switches the scene to 2D projection.
        /// </summary>
        public Bound2 Bound2
        {
            get => mBound2;
            set
            {
                if (mBound2.Equals(value) && !m3DProjection)
                    return;

                mBound2 = value;
                m3DProjection = false;
                mNeedProjection = true;
                Redraw();
            }
        }

        /// <summary>
        /// Mirrors Bound2 with ExactSame: assigning any bound while in 2D switches the scene to 3D
        /// projection.
        /// </summary>
        public Bound3 Bound3
        {
            get => mBound3;
            set
            {
                if (mBound3.ExactSame(value) && m3DProjection)
                    return;

                mBound3 = value;
                m3DProjection = true;
                mNeedProjection = true;
                Redraw();
            }
        }
        /// <summary>
        /// Full 2D extent: Zoom rejects a new bound whose diagonal ratio to this one leaves
        /// 0.001..200.
        /// </summary>
        public Bound2 TotalBound2;
        public Color32 BgrdColor = BA.ScreenBgrd;
        public bool Is3DProjection => m3DProjection;
        public bool Lighting = true;
        /// <summary>
        /// In 3D, RecomputeProjection offsets the view window by PanVector times twice the
        /// half-width and half-height, so X = 0.5 shifts it by half of its full width.
        /// </summary>
        public Vector2 PanVector
        {
            get => mPanVector;
            set
            {
                if (mPanVector.Equals(value))
                    return;
                mPanVector = value;
                mNeedProjection = true;
                Redraw();
            }
        }
        /// <summary>
        /// RecomputeProjection writes this on every projection change; the setter compares with
        /// tolerance, fires EProp.PixelsPerMM and does not redraw.
        /// </summary>
        public double PixelsPerMM
        {
            get => mPixelsPerMM;
            set
            {
                if (mPixelsPerMM.EQ(value))
                    return;
                mPixelsPerMM = value;
                PFire(EProp.PixelsPerMM);
            }
        }
        public Func<Point2, VModel> Picker2D;
        internal Matrix3 ProjectionXfm => mProjectionXfm;
        internal Matrix3 ProjectionXfmFull => mFullProjectionXfm;
        public VModel Root => mRoot;
        public Point3 RotationCenter
        {// Whereabout along the view line is good center of rotation?
            get
            {
                // Needs mXfms[0], so a projection must have been computed; the view line runs
                // through the viewport centre from depth 0.33 to 0.66.
                var vpt = GL.Viewport;
                var ptFront = mXfms[0].Unproject(new Point2(vpt.X/2f, vpt.Y/2f), 0.33);
                var ptBack = mXfms[0].Unproject(new Point2(vpt.X/2f, vpt.Y/2f), 0.66);
                var dir = (ptBack - ptFront).Normalized();

                Vector3 normal = Vector3.ZAxis;
                // The plane through the bound midpoint is faced toward the view: Y or X is chosen
                // when the line is within about 32 degrees of that axis (|component| > 0.85),
                // otherwise Z.
                if (Math.Abs(dir.Y) > 0.85)
                    normal = Vector3.YAxis;
                else if (Math.Abs(dir.X) > 0.85)
                    normal = Vector3.XAxis;

                var plane = new PlaneDef(mBound3.Midpoint, normal);
                var pt = plane.Intersect(ptFront, ptBack);
                if (pt.IsNil)
                    pt = mBound3.Midpoint;

                return pt;
            }
        }
        /// <summary>
        /// Only the quaternion is compared, so a value differing in other fields alone is ignored;
        /// watchers hear EProp.Viewpoint before the redraw.
        /// </summary>
        public Viewpoint Viewpoint
        {
            get => mViewpoint;
            set
            {
                if (mViewpoint.Quaternion.EQ(value.Quaternion))
                    return;

                mViewpoint = value;
                mNeedProjection = true;
                PFire(EProp.Viewpoint);
                Redraw();
            }
        }
        /// <summary>
        /// Pixel size last passed to Prep.
        /// </summary>
        public NPoint2 Viewport => mViewport;
        internal Matrix3 WorldXfm => mWorldXfm;

        /// <summary>
        /// Values are clamped first, so 500 is stored as 200; in 3D the visible half-height is the
        /// bound radius divided by this factor.
        /// </summary>
        public double ZoomFactor
        {
            get => mZoomFactor;
            set
            {
                double z = value.Clamp(0.001, 200);
                if (z.EQ(mZoomFactor))
                    return;

                mZoomFactor = z;
                mNeedProjection = true;
                Redraw();
            }
        }

        /// <summary>
        /// Depth-first preorder from the root, with N as the depth (root is 0).
        /// </summary>
        public IEnumerable<(VModel VM, int N)> EnumVMs_()
        {
            return EnumVMs_(Root, 0);
        }
        IEnumerable<(VModel VM, int N)> EnumVMs_(VModel vm, int n)
        {
            yield return (vm, n);
            // A VM linked under several parents is visited once for each path that reaches it.
            foreach (var c in mFamily_.Enum(vm.CChild))
                foreach (var sub in EnumVMs_(mVMs[c], n+1))
                    yield return sub;
        }
        /// <summary>
        /// Linear search comparing Obj by reference; returns the first match in preorder, or null.
        /// </summary>
        public VModel FindVMByObj(object obj)
        {
            foreach (var (VM, N) in EnumVMs_())
                if (VM.Obj == obj)
                    return VM;

            return null;
        }
        /// <summary>
        /// Returns the path root..vm inclusive, or null if vm is not reached; for a shared VM only
        /// the first path in preorder is given.
        /// </summary>
        public List<VModel> GetAncestors(VModel vm)
        {
            var ret = new List<VModel>();
            foreach (var (o, n) in EnumVMs_())
            {
                // Depth grows by at most one per step, so one new slot is always enough.
                if (ret.Count <= n)
                    ret.Add(null);
                ret[n] = o;
                if (o == vm)
                {
                    // Entries deeper than vm can be left over from an earlier, deeper branch;
                    // trimming gives e.g. [root, parent, vm] for a match at depth 2.
                    while (ret.Count > n + 1)
                        ret.RemoveLast();
                    return ret;
                }
            }

            return null;
        }
        /// <summary>
        /// Direct parents only; ids whose mVMs slot was cleared are dropped.
        /// </summary>
        public IEnumerable<VModel> GetParents(VModel vm)
        {
            return mFamily_.Enum(vm.CParent).Select(c => mVMs[c]).NonNull();
        }
        /// <summary>
        /// Depth-first up the parent chains: each parent is tested before its own ancestors, and
        /// the first VM of type T wins, else null.
        /// </summary>
        public T GetAncestorVM<T>(VModel vm)
          where T : VModel
        {
            foreach (int i in mFamily_.Enum(vm.CParent))
            {
                var o = mVMs[i];
                if (o is T vwr)
                    return vwr;
                if (GetAncestorVM<T>(o) is T vwr2)
                    return vwr2;
            }
            return default(T);
        }
        /// <summary>
        /// Same walk as GetAncestorVM, but matches on each ancestor's Obj.
        /// </summary>
        public T GetAncestorObj<T>(VModel vm)
            where T : class
        {
            foreach (int i in mFamily_.Enum(vm.CParent))
            {
                var o = mVMs[i];
                if (o.Obj is T t)
                    return t;
                if (GetAncestorObj<T>(o) is T t2)
                    return t2;
            }
            return null;
        }
        /// <summary>
        /// The GatherChild flag keeps the parent from being queued twice before GatherGeometry
        /// clears it.
        /// </summary>
        public void ChildAdded(VModel parent)
        {
            if (parent.State.HasFlag(EVMState.GatherChild))
                return;

            parent.State |= EVMState.GatherChild;
            mGatherGeometryQ.Enqueue(parent);
            mNeedGatherGeometry = true;
            Redraw();
        }
        /// <summary>
        /// Only the first call acts; afterwards Prep and Render report Err.SceneDisposed.
        /// </summary>
        internal void Dispose()
        {
            if (mDisposed)
                return;
            mDisposed = true;

            OnDisposed?.Invoke(this, EventArgs.Empty);

            // Parent id 0 makes RemoveImp skip unlinking and tear down the whole tree under the
            // root.
            VMRemoved(mRoot, 0);
        }
        /// <summary>
        /// Same depths as RotationCenter, giving a world-space line through the screen point; needs
        /// mXfms[0].
        /// </summary>
        public Line3 GetRay(Point2 ptScreen)
        {
            var ptNear = mXfms[0].Unproject(new Point2(ptScreen.X, ptScreen.Y), 0.33);
            var ptFar = mXfms[0].Unproject(new Point2(ptScreen.X, ptScreen.Y), 0.66);
            return new Line3(ptNear, ptFar);
        }
        /// <summary>
        /// idBatch is the index Render stored in DrawingBatchId while picking, so it is valid only
        /// until the next GatherBatches; an out-of-range id returns false.
        /// </summary>
        internal bool PickdataFromBatch(int idBatch, NPoint2 pos, float depth, PickData output)
        {
            if (idBatch < 0 || idBatch >= mBatch.Count)
                return false;

            var b = mBatch[idBatch];
            output.Modifiers = EModifiers.None;
            output.VModel = mVMs[b.VMId];
            output.XfmSrc = mXfms[b.Xfm].XfmSrc;
            // The world point comes from the base transform and the local point from the batch's
            // own transform chain.
            output.PtWorld = mXfms[0].Unproject(new Point2(pos.X, pos.Y), depth);
            output.PtLocal = mXfms[b.Xfm].Unproject(new Point2(pos.X, pos.Y), depth);
            return true;
        }
        /// <summary>
        /// Recomputes the projection on every call, even when clean, which also flushes the pick
        /// buffer.
        /// </summary>
        public Point2 Project(Point3 pt)
        {
            RecomputeProjection();
            var xfm = mXfms[0].ObjModelViewProjection;
            return xfm.Flatten(pt);
        }
        /// <summary>
        /// Geometry is freed at once; the NeedProject flag only stops a second queue entry.
        /// </summary>
        public void RegatherGeometry(VModel vm)
        {
            FreeGeometry(vm);
            if (vm.State.HasFlag(EVMState.NeedProject))
                return;
            vm.State |= EVMState.NeedProject;
            mGatherGeometryQ.Enqueue(vm);
            mNeedGatherGeometry = true;
            Redraw();
        }
        public void RegatherBatches()
        {
            // Batch indices are about to change, so pick results tied to the old indices are
            // flushed.
            Lux.FlushPickBuffer();
            mNeedGatherBatches = true;
            Redraw();
        }
        /// <summary>
        /// Bypasses the Viewpoint setter's equality check, so watchers are notified even for the
        /// same orientation.
        /// </summary>
        public void SetViewpoint(Viewpoint vp, Point3 center)
        {
            mViewpoint = vp;
            mNeedProjection = true;
            // Project recomputes with the new viewpoint and clears mNeedProjection, which is why
            // the flag is set again below.
            var pt = (Vector2)Project(center);
            // Half the projected offset is added because RecomputeProjection multiplies the pan by
            // twice the half-width.
            mPanVector += pt/2;
            mNeedProjection = true;
            PFire(EProp.Viewpoint);
            Redraw();
        }
        /// <summary>
        /// parent is an id; 0 means there is no parent link to cut.
        /// </summary>
        public void VMRemoved(VModel vm, int parent)
        {
            RemoveImp(vm, parent);
            RegatherBatches();
        }
        public void Zoom(Point2 pt, double fZoom)
        {
            if (!m3DProjection)
            {
                // In 2D the bound is scaled by 1/fZoom about the world point under the cursor;
                // out-of-range results are silently ignored.
                var bound = Bound2.InflatedF(1/fZoom, Lux.PixelToWorld(pt));
                var newFactor = bound.Diagonal/TotalBound2.Diagonal;
                if (newFactor >= 0.001 && newFactor <= 200)
                    Bound2 = bound;

                return;
            }
            if (mXfms.Count == 0)
                return;

            // The setter may clamp, so fZoom is recomputed as the change actually applied: at 150
            // a request of 2 gives 200 and fZoom 1.333.
            var cur = ZoomFactor;
            ZoomFactor = cur*fZoom;
            fZoom = ZoomFactor/cur;
            if (fZoom.EQ(1))
                return;

            var vpt = GL.Viewport;
            // The bound midpoint's projected position is converted to pixels with Y flipped, so
            // the cursor's offset from it can be scaled by fZoom.
            var ptMid = (Point3)(mBound3.Midpoint * mXfms[0].ObjModelViewProjection);
            var pt0 = new Point2(vpt.X * (ptMid.X + 1)/2, vpt.Y * (1 - ptMid.Y)/2);
            var pt1 = pt0 + (pt - pt0)*fZoom;
            var delta = pt - pt1;
            // Pans so the point under the cursor stays put: viewport 1000 wide, centre 500, cursor
            // 700, fZoom 2 gives pt1 900, delta -200 and pan X +0.2.
            PanVector += new Vector2(-delta.X/vpt.X, delta.Y/vpt.Y);
        }
        /// <summary>
        /// In 3D the view half-height becomes radius/1.01 with no pan; AnimateProp drives the named
        /// properties over animationTime. A NaN pan is reset at once instead of animated.
        /// </summary>
        public void ZoomExtents(double animationTime)
        {
            if (m3DProjection)
            {
                if (animationTime.IsZero() || mPanVector.X.IsNaN())
                {
                    ZoomFactor = 1.01;
                    PanVector = Vector2.Zero;
                    return;
                }
                Lux.AnimateProp(mZoomFactor, 1.01, animationTime, 
                  (a, b, lie) => lie.Along(a, b), 
                  this, nameof(ZoomFactor));
                Lux.AnimateProp(mPanVector, Vector2.Zero, animationTime, Vector2.Interp,
                  this, nameof(PanVector));
                return;
            }

            if (animationTime.IsZero())
                Bound2 = TotalBound2;
            else Lux.AnimateProp(mBound2, TotalBound2, animationTime, Flux.Bound2.Interp, this, nameof(Bound2));
        }
        /// <summary>
        /// Works by assigning Bound2, so a scene in 3D mode is switched to 2D.
        /// </summary>
        public void ZoomRegion(Bound2 b, double animationTime)
        {// Zoom so the given area is (approx) visible.
            if (animationTime.IsZero())
            {
                this.Bound2 = b;
                return;
            }
            Lux.AnimateProp(mBound2, b, animationTime, Flux.Bound2.Interp, this, nameof(Bound2));
        }

        /// <summary>
        /// The caller's file and line are filled in by the compiler and passed to BA.PWatch along
        /// with the handler.
        /// </summary>
        public void PWatch(PropChangedHandler handler, 
          [System.Runtime.CompilerServices.CallerFilePath]string file = "", 
          [System.Runtime.CompilerServices.CallerLineNumber]int line = 0)
        {
            BA.PWatch(ref mPCHandler, handler, file, line);
        }
        public void PUnwatch(PropChangedHandler handler)
        {
            BA.PUnwatch(ref mPCHandler, handler);
        }
        public void PFire(EProp prop)
        {
            mPCHandler?.Invoke(this, prop);
        }

        /// <summary>
        /// Reuses the most recently freed id, else appends, so id 0 is never handed out. State is
        /// reset to New, discarding earlier flags.
        /// </summary>
        void AddVM(VModel vm)
        {
            if (mFreeId.Count > 0)
            {
                vm.Id = mFreeId.RemoveLast();
                mVMs[vm.Id] = vm;
            }
            else
            {
                vm.Id = mVMs.Count;
                mVMs.Add(vm);
            }
            vm.Scene = this;
            vm.State = EVMState.New;
            // mNeedGatherGeometry is not set here; callers inside GatherGeometry are drained by
            // its loop, and the constructors rely on the flag's initial true.
            mGatherGeometryQ.Enqueue(vm);
        }
        /// <summary>
        /// Returns each geometry slice's count to its GLArray; Xfm, Mood and Layer nodes hold no GL
        /// storage, and any other kind throws.
        /// </summary>
        static void FreeGeometry(VModel vm)
        {
            for (var sg = vm.Nodes; sg != null; sg = sg.Next)
                switch (sg.Kind)
                {
                    case SGNode.EKind.Geometry:
                        {
                            var slice = (GLSlice)sg.Data;
                            var a = GLArray.All[slice.ArrayId];
                            if (a == null)
                                Debug.Suspicious(16);
                            else a.Release(slice.Count);
                        }
                        break;
                    case SGNode.EKind.Xfm:
                    case SGNode.EKind.Mood:
                    case SGNode.EKind.Layer:
                        break;
                    default:
                       throw new NotImplementedException();
                }
            vm.Nodes = null;
        }
        void GatherGeometry()
        {
            mNeedGatherGeometry = false;
            var defaultColor = Color32.Red;
            // VMs enqueued by AddVM for new children are drained in this same loop, so a whole new
            // subtree is gathered in one pass.
            while (mGatherGeometryQ.Count > 0)
            {
                var vm = mGatherGeometryQ.Dequeue();
                if (vm.State.HasFlag(EVMState.NeedProject))
                {
                    vm.State &= ~EVMState.NeedProject;
                    var xfm = vm.GetXFM();
                    // Drawee, Layer and Color are set before Draw so the draw calls pick up this
                    // VM's context; Color is reset to Nil afterwards so the next VM does not
                    // inherit it.
                    Lux.Drawee = vm;
                    Lux.Layer = ELayer.Generic;
                    if (xfm != null)
                        UpdateSGNode(vm, SGNode.EKind.Xfm, xfm);
                    if (vm.Mood != EMood.Normal)
                        UpdateSGNode(vm, SGNode.EKind.Mood, vm.Mood);
                    if (vm.GetSplColor32(ref defaultColor))
                        Lux.Color = defaultColor;
                    if (vm.Mood != EMood.Invisible)
                        vm.Draw();
                    if (!vm.NoPick)
                        Lux.FlushPickBuffer();
                    Lux.Color = Color32.Nil;
                }

                if (vm.State.HasFlag(EVMState.GatherChild))
                {
                    vm.State &= ~EVMState.GatherChild;
                    // Children are read by index until GetChildVM returns null.
                    for (int nChild = 0; ; nChild++)
                    {
                        var child = vm.GetChildVM(nChild);
                        if (child == null)
                            break;

                        // Id 0 means the child is not yet in the scene: register it, link it both
                        // ways, then show it.
                        if (child.Id == 0)
                        {
                            AddVM(child);
                            mFamily_.Add(ref child.CParent, vm.Id);
                            mFamily_.Add(ref vm.CChild, child.Id);
                            child.DoShow();
                        }
                        else if (!mFamily_.Contains(vm.CChild, child.Id))
                        {
                            mFamily_.Add(ref child.CParent, vm.Id);
                            mFamily_.Add(ref vm.CChild, child.Id);
                        }
                    }
                }
            }
            // Any gathered change can alter batches, so they are always rebuilt afterwards.
            mNeedGatherBatches = true;
        }
        void GatherBatches()
        {
            mNeedGatherBatches = false;
            mBatch.Clear();
            // mXfms[0] is the scene's base transform and survives; GatherBatchImp re-appends one
            // entry per Xfm node it meets.
            mXfms.RemoveRange(1, mXfms.Count-1);
            GatherBatchImp(mRoot.Id, 0, EMood.Normal, ELayer.Generic);
            // Sorting puts batches that CanGroupWith accepts next to each other; mBatchGroup then
            // holds each group's start plus a final mBatch.Count, e.g. 5 batches split at 3 give
            // [0, 3, 5].
            mBatch.Sort(GLBatchComparer.It);
            mBatchGroup.Clear();
            mBatchGroup.Add(0);
            for (int i = 1; i < mBatch.Count; i++)
                if (!mBatch[i].CanGroupWith(mBatch[i-1]))
                    mBatchGroup.Add(i);
            mBatchGroup.Add(mBatch.Count);
        }
        /// <summary>
        /// Nodes act in list order: an Xfm, Mood or Layer node affects only later geometry nodes in
        /// the list and this VM's children.
        /// </summary>
        void GatherBatchImp(int id, int nXfm, EMood mood, ELayer layer)
        {
            var vm = mVMs[id];
            if (vm.Layer != ELayer.Unspecified)
                layer = vm.Layer;

            for (var sg = vm.Nodes; sg != null; sg = sg.Next)
                switch (sg.Kind)
                {
                    case SGNode.EKind.Geometry:
                        // A non-Normal mood is inherited, and a Normal node never resets it, so
                        // Invisible hides the subtree unless a descendant carries another
                        // non-Normal mood.
                        if (mood != EMood.Invisible)
                        {
                            var g = (GLSlice)sg.Data;
                            var batch = new GLBatch { VMId = id, Slice = g, Xfm = nXfm };
                            var arr = GLArray.All[g.ArrayId];
                            if (arr == null)
                                return;
                            var pgm = arr.Pgm;
                            // Attributes the program ignores are left at 0. LineWidth is kept in
                            // tenths in a byte: 1.5 is stored as 15 and Render divides by 10.
                            batch.Color = pgm.UsesColor ? UILayers.GetColor(layer, mood, g.Color).Value : 0;
                            batch.Linetype = pgm.UsesLineType ? UILayers.GetLinetype(layer, g.LType) : (byte)0;
                            batch.LineWidth = pgm.UsesLineWidth ? (byte)(g.LineWidth*10) : (byte)0;
                            mBatch.Add(batch);
                        }
                        break;
                    case SGNode.EKind.Xfm:
                        {
                            var xfm = (Matrix3)sg.Data;
                            // Chains the node's matrix onto the current transform; nXfm becomes
                            // the new index, which later geometry and children record.
                            var objXfm = mXfms[nXfm].Append(xfm, vm);
                            objXfm.Updated = false;
                            nXfm = mXfms.Count;
                            mXfms.Add(objXfm);
                        }
                        break;
                    case SGNode.EKind.Mood:
                        var nMood = (EMood)sg.Data;
                        if (nMood != EMood.Normal)
                            mood = nMood;
                        break;
                    case SGNode.EKind.Layer:
                        layer = (ELayer)sg.Data;
                        break;
                    default:
                        throw new NotImplementedException();
                }

            foreach (var idChild in mFamily_.Enum(vm.CChild))
                GatherBatchImp(idChild, nXfm, mood, layer);
        }
        /// <summary>
        /// Order matters: the projection creates mXfms[0], which GatherBatchImp uses, and
        /// GatherGeometry sets the flag that GatherBatches checks.
        /// </summary>
        internal void Prep(NPoint2 size)
        {
            Lux.Lighting = Lighting;
            Lux.Antialias = Antialias;
            if (mDisposed)
            {
                Except.CodingError(Err.SceneDisposed);
                return;
            }

            if (!size.EQ(mViewport))
            {
                mViewport = size;
                mNeedProjection = true;
            }
            if (mNeedProjection)
                RecomputeProjection();
            if (mNeedGatherGeometry)
                GatherGeometry();
            if (mNeedGatherBatches)
                GatherBatches();
        }
        void RecomputeProjection()
        {
            mNeedProjection = false;
            Lux.FlushPickBuffer();
            // The camera sits 3*radius back with depth range radius..5*radius, so the bounding
            // sphere's depths 2r..4r always fit.
            if (m3DProjection)
            {// Need to keep the objtoworld xfm separate from the projection due to angle corrections in VMs.
                var ptMid = mBound3.Midpoint;
                mWorldXfm = Matrix3.Translation(-ptMid.X, -ptMid.Y, -ptMid.Z) * Matrix3.Rotation(mViewpoint.Quaternion);
                var vpt = GL.Viewport;
                double aspectRatio = vpt.X/vpt.Y;
                double radius = mBound3.Diagonal/2;
                mFullRadius = radius;
                double length = radius/ZoomFactor;
                double width = aspectRatio*length;
                // Example: diagonal 200 gives radius 100; zoom 2 gives half-height 50; an aspect
                // of 2 gives half-width 100; an 800-pixel viewport then gives 8/DPIScale.
                double PixelsPerMM = (vpt.X/width)/BA.DPIScale;
                this.PixelsPerMM = PixelsPerMM;
                GL.PixelsPerMM = (float)PixelsPerMM;
                var offAdjust = new Vector2(mPanVector.X*2*width, mPanVector.Y*2*length);
                var bnd = new Bound2(-width, -length, width, length).Translated(offAdjust.X, offAdjust.Y);
                mProjectionXfm = Matrix3.Translation(0, 0, -radius*3)
                * Matrix3.Orthographic(bnd.XMin, bnd.XMax, bnd.YMin, bnd.YMax, radius*1, radius*5);

                // The full projection repeats the calculation with zoom 1 and no pan.
                length = radius;
                width = aspectRatio*length;
                bnd = new Bound2(-width, -length, width, length);
                mFullProjectionXfm = Matrix3.Translation(0, 0, -radius*3)
                * Matrix3.Orthographic(bnd.XMin, bnd.XMax, bnd.YMin, bnd.YMax, radius*1, radius*5);
            }
            else
            {
                mWorldXfm = Matrix3.Identity;
                mProjectionXfm = Matrix3.ModelViewProjection(mBound2, mViewport.X, mViewport.Y);
                double w = mBound2.Width;
                double h = mBound2.Height;
                // The viewport is floored at 1 pixel to avoid dividing by zero; the bound is
                // widened to the viewport shape: 100x100 in 200x100 gives w = 200 and 1/DPIScale.
                double aspectRatio = Math.Max((double)mViewport.X, 1)/Math.Max((double)mViewport.Y, 1);
                if (w/h > aspectRatio)
                    h = w/aspectRatio;
                else w = h*aspectRatio;
                double PixelsPerMM = Math.Max(mViewport.X, 1)/w/BA.DPIScale;
                this.PixelsPerMM = PixelsPerMM;
                GL.PixelsPerMM = (float)PixelsPerMM;
            }

            GL.ProjectionXfm = new Matrix3f(mProjectionXfm);
            // The base transform is created lazily, then recomputed and propagated to its
            // dependants.
            if (mXfms.Count == 0)
                mXfms.Add(new ObjXfm(this, null));
            mXfms[0].Recompute();
            UpdateXfms();
        }
        public double FullRadius => mFullRadius;

        /// <summary>
        /// Only the UI scene triggers a repaint; other scenes just keep their dirty flags for the
        /// next Prep.
        /// </summary>
        void Redraw()
        {
            if (this == Lux.UIScene)
                Lux.Redraw();
        }
        /// <summary>
        /// Cuts the link to idParent both ways; a VM that still has other parents survives, so
        /// shared VMs are freed only with their last parent.
        /// </summary>
        void RemoveImp(VModel vm, int idParent)
        {
            if (idParent > 0)
            {
                mFamily_.Remove(ref vm.CParent, idParent);
                var p = mVMs[idParent];
                mFamily_.Remove(ref p.CChild, vm.Id);
            }
            if (vm.CParent != 0)
                return;                     // only delete each once.
            FreeGeometry(vm);
            vm.DoHide();

            // Each child gets this VM's id, so it unlinks itself and is freed only if this was its
            // last parent.
            foreach (var c in mFamily_.Enum(vm.CChild))
                RemoveImp(mVMs[c], vm.Id);
            mFamily_.ReleaseChain(ref vm.CChild);

            // The id goes back on the free stack and the slot is cleared so EnumVMs_ and
            // GetParents no longer reach it.
            mFreeId.Add(vm.Id);
            mVMs[vm.Id] = null;
            vm.Id = 0;
            vm.Scene = null;
        }
        internal void Render()
        {
            if (mDisposed)
            {
                Except.CodingError(Err.SceneDisposed);
                return;
            }

            if (mBatch.Count == 0)
                return;

            GLArray prevArr = null;
            var prevArrId = ushort.MaxValue;
            int prevXfm = int.MaxValue;
            if (!GL.IsPicking)
            {
                // One draw per group spans from the first batch's start to the end of the last, so
                // a group's slices sit contiguously in one array; the program and transform change
                // only when they differ from the previous group.
                for (int i = 0, iStop = mBatchGroup.Count - 1; i < iStop; i++)
                {
                    int batchStart = mBatchGroup[i];
                    var first = mBatch[batchStart];
                    if (first.Slice.ArrayId != prevArrId)
                        GL.Program = (prevArr = GLArray.All[prevArrId = first.Slice.ArrayId]).Pgm;
                    if (prevXfm != first.Xfm)
                        SetBodyXfm(prevXfm = first.Xfm);
                    GL.DrawColor = BA.Clr(first.Color);
                    // Two specific draw colours reuse themselves as the back colour; every other
                    // batch gets (64, 255, 255).
                    if (first.Color == 0xffff4040 || first.Color == 0xff00bfff)
                        GL.BackColor = BA.Clr(first.Color);
                    else GL.BackColor = BA.Clr(64, 255, 255);
                    GL.LineWidth = first.LineWidth/10f;
                    GL.LineType = first.Linetype;

                    var lastBatch = mBatch[mBatchGroup[i+1] - 1];
                    prevArr.Draw(first.Slice.Start, lastBatch.Slice.Start + lastBatch.Slice.Count - first.Slice.Start);
                }
                return;
            }
            // Picking draws each batch alone and tags it with its index for PickdataFromBatch;
            // layers marked SkipDuringPick and arrays with no pick program are skipped.
            for (int i = 0, iStop = mBatch.Count; i < iStop; i++)
            {
                var first = mBatch[i];

                if (UILayers.Get(first.Slice.Layer).SkipDuringPick)
                    continue;

                if (first.Slice.ArrayId != prevArrId)
                    GL.Program = (prevArr = GLArray.All[prevArrId = first.Slice.ArrayId]).Pgm.PickProgram;
                if (GL.Program == null)
                    continue;
                if (prevXfm != first.Xfm)
                    SetBodyXfm(prevXfm = first.Xfm);
                GL.Program.DrawingBatchId = i;
                GL.LineWidth = first.LineWidth/10f;
                GL.LineType = first.Linetype;
                prevArr.Draw(first.Slice.Start, first.Slice.Count);
            }
        }
        /// <summary>
        /// The model matrix is object-to-world followed by the scene's world transform; GL.Xfm gets
        /// the full model-view-projection.
        /// </summary>
        void SetBodyXfm(int idXfm)
        {
            var xfm = mXfms[idXfm];
            GL.ModelXfm = new Matrix3f(xfm.ObjToWorld * WorldXfm);
            GL.Xfm = new Matrix3f(xfm.ObjModelViewProjection);
            GL.ModelXfmAngle = xfm.ModelXfmAngle;
        }
        /// <summary>
        /// Passes repeat until none recomputes anything, so chains of any depth update whatever
        /// their order in mXfms; the Updated flags are then cleared for the next round.
        /// </summary>
        void UpdateXfms()
        {
            bool again;
            do
            {
                again = false;
                foreach (var xfm in mXfms)
                    if (xfm != null)
                        if (xfm.Parent != null)
                            if (xfm.Parent.Updated && !xfm.Updated)
                            {
                                xfm.Recompute();
                                again = true;
                            }
            } while (again);
            foreach (var xfm in mXfms)
                if (xfm != null)
                    xfm.Updated = false;
        }
        /// <summary>
        /// Replaces the first node of this kind, otherwise prepends a new one.
        /// </summary>
        static void UpdateSGNode(VModel vm, SGNode.EKind kind, object data)
        {
            for (var sg = vm.Nodes; sg != null; sg = sg.Next)
                if (sg.Kind == kind)
                {
                    sg.Data = data;
                    return;
                }
            vm.Nodes = new SGNode { Kind = kind, Data = data, Next = vm.Nodes };
        }

        /// <summary>
        /// Index 0 is the scene's base transform; GLBatch.Xfm and GatherBatchImp's nXfm index this
        /// list.
        /// </summary>
        readonly List<Internal.ObjXfm> mXfms = new List<Internal.ObjXfm>();
        /// <summary>
        /// Stack of recycled ids; AddVM takes from the end.
        /// </summary>
        readonly List<int> mFreeId = new List<int>();
        /// <summary>
        /// Sorted by GatherBatches; the index doubles as the pick batch id.
        /// </summary>
        readonly List<GLBatch> mBatch = new List<GLBatch>();
        /// <summary>
        /// Group start indices into mBatch, ending with a sentinel equal to mBatch.Count.
        /// </summary>
        readonly List<int> mBatchGroup = new List<int>();
        readonly List<VModel> mVMs = new List<VModel> { null };  // So id can be index, 0 unused.
        /// <summary>
        /// Parent and child id chains, whose heads are each VM's CParent and CChild.
        /// </summary>
        readonly Chains<int> mFamily_ = new Chains<int>();
        readonly Queue<VModel> mGatherGeometryQ = new Queue<VModel>();
        readonly VModel mRoot;
        Bound2 mBound2 = new Bound2(0, 0, 100, 100);
        Vector2 mPanVector = new Vector2(0, 0);
        Bound3 mBound3;
        Viewpoint mViewpoint = Viewpoint.Isometric;
        double mZoomFactor = 1;
        /// <summary>
        /// Set by whichever of Bound2 or Bound3 was assigned last.
        /// </summary>
        bool m3DProjection;
        bool mNeedProjection = true;
        bool mNeedGatherGeometry = true;
        bool mNeedGatherBatches = true;
        Matrix3 mProjectionXfm;
        Matrix3 mFullProjectionXfm;
        NPoint2 mViewport;
        Matrix3 mWorldXfm;
        /// <summary>
        /// Used until the first projection replaces it.
        /// </summary>
        double mPixelsPerMM = 0.35;
        PropChangedHandler mPCHandler;
        double mFullRadius;
        bool mDisposed;
    }
}
