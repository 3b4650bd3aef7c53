using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;

using Bm = Flux.BendMount;
using Piece = Flux.API.BTool.Piece;


namespace Flux.API
{
  /// <summary>
  /// Wraps a Flux.BendMount held in Q; equality, hashing, ordering and ToString all defer to Q, so
  /// two wrappers of the same mount compare equal.
  /// </summary>
  public class BendMount : IComparable<BendMount>, INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        lock (_locker)
          mPropChanged += value;

        // Only the first subscriber starts watching Q and only the last unsubscriber stops, so the
        // underlying watch is registered at most once per wrapper. The counter is updated outside
        // the lock.
        if (mcListeners++ == 0)
          Q.PWatch(OnMountPropChanged);
      }
      remove
      {
        lock (_locker)
          mPropChanged -= value;

        if (--mcListeners == 0)
          Q.PUnwatch(OnMountPropChanged);
      }
    }

    /// <summary>
    /// Forwards a change on Q as PropertyChanged with the EProp name as the property name.
    /// </summary>
    private void OnMountPropChanged(object sender, EProp prop)
    {
      if (mPropChanged is null)
        return;

      mPropChanged(this, new PropertyChangedEventArgs(prop.ToString()));
    }

    private PropertyChangedEventHandler mPropChanged;
    private int mcListeners;

    public BendMount[] ToolStack
    {
      get
      {
        // Adapter mounts come first and this mount last; the adapter wrappers get index -1, so
        // their Index is looked up on first read.
        var stack = Q.Setup.GetAdapterMounts(Q).Select(a => new BendMount(a, -1)).ToList();
        stack.Add(this);
        return stack.ToArray();
      }
    }

    /// <summary>
    /// Changing Tool recomposes the mount.
    /// </summary>
    public BTool Tool
    {
      get => mTool;
      // Recomposing keeps the current length and ears; a composition that fails leaves the tool
      // unchanged.
      set => Recompose(Q.Length, Q.HasLeftEar, Q.HasRightEar, value);
    }

    public DRange XSpan => new(Q.XSpan);

    /// <summary>
    /// Gets or sets the position of this mount on the press brake.
    /// Changing it moves this mount along the machine's X axis.
    /// </summary>
    [Rep(EGTag.Mount)]
    public double XPosition
    {
      // Q stores X relative to the machine's NC X centre, while this property is absolute. With
      // NCXCenter 1500 and a stored X of 200, XPosition reads 1700; setting it back to 1700 stores
      // 200.
      get => Q.MountPt.X + NCXCenter;
      set
      {
        var pt = Q.MountPt;
        Q.MountPt = Flux.Geo.P3(value - NCXCenter, pt.Y, pt.Z);
      }
    }

    /// <summary>
    /// Without a setup or machine the centre counts as 0, so absolute and stored X are the same.
    /// </summary>
    internal double NCXCenter => Q.Setup?.BMachine?.NCXCenter ?? 0;

    /// <summary>
    /// The left extremity of this mount.
    /// </summary>
    [Rep(EGTag.Extrusion, AutoInclude = true)]
    public double LPosition
    {
      get
      {
        return XPosition - Length / 2;
      }
    }

    public int HemInstall
    {
      get
      {
        // 0 for a tool outside the "Hem" group, 1 when mounted at negative Y, 2 otherwise.
        if (Tool.Group != "Hem")
          return 0;
        else if (Q.MountPt.Y < 0)
          return 1;
        else
          return 2;
      }
    }
    public int DVInstall
    {
      get
      {
        // A die counts as DV-installed only when an adapter below it is a DV holder and its Y
        // matches that holder's SplParams[1] within 1; the result is 1 for a negative holder Y and
        // 2 otherwise.
        if (!(Tool is BDie))
          return 0;
        Bm holder = Q.Setup.GetAdapterMounts(Q).FirstOrDefault(a => a.Tool.IsDVHolder);
        if (holder is null)
          return 0;
        float dvY = holder.Tool.SplParams[1];
        if (Q.MountPt.Y.EQ(dvY, 1))
          return dvY < 0 ? 1 : 2;
        else
          return 0;
      }
    }

    [Rep(EGTag.Length, AutoInclude = true)]
    public double Length
    {
      get => Q.Length;
      set => Recompose(value, Q.HasLeftEar, Q.HasRightEar, Tool);
    }
    public void SetEars(bool left, bool right) => Recompose(Q.Length, left, right, Tool);

    private void Recompose(double length, bool leftEar, bool rightEar, BTool tool)
    {
      // Each end gets exactly one flag: Before when it has an ear and After when it doesn't.
      EMountFlags eflags = 0;
      eflags |= leftEar ? EMountFlags.LeftBefore : EMountFlags.LeftAfter;
      eflags |= rightEar ? EMountFlags.RightBefore : EMountFlags.RightAfter;

      // The length is rounded to the nearest whole unit, so 1234.5 becomes 1235. KeepConnections
      // is always added to the ear flags.
      var q = Bm.Compose(tool.Q, Q.Setup, Q, (int)(length + 0.5), eflags | EMountFlags.KeepConnections );
      if (q is null)   //Oops! Cannot.
        return;

      // A new tool replaces the whole mount in the setup's list. With the same tool only the
      // pieces are swapped, so Q stays the same object.
      if (tool != Tool)
      {
        Q.Setup.Mounts.Remove(Q);
        Q.Setup.Mounts.Add(q);
        Q = q;
        mTool = tool;
      }
      else
      {
        var pieces = q.Pieces;
        // When every composed piece comes back flipped, the pieces are unflipped and the flip
        // moves to the mount flag, so the pieces and the mount don't both carry the flip.
        if (pieces.All(a => a.IsFlipped))
        {
          pieces = pieces.Select(a => a.Flipped()).ToList();
          Q.IsFlipped = !Q.IsFlipped;
        }
        Q.Pieces = pieces;
      }

      // Runs after both branches because Q may have just been replaced; it also marks the owner's
      // code as needing regeneration.
      Q.Setup.AdjustLockedMount(Q);
      Q.Setup.Owner.CodeDirty = true;
      mPieces = null;
      UpdateYSpan();
    }

    [Rep(EGTag.MountPt)]
    public Point3 MountPt => new Point3(XPosition, Q.MountPt.Y, Q.MountPt.Z);

    [Rep(643, AutoInclude = true, Width = 10)]
    int No => Index + 1;

    [Rep(644)]
    internal string ToolName
    {
      get 
      {
        string name = Tool.Name;
        // When an adapter of the PerStdHem bottom valency carries a downstream OW390 tool, the
        // name shows OW390 instead of OW391.
        if (Q.Tool.Kind is Flux.BTool.EKind.PunchHolder or Flux.BTool.EKind.DieHolder && Q.Tool is Flux.BAdapter aAdapter &&
          aAdapter.BottomValency == EBValency.PerStdHem && 
          Q.Setup.GetDownstreamMounts(Q).Any(a => a.Tool.Name.StartsWith("OW390")))
          name = name.Replace("OW391", "OW390");

        return name;
      }
    }
    [Rep(4291)]
    public string CodeToolName
    {
      get
      {
        BTool tool= Tool;
        string name = tool.Name;
        Dictionary<string,string> map = Q.Setup?.Owner?.BMachine?.ToolMap;
        // With no tool map, the plain name is returned, with " fixed" appended for spring hem
        // dies. With a map, the full name wins over the short name, and the plain name is the
        // fallback.
        if (map is null || map.Count == 0)
        {
          if (Tool.Q.IsSpringHemDie)
            name += " fixed";
          return name;
        }

        //first try the complete name, then the short one.
        if (map.TryGetValue(name, out string codeName))
          return codeName;
        if (map.TryGetValue(tool.ShortName, out codeName))
          return codeName;

        return name;
      }
    }

    [Rep(683)]
    IPictureSource ToolImage => mPicture ??= new BendToolPicture(Tool.Q);

    /// <summary>
    /// Lower or upper tool, as from the BMachine bending station's point of view.
    /// (as opposed to upper/lower as from a plate's point of view)
    /// That's the same as the related BMachine bending station's.
    /// </summary>
    public bool IsUpper => Q.IsUpper;

    public BAdapter PossibleAdapter => BAdapter.Wrap(Q.PossibleAdapter);

    public BDie PossibleHemBlock => BDie.Wrap(Q.PossibleHemBlock);

    /// <summary>
    /// Returns the new, corresponding BendMount.
    /// </summary>
    /// <param name="adapter"></param>
    public BendMount AddAdapter(BAdapter adapter = null) => Wrap(Q.AddAdapter(adapter?.Q2));

    /// <summary>
    /// Returns the new, corresponding BendMount.
    /// </summary>
    /// <param name="block"></param>
    public BendMount AddHemBlock(BDie block = null) => Wrap(Q.AddHemBlock(block?.Q2));
    

    /// <summary>
    /// Whether this mount can be flipped.
    /// </summary>
    public bool CanFlip => Q.CanFlip;

    public bool HasLeftEar => Q.HasLeftEar;
    public bool HasRightEar => Q.HasRightEar;

    /// <summary>
		/// Whether the mount is flipped if possible.
		/// That is, the tool's bending direction is toward -Y (if false), or +Y (if true)
		/// Setting it actually does flip the mount if possible.
    /// </summary>
    [Rep(EGTag.Flip)]
    public bool IsFlipped
    {
      get => Q.IsFlipped;
      set{ Q.IsFlipped = value; UpdateYSpan(); }
    }

    /// <summary>
    /// Is a fixed mount expressly desired in this setup ?
    /// (either as a given or something we've been asked for)
    /// </summary>
    public bool IsSelected
    {
      get => Q.IsSelected;
      set{ Q.IsSelected = value; }
    }

    public void DoFlip() { Q.DoFlip(); UpdateYSpan(); }

    /// <summary>
    /// Remove this mount from its setup.
    /// </summary>
    public void Remove() => Q.Remove();

    [Rep(647, Width = 40)]
    public List<BMPiece> Pieces
    {
      get
      {
        // The piece wrappers are built once and cached, so later changes to Q.Pieces made
        // elsewhere are not reflected here.
        if (mPieces == null)
        {
          mPieces = new List<BMPiece>();
          for (int i = 0; i < Q.Pieces.Count; i++)
            mPieces.Add(new BMPiece(Q, i));
        }

        return mPieces;
      }
    }

    internal IReadOnlyList<BMPiece> PiecesBeldavexOrder
    {
      get
      {
        var pieces = Pieces.ToList();
        // The list is reversed when exactly one of upper and flipped holds.
        if (IsUpper != IsFlipped)
          pieces.Reverse();
        return pieces;
      }
    }

    /// <summary>
    /// Returns a list of pieces with aggregated quantities for the same pieces.
    /// Order is first Length descending, then WZGArt ascending.
    /// </summary>
    [Rep(1129)]
    internal List<BMPiece> QtyPieces
    {
      get
      {
        // Sorting puts equal length and WZGArt next to each other, so merging neighbours from the
        // back sums duplicates. Three 500-long pieces of the same WZGArt become one entry with Qty
        // 3. This writes Qty on the cached BMPiece objects.
        var res = Pieces.OrderByDescending(a => a.Length).ThenBy(a => a.WZGArt).ToList();
        res.ForEach(a => a.Qty = 1);
        for (int i = res.Count-1; i >= 1; i--)
        {
          var a = res[i-1];
          var b = res[i];
          if (a.Length.EQ(b.Length) && a.WZGArt == b.WZGArt)
          {
            a.Qty +=b.Qty;
            res.RemoveAt(i);
          }
        }
        return res;
      }
    }

    public BendOp[] OpsUsing =>
      Q.Setup.Owner.Ops.Where(a => a.UsesMount(Q)).Select(a => BendOp.Wrap(a)).ToArray();

    [Rep(646)]
    internal string UsedBy
    {
      get
      {
        // Cached on first read, so later changes to the ops are not reflected.
        if (mUsedBy == null)
        {
          var l = Q.Setup.Owner.Ops.Where(a => a.UsesMount(Q)).Select(a => a.SeqNo + 1).ToList();
          var sb = new StringBuilder();
          for (int i=0, c=l.Count; i<c; i++)
          {
            if (i > 0) sb.Append(", ");
            int n = l[i];
            sb.Append(n);
            // Runs of three or more consecutive step numbers collapse into a range; pairs stay
            // listed. The list 1,2,3,5,6 gives "1-3, 5, 6".
            if (i < c - 2 && l[i + 1] == n + 1 && l[i + 2] == n + 2)
            {
              sb.Append('-');
              int j = i;
              for (; j < l.Count; j++)
                if (l[j] != l[i] + j - i)
                  break;
              sb.Append(l[j - 1]);
              i = j - 1;
            }
          }
          mUsedBy = sb.ToString();
        }
        return mUsedBy;
      }
    }

    [Rep(EGTag.MountZ)]
    internal double ZStacking
    {
      get
      {
        // Upper tools measure the stack from this tool's lowest shape point down to the lowest
        // point of the downstream tools, and lower tools measure upward. A punch, or a die, is the
        // end of the stack and gives 0. The result is rounded to 3 decimals.
        if (Q.Tool.IsUpper)
        {
          if (Q.Tool is Flux.BPunch)
            return 0;
          double hi = Q.MountPt.Z + new Flux.Bound2(Q.Tool.Shape).YMin;
          double pos = hi;  //position of first tool below us. Must be negative.
          foreach (Bm bm in Q.Setup.GetDownstreamMounts(Q))
            pos = Math.Min(pos, bm.MountPt.Z - bm.Tool.Height);
          return (hi - pos).Round(3);
        }
        else
        {
          if (Q.Tool is Flux.BDie)
            return 0;
          double lo = Q.MountPt.Z + new Flux.Bound2(Q.Tool.Shape).YMax;
          double pos = lo;  //position of first tool above us. Must be positive.
          foreach (Bm bm in Q.Setup.GetDownstreamMounts(Q))
            pos = Math.Max(pos, bm.MountPt.Z + bm.Tool.Height);
          return (pos - lo).Round(3);
        }
      }
    }

    /// <summary>
    /// This setup's index of this mount.
    /// </summary>
    public int Index
    {
      get
      {
        // -1 means not yet looked up; the index comes from the setup list once and is then cached.
        if (mIndex == -1)
          mIndex = Q.Setup.Mounts.IndexOf(Q);
        return mIndex;
      }

      set => mIndex = value;
    }

    /// <summary>
    /// Boundries of this mount on the Y-axis.
    /// </summary>
    [Rep(EGTag.YMin)]
    internal double YMin => mYSpan.Min;

    [Rep(EGTag.YMax)]
    internal double YMax => mYSpan.Max;

    private void UpdateYSpan()
    {
      var r2 = new Bound2(from a in Q.Tool.Shape select new Bound2(a.Bound));
      mYSpan = Q.IsFlipped ? new DRange(-r2.XMax, -r2.XMin) : new DRange(r2.XMin, r2.XMax);
    }

    internal double InsertLength
    {
      get
      {
        // An ear at the outer end counts only with its insert length; which end is outer depends
        // on the flip, so a left ear counts that way first when unflipped and last when flipped.
        double l = 0;
        for (int i = 0; i < Pieces.Count; i++)
        {
          BMPiece bmp = Pieces[i];
          //An ear at the outer end of the mount only counts with its insert length
          if (i == 0 && bmp.Kind == BTool.EPiece.LeftEar && !IsFlipped)
            l += bmp.InsertLength;
          else if (i == 0 && bmp.Kind == BTool.EPiece.RightEar && IsFlipped)
            l += bmp.InsertLength;
          else if (i == Pieces.Count - 1 && bmp.Kind == BTool.EPiece.RightEar && !IsFlipped)
            l += bmp.InsertLength;
          else if (i == Pieces.Count - 1 && bmp.Kind == BTool.EPiece.LeftEar && IsFlipped)
            l += bmp.InsertLength;
          else
            l += bmp.Length;
        }

        return l;
      }
    }

    internal double MountPtOffset
    {
      get
      {
        // Outer ears shift the mount point by half of their non-inserted part, with a right ear
        // adding and a left ear subtracting. A left ear 60 long with insert 40 at the start of an
        // unflipped mount gives -10. Throws when there are no pieces.
        double mountOfs = 0;
        var p = Pieces.First();
        double ctr = (p.Length - p.InsertLength) / 2d;
        if (IsFlipped && p.Kind == BTool.EPiece.RightEar) mountOfs += ctr;
        if (!IsFlipped && p.Kind == BTool.EPiece.LeftEar) mountOfs -= ctr;
        p = Pieces.Last();
        ctr = (p.Length - p.InsertLength) / 2d;
        if (!IsFlipped && p.Kind == BTool.EPiece.RightEar) mountOfs += ctr;
        if (IsFlipped && p.Kind == BTool.EPiece.LeftEar) mountOfs -= ctr;
        return mountOfs;
      }
    }


    /// <summary>
    /// When DZ-holders are in the way, tools coming from the spring side must stack in an
    /// offset way, or a frog leg surpasses the DZ des Lasers.
    /// This comes to apply a Z-Offset to the mount's position in bending plane coordinates.
    /// </summary>
    internal double HeightOffset => IsZDieHolder ? Tool.Q.InstallHeight : 0;

    internal double GetLocalPosHeightOffset(BeldavexBTNode node)
    {
      BAdapter holder = node.PlugMount.Tool as BAdapter;
      if (holder?.SplFlavor is BTool.ESplFlavor.RHolder &&
        Tool is BPunch dadPunch && dadPunch.SplFlavor is BTool.ESplFlavor.RShaft)
      {
        // Only an RShaft punch in an RHolder is offset. Radii above 40 use just the holder's
        // height above its install height.
        double res = holder.Height - holder.Q.InstallHeight;
        double r = dadPunch.Radius;
        if (r > 40)
          return res;

        // Smaller radii add r/sin 60° - r, which lifts the shaft until it touches the 60° sides.
        // For r 10 that is about 1.547. Complex nodes also add the plug mount's Z.
        double minDz = r / Math.Sin(60.D2R()); //radius of the whole, adjusted to gently touch 60° sides
        if (node.IsComplex)
          res += node.PlugMountPtZ;
        return res + minDz - r;
      }
      return 0;
    }

    internal bool IsZDieHolder => Tool.Q.TopValency == EBValency.RShaftCyl;

    public int CompareTo(BendMount other) => Q.CompareTo(other.Q);

    internal static string CombinedToolName(IReadOnlyList<BendMount> mounts, Dictionary<string,string> map)
    {
      if (map == null)
        return "";

      if (mounts.Count == 1)
      {
        BTool tool = mounts[0].Tool;
        //prefer Long over Short
        return map.TryGetValue(tool.Name, out string t) || map.TryGetValue(tool.ShortName, out t) ? t : "";
      }

      //Iterate on possible tool names ensuing from the mounts where each may be named long
      //or short, starting with all long. First to be found in the map is taken as answer.
      List<string> attempt = new();
      int c = mounts.Count;
      // All 2^c long/short choices are tried, counting down from all-long. Names are sorted and
      // joined with '+' so the order of the mounts doesn't matter; the first key found in the map
      // wins.
      for (int comb = (1 << c) - 1; comb>=0; --comb)
      {
        attempt.Clear();
        for (int i = 0; i < c; i++)
          attempt.Add((comb & 1<<i) != 0 ? mounts[i].Tool.Name : mounts[i].Tool.ShortName);

        string name = string.Join('+', attempt.OrderBy(a => a));
        if (map.TryGetValue(name, out string codeName))
          return codeName;
      }

      return "";
    }

    internal static BendMount Wrap(Bm q) => q is null ? null : new BendMount(q);

    public BendMount(BTool tool, Point3 mountPt, List<Piece> pieces, bool flipped, double a)
      : this(new Bm((Flux.BendSetup)null, tool.Q, pieces.Select(b => b.P), mountPt.Q, flipped), -1) { }

    internal BendMount(Bm b, int index)
    {
      Q = b;
      mIndex = index;
      mTool = BTool.GetTool(b.Tool);

      // The Y span is the tool shape's X extent, mirrored to the negative side when the mount is
      // flipped.
      UpdateYSpan();
    }
    /// <summary>
    /// Index 0 is stored directly and never looked up in the setup.
    /// </summary>
    internal BendMount(Bm b) : this(b, 0) { }

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is BendMount m && m.Q.Equals(Q);


    internal Bm Q;

    private BendToolPicture mPicture;
    private int mIndex = -1;
    private List<BMPiece> mPieces;
    private BTool mTool;
    private string mUsedBy;
    public bool IsSecondV;

    DRange mYSpan;
    static readonly object _locker = new();
  }
}
