using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using BA = Flux.BA; // (cf. FXAide)

namespace Flux.Internal
{
  //-----------------------------------------------------------------------------------
  // KB

  /// <summary>
  /// A tuple of Adapters and Tool that are compatible. 
  /// 
  /// This can be 1 of 4 types: {BTool}, {BAdapter+BTool}, {BAdapter[]+BTool}, {BAdapter1+BAdapter2+BTool}
  /// 
  /// Score is intended to be a uint32 value with the following layout: (Top)ppFFTTSSSSSSSSCXBEMTFLp(Bot)
  /// p, *1000 - 19000:: moreP priority (larger slow-down-able band gets priority of cheaper tools)
  ///  L, *20000 More Load: Tool with a higher tonnage rating
  ///  t, *30000 ToolType: our perference for ToolType. User set. Ideally this should not matter much, given your current  bend ops.
  /// TTSSSSSSSSCXBE:: the PNGroup matchup.  Expensive longbeds are adversely scored no matter what. Exceptions are above this bit line.
  ///    E,*49152:: Expensive Longbed adjustment;  Note a EBend.Additional is only calc'd for high number ops.
  ///    B, *65536:: 1: the BendSBeds match; But still may not have total height match.
  ///    X, *131072:: 1: the TotalHeight match, Lowest Penalty "Zero"; Note a Top Block may match exactly with a BottomDie,ect.
  ///    C, *262144: 1: We were able to  non-crash run the cross section
  ///   SSSS*1048576+: Summed Adapter(s) precedence (probably 1000 for "suggested;  but Flux may suggest different
  ///   TT# 25mm stepwise height offset; only stitches "short" stacks to the same level. LongBed outside of initial mitred edge is double the regular height. This makes a difference for Short Edges.
  ///  FF#  Adapter Count, 0,1,2,3 adapters.  (Less Is Always More!)
  ///  p#  the *# multiplier is a combined Score modification. (Upper tended to be simplier)
  /// </summary>
  internal class BToolTuple : IComparable<BToolTuple>
  {
    public BToolTuple(BTool tool)
    {
      Tool = tool;
    }
    public BAdapter[] Adapters;
    public BTool Tool;
    int mHeightCode;

    /// <summary>How well two tuples match: ranked upward (a higher code is the better match).</summary>
    public enum EMatchCode { None, Block, TopTool }

    public int MatchCode(BToolTuple other)
    {
      // Heights within 1 count as equal; a different tool at the same height is a Block match, and
      // the same tool is a TopTool match.
      if (TotalHeight.EQ(other.TotalHeight, 1)) { if (Tool != other.Tool) return (int)EMatchCode.Block; return (int)EMatchCode.TopTool; }
      else return 0;
    }

    public override bool Equals(object obj)
    {
      var other = obj as BToolTuple;
      if (other == null) return false;
      if (Tool != other.Tool) return false;
      // Null Adapters on this side skips the adapter check, so equality is not symmetric when only
      // the other tuple has adapters.
      if (Adapters != null)
      {
        if (other.Adapters == null) return false;
        int n = Adapters.Length;
        if (n != other.Adapters.Length) return false;
        for (int n1 = 0; n1 < n; ++n1)
        {
          if (Adapters[n1] != other.Adapters[n1]) return false;
        }
      }
      return true;
    }

    public override int GetHashCode()
    {
      int r = Tool.GetHashCode();
      if (Adapters != null)
      {
        foreach (var b in Adapters) r = r * 37 + b.GetHashCode();
      }
      return r;
    }


    public uint Score;
    public bool Veto;
    public bool CrossSectionCrashing;
    //----
    static List<double> sHeights = new List<double> { 0 };
    // cache height code. # of distinct heights
    public int HeightCode
    {
      get
      {
        // Zero doubles as "not computed", and index 0 is the seeded height 0, so a zero-height
        // stack is looked up again on each call.
        if (mHeightCode == 0)
        {
          var ht = TotalHeight;
          for (int x = sHeights.Count - 1; x >= 0; --x)
          {
            // Heights within 0.5 share a code; codes are indexes into a list shared by all tuples
            // that only grows.
            if (sHeights[x].EQ(ht, 0.5)) return mHeightCode = x;
          }
          mHeightCode = sHeights.Count;
          sHeights.Add(ht);
        }
        return mHeightCode;
      }
    }

    /// <summary>
    /// Reads bits 20–22 of Score; a field value of 0 gives priority 8, and 7 gives 1.
    /// </summary>
    public int Priority => (8 - (int)((Score & 0x700000) / 0x100000));

    /// <summary>
    /// Negative marks "not yet computed"; the sum is cached, so adapters changed later are not
    /// seen.
    /// </summary>
    private float _adapterHeight = -1;
    public float AdapterHeight
    {
      get
      {
        if (_adapterHeight < 0)
        {
          if (Adapters != null)
            _adapterHeight = Adapters.Sum(a => a.Height);
          else _adapterHeight = 0;
        }
        return _adapterHeight;
      }
    }

    private float _totalHeight = -1;
    public float TotalHeight
    {
      get
      {
        if (_totalHeight < 0)
        {
          _totalHeight = AdapterHeight + Tool.Height;
        }
        return _totalHeight;
      }
    }

    public override string ToString()
    {
      var val = "";
      if (Adapters != null)
      {
        foreach (var a in Adapters) val += a.Name + "+";
      }
      val += Tool.Name + $" 0x{Score:X}";
      return val;
    }

    public int CompareTo(BToolTuple other)
    {
      if (Score != other.Score)
      {
        // Higher Score sorts first; ties then put the higher MaxLoad first, then lower adapter
        // height, then tool name.
        if (other.Score >= Score) return +1;
        return -1;
      }
      var c = Tool.MaxLoad.CompareTo(other.Tool.MaxLoad); // prefer stronger tools!
      if (c != 0) return -c;
      c = AdapterHeight.CompareTo(other.AdapterHeight);
      if (c != 0) return c;
      return Tool.Name.CompareTo(other.Tool.Name);
    }
    //-----------------------------------------------------------------
  }

  //-----------------------------------------------------------------------------------

  /// <summary></summary>
  internal class TwigData : IComparable<TwigData>
  {

    public int TwigId;
    public double Heading;
    public double Elevation;
    public List<BendOp> Ops = new List<BendOp>();
    public readonly bool IsNarrowing;
    public double MaxSpan;

    public TwigData(IEnumerable<BendOp> ops)
    {
      Ops = ops.ToList();
      MaxSpan = ops.MaxOrDefault(a => a.SpanLength);
      var spans = ops.Select(a=>a.SpanLength).ToList();
      // Narrowing when any later span is more than 12.1 longer than the first, e.g. spans 100 then
      // 113 count.
      if (spans.Count > 1 && spans.Any(a=>a>spans[0]+12.1)) IsNarrowing = true;
    }

    private bool IsHemTwig { get => Ops.Count > 0 && Ops[0].IsHem; }

    public override string ToString()
    {
      return $"Twig:#{TwigId} Span:{MaxSpan.ToS(0)} Heading:{Heading.ToS(0)} Ops:{string.Join(",", Ops.Select(a=>a.UID))} Elevation:{Elevation} IsHem:{IsHemTwig}";
    }
    public void Finished(PoseSheet pose)
    {
      // Ops arrive in the opposite order and are reversed before the bump grouping works on them.
      Ops.ReverseInPlace();
      SortForBumpBends(pose);
    }

    public static bool Rectangular(IEnumerable<TwigData> twigs, out bool twoFlips)
    {
      twoFlips = false;
      // Headings are rounded to whole degrees and brought into 0–359; rectangular needs exactly
      // four distinct multiples of 90.
      var headings = twigs.Select(a => (a.Heading.R2D().RoundN() + 360) % 360).Distinct().ToList();
      if (headings.Count == 4)
      {
        if (headings.All(a => a % 90 == 0))
        {
          // Relies on Distinct keeping first-seen order; opposite pairs must be the first two and
          // the last two.
          twoFlips = (Math.Abs(headings[0] - headings[1]) == 180 && Math.Abs(headings[2] - headings[3]) == 180);
          return true;
        }
      }
      return false;
    }
    private void SortForBumpBends(PoseSheet pose)
    {
      // Twigs with any flange-in-hole flex keep their order.
      if (Ops.SelectMany(a => a.Flexes).Any(a => a.IsFlangeInHole)) return;
      double prevh = 0; // 0: first face, after that: angle of bend
      double netAngle = 0;
      int startIx = 0;
      for (int ix = 0; ix < Ops.Count; ++ix)
      {
        var op = Ops[ix];
        var flex = op.Flexes[0];
        var yvec = flex.Socket.VecY * pose[flex.Leeward].XfmToMC;
        double newh = Math.Atan2(yvec.Y, yvec.X);
        if (ix == 0) prevh = newh;
        // A direction change of more than about 16 degrees (cos below 0.96) ends the current run.
        if (Math.Abs(Math.Cos(prevh - newh)) < 0.96) // don't link two iter90 ops with bend16
        {
          if (BumpSequence(startIx, ix - 1)) return;
          startIx = ix;
          netAngle = 0;
        }
        if (op.EndTurnAngle.R2D() > 89.9)
        {
          if (BumpSequence(startIx, ix - 1)) return;
          startIx = ix + 1;
          netAngle = 0;
        }
        else
        {
          var newA = netAngle + AngleD(op);
          // Runs whose signed angle sum leaves ±95 degrees end here, and the whole sort stops.
          if (newA < -95 || newA > 95)
          {
            BumpSequence(startIx, ix - 1); return;
          }
          netAngle = newA;
        }
        prevh = newh;
      }
      BumpSequence(startIx, Ops.Count - 1);
    }
    private double AngleD(BendOp op) => op.EndTurnAngle.R2D() * (op.Flexes[0].IsMountain ? -1 : +1);

    private bool BumpSequence(int start, int end)
    {
      if (end <= start) return false;
      int nflexes = Ops[0].Flexes.Length;
      // Reversal needs every op of the twig to have the same flex count; otherwise nothing is
      // reordered.
      if (Ops.Any(a => a.Flexes.Length != nflexes)) return false;
      Ops.Reverse(start, end - start + 1);
      // Only runs of three or more ops are marked as bump sequences, though runs of two are still
      // reversed.
      if (end - start + 1 > 2)
      {
        for (int x = start; x <= end; ++x)
          Ops[x].Hint.BumpSequence = true;
      }
      return true;
    }

    public int CompareTo(TwigData other)
    {
      if (IsHemTwig != other.IsHemTwig)
        return (IsHemTwig ? -1 : +1);
      // Hem twigs come first, then span in 10 steps, elevation in 25 steps, heading, then id for a
      // stable order.
      var c = MaxSpan.Round(10.0).CompareTo(other.MaxSpan.Round(10.0));
      if (c != 0) return c;
      c = Elevation.Round(25.0).CompareTo(other.Elevation.Round(25.0));
      if (c != 0) return c;
      c = Heading.CompareTo(other.Heading);
      if (c != 0) return c;
      return TwigId - other.TwigId;
    }
  }

  /// <summary></summary>
  internal class EdgeLevel
  {
    public double ZLevel;
    public bool DownSwing; // sorting temporaries
    public readonly SegStitcher Stitcher = new SegStitcher();

    Pline[] mOutput;

    public Pline[] Output 
    {
      get
      {
        // Built once from the stitcher; segments added later are not included.
        if (mOutput == null)
        {
          mOutput = Stitcher.Output.ToArray();
          foreach(var poly in mOutput)
          {
            poly.Cleanup(true, 0);
            // Each polyline is made to run in increasing X.
            if (poly.P1.X > poly.P2.X) poly.Reverse();
          }
        }
        return mOutput;
      }
    }
  }

  //-----------------------------------------------------------------------------------
  // BDE

  /// <summary></summary>
  public struct BGSite
  {
    public short Penalty = 0;

    public readonly short NBG;
    public readonly short NSurface;
    public Point3 Pt;
    public readonly Point3 PtOriginal;
    public readonly float ContactLength;
    public readonly float ShiftDown;
    EFlag mFlags;

    [Flags]
    enum EFlag
    {
      Support = 0x1,
      Clamp = 0x2,
      Middle = 0x4,
      Tangent = 0x8,
      CollideChecked = 0x10,
      Collide = 0x20,
      NeedPullback = 0x40,
      DownSwing = 0x80,
      SharpEdge = 0x100,
      OnArc = 0x200,
      Quadrant = 0x400,
      NoMerge = 0x800,
      Flex = 0x1000
    }

    public BGSite(BendTech.BGAndSurf bgs, double edgeLen, Point3 pt, int penalty, bool iTangent = false, bool iPullBack = false, bool iSharp = false, bool noAdjustPt = false)
    {
      NBG = bgs.NBG;
      NSurface = bgs.NSurf;
      Pt = PtOriginal = pt;
      mFlags = 0;
      ShiftDown = 0;
      if (bgs.Flat != null)
      {
        ContactLength = (float)Math.Min(edgeLen, bgs.Flat.DX);
        // Moves the site point by the flat's centre, and for a non-support flat half its height
        // down, unless noAdjustPt keeps the given point.
        if (!noAdjustPt) Pt -= (Vector3)bgs.Flat.Cen;
        if (bgs.Flat.Support) mFlags |= EFlag.Support;
        else if (!noAdjustPt) Pt.Z -= bgs.Flat.DZ / 2;
        if (iTangent) mFlags |= EFlag.Tangent;
      }
      else
      {
        ContactLength = (float)edgeLen;
        Pt.Z -= bgs.Finger.Cen1.Z;
        if (bgs.Finger.Support) mFlags |= EFlag.Support;
        else Pt.Z -= bgs.Finger.DZ / 2;
        if (iTangent) mFlags |= EFlag.Tangent;
        else mFlags |= EFlag.Clamp;
      }
      if (iPullBack) mFlags |= EFlag.NeedPullback;
      if (iSharp) mFlags |= EFlag.SharpEdge;
      Penalty = (short)penalty;
    }

    //----

    public bool Support { get => Get(EFlag.Support); }
    public bool Clamp { get => Get(EFlag.Clamp); }
    public bool IsDownSwing { get => Get(EFlag.DownSwing); set => Set(EFlag.DownSwing, value); }
    public bool Middle { get => Get(EFlag.Middle); }
    public bool OnArc { get => Get(EFlag.OnArc); set => Set(EFlag.OnArc, value); }
    public bool Quadrant { get => Get(EFlag.Quadrant); set => Set(EFlag.Quadrant, value); }
    public bool Tangent { get => Get(EFlag.Tangent); }
    public bool Flex { get => Get(EFlag.Flex); set => Set(EFlag.Flex, value); }
    public bool NoMerge { get => Get(EFlag.NoMerge); set => Set(EFlag.NoMerge, value); }
    /// <summary>
    /// Down-swing sites always report needing pullback, whatever NeedPullback was set to.
    /// </summary>
    public bool NeedPullback { get => Get(EFlag.NeedPullback) || Get(EFlag.DownSwing); set => Set(EFlag.NeedPullback, value); }
    public DRange XOriginalSpan => new DRange(PtOriginal.X - ContactLength / 2, PtOriginal.X + ContactLength / 2);

    public override string ToString()
    {
      return $"G{NBG} S{NSurface} at {Pt.ToS(3)}, {ContactLength} mm";
    }

    void Set(EFlag flag, bool value)
    {
      if (value) mFlags |= flag;
      else mFlags &= ~flag;
    }
    bool Get(EFlag flag)
    {
      return (mFlags & flag) == flag;
    }
  }

}
