/*
 * Builds a bending tool (adapter, die or punch) from a DXF drawing that holds closed polylines,
 * one point entity and KEY=VALUE texts. Import runs four steps in a fixed order that share state
 * through the fields. LoadPlinesAndText fills mProfile, mFront, mTexts and mDict, then
 * ConstructTool creates mTool and its shape, and LoadCatalogPieces and LoadOtherSettings fill it
 * in. RecognizeDie and RecognizePunch write geometry-derived values into mDict only for keys the
 * texts left unset, so text values take precedence over geometry. A failing step throws, and
 * Import turns the exception into an error string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux
{
    public class BToolDXFReader
    {
        /// <summary>
        /// Main outline: the closed polyline with the smallest XMin, possibly swapped later with a
        /// front polyline for hem tools.
        /// </summary>
        private Pline mProfile;
        /// <summary>
        /// All other closed polylines, used as extra tool shapes and as catalog pieces.
        /// </summary>
        private List< Pline> mFront;
        private List< E2Text> mTexts;
        /// <summary>
        /// Values of KEY=VALUE texts under upper-cased keys; the recognizers add derived entries
        /// for keys still missing.
        /// </summary>
        private Dictionary< string, string> mDict;
        private BTool mTool;
        private string mFile;
        /// <summary>
        /// Whether VWIDTH came from a text; it is recorded before RecognizeDie can add its own
        /// VWIDTH entry.
        /// </summary>
        private bool mHasVWidthInput;

        public BToolDXFReader(string file) => mFile = file;

        /// <summary>
        /// Returns either the tool or the exception message, never both.
        /// </summary>
        public ( BTool? tool, string? error) Import()
        {
            try
            {
                LoadPlinesAndText();
                ConstructTool();
                LoadCatalogPieces();
                LoadOtherSettings();
                
                return ( mTool, null);
            }
            catch( Exception ex)
            {
                return ( null, ex.Message);
            }
        }

        // Recognition

        internal static bool IsSymmetric( Pline p)
        {
            // Samples each segment at parameters 0, 0.25, 0.5 and 0.75, mirrors each sample with
            // HMirror and requires the polyline to pass within 0.01 of it. A polyline without
            // segments counts as symmetric.
            foreach( var s in p.Segs)
            {
                for( var i = 0; i < 4; i++)
                {
                    var pt = s.GetPointAt( i / 4.0).HMirror();

                    if( p.DistTo( pt) > 0.01)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Scans counter-clockwise arcs whose circle top (the centre raised by the radius) sits at
        /// the profile's YMax within 0.01. From them it derives radius, opening angle in degrees, V
        /// width and PARAMS, and HEIGHT is YMax itself. The local Add skips keys already present
        /// and zero values, so text entries are kept and anything not found stays absent for GetF
        /// to report.
        /// </summary>
        internal static void RecognizeDie( Pline pline, Dictionary< string, string> dict)
        {
            // Add
            void Add(string key, double value)
            {
                // Filtering needed
                if( dict.ContainsKey( key) || value.IsZero()) return;

                dict[ key] = value.ToS( 3);
            }

            // Properties
            var flavor = (dict.SafeGet( "FLAVOR", "")).ToUpper();
            var params_ = 0.0;
            var angle = 0.0;
            var radius = 0.0;
            var height = pline.ExactBound.YMax;
            var vWidth = 0.0;
            
            // Search
            Segment? sl = null;

            for( int i = 0, c = pline.Count; i < c; i++)
            {
                var s = pline[ i];

                if( !s.IsCurved || !s.IsCCW)
                {
                    continue;
                }

                // die
                var center = s.Center.MoveY( s.Radius);

                if( !center.Y.EQ( height, 0.01))
                {
                    continue;
                }

                // Z-bend dies: the top point must have a GetLie value on the arc between 0.1 and
                // 0.9 and lie right of x = 0.1. The angle is π minus the arc span and is accepted
                // only between 0.17 and 2.97 radians. For example, an arc spanning 90° gives 90°,
                // and a top point at X = 6 gives a V width and PARAMS of 12.
                if( flavor == "ZBENDDIE")
                {
                    if( !s.GetLie( center).Between( 0.1, 0.9) || center.X <= 0.1)
                    {
                        continue;
                    }

                    // ==
                    vWidth = 2 * center.X;
                    angle  = Math.PI - s.AngularSpan;

                    if( !angle.Between( 0.17, 2.97))
                    {
                        continue;
                    }

                    angle = angle.R2D();
                    params_ = (2 * center.X).Round( 3);
                }
                else
                {
                    // Other dies take only arcs starting at or left of x = 0. Arcs starting
                    // further left than the current pick are skipped, so the start nearest to x =
                    // 0 wins.
                    if( s.A.X > 0)
                    {
                        continue;
                    }

                    if( sl != null && s.A.X < sl.Value.A.X)
                    {
                        continue;
                    }

                    // Check if last segment before is line
                    var cos = Math.Cos( s.GetSlopeAt( 1) - Math.PI);
                    
                    if( cos < 0.9999)
                    {
                        continue;
                    }

                    // The index wraps, so the segment before the first one is the last one; it
                    // must be straight.
                    var lSeg = pline[ (i + c - 1) % c];

                    if( lSeg.IsCurved)
                    {
                        continue;
                    }

                    // The opening angle is twice the deviation of that line's end slope from
                    // vertical; a slope of 135° gives |135 − 90| × 2 = 90°. The V width is twice
                    // the distance of the arc start from x = 0, so a start X of −6 gives 12.
                    angle  = ( lSeg.GetSlopeAt( 1) - Math.PI / 2).R2D().Abs() * 2;
                    vWidth = -2 * s.A.X;
                    sl = s;
                }

                // The radius follows every arc that passed the checks, so the last match sets it.
                radius = s.Radius;
            }

            // Flat dies get fixed values; their zero radius and width are then not stored, because
            // Add drops zeros.
            if( flavor == "FLATDIE")
            {
                angle  = 180;
                radius = 0;
                vWidth = 0;
            }

            Add( "RADIUS", radius);
            Add( "ANGLE",  angle);
            Add( "VWIDTH", vWidth);
            Add( "HEIGHT", height);
            Add( "PARAMS", params_);
        }

        /// <summary>
        /// Punch counterpart of RecognizeDie. HEIGHT is the depth below the reference point
        /// (−YMin). The first counter-clockwise arc whose lowest circle point (centre lowered by
        /// the radius) lies inside the arc and at that depth within 0.01 supplies the radius and
        /// tip angle. Add keeps text values and drops zeros.
        /// </summary>
        internal static void RecognizePunch( Pline pline, Dictionary< string, string> dict)
        {
            // Add
            void Add(string key, double value)
            {
                // Filtering needed
                if( dict.ContainsKey( key) || value.IsZero()) return;

                dict[ key] = value.ToS( 3);
            }

            // Properties
            var flavor = (dict.SafeGet( "FLAVOR", "")).ToUpper();
            var params_ = 0.0;
            var radius = 0.0;
            var height = -pline.ExactBound.YMin;
            var angle  = 0.0;

            // Search
            var target = new Point2(0, -height);

            for( int i = 0, c = pline.Count; i < c; i++)
            {
                var s = pline[ i];

                if( !s.IsCurved || !s.IsCCW)
                {
                    continue;
                }

                // Wzg
                var center = s.Center.MoveY( -s.Radius);

                if( !s.GetLie( center).Between( 0.1, 0.9) || !center.Y.EQ( target.Y, 0.01))
                {
                    continue;
                }

                var lSeg = pline[ (i + c - 1) % c];
                var nSeg = pline[ (i + 1) % c];

                // Z-bend punches need the tip left of x = −0.1 and store twice its distance as
                // PARAMS; other punches need the tip within 0.5 of x = 0.
                if( flavor == "ZBENDPUNCH")
                {
                    if( center.X >= -0.1)
                    {
                        continue;
                    }

                    params_ = ( -2 * center.X).Round( 3);
                }
                else if( !center.X.IsZero(0.5) )
                {
                    continue;
                }

                radius = s.Radius;

                // Angle
                var a1 = lSeg.GetSlopeAt(  1) + Math.PI;
                // a1 reverses the previous segment's end direction so both directions point away
                // from the tip. If one neighbour is vertical, the angle is doubled from the other
                // side; otherwise it is a1 − a2, so a1 = 120° and a2 = 60° give 60°. Negative
                // degrees are wrapped by adding 360.
                var a2 = nSeg.GetSlopeAt(  0);

                if( lSeg.A.X.EQ( lSeg.B.X))
                {
                    angle = 2 * ( Math.PI / 2 - a2);
                }
                else if( nSeg.A.X.EQ( nSeg.B.X))
                {
                    angle = 2 * ( a1 - Math.PI / 2);
                }
                else
                {
                    angle = a1 - a2;
                }

                angle = angle.R2D();

                if( angle < 0)
                {
                    angle += 360;
                }

                // Only the first matching arc is used.
                break;
            }

            // Flat punches get a fixed 180° angle and zero radius; Add then leaves the radius
            // unset.
            if( flavor == "FLATPUNCH")
            {
                angle  = 180;
                radius = 0;
            }

            Add( "RADIUS", radius);
            Add( "ANGLE",  angle);
            Add( "HEIGHT", height);
            Add( "PARAMS", params_);
        }
        
        // Working

        private bool Contains(Pline outer, Pline inner)
        {
            // Overlapping test using bounds
            if( !outer.Bound.Contains( inner.Bound))
            {
                return false;
            }

            // Exact check
            foreach( var n in inner.Nodes)
            {
                // Any node for which outer.Contains returns −1 with tolerance 0.001 rejects the
                // whole polyline; the bound test above is only a cheap early exit.
                if( outer.Contains( n, 0.001) == -1)
                {
                    return false;
                }
            }

            return true;
        }

        private void LoadPlinesAndText()
        {
            // All CP from dxf
            Drawing2? dwg = null;

            // Load
            try
            {
                // Load exceptions are swallowed and reported as numbered error 1024 instead. Error
                // always throws, so nothing below runs with a null drawing.
                dwg = FX.LoadPart( mFile).Dwg;
            }
            catch {}
            
            if( dwg == null)
            {
                Error( 1024);
            }

            // Closed polylines are cloned so moving and cleaning them leaves the loaded drawing's
            // entities unchanged.
            var plines = dwg.ClosedPlines.Select( a => a.Pline.Clone()).ToList();

            mTexts = dwg.Entities.OfType< E2Text>().ToList();

            if( plines.Count == 0)
            {
                Error( 4016);
            }
            
            // Outline
            mProfile = plines.MinBy( a => a.Bound.XMin);

            // Check building point
            var point_ = dwg.Entities.OfType< E2Point>().ToList();

            // Exactly one point entity is required. It is the reference point moved to the origin,
            // so all recognition below works in coordinates relative to it.
            if( point_.Count != 1)
            {
                Error( 4017);
            }

            // mProfile is one of the plines, so it is moved along with them.
            var vec = new Vector2(-point_[0].Pt.X, -point_[0].Pt.Y);

            plines.ForEach(a => a.Move(vec));
            mTexts.ForEach( a => a.XForm( Matrix2.Translation( vec)));

            // Orientation is normalized before recognition, because the recognizers filter arcs by
            // IsCCW.
            mProfile.Cleanup(true);
            mProfile.EnsureCCW();

            // Front
            mFront = plines.Except( mProfile).ToList();

            // Texts
            mDict = new Dictionary< string, string>();

            foreach( var s in mTexts.Select( a => a.Text))
            {
                // Split
                var splitted = s.Split( '=', 2);

                if( splitted.Length != 2)
                {
                    continue;
                }

                var key   = splitted[ 0].Trim();
                var value = splitted[ 1].Trim();

                if( key.IsBlank() || value.IsBlank())
                {
                    continue;
                }

                mDict[ key.ToUpper()] =  value;
            }

            mHasVWidthInput = mDict.ContainsKey( "VWIDTH");
        }

        /// <summary>
        /// CanFlip (set from asymmetry) and Group "Custom" are only defaults here;
        /// LoadOtherSettings runs later and may overwrite them from texts.
        /// </summary>
        private void ConstructTool()
        {
            // An ISUPPERTOOL value of "1" forces the upper side and any other non-blank value the
            // lower side. When blank, the profile counts as upper if it reaches further below the
            // reference point than above; YMin −80 and YMax 20 gives upper.
            var isUpper = mDict.SafeGet( "ISUPPERTOOL", "");

            var isUpper_ = isUpper.IsBlank()
                ? (-mProfile.Bound.YMin > mProfile.Bound.YMax)
                : isUpper == "1";

            // Both sides try an adapter first, which applies only when UPPER and LOWER texts both
            // exist.
            if( isUpper_)
            {
                // Adapter
                if( !ExtractAdapter( true))
                {
                    ExtractPunch();
                }
            }
            else 
            {
                if( !ExtractAdapter( false))
                {
                    ExtractDie();
                }
            }

            // The shape defaults to the profile alone; the flavor checks below replace it.
            mTool.Shape = new[] { mProfile };

            // Wing
            if( mTool.IsWingDie)
            {
                // Wing dies need exactly two front polylines, which join the profile in the shape.
                if( mFront.Count != 2)
                {
                    Error( 3030);
                }

                mTool.Shape = new[] { mProfile, mFront[ 0], mFront[ 1]};
            }
            
            // SpringHem or PneumaticHemholder
            if( mTool.IsSpringHemDie || mTool.IsPneumaticHemHolder)
            {
                // Hem tools need exactly one front polyline. The swap makes mProfile the one whose
                // top is not higher and puts the former profile into mFront, where
                // LoadCatalogPieces sees it. Height covers both.
                if( mFront.Count != 1)
                {
                    Error( 3033);
                }

                if( mProfile.Bound.YMax > mFront[0].Bound.YMax)
                {
                    var hlp = mProfile;

                    mProfile = mFront[ 0];
                    mFront[ 0] = hlp;
                }

                mTool.Shape = new[] { mProfile, mFront[ 0]};
                mTool.Height = Math.Max( mProfile.Bound.YMax, mFront[ 0].Bound.YMax);
            }
            
            // Flip
            mTool.CanFlip = !IsSymmetric( mProfile);

            // Custom
            mTool.Group = "Custom";
        }
        
        /// <summary>
        /// Runs last, so text settings override defaults set during construction, such as Name,
        /// Group, CanFlip and SplParams.
        /// </summary>
        private void LoadOtherSettings()
        {
            // Name
            mTool.Name = Path.GetFileNameWithoutExtension( mFile).ToUpper();

            // Set values
            foreach( var kv in mDict)
            {
                string value = kv.Value;
                string key = kv.Key;
                switch( key)
                {
                    case "FLAVOR":
                        // An unrecognized FLAVOR is skipped; continue moves to the next entry and
                        // keeps the flavor chosen during extraction.
                        if( !Enum.TryParse< BTool.ESplFlavor>( value, true, out var result))
                        {
                            continue;
                        }

                        mTool.SplFlavor = result;
                        break;
                    case "PARAMS":
                        // Unlike GetSplParams, this keeps every listed value.
                        mTool.SplParams = value.SplitCSV( ',').Select( a => a.ToFloat()).ToArray();
                        break;
                    case "NAME":
                        mTool.Name = value;
                        break;
                    case "GROUP":
                        mTool.Group = value;
                        break;
                    case "TOOLGROUP":
                        mTool.ToolGroup = value;
                        break;
                    case "ALTTOOLGROUP":
                        mTool.AltToolGroup = value;
                        break;
                    case "WZGTYP":
                        mTool.WZGTyp = (short) value.ToInt();
                        break;
                    case "TONNAGE":
                        mTool.MaxLoad = value.ToFloat();
                        break;
                    case "INSTALLHEIGHT":
                        mTool.InstallHeight = value.ToFloat();
                        break;
                    case "UPPER":
                        mTool.TopValency = GetValency( value, EBValency.PValdano);
                        break;
                    case "LOWER":
                        mTool.BottomValency = GetValency( value, EBValency.DValdano);
                        break;
                    case "SHORTNAME":
                        mTool.ShortName = value;
                        break;
                    case "ORDERNO":
                        mTool.OrderNo = value;
                        break;
                    case "CANFLIP":
                        mTool.CanFlip = value == "1";
                        break;
                    case "FLIPTOGETHER":
                        mTool.FlipTogether = value == "1";
                        break;
                    case "COINING":
                        mTool.IsCoining = value == "1";
                        break;
                    case "YSHIFT":
                        // YSHIFT applies to whichever of the three tool types was built.
                        if( mTool is BAdapter a1)
                        {
                            a1.YShift = value.ToFloat();
                        }
                        if( mTool is BDie a2)
                        {
                            a2.YShift = value.ToFloat();
                        }
                        if( mTool is BPunch a3)
                        {
                            a3.YShift = value.ToFloat();
                        }
                        break;
                }// End Switch
            } // End forEach

            // Die
            if( mTool is BDie a)
            {
                // If vWidth is set manually
                var hasVWidth = !mHasVWidthInput;

                // Set values
                foreach( var kv in mDict)
                {
                    string value = kv.Value;
                    string key = kv.Key;
                    switch( key)
                    {
                        case "CUSTOMHOLDER":
                            a.CustomHolder = value;
                            break;
                        case "HEMBLOCKPOS":
                            a.HemBlockMountPos = value.ToFloat();
                            break;
                        case "VWIDTHTYPE":
                            switch( value.ToUpper())
                            {
                                case "SHARP":
                                    // hasVWidth is true only when no VWIDTH text was given, so a
                                    // manual width is never replaced by the sharp or tangent
                                    // value, though the type is still recorded. Other VWIDTHTYPE
                                    // values keep the Base type set in ExtractDie.
                                    if( hasVWidth)
                                    {
                                        a.VWidth = (float) a.VWidthSharp;
                                    }
                                    a.VWidthType = BDie.EVWidthType.Sharp;
                                    break;
                                case "TANGENT":
                                    if( hasVWidth)
                                    {
                                        a.VWidth = (float) a.VWidthTangent;
                                    }
                                    a.VWidthType = BDie.EVWidthType.Tangent;
                                    break;
                            }
                            break;
                    }// End Switch
                } // End forEach

                if( a.SplFlavor == BTool.ESplFlavor.DoubleV)
                {    
                    // Double-V dies replace each shape with a clone moved by YShift, passed as
                    // Move's first argument.
                    a.Shape = a.Shape.Select( p => p.Clone().Move(a.YShift, 0.0)).ToArray();
                }
            }
        }
        
        // Extraction

        private bool ExtractAdapter( bool upper)
        {
            // Adapters are recognized only by the presence of both UPPER and LOWER texts. HEIGHT
            // is then mandatory and no geometry recognition runs.
            if( !mDict.ContainsKey( "UPPER") || !mDict.ContainsKey( "LOWER"))
            {
                return false;
            }

            var height = GetF( "HEIGHT", 4018);
            
            mTool = new BAdapter
            {
                IsUpperAdapter = upper,
                Height = height
            };

            // Sets flavor-specific parameter counts; other flavors leave SplFlavor unset here,
            // though a FLAVOR text may still set it in LoadOtherSettings.
            switch( Flavor)
            {
                case "HEMPUNCH":
                    mTool.SplParams = GetSplParams( 3);
                    mTool.SplFlavor = BTool.ESplFlavor.HemPunch;
                    break;
                case "RHOLDER":
                    mTool.SplParams = GetSplParams( 1);
                    mTool.SplFlavor = BTool.ESplFlavor.RHolder;
                    break;
                case "PNEUMATICHEMHOLDER":
                    mTool.SplParams = GetSplParams( 3);
                    mTool.SplFlavor = BTool.ESplFlavor.PneumaticHemHolder;
                    break;
            }

            return true;
        }

        private void ExtractDie()
        {
            // Recognition fills missing keys first, so GetF fails only when neither a text nor the
            // geometry supplied a non-zero value.
            RecognizeDie( mProfile, mDict);

            // Default Die
            var die = new BDie
            {
                Radius = GetF( "RADIUS", 4020),
                Angle  = GetF( "ANGLE",  4021),
                Height = GetF( "HEIGHT", 4018),
                VWidth = GetF( "VWIDTH", 4022),

                BottomValency = EBValency.DValdano,
                VWidthType = BDie.EVWidthType.Base
            };

            switch( Flavor)
            {
                case "FLATDIE":
                    die.SplFlavor = BTool.ESplFlavor.FlatDie;
                    break;
                case "ZBENDDIE":
                    die.SplFlavor = BTool.ESplFlavor.ZBendDie;
                    die.SplParams = GetSplParams( 1);
                    break;
                case "WINGDIE":
                    die.SplFlavor = BTool.ESplFlavor.WingDie;
                    die.SplParams = GetSplParams( 2);
                    // The wing die radius is Height minus the second parameter, rounded to 2
                    // decimals; a height of 50 and a parameter of 42 give 8.
                    die.Radius    = (float) ( die.Height - die.SplParams[ 1]).Round(2);
                    break;
                case "SPRINGHEM":
                    die.SplFlavor = BTool.ESplFlavor.SpringHem;
                    die.SplParams = GetSplParams( 3);
                    break;
            }

            mTool = die;
        }
        
        private void ExtractPunch()
        {
            // Same pattern as ExtractDie: geometry fills missing keys, then RADIUS, ANGLE and
            // HEIGHT are mandatory.
            RecognizePunch( mProfile, mDict);

            // Default Punch
            var punch = new BPunch
            {
                Radius = GetF( "RADIUS", 4020),
                Angle  = GetF( "ANGLE",  4021),
                Height = GetF( "HEIGHT", 4018),
                TopValency = EBValency.PValdano
            };

            switch( Flavor)
            {
                case "FLATPUNCH":
                    punch.SplFlavor = BTool.ESplFlavor.FlatPunch;
                    break;
                case "ZBENDPUNCH":
                    punch.SplFlavor = BTool.ESplFlavor.ZBendPunch;
                    // VWIDTH is optional for Z-bend punches and defaults to 0.
                    punch.VWidth = mDict.Has( "VWIDTH") ? GetF( "VWIDTH", 4022) : 0;
                    punch.SplParams = GetSplParams( 1);
                    break;
            }

            mTool = punch;
        }
        
        // Error
        private void Error(int n) => throw new Exception( n.XL());
        
        // Getter
        private string Flavor => mDict.SafeGet( "FLAVOR", "").ToUpper();

        private float GetF( string key, int error)
        {
            // A missing key throws through Error with the given number.
            if( !mDict.TryGetValue( key, out var value))
            {
                Error( error);
            }

            return value.ToFloat();
        }

        /// <summary>
        /// PARAMS must be present and hold at least count comma-separated values; extras are
        /// dropped, so "10,20,30,40" with count 3 gives 10, 20, 30.
        /// </summary>
        private float[] GetSplParams( int count)
        {
            var x = mDict.SafeGet( "PARAMS", "");

            if( x.IsBlank())
            {
                Error( 4019);
            }

            var y = x.SplitCSV(',').Select( a => a.ToFloat()).ToList();

            if( y.Count < count)
            {
                Error( 4019);
            }

            return y.Take( count).ToArray();
        }

        private EBValency GetValency(string s, EBValency fallback)
        {
            // Case-insensitive enum parse that falls back instead of raising an error.
            if (!Enum.TryParse(s, ignoreCase: true, out EBValency result))
            {
                result = fallback;
            }

            return result;
        }
        
        // Recognition: Adapter
        private static BTool.CatalogPiece RecognizePiece(List<Pline> plines)
        {
            // Collect data
            var bound = new Bound2( plines);

            // The bound is taken over all polylines before Cleanup and EnsureCCW change them in
            // place; these are entries of mFront.
            foreach( var p in plines)
            {
                p.Cleanup(true).EnsureCCW();
            }
            
            // Collected data
            var yMinLen = 0.0;
            var xMinLen = 0.0;
            var xMaxLen = 0.0;
            var yMaxLen = 0.0;

            // Only straight segments of the first (outer) polyline count. Each one lying along a
            // bound edge within 0.1 adds its length to that edge's total.
            foreach( var s0 in plines[0].Segs)
            {
                var s = s0;

                if( s.IsCurved)
                {
                    continue;
                }

                if( s.A.X.EQ( bound.XMin, 0.1) && s.B.X.EQ( bound.XMin, 0.1))
                {
                    xMinLen += s.Length;
                }
                if( s.A.X.EQ( bound.XMax, 0.1) && s.B.X.EQ( bound.XMax, 0.1))
                {
                    xMaxLen += s.Length;
                }

                if( s.A.Y.EQ( bound.YMin, 0.1) && s.B.Y.EQ( bound.YMin, 0.1))
                {
                    yMinLen += s.Length;
                }
                if( s.A.Y.EQ( bound.YMax, 0.1) && s.B.Y.EQ( bound.YMax, 0.1))
                {
                    yMaxLen += s.Length;
                }
            }

            // An edge counts as closed when its total reaches the bound's extent minus 1; a width
            // of 100 needs at least 99 along that edge.
            var isLeftFront = xMinLen >= bound.Height - 1;
            var isRightFront = xMaxLen >= bound.Height - 1;

            var isBackFront = yMaxLen >= bound.Width - 1;
            var isForwardFront = yMinLen >= bound.Width - 1;

            // GuM
            var returning = new BTool.CatalogPiece
            {
                Length = (float) bound.Width.Round(1),
                InsertLength = (float) yMaxLen
            };

            // -> Standard
            if( isForwardFront && isBackFront && isLeftFront && isRightFront && plines.Count == 1)
            {
                // A single fully rectangular outline becomes a standard piece, returned before
                // Shapes is set. Length is the width rounded to 0.1, and InsertLength is the
                // length along the top edge.
                returning.Kind = BTool.EPiece.Std;

                return returning;
            }
            
            // Move to working pos
            returning.Shapes = plines.Select(a => a.Clone().Move(-bound.XMin, 0.0)).ToArray();

            // -> Custom
            if( isForwardFront && isLeftFront && isRightFront)
            {
                // Shapes are moved so the left bound sits at x = 0. With the bottom edge closed,
                // an open left side alone gives a left ear and an open right side alone a right
                // ear. Whether the top is open does not change this, and every other case is
                // custom.
                returning.Kind = BTool.EPiece.Custom;
            }
            // -> Left Ear
            else if( isForwardFront && !isLeftFront && isRightFront && isBackFront)
            {
                returning.Kind = BTool.EPiece.LeftEar;
            }
            // -> Right Ear
            else if( isForwardFront && isLeftFront && !isRightFront && isBackFront)
            {
                returning.Kind = BTool.EPiece.RightEar;
            }
            // Previously specified
            else if( isForwardFront && isBackFront)
            {
                returning.Kind = BTool.EPiece.Custom;
            }
            else if( isForwardFront && isRightFront)
            {
                returning.Kind = BTool.EPiece.LeftEar;
            }
            else if( isForwardFront && isLeftFront)
            {
                returning.Kind = BTool.EPiece.RightEar;
            }
            else
            {
                returning.Kind = BTool.EPiece.Custom;
            }

            // Combined => still Custom
            if( plines.Count > 1)
            {
                // Several polylines always give a custom piece, overriding the ear classification
                // above.
                returning.Kind = BTool.EPiece.Custom;
            }

            return returning;
        }
        
        // Catalog
        private void LoadCatalogPieces()
        {
            // Collect
            var temp = new List<BTool.CatalogPiece>();

            // Ears, OWLs...
            foreach( var ear in mFront)
            {
                // Top - Line
                if( ear.Bound.YMin > mProfile.Bound.YMin + 0.001 || ear.Bound.YMax < mProfile.Bound.YMax - 0.001)          continue;

                // Only front polylines spanning the profile's full height within 0.001 become
                // pieces. Every other front polyline inside one is added to it as an inner shape,
                // with the outer polyline first as RecognizePiece expects.
                var shapes = mFront.Except(ear).Where(a => Contains(ear, a)).ToList();

                // UpdateShape
                shapes.Insert(0, ear);

                // Create
                var cp = RecognizePiece(shapes);

                // Try second text
                var t = mTexts.FirstOrDefault(a => ear.Bound.Contains(a.Pt));

                // Qty
                if (t != null && t.Text.ToUpper().EndsWith( "X"))
                {
                    // A text inside the piece's bound that ends in X gives the quantity, so "3X"
                    // gives 3; without such a text, or with a non-positive result, the quantity is
                    // 1.
                    cp.Qty = t.Text[..^1].ToInt();
                }

                if (cp.Qty   <= 0)
                {
                    cp.Qty = 1;
                }
                
                // Counter
                if( new []{ BTool.EPiece.LeftEar, BTool.EPiece.RightEar}.Contains( cp.Kind))
                {
                    // Ears of the same kind and length are numbered by taking the highest counter
                    // so far plus one.
                    var ears = temp.Where(a => a.Kind == cp.Kind && a.Length.EQ(cp.Length));

                    if( ears.Any())
                    {
                        cp.CustomCounter = ears.Max(p => p.CustomCounter) + 1;
                    }
                }

                temp.Add(cp);
            } // End Ears, OWLs

            // Com Search
            var com = mDict.SafeGet( "PIECES", "").SplitCSV(',').Where( a => !a.IsBlank()).ToList();
            
            // Names listed in a PIECES text are added as pieces built from the name alone. The
            // removal below drops shapeless Custom and ear pieces, which keeps standard pieces.
            temp.AddRange( com.Select( a => new BTool.CatalogPiece( a)).ToArray()); // Add, Empty

            // Remove Empty or not set
            temp.RemoveRange( temp.Where( a => (a.Shapes == null || a.Shapes.Length == 0) && (a.Kind == BTool.EPiece.Custom || a.Kind == BTool.EPiece.LeftEar || a.Kind == BTool.EPiece.RightEar)).ToArray());
            
            // Save
            mTool.CatalogSet = temp.Sorted().ToArray();
        }
    }
}
