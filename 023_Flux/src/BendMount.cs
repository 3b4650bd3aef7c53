/*
 * Models one tool mounted on a bend setup: a tool placed at a mount point, whose extent comes from
 * an ordered list of pieces (standard segments, left and right ears, gauging segments, custom
 * lengths). Geometry derived from those pieces, such as length, spans, mesh, collider, mounting
 * holes and sensor positions, is computed lazily into fields, and the Pieces and IsFlipped setters
 * drop those caches. Compose and ComposeImp choose pieces from the owner's inventory to come close
 * to a requested length. AddAdapter, AddHemBlock, DoFlip and Remove change this mount together
 * with neighbours found through the setup: overlapping, locked, downstream and adapter mounts.
 * Most state changes mark the setup's ACB numbering stale and notify watchers through PFire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Flux
{
    public partial class BendMount : INotifyPropChanged, IComparable<BendMount>
    {
        /// <summary>
        /// Backing value for ACBChannel0; the getter asks the setup to assign channels before
        /// reading it.
        /// </summary>
        int _acbChannel0;
        Collider _collider;
        /// <summary>
        /// Cached sum of piece lengths; 0 means not yet computed, and the Pieces setter resets it
        /// to 0.
        /// </summary>
        double _length;
        /// <summary>
        /// Cache for LockedMounts; only Dirty clears it, because it depends on station membership
        /// rather than on the pieces.
        /// </summary>
        BendMount[] _lockedMounts;
        CMesh _mesh;
        Point3[] _mountingHoles;
        /// <summary>
        /// X is the centre of the mount (XSpan is X ± Length/2); Y and Z place the tool profile.
        /// </summary>
        Point3 mMountPt;
        /// <summary>
        /// Ordered left to right; members walk it with a running offset starting at -Length/2, so
        /// list order defines where each piece sits.
        /// </summary>
        List<BTool.Piece> mPieces;
        BSensorPair _sensorPair;
        /// <summary>
        /// Name of the chosen sensor pair; the SensorPair getter resolves it lazily against the
        /// punch's pairs.
        /// </summary>
        string mSensorName;
        /// <summary>
        /// Cached centres of the gauging pieces relative to the mount centre; null means recompute.
        /// </summary>
        double[] _sensorXPos;
        BendSetup mSetup;
        BTool mTool;
        object _vmodel;
        PropChangedHandler mPCHandler;
        /// <summary>
        /// Bit set of EFlags behind the boolean properties; PostLoad clears Selected and Colliding.
        /// </summary>
        EFlags mFlags;
        /// <summary>
        /// Created on first use by HolesPositions and shared by every instance.
        /// </summary>
        static Dictionary<double, double[]> _holesPositions;
        bool _visible = true;

        /// <summary>
        /// Decides whether a composed mount can be used as it is. Null never passes. Swivel units,
        /// wing dies and spring hems pass whatever their length, and everything else must satisfy
        /// Matches for the requested length and ear flags. Compose relies on this to decide whether
        /// to retry with a test inventory.
        /// </summary>
        internal static bool IsAcceptable( BendMount bm, double length, EMountFlags flags )
        {
            if( bm == null )
                return false;

            if( bm.Tool.SplFlavor == BTool.ESplFlavor.SwivelUnit )
                return true;

            if( bm.Tool.SplFlavor
                is BTool.ESplFlavor.WingDie
                or BTool.ESplFlavor.SpringHem )
                return true;

            return bm.Matches( length, flags );
        }

        /// <summary>
        /// Keeps its own copy of the pieces. Setup, tool and pieces are assigned before IsFlipped
        /// because its setter reads them: it may mirror ear pieces and marks the setup's ACB
        /// numbering stale.
        /// </summary>
        public BendMount( BendSetup owner, BTool tool, IEnumerable<BTool.Piece> pieces, Point3 pt, bool isFlipped )
        {
            mSetup = owner;
            mTool = tool;
            mPieces = pieces.ToList();
            mMountPt = pt;
            IsFlipped = isFlipped;
        }

        /// <summary>
        /// Copy moved dx along X, keeping tool, pieces, flip state and sensor name, with its own
        /// copy of the sensor positions.
        /// </summary>
        public BendMount Clone( BendSetup owner, double dx = 0, bool withoutACB = false )
        {
            var mount = new BendMount( owner, mTool, mPieces, mMountPt.Move( dx, 0, 0 ), IsFlipped )
            { mSensorName = mSensorName, _sensorXPos = _sensorXPos?.ToArray() };
            // With withoutACB the clone's pieces are recomposed without gauging but with the same
            // ears. The recomposed mount replaces the clone only when its length equals the
            // clone's, so the mount's extent stays the same.
            if( withoutACB && mount.HasGauging )
            {
                // Passing the clone as the replaced mount lets CopyEars read its ears and puts the
                // result at the clone's mount point.
                var tmp = Compose( mount.Tool, mount.Setup, mount, mount.Length, EMountFlags.NoGauging | EMountFlags.CopyEars );
                if( tmp != null ) {
                    tmp.IsFlipped = mount.IsFlipped;
                    if( tmp.Length.EQ( mount.Length ) )
                        mount = tmp;
                }
                mount.SensorPair = null;
            }
            return mount;
        }

        BendMount()
        {
        }

        BendMount( BendMount src )
        {
            // Used by Mirrored, which then replaces the pieces, the mount point and the setup.
            FX.CopyFields( src, this, 6 /*copy nosave but not private no save*/ );
        }

        [PostLoad]
        void PostLoad()
        {
            // Selection and collision are transient view states, so a loaded mount starts
            // unselected and not colliding.
            mFlags &= ~( EFlags.Selected | EFlags.Colliding );
        }

        // Layout

        public int ACBChannel0
        {
            get
            {
                // Channel numbers are assigned across the whole setup on demand; this call brings
                // them up to date before the stored value is read, so Setup must not be null here.
                Setup.AssignACBChannels();
                return _acbChannel0;
            }
            set { _acbChannel0 = value; }
        }

        public double Airgap
        {
            // Free vertical gap at this mount: the lowest bottom of overlapping upper tools and
            // the highest top of overlapping lower tools come off the machine's open height. For
            // example, open height 500, an upper tool reaching -120 and a lower tool reaching 100
            // give 500 - 120 - 100 = 280.
            get
            {
                double airgap = 0;
                double closed = 0;

                var testTool = this;
                // An adapter has no gap of its own, so the gap is measured at the first punch or
                // die downstream of it, or at the adapter itself when there is none.
                if( Tool is BAdapter )
                {
                    testTool = mSetup.GetDownstreamMounts( testTool ).FirstOrDefault( a => a.Tool is BPunch || a.Tool is BDie )
                        ?? testTool;
                }
                foreach( var m in mSetup.Overlapping( testTool ) )
                {
                    // closed starts at 0 and can only go down, and airgap starts at 0 and can only
                    // go up, so mounts that stay on the zero side don't change the result.
                    if( m.IsUpper )
                        closed = Math.Min( m.ZSpan.Min, closed );
                    else
                        airgap = Math.Max( m.ZSpan.Max, airgap );
                }
                return mSetup.BMachine.OpenHeight + closed - airgap;
            }
        }

        public Bound3 Bound
        {
            // Box over the mount's X and Y extents, with Z fixed from 0 to the open height less
            // 200, and Y always including 0.
            get
            {
                var ret = Bound3.Empty;
                ret.ZMin = 0;
                ret.ZMax = (float) Setup.BMachine.OpenHeight - 200;
                ret.YMin = ret.YMax = 0;
                var b1 = XSpan;
                var b2 = YSpan;
                // Only two corner points at Z 0 are added, so the Z range set above stays; XSpan
                // 800..1200 and YSpan -5..35 give X 800..1200 and Y -5..35.
                ret.Union( Geo.P3( b1.Min, b2.Min, 0 ) );
                ret.Union( Geo.P3( b1.Max, b2.Max, 0 ) );
                return ret;
            }
        }

        /// <summary>
        /// A mount that isn't an adapter can go whenever it belongs to a setup, and so can an
        /// extender or an adapter with nothing downstream. Otherwise the first downstream mount,
        /// the highest in Z for upper mounts and the lowest for lower ones, must be usable by the
        /// machine directly.
        /// </summary>
        public bool CanRemove
        {
            get
            {
                if( mSetup == null )
                    return false;
                if( Tool is not BAdapter adapter )
                    return true;
                if( adapter.IsExtender )
                    return true;
                var mounts = mSetup.GetDownstreamMounts( this );
                if( !mounts.Any() ) // space isn't occupied
                    return true;

                mounts = IsUpper
                    ? mounts.OrderByDescending( a => a.MountPt.Z )
                    : mounts.OrderBy( a => a.MountPt.Z );
                return mSetup.BMachine.CanUse( mounts.First().Tool );
            }
        }

        public bool CanFlip
        {
            // Refuses when this mount or an X-overlapping hem block takes part in a hem operation.
            // A die with such a hem block can always flip, and everything else defers to the tool.
            get
            {
                // to avoid static live after an unflip down, can happen while holding ^ key down
                if( mTool.IsUpper && !Setup.BMachine.CanAutoFlipTool && MountPt.Z.EQ( 0 ) ) // tool mounted outside of table
                    return false;

                if( mSetup.Owner == null ) // deleted bend
                    return true;
                // Any other mount, on either side, with the hem block flavour whose X span
                // overlaps this one; null when there is none.
                var hemBlock = mSetup.Mounts
                    .FirstOrDefault( a => a.Tool.SplFlavor == BTool.ESplFlavor.HemBlock && a != this && a.XSpan.Overlaps( XSpan ) );
                if( mSetup.Owner.Ops.Any( a => a.IsHem && ( a.AllMounts.Contains( this ) || a.AllMounts.Contains( hemBlock ) ) ) )
                    return false;
                if( mTool is BDie && hemBlock != null ) // then flip
                    return true;
                return mTool.CanFlip;
            }
        }

        public Collider Collider
        {
            // Built once and cached; the IsFlipped and Pieces setters drop the cache.
            get
            {
                if( _collider != null )
                    return _collider;

                // Mixed flip states or any custom piece fall back to one collider made from the
                // whole mesh instead of per-run colliders.
                if( !Pieces.Select( a => a.IsFlipped ).AllSame() || Pieces.Any( a => a.Kind == BTool.EPiece.Custom /*do not split*/) )
                    return _collider = new Collider( Mesh, null ); // no collider can only happen with partial flips (88-3700-1-xx ??)

                // Walks the pieces from the left end: x marks the start of the pending run of
                // non-ear pieces and start its end. Each ear gets its own punch ear collider, and
                // each run of non-ear pieces gets one tool collider of the run's length, added
                // when the list ends or an ear follows. For [LeftEar 20, Std 100, Std 50, RightEar
                // 20] (length 190): the left ear goes at -95, the run -75..75 becomes one collider
                // of length 150, and the right ear is placed at 95.
                var x = -Length / 2;
                var start = x;
                var p = mTool as BPunch;
                var done = IsFlipped;
                var b = new ColliderBuilder();
                for( int ip = 0; ip < Pieces.Count; ip++ )
                {
                    var bmp = Pieces[ip];
                    Collider col;
                    Matrix3 xf;
                    switch( bmp.Kind )
                    {
                        case BTool.EPiece.LeftEar:
                            // When flipped, the ear collider at index 1 is used instead of 0 and
                            // is rotated half a turn about the Z axis before it is moved to x.
                            col = p.GetEarCollider( done ? 1 : 0 );
                            xf = done ? Matrix3.Rotation( Point3.Zero, Geo.P3( 0, 0, 100 ), Math.PI ) : Matrix3.Identity;
                            xf *= Matrix3.Translation( x, 0, 0 );
                            b.Add( col, xf );
                            x += bmp.Length;
                            start = x; // because the ear collider is independant
                            break;
                        case BTool.EPiece.RightEar:
                            col = p.GetEarCollider( done ? 0 : 1 );
                            xf = done ? Matrix3.Rotation( Point3.Zero, Geo.P3( 0, 0, 100 ), Math.PI ) : Matrix3.Identity;
                            // The right ear is positioned by its right end, x plus its length, in
                            // both flip states.
                            xf *= Matrix3.Translation( x + bmp.Length, 0, 0 );
                            b.Add( col, xf );
                            x += bmp.Length;
                            start = x; // because the ear collider is independant
                            break;
                        default:
                            start += bmp.Length;
                            break;
                    }


                    if( ip == Pieces.Count - 1 || Pieces[ip + 1].Kind.IsEar() )
                    {
                        // A run of zero length, as between two adjacent ears, adds nothing.
                        if( !x.EQ( start ) )
                        {
                            var l = start - x;
                            col = Tool.GetCollider( l );
                            xf = Matrix3.Translation( x, 0, 0 );
                            // A flipped run is turned half a turn about a vertical axis through
                            // its own centre, so it keeps the same X extent.
                            if( done )
                                xf *= Matrix3.Rotation( Geo.P3( x + l / 2, 0, 0 ), Geo.P3( x + l / 2, 0, 100 ), Math.PI );
                            b.Add( col, xf );
                        }
                        x = start;
                    }
                }
                return _collider = b.Build();
            }
        }

        public bool DontUseForHem
        {
            // Plain flag accessors without change notification, unlike IsColliding, IsSelected and
            // IsVisible.
            get { return ( mFlags & EFlags.DontUseForHem ) != 0; }
            set
            {
                if( value ) mFlags |= EFlags.DontUseForHem;
                else mFlags &= ~EFlags.DontUseForHem;
            }
        }

        public bool HasAdapterGap
        {
            get { return ( mFlags & EFlags.AdapterGap ) != 0; }
            set
            {
                if( value ) mFlags |= EFlags.AdapterGap;
                else mFlags &= ~EFlags.AdapterGap;
            }
        }

        /// <summary>
        /// Pieces[0] and Final() need at least one piece.
        /// </summary>
        public bool HasLeftEar => Pieces[0].Kind == BTool.EPiece.LeftEar;
        public bool HasRightEar => Pieces.Final().Kind == BTool.EPiece.RightEar;
        public bool HasGauging => Pieces.Any( a => a.Kind == BTool.EPiece.Gauging );


        /// <summary>
        /// False when the mount has no setup.
        /// </summary>
        public bool HasExcess => mSetup?.MountHasExcess( this ) ?? false;

        public bool HasMovingPart
        {
            get
            {
                // Mesh builds these flavours from the first outline of the shape only.
                switch( Tool.SplFlavor )
                {
                    case BTool.ESplFlavor.WingDie:
                    case BTool.ESplFlavor.SpringHem:
                    case BTool.ESplFlavor.PneumaticHemHolder:
                        return true;
                }
                return false;
            }
        }

        public bool IsColliding
        {
            get { return ( mFlags & EFlags.Colliding ) != 0; }
            set
            {
                // Watchers fire only on a real change, so repeated assignments are silent.
                if( value == IsColliding )
                    return;

                if( value )
                    mFlags |= EFlags.Colliding;
                else
                    mFlags &= ~EFlags.Colliding;

                PFire( EProp.IsColliding );
            }
        }

        public bool IsFlipped
        {
            get { return ( mFlags & EFlags.Flipped ) != 0; }
            set
            {
                // Flipping changes the geometry, so mesh and collider are dropped; the length
                // doesn't change and stays cached.
                if( value == IsFlipped )
                    return;
                if( value )
                    mFlags |= EFlags.Flipped;
                else
                    mFlags &= ~EFlags.Flipped;

                _mesh = null;
                _collider = null;
                // When an ear has no catalogue counterpart of the same length with the mirrored
                // kind, the piece order is reversed and the ear kinds are mirrored. The list is
                // rebuilt through the field, not through the Pieces setter.
                if( HasUnbalancedEars() )
                    mPieces = mPieces.Reversed<BTool.Piece>().Select( Mirrored ).ToList();
                if( mSetup != null ) 
                {
                    // ACB numbering has to be redone. For a mount off centre in Y (beyond 1e-3),
                    // every operation using the setup is also marked for a punch-die crash check.
                    mSetup.ACBNumbered = false;
                    if( !MountPt.Y.IsZero( 1e-3 ) )
                        mSetup.OpsUsing.ForEach( a => a.Dirty( EBStatus.PunchDieCrash ) );
                }

                bool HasUnbalancedEars()
                {
                    foreach( var bmp in mPieces.Where( a => a.Kind.IsEar() ) )
                    {
                        // An ear counts as unbalanced when the catalogue lookup for a same-length
                        // mirrored piece doesn't give back that length.
                        if( !mTool.CatalogSet.FirstOrDefault( a => a.Length.EQ( bmp.Length ) && a.Kind.Equals( bmp.Kind.Mirror() ) ).Length.EQ( bmp.Length ) )
                            return true;
                    }
                    return false;
                }

                BTool.Piece Mirrored( BTool.Piece bp )
                {
                    if( !bp.Kind.IsEar() )
                        return bp;
                    return new BTool.Piece { Length = bp.Length, Kind = bp.Kind.Mirror(), Finish = bp.Finish };
                }

                // Fired after the pieces are adjusted, so watchers see the final layout.
                PFire( EProp.IsFlipped );
            }
        }

        public bool IsLengthLocked
        {
            // Only tools whose bottom valency is a blade can be length-locked. Blade window tools
            // always are; others only when the locked partner has an ear at either end.
            get
            {
                if( !Tool.BottomValency.IsBlade() )
                    return false;
                if( IsBladeWindowTool )
                    return true;
                var other = LockedMount;
                if( other == null )
                    return false;
                var pieces = other.Pieces; // the pieces for the locked die are visible, used by GUI to show tooltip
                return pieces[0].Kind == BTool.EPiece.LeftEar || pieces.Final().Kind == BTool.EPiece.RightEar;
            }
        }


        public bool IsPreview
        {
            get { return ( mFlags & EFlags.Preview ) != 0; }
            set
            {
                if( value ) mFlags |= EFlags.Preview;
                else mFlags &= ~EFlags.Preview;
            }
        }

        public bool IsSelected
        {
            get { return ( mFlags & EFlags.Selected ) != 0; }

            set
            {
                if( value == IsSelected )
                    return;

                if( value )
                    mFlags |= EFlags.Selected;
                else
                    mFlags &= ~EFlags.Selected;

                PFire( EProp.IsSelected );
            }
        }

        public bool IsVisible
        {
            get => _visible;
            set
            {
                if( _visible != value )
                {
                    _visible = value;
                    PFire( EProp.IsVisible );
                }
            }
        }

        public bool IsUpper => Tool.IsUpper;

        /// <summary>
        /// True when this mount has station neighbours on its side and blade holders outnumber
        /// blades among them and this mount; two holders and one blade give 2 &gt; 1.
        /// </summary>
        public bool IsBladeWindowTool =>
            LockedMounts.Length != 0 &&
            LockedMounts.Concat( this ).Count( a => a.Tool.IsBladeHolder ) > LockedMounts.Concat( this ).Count( a => a.Tool.IsBlade );


        public double Length
        {
            // Summed once and cached: pieces of 100, 50 and 20 give 170. A zero sum is recomputed
            // on every read.
            get
            {
                if( _length == 0 )
                    _length = Pieces.Sum( a => a.Length );
                return _length;
            }
        }

        public BendMount LockedMount
        {
            // Returns the first same-side mount, in setup order, whose X span overlaps this one
            // and that pairs with it. They pair when one tool's top valency is a blade equal to
            // the other's bottom valency, or when one is a die and the other a hem block. Returns
            // null when there is no setup or no partner.
            get
            {
                if( Setup == null )
                    return null;
                foreach( var a in Setup.Mounts )
                {
                    if( a == this || a.IsUpper != IsUpper )
                        continue;

                    if( a.XSpan.Overlaps( XSpan ) )
                    {
                        var aTool = Tool;
                        var bTool = a.Tool;
                        if( aTool.TopValency.IsBlade() && bTool.BottomValency == aTool.TopValency )
                            return a;
                        if( bTool.TopValency.IsBlade() && aTool.BottomValency == bTool.TopValency )
                            return a;
                        if( aTool.Kind == BTool.EKind.Die && bTool.IsHemBlock )
                            return a;
                        if( bTool.Kind == BTool.EKind.Die && aTool.IsHemBlock )
                            return a;
                    }
                }
                return null;
            }
        }

        public BendMount[] LockedMounts
        {
            // The other mounts on this mount's side of the station that holds it, cached. Empty
            // when there is no setup or no such station; Dirty clears the cache.
            get
            {
                if( _lockedMounts != null )
                    return _lockedMounts;
                var station = Setup?.Stations.Find( g => g.Contains( this ) );
                if( station == null )
                    return _lockedMounts = Array.Empty<BendMount>();
                return _lockedMounts = station.Where( m => m.IsUpper == IsUpper ).Except( this ).ToArray();
            }
        }

        public CMesh Mesh
        {
            get
            {
                // Casting to object makes this a reference test that ignores any equality operator
                // CMesh defines.
                if( (object) _mesh == null )
                {
                    // With a single flip state the mesh comes from the tool shape (flipped or not)
                    // and the front view. Otherwise each flip run is meshed on its own, shifted by
                    // its offset from this mount point, and the meshes are summed.
                    if( Pieces.Select( a => a.IsFlipped ).AllSame() )
                    {
                        var v = IsFlipped ? Tool.FlippedShape : Tool.Shape;
                        if( HasMovingPart )
                            v = new []{ v[0] };

                        _mesh = new CMeshTwoViews( v, 0.05, FrontView, 0.25 ).Mesh;
                    }
                    else
                        _mesh = SliceAtFlips().Select( a => a.Mesh + ( a.MountPt - MountPt ) ).Aggregate( CMesh.Empty, ( a, b ) => a + b );
                }
                return _mesh;
            }
        }

        public Point3[] MountingHoles
        {
            // Only blades and blade holders have holes. Each piece looks up its length in
            // HolesPositions and adds those offsets to its left edge, giving X relative to the
            // mount centre; pieces with other lengths get no holes. For pieces [100, 50] (length
            // 150) the holes are at -62.5 and 12.5, then at 37.5 and 62.5.
            get
            {
                if( _mountingHoles != null )
                    return _mountingHoles;

                if( !Tool.IsBlade && !Tool.IsBladeHolder )
                    return _mountingHoles = Array.Empty<Point3>();

                var holesPositions = HolesPositions;
                var lockedMounts = LockedMounts;
                if( lockedMounts == null ) // crashes because of anchor nulled, or bend removed, too many null checks...
                    return _mountingHoles = Array.Empty<Point3>();
                // All holes share one Y: the smallest X of the second label point over this tool
                // and its station neighbours.
                var y = lockedMounts.Select( a => a.Tool.LabelPts[1].X ).Concat( mTool.LabelPts[1].X ).Min();
                var holes = new List<Point3>();
                var actual = -Length / 2;
                bool mountedInSlot = mTool.IsBlade;
                foreach( var bp in Pieces )
                {
                    // Blades get holes at Z -20 and holders at -(height + 20).
                    var z = mountedInSlot ? -20 : -mTool.Height - 20;
                    // The lookup uses the exact length as key, so a length that differs by any
                    // fraction finds nothing.
                    holesPositions.TryGetValue( bp.Length, out var positions );
                    positions?.ForEach( a => holes.Add( new Point3( a + actual, y, z ) ) );
                    actual += bp.Length;
                }
                return _mountingHoles = holes.ToArray();
            }
        }

        public Point3 MountPt
        {
            get { return mMountPt; }
            // Changes within the EQ tolerance are ignored. A change in Z fires MountPtZ before
            // MountPt, and any change marks ACB numbering stale, so Setup must be set when the
            // point moves; the constructor writes the field directly and so avoids that.
            set
            {
                if( !mMountPt.EQ( value ) )
                {
                    var oldZ = mMountPt.Z;
                    mMountPt = value;
                    if( !value.Z.EQ( oldZ ) )
                        PFire( EProp.MountPtZ );
                    Setup.ACBNumbered = false;
                    PFire( EProp.MountPt );
                }
            }
        }

        public List<BTool.Piece> Pieces
        {
            get { return mPieces; }
            // New pieces invalidate every cache derived from them (mesh, collider, length, sensor
            // positions, mounting holes), as well as the setup's ACB numbering and excess state,
            // so Setup must not be null. The LockedMounts cache stays, because Dirty handles
            // station changes.
            set
            {
                mPieces = value;
                _mesh = null;
                _collider = null;
                _length = 0;
                _sensorXPos = null;
                _mountingHoles = null;
                Setup.ACBNumbered = false;
                Setup.HasExcess = false;
                PFire( EProp.Pieces );
            }
        }

        public BAdapter PossibleAdapter
        {
            // Picks an inventory adapter that continues the valency chain from this tool through
            // any adapters already there, cheapest by inventory penalty and then lowest. It takes
            // the first candidate that leaves the setup's minimum air gap and, for lower mounts,
            // stays within the first gauge's stroke together with the die height. An adapter
            // matching the stack height of another setup is then preferred.
            get
            {
                var tech = mSetup.Owner;
                var bmc = tech.BMachine;
                if( Tool.IsDVHolder ) // don't waste that tool...
                    return null;
                var existing = mSetup.GetAdapterMounts( this ).ToList();
                var adapters = tech.Inventory.Tools.OfType<BAdapter>()
                     .Where( a =>
                     {
                         if( a.IsUpper != IsUpper )
                             return false;
                         // With no adapter present yet, the new one sits directly on the machine,
                         // so the machine must accept it.
                         if( existing.Count == 0 && !bmc.CanUse( a ) )
                             return false;
                         if( IsUpper )
                         {
                             if( Tool.TopValency != a.BottomValency )
                                 return false;
                             // Valencies must chain: this tool's top to the adapter's bottom, and
                             // the adapter's top to the bottom of the last existing adapter mount.
                             // Lower mounts check the same chain in the other direction.
                             if( existing.Count > 0 && a.TopValency != existing.Final().Tool.BottomValency )
                                 return false;
                         }
                         else
                         {
                             if( Tool is BDie d && !a.CanHold( d, true ) ) // silly check, this has to be before the airgap check so that we do not offer a wrong size
                                 return false;

                             if( Tool.BottomValency != a.TopValency )
                                 return false;
                             if( existing.Any( c => c.Tool.IsDVHolder ) ) // can't have anything below a DVHolder
                                 return false;
                             if( existing.Count > 0 && a.BottomValency != existing.Final().Tool.TopValency )
                                 return false;
                         }
                         return true;
                     } ).OrderBy( tech.Inventory.GetPenalty ).ThenBy( a => a.Height ).ToList();
                if( adapters.Count == 0 )
                    return null; // don't need an adapter, happens when user twitch the wheel

                var gauge = bmc.Gauges.FirstOrDefault();
                // Without a gauge there is no height limit.
                float gaugesZMax = gauge?.Stroke.ZMax ?? float.MaxValue;
                var ret = adapters.FirstOrDefault( a => Airgap - a.Height >= mSetup.MinAirGap
                    && ( IsUpper || gaugesZMax >= a.Height + tech.SimOp.DieHeight ) );

                if( ret == null )
                    return null;
                var otherSetup = tech.Setups.FirstOrDefault( a => a != mSetup ); // find another setup to reuse length as well
                if( otherSetup != null )
                {
                    var otherHolder = otherSetup.Mounts.FirstOrDefault( a => a.IsUpper == IsUpper );
                    if( otherHolder != null )
                    {
                        // Height the other setup's stack adds beyond this tool: a holder at Z -80
                        // with height 60 and this tool 60 high give delta 80, so an adapter about
                        // 80 high (within 1) is preferred.
                        var delta = Math.Abs( otherHolder.MountPt.Z ) + otherHolder.Tool.Height - Tool.Height;
                        var otherLength = adapters.FirstOrDefault( a => ( (double) a.Height ).EQ( delta, 1 ) );
                        if( otherLength != null ) // prevent introducing a raw new adapter
                            ret = otherLength;
                    }

                }
                return ret;
            }
        }

        public IEnumerable<double> SplitLines
        {
            get // 0 is the center of the stroke since it is a base position
            {
                // Yields the left edge of each piece, relative to the centre, as a split position.
                // It skips the first piece, a left ear, a piece that follows a right ear, and a
                // piece whose flip state differs from either neighbour. For [Std 100, Std 50] it
                // yields 25.
                var x = -Length / 2;
                for( int ip = 0; ip < Pieces.Count; ip++ )
                {
                    var bmp = Pieces[ip];
                    var needSplit = ip > 0;
                    if( bmp.Kind == BTool.EPiece.LeftEar )
                        needSplit = false;
                    if( ip > 0 && mPieces[ip - 1].IsFlipped != bmp.IsFlipped )
                        needSplit = false;
                    if( ip < mPieces.Count - 1 && mPieces[ip + 1].IsFlipped != bmp.IsFlipped )
                        needSplit = false;
                    if( ip > 0 && mPieces[ip - 1].Kind == BTool.EPiece.RightEar )
                        needSplit = false;
                    if( needSplit )
                        yield return x;

                    x += bmp.Length;
                }
            }
        }

        public int SensorCount
        {
            get => Pieces.Count( a => a.Kind == BTool.EPiece.Gauging );
            set
            {
                // The requested count is clamped to 1..MaxSensorCount; nothing changes without a
                // sensor pair.
                value = value.Clamp( 1, MaxSensorCount );
                if( value == SensorCount || SensorPair == null ) // no pair => no gauging to modify
                    return;
                // Edge placement is allowed only for a single sensor. On success the new pieces go
                // through Refresh and each adjusted mount gets its new pieces; when no layout
                // exists the sensor pair is removed.
                var res = Resensored( value, out var dieAdjust, null, value == 1 );
                if( res != null )
                {
                    Refresh( res );
                    foreach( var da in dieAdjust )
                        da.Key.Pieces = da.Value;
                }
                else
                    SensorPair = null;
            }
        }

        public BSensorPair SensorPair
        {
            get
            {
                // Resolved once from the stored name: an exact match first, then the first
                // whitespace-separated word of the name. The stored name becomes the resolved
                // pair's name, or null when nothing matched, so a failed lookup isn't tried again.
                // The tool must be a punch whenever a name is stored.
                if( mSensorName != null && _sensorPair == null )
                {
                    var choices = ( (BPunch) Tool ).SensorPairs;
                    _sensorPair = choices.FirstOrDefault( a => a.Name == mSensorName )
                        ?? choices.FirstOrDefault( a => a.Name == mSensorName.Split()[0] );
                    mSensorName = _sensorPair?.Name;
                }
                return _sensorPair;
            }
            set
            {
                if( _sensorPair == value )
                    return;
                // _sensorPair is set first because SensorCount, called below, needs a non-null
                // pair to resensor.
                mSensorName = ( _sensorPair = value )?.Name;
                var locked = new List<BendMount> { this };
                if( Tool.TopValency.IsBlade() && LockedMount != null )
                    locked.Add( LockedMount );
                // Gauging pieces take the new pair's WZG art, both here and in a blade-locked
                // partner; the lists are edited in place rather than through the Pieces setter.
                // Clearing the pair leaves the pieces as they are.
                foreach( var wzg in locked.Select( a => a.Pieces ) )
                {
                    for( int i = 0; i < wzg.Count; i++ )
                    {
                        if( wzg[i].Kind == BTool.EPiece.Gauging && value != null )
                            wzg[i] = wzg[i].WithWZGArt( value.WzgArt );
                    }
                }
                // Choosing a pair for a mount without gauging pieces lays out as many sensors as
                // the length allows.
                if( value != null && SensorCount == 0 )
                    SensorCount = MaxSensorCount;
                Setup.ACBNumbered = false;
                _sensorXPos = null; // must be recomputed
                PFire( EProp.SensorPair );
            }
        }

        /// <summary>
        /// 1 when there is no setup or the settings aren't BendCAMSettings. Otherwise the length
        /// picks 1, 2 or 3, where a length equal to a threshold counts, capped by the ACB's disk
        /// measures (3 when there is no ACB). With thresholds of 500 and 1000, a 700 mount gets 2.
        /// </summary>
        public int MaxSensorCount =>
            Setup?.Owner.Settings is not BendCAMSettings defs
                ? 1
                : Math.Min( Setup?.Owner.BMachine.ACB.MaxDiskMeasures ?? 3,
                  Length > defs.ACB3SensorLength - 1 ? 3 : Length > defs.ACB2SensorLength - 1 ? 2 : 1 );

        public double[] SensorXPos
        {
            get
            {
                // Centres of the gauging pieces relative to the mount centre; empty when there is
                // no pair or no gauging piece. For [Std 100, Gauging 30, Std 100] (length 230) the
                // single position is 0.
                if( _sensorXPos == null )
                {
                    List<double> tmp = null;
                    if( SensorPair != null ) // none no detection
                    {
                        double x = -Length / 2;
                        foreach( var bmp in Pieces )
                        {
                            if( bmp.Kind == BTool.EPiece.Gauging )
                                ( tmp ??= new List<double>() ).Add( x + bmp.Length / 2f );
                            x += bmp.Length;
                        }
                    }
                    if( tmp == null )
                        _sensorXPos = BA.NoDoubles;
                    else
                        _sensorXPos = tmp.ToArray(); // decided that a device without xpos is InValid
                }
                return _sensorXPos;
            }
        }

        public BendSetup Setup { get { return mSetup; } set { mSetup = value; } }
        public BTool Tool => mTool;
        /// <summary>
        /// These private setters resolve the tool from the library by name or by GUID. The GUID
        /// form loads all libraries and retries once when the first lookup fails.
        /// </summary>
        string ToolName { set { mTool = BToolLibrary.FindTool( value ); } }
        Guid ToolGuid
        {
            set
            {
                mTool = BToolLibrary.FindTool( value );
                if( mTool == null )
                {
                    BToolLibrary.LoadAllLibraries();
                    mTool = BToolLibrary.FindTool( value );
                }
            }
        }

        [AuInclude]
        string ToolName2
        {
            get => mTool?.Name ?? "";
            // Writes only while no tool is resolved, so a tool found another way is kept; reads
            // give an empty string when there is no tool.
            set { if( mTool == null ) mTool = BToolLibrary.FindTool( value ); }
        }
        public object VModel { get { return _vmodel; } set { _vmodel = value; } }

        public DRange XInsertSpan
        {
            // The span is trimmed at each end by how much the end piece exceeds its insert length;
            // an end piece of 20 with insert length 15 moves that end in by 5.
            get
            {
                var s = XSpan;
                var first = Pieces[0];
                var last = Pieces.Last();
                s.Min += first.Length - Tool.GetInsertLength( first );
                s.Max -= last.Length - Tool.GetInsertLength( last );
                return s;
            }
        }

        public DRange XSpan
        {
            get
            {
                // X 1000 with length 400 spans 800..1200.
                var len = Length / 2;
                return new DRange( MountPt.X - len, MountPt.X + len );
            }
        }

        public DRange YSpan
        {
            get
            {
                // Taken from the X extent of the tool's 2D profile and mirrored about the mount Y
                // when flipped: a profile of -10..30 at Y 5 gives -5..35, or -25..15 when flipped.
                double y = MountPt.Y;
                var b = new Bound2( Tool.Shape );
                return IsFlipped ? new DRange( -b.XMax + y, -b.XMin + y ) : new DRange( b.XMin + y, b.XMax + y );
            }
        }

        public DRange ZSpan
        {
            get
            {
                // Runs from the mount Z by the tool height: downward for upper tools, upward for
                // lower ones.
                var min = MountPt.Z;
                var max = min + Tool.Height * ( IsUpper ? -1 : 1 );
                return new DRange( min, max );
            }
        }

        public BendMount AddAdapter( BAdapter adapter = null )
        {
            // Falls back to PossibleAdapter; returns null when no adapter fits or none can be
            // composed.
            adapter ??= PossibleAdapter;
            if( adapter == null )
                return null;

            var x = MountPt.X;
            var length = Length;
            // On a punch, ear notch widths are left out of the adapter length and the centre moves
            // away from the notch: a 500 mount with only a left ear and a notch of 10 gets a 490
            // adapter centred 5 to the right.
            if( mTool is BPunch p )
            {
                var bp = Pieces[0];
                var notchSize = p.EarNotchWidth;
                if( bp.Kind == BTool.EPiece.LeftEar )
                {
                    length -= notchSize;
                    x += notchSize / 2;
                }
                bp = Pieces.Final();
                if( bp.Kind == BTool.EPiece.RightEar )
                {
                    length -= notchSize;
                    x -= notchSize / 2;
                }
            }

            var amount = Compose( adapter, mSetup, null, length, 0 );
            if( amount != null )
            {
                // The adapter takes this mount's place at Y 0, and everything it now carries is
                // pushed along by its height.
                amount.MountPt = Geo.P3( x, 0, MountPt.Z );
                mSetup.Mounts.Add( amount );

                // The set keeps any mount from moving twice; a zero-height punch holder also
                // carries the punches at its exact point.
                var affected = new HashSet<BendMount> { this };
                affected.AddRange( mSetup.GetDownstreamMounts( this ) );

                if( Tool.Kind == BTool.EKind.PunchHolder && Tool.Height.IsZero() )
                {
                    affected.AddRange( mSetup.Mounts.Where( a =>
                        a.Tool.Kind == BTool.EKind.Punch && a.MountPt.Equals( MountPt ) ) );
                }
                // Upper stacks move down and lower stacks up.
                affected.ForEach( a => a.MountPt = a.MountPt.Move( 0, 0, amount.Tool.Height * ( IsUpper ? -1 : 1 ) ) );
                mSetup.FixOverlappingMounts();
                mSetup.ReseatPunches();
                mSetup.Owner.CodeDirty = true;
            }
            return amount;
        }

        public BDie PossibleHemBlock => mSetup.Owner.PossibleHemBlocks.FirstOrDefault();

        public BendMount AddHemBlock( BDie block = null )
        {
            block ??= PossibleHemBlock;
            if( block == null )
                return null;

            // First tries a block no longer than length + 2, then one no shorter than length - 2.
            // The block's pieces are afterwards replaced by a copy of this mount's pieces.
            var mount = Compose( block, mSetup, null, Length + 2, 0 | EMountFlags.Shorter );
            if( mount == null )
                mount = Compose( block, mSetup, null, Length - 2, EMountFlags.Longer );
            if( mount == null )
                return null;

            var pos = MountPt;
            // The block is offset in Y from this die by the die's hem block mount position, on the
            // side given by the block's first special parameter.
            var y = ( (BDie) Tool ).HemBlockMountPos;
            if( block.SplParams[0].IsZero() ) // built in left
                pos.Y -= y;
            else
                pos.Y += y;
            mount.MountPt = pos;
            CopyPiecesTo( mount );
            mSetup.Mounts.Add( mount );
            mSetup.CheckHemBlockFlip();
            mSetup.Owner.CodeDirty = true;
            return mount;
        }

        public static BendMount Compose( BTool tool, BendSetup setup, BendMount replacing, double flength, EMountFlags flags = 0 )
        {
            var mount = ComposeImp( tool, setup, replacing, flength, flags );
            if( tool != null && setup.Owner.Settings.InfiniteBInventory && !IsAcceptable( mount, flength, flags ) )
            {
                double unitLength = tool.MakeTestInventory( 1 ).Sum( a => a.Length );
                double needed = setup.BMachine.TableLength * 1.5;
                var inventory = tool.MakeTestInventory( (int) Math.Ceiling( needed / unitLength ) ).ToArray();
                mount = ComposeImp( tool, setup, replacing, flength, flags, inventory );
                if( !IsAcceptable( mount, flength, flags ) )
                    mount = ComposeImp( tool, setup, replacing, flength, flags | EMountFlags.InfiniteTools, inventory );
            }
            return mount;
        }

        /// <summary>
        /// Chooses pieces whose total comes closest to flength. It tries each allowed combination
        /// of left ear, right ear and gauging against the reachable sums of standard lengths, then
        /// rebuilds the best sum as pieces. Returns null without a tool, an inventory or a valid
        /// combination; the new mount sits at the replaced mount's point or at the origin,
        /// unflipped.
        /// </summary>
        static BendMount ComposeImp( BTool tool, BendSetup setup, BendMount replacing, double flength, EMountFlags flags, BTool.Piece[] forceInventory = null )
        {
            if( tool == null )
                return null;

            // Lengths are matched as rounded whole numbers: 499.6 becomes 500.
            int target = (int) ( flength + 0.5 );
            var inventory = setup.Owner.Inventory[tool];
            // The machine's inventory serves only when the owner's is blank and TryFullInventory
            // is set; a forced inventory overrides both.
            if( inventory.IsBlank() && ( flags & EMountFlags.TryFullInventory ) != 0 )
                inventory = setup.Owner.BMachine.Inventory[tool];
            inventory = forceInventory ?? inventory;
            if( inventory.IsBlank() )
                return null;

            if( ( flags & EMountFlags.CopyEars ) != 0 && replacing != null )
            {
                if( replacing.mPieces[0].Kind == BTool.EPiece.LeftEar )
                    flags |= EMountFlags.ForceLeftEar;
                if( replacing.mPieces.Final().Kind == BTool.EPiece.RightEar )
                    flags |= EMountFlags.ForceRightEar;
            }

            // Unfinished pieces are preferred. When only finished pieces exist, all of them are
            // used and every new piece gets the finish of the first one.
            var available = inventory.Where( a => a.Finish == BTool.EFinish.None ).ToList();
            var finish = BTool.EFinish.None;
            if( available.Count == 0 )
            {
                available = inventory.ToList();
                finish = available.First().Finish;
            }

            bool hasCustom = false;
            int maxStd = 0, leftEar = 0, rightEar = 0, gauging = 0;
            if( ( flags & EMountFlags.InfiniteTools ) == 0 ) // pieces already used by other mounts of the same tool
            {
                // Each piece already in another mount of this tool removes one matching piece, so
                // two mounts don't claim the same stock; preview mounts and the mount being
                // replaced don't count.
                foreach( var m in setup.Mounts.Where( a => a.Tool == tool && a != replacing && !a.IsPreview ) )
                {
                    foreach( var p in m.Pieces )
                    {
                        var idx = available.IndexOf( a => a.EQ( p ) );
                        if( idx != -1 )
                            available.RemoveAt( idx );
                    }
                }
            }

            var stdLengths = new List<short>();
            // Ear and gauging lengths keep the last value seen for each kind. Standard and custom
            // pieces feed the length generator, and other kinds are ignored.
            foreach( var piece in available )
            {
                var len = (short) ( piece.Length + 0.5 );
                switch( piece.Kind )
                {
                    case BTool.EPiece.LeftEar:
                        leftEar = len;
                        continue;
                    case BTool.EPiece.RightEar:
                        rightEar = len;
                        continue;
                    case BTool.EPiece.Gauging:
                        gauging = len;
                        continue;
                    case BTool.EPiece.Custom:
                        hasCustom = true;
                        break;
                    case BTool.EPiece.Std:
                        break;
                    default:
                        continue;
                }
                stdLengths.Add( len );
                if( maxStd < len )
                    maxStd = len;
            }

            // A kind missing from stock is forbidden, which overrides any force flag.
            if( leftEar == 0 )
                flags = flags & ~EMountFlags.ForceLeftEar | EMountFlags.NoLeftEar;
            if( rightEar == 0 )
                flags = flags & ~EMountFlags.ForceRightEar | EMountFlags.NoRightEar;
            if( gauging == 0 )
                flags |= EMountFlags.NoGauging;

            // Without Shorter the search may reach twice the target plus the longest standard
            // piece, limited to the table length plus 50.
            int maxLength = target;
            if( ( flags & EMountFlags.Shorter ) == 0 )
                maxLength += target + maxStd;
            var tableLimit = setup.Owner.BMachine.TableLength + 50;
            if( maxLength > tableLimit )
                maxLength = (int) tableLimit;

            var lengths = BTool.GenerateLengths( stdLengths, maxLength );
            int bestDiff = int.MaxValue;
            int bestIndex = -1;
            int bestCombo = -1;
            for( int combo = 0; combo < 8; combo++ ) // every combination of left ear, right ear and gauging
            {
                bool withLeft = ( combo & 1 ) != 0;
                bool withRight = ( combo & 2 ) != 0;
                bool withGauging = ( combo & 4 ) != 0;
                if( withLeft && ( flags & EMountFlags.NoLeftEar ) != 0 )
                    continue;
                if( !withLeft && ( flags & EMountFlags.ForceLeftEar ) != 0 )
                    continue;
                if( withRight && ( flags & EMountFlags.NoRightEar ) != 0 )
                    continue;
                if( !withRight && ( flags & EMountFlags.ForceRightEar ) != 0 )
                    continue;
                if( withGauging && ( flags & EMountFlags.NoGauging ) != 0 )
                    continue;

                // rest is what standard pieces must still cover. Index -1 means no standard piece
                // at all and is allowed only when an ear or a gauging piece is present.
                int rest = target;
                int start = 0;
                if( withLeft )
                {
                    rest -= leftEar;
                    start = -1;
                }
                if( withRight )
                {
                    rest -= rightEar;
                    start = -1;
                }
                if( withGauging )
                {
                    rest -= gauging;
                    start = -1;
                }
                for( int i = start; i < lengths.Length; i++ )
                {
                    int len = i != -1 ? lengths[i].Length : 0;
                    if( ( flags & EMountFlags.Longer ) != 0 && len < rest )
                        continue;
                    if( ( flags & EMountFlags.Shorter ) != 0 && len > rest )
                        continue;
                    // Only strictly smaller differences win, so earlier combinations keep ties.
                    // For target 500 with ears of 20 and a standard sum of 500, the combination
                    // without ears (difference 0) stays even if ears plus a sum of 460 also fit.
                    int diff = Math.Abs( len - rest );
                    if( diff < bestDiff )
                    {
                        bestDiff = diff;
                        bestIndex = i;
                        bestCombo = combo;
                    }
                }
            }
            if( bestCombo == -1 )
                return null;

            var pieces = new List<BTool.Piece>();
            int total = 0;
            if( ( bestCombo & 1 ) != 0 )
            {
                pieces.Add( new BTool.Piece { Kind = BTool.EPiece.LeftEar, Length = leftEar, Finish = finish } );
                total += leftEar;
            }
            // Follows the Basis chain back from the chosen sum, and each step's length minus its
            // basis's length becomes one piece. A sum of 500 whose basis is a single 300 yields
            // 200 and then 300.
            while( bestIndex != -1 )
            {
                var gen = lengths[bestIndex];
                int delta = gen.Length;
                bestIndex = gen.Basis;
                if( bestIndex != -1 )
                    delta -= lengths[bestIndex].Length;
                // With custom pieces in stock, a step becomes a standard piece only if an unused
                // standard piece of exactly that length remains; otherwise it becomes a custom
                // piece.
                if( hasCustom )
                {
                    var idx = available.IndexOf( a => a.Length.EQ( (float) delta ) && a.Kind == BTool.EPiece.Std );
                    if( idx != -1 )
                    {
                        pieces.Add( new BTool.Piece { Kind = BTool.EPiece.Std, Length = delta, Finish = finish } );
                        available.RemoveAt( idx );
                    }
                    else
                        pieces.Add( new BTool.Piece { Kind = BTool.EPiece.Custom, Length = delta, Finish = finish } );
                }
                else
                    pieces.Add( new BTool.Piece { Kind = BTool.EPiece.Std, Length = delta, Finish = finish } );
                total += delta;
            }
            if( ( bestCombo & 2 ) != 0 )
            {
                pieces.Add( new BTool.Piece { Kind = BTool.EPiece.RightEar, Length = rightEar, Finish = finish } );
                total += rightEar;
            }
            if( ( bestCombo & 4 ) != 0 ) // gauging goes nearest to the middle
            {
                // The gauging piece goes in front of the piece whose start is closest to half the
                // total, ears included, and the end of the list is never chosen. For [LeftEar 20,
                // Std 100, Std 50, RightEar 20] the half is 95 and the starts are 0, 20, 120 and
                // 170, so it goes before Std 50.
                int insertAt = 0;
                total /= 2;
                bestDiff = int.MaxValue;
                int pos = 0;
                for( int i = 0; i < pieces.Count; i++ )
                {
                    int diff = Math.Abs( pos - total );
                    if( diff < bestDiff )
                    {
                        insertAt = i;
                        bestDiff = diff;
                    }
                    pos += (int) pieces[i].Length;
                }
                short[] wzgArts = { 19, 21, 26, 24 };
                short art = wzgArts[0];
                // In normal inventory mode the art comes from the first stocked gauging piece with
                // a listed art; a result of 0 falls back to the first listed art.
                if( !setup.Owner.Settings.InfiniteBInventory )
                    art = inventory.FirstOrDefault( a => a.Kind == BTool.EPiece.Gauging && wzgArts.Contains( a.WZGArt ) ).WZGArt;
                if( art == 0 )
                    art = wzgArts[0];
                pieces.Insert( insertAt, new BTool.Piece( gauging, art, finish ) );
            }
            pieces.Normalize();
            var pt = Point3.Zero;
            if( replacing != null )
                pt = replacing.MountPt;
            return new BendMount( setup, tool, pieces, pt, false );
        }

        /// <summary>
        /// Without the copy the two mounts would share one list, and piece lists are edited in
        /// place, for example by the SensorPair setter.
        /// </summary>
        public void CopyPiecesTo( BendMount other )
        {
            other.Pieces = Pieces.ToList(); // need a copy here
        }

        /// <summary>
        /// Makes this mount follow other: its pieces are rebuilt when insert lengths, or WZG arts
        /// where blades are involved, differ, and the mount is then moved so both insert spans
        /// share a midpoint.
        /// </summary>
        public void CopySegmentsFrom( BendMount other )
        {
            bool SamePieces( BendMount m1, BendMount m2 ) // can't use EQ here because ACB sensor size can differ
            {
                // Pieces match when counts and insert lengths agree, and also WZG arts when either
                // tool has a blade top valency.
                if( m1.Pieces.Count != m2.Pieces.Count )
                    return false;
                var hasBlade = m1.Tool.TopValency.IsBlade() || m2.Tool.TopValency.IsBlade();
                for( int i = 0; i < m1.Pieces.Count; i++ )
                {
                    var l1 = m1.Tool.GetInsertLength( m1.Pieces[i] );
                    var l2 = m2.Tool.GetInsertLength( m2.Pieces[i] );
                    if( !l1.EQ( l2 ) )
                        return false;
                    if( hasBlade )
                    {
                        if( m1.Pieces[i].WZGArt != m2.Pieces[i].WZGArt )
                            return false;
                    }
                    // kind mismatch happens if bend is mirrored
                }
                return true;
            }

            DRange GetInsertSpan( BendMount mount ) // cannot use InsertSpan since mount may not be assigned to the station
            {
                var s = mount.XSpan;
                var first = mount.Pieces[0];
                var badd = first.Length - mount.Tool.GetInsertLength( first );
                // A single piece is trimmed only on its ear side; longer lists are trimmed at both
                // ends.
                if( mount.Pieces.Count == 1 )
                {
                    if( first.Kind == BTool.EPiece.LeftEar )
                        s.Min += badd;
                    if( first.Kind == BTool.EPiece.RightEar )
                        s.Max -= badd;
                }
                else
                {
                    var last = mount.Pieces.Final();
                    s.Min += badd;
                    s.Max -= last.Length - mount.Tool.GetInsertLength( last );
                }
                return s;
            }

            if( !SamePieces( this, other ) ) // pieces can be aliased by both bends, but will be replaced here so no hurt
            {
                var pes = new List<BTool.Piece>();
                for( int i = 0; i < other.Pieces.Count; i++ )
                {
                    var piece = other.Pieces[i];
                    // Blade-topped tools keep their own ear at that index instead of taking
                    // other's piece.
                    if( Tool.TopValency.IsBlade() && i < Pieces.Count ) 
                    {
                        var mp2 = Pieces[i];
                        if( mp2.Kind.IsEar() )
                        {
                            pes.Add( new BTool.Piece( mp2.Length, mp2.WZGArt, mp2.Finish ) );
                            continue; // apower blades don't like tiny ears
                        }
                    }
                    // Ears that aren't at their own end keep their full length; ears at their end
                    // shrink to other's insert length.
                    if( i != 0 && piece.Kind == BTool.EPiece.LeftEar || i != other.Pieces.Count - 1 && piece.Kind == BTool.EPiece.RightEar ) // (ks)
                    {
                        pes.Add( new BTool.Piece ( piece.Length, (short) 16, piece.Finish ) );
                    }
                    else if( piece.Kind.IsEar() )
                    {
                        pes.Add( new BTool.Piece( other.Tool.GetInsertLength( piece ), (short) 16, piece.Finish ) ); // need use a 17 one because 88-3700-401-21 wit L-17/75 stuff
                    }
                    else
                    {
                        pes.Add( new BTool.Piece( piece.Length, piece.WZGArt, piece.Finish ) );
                    }
                }
                Pieces = pes;
            }
            // Aligns the insert span midpoints; shifts below 0.001 are ignored.
            var delta = GetInsertSpan( other ).Mid - GetInsertSpan( this ).Mid;
            if( !((double)delta).IsZero( 0.001 ) )
                MountPt = MountPt.Move( delta, 0, 0 );

            // this fix mount point for tiny piece where we can't just copy insert spans
            // validate against OverTakeLengthTests.B3()
            if( Tool.IsBladeHolder && other.Pieces[0].Kind != BTool.EPiece.LeftEar && other.Pieces[^1].Kind != BTool.EPiece.RightEar )
                MountPt = MountPt.Move( other.Bound.XMax - Bound.XMax, 0, 0 );
        }

        /// <summary>
        /// Drops the caches that depend on station membership; the mounting holes go too because
        /// they read LockedMounts.
        /// </summary>
        public void Dirty()
        {
            _lockedMounts = null;
            _mountingHoles = null;
        }

        public void DoFlip()
        {
            var alsoflipped = new HashSet<BendMount>();
            // When any mount overlapping this one in X uses a Z-bend tool, the setup flips the
            // Z-bend station as a whole.
            var overseg = Setup.Mounts.Where( a => a.XSpan.Overlaps( XSpan ) ).ToList();
            if( overseg.Any( a => a.Tool.IsZBendDie || a.Tool.IsZBendPunch ) )
            {
                Setup.FlipZBendStation( this );
                return;
            }
            // For tools flipped together, same-side overlapping mounts (this one and unselected
            // others) are first set to this mount's state and then toggled with it: if this mount
            // is unflipped and a neighbour is flipped, both end up flipped.
            if( Tool.FlipTogether )
            {
                foreach( var bm in Setup.Mounts )
                {
                    if( bm.IsUpper != IsUpper )
                        continue;
                    if( !bm.XSpan.Overlaps( XSpan ) )
                        continue;
                    if( bm == this || !bm.IsSelected )
                    {
                        bm.IsFlipped = IsFlipped;
                        alsoflipped.Add( bm );
                    }
                }
            }
            else
            {
                // Otherwise only this mount and the first X-overlapping hem block flip.
                var hemblock = Setup.Mounts.Where( a => a.Tool.IsHemBlock && a.XSpan.Overlaps( XSpan ) ).FirstOrDefault();
                if( hemblock != null )
                    alsoflipped.Add( hemblock );
                alsoflipped.Add( this );
            }
            alsoflipped.ForEach( a =>
            {
                a.IsFlipped = !a.IsFlipped;
                // Flipping mirrors Y about 0 unless the mount sits on a DV holder adapter; a DV
                // holder also mirrors everything downstream of it.
                if( !a.Setup.GetAdapterMounts( a ).Any( t => t.Tool.IsDVHolder ) )
                    a.MountPt = Geo.P3( a.MountPt.X, -a.MountPt.Y, a.MountPt.Z );
            } );
            if( Tool.IsDVHolder )
            {
                mSetup.GetDownstreamMounts( this )
                    .ForEach( a => a.MountPt = Geo.P3( a.MountPt.X, -a.MountPt.Y, a.MountPt.Z ) );
            }
        }

        public void ExportSurfaces( List<Surface> surfs )
        {
            // Only mounts with one flip state are exported directly. Mixed mounts are sliced into
            // runs that each have one flip state, so the recursion stops after one level.
            if( mPieces.Select( a => a.IsFlipped ).AllSame() )
            {
                if( Pieces.All( a => a.Kind == BTool.EPiece.Std ) )
                {
                    var p = mTool.Shape;
                    // The second outline of these tools is moved by the third special parameter on
                    // a copy, so the tool's own shape is untouched.
                    if( mTool.IsSpringHemDie || mTool.IsPneumaticHemHolder )  // detach the shape
                    {
                        p = new ReadOnlySpan<Pline>( p ).ToArray();
                        p[1] = p[1].Clone().Move( 0, -mTool.SplParams[2] );
                    }
                    // An all-standard mount becomes one extrusion of the unflipped profile over
                    // its length. The extrusion is shifted by X (negated when flipped) less half
                    // the length, rotated 90° about X and ±90° about Z with the sign following the
                    // flip, then moved to the mount Y and Z.
                    var list = Mesh3.MakeSurfacesFromExtrusion( p, new DRange( 0, Length ), true, true ); 
                    var mul = Matrix3.Translation( 0, 0, ( mMountPt.X * ( IsFlipped ? -1 : 1 ) ) - Length / 2 );
                    mul *= Matrix3.Rotation( EAxis.X, Math.PI / 2 ) * Matrix3.Rotation( EAxis.Z, IsFlipped ? -Math.PI / 2 : Math.PI / 2 );
                    mul *= Matrix3.Translation( 0, mMountPt.Y, mMountPt.Z );
                    list.ForEach( a => a.Xform( mul ) );
                    surfs.AddRange( list );
                }
                else
                {
                    // Mounts with ears, gauging or custom pieces are built from the profile and
                    // the per-piece front view, both moved to the mount point first.
                    var p = ( IsFlipped ? Tool.FlippedShape : Tool.Shape ).Select( a => a.Clone().Move( MountPt.Y, MountPt.Z ) ).ToList();
                    var c = FrontView.Select( a => a.Clone().Move( MountPt.X, MountPt.Z ) ).ToList();
                    surfs.AddRange( new CMeshTwoViews( p, 0.05, c, 0.25 ).Planes );
                }
            }
            else
                SliceAtFlips().ForEach( a => a.ExportSurfaces( surfs ) );
        }

        public BSensorPair[] GetPossibleSensorPairs( bool strict, int cSensors )
        {
            // Lists the punch's sensor pairs usable here, grouped by recommended WZG art, with the
            // recommended sensor moved forward. Returns none when the machine has no ACB disk or
            // the tool isn't a punch.
            var tech = mSetup.Owner;
            if( !tech.BMachine.HasACBDisk || mTool is not BPunch p )
                return BSensorPair.Empty;

            var invs = tech.Inventory;
            // With infinite inventory any stock count is enough.
            if( tech.Settings.InfiniteBInventory )
                cSensors = 0;
            var arts = p.RecommendGaugingArt( tech );
            var material = tech.Owner.Info.Material;
            var thickness = tech.Owner.Thickness;
            // Operations of this setup whose X spans, shifted by their mapping point X, overlap
            // this mount.
            var angles = tech.Ops.Where( op => op.Setup == mSetup && op.XSpans.Select( a => a.Translated( op.MappingPt.X ) ).Any( s => s.Overlaps( XSpan ) ) ).ToList();
            var sensors = new List<BSensorPair>();
            foreach( var art in arts )
            {
                foreach( var pair in p.SensorPairs )
                {
                    if( pair.WzgArt != art || invs[pair] < cSensors )
                        continue;
                    var range = pair.GetRange( material );
                    // Strict mode requires the thickness to fall within the pair's range widened
                    // by 0.1 at each end, and one of the operations' angles, in whole degrees, to
                    // lie within the pair's angle range.
                    if( strict && !( thickness > range.Thickness.Min - 0.1 && thickness < range.Thickness.Max + 0.1 ) )
                        continue;
                    if( strict && !angles.Any( a => range.Angle.Contains( ( a.IntAngle ).R2D().Round( 0 ) ) ) )
                        continue;
                    sensors.Add( pair );
                }
            }
            if( sensors.Count == 0 )
                return BSensorPair.Empty;
            var preferred = sensors.IndexOf( p.RecommendSensor( tech, angles ) );
            // Index 0 already leads and -1 means the recommendation isn't listed; otherwise the
            // preferred pair is shifted forward by its own index.
            if( preferred > 0 )
                sensors.ShiftItem( preferred, -preferred );
            return sensors.ToArray();
        }

        public List<BendMount> GetSegmentMounts( bool iSliceAtFlips = false ) // unlike SliceAtFlips does not devise the mount in 2, used for static layout
        {
            // Each new mount is centred on its run and flipped when this mount's flip and the flip
            // of the run's last piece differ. The constructor copies the list, so clearing pieces
            // afterwards is harmless. Unsliced, [100, 50] at X 0 gives mounts at -25 and 50.
            var ret = new List<BendMount>();
            var mp = mMountPt + Geo.V3( -Length / 2, 0, 0 );
            var pieces = new List<BTool.Piece>();
            for( int ip = 0; ip < Pieces.Count; ip++ )
            {
                var bmp = Pieces[ip];
                var hasBreak = !iSliceAtFlips; // always do this unless we are dealing with a fragmented die (or the front die)
                if( ip == Pieces.Count - 1 )
                    hasBreak = true;
                else
                {
                    var bmp2 = Pieces[ip + 1];
                    if( bmp2.IsFlipped != bmp.IsFlipped )
                        hasBreak = true;
                    // == and != bind left to right here, so this tests whether exactly one of the
                    // two pieces is a gauging piece.
                    if( SensorPair != null && SensorPair.WzgArt == 26 && bmp2.Kind == BTool.EPiece.Gauging != ( bmp.Kind == BTool.EPiece.Gauging ) ) // BM2-3700-33MMW26X9.3 sensors are in the die
                        hasBreak = true;
                }
                pieces.Add( bmp );
                if( hasBreak )
                {
                    var len = pieces.Sum( a => a.Length );
                    var mount = new BendMount( Setup, Tool, pieces, mp.Move( len / 2, 0, 0 ), IsFlipped ^ bmp.IsFlipped );
                    // Only segments that contain a gauging piece keep the sensor pair.
                    if( pieces.Any( a => a.Kind == BTool.EPiece.Gauging ) )
                        mount.SensorPair = SensorPair;
                    ret.Add( mount );
                    mp.X += len;
                    pieces.Clear();
                }
            }
            return ret;
        }

        public bool Matches( double length, EMountFlags flags ) // interactive tolerates 5 mms
        {
            // The length must match within 4.9 for interactive use and within 11 otherwise: 505
            // against 500 fails interactively but passes otherwise. Ears must be present exactly
            // when forced, so an ear that isn't forced also fails.
            var stdTolerance = ( flags & EMountFlags.Interactive ) != 0 ? 4.9 : 11; // 5 mms seems to big but still some inventory are 10 mms off (but these are bad inventory?)
            if( !length.EQ( Length, stdTolerance ) )
                return false;
            if( HasLeftEar != flags.HasFlag( EMountFlags.ForceLeftEar ) )
                return false;
            if( HasRightEar != flags.HasFlag( EMountFlags.ForceRightEar ) )
                return false;
            return true;
        }

        public BendMount Mirrored( BendSetup owner )
        {
            // Mirrors about X 0: pieces are mirrored and reversed, X is negated, Y and Z are kept,
            // and the copy is attached to owner.
            return new BendMount( this )
            {
                mPieces = mPieces.Select( a => a.Mirrored() ).Reverse().ToList(),
                MountPt = Geo.P3( -mMountPt.X, mMountPt.Y, mMountPt.Z ),
                mSetup = owner,
            };
        }

        /// <summary>
        /// An adapter is removed with the adapters stacked on it, and the mounts it carried drop
        /// back by the stack height. Any other mount is removed along with the same-side mounts
        /// overlapping it. Either way the owner's code is marked dirty and the selection is
        /// cleared.
        /// </summary>
        public void Remove()
        {
            if( mSetup == null )
                return;
            var tech = mSetup.Owner;
            if( mTool is BAdapter )
            {
                var adapters = !mTool.IsExtender ? mSetup.GetAdapterMounts( this ) : Array.Empty<BendMount>();
                // Total height removed, positive for upper stacks and negative for lower ones, the
                // reverse of AddAdapter's shift: with a 100 adapter, an upper punch at Z -150
                // moves to -50.
                var a2dAngle = ( mTool.Height + adapters.Sum( a => (float) a.Tool.Height ) ) * ( IsUpper ? 1 : -1 );
                var downstream = mSetup.GetDownstreamMounts( this ).ToList();
                // Operations are gathered before anything is removed, matched by their die mounts
                // against the downstream list.
                var ops = tech.Ops.Where( a => a.DieMounts.Intersects( downstream ) ).ToList();
                adapters.ForEach( m => mSetup.Mounts.Remove( m ) );
                mSetup.Mounts.Remove( this );
                var removals = new List<BendMount>();
                foreach( var m in downstream )
                {
                    // Removing a DV holder takes every non-hem operation off the second DV slot.
                    if( mTool.IsDVHolder )
                        foreach( var op in ops.Where( a => !a.IsHem ) )
                            op.IsOnDVSlot2 = false;
                    if( mTool.IsDVHolder && !m.MountPt.Y.IsZero( 1 ) ) // this happens with horizontal bends, don't want to remove opaques...
                        mSetup.Mounts.Remove( m );
                    else
                    {
                        // A downstream mount moves only when no unselected adapter remains at this
                        // adapter's Z (within 0.01).
                        var adapters2 = mSetup.GetAdapterMounts( m ).Where( a => a.MountPt.Z.EQ( MountPt.Z, 0.01 ) ).ToList();
                        if( !adapters2.Any( a => !a.IsSelected ) ) // will be deleted
                            removals.Add( m );
                    }
                }
                foreach( var m in removals )
                {
                    var pt = m.MountPt.Move( 0, 0, a2dAngle );
                    // The move is clamped so a mount never crosses the zero plane.
                    if( m.IsUpper )
                        pt.Z = Math.Min( 0, pt.Z );
                    else
                        pt.Z = Math.Max( 0, pt.Z );
                    m.MountPt = pt;
                }
                mSetup.ReseatPunches();
            }
            else
            {
                if( mSetup == null )
                    return;
                var similar = new HashSet<BendMount>();
                // Collects same-side mounts overlapping in X. Removing a hem block removes only
                // hem blocks, and when both this and the other mount are dies, a die above Z 0
                // stays. A DV holder goes only when nothing but this mount is downstream of it.
                foreach( var bm in mSetup.Mounts )
                {
                    if( bm.IsUpper != IsUpper )
                        continue;
                    if( !bm.XSpan.Overlaps( XSpan ) )
                        continue;
                    if( Tool.IsHemBlock && !bm.Tool.IsHemBlock ) // only pick the block and die, no blank swivel...
                        continue;
                    if( this == bm || bm.MountPt.Z <= 0 || bm.Tool is not BDie || Tool is not BDie )
                    {
                        if( !bm.Tool.IsDVHolder )
                            similar.Add( bm );
                        if( bm.Tool.IsDVHolder && !mSetup.GetDownstreamMounts( bm ).Where( a => a != this ).Any() )
                            similar.Add( bm );
                    }
                }
                foreach( var bm in similar )
                    mSetup.Mounts.Remove( bm ); // in one shot to avoid event not tolerating removal
            }
            tech.CodeDirty = true;
            BHub.ClearSelection();
        }

        public List<BTool.Piece> Resensored( int nSensors, out Dictionary<BendMount, List<BTool.Piece>> dieAdjust, BSensorPair pair, bool allowOnEdge )
        {
            // Lays out nSensors gauging pieces. When that is impossible it retries with one fewer
            // sensor and no edge placement, down to 1, and returns null if even that fails; asking
            // for 3 where only 2 fit gives the 2-sensor layout. dieAdjust holds new pieces for
            // other mounts, applied by the caller, and defaults to a shared empty dictionary that
            // must not be modified.
            dieAdjust = _empty;
            if( mTool is not BPunch )
                return null;

            var segmenter = new BendMountSegmenter( this, nSensors, pair, allowOnEdge );
            var ret = segmenter.Compute();
            if( ret == null )
                return nSensors > 1 ? Resensored( nSensors - 1, out dieAdjust, pair, false ) : null;
            dieAdjust = segmenter.DieAdjust ?? _empty;
            return ret;
        }

        public void Refresh( IList<BTool.Piece> pieces ) // pieces can be null
        {
            // When every new piece is flipped, the pieces are unflipped and the mount's flip is
            // toggled instead. The toggle runs before the new pieces are set, so its ear check
            // sees the old ones. A null list skips this but still realigns the locked mount and
            // marks the code dirty.
            if( pieces != null )
            {
                if( pieces.All( a => a.IsFlipped ) )
                {
                    pieces = pieces.Select( a => a.Flipped() ).ToList();
                    IsFlipped = !IsFlipped;
                }
                Pieces = pieces.ToList();
            }
            mSetup.AdjustLockedMount( this );
            mSetup.Owner.CodeDirty = true;
        }
        #region private

        /// <summary>
        /// Splits into one mount per run of consecutive pieces with the same flip state, each
        /// centred on its run in setup coordinates and flipped when the run's flip differs from
        /// this mount's. For [Std 100, Std 50 flipped] at X 0 the runs are centred at -25 and 50.
        /// </summary>
        private List<BendMount> SliceAtFlips()
        {
            var ret = new List<BendMount>();
            var piecesEndPt = MountPt.X - Length / 2;
            var pieces = new List<BTool.Piece>();
            for( int i = 0; i < Pieces.Count; i++ )
            {
                pieces.Add( Pieces[i] );
                if( i != Pieces.Count - 1 && Pieces[i + 1].IsFlipped == Pieces[i].IsFlipped )
                    continue;
                var endpos = piecesEndPt + pieces.Sum( a => a.Length );
                ret.Add( new BendMount( mSetup, mTool, pieces, Geo.P3( ( endpos + piecesEndPt ) / 2, MountPt.Y, MountPt.Z ), IsFlipped ^ Pieces[i].IsFlipped ) );
                pieces.Clear();
                piecesEndPt = endpos;
            }
            return ret;
        }
        #endregion

        /// <summary>
        /// Registers a watcher, passing the caller's file and line along.
        /// </summary>
        public void PWatch( PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0 )
        {
            BA.PWatch( ref mPCHandler, handler, file, line );
        }

        public void PUnwatch( PropChangedHandler handler )
        {
            BA.PUnwatch( ref mPCHandler, handler );
        }

        /// <summary>
        /// Sends prop to the watchers registered through PWatch.
        /// </summary>
        public void PFire( EProp prop )
        {
            mPCHandler.Fire( this, prop );
        }

        #region private

        [Flags]
        enum EFlags
        {
            Selected = 1,
            Flipped = 2,
            Colliding = 4,
            DontUseForHem = 8,
            Preview = 16,
            HasExcess = 32,
            AdapterGap = 64,
        }

        /// <summary>
        /// Shared by every Resensored call that has no die adjustments.
        /// </summary>
        private static readonly Dictionary<BendMount, List<BTool.Piece>> _empty = new Dictionary<BendMount, List<BTool.Piece>>();
        #endregion

        public override string ToString() // used by manual bending TB
        {
            return $"BendMount: {Tool.Name} {Length}";
        }

        public IEnumerable<Pline> FrontView
        {
            get
            {
                // Yields each piece's outlines lazily, placed from the left end relative to the
                // mount centre; callers shift them to the mount point.
                var start = -Length / 2;
                foreach( var bp in mPieces )
                {
                    foreach( var pline in bp.GetFrontView( mTool, start ) )
                        yield return pline;
                    start += bp.Length;
                }
            }
        }

        public int CompareTo( BendMount other ) // for range min max
        {
            // Orders upper mounts before lower ones, then by X, where values equal under EQ count
            // as equal, then upper mounts by descending Z and lower ones by ascending Z. A null
            // other sorts after this mount.
            if( other == null )
                return -1;
            if( IsUpper != other.IsUpper )
                return IsUpper ? -1 : 1;
            double x1 = MountPt.X, x2 = other.MountPt.X;
            if( !x1.EQ( x2 ) )
                return x1.CompareTo( x2 );
            if( IsUpper )
                return other.MountPt.Z.CompareTo( MountPt.Z );
            return MountPt.Z.CompareTo( other.MountPt.Z );
        }

        internal bool IsPieceAtXPosFlipped( double pos )
        {
            // pos must be a piece centre relative to the mount centre, as in SensorXPos; any other
            // position gives false. With [Std 100, Gauging 30 flipped, Std 100], pos 0 finds the
            // flipped gauging piece.
            double x = -Length / 2;
            foreach( var piece in mPieces )
            {
                if( pos.EQ( x + piece.Length / 2 ) ) // search for correct piece to know for sure
                    return piece.IsFlipped;
                x += piece.Length;
            }
            return false;
        }

        /// <summary>
        /// Keys are piece lengths; MountingHoles adds each value to the left edge of a piece with
        /// that exact length.
        /// </summary>
        private static Dictionary<double, double[]> HolesPositions => _holesPositions ??= new Dictionary<double, double[]>
            // mms:from the center to the hole position, see notes.txt
            {
                [25] = new []{ 12.5 },
                [30] = new []{ 15.0 },
                [35] = new []{ 17.5 },
                [40] = new []{ 20.0 },
                [45] = new []{ 22.5 },
                [50] = new []{ 12.5, 37.5 },
                [100] = new []{ 12.5, 87.5 },
                [200] = new []{ 12.5, 100, 187.5 },
                [300] = new []{ 12.0, 81, 150, 219, 288 }, // not available, never seen
                [500] = new []{ 13.0, 92, 171, 250, 329, 408, 487 }, // centered
            };
    }
}
