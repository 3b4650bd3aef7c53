/*
 * Chooses a rotation angle for a part outline and a left/right pair of front gauge points on it,
 * then stores the result on the loader. GetThetas collects candidate angles from section angles
 * and long convex-hull edges and scores each one with Compute; Apply takes the best usable angle.
 * Compute rotates the outline, stores its bound, bottom band and segments in fields, gathers
 * candidate sites, filters them and pairs them. The gather loops pass the current segments to the
 * Place methods through mSegH, mSegV, mInter, mLenH and mLenV. Apply reads mLeft, mRight and
 * mNotch only right after a Compute call returned a positive score.
 */
namespace Flux;

/// <summary>
/// Calcul des theta et remplissage de FoldFGPos 
/// </summary>
internal class FoldFGPlacer {
  #region Private methods

  /// <summary>
  /// Front gauge offsets. The corner placement translates the horizontal segment by mFA and the
  /// vertical segment by mFB, with mirrored signs for the right side.
  /// </summary>
  private readonly          Vector2    mFA;
  private readonly          Vector2    mFB;
  /// <summary>
  /// Top of the band that sites must lie in: 249.9 above the rotated bound's YMin. Sites above it
  /// are rejected.
  /// </summary>
  private                   double     mYLine;
  private                   Pline      mPline;
  private                   Bound2     mBound;
  /// <summary>
  /// Rotated outline discretized at 0.1. IsBGCrashing tests the crash shapes against it.
  /// </summary>
  private                   Pline      mFoul;
  /// <summary>
  /// Segments under test in the gather loops. Every Place method reads these, together with mLenH,
  /// mLenV and mInter, instead of taking parameters.
  /// </summary>
  private                   Segment    mSegH;
  private                   Segment    mSegV;
  private                   Point2     mInter;
  private                   double     mLenH;
  private                   double     mLenV;
  /// <summary>
  /// Chosen pair, with Y measured from the rotated part's bottom. Only valid after a positive
  /// Compute.
  /// </summary>
  private                   Point2     mLeft;
  private                   Point2     mRight;
  private                   bool       mNotch;
  private                   bool       mNoSlack;

  private readonly          FoldTech         mTech;
  private readonly          FoldMachine7K    mMC;
  private readonly          Vector2          mMargin;
  private readonly          Pline            mLeftBG;
  private readonly          Pline            mRightBG;
  private readonly          FPartCentering   mData;
  /// <summary>
  /// Reused on every Compute call and cleared at its start, so results from the previous angle do
  /// not leak into the next one.
  /// </summary>
  private readonly          List<Site>       mSites = [];
  private readonly          List<Pair>       mPairs = [];


  public FoldFGPlacer (FoldTech tech) {
    // The cast throws if the machine is not a FoldMachine7K. BGCrashShape index 0 is used for left
    // sites and index 1 for right sites.
    mData   = (mTech  = tech).Centering;
    mMC     = (FoldMachine7K)mTech.FMachine;
    mMargin = mMC.FrontG.Margin;
    mLeftBG = mMC.BGCrashShape[0];
    mRightBG= mMC.BGCrashShape[1];
    mFA     = mMC.FrontG.CenA;
    mFB     = mMC.FrontG.CenB;
  }


  /// <summary>
  /// Liste des angles de placement des butées et pisogne sur un profil
  /// Les angles sont exprimés en radians
  /// Le 1er est le meilleur.
  /// </summary>
  public double[] GetThetas (bool ignorePliers = false) {
    // Pairs of (angle, weight). Section angles get 1000 so that they outrank hull-edge angles
    // after the Compute score is added.
    var lst = new List <(double,int)>();
    foreach ( var s in mTech.UnskippedSections ) {
      lst.Add ( (s.Centering.Theta,                        1000) );
      lst.Add ( (s.Centering.Theta + Math.PI,              1000) );
    }
    // Only hull edges at least 200 long give candidate angles, each in both directions.
    foreach ( var s in mData.Outline0.GetConvexHull(1).Segs ) {
      if ( s.Length >= 200 ) {
        lst.Add ( (-s.Slope,            0) );
        lst.Add ( (-s.Slope + Math.PI,  0) );
      }
    }

    for ( var i = 0; i < lst.Count; i++ ) {
      var (t,s) = lst[i];
      // Converted to degrees so that integer angles can be recognised and the 0.1 tolerance below
      // is in degrees.
      t = Geo.NormalizeAngle(t).R2D();
      lst[i] = (t,s);
    }

    // Integer degree angles come first, each group sorted by value.
    lst = [..lst.OrderBy (a=>a.Item1.IsInteger()?0:1).ThenBy(a=>a.Item1)];

    // Runs backwards so RemoveAt does not shift unvisited items. Of two neighbours within 0.1°,
    // the lower weight goes; on equal weight the later one goes.
    for ( var j = lst.Count - 1; j >= 1; j-- ) {
      var a = lst[j - 1];
      var b = lst[j];
      if ( a.Item1.EQ(b.Item1,0.1) ) {
        if (a.Item2 < b.Item2)
          lst.RemoveAt(j-1);
        else
          lst.RemoveAt(j);
      }
    }

    for ( var i = lst.Count - 1; i >= 0; i-- ) {
      var (t,s) = lst[i];
      // Pair index 0 is scored. A zero score means no valid pair, or pliers required but
      // unavailable, and drops the angle.
      var k = Compute ( t.D2R(), 0, ignorePliers );
      if (k > 0)
        lst[i] = (t,s + k);
      else
        lst.RemoveAt(i);
    }

    // Sorted by descending total, so index 0 is the best angle.
    lst.Sort ( (a,b)=>b.Item2.CompareTo(a.Item2) );
    
    var d = lst.Select(a=>a.Item1.D2R()).ToArray();

    // Retries once without the rear-plier requirement. The recursive call cannot recurse again
    // because ignorePliers is then true.
    if ( d.Length is 0 && !ignorePliers )
      d = GetThetas(ignorePliers:true);
    
    return d;
  }


  /// <summary>
  /// Calcul de la position du FG
  /// Si theta n'est pas fourni on essaye GetThetas() (avec ou sans pisogne)
  /// Applique la 1ère valeur trouvé.
  /// </summary>
  public void Apply (double theta=double.NaN, int index=0) {
    var op1     = mTech.Ops[0];
    var loader  = mTech.Loading;

    if (theta.IsNaN()) {
      var theta0 = GetThetas(ignorePliers:false);
      // True when even the best angle scores 0 with pliers required, which means GetThetas
      // returned the plier-free fallback list. The loop then scores with pliers ignored.
      var ignore = theta0.Length > 0 && Compute(theta0[0], 0) == 0;
      if (theta0.Length is 0)
        theta0   = [mTech.FirstSide.Centering.Theta+System.Math.PI];
      foreach (var t in theta0 ) {
        // Each positive candidate is written to the loader and FGComputed is called. A rotor slip
        // on the first op moves on to the next angle, leaving the last placement in place.
        if ( 0 < Compute(t,index,ignore) ) {
          loader.FrontGauge = new (loader, t, mLeft, mRight, mNotch);
          mTech.Centering.FGComputed();
          if ( !mTech.Ops[0].ErrRotorSlip ) 
            return;
        }
      }
      // No candidate gave a result free of rotor slip. The first angle is forced, through the theta
      // branch when pliers are required, which always sets a FrontGauge, with a Missing placeholder if needed.
      if (ignore && 0 < Compute(theta0[0], 0, true))
        loader.FrontGauge = new (loader, theta0[0], mLeft, mRight, mNotch);
      else
        Apply(theta0[0], 0);
    }
    else {
      // A zero score still produces a front gauge: a Missing placeholder at X ±3000.
      if (0 < Compute(theta,index))
        loader.FrontGauge = new (loader, theta, mLeft, mRight, mNotch);
      else
        loader.FrontGauge = new (loader,theta,true,
          new(-3000, 0,0),
          new( 3000, 0,0),
          FoldGaugePos.EKind.Missing, 0, 0);
    }
  }


  private int Compute (double theta, int nSite, bool ignorePliers=false) {
    // A clone is rotated so that Outline0 itself is not changed. The rotated polyline and its
    // bound are kept for the gather and filter methods.
    var line    = mPline = mData.Outline0.Clone().Rotate(theta);
    var bound   = mBound = line.Bound;

    // Parts too short in Y for rear pliers score 0 at any angle.
    if ( bound.Height < FoldMachine7K.MinPartDYForRearPliers )
      return 0;

    var b = mFoul = line.DiscretizeP(0.1);

    var yline   = mYLine = bound.YMin + 249.9;
    var segs    = line.Segs.ToList();
    var sites   = mSites;
    sites.Clear();

    ///...........................................................................
    
    GatherNotchSites   (segs   );    
    GatherFingerSites  (segs   );    
    GatherEdgeSites    (segs   );    
    // Filters run after all gathering, so sites from every gatherer are checked.
    sites.RemoveIf     (IsBGOutOfStroke);
    sites.RemoveIf     (IsBGCrashing   );
    sites.RemoveIf     (IsSiteInNotch  );
    GatherPairs();
    if (mPairs.Count == 0)
      return 0;
    // The index wraps, so any index selects a pair. For example, 5 with 3 pairs picks pair 2.
    nSite %= mPairs.Count;

    var  pair     = mPairs[nSite];
    // Shifting by -YMin gives gauge coordinates relative to the part's bottom edge.
    mLeft         = pair.Left  .MoveY(-bound.YMin);
    mRight        = pair.Right .MoveY(-bound.YMin);
    mNoSlack      = pair.NoSlack;
    mNotch        = pair.Notch;

    ///………………………………………………………………………………………………………………………

    var is90  = false;
    var partb = mData.Outline0.Bound;
    // An elongated unrotated part only earns the preferred-direction bonus when theta is within
    // about 8° (|cos| > 0.99) of its long axis. A squarish part always earns it.
    if ( partb.Width > partb.Height * 1.51 ) {
      if ( Math.Abs(Math.Cos(              theta)) > 0.99 )    is90 = true;
    }
    else 
    if ( partb.Height> partb.Width  * 1.51 ) {
      if ( Math.Abs(Math.Cos(theta-Math.PI/2)) > 0.99 )    is90 = true;
    }
    else {
      is90 = true;     // no sens de fold privilégié
    }

    // Bonus when the pair spans more than half the rotated width.
    var topo  = mRight.X - mLeft.X > bound.Width/2;

    // score pisogne
    var rp = 2;
    if ( bound.Height <= 701 ) {
      // Only parts up to 701 high get a rear-plier score. Others keep 2, and any 2 becomes 1
      // below.
      rp = mMC.GetRearPlierScore(line, out var _);
    }
    if (rp is 2) rp = 1;

    // ---- Score final -----
    var isOp      = Math.Cos(theta - mTech.FirstSide.Centering.Theta) > 0.99999;
    var points    = 1;
                  // Tiers by weight. For example, rp 1, isOp without KB40, is90 with a fold robot,
                  // topo and a 90° angle give 1 + 1000000 + 100000 + 10000000 + 100 + 10 + 5 =
                  // 11100116.
                  points   += rp * 1000000;

    // Src par defaut sur le 1er niveau
    if ( BA.Testing ) {
      if (  isOp && mTech.UsingKB40 )    points        += 100000;
    }
    else {
      if (  isOp ) {
        if ( !mTech.UsingKB40 || mBound.Height < 1769) points += 100000;
      }
    }

    if (is90)    points += mMC.Settings.HasFoldRobot ? 10000000 : 10000;
    if (topo)    points += 100;
    if (isOp)    points += 10;

  // Preferer une valeur entière du angle de la bend line/1erOp
    var t       = theta.R2D().RoundN();
    if ( t <  0) t += 360;
    if ( t % 90 == 0) points += 5;

    // A zero plier score rejects the angle unless pliers are ignored.
    if ( !ignorePliers && rp is 0 )
      points = 0;
    
    // This bonus comes after the zeroing step, so on this machine kind a matching angle scores
    // positive even with rp 0.
    if ( mMC.Kind is FoldMachine.EKind.T7020 ) {
      if (BA.AngleEQ(theta,mTech.FirstSide.Centering.Theta))
        points += 10000000;
    }

    return points;
  }


  private void GatherEdgeSites (List<Segment> segs) {
    var sites = mSites;
    var margin= mMargin;
    var yline = mBound.YMin;
    
    foreach (var seg in segs) { var s = seg;
      // Only segments lying on the bottom edge (both ends within 0.01 of YMin) give edge sites.
      // End A gives a left site and end B a right site.
      if (s.A.Y.EQ(yline,0.01) && s.B.Y.EQ(yline,0.01)) {
        // Moved inward by margin.X + 2 and down by margin.Y.
        sites.Add (new (s.A.Move( margin.X+2, -margin.Y),false, true,true));
        sites.Add (new (s.B.Move(-margin.X-2, -margin.Y),false,false,true));
      }
    }
  }


  private void GatherNotchSites (List<Segment> segs) {
    var sites = mSites;
    var n     = segs.Count;    
    var margin= mMargin;

    for ( var i = 0 ; i < n ; i++ ) {
      mSegH = segs[i];
      // H must be straight, level within 0.02, at or below mYLine and at least 0.5 long.
      if ( mSegH.IsCurved )               continue;
      if ( !mSegH.A.Y.EQ( mSegH.B.Y,.02)) continue;
      if ( mSegH.A.Y  > mYLine  ) continue;
      mLenH = mSegH.Length;
      if ( mLenH < 0.5 )                  continue;
      
      for ( var j = 0 ; j < n ; j++ ) {
        mSegV = segs[j];
        if ( mSegV.IsCurved )             continue;
        if ( !mSegV.A.X.EQ( mSegV.B.X,.02))continue;
        // V must be straight, upright within 0.02 and reach at or below mYLine with at least one
        // end.
        if ( mSegV.A.Y  > mYLine && 
             mSegV.B.Y  > mYLine  ) continue;
        mLenV = mSegV.Length;
        if ( mLenV < 0.5 )                continue;
        
        // Only the first returned intersection is used as the notch corner.
        mInter = mSegH.GetIntersections(mSegV, true,true,true)[0];
        
        PlaceLeftNotch();
        PlaceRightNotch();
        PlaceLeftNotchAlt();
        PlaceRightNotchAlt();

        // The small-notch variants only apply to adjacent segments: V directly after H for the
        // left side, H directly after V for the right side, with index wrap.
        if ( j == (i+1)%n) {
          PlaceLeftNotchSmallH();
          PlaceLeftNotchSmallV();
        }
        if ( i == (j+1)%n) {
          PlaceRightNotchSmallH();
          PlaceRightNotchSmallV();
        }
      }  //  j
    }  //  i
  }


  private void GatherFingerSites (List<Segment> segs) {
    var sites = mSites;
    var n     = segs.Count;    

    for ( var i = 0 ; i < n ; i++ ) {
      mSegH = segs[i];
      // Unlike notch sites, any segment shape is accepted here, as long as one end reaches the
      // band and it is at least 1 long.
      if ( mSegH.A.Y  > mYLine && 
           mSegH.B.Y  > mYLine )        continue;
      mLenH = mSegH.Length;
      if ( mLenH < 1        ) continue;
      
      for ( var j = 0 ; j < n ; j++ ) {
        mSegV = segs[j];
        if ( mSegV.A.Y  > mYLine && 
             mSegV.B.Y  > mYLine )      continue;
        mLenV = mSegV.Length;
        if ( mLenV < 1 )                continue;

        // A straight segment is not paired with itself, but a curved one is.
        if ( i == j && !mSegH.IsCurved) continue;
        
        PlaceLeftCorner();
        PlaceRightCorner();
      }
    }
  }
  
  
  /// <summary>
  /// Up to 1 FG                do not go over |FA|
  ///        No notch            upper corner left
  ///        No notch            upper corner right
  ///        Up to 19.5 FG       left  side
  ///        Up to 13.8 FG       right side
  ///        Edge only FG        right side
  ///        Edge only FG        left  side
  /// </summary>
  private void GatherPairs() {
    var gPairs= mPairs;
    
    ///..............................................................
        
    gPairs.Clear();
    // Read once and stamped on every pair, so Pair.CompareTo compares pairs that share the same
    // preference.
    var notchStrat  = mTech.Settings.OpDefault.FoldFGStrategy is Sheaf.EFoldFGStrategy.Notch;

    for ( var i = mSites.Count - 1; i >= 0; i-- ) {
      var s0       = mSites[i];
      // First pass: drops a low-priority site when another site lies within 0.01–1.5 of it. The
      // lower bound skips the site itself and exact copies.
      if ( s0.LowPriority && mSites.Any (s=> s0.Pt.DistTo(s.Pt) is < 1.5 and > 0.01) ) {
        mSites.RemoveAt (i);
      }
    }

    // Second pass: drops a plain site, neither low priority nor notch, with another site within
    // 0.01–1. Notch sites are never pruned here.
    for ( var i = mSites.Count - 1; i >= 0; i-- ) {
      var s0       = mSites[i];
      if ( s0.LowPriority || s0.Notch ) continue;
      if ( mSites.Any( s=> s0.Pt.DistTo(s.Pt) is < 1 and > 0.01) ) {
        mSites.RemoveAt (i);
      }
    }


    foreach ( var pl in mSites ) { var s0 = pl;
      if (!s0.IsLeft)     continue;
      foreach ( var pr in mSites ) { var s1 = pr;
        if ( s1.IsLeft)    continue;
        // A pair needs one left and one right site of the same notch kind, not both edge sites,
        // and Ys within the front gauge's Y1 stroke maximum.
        if (s0.Notch != s1.Notch ) continue;
        if (s0.IsEdge && s1.IsEdge) continue;

        var y0  = s0.Pt.Y;
        var y1  = s1.Pt.Y;
        if ( !y0.EQ(y1,mMC.FrontG.Y1Stroke.Max) ) continue;

        var edge0 = (y0.EQ(mBound.YMin,0.01)); 
        var edge1 = (y1.EQ(mBound.YMin,0.01)); 
        var edge  = edge0 && edge1;
        mPairs.Add (new() {Left      = s0.Pt, 
                           Right     = s1.Pt, 
                           Notch     = s0.Notch, 
                           YZero     = edge,
                           NoSlack   = s0.IsEdge || s1.IsEdge || s0.NoSlack || s1.NoSlack,
                           LowPriority=s0.LowPriority || s1.LowPriority,
                           PreferNotch = notchStrat
        });
      }
    }

    // Sorting puts exact duplicates next to each other, so comparing neighbours is enough to
    // remove them.
    mPairs.Sort();

    // ...... Remove duplicates ................
    for ( var i = mPairs.Count -1; i >= 1; i-- ) {
      var p0  = mPairs[i-1];
      var p1  = mPairs[i];

      if (p0.Left    .EQ(p1.Left   ) && 
          p0.Right   .EQ(p1.Right  ) && 
          p0.Notch   == p1.Notch ) {
        mPairs.RemoveAt(i);
      }
    }
  }


  private readonly struct Site {
    public readonly Point2 Pt;
    public readonly bool   Notch;
    public readonly bool   IsLeft;
    public readonly bool   IsEdge;
    public readonly bool   LowPriority;
    public readonly bool   NoSlack;
    public       Site (Point2 p, bool notch, bool left, 
                       bool edge=false, bool lowprior=false,bool noslack=false)  { Pt = p; Notch = notch; IsLeft = left; IsEdge = edge; LowPriority = lowprior; NoSlack = noslack;}
  };
  
  
  private struct Pair : IComparable<Pair> {
    public Point2 Left;
    public Point2 Right;
    public bool   Notch;
    public bool   YZero;
    public bool   NoSlack;
    public bool   LowPriority;
    public bool   PreferNotch;

    /// <summary>
    /// Order: normal priority first, then pairs with slack, then notch or non-notch according to
    /// PreferNotch, then pairs on the bottom edge, then wider span. For example, spans 300 and 200
    /// give -(1) = -1, so the 300 pair comes first.
    /// </summary>
    public int CompareTo(Pair other) {
      if ( LowPriority != other.LowPriority ) 
        return LowPriority ? 1 : -1;
      
      if ( NoSlack != other.NoSlack ) 
        return NoSlack ? 1 : -1;
      if ( Notch != other.Notch )  
        return Notch ? (PreferNotch ? -1 :  1) 
                     : (PreferNotch ?  1 : -1);
      if ( YZero != other.YZero )  
        return YZero ? -1 :  1;
      var a = Right.X - Left .X;
      var b = other.Right.X - other.Left .X;
      return -a.CompareTo(b);
    }
  }

  private bool IsBGOutOfStroke (Site site) {
    // Left X is negated so that both sides are checked against the same XStroke range.
    var x = site.Pt.X * (site.IsLeft ? -1 : 1);
    if ( !mMC.FrontG.XStroke.Contains(x) )  return true;
    if ( site.Pt.Y > mYLine  )               return true;
    return false;
  }


  private bool IsBGCrashing (Site s) {
    var shape = s.IsLeft ? mLeftBG : mRightBG;
    // The test point is nudged 0.1 outward and 0.1 down, then the side's crash shape at that point
    // is checked against mFoul.
    var pt    = Geo.V2 (s.Pt.X + (s.IsLeft?-0.1:.1), s.Pt.Y - 0.1);

    if ( !PlinesCrasher.Crashing(shape, pt, new[] { mFoul }, Vector2.Zero) ) 
      return false;
    
    return true;
  }

  
  private bool IsSiteInNotch (Site s) {
    var  left  = s.IsLeft;
    // Reference point 7 outward and 7 up. The site is rejected when any outline point lies no
    // higher than it and on its outer side, meaning outline material sits beside the site.
    var  pt    = Geo.P2 (s.Pt.X + (left?-7:7), s.Pt.Y + 7);
    foreach  ( var p in mPline.Discretize(0.5) ) {
      if ( p.Y >    pt.Y  ) continue;
      if ( left && p.X > pt.X ) continue;
      if (!left && p.X < pt.X ) continue;
      return true;
    }
    return false;
  }


  /// <summary>
  /// Peut être un select pour test
  ///   left the best 
  ///        select left  1
  ///        select right 2
  /// </summary>
  private void PlaceLeftCorner () {
    // Both segments are offset by -4 and translated by the gauge offsets. The crossing of these
    // copies is the candidate gauge point.
    var segh  = mSegH.Offset(-4).Translated(-mFA.X,  mFA.Y);
    var segv  = mSegV.Offset(-4).Translated( mFB.X, -mFB.Y);
    
    var inters= segh.GetIntersections( segv, false,false,false);
    if ( inters == null ) return;
    
    var inter = inters[0];
    // Undoing the translation maps the point back onto each original segment. A parameter outside
    // 0–1 means the contact falls off the segment.
    var onh   = mSegH.GetClosestPoint(inter.Move( mFA.X, -mFA.Y));
    var onv   = mSegV.GetClosestPoint(inter.Move(-mFB.X,  mFB.Y));

    if ( !mSegH.GetLie(onh) .Between (0,1) ) return;
    if ( !mSegV.GetLie(onv) .Between (0,1) ) return;
    
    // NoSlack is set when H slopes above 0.262.
    var site  = new Site(inter, false, true,false, false,(mSegH.Slope >  0.262));
    mSites.Add (site);
  }


  private void PlaceRightCorner () {
    var segh  = mSegH.Offset(-4).Translated( mFA.X,  mFA.Y);
    var segv  = mSegV.Offset(-4).Translated(-mFB.X, -mFB.Y);
    
    var inters= segh.GetIntersections(segv, false,false,false);
    if ( inters == null )           return;
    
    var inter = inters[0];
    var onh   = mSegH.GetClosestPoint(inter.Move(-mFA.X, -mFA.Y));
    var onv   = mSegV.GetClosestPoint(inter.Move( mFB.X,  mFB.Y));
    
    if ( !mSegH.GetLie(onh) .Between (0,1) )   return;
    if ( !mSegV.GetLie(onv) .Between (0,1) )   return;
    
    // Mirror of PlaceLeftCorner with the X translations reversed. NoSlack is set when H slopes
    // below -0.262.
    var site  = new Site(inter, false, false, false, false, mSegH.Slope < -0.262);
    mSites.Add (site);
  }


  /// <summary>
  /// Up to 13.8 FG   Notch
  /// </summary>
  private void PlaceLeftNotch () {
    if ( mLenH < 22.5  )           return;
    if ( mLenV < 16.5  )           return;

    if (mSegV.B.Y >= mSegV.A.Y)    return; // ca doit etre en negatif

    // The window 4–15 left of the corner, clipped to H's X extent, must keep at least 5. For
    // example, corner X 100 and H from 80 to 120 give [85, 96], length 11.
    var rangeh= new DRange(mInter.X -15, mInter.X -4) * 
                new DRange(mSegH.A.X, mSegH.B.X);
    if ( rangeh.IsEmpty || rangeh.Length < 5 ) return;

    // The same check along V, over 4–32 below the corner.
    var rangev= new DRange(mInter.Y -32, mInter.Y -4) *
                new DRange(mSegV.A.Y, mSegV.B.Y);
    if ( rangev.IsEmpty || rangev.Length < 5 ) return;
      
    var site  = new Site (mInter - mMargin, true,true);
    mSites.Add (site);
  }
  
  
  /// <summary>
  ///         € Up to 13.8 FG     Notch Alt
  /// </summary>
  private void PlaceLeftNotchAlt() {
    // Windows further out than PlaceLeftNotch (19–28.5 in X, 13–40 in Y). Only an overlap is
    // needed, with no length or direction checks, so the site is low priority.
    var rangeh= new DRange(mInter.X - 28.5 , 
                           mInter.X - 19);
    if ( !rangeh.Overlaps( new DRange(mSegH.A.X, mSegH.B.X)) ) return;

    var rangev= new DRange(mInter.Y - 40, 
                           mInter.Y - 13);
    if ( !rangev.Overlaps( new DRange(mSegV.A.Y, mSegV.B.Y)) ) 
                                                               return;
      
    var site  = new Site (mInter - mMargin, true,true, 
                          lowprior : true);
    mSites.Add (site);
  }
  
  
  /// <summary>
  /// Small notch
  ///         Ca doit etre en negatif
  /// H    ___________________
  /// V  _|
  /// </summary>
  private void PlaceLeftNotchSmallH() {
    if ( mSegH.A.X > mSegH.B.X )    return; // ca doit etre en positif
    if ( mSegV.B.Y > mSegV.A.Y )    return; // ca doit etre en negatif
    
    // H must be shorter than the margin, so the site shifts from H's end back by the full
    // margin.X.
    if ( !mLenH.Between(4.2, mMargin.X - 0.2) ) return;
    if ( mLenV < 4.2                           ) return;
    
    var pt    = mSegH.B.MoveX ( -mMargin.X);
    var site  = new Site(pt, false, true, lowprior : true);
    mSites.Add (site);
  }

  private void PlaceLeftNotchSmallV() {
    if ( mSegH.A.X > mSegH.B.X )    return; // ca doit etre en positif
    if ( mSegV.B.Y > mSegV.A.Y )    return; // ca doit etre en negatif
    
    if ( mLenH < 4.2                           ) return;
    // Here V is the short leg, and the site drops from H's end by margin.Y.
    if ( !mLenV.Between(4.2, mMargin.Y - 0.2) ) return;
    
    var pt    = mSegH.B.MoveY ( -mMargin.Y);
    var site  = new Site(pt, false, true, lowprior : true);
    mSites.Add (site);
  }
  
  
  /// <summary>
  /// Up to 13.8 FG   Notch
  /// </summary>
  private void PlaceRightNotch () {
    if ( mLenH < 22.5  )           return;
    if ( mLenV < 16.5  )           return;

    // Mirror of PlaceLeftNotch: V must run upward and the X window lies 4–15 right of the corner.
    if (mSegV.B.Y <= mSegV.A.Y)    return; // ca doit etre en positif

    var rangeh= new DRange(mInter.X +4, mInter.X + 15) * 
                new DRange(mSegH.A.X, mSegH.B.X);
    if ( rangeh.IsEmpty || rangeh.Length < 5 ) return;

    var rangev= new DRange(mInter.Y -32, mInter.Y -4) *
                new DRange(mSegV.A.Y, mSegV.B.Y);
    if ( rangev.IsEmpty || rangev.Length < 5 ) return;
      
    var site  = new Site (mInter.Move (mMargin.X,-mMargin.Y), true,false);
    mSites.Add (site);
  }
  
  
  /// <summary>
  ///         € Up to 13.8 FG     Notch  Alt
  /// </summary>
  private void PlaceRightNotchAlt() {
    var rangeh= new DRange(mInter.X + 19 , 
                           mInter.X + 28.5);
    if ( !rangeh.Overlaps( new DRange(mSegH.A.X, mSegH.B.X)) ) return;

    var rangev= new DRange(mInter.Y - 40, 
                           mInter.Y - 13);
    if ( !rangev.Overlaps( new DRange(mSegV.A.Y, mSegV.B.Y)) ) 
                                                               return;
      
    // Right counterpart of PlaceLeftNotchAlt, offset outward to +margin.X.
    var site  = new Site (mInter.Move (mMargin.X,-mMargin.Y), true,false, 
                          lowprior : true);
    mSites.Add (site);
  }


  private void PlaceRightNotchSmallH() {
    if ( mSegH.A.X > mSegH.B.X )   return; // ca doit etre en positif
    if ( mSegV.B.Y < mSegV.A.Y )    return; // ca doit etre en positif
    
    if ( !mLenH.Between(4.2, mMargin.X - 0.2) ) return;
    if ( mLenV < 4.2                           ) return;
    
    var pt    = mSegH.A.MoveX ( mMargin.X);
    // Unlike the left small-notch sites, these are not low priority, so the first pruning pass in
    // GatherPairs leaves them.
    var site  = new Site(pt, false,false);
    mSites.Add (site);
  }

  private void PlaceRightNotchSmallV() {
    if ( mSegH.A.X > mSegH.B.X )    return; // ca doit etre en positif
    if ( mSegV.B.Y < mSegV.A.Y )    return; // ca doit etre en positif
    
    if ( mLenH < 4.2                           ) return;
    if ( !mLenV.Between(4.2, mMargin.Y - 0.2) ) return;
    
    // Site drops from H's start by margin.Y. V must run upward, as in PlaceRightNotchSmallH.
    var pt    = mSegH.A.MoveY (-mMargin.Y);
    var site  = new Site(pt, false,false);
    mSites.Add (site);
  }
  #endregion
}
