/*
 * Models one bent zone of a sheet as a cross-section spine, which GetSpine gives for any lie from
 * 0 (flat) to 1 (bent), swept along flat trim outlines whose Y runs along the flat length and
 * whose X runs across the bend. ComputeTessellation triangulates the trims once into a 2D mesh
 * whose Y is recoded as segment index plus fraction. GetMesh, GetSTLFaces and MakeCollider then
 * place each point on the spine, offset it half a thickness along the spine normal and move it
 * from the plug frame to Socket. Meshes, colliders, tail frames and trim splits are cached, so
 * spine, trim, socket or mirroring changes must clear them.
 */
using static Flux.MathNames;
namespace Flux
{
    public class E3Flex : E3Thick
    {
        #region Construction
        /// <summary>
        /// Kind comes from the spine's runtime type, and any spine type not listed falls back to
        /// AirBend. The flat length is read before NormalizeTrims runs because that method scales
        /// the trims to it.
        /// </summary>
        public E3Flex(FlexSpine spine, IEnumerable<Pline> trims, int uidBendline = 0, short seqNo = 0)
        {
            mSpine       = spine;
            mBendlineUID = uidBendline;
            mSeqNo       = seqNo;

            mKind = spine switch
            {
                BumpBendSpine => EKind.BumpBend,
                ZBendSpine    => EKind.ZBend,
                FlatBendSpine => EKind.FlatBend,
                _             => EKind.AirBend,
            };

            // The lie-0 spine is the unrolled profile, so its perimeter is the flat length along
            // which the trims' Y coordinates run.
            mFlatLength = spine.GetSpine(0).Perimeter;
            mTrims      = trims.ToArray();
            NormalizeTrims();
        }

        /// <summary>
        /// Leaves spine, trims and links unset, so the object must be filled in before any geometry
        /// member is called.
        /// </summary>
        [Used]
        private E3Flex()
        {
        }

        #endregion
        #region Private state

        /// <summary>
        /// Compared against bendline UIDs by PairedBendline to find the paired 2D bendline in the
        /// owner drawing.
        /// </summary>
        private int           mBendlineUID;
        /// <summary>
        /// Lazily built colliders for lie 1 and lie 0; RegenMeshes and the Trims setter clear both.
        /// </summary>
        private Collider?     _collider;
        private Collider?     _flatCollider;
        private double        mFlatLength;
        /// <summary>
        /// Frame where the spine start is placed in model space; every generated point goes through
        /// Matrix3.Between(GetPlugCS(lie), mSocket).
        /// </summary>
        private CoordSystem   mSocket = CoordSystem.World;
        private EKind         mKind;
        public  string?       Moniker;
        private short         mSeqNo;
        private FlexSpine     mSpine;
        /// <summary>
        /// Stored by the SocketContour setter and copied by Mirrored; setting it also clears the
        /// ParallelEnts cache.
        /// </summary>
        private int           mSocketContour;
        /// <summary>
        /// Planes attached on the windward side, kept null while empty, so every reader tests for
        /// null first. Planes whose LeewardAttachLie is -0.5 or less stay here but are hidden from
        /// Windward; Children still lists them.
        /// </summary>
        private List<E3Plane> mWindward = null!;
        /// <summary>
        /// Cache for ParallelEnts, cleared whenever the socket, socket contour, leeward link or
        /// windward list changes.
        /// </summary>
        private E3Thick[]?    _parallelEnts;

        /// <summary>
        /// Strictly increasing values in the open range (0, 1) that split the bend into PhaseCount
        /// phases; null means a single phase.
        /// </summary>
        private double[]? mPhaseSplits;
        /// <summary>
        /// Trim outlines in flat coordinates, frozen once normalized; code that transforms them
        /// must Unfreeze first and Freeze again.
        /// </summary>
        private Pline[]   mTrims;
        /// <summary>
        /// Outer and inner trim split computed lazily by OuterTrims.
        /// </summary>
        private Pline[]?  _outerTrims;
        private Pline[]?  _innerTrims;
        /// <summary>
        /// One X range per outer trim, cached by XMinorSpans and cleared by the Trims setter and
        /// FlipHeadAndTail.
        /// </summary>
        private List<DRange>? _minorSpans;

        /// <summary>
        /// Single-slot cache for the collider at the last intermediate lie asked of GetColliderAt,
        /// together with the lie it was built for.
        /// </summary>
        private Collider? _prebendCollider;
        private double    _prebendColliderLie;

        /// <summary>
        /// Flat and bent triangle soups cached by GetSTLFaces.
        /// </summary>
        private Point3[]? _stlFaces0;
        private Point3[]? _stlFaces1;

        /// <summary>
        /// Meshes for lie 0 and lie 1 cached by GetMesh; _trimTess is the 2D tessellation that
        /// every mesh, collider and STL face set is derived from.
        /// </summary>
        private Mesh3?      _zeroMesh;
        private Mesh3?      _oneMesh;
        private Mesh2d?     _trimTess;
        /// <summary>
        /// Tail frames for lie 0 and lie 1, each paired with a flag telling whether it is current;
        /// the flags, not the frames, are cleared on change.
        /// </summary>
        private CoordSystem _tailCS0;
        private CoordSystem _tailCS1;
        private bool        _tailCS0Valid;
        private bool        _tailCS1Valid;

        private E3Thick mLeeward;
        /// <summary>
        /// Vertex positions of the bent mesh, cached by OuterPoints.
        /// </summary>
        private Point3f[]? _outerPoints;

        #endregion
        #region Public properties

        public int BendlineUID
        {
            get => mBendlineUID;
            set => mBendlineUID = value;
        }

        /// <summary>
        /// Built on first use from the fully bent shape; MakeCollider always maps at lie 1.
        /// </summary>
        public Collider Collider => _collider ?? (_collider = MakeCollider());

        public double Deduction
        {
            get
            {
                // Angles up to 90 degrees use twice tan(angle/2) times radius plus thickness,
                // larger ones clamp the factor to 1. Example: angle Pi/2, Radius 1, Thickness 2
                // gives exBend 2*1*3 = 6; with a flat length of 4.5 the deduction is 1.5.
                double
                    angle = Math.Abs(SpineAngle),
                    exBend = 2 * (angle <= Pi/2 ? Math.Tan(angle/2) : 1)*(Radius + Thickness),
                    defBend = exBend - FlatLength;
                return defBend;
            }
            set
            {
                // A NaN deduction leaves the k-factor untouched.
                if (Double.IsNaN(value))
                    return;

                // Inverts the getter to recover a k-factor. Example: exBend 6 and a deduction of
                // 1.5 give defBend 4.5, divided by angle Pi/2 gives about 2.865, minus Radius 1
                // gives 1.865, divided by Thickness 2 gives about 0.93.
                double
                    angle = Math.Abs(SpineAngle),
                    exBend = 2 * (angle <= Pi/2 ? Math.Tan(angle/2) : 1) * (Radius + Thickness),
                    defBend = exBend - value,
                    innerR = defBend / angle,
                    kfactor = (innerR - Radius) / Thickness;
                // Assigning KFactor rebuilds the spine through its own setter, which also redraws
                // and notifies the model of the unfolding change.
                KFactor = kfactor;
                Redraw();
            }
        }

        /// <summary>
        /// Collider for the flat shape, built from the lie-0 mesh.
        /// </summary>
        public Collider FlatCollider => _flatCollider ?? (_flatCollider = new(GetMesh(0)));

        public double FlatLength => mFlatLength;

        /// <summary>
        /// The radius counts as fixed when the spine angle exceeds 149 degrees, or when the leeward
        /// plane or any windward plane is a shim plane.
        /// </summary>
        public bool IsRadiusFixed => Spine.Angle > D2R(149) || Leeward?.IsShimPlane == true || Windward.OfType<E3Plane>().Any(a => a.IsShimPlane);

        public bool IsHem
        {
            get
            {
                // Only air bends can be hems: Pi minus the spine angle must be under 0.2 degree
                // and the radius under 8.01. For example, an angle of exactly Pi gives a
                // difference of 0, so any radius below 8.01 passes.
                if (Spine is AirBendSpine airBend)
                {
                    var angle = Pi - airBend.Angle;
                    var angle2 = R2D(angle);
                    var radius = Radius;
                    if (angle2 < 0.2 && radius < 8.01)
                        return true;
                }

                return false;
            }
        }

        public bool IsPreOrPostBent => IsPreBent || IsPostBent;

        public bool IsPreBent
        {
            get => Get(E3Flags.PreBent);
            set
            {
                // The value is passed on to the paired 2D bendline and cached bend and fold
                // technology is dropped only when Set reports true, so assigning the current value
                // does nothing further.
                if (Set(E3Flags.PreBent, value))
                {
                    var bl = PairedBendline;
                    if (bl is not null)
                        bl.IsPreBent = value;
                    InvalidateTech();
                }
            }
        }

        public bool IsPostBent
        {
            get => Get(E3Flags.PostBent);
            set
            {
                if (Set(E3Flags.PostBent, value))
                {
                    var bl = PairedBendline;
                    if (bl is not null)
                        bl.IsPostBent = value;
                    // Clears the same owner technology as InvalidateTech, written inline.
                    if (Model is not null)
                    {
                        Model.Owner.BendTech = null;
                        Model.Owner.FoldTech = null;
                    }
                }
            }
        }

        /// <summary>
        /// Form spines mark shim flexes, which GetMesh and GetColliderAt return as empty.
        /// </summary>
        public bool IsShimFlex => mSpine is FormSpine;

        public bool IsCoining
        {
            get => Get(E3Flags.Coining);
            set
            {
                if (Set(E3Flags.Coining, value))
                {
                    var bl = PairedBendline;
                    if (bl is not null)
                        bl.IsCoining = value;
                }
            }
        }

        public bool IsDoubleSheet
        {
            get => Get(E3Flags.DoubleSheet);
            set => Set(E3Flags.DoubleSheet, value);
        }

        public bool IsFoldTooled
        {
            get => Get(E3Flags.FoldTooled);
            set => Set(E3Flags.FoldTooled, value);
        }

        public bool IsMountain
        {
            get => Get(E3Flags.MountainBend);
            set => Set(E3Flags.MountainBend, value);
        }

        public double KFactor
        {
            get => mSpine.KFactor;
            set
            {
                // Changes below 0.001 are ignored. Otherwise the spine is rebuilt with the new
                // factor, keeping thickness, radius, the signed angle and, for bump bends,
                // HeadFirst; Z bends keep their spine but still redraw and notify the model.
                if (mSpine.KFactor.EQ(value, 0.001))
                    return;

                // SpineAngle gives the prebend angle for flat bends, and the sign is negated for
                // down bends so the new spine keeps the bend direction.
                double angle = SpineAngle * (mSpine.IsDownBend ? -1 : 1);

                switch (mKind)
                {
                    case EKind.AirBend:
                        Spine = new AirBendSpine(Thickness, angle, mSpine.Radius, value);
                        break;

                    case EKind.BumpBend:
                        bool head = (mSpine as BumpBendSpine)?.HeadFirst == true;
                        Spine = new BumpBendSpine(Thickness, angle, mSpine.Radius, value) { HeadFirst = head };
                        break;

                    case EKind.FlatBend:
                        Spine = new FlatBendSpine(Thickness, angle, mSpine.Radius, value);
                        break;

                    case EKind.ZBend:
                        break;

                    default:
                        // Reached only by a kind that has no spine constructor here, such as
                        // PreBend.
                        throw new NotImplementedException();
                }

                Redraw();
                Model.UnfoldingChanged();
            }
        }

        public EKind Kind
        {
            get => mKind;
            set
            {
                if (mKind == value)
                    return;

                // Only air-to-bump and bump-to-air conversions exist; any other change of kind
                // throws before mKind is touched. A new bump spine takes IsFlipped as its
                // HeadFirst flag.
                if (mKind == EKind.AirBend && value == EKind.BumpBend)
                    Spine = new BumpBendSpine(Thickness, mSpine.Angle * (mSpine.IsDownBend ? -1 : 1), mSpine.Radius, mSpine.KFactor) { HeadFirst = IsFlipped };
                else if (mKind == EKind.BumpBend && value == EKind.AirBend)
                    Spine = new AirBendSpine(Thickness, mSpine.Angle * (mSpine.IsDownBend ? -1 : 1), mSpine.Radius, mSpine.KFactor);
                else
                    throw new NotImplementedException();
                mKind = value;
            }
        }

        /// <summary>
        /// Null when the entity has no model or the owner has no drawing; the first bendline with a
        /// matching UID wins.
        /// </summary>
        public E2Bendline? PairedBendline
            => Model?.Owner.Dwg?.Bendlines.FirstOrDefault(a => a.UID == mBendlineUID);

        public double Radius
        {
            get => mSpine.Radius;
            set
            {
                // Radius changes below 0.01 are ignored.
                if (mSpine.Radius.EQ(value, 0.01))
                    return;

                // Example: angle Pi/2 and radius going from 3 to 2 give deltaOffset 1*tan(Pi/4) =
                // 1 and deltaLength 1*Pi/4, about 0.785, so linearRatio is about 0.785.
                double
                    oldangle = SpineAngle,
                    angle = oldangle * (mSpine.IsDownBend ? -1 : 1),
                    deltaOffset = (mSpine.Radius - value)*Math.Tan(oldangle/2),
                    deltaLength = (mSpine.Radius - value)*oldangle/2,
                    linearRatio = deltaLength / deltaOffset;

                // Planes are adjusted before the spine is replaced, because deltaOffset and the
                // ratio were derived from the old radius.
                var resizer = new FlexResizer(this, deltaOffset, linearRatio);

                foreach (var plane in Model.Entities.OfType<E3Plane>())
                    resizer.AdjustPlane(plane);
                resizer.UpdateFlex();

                switch (mKind)
                {
                    case EKind.AirBend:   Spine = new AirBendSpine(Thickness, angle, value, KFactor);                                  break;
                    case EKind.BumpBend:  bool head = ((BumpBendSpine)Spine).HeadFirst; 
                                          Spine = new BumpBendSpine(Thickness, angle, value, KFactor) { HeadFirst = head };             break;
                    case EKind.FlatBend:  Spine = new FlatBendSpine(Thickness, angle, value, KFactor);                                 break;
                    default:              Debug.Suspicious(32);                                                                        break;
                }

                // The socket slides along its own Y axis by deltaOffset; going through the setter
                // also flushes the true shape, tail frames and ParallelEnts.
                Socket = new(mSocket.Org + mSocket.VecY * deltaOffset, mSocket.VecX, mSocket.VecY);
                PFire(EProp.Spine);
                Model.UnfoldingChanged();
            }
        }

        public short SeqNo
        {
            get => mSeqNo;
            set => mSeqNo = value;
        }

        public FlexSpine Spine
        {
            get => mSpine;
            private set
            {
                // Trims are rescaled in Y about 0 by the ratio of new to old flat length; for
                // example, a flat length going from 10 to 12 stretches every trim by 1.2, while
                // ratios within 0.0001 of 1 leave them alone. The tessellation and outer trims
                // depend on the trims, so they are dropped before RegenMeshes.
                mSpine      = value;
                var oldLen  = mFlatLength;
                mFlatLength = mSpine.GetSpine(0).Perimeter;

                double scale = mFlatLength / oldLen;
                if (mTrims is not null && !scale.EQ(1, 0.0001))
                {
                    var xfm = Matrix2.Scaling(Point2.Zero, 1, scale);
                    foreach (var trim in mTrims)
                        trim.Unfreeze().Xform(xfm).Freeze();
                }

                _trimTess   = null;
                _outerTrims = null;
                RegenMeshes();
            }
        }

        public CoordSystem Socket
        {
            get => mSocket;
            set
            {
                // Every frame derived from the socket is invalid afterwards, so the true shape,
                // both tail frames and ParallelEnts are flushed.
                mSocket = value;
                FlushTrueShape();
                _tailCS0Valid = _tailCS1Valid = false;
                _parallelEnts = null;
            }
        }

        public int SocketContour
        {
            set
            {
                mSocketContour = value;
                _parallelEnts  = null;
            }
        }

        /// <summary>
        /// The thick mesh is the fully bent mesh at lie 1.
        /// </summary>
        public override Mesh3 ThickMesh => _thickMesh ?? (_thickMesh = GetMesh(1));

        #endregion
        #region Computed properties

        /// <summary>
        /// True when any attached plane has an attach lie of -0.5 or less, which means it is one of
        /// the planes that Windward hides.
        /// </summary>
        public bool MultiLeeward => mWindward is not null && mWindward.Any(a => a.LeewardAttachLie <= -0.5);

        /// <summary>
        /// Yields only planes attached with LeewardAttachLie above -0.5. The setter keeps only
        /// E3Plane items and stores null when none remain.
        /// </summary>
        public override IEnumerable<E3Thick> Windward {
            get
            {
                if (mWindward is not null)
                    foreach (var windward in mWindward)
                        if (windward.LeewardAttachLie > -0.5)
                            yield return windward;
            }
            set
            {
                mWindward = value.OfType<E3Plane>().ToList();
                if (mWindward.Count == 0)
                    mWindward = null;
            }
        }

        /// <summary>
        /// Unlike Windward, lists every attached plane regardless of attach lie.
        /// </summary>
        public IEnumerable<E3Thick> Children
        {
            get
            {
                if (mWindward is not null)
                    foreach (var windward in mWindward)
                        yield return windward;
            }
        }

        public IEnumerable<E3Thick> ParallelEnts
        {
            get
            {
                if (_parallelEnts is not null)
                    return _parallelEnts;

                // Breadth-first walk from this flex. From a flex, every windward and leeward
                // neighbour is followed; the seen set stops revisits and cycles.
                var xref = Socket.VecX;
                var seen = new HashSet<E3Thick>() { this };
                var queue = new Queue<E3Thick>() { this };
                while (queue.Count > 0)
                {
                    E3Thick ent = queue.Dequeue();

                    var list = ent.Windward.ToList();
                    list.AddNonNull(ent.Leeward);

                    if (ent is E3Flex)
                    {
                        foreach (var win in list)
                        {
                            if (seen.Add(win))
                                queue.Enqueue(win);
                        }
                    }
                    else
                    {
                        foreach (var flex in list.OfType<E3Flex>())
                        {
                            // From a non-flex entity, only flexes whose socket X axis is parallel
                            // or antiparallel to this one's, with an absolute cosine of at least
                            // 0.9999, are followed.
                            if (!(Math.Abs(xref.CosineTo(flex.Socket.VecX)) < 0.9999) && seen.Add(flex))
                                queue.Enqueue(flex);
                        }
                    }
                }

                // The seed flex itself is part of the cached result.
                return _parallelEnts = seen.ToArray();
            }
        }

        public double[] FlangeHeights
        {
            get
            {
                // Element 0 measures from the leeward plane, element 1 from the first visible
                // windward plane; a missing plane leaves 0.
                double[] heights = new double[2];
                for (int i = 0; i < 2; i++)
                {
                    var plane = Windward.FirstOrDefault() as E3Plane;

                    if (i == 0)
                        plane = Leeward as E3Plane;
                    
                    if (plane is not null)
                    {
                        // for the front side, only consider the neighboring flex.. else, gather all neighboring flexes
                        var flexqs = i == 0 ? new[] { (E3Flex?)  plane.Leeward }
                                            : plane.Windward.OfType<E3Flex>().ToArray();

                        foreach (var flex in flexqs)
                        {
                            if (flex is not null)
                            {
                                // Only parallel neighbour flexes count: the height is the distance
                                // from this flex's outer corner to the line through the other
                                // flex's outer corner along its socket X, and the first value
                                // above 0.1 ends the search.
                                var para = Socket.VecX.CosineTo(flex.Socket.VecX);

                                if (!(Math.Abs(para) < 0.9999))
                                {
                                    var p = GetOuterCornerPoint(WindwardDescendants.Contains(flex));
                                    var q = flex.GetOuterCornerPoint(flex.WindwardDescendants.Contains(this));
                                    var q1 = q + flex.Socket.VecX;
                                    var proj = p.SnapToLine(q, q1);
                                    heights[i] = p.DistTo(proj);

                                    if (heights[i] > 0.1)
                                        break;
                                }
                            }
                        }

                        // Fallback when no neighbour gave a height: the largest distance, starting
                        // from 1, between the socket-X line through this corner and the plane's
                        // mid-thickness edges that run parallel to socket X, once projected onto
                        // the plane through the corner.
                        if (heights[i] < 0.1)
                        {
                            var p = GetOuterCornerPoint(WindwardDescendants.Contains(plane));
                            var q = p + Socket.VecX;
                            double h = 1;
                            foreach (var edge in plane.EnumEdges(E3Thick.EEdges.MidThickness))
                            {
                                var para = (edge.A - edge.B).CosineTo(Socket.VecX);

                                if (!(Math.Abs(para) < 0.9999))
                                {
                                    var proj = edge.A.SnapToPlane(new PlaneDef(p, plane.ThickVector));
                                    var dist = proj.DistToLine(p, q);
                                    if (dist > h)
                                        h = dist;
                                }
                            }

                            heights[i] = h;
                        }
                    }
                }

                return heights;
            }
        }

        public double[] WingLengths
        {
            get
            {
                // wings[0] est le Leeward à 90° ... 1 est le Windward à 90°
                // wings[2] est le Leeward le long du flex ... 3 est le Windward le long du flex
                double[] wings = new double[4];

                // Distances to the socket-X line are compared squared and only the largest is
                // rooted; lengths along the flex are measured as positions on the socket Y line.
                var cs1 = Socket;
                var pts = Leeward.OuterPoints;
                var pt1 = cs1.Org;
                var pt2 = cs1.Org + cs1.VecX;

                var dist = pts.MaxOrDefault(a => ((Point3)a).DistToLineSq(pt1, pt2));
                wings[0] = Math.Sqrt(dist);

                var pt3 = pt1 + cs1.VecY;
                dist = pts.MaxOrDefault(a => ((Point3)a).SnappedLieOn(pt1, pt3));
                wings[2] = dist;

                // maintenant... on gather les mêmes infos sur le côté Windward (wings 1 et 3) -- leurs parents peuvent être multiples
                dist = 0;
                // The windward side is measured from the bent tail frame, with positions taken
                // toward its negative Y.
                var cs2 = GetTailCS(1);
                pt1 = cs2.Org;
                pt2 = cs2.Org + cs2.VecX;

                foreach (var windward in Windward)
                {
                    pts = windward.OuterPoints;
                    // dist carries over between windward planes, so wings[1] is the root of the
                    // largest squared distance seen so far across all of them.
                    dist = Math.Max(dist, pts.MaxOrDefault(a => ((Point3)a).DistToLineSq(pt1, pt2)));
                    wings[1] = Math.Max(Math.Sqrt(dist), wings[1]);

                    var pt4 = pt1 - cs2.VecY;
                    dist = pts.MaxOrDefault(a => ((Point3)a).SnappedLieOn(pt1, pt4));
                    wings[3] = Math.Max(dist, wings[3]);
                }

                return wings;
            }
        }

        public IList<double> PhaseSplits
        {
            // Returns a copy of the stored splits, so edits to the result do not reach this flex.
            get => mPhaseSplits?.ToArray() ?? BA.NoDoubles;
            set
            {
                // Null or empty clears the splits. Otherwise each value must lie strictly between
                // 0 and 1 and rise strictly: [0.3, 0.7] is accepted, while [0.3, 0.3] or [0, 0.5]
                // throw and leave the stored splits unchanged.
                if (value is null || value.Count == 0)
                {
                    mPhaseSplits = null;
                    return;
                }

                // check on the validity of the settings
                for (int i = 0; i < value.Count; i++)
                {
                    if (value[i] <= 0 || value[i] >= 1)
                        throw new ArgumentOutOfRangeException(nameof(value));

                    if (i > 0 && value[i] <= value[i - 1])
                        throw new ArgumentException("increasing series of values needed");
                }

                mPhaseSplits = value.ToArray();
            }
        }

        /// <summary>
        /// For example, two splits give three phases.
        /// </summary>
        public int PhaseCount => (mPhaseSplits is null) ? 1 : mPhaseSplits.Length + 1;

        public IEnumerable<Pline> Trims {
            get => mTrims;
            set
            {
                // The flat length becomes the Y extent of the new trims' bound rather than a spine
                // perimeter. Every derived cache is dropped and the DoubleSheet flag is cleared,
                // as RegenMeshes does.
                mTrims = value.ToArray();
                var bound = new Bound2(mTrims);
                mFlatLength = bound.YMax - bound.YMin;

                _thickMesh      = _zeroMesh = _oneMesh = null;
                _outerTrims     = _innerTrims = null;
                _minorSpans     = null;
                _outerPoints    = null;
                _trimTess       = null;
                _tailCS0Valid  = _tailCS1Valid = false;
                _collider       = _flatCollider = _prebendCollider = null;
                _stlFaces0      = _stlFaces1 = null;
                mFlags          &= ~E3Flags.DoubleSheet;
                PFire(EProp.Trims);
            }
        }
        public IList<Pline> OuterTrims
        {
            get
            {
                // Set first so InnerTrims never returns null, even when a single trim or a failed
                // marking leaves nothing inner.
                _innerTrims ??= Array.Empty<Pline>();
                
                // A single trim is its own outer outline and is returned directly without caching.
                if (mTrims.Length == 1)
                    return mTrims;

                if (_outerTrims is null)
                {
                    // Marking runs on clones inside a scratch drawing, so the IsOuter flags are
                    // set without touching mTrims; the slow pass runs only when the quick one
                    // fails.
                    var dwg = new Drawing2();
                    mTrims.ForEach(p => dwg.Add((Pline)p.Clone()));
                    if (dwg.DoQuickMarkInOut() || dwg.DoSlowMarkInOut())
                    {
                        _outerTrims = dwg.Entities.OfType<E2Pline>().Select(a => a.Pline).Where(a => a.IsOuter).ToArray();
                        _innerTrims = dwg.Entities.OfType<E2Pline>().Select(a => a.Pline).Where(a => !a.IsOuter).ToArray();
                        // If marking finds no outer outline, the trim with the largest
                        // bounding-box area is taken as outer and the rest as inner.
                        if (_outerTrims.Length == 0)
                        {
                            _outerTrims = new Pline[] { mTrims.MaxBy(a => a.Bound.Area) };
                            _innerTrims = mTrims.Except(_outerTrims[0]).ToArray();
                        }
                    }
                    else
                    {
                        // When both marking passes fail, every trim is treated as outer.
                        _outerTrims = mTrims;
                    }
                }

                return _outerTrims;
            }
        }

        public IList<Pline> InnerTrims
        {
            get
            {
                // Reading OuterTrims fills _innerTrims as a side effect.
                _ = OuterTrims;
                return _innerTrims!;
            }
        }

        public IReadOnlyList<DRange> XMinorSpans
        {
            get
            {
                if (_minorSpans is null)
                {
                    _minorSpans = new();
                    // The tolerance is 0.1 or a tenth of the flat length, whichever is smaller;
                    // for example, a flat length of 0.5 gives 0.05. The bound covers all trims,
                    // not only the outer ones.
                    double tol = Math.Min(0.1, mFlatLength * 0.1);
                    var bound = new Bound2(mTrims.SelectMany(a => a.Nodes));

                    foreach (var trim in OuterTrims)
                    {
                        var a = DRange.Empty;
                        var b = DRange.Empty;

                        // Nodes on the bottom edge widen b and nodes on the top edge widen a; each
                        // outer trim keeps the narrower of the two X ranges.
                        foreach (var node in trim.Nodes)
                        {
                            if (node.Y.EQ(bound.YMin, tol))
                                b += node.X;
                            else if (node.Y.EQ(bound.YMax, tol))
                                a += node.X;
                        }

                        _minorSpans.Add((b.Length < a.Length) ? b : a);
                    }
                }

                return _minorSpans!;
            }
        }

        public List<DRange> XSpans
        {
            get
            {
                // Recomputed on every read from the X extent of each outer trim.
                List<DRange> spans = new();

                foreach (var trim in OuterTrims)
                {
                    var bound = trim.Bound;
                    spans.Add(new DRange(bound.XMin, bound.XMax));
                }

                return spans;
            }
        }
        #endregion
        #region Public methods

        public void Attach(E3Plane plane, double attachLie = 1)
        {
            // Refuses a plane that already has this flex among its windward descendants, since
            // attaching it would close a loop.
            if (plane.WindwardDescendants.Contains(this))
            {
                Debug.Suspicious(1);
                return;
            }

            // LeewardAttachLie is written only when the plane is newly added; re-attaching keeps
            // its earlier value but still sets the leeward link.
            if (!(mWindward ?? (mWindward = new())).Contains(plane))
            {
                mWindward.Add(plane);
                plane.LeewardAttachLie = attachLie;
            }

            plane.Leeward = this;
            _parallelEnts = null;
        }

        /// <summary>
        /// This function is used in model-to-unfolding conversions to calculate the ConnectingLie of the plane from the unfolding.. it's a subtle mess because
        /// despite the plane might have an inner radius removed, it's considered along the neutral plane of the adjacent flex ... and is thus a little offset.
        /// </summary>
        public double ComputeConnectingLie(E3Plane ep)
        {
            // Each straight segment start of the plane's true shape, moved to mid-thickness, is
            // checked against the tail line first (result 1) and then the socket line (result 0),
            // with a 0.01 tolerance. A point on both lines therefore gives 1, and so does no
            // match.
            var cs2 = GetTailCS(1);
            var pt1 = mSocket.Org;
            var pt2 = mSocket.Org + mSocket.VecX;
            var pt3 = cs2.Org;
            var pt4 = cs2.Org + cs2.VecX;
            var half = ep.ThickVector / 2; 

            foreach (var seg3 in ep.TrueShape.SelectMany(a => a.Segs))
            {
                if (!seg3.IsCurved)
                {
                    var auxPt1 = seg3.A * ep.Xfm + half;

                    if (auxPt1.DistToLine(pt3, pt4) < 0.01)
                        return 1;

                    if (auxPt1.DistToLine(pt1, pt2) < 0.01)
                        return 0;
                }
            }

            return 1;
        }

        /// <summary>
        /// Retourne vrai si les deux flexes sont deux flans en U... et pliés simultanément par un poinçon simple
        /// </summary>
        public bool CanGroupDoubleSheet(E3Flex other)
        {
            // True only when the model lists the two flexes as inner and outer of one double bend,
            // in either order.
            if (other is null || other == this)
                return false;

            var doubleBends = Model.GatherDoubleBends();

            foreach (var bend in doubleBends)
            {
                if (bend.Inner == this && bend.Outer == other)
                    return true;
                else if (bend.Outer == this && bend.Inner == other)
                    return true;
            }

            return false;
        }

        public bool CanGroupWith(E3Flex other, PoseSheet flat)
        {
            // Cheap checks come first: identical spine, phase count and pre- and post-bent flags.
            if (this == other)
                return false;

            if (!Spine.EQ(other.Spine))
                return false;

            if (PhaseCount != other.PhaseCount)
                return false;

            if (IsPreBent != other.IsPreBent)
                return false;

            if (IsPostBent != other.IsPostBent)
                return false;

            // Both sockets are moved by their leeward pose in the flat sheet so they are compared
            // in one frame; the X and Y axes must align and the Z axes must agree to a cosine of
            // 0.999999.
            var cs1 = mSocket;
            cs1.Xform(flat[Leeward].Xfm);

            var cs2 = other.mSocket;
            cs2.Xform(flat[other.Leeward].Xfm);

            if (!cs1.VecX.AlignedTo(cs2.VecX) || !cs1.VecY.AlignedTo(cs2.VecY))
                return false;

            if (cs1.VecZ.CosineTo(cs2.VecZ) < 0.999999)
                return false;

            // The flexes group when this socket origin, or this flex's tail at its FlexLie in the
            // pose, lies within 0.05 of the other socket's X line.
            bool aligned = cs1.Org.DistToLine(cs2.Org, cs2.Org + cs2.VecX) <= 0.05;

            var cs3 = GetTailCS(flat[this].FlexLie);
            cs3.Xform(flat[this].Xfm);
            aligned |= cs3.Org.DistToLine(cs2.Org, cs2.Org + cs2.VecX) <= 0.05;

            return aligned;
        }

        public override void Detach(E3Thick other)
        {
            if (other == Leeward)
                Leeward = null;

            if (mWindward is not null)
            {
                mWindward.Remove(other as E3Plane);
                if (mWindward.Count == 0)
                    mWindward = null;
            }
        }

        public void ExportSurfaces(List<Surface> surfs, Matrix3 xfmExtra, double bendLie)
        {
            try
            {
                // Only a spine made of a single segment at bendLie produces surfaces.
                var spine = mSpine.GetSpine(bendLie);
                if (spine.Count != 1)
                    return;

                var seg = spine[0];
                var xfm = Matrix3.Between(GetPlugCS(bendLie), mSocket) * xfmExtra;
                var pts = new Point3[4, 3];
                var arcs = new Arc3[4];
                var lins = new Line3[4];
                double offset = (Thickness / 2);
                bool flip = false;

                if (mSpine is AirBendSpine air)
                    flip = air.IsDownBend;
                if (mSpine is BumpBendSpine bump)
                    flip = bump.IsDownBend;

                for (int i = 0; i < mTrims.Length; i++)
                {
                    var trim = mTrims[i];
                    var bound = trim.Bound;

                    // Rows 0 and 1 of pts hold the points offset outward at the trim's XMin and
                    // XMax, rows 2 and 3 the inward ones; columns are the segment start, middle
                    // and end.
                    for (int j = 0; j < 2; j++)
                    {
                        for (int cur = 0; cur <= 2; cur++)
                        {
                            var pt = seg.GetPointAt(cur / 2.0);
                            var ang = seg.GetSlopeAt(cur / 2.0) + Pi / 2;
                            var pt2 = new Point3(pt.X, pt.Y, j == 0 ? bound.XMin : bound.XMax);
                            var vec = Geo.V3(Math.Cos(ang), Math.Sin(ang), 0);
                            pts[j, cur] = (pt2 + vec * offset) * xfm;
                            pts[j + 2, cur] = (pt2 + vec * -offset) * xfm;
                        }
                    }

                    // add two cylinder
                    if (!bendLie.IsZero())
                    {
                        // When bent, each row becomes a three-point arc. Rows 0 and 1 form one
                        // cylinder and rows 2 and 3 the other, with opposite flip set by the
                        // down-bend state; the XMin and XMax end faces are planar contours closed
                        // by straight lines between rows.
                        for (int cur = 0; cur < 4; cur++)
                            arcs[cur] = new Arc3(pts[cur, 0], pts[cur, 1], pts[cur, 2], pts[cur, 2]);

                        lins[0] = new(pts[0, 2], pts[2, 2]);
                        lins[1] = new(pts[2, 0], pts[0, 0]);
                        lins[2] = new(pts[1, 2], pts[3, 2]);
                        lins[3] = new(pts[3, 0], pts[1, 0]);
                        surfs.Add(new Cylinder(arcs[0], arcs[1]) { IsFlipped = !flip });
                        surfs.Add(new Cylinder(arcs[2], arcs[3]) { IsFlipped = flip });

                        arcs[2] = new Arc3(pts[2, 2], pts[2, 1], pts[2, 0], pts[2, 0]);
                        var contour = new Contour3(new Curve3[] { arcs[0], lins[0], arcs[2], lins[1] });
                        surfs.Add(new Plane(new[] { contour }, -Vector3.ZAxis * xfm));

                        arcs[3] = new Arc3(pts[3, 2], pts[3, 1], pts[3, 0], pts[3, 0]);
                        contour = new Contour3(new Curve3[] { arcs[1], lins[2], arcs[3], lins[3] });
                        surfs.Add(new Plane(new[] { contour }, Vector3.ZAxis * xfm));
                    }
                    // add four planes
                    else
                    {
                        // When flat, the four rows give four quads: the two broad faces and the
                        // two side faces at XMin and XMax.
                        surfs.Add(new Polygon3(new[] { pts[0, 0], pts[1, 0], pts[1, 2], pts[0, 2] }, Vector3.Zero));
                        surfs.Add(new Polygon3(new[] { pts[2, 0], pts[2, 2], pts[3, 2], pts[3, 0] }, Vector3.Zero));
                        surfs.Add(new Polygon3(new[] { pts[0, 2], pts[2, 2], pts[2, 0], pts[0, 0] }, Vector3.Zero));
                        surfs.Add(new Polygon3(new[] { pts[1, 2], pts[1, 0], pts[3, 0], pts[3, 2] }, Vector3.Zero));
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Intervertit les parties de début et de fin de la structure du flex ... peut être nécessaire en cas de changement de grain
        /// </summary>
        public void FlipHeadAndTail()
        {
            // intervertit Org et les vecteurs du socket
            var cs = GetTailCS(1);
            // The new socket sits at the old bent tail with X and Y reversed. The trims turn 180
            // degrees about (0, centre Y of their bound), which maps (x, y) to (-x, 2c - y): a
            // trim spanning Y 0..10 still spans 0..10, but X range [2, 5] becomes [-5, -2].
            mSocket = new(cs.Org, -cs.VecX, -cs.VecY);
            Bound2d bound = Bound2d.Empty;

            foreach (var trim in mTrims)
                bound.Union(trim.ExactBound);
            
            var xfm = Matrix2.Rotation(Geo.P2(0, bound.Center.Y), Pi);

            foreach (var trim in mTrims)
                trim.Unfreeze().Xform(xfm).Freeze();

            // Tail frames, spans, outer trims and the tessellation all depend on the trim layout,
            // so they are dropped before the meshes are regenerated.
            _tailCS0Valid = _tailCS1Valid = false;
            _minorSpans = null;
            _outerTrims = null;
            _trimTess = null;
            RegenMeshes();
        }

        public void GetAxis(out Point3 a, out Point3 b)
        {
            // The axis lies along socket X, offset along socket Z by half the thickness plus the
            // radius, on the negative side for down bends; thickness 2 and radius 3 give an offset
            // of 4.
            double offset = Thickness /2 + Radius;
            if (Spine.IsDownBend)
                offset = -offset;

            a = Socket.Org + Socket.VecZ * offset;
            b = a + Socket.VecX;
        }

        // le Collider suit les mêmes géométries que le Mesh. Et comme sur les autres entités, le Lie gère l'interpolation entre le Flat et les autres formes.
        public Collider GetColliderAt(double lie)
        {
            // Shim flexes have no collider and lies 0 and 1 use their own caches; any other lie
            // reuses the last intermediate collider only when the lie matches.
            if (IsShimFlex)
                return Flux.Collider.Empty;

            if (lie.IsZero())
                return FlatCollider;

            if (lie.EQ(1))
                return Collider;

            if (lie.EQ(_prebendColliderLie) && _prebendCollider is not null)
                return _prebendCollider;

            // The lie is stored before GetMesh reads it, replacing the single cached intermediate
            // collider.
            return _prebendCollider = new(GetMesh(_prebendColliderLie = lie));
        }

        public Point3 GetMarkerPoint(double xPos, double fBendlie)
        {
            // Walks the spine at fBendlie until half the perimeter is reached. Segment lengths 4,
            // 6 and 4 give a target of 7, reached 3 into the second segment, at fraction 0.5. xPos
            // becomes the local Z, which the plug-to-socket transform maps onto socket X.
            var pt = Point2.Nil;
            var spine = mSpine.GetSpine(fBendlie);
            double len = spine.Perimeter / 2;

            foreach (var seg in spine.Segs)
            {
                double segLen = seg.Length;
                if (segLen >= len)
                {
                    pt = seg.GetPointAt(len / segLen);
                    break;
                }
                len -= segLen;
            }

            var pt4 = Geo.P3(pt.X, pt.Y, xPos);
            var xfm = Matrix3.Between(GetPlugCS(fBendlie), mSocket);
            return pt4 * xfm;
        }

        /// <summary>
        /// Heals the raw triangle soup from GetSTLFaces and labels the result with the entity UID.
        /// </summary>
        public STLModel GetSTLModel(double lie)
        {
            var faces = GetSTLFaces(lie);
            var healer = new STLHealer(faces);
            var points = healer.Output($"Flex #{UID}");

            return new(points);
        }

        public IReadOnlyList<Point3> GetSTLFaces(double lie)
        {
            // Lies 0 and 1 are served from cache; any other lie is rebuilt on every call.
            if (lie.IsZero() && _stlFaces0 is not null)
                return _stlFaces0;
            
            if (lie.EQ(1) && _stlFaces1 is not null)
                return _stlFaces1;

            if (_trimTess is null)
                ComputeTessellation();

            var spine = mSpine.GetSpine(lie);
            var segs = spine.Segs.ToArray();
            var pvs = new List<(Point3 pt, Vector3 v)>();
            var xfm = Matrix3.Between(GetPlugCS(lie), mSocket);
            var bound = new Bound2d(_trimTess!.Pts);

            foreach (var curPt in _trimTess!.Pts)
            {
                // Tessellation Y holds a segment index plus a fraction; 1.25, for example, means a
                // quarter of the way along segment 1 of the spine at this lie.
                var idx = (int)curPt.Y;
                var pos = curPt.Y - idx;

                // For a bump spine that has two segments at this lie, the fraction alone is spread
                // over both by the first segment's share s of the perimeter: s = 0.4 and fraction
                // 0.6 give segment 1 at (0.6 - 0.4)/0.6, about 0.33.
                if (mSpine is BumpBendSpine && spine.Count == 2)
                {
                    double s = segs[0].Length / spine.Perimeter;
                    if (pos < s)
                    {
                        idx = 0;
                        pos /= s;
                    }
                    else
                    {
                        idx = 1;
                        pos = (pos - s) / (1 - s);
                    }
                }

                var pt = segs[idx].GetPointAt(pos);
                var ang = segs[idx].GetSlopeAt(pos) + Pi / 2;
                var pt4 = Geo.P3(pt.X, pt.Y, curPt.X) * xfm;
                var vec = Geo.V3(Math.Cos(ang), Math.Sin(ang), 0) * xfm;
                pvs.Add((pt4, vec));
            }

            // The top skin uses the indices in order offset by plus half a thickness, the bottom
            // skin the same indices in reverse order offset by minus, so the two skins wind
            // opposite ways.
            double ht = mSpine.Thickness / 2;
            var triangles = _trimTess.Indices;
            // The low 24 bits of each index (mask 0xFFFFFF) hold the vertex number; bkedge sits
            // above them and flags the edge from that vertex to the next corner of its triangle.
            var verts = triangles.Select(idx => pvs[idx & 0xFFFFFF]).Select(pv => pv.pt + pv.v * ht).ToList();
            verts.AddRange(triangles.Reversed().Select(idx => pvs[idx & 0xFFFFFF]).Select(pv => pv.pt - pv.v * ht));

            for (int i = 0; i < triangles.Count; i++)
            {
                // k is the next corner of the same triangle, wrapping in groups of three: i = 3, 4
                // and 5 give k = 4, 5 and 3.
                int k = 3 * (i / 3) + (i + 1) % 3;

                int i1 = triangles[i] & 0xFFFFFF, i2 = triangles[k] & 0xFFFFFF;
                bool edge = (triangles[i] & bkedge) != 0;
                if (edge)
                {
                    // if edge line is on top of the bound limits, there is no external face
                    bool cancel = false;
                    var pta = _trimTess.Pts[i1];
                    var ptb = _trimTess.Pts[i2];
                    // A flagged edge at constant Y on the bound's bottom, or on its top while any
                    // non-shim plane is a windward descendant, gets no side wall.
                    if (pta.Y.EQ(ptb.Y))
                        cancel = (pta.Y.EQ(bound.YMin) || (pta.Y.EQ(bound.YMax) && WindwardDescendants.Any(a => !a.IsShimPlane)));

                    if (cancel)
                        edge = false;
                }

                if (edge)
                {
                    var (pt, n) = pvs[i1];
                    var pta = pt + n * ht;
                    var ptb = pt - n * ht;

                    (pt, n) = pvs[i2];
                    var pta2 = pt + n * ht;
                    var ptb2 = pt - n * ht;

                    // Two triangles close the quad between the top and bottom copies of the edge's
                    // two end points.
                    verts.AddM(pta2, pta, ptb, pta2, ptb, ptb2);
                }
            }

            // Separate arrays are stored for lie 0 and lie 1 so later calls return them directly.
            if (lie.IsZero())
                _stlFaces0 = verts.ToArray();
            
            if (lie.EQ(1))
                _stlFaces1 = verts.ToArray();
            
            return verts;
        }

        /// <summary>
        /// Same point mapping as GetSTLFaces, but vertices stay in the plug frame and the mesh
        /// builders apply the plug-to-socket transform.
        /// </summary>
        public Mesh3 GetMesh(double lie)
        {
            if (IsShimFlex)
                return Mesh3.Empty;

            if (lie.IsZero() && _zeroMesh is not null)
                return _zeroMesh;

            if (lie.EQ(1) && _oneMesh is not null)
                return _oneMesh;

            if (_trimTess is null)
                ComputeTessellation();

            var spine = mSpine.GetSpine(lie);
            var segs = spine.Count.Generate().Select(a => spine[a]).ToArray();
            var pvs = new List<(Point3 pt, Vector3 v)>();

            foreach (var curPt in _trimTess!.Pts)
            {
                var idx = (int)curPt.Y;
                var pos = curPt.Y - idx;

                if (mSpine is BumpBendSpine && spine.Count == 2)
                {
                    double s = segs[0].Length / spine.Perimeter;
                    if (pos < s)
                    {
                        idx = 0;
                        pos /= s;
                    }
                    else
                    {
                        idx = 1;
                        pos = (pos - s) / (1 - s);
                    }
                }

                var pt = segs[idx].GetPointAt(pos);
                var ang = segs[idx].GetSlopeAt(pos) + Pi / 2;
                var pt4 = Geo.P3(pt.X, pt.Y, curPt.X);
                var vec = Geo.V3(Math.Cos(ang), Math.Sin(ang), 0);
                pvs.Add((pt4, vec));
            }

            var mesh = new Mesh3();
            double ht = mSpine.Thickness / 2;
            var xfm = Matrix3.Between(GetPlugCS(lie), mSocket);
            var builder = new SimpleMeshBuilder(mesh, xfm);
            var triangles = _trimTess.Indices;

            // Normals are negated when the socket Z opposes the leeward plane's thickness vector;
            // the cast requires Leeward to be an E3Plane.
            int orientation = 1;
            if (mSocket.VecZ.Opposing(((E3Plane)Leeward).ThickVector))
                orientation = -1;

            // core
            foreach (var idx in triangles)
            {
                var (pt, n) = pvs[idx & 0xFFFFFF];
                builder.AddVertex(pt + n*ht, n * orientation, (idx & bkedge) != 0);
            }

            // on facilite une suture en inversant le sens des triangles de cette coque
            builder.ReverseTriangles = true;
            foreach (var idx in triangles)
            {
                var (pt, n) = pvs[idx & 0xFFFFFF];
                builder.AddVertex(pt - n*ht, n * orientation, (idx & bkedge) != 0);
            }
            builder.ReverseTriangles = false;

            // surface
            var smoother = new SmoothMeshBuilder(mesh, xfm);
            // Each tessellation point adds two smoother points, the top at 2i and the bottom at 2i
            // + 1, which the side-wall indices below depend on.
            foreach (var (pt, n) in pvs)
            {
                smoother.AddPt(pt + n*ht);
                smoother.AddPt(pt - n*ht);
            }

            for (int i = 0; i < triangles.Count; i++)
            {
                if ((triangles[i] & bkedge) == 0)
                    continue;

                int k = 3 * (i / 3) + (i + 1) % 3;
                int i1 = triangles[i] & 0xFFFFFF, i2 = triangles[k] & 0xFFFFFF;
                // Each flagged edge from i1 to i2 becomes two triangles joining the top and bottom
                // copies of both end points.
                smoother.AddIdx(i1 * 2, i1 * 2 + 1, i2 * 2, i1 * 2 + 1, i2 * 2 + 1, i2 * 2);
            }

            smoother.Build();

            // sauvegarde du résultat...
            if (lie.IsZero())
                _zeroMesh = mesh;
            else if (lie.EQ(1))
                _oneMesh = mesh;
            
            return mesh;
        }

        /// <summary>
        /// Retourne 'phaseLie' quand PhaseCount vaut 1...
        /// </summary>
        public double GetOverallLie(int phase, double phaseLie)
        {
            // With one phase the lie passes through unchanged. With splits [0.3, 0.7], phase 0
            // maps into 0..0.3, phase 1 into 0.3..0.7 and phase 2 into 0.7..1.
            if (PhaseCount <= 1)
                return phaseLie;

            double start = (phase == 0)                  ? 0 : mPhaseSplits![phase - 1];
            double end   = (phase == mPhaseSplits!.Length) ? 1 : mPhaseSplits![phase];

            return phaseLie.Along(start, end);
        }

        /// <summary>
        ///  on veut le coin extérieur, sur le côté windward ou leeward.
        /// </summary>
        public Point3 GetOuterCornerPoint(bool windWard)
        {
            // Only air and bump bends are handled; any other kind returns the socket origin.
            if (Kind != EKind.AirBend && Kind != EKind.BumpBend)
            {
                Debug.Suspicious(20);
                return Socket.Org;
            }

            var spine = mSpine;

            // The angle is clamped to 0..Pi/2 before halving. Example: 90 degrees, radius 1 and
            // thickness 2 give 3*tan(45 degrees) = 3. The offset moves half a thickness along Z,
            // with a sign set by the bend direction.
            double 
                exBend = (spine.Radius + spine.Thickness) * Math.Tan(Math.Abs(spine.Angle).Clamp(0, Pi/2) / 2),
                offset = spine.Thickness/2 * (spine.IsDownBend ? 1 : -1);

            if (windWard)
            {
                // The windward corner steps back from the bent tail along its negative Y; the
                // leeward corner steps forward from the socket along positive Y.
                var cs      = GetTailCS(1);
                var base2   = cs.Org + cs.VecZ * offset;
                return base2 + cs.VecY * -exBend;
            }
            else
            {
                var base1   = mSocket.Org + mSocket.VecZ * offset;
                return base1 + mSocket.VecY * exBend;
            }
        }

        /// <summary>
        /// retourne le système de coordonnées de départ du spine, 
        /// l'axe X donne la direction de pliage
        /// </summary>
        public CoordSystem GetPlugCS(double lie)
        {
            // Local points carry trim X as Z, so this frame, whose X is the world Z and whose Y is
            // the start tangent, maps trim X onto socket X and the spine start direction onto
            // socket Y.
            var spine   = mSpine.GetSpine(lie);
            var var     = spine[0].GetSlopeAt(0) ;
            return new((Point3)spine.P1, Vector3.ZAxis, Geo.V3(Math.Cos(var), Math.Sin(var), 0));
        }

        public CoordSystem GetProcessCS(double lie)
        {
            // The process angle turns a quarter turn toward zero: a negative angle adds Pi/2 and
            // flips Z, any other subtracts Pi/2. For example, -Pi/3 becomes Pi/6 with Z negated.
            var (pt, ang) = mSpine.GetProcessCS(lie);
            double segAng = ang;
            var offZ = Vector3.ZAxis;

            if (segAng < 0)
            {
                segAng += Pi/2;
                offZ = -offZ;
            }
            else
                segAng -= Pi/2;

            var cs = new CoordSystem(Geo.P3(pt.X, pt.Y, 0), offZ, Geo.V3(Math.Cos(segAng), Math.Sin(segAng), 0));
            cs.Xform(Matrix3.Between(GetPlugCS(lie), mSocket));
            return cs;
        }

        /// <summary>
        /// Frame at the spine end, with the end tangent as its Y, moved into model space; the
        /// frames for lie 0 and lie 1 are cached until the socket, trims or spine change.
        /// </summary>
        public CoordSystem GetTailCS(double lie = 1)
        {
            // hot look ups
            if (_tailCS0Valid && lie.IsZero())
                return _tailCS0;

            if (_tailCS1Valid && lie.EQ(1))
                return _tailCS1;

            var spine   = mSpine.GetSpine(lie);
            var seg     = spine[^1];
            double ang  = seg.GetSlopeAt(1);
            var xfm     = Matrix3.Between(GetPlugCS(lie), mSocket);
            var cs      = new CoordSystem((Point3)seg.B, Vector3.ZAxis, Geo.V3(Math.Cos(ang), Math.Sin(ang), 0));
            cs.Xform(xfm);
            
            if (lie.IsZero())
            {
                _tailCS0 = cs;
                _tailCS0Valid = true;
            }
            else if (lie.EQ(1))
            {
                _tailCS1 = cs;
                _tailCS1Valid = true;
            }

            return cs;
        }

        /// <summary>
        /// deux flexes sont liés s'ils ont des descendants en commun
        /// </summary>
        public bool IsHardBoundTo(E3Flex other)
            => WindwardDescendants.Intersects(other.WindwardDescendants.ToList());

        /// <summary>
        /// deux flexes sont voisins s'ils ont en commun une surface
        /// </summary>
        public bool IsNeighborOf(E3Flex other)
            => Windward.Contains(other.Leeward) || other.Windward.Contains(Leeward); 

        /// <summary>
        /// Mirrors across X: the mirrored socket has its X axis negated, and each trim is mirrored
        /// in 2D and reversed, which undoes the winding flip the mirror causes. The mountain flag
        /// toggles and DoubleSheet and BoundValid are cleared; the constructor normalizes the new
        /// trims again.
        /// </summary>
        public override E3Thick Mirrored()
        {
            var (xfm3, xfm2) = (Matrix3.XMirror, Matrix2.HMirror);
            var socket = mSocket;
            var newSocket = new CoordSystem(socket.Org * xfm3, -socket.VecX * xfm3, socket.VecY * xfm3);
            var newTrims = mTrims.Select(p => p.Clone().Xform(xfm2).Reverse()).ToArray();

            var flex = new E3Flex(BA.Clone(mSpine), newTrims, mBendlineUID, mSeqNo)
            {
                mUID = mUID,
                mColor = mColor,
                mFlags = (mFlags ^ E3Flags.MountainBend) & ~(E3Flags.DoubleSheet | E3Flags.BoundValid),
                mPhaseSplits = PhaseSplits.ToArray(),
                mSocketContour = mSocketContour,
                mSocket = newSocket,
                Moniker = Moniker,
            };

            // windward and leeward references are not settled yet
            return flex;
        }

        /// <summary>
        /// Unlinks both directions: the leeward entity drops this flex, and each visible windward
        /// plane is told to detach it before the list is discarded.
        /// </summary>
        public override void PrepareToRemove()
        {
            Leeward?.Detach(this);
            Leeward = null;

            // and actually dismiss the parent relations
            foreach (var win in Windward)
                win.Detach((E3Flex)this);
            mWindward = null;
        }

        public override void UpdateThickness(double oldT, double newT, bool outer)
        {
            // Example with radius 3 and thickness going from 2 to 3: an outer change gives radius
            // 2, an inner change gives 2.5, and an outer change on a down bend keeps 3. Z bends
            // are rebuilt from the flat width instead of the k-factor.
            double angle = (mSpine as FlatBendSpine)?.PrebendAngle ?? mSpine.Angle;
            angle *= mSpine.IsDownBend ? -1 : 1;
            var radius = mSpine.Radius + (oldT - newT)/(outer ? 1 : 2);

            if (outer && mSpine.IsDownBend)
                radius = mSpine.Radius; // no change in outer radius if plunging below the sheet

            switch (Kind)
            {
                case EKind.AirBend:   Spine = new AirBendSpine(newT, angle, radius, mSpine.KFactor);                          break;
                case EKind.BumpBend:  bool head = ((BumpBendSpine)Spine).HeadFirst; 
                                      Spine = new BumpBendSpine(newT, angle, radius, mSpine.KFactor) { HeadFirst = head };    break;
                case EKind.ZBend:     Spine = new ZBendSpine(newT, angle, radius, mSpine.FlatWidth, double.NaN);              break;
                case EKind.FlatBend:  Spine = new FlatBendSpine(newT, angle, radius, mSpine.KFactor);                         break;
                default:              Except.Unexpected();                                                                    break;
            }

            // For outer changes the socket moves half the thickness change along its Z; going from
            // 2 to 3 shifts it by 0.5.
            if (outer)
            {
                var newSocket = Socket;
                newSocket.Xform(Matrix3.Translation(Socket.VecZ * ((newT - oldT) / 2)));
                Socket = newSocket;
            }

            Redraw();
        }

        /// <summary>
        /// Flushing the true shape is handled by a redraw.
        /// </summary>
        public override void FlushTrueShape() => Redraw();

        public override E3Thick Leeward
        {
            get => mLeeward;
            set
            {
                // The leeward link feeds ParallelEnts and mesh orientation, so both the shape and
                // the traversal cache are flushed.
                mLeeward = value;
                FlushTrueShape();
                _parallelEnts = null;
            }
        }

        /// <summary>
        /// Cached until RegenMeshes or the Trims setter clears it.
        /// </summary>
        public override Point3f[] OuterPoints => _outerPoints ?? (_outerPoints = ThickMesh.Position.ToArray());
        #endregion
        #region Private methods + props...

        protected override void XformImp(Matrix3 xfm)
        {
            // The socket follows the transform. A mirroring transform also flips the bend
            // direction and the mountain flag and drops the trim-dependent caches before the
            // meshes are regenerated.
            mSocket.Xform(xfm);
            FlushTrueShape();

            if (xfm.HasMirror)
            {
                mSpine.IsDownBend = !mSpine.IsDownBend;
                IsMountain = !IsMountain;
                _trimTess = null;
                _outerTrims = null;
            }

            RegenMeshes();
        }

        /// <summary>
        /// Flat-bend spines report their prebend angle here; every other spine reports its Angle.
        /// </summary>
        private double SpineAngle => (mSpine as FlatBendSpine)?.PrebendAngle ?? mSpine.Angle;

        private void ComputeTessellation()
        {
            // Reports trims that reach more than 1E-3 outside 0 to the flat perimeter in Y.
            const double Eps = 1E-3;
            var basespine = mSpine.GetSpine(0);
            var bentspine = mSpine.GetSpine(mSpine.FullBentLie);
            var bound = new Bound2(mTrims);

            if (bound.YMin < -Eps || bound.YMax > basespine.Perimeter + Eps)
                Debug.Suspicious(30, bound.YMin.ToS(2), bound.YMax.ToS(2), basespine.Perimeter.ToS(2));

            // ys1 collects the slice heights for triangulation, with curved segments split into
            // GetArcSteps pieces at the mid-thickness radius; ys0 collects only segment
            // boundaries.
            var ys0 = new List<double>();
            var ys1 = new List<double>();
            double len = 0;

            // crée une grille plane... utilisée par la triangulation
            ys1.Add(len);
            ys0.Add(len);

            for (int i = 0; i < bentspine.Count; i++)
            {
                var seg = bentspine[i];
                double sublen = seg.Length;

                // tesselle les arcs
                int iters = 1;
                if (seg.IsCurved)
                    iters = Geo.GetArcSteps(seg.Radius + mSpine.Thickness / 2, seg.AngularSpan, Geo.TessErr);

                for (int j = 1; j <= iters; j++)
                {
                    len += sublen / iters;
                    ys1.Add(len);
                }

                ys0.Add(len);
            }

            // normalize to the flat length... as the spines are length preserving, measurement drift may appear when subdividing..
            double scale = basespine.Perimeter/ys1[^1];
            for (int i = 0; i < ys1.Count; i++)
                ys1[i] *= scale;

            for (int i = 0; i < ys0.Count; i++)
                ys0[i] *= scale;

            // la triangulation triviale retourne null si elle n'est pas possible....
            var mesh = ComputeTrivialTessellation(ys1) ?? ComputeComplexTessellation(ys1);

            // normalize le mapping des triangles: i.0 pour le début du segment i... i.999999 pour la fin
            int max = ys0.Count - 1;
            // Example: segment lengths 2, 3 and 5 give ys0 = [0, 2, 5, 10]; a point at Y 3.5 falls
            // in segment 1 at (3.5 - 2)/3 = 0.5, so its Y becomes 1.5.
            for (int j = 0, jlen = mesh.Pts.Count; j < jlen; j++)
            {
                var pt = mesh.Pts[j];
                int i = 0;

                for (int k = 1; k < max; k++)
                {
                    if (pt.Y >= ys0[k])
                        i = k;
                }

                // The cap keeps a point at a segment end inside that segment, so the last point, Y
                // 10 in the example, becomes 2.999999 instead of pointing at a segment that does
                // not exist.
                pt = pt.WithY(i + Math.Min((pt.Y - ys0[i]) / (ys0[i + 1] - ys0[i]), 0.999999));
                mesh.Pts[j] = pt;
            }

            _trimTess = mesh;
        }

        private Mesh2d ComputeComplexTessellation(List<double> yslice)
        {
            // Trims are cut at every slice height first, so the triangulation has vertices on each
            // slice line.
            var slicer = new PlineHSlicer(yslice);
            var slcPlines = mTrims.Select(a => new Pline(slicer.Slice(a)) { IsClosed = true}).ToList();
            slcPlines.ForEach(a => a.Cleanup(false));

            try
            {
                var trg = new FastTriangulator(slcPlines) { OutputStencil = true };
                var indices = trg.Triangulate();
                if (!trg.Problems)
                    return new(trg.Pts, indices);
            }
            catch (Exception)
            {
            }

            // When triangulation reports problems or throws, a Mesh2d of the raw trims is sliced
            // at the interior heights only, leaving out the first and last.
            var mesh = new Mesh2d(mTrims, true, double.NaN);
            return mesh.YSlice(yslice.Skip(1).Take(yslice.Count-2).ToArray());
        }

        private Mesh2d? ComputeTrivialTessellation(List<double> splits)
        {
            // Only a single straight four-sided trim qualifies. The side with the smallest
            // absolute slope must be horizontal within 0.001 and becomes the start; the opposite
            // side is the end.
            if (mTrims.Length != 1 || mTrims[0].HasCurves || mTrims[0].Count != 4)
                return null;

            var trim        = mTrims[0];
            int startIdx    = trim.Segs.Select(a => Math.Abs(a.Slope)).MinIndex();
            var start       = trim[startIdx];
            var end         = trim[(startIdx + 2) % 4];

            if (!start.Slope.EQ(0, 0.001))
                return null;

            var idxs        = new List<int>();
            var pts         = new List<Point2>();
            // p00-p10 and p01-p11 are the two sides joining start and end; each slice height is
            // intersected with both, giving a left and a right point per slice.
            var p00         = start.A;
            var p10         = end.B;
            var p01         = start.B;
            var p11         = end.A;
            var x0          = default(Point2);
            var x1          = default(Point2);

            foreach (double y in splits)
            {
                var p0      = new Point2(0, y);
                var p1      = new Point2(10, y);
                if (!Geo.LineXLine(p0, p1, p00, p10, out x0))
                    return null;

                if (!Geo.LineXLine(p0, p1, p01, p11, out x1))
                    return null;
                
                pts.Add(x0);
                pts.Add(x1);
            }

            // Each strip between two slices yields triangles (i, i+1, i+2) and (i+2, i+1, i+3);
            // the flags on i+2 and i+1 mark the edges along the two joining sides. Three slices
            // give 6 points and 4 triangles.
            for (int i = 0, iLen = 2 * (splits.Count - 1); i < iLen; i += 2)
                idxs.AddM(i, i + 1, (i + 2) | bkedge, i + 2, (i + 1) | bkedge, i + 3);

            // The first index flags the bottom slice edge and the last index flags the top one, so
            // the whole outline is marked.
            idxs[0]             |= bkedge;
            idxs[^1]            |= bkedge;

            return new(pts, idxs);
        }

        /// <summary>
        /// Clears the owner's cached bend and fold technology when the flex belongs to a model.
        /// </summary>
        private void InvalidateTech()
        {
            if (Model is not null)
            {
                Model.Owner.BendTech = null;
                Model.Owner.FoldTech = null;
            }
        }

        // ceci n'a de sens que pour des pliages lie = 1.0, car le mesh n'est pas une simple courbure 
        private Collider MakeCollider()
        {
            // Maps points into model space at lie 1 with the same bump remap as GetMesh.
            if (_trimTess is null)
                ComputeTessellation();

            var spine = mSpine.GetSpine(1);
            var segs = spine.Segs.ToArray();
            var pvs = new List<Tuple<Point3, Vector3>>();
            var xfm = Matrix3.Between(GetPlugCS(1), mSocket);

            foreach (var curPt in _trimTess!.Pts)
            {
                var idx = (int)curPt.Y;
                var pos = curPt.Y - idx;

                if (mSpine is BumpBendSpine && spine.Count == 2)
                {
                    double s = segs[0].Length / spine.Perimeter;
                    if (pos < s)
                    {
                        idx = 0;
                        pos /= s;
                    }
                    else
                    {
                        idx = 1;
                        pos = (pos - s) / (1 - s);
                    }
                }

                var pt = segs[idx].GetPointAt(pos);
                var ang = segs[idx].GetSlopeAt(pos) + Pi / 2;
                var pt2 = Geo.P3(pt.X, pt.Y, curPt.X) * xfm;
                var vec = Geo.V3(Math.Cos(ang), Math.Sin(ang), 0) * xfm;
                pvs.Add(Tuple.Create(pt2, vec));
            }

            // the '- 0.1' straintens the collision to better approach mathematical geometries
            double ht = mSpine.Thickness / 2 - 0.1;
            // Vertices hold the top copies followed by the bottom copies, so bottom triangles
            // reuse the indices shifted by the point count; edge flags are masked off.
            var verts = pvs.Select(a => (Point3f)(a.Item1 + a.Item2 * ht)).ToList();
            var triangles = _trimTess.Indices.Select(a => a & 0xFFFFFF).ToList();

            verts.AddRange(pvs.Select(a => (Point3f)(a.Item1 - a.Item2 * ht)));
            triangles.AddRange(_trimTess.Indices.Select(a => (a & 0xFFFFFF) + pvs.Count));

            return new(verts, triangles);
        }

        /// <summary>
        /// Maps a flat point onto the bent shape. Y is consumed segment by segment: Y 7 over
        /// segments of 4 and 6 lands 3 into the second, at fraction 0.5. The fraction is clamped,
        /// so points past the last segment stay at its end.
        /// </summary>
        public (Point3 pt, Vector3 v) Project(Point2 pt)
        {
            var xfm = Matrix3.Between(GetPlugCS(1), mSocket);
            var segs = mSpine.GetSpine(1).Segs.ToList();

            // eliminate bend region trimmed
            while (segs.Count > 1 && segs[0].Length < pt.Y)
            {
                pt = pt.Move(0, -segs[0].Length);
                segs.RemoveAt(0);
            }

            // project on the curve vertically...
            double lie = (pt.Y / segs[0].Length).Clamp();
            var pt2 = segs[0].GetPointAt(lie);
            var ang = segs[0].GetSlopeAt(lie) + Pi / 2;

            var pt4 = Geo.P3(pt2.X, pt2.Y, pt.X) * xfm;
            var vec = Geo.V3(Math.Cos(ang), Math.Sin(ang), 0) * xfm;
            return (pt4, vec);
        }

        /// <summary>
        /// Normalize mTrims de sorte que le YMin soit à 0 et YMax à mFlatLength
        /// </summary>
        private void NormalizeTrims()
        {
            // The trims are shifted to start at 0 and stretched to exactly mFlatLength only when
            // their Y extent is already within a tenth of the flat length of that range: flat
            // length 10 with Y 0.5..10.4 is moved down by 0.5 and scaled by 10/9.9.
            double yMin = 0;
            Bound2d bound = Bound2d.Empty;
            foreach (var triml in mTrims)
                bound.Union(triml.ExactBound);

            var flatLen = mFlatLength / 10;
            if (bound.YMin.EQ(yMin, flatLen) && bound.YMax.EQ(mFlatLength, flatLen))
            {
                var xfm = Matrix2.Translation(0, -bound.YMin) * Matrix2.Scaling(1, mFlatLength / bound.Height);
                foreach (var triml in mTrims)
                    triml.Unfreeze().Xform(xfm);
            }

            // un profil à 4 côtés qui se croise est remplacé par son enveloppe convexe
            for (int i = 0; i < mTrims.Length; ++i)
            {
                var triml = mTrims[i];

                if (triml.Count == 4 && !triml.HasCurves && triml.IsSelfIntersecting)
                {
                    var hull = Geo.GetConvexHull(triml.Nodes.ToList());
                    triml = new Pline(hull).Close();
                }

                // Every trim ends up frozen, including the ones transformed above.
                mTrims[i] = triml.Freeze();
            }
        }

        /// <summary>
        /// Drops every mesh-derived cache but keeps the tessellation and the trim splits; callers
        /// that change the trims clear those themselves.
        /// </summary>
        private void RegenMeshes()
        {
            _thickMesh         = _zeroMesh = _oneMesh = null;
            _outerPoints       = null;
            _tailCS0Valid      = _tailCS1Valid = false;
            _collider          = _flatCollider = _prebendCollider = null;
            _stlFaces0         = _stlFaces1 = null;
            mFlags             &= ~E3Flags.DoubleSheet;

            PFire(EProp.Trims);
            Redraw();
        }

        /// <summary>
        /// Bit ORed onto triangle indices, above the 0xFFFFFF index mask, to flag the edge that
        /// starts at that vertex.
        /// </summary>
        static private readonly int bkedge = 0x40000000;
        #endregion
        #region Enumerations

        /// <summary>
        /// PreBend has no spine mapping here: the constructor never assigns it, and the
        /// spine-rebuilding switches have no case for it.
        /// </summary>
        public enum EKind { AirBend, BumpBend, ZBend, FlatBend, PreBend }
        #endregion
    }
}
