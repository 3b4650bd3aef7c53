/*
 * Holds the trim machining state for one part: mount transform, tilt settings, job blank, fixture
 * and NC origin. Most derived objects (job CAM, colliders, probes, toolpath, simulator) are built
 * lazily on first access and dropped when their inputs change. Setters that change geometry or
 * tilt clear the affected caches, fire property notifications and queue TechUpdateTask on one
 * reused background task id. Under a lock, that task updates every non-skipped contour and then
 * rebuilds the offset wrist toolpath. The NC origin is suggested on demand from snap points,
 * choosing the one nearest the world origin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Flux
{
    public sealed class TrimTech : Tech
    {
        /// <summary>
        /// Static, so one lock is shared by every TrimTech; GetShells holds it for as long as a
        /// caller is enumerating its results.
        /// </summary>
        private static readonly object _locker = new object();
        /// <summary>
        /// Static lock that lets only one TechUpdateTask body run at a time across all instances.
        /// </summary>
        private static readonly object _reentry_lock = new object();

        public const double NcTolerance = .001;

        public static readonly double DefaultAttitudeTilt = 15.D2R();
        public static readonly double MaxAttitudeTilt = 30.D2R();
        public static readonly double DefaultSwingProximityTilt = 3.D2R();
        public static readonly double MaxSwingProximityTilt = 10.D2R();
        /// <summary>
        /// 0.05 degrees in radians, about 0.000873; IsAttitudeTiltZero treats any tilt of smaller
        /// magnitude as zero.
        /// </summary>
        private static readonly double ZeroSwingThreshold = 0.05 * Math.PI / 180;

        public const double MaxCurvature = .02;
        public const double StanceHeight = 5.0;
        public const double EntryPegHeight = 6.0;
        public const double CollisionPegHeight = 6.0;
        public const double StancePegDia = .4;
        public const double BeamDia = .1;
        public const double BeamLength = 1;
        public const float WristPoseTextSize = 16;

        public static readonly double AttitudePlaneSnap = 10.D2R();
        public const double SwingTiltResolution = 0.1 * Math.PI / 180;
        public const float FlashClearance = 4.5f;
        public const float GridSlotClearance = .1f;
        public const float BaseSlotClearance = .1f;
        public const int FunnelSensorDirectionPies = 8;
        public const int FunnelSensorDirectionPiePanels = 4;
        public const double ContourEntryClearance = 5.0;

        public static double HeadRetract = 10;

        static public readonly double Ang135 = Math.Cos(135.D2R());
        static public readonly double Sharp45 = 45.D2R();
        static public readonly double Sharp135 = 135.D2R();
        /// <summary>
        /// Static readonly, so the option is read once when the type is initialized and later
        /// changes to it are not seen.
        /// </summary>
        static public readonly double SharpFuzz = TrimUtil.GetOptN("SharpFuzz", 5).D2R();

        /// <summary>
        /// Replaces whatever TrimTech the part already had with a new one and always reports OK.
        /// </summary>
        public static EResult Make(Part part, TrimMachine mc, EDoFlags flags)
        {
            part.TrimTech = new TrimTech(part, mc, flags);
            return EResult.OK;
        }

        public object AgentState
        {
            get => _agentState;
            set => _agentState = value;
        }

        private object _agentState;
        private bool _isSelected;
        private Fixture _fixture;
        private bool _hasFixture;
        private bool _showFixture = true;
        private Point3 _ncOrigin = Point3.Nil;
        private Mechanism _simMechanism;
        private TrimCollider _trimCollider;
        private TrimJobCAM _trimJobTech;
        private TrimSim _trimSim;
        private Matrix3 _partMountXfm;
        private Bound3 _wristReachBound = Bound3.Empty;
        private StanceProximityProbe _proximityProbe;
        private PostureProximityProbe _postureProximityProbe;
        private double _swingProximityTilt = DefaultSwingProximityTilt;
        private double _attitudeTilt = DefaultAttitudeTilt;
        private Collider _jobCollider;
        private List<Mesh3> _jobBlankMeshes;
        private TrimJobCmdSeqBlock _offseWristToolpath;
        private bool _otherApproachSide;
        private NcOriginPresenter _ncOriginPresenter;
        private bool _showTraversals;

        internal FixtureBuilder DbgFixtureBuilder;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PFire(EProp.Selection);
            }
        }

        /// <summary>
        /// Built lazily only while HasFixture is true, otherwise null; DirtyFixture clears the
        /// cache so the next read rebuilds it, and the builder used is kept in DbgFixtureBuilder.
        /// </summary>
        internal Fixture Fixture
        {
            get
            {
                if (HasFixture && _fixture == null)
                    _fixture = (DbgFixtureBuilder = new FixtureBuilder(this)).Build();
                return _fixture;
            }
        }

        public bool HasFixture
        {
            get => _hasFixture;
            set
            {
                // DirtyFixture runs before the new value is stored; it also clears the NC origin,
                // whose snap candidates depend on HasFixture.
                if (_hasFixture == value) return;
                DirtyFixture();
                _hasFixture = value;
            }
        }

        public bool ShowFixture
        {
            get => _showFixture;
            set
            {
                if (_showFixture == value) return;
                DirtyFixture();
                _showFixture = value;
            }
        }

        /// <summary>
        /// True once AddTrimBlank received a non-null shell; a null shell makes it false again.
        /// </summary>
        public bool GotJobBlank => mTrimBlankSurfaces != null;

        public Point3 NcOrigin
        {
            get
            {
                // Nil marks the origin as not yet chosen; AddTrimBlank and DirtyFixture reset it
                // to Nil so the next read suggests a new one.
                if (_ncOrigin.IsNil)
                    _ncOrigin = SuggestNcOrigin();
                return _ncOrigin;
            }
            private set
            {
                _ncOrigin = value;
                // Outputs generated for the old origin are discarded.
                _outputs = null;
            }
        }

        public Mechanism SimMechanism => _simMechanism ?? (_simMechanism = TrimMachine.LoadMechanism());
        public TrimCollider TrimCollider => _trimCollider ?? (_trimCollider = new TrimCollider(this));

        public TrimMachine TrimMachine { get; }

        public TrimJobCAM TrimJobTech => _trimJobTech ??
                                         (_trimJobTech = TrimJobCAM.Create(this));

        public TrimSim TrimSim => _trimSim ?? (_trimSim = new TrimSim(this));

        public Bound3 WristReachBound
        {
            get
            {
                // Computed once from the machine axis limits: indices 0, 2, 4 form one corner and
                // 1, 3, 5 the other, e.g. limits [-10, 10, -5, 5, 0, 8] give a box from (-10, -5,
                // 0) to (10, 5, 8).
                if (_wristReachBound.IsEmpty)
                {
                    var axisLimits = TrimMachine.AxisLimits;
                    _wristReachBound.Union(new Point3f(axisLimits[0], axisLimits[2], axisLimits[4]));
                    _wristReachBound.Union(new Point3f(axisLimits[1], axisLimits[3], axisLimits[5]));
                }

                return _wristReachBound;
            }
        }

        public Matrix3 PartMountXfm
        {
            get =>
                _partMountXfm ?? (_partMountXfm = TrimUtil.QuickOrientation(Owner.SurfaceModel.Bound, WristReachBound));
            set
            {
                // Clears the job collider and proximity probe, notifies, queues a background
                // update and dirties the fixture; the fixture step also resets the NC origin,
                // because ComputeJobBound depends on this transform.
                _partMountXfm = value;
                InvalidateJobColliders();
                PFire(EProp.TrimTechPartMountXfm);
                InvokeTechUpdateTask();
                DirtyFixture();
            }
        }

        /// <summary>
        /// The probe captures SwingProximityTilt when created, which is why changing that tilt and
        /// invalidating colliders both drop it.
        /// </summary>
        internal StanceProximityProbe ProximityProbe =>
            _proximityProbe ??
            (_proximityProbe = new StanceProximityProbe(this, SwingProximityTilt));

        internal PostureProximityProbe PostureProximityProbe =>
            _postureProximityProbe ??
            (_postureProximityProbe = new PostureProximityProbe(this));

        public double SwingProximityTilt
        {
            get => _swingProximityTilt;
            set
            {
                // Exact comparison: any different value, however small, drops the probe and
                // reschedules the update.
                if (_swingProximityTilt == value) return;
                _swingProximityTilt = value;
                _proximityProbe = null;
                PFire(EProp.SwingTilt);
                InvokeTechUpdateTask();
            }
        }

        public double AttitudeTilt
        {
            get => _attitudeTilt;
            set
            {
                if (_attitudeTilt == value) return;
                _attitudeTilt = value;
                // No notification fires here; the queued TechUpdateTask reads the new value when
                // it runs.
                InvokeTechUpdateTask();
            }
        }


        /// <summary>
        /// Built from GetShells on first use; InvalidateJobColliders drops it when the mount or
        /// blank changes.
        /// </summary>
        public Collider JobCollider => _jobCollider ?? (_jobCollider = CreateJobCollider());

        public IEnumerable<Mesh3> JobBlankMeshes =>
            _jobBlankMeshes ?? (_jobBlankMeshes = CreateJobBlankMeshes());


        internal TrimJobCmdSeqBlock OffsetWristToolpath =>
            _offseWristToolpath ?? (_offseWristToolpath = new TrimJobCmdSeqBlock(this));

        public bool OtherApproachSide
        {
            get => _otherApproachSide;
            set
            {
                if (_otherApproachSide == value) return;
                _otherApproachSide = value;
                InvokeTechUpdateTask();
            }
        }


        internal NcOriginPresenter NcOriginPresenter => _ncOriginPresenter ?? (_ncOriginPresenter = new NcOriginPresenter(this));

        private TrimTech(Part owner, TrimMachine mc, EDoFlags a) : base(owner)
        {
            TrimMachine = mc;
        }

        /// <summary>
        /// -1 until InvokeTechUpdateTask allocates a task id, which is then reused for every later
        /// update request.
        /// </summary>
        private int _taskId_ContinuumUpdate = -1;

        public void AddTrimBlank(SolidShell trimBlank)
        {
            // A null shell removes the blank so shells and bounds fall back to the trim models;
            // otherwise the existing list is cleared and refilled, so a second call replaces
            // rather than merges.
            if (trimBlank == null)
                mTrimBlankSurfaces = null;
            else
            {
                (mTrimBlankSurfaces ??= new List<Surface>()).Clear();
                mTrimBlankSurfaces.AddRange(trimBlank.GSurfaces);
            }

            PFire(EProp.TrimJobBlank);
            InvalidateJobColliders();
            _ncOrigin = Point3.Nil;
            // Posted through BA.UIPost rather than queued here; TrimJobCAM.Create calls this
            // method while TrimJobTech is still being built.
            BA.UIPost(InvokeTechUpdateTask);
            DirtyFixture();
        }

        /// <summary>
        /// With a blank, the bound is the blank surfaces under the mount transform; otherwise it is
        /// the union of each subpart's surfaces under its placement composed with the mount
        /// transform, and Empty when there are no subparts.
        /// </summary>
        public Bound3 ComputeJobBound()
        {
            if (mTrimBlankSurfaces != null)
                return TrimUtil.ComputeBound(mTrimBlankSurfaces, PartMountXfm);

            var bound = Bound3.Empty;
            foreach (var tp in TrimJobTech.Subparts)
                bound.Union(TrimUtil.ComputeBound(tp.GSurfaces, tp.PlacementXfm * PartMountXfm));

            return bound;
        }

        /// <summary>
        /// Lazy: skip flags are read each time this is enumerated, so TechUpdateTask sees the flags
        /// current when it runs.
        /// </summary>
        public IEnumerable<TrimContourCAM> QuickActiveContoursAll =>
            TrimJobTech.Subparts.SelectMany(a => a.Contours.Where(b => !b.IsSkipped));

        public void GenAllOutputs()
        {
            // Code is generated only when no outputs exist; a null result from GenTrimCode leaves
            // the outputs untouched.
            if (Outputs.None())
            {
                var output = OffsetWristToolpath.GenTrimCode();
                if (output != null) _outputs = new List<ProgOutput> { output };
            }
        }

        public void GenNcToFile(string file)
        {
            OffsetWristToolpath.GenNcToFile(file);
        }

        /// <summary>
        /// Yields either the blank surfaces once with the identity transform or each trim model's
        /// surfaces with its assembly transform. Neither includes PartMountXfm. As an iterator it
        /// takes the lock on the first MoveNext and releases it only when enumeration ends or the
        /// enumerator is disposed.
        /// </summary>
        public IEnumerable<(IEnumerable<Surface> Surfaces, Matrix3 AssemblyXfm)> GetShells()
        {
            lock (_locker)
            {
                if (mTrimBlankSurfaces != null)
                {
                    yield return (mTrimBlankSurfaces, Matrix3.Identity);
                }
                else
                {
                    foreach (var tm in Owner.TrimJob.TrimModels)
                        yield return (tm.GSurfaces, tm.AssemblyXfm);
                }
            }
        }

        public void DirtyFixture()
        {
            _fixture = null;
            _ncOrigin = Point3.Nil;
            // The presenter is refreshed for the cleared origin before listeners are notified;
            // reading NcOriginPresenter creates it if needed.
            NcOriginPresenter.Refresh();
            PFire(EProp.DirtyFixture);
        }

        public void InvokeTechUpdateTask()
        {
            if (_taskId_ContinuumUpdate == -1)
                _taskId_ContinuumUpdate = BA.GetNewBgrdTaskId();
            BA.BgrdExec(_taskId_ContinuumUpdate, TechUpdateTask, null);
        }

        /// <summary>
        /// Mount transform, attitude tilt and a fresh probe are captured once, so every contour in
        /// a pass uses the same values. Cancellation is checked between contours and before the
        /// toolpath rebuild. A cancel throws OperationCanceledException out of the lock.
        /// </summary>
        private void TechUpdateTask(CancellationToken cancel)
        {
            lock (_reentry_lock)
            {
                cancel.ThrowIfCancellationRequested();
                var mountXfm = PartMountXfm;
                var attitudeTilt = AttitudeTilt;
                var probe = new StanceProximityProbe(this, SwingProximityTilt);
                cancel.ThrowIfCancellationRequested();
                foreach (var contour in QuickActiveContoursAll)
                {
                    contour.ContourUpdateTask(mountXfm, attitudeTilt, probe, cancel);
                    cancel.ThrowIfCancellationRequested();
                }

                cancel.ThrowIfCancellationRequested();
                OffsetWristToolpath.Rebuild(cancel);
            }
        }

        /// <summary>
        /// The first shell's collider becomes the base and later ones are concatenated into it;
        /// with no shells the result is null.
        /// </summary>
        private Collider CreateJobCollider()
        {
            Collider collider = null;
            foreach (var pair in GetShells())
            {
                var c = new Collider(ToMeshes(pair.Surfaces), pair.AssemblyXfm);
                if (collider == null)
                    collider = c;
                else
                    Collider.Concat(ref collider, c);
            }

            return collider;
        }

        private Collider CreateTrimBlankCollider()
        {
            return new Collider(mTrimBlankSurfaces.Select(a => TrimUtil.ToMesh(a)));
        }

        /// <summary>
        /// A surface's HMesh, when present, is converted and preferred over its Mesh3; conversion
        /// happens lazily per surface.
        /// </summary>
        public static IEnumerable<Mesh3> ToMeshes(IEnumerable<Surface> surfaces)
        {
            foreach (var sub in surfaces)
                if (sub.HMesh != null)
                    yield return sub.HMesh.ToMesh3();
                else
                    yield return sub.Mesh3;
        }

        private List<Mesh3> CreateJobBlankMeshes()
        {
            // An empty list, not null, when there is no blank.
            if (!GotJobBlank)
                return new List<Mesh3>();

            return ToMeshes(mTrimBlankSurfaces).ToList();
        }

        private void InvalidateJobColliders()
        {
            _jobCollider = null;
            // Reading TrimCollider creates it if it does not exist yet; the cached proximity probe
            // is then dropped so the next access builds a new one.
            TrimCollider.RefreshJobCollider();
            _proximityProbe = null;
        }

        private List<Surface> mTrimBlankSurfaces;

        public bool ShowTraversals
        {
            get => _showTraversals;
            set
            {
                if (_showTraversals == value)
                    return;
                _showTraversals = value;
                PFire(EProp.ShowTraversals);
            }
        }

        /// <summary>
        /// With a fixture, the snaps are the four job bound corners widened in X and Y by rib grid
        /// padding plus base plate margin, at ZMin lowered by the mount offset; e.g. X 0..100, Y
        /// 0..50, ZMin 10, margin 5, offset 2 give (-5,-5,8), (105,-5,8), (105,55,8), (-5,55,8).
        /// </summary>
        internal IEnumerable<Point3> GetNcOriginSnaps()
        {
            if (HasFixture)
            {
                var bound = ComputeJobBound();
                var gs = Owner.Settings.Trim;
                var margin = gs.RibGridPadding + gs.BasePlateMargin;
                yield return new Point3((float) (bound.XMin - margin), (float) (bound.YMin - margin), (float) (bound.ZMin - gs.MountOffset));
                yield return new Point3((float) (bound.XMax + margin), (float) (bound.YMin - margin), (float) (bound.ZMin - gs.MountOffset));
                yield return new Point3((float) (bound.XMax + margin), (float) (bound.YMax + margin), (float) (bound.ZMin - gs.MountOffset));
                yield return new Point3((float) (bound.XMin - margin), (float) (bound.YMax + margin), (float) (bound.ZMin - gs.MountOffset));
            }
            else if (GotJobBlank)
            {
                // Without a fixture the snaps are the fan start positions of every contour,
                // skipped ones included.
                foreach (var pt in GetFanStartPositions(TrimJobTech))
                    yield return pt;
            }
            else
            {
                foreach (var pt in GetFanStartPositions(TrimJobTech))
                    yield return pt;
            }

        }

        public void SetNcOrigin(Point3 pt)
        {
            // Goes through the private setter, which also discards generated outputs.
            NcOrigin = pt;
        }

        public Point3 GetNearestTerminalPosition(Point3 pt)
        {
            return SimpleTraverseComputer.GetNearestTerminalPosition(this, pt);
        }

        public void FlipTooling()
        {
            // Every contour is inverted, skipped ones included, before the update is queued.
            TrimJobTech.Subparts.SelectMany(a => a.Contours).ForEach(a => a.InvertCutSurface());
            InvokeTechUpdateTask();
        }

        /// <summary>
        /// Walks subparts, then their contours, then each contour's fan commands, yielding each
        /// command's start position in that order.
        /// </summary>
        internal static IEnumerable<Point3> GetFanStartPositions(TrimJobCAM jobTech)
        {
            foreach (var tp in jobTech.Subparts)
            {
                foreach (var cam in tp.Contours)
                {
                    foreach (var cutCam in cam.CmdContour.GetFanCmds())
                    {
                        yield return cutCam.GetStartPosition();
                    }
                }
            }
        }

        /// <summary>
        /// The snap nearest Point3.Zero wins, and strict less-than keeps the first of equally near
        /// points. With no snaps, the job bound corner (XMax, YMin, ZMin) is used: for example,
        /// bound X 0..100, Y 0..50, Z 10..20 gives (100, 0, 10).
        /// </summary>
        private Point3 SuggestNcOrigin()
        {
            double dist = Double.MaxValue;
            Point3? rval = null;
            foreach (var pt in GetNcOriginSnaps())
            {
                double d = Point3.Zero.DistTo(pt);
                if (d < dist)
                {
                    dist = d;
                    rval = pt;
                }
            }

            if (rval == null)
            {
                var bound3 = ComputeJobBound();
                return new Point3(bound3.XMax, bound3.YMin, bound3.ZMin);
            }

            return rval.Value;
        }

        public void ContourSkipped()
        {
            // Outputs from the previous contour set are discarded before the update is
            // rescheduled.
            _outputs = null;
            InvokeTechUpdateTask();
        }

        public static bool IsAttitudeTiltZero(double attitudeTilt)
        {
            return Math.Abs(attitudeTilt) < ZeroSwingThreshold;
        }

        /// <summary>
        /// Last angles passed to UpdateMountXfm, returned by GetRotations; setting PartMountXfm
        /// directly does not change them.
        /// </summary>
        private double mRotX = 0;
        private double mRotY = 0;
        private double mRotZ = 0;

        public void UpdateMountXfm(double rotX, double rotY, double rotZ)
        {
            mRotX = rotX;
            mRotY = rotY;
            mRotZ = rotZ;
            var rot = Matrix3.Rotation(EAxis.Z, mRotZ) * Matrix3.Rotation(EAxis.Y, mRotY) * Matrix3.Rotation(EAxis.X, mRotX);

            var center = WristReachBound.Midpoint;
            // The Z, Y, X rotation is wrapped between translations by the negative and positive
            // wrist reach midpoint.
            rot = Matrix3.Translation(Point3.Zero - (Point3)center) * rot * Matrix3.Translation((Point3)center - Point3.Zero);
            // Composed with the default QuickOrientation mount rather than the current
            // PartMountXfm, so repeated calls do not accumulate; assigning through the setter runs
            // all invalidation and rescheduling.
            PartMountXfm = TrimUtil.QuickOrientation(Owner.SurfaceModel.Bound, WristReachBound) * rot;
        }

        public (double rotX, double rotY, double rotZ) GetRotations()
        {
            return (mRotX, mRotY, mRotZ);
        }
    }
}
