/*
 * Holds a sheet-metal or surface model as a list of 3D entities and layers, and derives from that
 * list many lazily cached results: flat and folded meshes, colliders, mass properties, a convex
 * hull, crash boxes, category, extrusion checks and the outer outline. Thick planes and flexes
 * form a tree through their Leeward (parent) and Windward (children) links, rooted at Baseplane,
 * and most traversals walk that tree. Handlers on the entity and layer lists assign UIDs, model
 * and layer to added entities and clear only some caches, so results cached elsewhere keep their
 * first value. Bits in mFlags hold both saved settings and "already computed" markers. The Explode
 * methods split assembly, multi-body and multi-root models into separate Part objects.
 */
using System.Diagnostics;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace Flux;

public sealed class Model3
{
    /// <summary>
    /// Shared by every instance; as a plain static field, assigning it changes the value seen
    /// everywhere.
    /// </summary>
    public static Color32 ClrSurfaces = new(192, 216, 255);

    /// <summary>
    /// CalcMassProps, OuterPline, ExplodeModel, WarnIfUnfoldingChanged and the TouchUp branch of
    /// OnEntChanged read Owner without a null check, so those paths need it set.
    /// </summary>
    public Part Owner;

    /// <summary>
    /// Opaque value handed in and out through AgentState; this class never reads it.
    /// </summary>
    private object                          _agentState;
    /// <summary>
    /// Built once from the fully folded pose; nothing in this class sets it back to null.
    /// </summary>
    private Polyhedron                      _convexHull;
    /// <summary>
    /// Built on first access by EdgeIdToEntity and never reset here, so later entity changes are
    /// not reflected.
    /// </summary>
    private Dictionary<uint, E3Surface>     _edgeIdToEntity;
    /// <summary>
    /// The mesh and collider caches here are filled on first use and not reset by the list handlers
    /// below.
    /// </summary>
    private CMesh                           _flatMesh;
    private CMesh                           _foldedMesh;
    private CMesh                           _foldedCrashMesh;
    private Collider                        _foldedMeshCollider;
    private Collider                        _shrunkenCollider;
    /// <summary>
    /// Reset only by the Baseplane setter, because mass properties are expressed through
    /// FromHandleCS.
    /// </summary>
    private MassProps                       _massProps;
    /// <summary>
    /// Nullable so that ??= in HandleCS can tell "not yet computed" apart from a computed frame.
    /// </summary>
    private CoordSystem?                    _handleCS;
    private Matrix3                         _fromHandleCS;
    private Matrix3                         _toHandleCS;
    /// <summary>
    /// Null means the default baseplane has not been chosen yet; the getter picks the largest
    /// non-shim plane.
    /// </summary>
    private E3Plane                         mBaseplane;
    private ECategory                       mCategory;
    /// <summary>
    /// Created together with _selfCrash in CrashBoxes and set back to null whenever an entity is
    /// added or removed.
    /// </summary>
    private List<Bound3>                    _crashBoxes;
    /// <summary>
    /// Holds plane/plane and plane/flex pairs found to collide, each packed into a uint from their
    /// two list indices.
    /// </summary>
    private HashSet<uint>                   _selfCrash;
    private Layer3                          mCurrentLayer;
    private Pline                           _outerPline;
    private SurfaceSummary                  _summary;
    /// <summary>
    /// Cache for AreCollidingOld keyed by the two plane UIDs, so (p1, p2) and (p2, p1) are stored
    /// under different keys.
    /// </summary>
    private Dictionary<uint, bool>          _entPairsColliding;
    private List<DoubleBendInfo>            _doubleBend;
    /// <summary>
    /// Fallback UID lookup for GetByUID; dropped on every list change and rebuilt on demand.
    /// </summary>
    private Dictionary<int, Entity3>        _uidMap;
    /// <summary>
    /// Cache for FlexesBetween keyed by (edge UID &lt;&lt; 16) + bend UID; no handler clears it.
    /// </summary>
    private Dictionary<uint, E3Flex[]>      _flexesBetween;
    private EFlags                          mFlags;
    /// <summary>
    /// Highest UID seen so far; an added entity with UID 0 receives ++mNextUID.
    /// </summary>
    private int                             mNextUID;
    /// <summary>
    /// Flat list of edge ids read in pairs (even index with the next odd one); Init links each pair
    /// and then drops the list.
    /// </summary>
    private List<uint>                      mCoEdges;

    /// <summary>
    /// -1 marks "not computed"; any real area is zero or more, so the sentinel cannot collide with
    /// a valid result.
    /// </summary>
    private double _planesArea = -1;
    /// <summary>
    /// Only trusted while the BoundValid flag is set; otherwise the Bound getter rebuilds it.
    /// </summary>
    private Bound3 mBound = Bound3.Empty;

    private readonly AList<Entity3> mEntities = new();
    private readonly AList<Layer3> mLayers = new();

    /// <summary>
    /// Runs Init so the list handlers are attached before any entity is added.
    /// </summary>
    public Model3() => Init();
    /// <summary>
    /// Skips Init, so no handlers are attached until PostLoad runs Init on this instance.
    /// </summary>
    private Model3(EAuConsTag a) { }

    /// <summary>
    /// Must run once per instance before the lists are used, since UIDs, model links and cache
    /// resets all come from the handlers attached here.
    /// </summary>
    private void Init()
    {
        mEntities.Changed += OnEntitiesChanged;
        mLayers.Changed   += OnLayersChanged;

        // Entities already in the list never went through the Added handler, so their change watch
        // is attached here instead.
        mEntities.ForEach(a => a.PWatch(OnEntChanged));

        // Example: mCoEdges = [5, 9, 12, 14] sets curve 5's PairId to 9 and curve 9's to 5, then
        // does the same for 12 and 14; a pair whose ids are not both found is skipped.
        if (mCoEdges is { Count: > 0 })
        {
            var map = new Dictionary<uint, Curve3>();
            EnumCurves().ForEach(a => map[a.EdgeId] = a);

            for (var n = 0; n < mCoEdges.Count; n += 2)
                if (map.TryGetValue(mCoEdges[n],   out var c1)
                 && map.TryGetValue(mCoEdges[n+1], out var c2))
                {
                    c1.PairId = c2.EdgeId;
                    c2.PairId = c1.EdgeId;
                }

            // Cleared so the pairing runs only once, even if Init runs again.
            mCoEdges = null;
        }

        // Reading Category forces IdentifyCategory to run now while mCategory is still Unknown.
        _ = Category;
    }

    [PostLoad]
    void PostLoad()
    {
        // Attaches the handlers and applies any pending co-edge pairs before the version fixes
        // below.
        Init();

        // Older objects clear the flex-shared marker so MarkFlexShared recomputes it.
        if (AuType.ObjVersion < 10)
            IsFlexSharedMarked = false;

        // Older objects clear both extrusion "checked" bits so IsExtrudedB evaluates again on next
        // read.
        if (AuType.ObjVersion < 11)
            mFlags &= ~(EFlags.ExtrudedFChecked | EFlags.ExtrudedBChecked);
    }

    //--------------------------------

    #region Public properties

    public object AgentState { get => _agentState; set => _agentState = value; }

    /// <summary>
    /// The setter acts only when the flag actually changes (Set returns true), and then pushes flex
    /// sequence numbers onto the owner drawing's bendlines.
    /// </summary>
    public bool AreBendsSequenced
    {
        get => Get(EFlags.BendsSequenced);
        set
        {
            if (Set(EFlags.BendsSequenced, value))
            {
                if (Owner?.Dwg != null)
                {
                    foreach (var flx in Flexes)
                    {
                        // Every bendline whose UID equals the flex's BendlineUID gets that flex's
                        // SeqNo, so several matching bendlines all receive the same number.
                        var list = Owner.Dwg.Bendlines
                                        .Where(a => a.UID == flx.BendlineUID);

                        foreach (var bl in list)
                            bl.SeqNo = flx.SeqNo;
                    }

                    // Keeps the drawing's own flag in step with the model's.
                    Owner.Dwg.AreBendsSequenced = value;
                }
            }
        }
    }



    /// <summary>
    /// Fully folds a pose of this model, takes the outer points of every plane placed by each
    /// entry's XfmToMC, and feeds the distinct points to ConvexHullMaker; the result is cached.
    /// </summary>
    public Polyhedron ConvexHull
    {
        get
        {
            if (_convexHull == null)
            {
                var ps    = new PoseSheet(this);
                ps.FullFold();
                // ProcessCS is set to HandleCS before the entries' XfmToMC are read below.
                ps.ProcessCS = HandleCS;

                var list = new List<Point3>();
                foreach (var en in ps.Entries)
                    if (en.Ent is E3Plane ep)
                        list.AddRange(ep.OuterPoints.Select(a => (Point3)a*en.XfmToMC));

                // Rounding with precision 3 and collecting into a set merges nearly coincident
                // corners shared by neighbouring planes into one hull input point.
                var al = list.Select(pt => pt.Round(precision: 3)).ToHashSet();
                _convexHull = new ConvexHullMaker(al).Process();
            }

            return _convexHull;
        }
    }

    /// <summary>
    /// Maps each non-zero curve EdgeId in the trims to its owning surface, including surfaces
    /// inside inserted blocks; when an edge id repeats, the surface visited last wins.
    /// </summary>
    public Dictionary<uint, E3Surface> EdgeIdToEntity
    {
        get
        {
            if (_edgeIdToEntity == null)
            {
                _edgeIdToEntity = new Dictionary<uint, E3Surface>();
                var ents = mEntities.OfType<E3Surface>().Concat(mEntities.OfType<E3Insert>().SelectMany(a => a.Block.Ents.OfType<E3Surface>()));
                foreach (var e3 in ents)
                    e3.Surface.Trims?.SelectMany(a => a.Curves).Where(a => a.EdgeId != 0).ForEach(a => _edgeIdToEntity[a.EdgeId] = e3);
            }
            return _edgeIdToEntity;
        }
    }

    /// <summary>
    /// Lie 0 builds the fully flat pose and lie 1 the folded pose; see GetFullMesh.
    /// </summary>
    public CMesh FlatMesh       => _flatMesh       ??= GetFullMesh(0);
    public CMesh FoldedMesh     => _foldedMesh     ??= GetFullMesh(1);
    /// <summary>
    /// The crash mesh uses plane meshes without holes, and FoldedMeshCollider below is built from
    /// it.
    /// </summary>
    public CMesh FoldedCrashMesh=> _foldedCrashMesh??= GetFullMesh(lie: 1, forCollisionCheck: true); // this uses full planes, not ones with holes
    public Collider FoldedMeshCollider => _foldedMeshCollider ??= new (FoldedCrashMesh);

    /// <summary>
    /// Collider from every plane's ShrunkenMesh points, placed through the HandleCS transform.
    /// </summary>
    public Collider ShrunkenCollider => _shrunkenCollider ??= CalcShrunkenCollider();

    public MassProps MassProps => _massProps ??= CalcMassProps();

    /// <summary>
    /// Weighs the fully folded pose with the owner's weight, relative to FromHandleCS; Owner must
    /// be set.
    /// </summary>
    private MassProps CalcMassProps()
    {
        var ps    = new PoseSheet(this);
        ps.FullFold();
        return ps.GetMassProps(FromHandleCS, Owner.Info.Weight);
    }

    private Collider CalcShrunkenCollider()
    {
        var trans  = Matrix3.From(HandleCS);
        var points = Entities.OfType<E3Plane>().SelectMany(a => a.ShrunkenMesh).Select(a => a*trans).ToList();
        // The collider gets the points and an index sequence generated from their count.
        return new Collider(points, points.Count.Generate().ToList());
    }

    /// <summary>
    /// Falls back to the world frame when there is no baseplane; the Baseplane setter clears the
    /// cache so a new baseplane takes effect.
    /// </summary>
    public CoordSystem HandleCS => _handleCS ??= Baseplane?.HandleCS ?? CoordSystem.World;

    public Matrix3 FromHandleCS => _fromHandleCS ??= Matrix3.From(HandleCS);
    public Matrix3 ToHandleCS   => _toHandleCS   ??= Matrix3.To(HandleCS);

    /// <summary>
    /// Evaluated on every call, with no caching.
    /// </summary>
    public bool HasFormings => mEntities.OfType<E3Plane>().Any(a => !a.Formings.IsBlank());

    public bool IsConnectivitySuspect { get => Get(EFlags.ConnectivitySuspect); set => Set(EFlags.ConnectivitySuspect, value); }

    public bool FixFoldBaseplane { get => Get(EFlags.FixFoldBaseplane); set => Set(EFlags.FixFoldBaseplane, value); }

    /// <summary>
    /// Computes two answers at once and caches both: ExtrudedB in ext and ExtrudedF in ext2. With
    /// no flexes both stay false. Otherwise both start true. A flange-in-hole clears both. While
    /// ext holds, a wing at index 2 longer than the thickness clears only B, and a wing at index 3
    /// longer clears both. Every flex's folded X axis must be parallel to the first one's, or both
    /// are cleared. ExtrudedCheck2 can then clear B only.
    /// </summary>
    public bool IsExtrudedB
    {
        get
        {
            // Both checked bits are always set together below, so testing the B bit alone is
            // enough.
            if ((mFlags & EFlags.ExtrudedBChecked) != 0)
                return (mFlags & EFlags.ExtrudedB) != 0;

            var ext = false;
            var ext2= false;

            var ps = new PoseSheet(this);
            if (ps.Flexes.Length > 0)
            {
                ps.FullFold();

                ext = ext2 = true;
                var vecx1 = Vector3.XAxis;

                for (var n = 0; n < ps.Flexes.Length; n++)
                {
                    var flx = ps.Flexes[n];

                    if (flx.IsFlangeInHole)
                    { ext = ext2=false; break; }

                    // Once ext is false the wing checks are skipped, so a later wing at index 3
                    // can no longer clear ext2.
                    if (ext)
                    {
                        var wings = flx.WingLengths;
                        if (wings[2] > flx.Thickness)
                            ext = false;

                        if (wings[3] > flx.Thickness)
                        { ext = ext2 = false; break; }
                    }

                    // The socket's X axis is moved into the folded pose so all bends are compared
                    // in one frame.
                    var vecx2 = flx.Socket.VecX * ps[flx].Xfm;

                    if (n == 0)
                        vecx1 = vecx2;
                    else
                    {
                        // |cos| must be at least 0.999999, roughly within 0.08 degrees of the
                        // first axis, in either direction.
                        var cos = Math.Abs(vecx2.CosineToAlreadyNormalized(vecx1));
                        if (cos < 0.999999)
                        {
                            ext = ext2 = false;
                            break;
                        }
                    }
                }
            }

            if (ext && !ExtrudedCheck2())
                ext = false;

            // OnEntitiesChanged and PostLoad clear these two bits, which is what makes the result
            // recompute.
            var set = EFlags.ExtrudedFChecked | EFlags.ExtrudedBChecked;
            Set(EFlags.ExtrudedB, ext );
            Set(EFlags.ExtrudedF, ext2);
            Set(set, true);

            return (mFlags & EFlags.ExtrudedB) != 0;
        }
    }

    public bool IsExtrudedF
    {
        // Reads IsExtrudedB only to make sure the shared computation has filled the F bit.
        get { _ = IsExtrudedB; return (mFlags & EFlags.ExtrudedF) != 0; }
    }

    public bool IsFromMetaCAM { get => Get(EFlags.IsFromMetaCAM); set => Set(EFlags.IsFromMetaCAM, value); }

    public bool IsFromAssembly { get => Get(EFlags.IsFromAssembly); set => Set(EFlags.IsFromAssembly, value); }

    public bool IsIdentified { get => Get(EFlags.IsIdentified); set => Set(EFlags.IsIdentified, value); }

    /// <summary>
    /// Sum of OuterArea over all planes, computed once; nothing in this class sets it back to -1.
    /// </summary>
    public double PlanesArea
    {
        get
        {
            if (_planesArea < 0)
                _planesArea = Entities.OfType<E3Plane>().Sum(a => a.OuterArea);

            return _planesArea;
        }
    }

    public E3Plane Baseplane
    {
        // When unset, picks the non-shim plane with the largest TrueShape[0].Area, and null when
        // there is none; a null result is not cached, so the search repeats on each read.
        get => mBaseplane ??= Entities.OfType<E3Plane>().Where(a => !a.IsShimPlane).MaxByOrDefault(a => a.TrueShape[0].Area);
        set
        {
            // Replacing one baseplane directly with another counts as a coding error;
            // ResetBaseplane assigns null first and then the new plane.
            if (mBaseplane != null && value != null)
                Except.CodingError(0);

            mBaseplane = value;
            // Everything derived from the baseplane frame is dropped so that it is rebuilt from
            // the new plane.
            _handleCS  = null;
            _fromHandleCS = null;
            _toHandleCS   = null;
            _massProps    = null;
        }

    }

    /// <summary>
    /// Counted on every call.
    /// </summary>
    public int Bends => Entities.Where(a => a is E3Flex).Count();

    /// <summary>
    /// The getter decides once and caches three flags: the start value is the baseplane's
    /// IsFlipped; if all engraving footprints lie on the front face (one distinct IsOnBackFace
    /// value, false), the value is inverted and FlipAngleUnfold is set. Example: baseplane flipped
    /// and all engravings on the front gives mirror false, flip true. Mixed faces or no engravings
    /// leave the value as it is, with flip false.
    /// </summary>
    public bool MirrorAfterUnfold
    {
        get
        {
            if (!Get(EFlags.MirrorUnfoldChecked))
            {
                var val = Baseplane?.IsFlipped ?? false;

                var flip = false;
                var li = EnumFormings().Where(a => a.IsEngraving).SelectMany(a => a.Footprint).Select(a => a.IsOnBackFace).Distinct().ToList();
                if (li.Count == 1 && !li[0])
                {
                    val = !val;
                    flip = true;
                }

                Set(EFlags.MirrorUnfoldChecked, true);
                Set(EFlags.MirrorUnfold, val);
                Set(EFlags.FlipAngleUnfold, flip);
            }

            return Get(EFlags.MirrorUnfold);
        }
        set
        {
            // Reading MirrorAfterUnfold here may itself run the first-time computation above.
            if (value != MirrorAfterUnfold)
            {
                var cur = !FlipAnglesAfterUnfold; // this is known, not the whole situation; not Model.FlipAngles

                Set(EFlags.MirrorUnfold       , value);
                Set(EFlags.MirrorUnfoldChecked, true);
                // The flip-angle bit is stored as the inverse of its value before this change, so
                // each real change toggles it.
                Set(EFlags.FlipAngleUnfold    , cur  );

                // mBaseplane is dereferenced without a check, so a baseplane must already be
                // chosen when this setter changes the value.
                mBaseplane.PFire(EProp.Flags);

                if (Owner != null)
                {
                    // Dropping the drawing and cut tech makes the owner rebuild them with the new
                    // mirroring.
                    Owner.Dwg    = null;
                    Owner.CutTech = null;
                }
            }
        }
    }

    public bool FlipAnglesAfterUnfold
    {
        // Reading MirrorAfterUnfold first ensures FlipAngleUnfold has been computed.
        get { _ = MirrorAfterUnfold; return Get(EFlags.FlipAngleUnfold); }
        set { Set(EFlags.FlipAngleUnfold, value); }
    }

    /// <summary>
    /// Union of all entity bounds, cached behind the BoundValid flag.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    public Bound3 Bound
    {
        get
        {
            if (!IsBoundValid)
            {
                mBound = new Bound3(mEntities.Select(a => a.Bound));
                // An empty model reports the unit box (0,0,0)-(1,1,1) but stays invalid, so the
                // union is tried again on the next read.
                if (mBound.IsEmpty)
                    mBound = new (0, 0, 0, 1, 1, 1);
                else
                    IsBoundValid = true;
            }

            return mBound;
        }
        // Assigns the box without touching BoundValid, so it is kept only while the flag is
        // already set.
        set => mBound = value;
    }

    public Size3 Size => Bound.Size;

    public bool CanExplode => Category is ECategory.Assembly or ECategory.MultiBody or ECategory.MCAMAssembly;

    /// <summary>
    /// Undefined is an alias of Unknown (value 0); OnEntitiesChanged writes 0 to force
    /// re-identification.
    /// </summary>
    public enum ECategory { Unknown, Undefined = Unknown, Assembly, MultiBody, MCAMAssembly, Surface, SheetMetal, Laser, Tube, Component, Scrap, Header, Water, Leak, Material }
    /// <summary>
    /// Unknown triggers IdentifyCategory on read; assigning Unknown (as ExplodeModel does) forces a
    /// fresh identification on the next read.
    /// </summary>
    public ECategory Category { get => mCategory is ECategory.Unknown ? mCategory = IdentifyCategory() : mCategory; set => mCategory = value; }

    /// <summary>
    /// Refines colliders, then checks each pair of planes (n2 &lt; n1) and each plane against
    /// large-radius flexes; every colliding pair adds a box around its contact points to
    /// _crashBoxes and a packed index key to _selfCrash.
    /// </summary>
    public IList<Bound3> CrashBoxes 
    {
        [MemberNotNull(nameof(_selfCrash))]
        get
        {
            if (_crashBoxes == null)
            {
                RefineColliders();

                _crashBoxes = new List<Bound3>();
                // Both collections are created before the NoCrashBoxes check, so with boxes turned
                // off AreCollidingNew sees an empty set and reports no collisions.
                _selfCrash = new HashSet<uint>();

                if (NoCrashBoxes)
                    return _crashBoxes;

                var planes = Entities.OfType<E3Plane>().ToList();
                var list = new List<Point3f>();

                // Example: with thickness 2, only flexes whose radius exceeds 10 are checked
                // against planes.
                var bigFlxs = Entities.OfType<E3Flex>().Where(a => a.Radius > a.Thickness*5).ToList();

                for (var n1 = 0; n1 < planes.Count; ++n1)
                {
                    var a = planes[n1];
                    var ainv = a.InvXfm;

                    for (var n2 = 0; n2 < n1; ++n2)
                    {
                        var crash = false;
                        var b = planes[n2];
                        var p = Math.Abs(b.ThickVector.CosineTo(a.ThickVector));

                        // For parallel planes, b's thickness span is read along a's local Z; spans
                        // farther than b.Thickness beyond a's faces are ruled out. Example: a
                        // spans 0..2, b spans 1.5..3.5 with thickness 2; the range is not excluded
                        // and overlaps [0, 2], so crash is true.
                        if (p > 0.999999) // the same direction
                        {
                            var r = new DRange((b.CenterPoint*ainv).Z, ((b.CenterPoint + b.ThickVector)*ainv).Z);
                            if (r.Max < -b.Thickness || r.Min > b.Thickness)
                                crash = false;
                            else
                                crash = r.Overlaps(new (0, ((a.CenterPoint + a.ThickVector)*ainv).Z));
                        }

                        // Wall colliders are tried only when the plain colliders miss and the
                        // parallel spans overlap.
                        var cr = Collider.Crash(b.Collider, a.Collider, false);
                        if (crash && !cr)
                            cr |= Collider.Crash(b.WallCollider, a.WallCollider, false);
                        if (cr)
                        {
                            list.Clear();
                            b.Collider.GetChalk(a.Collider, list);

                            if (crash)
                            {
                                if (list.Count == 0)
                                    b.WallCollider.GetChalk(a.WallCollider, list);
                            }

                            // A pair is recorded in _selfCrash even when no contact points come
                            // back, but a box is added only when there are points.
                            if (list.Count > 0)
                                _crashBoxes.Add(new(list));

                            var i1 = Entities.IndexOf(b);
                            var i2 = Entities.IndexOf(a);
                            BA.Sort(ref i1, ref i2);
                            // Example: indices 3 and 7 pack to 3*65536 + 7 = 196615;
                            // AreCollidingNew builds its key the same way.
                            _selfCrash.Add((uint)((i1<<16) + i2));
                        }
                    }

                    foreach (var flx in bigFlxs)
                    {
                        flx.GetAxis(out var p1, out var p2);
                        var vec = p2-p1;
                        var p3 = Math.Abs(a.ThickVector.CosineTo(vec));
                        // Only flexes whose axis is within about 25 degrees of the plane's
                        // thickness direction (|cos| at least 0.9) are tested.
                        if (p3 < 0.9)
                            continue;

                        var c1 = a.Collider;
                        var c2 = flx.Collider;

                        if (Collider.Crash(c1, c2, false))
                        {
                            list.Clear();
                            c1.GetChalk(c2, list);

                            if (list.Count > 0)
                                _crashBoxes.Add(new(list));

                            var i1 = Entities.IndexOf(a);
                            var i2 = Entities.IndexOf(flx);
                            BA.Sort(ref i1, ref i2);
                            _selfCrash.Add((uint)((i1 << 16) + i2));
                        }
                    }
                }
            }

            return _crashBoxes;
        }
    }

    public Layer3 CurrentLayer
    {
        get
        {
            // When no layer exists, layer "0" is created with the owner's thickness, or thickness
            // 1 when there is no owner, and then the first layer becomes current.
            if (mCurrentLayer == null)
            {
                if (mLayers.Count == 0)
                {
                    var lay = new Layer3("0", Color32.White) { Thickness = 1 };
                    if (Owner != null)
                        lay.Thickness = Owner.Thickness;
                    mLayers.Add(lay);
                }

                mCurrentLayer = mLayers[0];
            }
            
            return mCurrentLayer;
        }
        set => mCurrentLayer = value;
    }
    [Used]
    string CurrentLayerName { set => CurrentLayer = Layers.FirstOrDefault(a => a.Name == value); }


    public AList<Entity3> Entities => mEntities;

    public IEnumerable<E3Flex> Flexes => mEntities.OfType<E3Flex>();

    public AList<Layer3> Layers => mLayers;

    public bool NoCrashBoxes
    {
        get => (mFlags & EFlags.NoCrashBoxes) != 0;
        // XOR with 0 leaves the flags unchanged, so the bit flips only when the requested value
        // differs; boxes already computed are not discarded.
        set => mFlags ^= (value == NoCrashBoxes ? 0 : EFlags.NoCrashBoxes);
    }

    public int Planes => Entities.Where(a => a is E3Plane).Count();

    /// <summary>
    /// Outline of the largest outer polyline, expressed in the baseplane's handle frame. When the
    /// part is not from a 3D source and a drawing exists, it is taken from the drawing; otherwise
    /// the model is unfolded to get one. Cached, and Owner must be set.
    /// </summary>
    public Pline OuterPline
    {
        get
        {
            if (_outerPline == null)
            {
                if (!Owner.Info.IsSrc3D && Owner.Dwg != null)
                {
                    var ps = new PoseSheet(this, PoseSheet.ETech.Model, flat: true);
                    var cs = HandleCS*ps[Baseplane].XfmToMC;
                    var p  = cs.Org.ToPoint2();
                    var a  = Math.Atan2(cs.VecX.Y, cs.VecX.X);
                    // Moves the handle origin to zero, then turns its X axis onto +X. Example:
                    // origin (10,5) with X axis (0,1) gives a = 90 degrees, and the point (10,6)
                    // ends at (1,0).
                    var m  = Matrix2.Translation(-p.X, -p.Y)*Matrix2.Rotation(-a);

                    var pline = Owner.Dwg.OuterPlines.MaxBy(a => a.Bound.Area);
                    _outerPline = pline?.Clone().Xform(m);
                }
                else
                {
                    var unf = new Unfolder(this);
                    // UseModelCS asks the unfolder for a drawing already placed in model
                    // coordinates, so no extra transform is applied here.
                    unf.Process(out var dwg, EDoFlags.UseModelCS);
                    _outerPline = dwg.OuterPlines.MaxBy(a => a.Bound.Area);
                }
            }

            return _outerPline;
        }
    }

    public SurfaceSummary SurfaceSummary => _summary ?? (_summary = new SurfaceSummary(this));

    #endregion

    //--------------------------------

    #region Public methods

    bool ExtrudedCheck2()
    {
        // Works in the flat pose. Each flex gets a line through the middle of its flat band,
        // running along its X axis. Earlier flexes whose line passes within the larger half-length
        // of the new center are treated as overlapping bends. Those must lie on the same line
        // within 0.1 and match in kind, radius (within 0.1), spine angle (within 1 degree) and
        // mountain/valley; any mismatch returns false.
        var ps = new PoseSheet(this, PoseSheet.ETech.Model, flat: true);
        var li = new List<(Point2 centPoint, Point2 oneMore, double halfLen, E3Flex flx)>();

        foreach (var flx in ps.Flexes)
        {
            var cs = flx.Socket * ps[flx].XfmToMC;
            var half = flx.FlatLength/2;
            var pt1 = cs.Org + cs.VecY*half;
            var pt2 = pt1 + cs.VecX;

            li.Add(new((Point2)pt1, (Point2)pt2, flx.FlatLength/2, flx));
            var t1 = li.Last();

            for (var n = li.Count - 2; n >= 0; --n)
            {
                var t2 = li[n];
                var d2 = Math.Max(t1.halfLen, t2.halfLen);
                var dis= t1.centPoint.DistToLine(t2.centPoint, t2.oneMore);

                // Example: half-lengths 3 and 4 give a threshold of 3.999, so a distance of 2.5 is
                // not skipped; it is not within 0.1 of zero, so the method returns false.
                if (dis > d2-0.001)
                    continue;

                var f1 = t1.flx;
                var f2 = t2.flx;

                if (!dis.IsZero(0.1))
                    return false;

                if (f2.Kind != f1.Kind || !f2.Radius.EQ(f1.Radius, 0.1) || !f2.Spine.Angle.EQ(f1.Spine.Angle, 1.D2R()))
                    return false;

                if (f2.IsMountain != f1.IsMountain)
                    return false;
            }
        }

        return true;
    }

    public void PaintRed(bool[] bits)
    {
        // Copies only the first min(entity count, bits length) values; the remaining entities keep
        // their IsColliding state.
        for (int n = Math.Min(mEntities.Count, bits.Length), m = 0; m < n; ++m)
            mEntities[m].IsColliding = bits[m];
    }

    public void Add(Surface surface) => Entities.Add(new E3Surface(surface){Color = Color32.White});

    public void Add(Collider collider)
    {
        // A null collider adds nothing.
        if (collider != null)
            Entities.Add(new E3Mesh(collider.ToMesh()) { Color = Color32.Random });
    }

    /// <summary>
    /// Walks the Windward tree breadth-first from each unvisited plane, largest area first,
    /// carrying a reference normal. Planes set FlipColor from whether that normal opposes their
    /// thickness vector; flexes set IsMountain the same way against their socket Z, corrected by
    /// IsDownBend. Children of a flex attached past the middle (LeewardAttachLie above 0.5) carry
    /// the flex's tail axis instead.
    /// </summary>
    public void AlignFaces()
    {
        if (Baseplane == null)
            return;

        var visit = new HashSet<E3Thick>();
        var queue = new Queue<(E3Thick, Vector3)>();
        var planes= Entities.OfType<E3Plane>().OrderByDescending(a => a.OuterArea).ToList();

        foreach (var comp in planes)
        {
            if (visit.Add(comp))
            {
                queue.Enqueue((comp, comp.ThickVector.Normalized()));
                while (queue.Count > 0)
                {
                    var (curEnt, nvec) = queue.Dequeue();
                    if (curEnt is E3Plane pl)
                    {
                        // IsFromMetaCAM inverts the colour choice for every plane in the model.
                        pl.FlipColor = nvec.Opposing(pl.ThickVector) ^ pl.Model.IsFromMetaCAM;

                        foreach (var ent in pl.Windward)
                            if (visit.Add(ent))
                                queue.Enqueue((ent, nvec));
                    }
                    else if (curEnt is E3Flex flx)
                    {
                        flx.IsMountain = nvec.Opposing(flx.Socket.VecZ) ^ flx.Spine.IsDownBend;
                        var axisv = flx.GetTailCS().VecZ;
                        // The tail axis is turned to the side the incoming normal is on, so the
                        // following plane keeps a consistent orientation.
                        if (nvec.Opposing(flx.Socket.VecZ))
                            axisv = -axisv;

                        foreach (var ent in flx.Windward.OfType<E3Plane>())
                        {
                            var vec = ent.LeewardAttachLie > 0.5 ? axisv : nvec;
                            if (visit.Add(ent))
                                queue.Enqueue((ent, vec));
                        }
                    }
                }
            }
        }
    }

    public bool AreCollidingOld(E3Plane p1, E3Plane p2)
    {
        // Reading CrashBoxes first makes sure RefineColliders has run before colliders are
        // compared.
        _ = CrashBoxes;

        _entPairsColliding ??= new ();
        // Example: UIDs 3 and 7 give the key 0x30007; the key is not symmetric in the two planes.
        uint ucr = (uint)((p1.UID<<16)|p2.UID);

        if (_entPairsColliding.TryGetValue(ucr, out var cr))
            return cr;

        _entPairsColliding[ucr] = cr = Collider.Crash(p1.Collider, p2.Collider, false);

        return cr;
    }

    /// <summary>
    /// Answers from the pairs recorded by CrashBoxes and never runs a new collider test; an entity
    /// outside the list returns false.
    /// </summary>
    public bool AreCollidingNew(Entity3 e1, Entity3 e2)
    {
        if (_selfCrash == null)
            _ = CrashBoxes;

        if (_selfCrash.Count == 0)
            return false;

        var index1 = Entities.IndexOf(e1);
        var index2 = Entities.IndexOf(e2);
        if (index1 == -1 || index2 == -1)
            return false;

        BA.Sort(ref index1, ref index2);
        return _selfCrash.Contains((uint)((index1<<16) + index2));
    }

    public void DeselectAll() =>
        Entities.ForEach(a => { a.IsColliding = a.IsHighlighted = a.IsSelected = false; });

    //--------------------------------

    public IEnumerable<Forming> EnumFormings()
    {
        // Chains the formings of all planes in list order, evaluated lazily.
        return mEntities.OfType<E3Plane>().SelectMany(a => a.Formings);
    }

    public IEnumerable<Curve3> EnumCurves()
    {
        // Looks into inserts only one level deep; surfaces without trims contribute no curves.
        var ents = mEntities.OfType<E3Surface>().Concat(mEntities.OfType<E3Insert>().SelectMany(a => a.Block.Ents.OfType<E3Surface>()));
        foreach (var es in ents)
            if (es.Surface.Trims != null)
                foreach (var cu in es.Surface.Trims.SelectMany(con => con.Curves))
                    yield return cu;
    }

    public IEnumerable<Mesh3> EnumMeshes()
    {
        foreach (var ent in mEntities)
        {
            if (ent is E3Surface es)
            {
                // A surface with an HMesh yields that converted mesh and also its Mesh3, so it
                // contributes two meshes.
                if (es.Surface.HMesh != null)
                    yield return es.Surface.HMesh.ToMesh3();

                yield return es.Surface.Mesh3;
            }
            else if (ent is E3Insert ins)
            {
                foreach (var me in ins.GetMeshes())
                    yield return me;
            }
            else if (ent is E3Mesh ms)
            {
                yield return ms.Mesh;
            }
            else if (ent is E3Thick eth)
            {
                // Entities matching none of these types contribute no mesh.
                yield return eth.ThickMesh;
            }
        }
    }

    /// <summary>
    /// Replaces inserts with their block contents, repeating until no insert yields anything, so
    /// nested inserts are expanded on later passes.
    /// </summary>
    public void FlattenHierarchy()
    {
        for (;;)
        {
            var list = mEntities.OfType<E3Insert>().ToList();

            var more = new List<Entity3>();
            foreach (var insert in list)
                if (insert.Xfm.IsIdentity)
                    more.AddRange(insert.Block.Ents);
                else
                {
                    var listClone = insert.Block.Ents.Select(BA.Clone).ToList();
                    listClone.ForEach(a => a.Xform(insert.Xfm));
                    more.AddRange(listClone.Select(Entity3.Simplify));
                }

            // If every remaining insert has an empty block, the loop stops and those inserts stay
            // in the list.
            if (more.Count == 0)
                break;

            mEntities.RemoveOrdered(list.Select<E3Insert, Entity3>(a => a).ToList());
            mEntities.AddRange(more);
        }
    }

    public Part[] ExplodeModel()
    {
        // Only the explode method matching Category returns a list; for any other category all
        // three return null, so callers should check CanExplode first.
        var parts = ExplodeAssembly() ?? ExplodeMultiBody() ?? ExplodeMCAMAssembly();
        var laserParts = new List<Part>();

        foreach (var p in parts)
        {
            p.Info.IsSrc3D = true;
            p.Info.Dict["AssemblyGuid"] = Owner.Info.Guid.ToString();
            // Colons in part names become underscores.
            p.Info.Name = p.Info.Name.Replace(':', '_');

            var model = p.SurfaceModel ?? p.Model;
            model.IsFromAssembly = true;
            
            // Parts not already sheet metal or components are sheet-metalized, with a retry that
            // skips the material check if the material was missing. A failure or a component
            // result keeps only the surface model as Component, and a tube result keeps it as
            // Tube. Laser results are noted for the SkipNoBending filter. If the first attempt
            // lacked material, its result is dropped and the category reset to Unknown for
            // re-identification.
            if (model.Category is not (ECategory.SheetMetal or ECategory.Component) && !Debug.GetBool(EDbg.NoAutoSheetMetalize))
            {
                var res = p.DoSheetMetalize(EDoFlags.Default);

                var res1 = res;
                if (res == EResult.MatlNotAssigned)
                    res1 = p.DoSheetMetalize(EDoFlags.NoMatlCheck);

                if (res1 != EResult.OK || p.Model?.Category == ECategory.Component)
                {
                    p.Model = null;
                    model.Category = ECategory.Component;
                }
                else if (p.Model.Category == ECategory.Tube)
                {
                    p.Model = null;
                    model.Category = ECategory.Tube;
                }
                else
                {
                    if (p.Model.Category == ECategory.Laser)
                    { 
                        laserParts.Add(p);
                    }

                    if (res == EResult.MatlNotAssigned)
                    {
                        p.Model = null;
                        model.Category = ECategory.Unknown;
                    }
                }
            }
        }

        parts.RemoveIf(a => (a.SurfaceModel ?? a.Model).Category == ECategory.Scrap);

        var show = Owner.Settings.IO.ShowComponents;
        // Iterates backwards so RemoveAt does not skip the next part.
        for (var n = parts.Count - 1; n >= 0; --n)
        {
            var part = parts[n];
            var surmod = part.SurfaceModel;
            if (surmod is { Category: ECategory.Component })
            {
                // Never drops all components. Unidentified drops those matched in the component
                // library, keeping only unmatched ones. Unmatched components are recoloured with
                // ClrUnknown.
                if (show == Sheaf.EShowComponents.Never)
                    parts.RemoveAt(n);
                else
                {
                    var comp = Component.Match(part.SurfaceModel);
                    if (comp != null)
                    {
                        comp.CopyTo(part);
                        if (show == Sheaf.EShowComponents.Unidentified)
                            parts.RemoveAt(n);
                    }
                    else
                        part.SurfaceModel.Entities.ForEach(a => a.Color = Garnish.ClrUnknown);
                }
            }
        }

        if (Owner.Settings.IO.SkipNoBending)
            laserParts.ForEach(a => parts.Remove(a));

        return parts.ToArray();
    }

    // Convert an instance of block into a part, remove the used block content in newPart
    // used by part-grouping to exclude part-grouped blocks from being in assembly-nested-one-level
    public Part ExplodeOneBlock(E3Insert ins)
    {
        // ExplodeAssembly empties the block it processes, and the inserts still pointing at that
        // block are then removed from this model.
        var parts = ExplodeAssembly(ins.Block);
        if (parts.Count == 1)
        {
            // remove all entities in assembly if already absorbed in newPart
            var target = mEntities.OfType<E3Insert>().Where(a => a.Block == ins.Block).ToList();
            mEntities.RemoveRange(target);
            return parts[0];
        }

        return null;
    }

    /// <summary>
    /// Writes an OBJ text of all meshes. Vertices are rounded with precision 6 and shared through a
    /// dictionary, and face indices are 1-based as the OBJ format requires, so the first vertex is
    /// written as 1.
    /// </summary>
    public string ExportOBJ()
    {
        var verts = new List<Point3>();
        var dict  = new Dictionary<Point3, int>();
        int Add1(Point3 pt)
        {
            pt = pt.Round(precision: 6);
            if (dict.TryGetValue(pt, out var idx))
                return idx + 1;

            dict[pt] = idx = verts.Count;
            verts.Add(pt);

            return idx + 1;
        }

        var tris = new List<(int, int, int)>();
        foreach (var mesh in EnumMeshes())
            foreach (var (p1, p2, p3) in mesh.GetTriangles())
                tris.Add((Add1((Point3)p1), Add1((Point3)p2), Add1((Point3)p3)));


        var sb = new StringBuilder();
        foreach (var pt in verts)
            sb.AppendLine($"v {pt.X.ToS(5)} {pt.Y.ToS(5)} {pt.Z.ToS(5)}");

        foreach (var (n1, n2, n3) in tris)
            sb.AppendLine($"f {n1} {n2} {n3}");

        return sb.ToString();
    }

    /// <summary>
    /// One detected double-sheet bend: the smaller-radius flex, the larger-radius one wrapping it,
    /// and the hem between them if one is found.
    /// </summary>
    public struct DoubleBendInfo
    {
        public E3Flex Inner;
        public E3Flex Outer;
        public E3Flex Hem;
    }

    /// <summary>
    /// Detects pairs of air-bend flexes that bend together as a double sheet, marks both
    /// IsDoubleSheet, recomputes their KFactor and caches the list; every flex's IsDoubleSheet is
    /// reset first.
    /// </summary>
    public List<DoubleBendInfo> GatherDoubleBends()
    {
        // Walks Leeward from f1 and returns the first hem flex; it returns null when the chain
        // ends or reaches f2 first.
        E3Flex GetHemBetween(E3Flex f1, E3Flex f2)
        {
            E3Thick ent = f1;
            for (;;)
            {
                ent =  ent.Leeward;
                if (ent == null || ent == f2)
                    return null;

                if (ent is E3Flex { IsHem: true } f3)
                    return f3;
            }
        }

        if (_doubleBend == null)
        {
            _doubleBend = new ();
            var flxs = mEntities.OfType<E3Flex>().ToList();
            flxs.ForEach(a => a.IsDoubleSheet = false);

            for (var i1 = 0; i1 < flxs.Count; ++i1)
            {
                var f1 = flxs[i1];
                if (f1.IsHem || f1.Spine is not AirBendSpine)
                    continue;
                var radius1 = f1.Spine.Radius;
                var thick1  = f1.Thickness;

                for (var i2 = 0; i2 < flxs.Count; ++i2)
                {
                    if (i1 == i2)
                        continue;
                
                    var f2 = flxs[i2];
                    if (f2.IsHem || f2.Spine is not AirBendSpine)
                        continue;

                    var radius2 = f2.Spine.Radius;
                    if (radius1 > radius2)
                        continue;

                    if (radius1 >= 3*thick1)
                        continue;

                    // Example: thickness 2 and inner radius 2 (below 3*2) accept an outer radius
                    // between 3.99 and 6.01.
                    if (!Tolerates(radius2, radius1+thick1-0.01, radius1+2*thick1+0.01))
                        continue;

                    var sock1 = f1.Socket;
                    if (Math.Abs(sock1.VecX.CosineToAlreadyNormalized(f2.Socket.VecX)) < 0.999999)
                        continue;

                    f1.GetAxis(out var p11, out var p12);
                    f2.GetAxis(out var p21, out var p22);

                    // Both ends of f1's axis must lie within one thickness of f2's axis line.
                    var dist = p11.DistToLine(p21, p22);
                    if (dist > thick1)
                        continue;

                    dist = p12.DistToLine(p21, p22);
                    if (dist > thick1)
                        continue;

                    var bd1 = new Bound2(f1.OuterTrims);
                    var p13 = f1.Socket.Org + f1.Socket.VecX*bd1.XMin;
                    var p14 = f1.Socket.Org + f1.Socket.VecX*bd1.XMax;

                    var bd2 = new Bound2(f2.OuterTrims);
                    var p23 = f2.Socket.Org + f2.Socket.VecX*bd2.XMin;
                    var p24 = f2.Socket.Org + f2.Socket.VecX*bd2.XMax;

                    // f2's extent is projected onto f1's extent as fractions; the pair is skipped
                    // unless the two intervals overlap.
                    var l1 = p23.SnappedLieOn(p13, p14);
                    var l2 = p24.SnappedLieOn(p13, p14);
                    BA.Sort(ref l1, ref l2);

                    if (l1 > 1 || l2 < 0)
                        continue;

                    var li = new DoubleBendInfo { Inner = f1, Outer = f2 };
                    li.Hem = GetHemBetween(f1, f2) ?? GetHemBetween(f2, f1);
                    f1.IsDoubleSheet = f2.IsDoubleSheet = true;
                    // Example: radii 2 and 4 with thickness 2 give avgr = (2+2+4)/2 = 4; each
                    // KFactor is the position of 4 within that flex's [Radius, Radius + thickness]
                    // span.
                    var avgr= (f1.Radius+thick1+f2.Radius)/2;
                    f1.KFactor = avgr.LieOn(f1.Radius, f1.Radius+thick1);
                    f2.KFactor = avgr.LieOn(f2.Radius, f2.Radius+thick1);

                    _doubleBend.Add(li);
                }
            }

            static bool Tolerates(double f, double f1, double f2) 
                => f >= f1 && f <= f2;
        }

        return _doubleBend;
    }

    public void GenOutFileForBoost(string file)
    {
        // Only flexes with a non-blank Moniker are written, and bends are numbered 1.. in that
        // order.
        var bds = Flexes.Where(a => !a.Moniker.IsBlank()).ToList();

        // Any existing file is deleted first, so the output holds only this model's bends.
        BA.DeleteFile(file);

        var iif = new IniFile(file, "Header");

        iif["Header"].Set("Count", bds.Count);
        var bt = Owner?.BendTech;

        for (var n = 0; n < bds.Count; ++n)
        {
            var ef = bds[n];

            iif[$"Bend {n+1}"].Set("Moniker", ef.Moniker);
            iif.Set("Radius", ef.Radius.ToS(4)).Set("KFactor",ef.KFactor.ToS(6));

            if (bt != null)
            {
                // Tool names come from the first bend operation that contains the flex; without an
                // operation or tools, only moniker, radius and KFactor are written.
                var op = bt.Ops.FirstOrDefault(a => a.Flexes.Contains(ef));
                if (op != null)
                {
                    var pun = op.UsedPunch;
                    if (pun != null)
                        iif.Set("Punch", pun.Name).Set("PunchCategory", pun.AltToolGroup);
                    var die = op.UsedDie;
                    if (die != null)
                        iif.Set("Die", die.Name).Set("DieCategory", die.AltToolGroup);
                }
            }
        }
    }

    public Entity3 GetByUID(int id)
    {
        // Fast path for UIDs that match their position, where UID n sits at index n-1 (for example
        // id 5 at mEntities[4]).
        if (id > 0 && id < mEntities.Count && mEntities[id-1].UID == id)
            return mEntities[id-1];

        if (_uidMap == null)
        {
            _uidMap = new ();
            // With duplicate UIDs the later entity wins; an unknown id returns null.
            foreach (var ent in mEntities)
                _uidMap[ent.UID] = ent;
        }

        _uidMap.TryGetValue(id, out var ret);
        return ret;
    }

    public E3Flex GetFlexBetween(E3Thick ent1, E3Thick ent2)
    {
        // Matches a flex that joins the two entities in either parent/child direction.
        foreach (var fl in Flexes)
        {
            if (fl.Windward.Contains(ent1) && fl.Leeward == ent2)
                return fl;
            if (fl.Windward.Contains(ent2) && fl.Leeward == ent1)
                return fl;
        }

        return null;
    }

    public E3Flex[] FlexesBetween(E3Plane edge, E3Flex bend)
    {
        // Walks Leeward from the edge toward the bend and, failing that, from the bend toward the
        // edge, collecting flexes but never the bend itself. If either walk reaches its target,
        // that list is returned. If both stop at the baseplane or a null parent, the two lists are
        // joined, giving the flexes on both paths up to the baseplane.
        List<E3Flex> FlexesBetweenImp()
        {
            var li1 = new List<E3Flex>();
            var li2 = new List<E3Flex>();

            for (E3Thick thick = edge; ; thick = thick.Leeward)
            {
                if (thick == bend)
                    return li1;
                if (thick == null || thick == Baseplane)
                    break;

                if (thick is E3Flex f1)
                    li1.Add(f1);
            }

            for (E3Thick thick = bend; ; thick = thick.Leeward)
            {
                if (thick == edge)
                    return li2;
                if (thick == null || thick == Baseplane)
                    break;

                if (thick is E3Flex f2 && f2 != bend)
                    li2.Add(f2);
            }

            li1.AddRange(li2);
            return li1;
        }



        var hash = (uint)((edge.UID<<16) + bend.UID);

        _flexesBetween ??= new ();

        if (_flexesBetween.TryGetValue(hash, out var val))
            return val;

        val = FlexesBetweenImp().ToArray();
        _flexesBetween[hash] = val;

        return val;
    }

    public bool HasLoops()
    {
        // Needs a non-null Baseplane; PrepareForBendOrFold checks that before calling here.
        var set = new HashSet<E3Thick>() { Baseplane };
        var sta = new Stack<E3Thick>();

        sta.Push(Baseplane);

        while (sta.Count > 0)
        {
            var ent = sta.Pop();
            foreach (var ein in ent.Windward)
            if (!set.Add(ein))
                return true;
            else
                sta.Push(ein);
        }

        return false;
    }

    public bool IsDisjoint()
    {
        if (Baseplane == null)
            return false;

        // Non-thick entities are pre-counted as reached, so only thick entities that cannot be
        // reached from the baseplane make the count differ.
        var set = new HashSet<Entity3> { Baseplane };
        set.AddRange(Entities.Where(a => a is not E3Thick));

        var sta = new Stack<E3Thick>();
        sta.Push(Baseplane);

        while (sta.Count > 0)
        {
            var ent = sta.Pop();
            foreach (var ein in ent.Windward)
                if (set.Add(ein))
                    sta.Push(ein);
        }

        return set.Count != Entities.Count;
    }

    public void PrepareForThickening()
    {
        // Runs, in order: flattening when the model is only inserts, surface combining once per
        // model (kept by SurfacesCombined), connectivity recomputation when marked suspect, and
        // optional UID renumbering.
        using (new PropMemo(this, nameof(Model3.Category)))
        {
            if (mEntities.All(a => a is E3Insert))
                FlattenHierarchy();

            if ((mFlags & EFlags.SurfacesCombined) == 0)
            {
                new SurfaceCombiner().Process(this);
                mFlags |= EFlags.SurfacesCombined;
            }

            if (IsConnectivitySuspect)
                new ConnectivityComputer(this).Process();

            if (Debug.GetBool(EDbg.RenumberUIDs))
                for (var n = 0; n < Entities.Count; ++n)
                    Entities[n].UID = n;
        }
    }

    public Figure GetThumbnail(Color32 color, int cx = 256, int cy = 256, int xrot = -60, int zrot = 45)
    {
        // Selection and collision marks are cleared before rendering and restored afterwards, so
        // the thumbnail shows neither.
        var masks = ResetBeforeThumbnail();

        var modelVM = new ModelVM(this, false);
        var scene = new Scene(modelVM, Bound)  {BgrdColor = color, Viewpoint = new (xrot, zrot)};
        var fig = Lux.RenderToFigure(scene, Geo.P2N(cx,cy), true);

        RestoreAfterThumbnail(masks);

        return fig;
    }

    //----------------------------------

    public void RefineColliders()
    {
        // Runs once per model, guarded by CollidersRefined.
        if ((mFlags & EFlags.CollidersRefined) != 0)
            return;
        mFlags |= EFlags.CollidersRefined;

        var list  = Entities.OfType<E3Plane>().ToList();
        var plist = new List<E3Plane>();

        for (var n = 0; n < list.Count; ++n)
        {
            var cur = list[n];

            // Only planes whose colliders skip holes and that have at most 32 contours are
            // reconsidered.
            if (!cur.HolesSkipped)
                continue;

            if (cur.Contours.Length > 32)
                continue;

            var cn = cur.ThickVector.Normalized();
            plist.Clear();

            for (var m = 0; m < list.Count; ++m)
            {
                if (n == m)
                    continue;

                var p = list[m];
                var pn = p.ThickVector.Normalized();
                var cs = cn.CosineToAlreadyNormalized(pn);
                // Keeps near-perpendicular neighbours, |cos| at most 0.1 (about 84 to 96 degrees),
                // whose bounds intersect.
                if (Math.Abs(cs) > 0.1)
                    continue;

                if (!cur.Bound.Intersects(p.Bound))
                    continue;

                plist.Add(p);
            }

            var crashes = plist.Count(a => Collider.Crash(cur.Collider, a.Collider, false));
            if (crashes == 0) continue;

            // Holes are kept only if they lower the collision count. Example: 3 crashes without
            // holes and 1 with them leaves DontSkipHoles true; 3 and 3 sets it back to false.
            cur.DontSkipHoles = true;
            var crashesWithHoles = plist.Count(a => Collider.Crash(cur.Collider, a.Collider, false));

            if (crashesWithHoles >= crashes)
                cur.DontSkipHoles = false;
        }
    }

    /// <summary>
    /// Creates the mirror image model of the current model
    /// </summary>
    public Model3 Mirrored()
    {
        var ret = new Model3();

        // The copy gets a single layer "0" with the thickness of this model's first layer.
        var lay = new Layer3("0", Color32.White){Thickness = Layers[0].Thickness};
        ret.Layers.Add(lay);

        var ents = Entities.OfType<E3Thick>().Select(a => a.Mirrored()).NonNull().ToArray();
        ret.Entities.AddRange(ents);

        foreach (var ent in ret.Entities.OfType<E3Thick>())
        {
            // Parents are found by matching UIDs between this model and the copy, so the links
            // depend on each mirrored entity keeping its source's UID.
            var m = Entities.First(a => a.UID == ent.UID); // original self in this
            var idParent = ((E3Thick)m).Leeward?.UID ?? 0;
            if (idParent != 0)
            {
                var ent2 = (E3Thick)ret.Entities.First(a => a.UID == idParent);
                switch (ent)
                {
                    case E3Plane fi: ((E3Flex)ent2).Attach(fi, fi.LeewardAttachLie); break;
                    case E3Flex  fs: ((E3Plane)ent2).Attach(fs, fs.Socket); break;
                }
            }
        }

        return ret;
    }

    /// <summary>
    /// Runs the marker only while IsFlexSharedMarked is false; list changes and transform changes
    /// reset that flag.
    /// </summary>
    public void MarkFlexShared()
    {
        if (!IsFlexSharedMarked)
        {
            new FlexPlaneShareMarker(this).Mark();
            IsFlexSharedMarked = true;
        }
    }

    /// <summary>
    /// Collects everything reachable from the baseplane through Windward links without stepping
    /// onto a border flex; the baseplane is always included.
    /// </summary>
    public E3Thick[] Partition(E3Flex[] border)
    {
        var sta = new Stack<E3Thick>();
        var set = new HashSet<E3Thick> { Baseplane };

        sta.Push(Baseplane);

        while (sta.Count > 0)
        {
            var ent = sta.Pop();
            foreach (var ein in ent.Windward.Where(a => !border.Contains(a)))
                if (set.Add(ein))
                    sta.Push(ein);
        }

        return set.ToArray();
    }

    public EResult PrepareForBendOrFold()
    {
        // The checks run in this order, and the first failure decides the result.
        if (Baseplane == null)
            return EResult.NoBaseplane;
        if (HasLoops())
            return EResult.ModelHasLoops;
        if (IsDisjoint())
            return EResult.ModelDisjoint;

        var flxs = Flexes.ToList();
        if (flxs.Count == 0)
            return EResult.NoBendlines;

        return EResult.OK;
    }

    /// <summary>
    /// Re-roots the tree at the given plane. A breadth-first walk over both link directions numbers
    /// entities by distance, then every flex whose parent is farther away than its first child is
    /// reversed, and all Windward arrays are rebuilt from the Leeward links. Returns false without
    /// changing anything if the plane is already the baseplane or the walk meets a MultiLeeward
    /// flex.
    /// </summary>
    public bool ResetBaseplane(E3Plane baseplane)
    {
        if (baseplane == Baseplane)
            return false;

        var queue = new Queue<E3Thick> { (E3Thick)baseplane };
        var dict  = new Dictionary<E3Thick, int>();

        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            dict.Add(cur, dict.Count + 1);

            foreach (var next in cur.Windward.Concat(cur.Leeward).NonNull())
                if (!dict.ContainsKey(next))
                {
                    if (next is E3Flex { MultiLeeward: true })
                        return false;

                    queue.Add(next);
                }
        }

        foreach (var flex in mEntities.OfType<E3Flex>())
            if (flex.Windward.Any())
            {
                var leewardOrder = dict[flex.Leeward];
                var windwardOrder = dict[flex.Windward.First()];

                // Example: with A as baseplane and chain A-F-B, re-rooting at B numbers B=1, F=2,
                // A=3; F's parent A (3) is farther than child B (2), so F's parent becomes B, A
                // hangs under F, and F's head and tail are swapped.
                if (leewardOrder > windwardOrder)
                {
                    var ep0 = flex.Windward.MinBy(ep => dict[ep]);
                    var others = flex.Windward.Concat(flex.Leeward).Except(ep0).ToArray();

                    flex.Leeward = ep0;
                    others.ForEach(w => w.Leeward = flex);
                    flex.FlipHeadAndTail();
                }
            }

        baseplane.Leeward = null;

        // Windward arrays are cleared first and then refilled from each entity's Leeward, so
        // children appear in breadth-first order.
        dict.Keys.ForEach(a => a.Windward = Array.Empty<E3Thick>());
        foreach (var kv in dict)
        {
            var ep1 = kv.Key.Leeward;

            if (ep1 != null)
                ep1.Windward = ep1.Windward.Concat(kv.Key).ToArray();
        }

        // Setting null first passes the guard in the Baseplane setter and clears the cached frames
        // and mass properties.
        Baseplane = null;
        Baseplane = baseplane;
        return true;
    }

    // UI use only, so black boxes ones means selected and red ones means colliding ones
    public int[] ResetBeforeThumbnail()
    {
        // Bit 1 records selected and bit 2 records colliding; RestoreAfterThumbnail reads the same
        // bits.
        var ret = new int[Entities.Count];
        for (var n = 0; n < ret.Length; ++n)
        {
            var ent = Entities[n];
            if (ent.IsSelected)
                ret[n] |= 1;
            if (ent.IsColliding)
                ret[n] |= 2;

            ent.IsColliding = ent.IsSelected = false;
        }

        return ret;
    }

    public void RestoreAfterThumbnail(int[] mask)
    {
        // Only sets flags back to true, and the mask length must not exceed the current entity
        // count.
        for (var n = 0; n < mask.Length; ++n)
        {
            var ent = Entities[n];

            if ((mask[n] & 1) != 0)
                ent.IsSelected = true;
            if ((mask[n] & 2) != 0)
                ent.IsColliding = true;
        }
    }


    internal void RemoveFalseFormings()
    {
        // Shim planes whose parent is a forming are marked as formings too, so they are removed
        // together with it.
        foreach (var p1 in Entities.OfType<E3Plane>().Where(a => a.IsShimPlane))
        {
            var eth = p1.Leeward;
            if (eth != null && eth.IsForming)
                p1.IsForming = true;
        }

        var list    = Entities.OfType<E3Thick>().Where(a => a.IsForming).ToList();
        // Each entity is prepared before any is removed from the list.
        foreach (var ethick in list)
            ethick.PrepareToRemove();

        Entities.RemoveRange(list);
    }

    /// <summary>
    /// used after saving the model to match with unfold-restoring
    /// </summary>
    public void WarnIfUnfoldingChanged()
    {
        // Owner is read only when the flag is set; the flag is cleared whether or not a warning is
        // shown.
        if ((mFlags & EFlags.UnfoldingChanged) != 0 && Owner.IsActive)
            FX.Out(EOut.Warning, EFx.UnfoldingChanged);
        mFlags &= ~EFlags.UnfoldingChanged;
    }

    public bool UpdateThickness(double oldT, double newT, bool outer)
    {
        // some flexes might have zero spine radius but still somehow idle in the process
        // used for dwg.Thickness

        var flds = Entities.OfType<E3Thick>().Where(a => a.Thickness.EQ(oldT)).ToList();
        // Layers of the affected entities receive the new thickness as well.
        var hash = flds.Select(a => a.Layer).ToHashSet();

        // Every check runs before anything is changed, so a false result leaves the model
        // untouched. Example: radius 1, old thickness 2, new 3.5 gives 1 - 1.5 = -0.5 (refused);
        // with outer true it gives 1 - 0.75 = 0.25 (accepted).
        foreach (var flx in flds.OfType<E3Flex>())
            if (flx.Spine is FlatBendSpine)
                return false;
            else if (!flx.Spine.IsDownBend) // down-bend only-remove risk
            {
                var rad = flx.Spine.Radius + (oldT-newT)/(outer ? 2 : 1);
                if (rad < 0.01)
                    return false;
            }

        hash.ForEach(a => a.Thickness = newT);
        flds.ForEach(a => a.UpdateThickness(oldT, newT, outer));

        return true;
    }

    public void UnfoldingChanged()
    {
        if (Owner?.Dwg != null)
        {
            // Recorded only when a drawing exists; WarnIfUnfoldingChanged reports and clears it.
            mFlags |= EFlags.UnfoldingChanged;
            Owner.Dwg = null;
        }
    }

    #endregion

    //------------------------------

    #region Private methods

    [Flags]
    enum EFlags
    {
        /// <summary>
        /// Cleared by transform changes and by removing an entity whose bound lies on the hull.
        /// </summary>
        BoundValid          = 0x00000001, // mBound is valid
        FlexSharedMarked    = 0x00000002, // flex shared calculation was made
        ExtrudedF           = 0x00000004, // extruded 'F'orward
        ExtrudedFChecked    = 0x00000008, // if not, not sure whether it is extruded 'F'orward or not
        ConnectivitySuspect = 0x00000010, // it is caused by R2020 version issue
        SurfacesCombined    = 0x00000020, // combined surfaces, no need to repeat again and again
        BendsSequenced      = 0x00000040, // bendlines and flexes are sync'ed with its order
        ExtrudedB           = 0x00000080, // extruded 'B'ackward
        ExtrudedBChecked    = 0x00000100, // add new properties for keep compatibility
        UnfoldingChanged    = 0x00000200, // for dwg.Thickness, warning when unfolding gets changed
        CollidersRefined    = 0x00000400, // RefineColliders
        IsFromMetaCAM       = 0x00000800, // 20/4/9: special import
        IsFromAssembly      = 0x00001000, // from ExplodeAssembly
        IsIdentified        = 0x00002000, // Create custom for old ones in Configurator
        NoCrashBoxes        = 0x00004000, // User can remove crash-boxes in order to show its models
        MirrorUnfold        = 0x00008000, // for flip unfolded drawing
        MirrorUnfoldChecked = 0x00010000, // for MirrorUnfold
        FlipAngleUnfold     = 0x00020000, // for MirrorUnfold
        FixFoldBaseplane    = 0x00040000, // Do this along with Baseplane reset so that baseplane stays in place
    }

    /// <summary>
    /// True when any of the given bits is set.
    /// </summary>
    bool Get      (EFlags flags) => (mFlags & flags) != 0;
    /// <summary>
    /// Sets or clears all given bits together and returns true only when mFlags actually changed;
    /// AreBendsSequenced relies on that return value.
    /// </summary>
    bool Set(EFlags flags, bool value)
    {
        var old = mFlags;
        if (value)
            old |= flags;
        else
            old &= ~flags;

        if (old != mFlags)
        {
            mFlags = old;
            return true;
        }
        return false;
    }

    bool IsBoundValid       { get => Get(EFlags.BoundValid);          set => Set(EFlags.BoundValid, value); }
    bool IsFlexSharedMarked { get => Get(EFlags.FlexSharedMarked);    set => Set(EFlags.FlexSharedMarked, value); }

    //---------------------------------

    private List<Part> ExplodeAssembly(Block3 oneBlock = null)
    {
        // Returns null unless the model is an assembly; with oneBlock set, only inserts of that
        // block are exploded.
        if (Category != ECategory.Assembly)
            return null;

        var dict = new Dictionary<Block3, Part>();

        foreach (var ins in mEntities.OfType<E3Insert>())
        {
            var block = ins.Block;
            if (oneBlock != null && oneBlock != block)
                continue;

            // Repeated inserts of the same block only increase that part's QtyInAssy.
            if (dict.TryGetValue(block, out var part))
            {
                part.Info.QtyInAssy++;
                continue;
            }

            // The block's entities move into the new part's model and the block is left empty.
            var ents = block.Ents.ToList();
            block.Ents.Clear();

            // Only the insert's scale factor is applied, not its full transform; a scale of 1
            // leaves the entities as they are.
            var scale = ins.Xfm.ScaleFactor;
            if (!scale.EQ(1))
            {
                var xfm = Matrix3.Scaling(scale);
                ents.ForEach(a => { a.Xform(xfm); Entity3.Simplify(a); });
            }

            var model = new Model3();
            model.Entities.AddRange(ents);

            part = new Part { SurfaceModel = model };
            dict.Add(block, part);

            // Names of the form "N" followed by digits are replaced by the owner's name plus "~"
            // and the part count; a ".psm" ending is removed regardless of case.
            if (block.Name.StartsWith("N") && int.TryParse(block.Name[1..], out _))
                part.Info.Name = Owner.Info.Name + "~" + dict.Count;
            else
            {
                var name = block.Name;
                if (name.EndsWithIC(".psm"))
                    name = name[..^4];

                part.Info.Name = name;
            }

            part.MatlName      = block.MatlName ?? Owner.MatlName;
            part.Info.Unit     = Owner.Info.Unit;
            part.Info.IsSrc3D  = true;

            var props = block.MiscProps;
            props?.ForEach(x => part.Info.Dict[x.Key] = x.Value);
        }

        var parts = dict.Values.ToList();
        foreach (var p in parts)
        {
            var name = p.Info.Name;
            // Example: two parts named Bracket become Bracket~1 and Bracket~2.
            var same = parts.Where(a => a.Info.Name.EqualsIC(name)).ToList();
            if (same.Count >= 2)
                for (var n = 0; n < same.Count; ++n)
                    same[n].Info.Name = $"{name}~{n+1}";
        }

        return parts;
    }

    private List<Part> ExplodeMCAMAssembly()
    {
        // Returns null unless Category is MCAMAssembly.
        if (Category != ECategory.MCAMAssembly)
            return null;

        var parts  = new List<Part>();
        var visit  = new HashSet<E3Thick>();
        var groups = new List<E3Thick[]>();

        // Planes are taken largest first, and each unvisited one seeds a group of its connected
        // entities, so every entity lands in a single group.
        foreach (var pl in Entities.OfType<E3Plane>().OrderByDescending(a => a.OuterArea))
            if (visit.Add(pl))
            {
                var conn = pl.GetConnected();
                visit.AddRange(conn);
                groups.Add(conn);
            }

        foreach (var group in groups)
        {
            // Each group is moved out of this model into its own sheet-metal model; material and
            // thickness come from the group's first entity's layer.
            Entities.RemoveRange(group);

            var model = new Model3 { IsFromMetaCAM = IsFromMetaCAM, Category = ECategory.SheetMetal };
            model.Entities.AddRange(group);

            var matl  = group[0].Layer.MatlName;
            var thick = group[0].Layer.Thickness;

            var part = new Part { Model = model };
            parts.Add(part);

            if (matl != null)
                part.Info.MatlName = matl;
            part.Info.Thickness = thick;
            part.Info.Name      = Owner.Info.Name + "~" + parts.Count;
            part.Info.Unit      = Owner.Info.Unit;
            part.Info.IsSrc3D   = true;
        }

        return parts;
    }

    private List<Part> ExplodeMultiBody()
    {
        // Returns null unless Category is MultiBody.
        if (Category != ECategory.MultiBody)
            return null;

        var bodies = new List<E3Surface[]>();
        var surfs  = mEntities.OfType<E3Surface>().ToList();
        // Visited marks split the surfaces into connected bodies; this model is then emptied and
        // each body gets its own model.
        surfs.ForEach(a => a.Visited = false);

        foreach (var es in surfs)
            if (!es.Visited)
            {
                var conn = es.GetConnectedEnts().ToArray();
                bodies.Add(conn);
                conn.ForEach(a => a.Visited = true);
            }

        mEntities.Clear();

        var parts = new List<Part>();
        foreach (var body in bodies)
        {
            var model = new Model3();
            model.Entities.AddRange(body);

            // Reading Category identifies each earlier part's model; an identical earlier
            // component only raises its QtyInAssy.
            var same = parts.FirstOrDefault(a => a.SurfaceModel.Category == ECategory.Component
                                              && a.SurfaceModel.SurfaceSummary.Same(model.SurfaceSummary));
            if (same != null)
                same.Info.QtyInAssy++;
            else
            {
                var part = new Part { SurfaceModel = model };
                parts.Add(part);

                part.Info.Name    = Owner.Info.Name + "~" + parts.Count;
                part.Info.Unit    = Owner.Info.Unit;
                part.Info.IsSrc3D = true;
            }
        }

        return parts;
    }

    private CMesh GetFullMesh(double lie, bool forCollisionCheck = false)
    {
        var bld = new CMesh.Builder();
        var ps  = new PoseSheet(this);
        // Lie 0 lays everything flat; otherwise every flex is folded except post-bent ones, which
        // stay at 0.
        if (lie.IsZero())
            ps.FullFlat();
        else
        {
            var lies = BA.MakeArray<double>(1, ps.Lies.Length); // all going to be folded
            foreach (var en in ps.Entries) 
                if (en.Ent is E3Flex {IsPostBent: true})
                    lies[en.FlexID] = 0;

            ps.Lies = lies;
        }

        ps.ProcessCS = HandleCS;

        foreach (var en in ps.Entries)
        {
            // Entities other than flexes and planes give a null mesh, which is still passed to
            // AddMesh.
            Mesh3 me = en.Ent switch {
                E3Flex f1  => f1.GetMesh(en.FlexLie),
                E3Plane f2 => forCollisionCheck ? f2.ThickMeshNoHoles : f2.ThickMesh,
                _          => null
            };

            bld.AddMesh(me, en.XfmToMC);
        }

        return bld.Build();
    }

    /// <summary>
    /// The checks run in a fixed order and the first match wins. Empty gives Surface, all inserts
    /// Assembly, all planes Laser (or Component for one small plane). An IsFromMetaCAM model with
    /// more than one root gives MCAMAssembly, and all thick entities give Tube or SheetMetal. Small
    /// models are then tested by thickening; larger ones split into MultiBody, Surface or Scrap.
    /// </summary>
    ECategory IdentifyCategory()
    {
        const float max = 25;
        const float maxMax = 51;
        const float maxMaxMax = 26;

        if (mEntities.Count == 0)
            return ECategory.Surface;

        if (mEntities.All(a => a is E3Insert))
            return ECategory.Assembly;

        if (mEntities.All(a => a is E3Plane))
        {
            if (mEntities.Count == 1 && IsFastener((E3Plane)mEntities[0]))
                return ECategory.Component;

            return ECategory.Laser;
        }

        if (IsFromMetaCAM)
        {
            var cnt = mEntities.OfType<E3Thick>().Count(a => a.Leeward == null);
            if (cnt > 1)
                return ECategory.MCAMAssembly;
        }

        if (mEntities.All(a => a is E3Thick))
        {
            var plist = mEntities.OfType<E3Plane>().ToList();
            var flist = mEntities.OfType<E3Flex>().ToList();

            // Four planes and four flexes with exactly one childless flex count as a tube.
            if (plist.Count == 4 && flist.Count == 4)
                if (flist.Count(a => a.Windward.None()) == 1)
                    return ECategory.Tube;

            return ECategory.SheetMetal;
        }

        // Example: a 20x20 plane of thickness 2 gives oms = max(25.5, 8) = 25.5, so it counts as a
        // fastener; a 30x30 one does so only if all its shapes are ellipses.
        bool IsFastener(E3Plane ep)
        {
            if (ep.TrueShape.Length > 2)
                return false;

            var bnd = ep.TrueShape[0].Bound;

            var oms = Math.Max(maxMax/2, 4*ep.Thickness);
            if (bnd.Width < oms && bnd.Height < oms)
                return true;

            if (bnd.Width < maxMax && bnd.Height < maxMax)
                return ep.TrueShape.All(a => a.ShapeDesc.Id == ShapeId.Ellipse);

            return false;
        }

        // Scrap means at most two surfaces within 26 on every axis: one surface, two cylinders, or
        // two proxy surfaces with a volume under 8.
        bool IsScrap(List<E3Surface> set)
        {
            if (set.Count > 2)
                return false;

            var bnd = new Bound3(set.Select(a => a.Bound));
            if (bnd.XMax - bnd.XMin > maxMaxMax || bnd.YMax - bnd.YMin > maxMaxMax || bnd.ZMax - bnd.ZMin > maxMaxMax)
                return false;

            if (set.Count == 1)
                return true;

            if (set.Count == 2)
            {
                if (set.All(a => a.Surface is Cylinder))
                    return true;
            }

            return bnd.Volume < 8 && set.All(a => a.Surface is ProxySurface);
        }



        var bnd1 = Bound;
        // Each extent must be under 25 for the thickening test.
        if (bnd1.XMax - bnd1.XMin < max && bnd1.YMax - bnd1.YMin < max && bnd1.ZMax - bnd1.ZMin < max)
        {
            // sometimes very small component-like ones may be really big isolated boxes as siblings
            var thk = new Thickener(this);
            thk.Process(out Model3 model, EDoFlags.Default);
            if (model == null || !model.Flexes.Any() || model.HasFormings)
                return ECategory.Component;

            var size1 = bnd1.Size;
            // If the thickened model has about the same size as this one, within baseplane
            // thickness plus 0.1, it is treated as a surface model.
            if (size1.EQ(model.Bound.Size, model.Baseplane.Thickness+0.1)) // make sure it has no sibling bodies otherwise it can be crash
                return ECategory.Surface; // into endless loop in scene.crashtest
            
            return ECategory.Component;
        }
        else
        {
            var set = mEntities.OfType<E3Surface>().ToList();
            if (!IsFromAssembly)  // exclude sub-models being exploded first (usually appears to be assembly nested-two-level)
            {
                var cnt = 0;
                set.ForEach(a => a.Visited = false);
                // Counting stops at the second connected body that is not scrap.
                foreach (var ent in set)
                    if (!ent.Visited)
                    {
                        var ebs = ent.GetConnectedEnts().ToList();

                        ebs.ForEach(a => { a.Visited = true; });
                        if (!IsScrap(ebs))
                            if (++cnt > 1)
                                break;
                    }

                if (cnt > 1)
                    return ECategory.MultiBody;
            }

            if (!IsScrap(set))
                return ECategory.Surface;
        }

        return ECategory.Scrap;
    }

    /// <summary>
    /// Any list change resets the category, the flex-shared marker, the extrusion checks and the
    /// UID map; crash boxes are reset on add or remove.
    /// </summary>
    void OnEntitiesChanged(object sender, AListEventArgs ev)
    {
        var old = IsBoundValid;
        IsFlexSharedMarked = false;
        mCategory          = 0;
        mFlags            &= ~(EFlags.ExtrudedFChecked | EFlags.ExtrudedBChecked);

        _uidMap = null; // rebuilding UIDmap is moderately light operation

        switch (ev.Action)
        {
        case AListAction.Added:
            var ent    = mEntities[ev.Index];
            ent.Model  = this;
            ent.Layer ??= CurrentLayer;

            // Example: with mNextUID at 3, an entity with UID 0 becomes 4; one arriving with UID
            // 10 raises mNextUID to 10, so the next new entity gets 11.
            if (ent.UID == 0)
                ent.UID = ++mNextUID;
            else
                mNextUID = Math.Max(mNextUID, ent.UID);

            // A valid bound is widened in place; an invalid one is rebuilt later anyway.
            if (old)
                mBound.Union(ent.Bound);

            ent.PWatch(OnEntChanged);
            _crashBoxes = null;
            break;

        case AListAction.Removed:
            var red = mEntities[ev.Index];
            red.Model = null;
            if (old)
            {
                // Removing an entity invalidates the bound only when its box touches the current
                // hull.
                if (red.Bound.IsOnHull(mBound))
                    IsBoundValid = false;
            }

            red.UID = 0;
            red.PUnwatch(OnEntChanged);
            _crashBoxes = null;
            break;
        }
    }

    void OnEntChanged(object ent, EProp prop)
    {
        switch (prop)
        {
        // A moved entity invalidates the bound and the flex-shared marker.
        case EProp.XfmMatrix:
            IsBoundValid = IsFlexSharedMarked = false;
            break;
        case EProp.TouchUp:
            Owner.BendTech?.UpdatePartCollisions();
            Owner.FoldTech?.UpdatePartCollisions();
            break;
        }
    }

    void OnLayersChanged(object sender, AListEventArgs ev)
    {
        // When the current layer is removed, the first remaining layer takes its place; with no
        // layers left, the old reference is kept.
        if (!mLayers.Contains(CurrentLayer) && mLayers.Count > 0)
            CurrentLayer = mLayers[0];
    }

    #endregion
}   // Model
