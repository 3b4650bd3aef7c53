/// Flux2D API ///
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux.API {

  /// <summary>
  /// Public wrapper over a Flux.LaserDBPageSettings. It stores no state of its own: every property
  /// reads or writes straight through to the wrapped object, so a change made here is seen by
  /// anything else holding that object.
  /// </summary>
  public class LaserDBPageSettings {
    /// <summary>
    /// Set once by the constructor and never replaced. It is non-null when the wrapper comes from
    /// Wrap, but the constructor does not check, and a null here makes every member throw
    /// NullReferenceException.
    /// </summary>
    internal readonly Flux.LaserDBPageSettings Q;
    protected internal LaserDBPageSettings(Flux.LaserDBPageSettings q) { Q = q; }
    /// <summary>
    /// A null internal object maps to a null wrapper rather than a wrapper around null. Each call
    /// builds a fresh wrapper, so two wrappers of one object are different references; that is why
    /// Equals and GetHashCode go to Q.
    /// </summary>
    internal static LaserDBPageSettings Wrap(Flux.LaserDBPageSettings q) => q != null ? new LaserDBPageSettings(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    /// <summary>
    /// Two wrappers are equal when their wrapped objects are equal by Q.Equals. The type pattern
    /// also matches subclasses.
    /// </summary>
    public override bool Equals(object obj) =>
      obj is LaserDBPageSettings a && a.Q.Equals(Q);
    public bool ApproachOverCenter { get => Q.ApproachOverCenter; set => Q.ApproachOverCenter = value; }
    /// <summary>
    /// The cast between Flux.API.EChooseCCBy and Flux.Sheaf.EChooseCCBy keeps only the underlying
    /// integer. The members of both enums must therefore keep matching numeric values, or a setting
    /// silently maps to a different member.
    /// </summary>
    public EChooseCCBy ChooseCCBy { get => (Flux.API.EChooseCCBy)Q.ChooseCCBy; set => Q.ChooseCCBy = (Flux.Sheaf.EChooseCCBy)value; }
    public bool CornerDwell { get => Q.CornerDwell;  set => Q.CornerDwell = value; }
    public float CornerDwellTime { get => Q.CornerDwellTime;  set => Q.CornerDwellTime = value; }
    public bool InnerCCW { get => Q.InnerCCW; set => Q.InnerCCW = value; }
    public ELaserProcessSeq LaserProcessSeq { get => (Flux.API.ELaserProcessSeq)Q.LaserProcessSeq; set => Q.LaserProcessSeq = (Flux.Sheaf.ELaserProcessSeq)value;}
    public float MaxHeadDownTraverseDist { get => Q.MaxHeadDownTraverseDist;  set => Q.MaxHeadDownTraverseDist = value; }
    public EPierce OpenContourPierce { get => (Flux.API.EPierce)Q.OpenContourPierce;  set => Q.OpenContourPierce = (Flux.EPierce)value; }
    public bool OuterCCW { get => Q.OuterCCW; set => Q.OuterCCW = value; }
    public float PartGap { get => Q.PartGap;  set => Q.PartGap = value; }
    public float ScrapGridAppLength { get => Q.ScrapGridAppLength;  set => Q.ScrapGridAppLength = value; }
    public float StitchCutDist { get => Q.StitchCutDist;  set => Q.StitchCutDist = value; }
    public float WirejointWidth { get => Q.WirejointWidth;  set => Q.WirejointWidth = value; }

  }

  /// <summary>
  /// Pass-through wrapper over a Flux.LaserConditionSettings, built the same way as
  /// LaserDBPageSettings. Scalar properties read and write the wrapped object directly, and enum
  /// properties convert by underlying integer value.
  /// </summary>
  public class LaserConditionSettings {
    internal readonly Flux.LaserConditionSettings Q;
    protected internal LaserConditionSettings(Flux.LaserConditionSettings q) { Q = q; }
    /// <summary>
    /// A null input returns null, and each call allocates a new wrapper around the same object.
    /// </summary>
    internal static LaserConditionSettings Wrap(Flux.LaserConditionSettings q) => q != null ? new LaserConditionSettings(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is LaserConditionSettings a && a.Q.Equals(Q);
    public float AppAngle { get => Q.AppAngle; set  => Q.AppAngle = value; }
    public float AppLength { get => Q.AppLength; set  => Q.AppLength = value; }
    public float AppRadius { get => Q.AppRadius; set  => Q.AppRadius = value; }
    /// <summary>
    /// Converts each element by integer value between the Flux.API and Flux.Sheaf enum types.
    /// </summary>
    public EAppType[] ApproachTypes { 
      // The getter builds a new array on every read, so writing into the returned array does not
      // change the settings; assign a whole array to change them. LINQ Select throws
      // ArgumentNullException if the stored array is null.
      get => Q.ApproachTypes.Select(a=>(EAppType)a).ToArray(); 
      // The setter stores a newly built array, so later edits to the caller's array are not seen.
      // Passing null throws ArgumentNullException from Select.
      set => Q.ApproachTypes = value.Select(a=>(Sheaf.EAppType)a).ToArray(); 
    }
    public ECornerDetours CornerDetours { get => (Flux.API.ECornerDetours)Q.CornerDetours;  set => Q.CornerDetours = (Flux.Sheaf.ECornerDetours)value; }
    /// <summary>
    /// The getter wraps the stored range in a new DRange on each read. The setter stores the range
    /// held inside the given DRange.
    /// </summary>
    public DRange CornerLoopingRadius { get => new DRange(Q.CornerLoopingRadius);  set => Q.CornerLoopingRadius = value.Q;  }
    public DRange CornerRoundingRadius { get => new DRange(Q.CornerRoundingRadius);  set => Q.CornerRoundingRadius = value.Q; }
    public bool DwellAfterApproach { get => Q.DwellAfterApproach; set  => Q.DwellAfterApproach = value; }
    public float EscAngle { get => Q.EscAngle; set  => Q.EscAngle = value; }
    public float EscLength { get => Q.EscLength; set  => Q.EscLength = value; }
    public float EscRadius { get => Q.EscRadius; set  => Q.EscRadius = value; }
    public float MinDistFromAppBaseToCorner { get => Q.MinDistFromAppBaseToCorner;  set => Q.MinDistFromAppBaseToCorner = value; }
    public float NoCornerProcAngle { get => Q.NoCornerProcAngle;  set => Q.NoCornerProcAngle = value; }
    public float NoPierceZone { get => Q.NoPierceZone;  set => Q.NoPierceZone = value; }
    /// <summary>
    /// Converts between Flux.API.EPierce and Flux.EPierce, which is the same pairing used by
    /// PointCut.Pierce and OpenContourPierce.
    /// </summary>
    public EPierce Pierce { get => (Flux.API.EPierce)Q.Pierce;  set => Q.Pierce = (Flux.EPierce)value; }
    public float PreCutLength { get => Q.PreCutLength; set  => Q.PreCutLength = value; }
    public float ReducedApp { get => Q.ReducedApp; set  => Q.ReducedApp = value; }
  }

  /// <summary>
  /// Root of the cut-step wrapper hierarchy. Each level keeps its own typed reference to the same
  /// internal object (Q here, Q2 in LaserStep, Q3, Q4, Q5 further down), so a subclass can call
  /// members of its own level without casting.
  /// </summary>
  public class CutStep {
    internal readonly Flux.CutStep Q;
    protected internal CutStep(Flux.CutStep q) { Q = q; }
    /// <summary>
    /// Picks the most derived wrapper for the runtime type of q, so callers receive a LaserText or
    /// PointCut rather than a bare CutStep.
    /// </summary>
    internal static CutStep Wrap(Flux.CutStep q) {
      if(q == null) return null;
      // Any Flux.LaserStep is handed to LaserStep.Wrap, which chooses the concrete subclass.
      if(q is Flux.LaserStep a) return LaserStep.Wrap(a);
      // A CutStep of any other runtime type throws, so a new internal step kind needs a branch
      // here before it can be wrapped.
      throw new Exception("Unmapped type "+q.GetType().FullName);
    }
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is CutStep a && a.Q.Equals(Q);
    /// <summary>
    /// Bound, End, HeadBound and Start each build a new value wrapper on every read.
    /// </summary>
    public Bound2 Bound { get => new Bound2(Q.Bound); }
    public CutConfig Config { get => CutConfig.Wrap(Q.Config); }
    public Point2 End { get => new Point2(Q.End); }
    public Entity2 Entity { get => Entity2.Wrap(Q.Entity); }
    public Bound2 HeadBound { get => new Bound2(Q.HeadBound); }
    public bool IsFullCut { get => Q.IsFullCut; }
    public bool IsMarking { get => Q.IsMarking; }
    public bool IsSelected { 
       get => Q.IsSelected;  
       set =>  Q.IsSelected = value;
      }
    public bool IsWirejointed { get => Q.IsWirejointed; }
    public Point2 Start { get => new Point2(Q.Start); }

    /// <summary>
    /// The transform is optional; when null, null is passed to the internal call.
    /// </summary>
    public bool Crossing(Bound2 b, Matrix2 xfm=null) =>
      Q.Crossing(b.Q, xfm!=null ? xfm.Q : null); 
    public double DistTo(Point2 pt)  =>
      Q.DistTo(pt.Q); 
    /// <summary>
    /// The result of the internal Flip is returned unchanged.
    /// </summary>
    public bool Flip(bool really)  =>
      Q.Flip(really); 
    /// <summary>
    /// Like Crossing, a null xfm passes null through.
    /// </summary>
    public Bound2 GetBound(Matrix2 xfm) =>
      new Bound2(Q.GetBound(xfm!=null?xfm.Q:null)); 

  }

  /// <summary>
  /// Wrapper level for Flux.LaserStep.
  /// </summary>
  public class LaserStep : CutStep {
    /// <summary>
    /// Holds the same object as the base Q, typed as Flux.LaserStep.
    /// </summary>
    internal readonly Flux.LaserStep Q2;
    protected internal LaserStep(Flux.LaserStep q) : base(q) { Q2 = q; }
    /// <summary>
    /// Dispatches to the concrete wrapper by runtime type; a Flux.LaserStep of any other type
    /// throws.
    /// </summary>
    internal static LaserStep Wrap(Flux.LaserStep q) {
      if(q == null) return null;
      if(q is Flux.LaserPathCut a) return LaserPathCut.Wrap(a);
      if(q is Flux.PointCut b) return PointCut.Wrap(b);
      if(q is Flux.LaserText c) return LaserText.Wrap(c);
      throw new Exception("Unmapped type "+q.GetType().FullName);
    }
    public override string ToString() => Q2.ToString();
    public override int GetHashCode() => Q2.GetHashCode();
    /// <summary>
    /// Compares the base Q, which is the same object as Q2, so the result matches a comparison on
    /// Q2.
    /// </summary>
    public override bool Equals(object obj) =>
      obj is LaserStep a && a.Q.Equals(Q);
  }

  /// <summary>
  /// Wrapper for a text step; Q3 is the same object as Q and Q2, typed as Flux.LaserText.
  /// </summary>
  public class LaserText : LaserStep {
    internal readonly Flux.LaserText Q3;
    protected internal LaserText(Flux.LaserText q) : base(q) { Q3 = q; }
    internal static LaserText Wrap(Flux.LaserText q) => q != null ? new LaserText(q) : null;
    public override string ToString() => Q3.ToString();
    public override int GetHashCode() => Q3.GetHashCode();
    public override bool Equals(object obj) =>
      obj is LaserText a && a.Q.Equals(Q);
  
    public double Angle {
      get => Q3.Angle; 
      set => Q3.Angle = value;
    }
    /// <summary>
    /// Read-only, unlike Text, which can be set.
    /// </summary>
    public string CleanedText { get => Q3.CleanedText; }
    public float FontHeight {
      get => Q3.FontHeight; 
      set => Q3.FontHeight = value;
    }
    public Point2 Position {
      get => new Point2(Q3.Position); 
      // Stores the point held inside the given Point2 wrapper.
      set => Q3.Position = value.Q;
    }
    /// <summary>
    /// Size is read-only and re-wrapped on every read.
    /// </summary>
    public Size2 Size { get => new Size2(Q3.Size); }
    public string Text {
      get => Q3.Text; 
      set => Q3.Text = value;
    }
  }

  /// <summary>
  /// Wrapper for a point step; Q3 is the same object as Q and Q2, typed as Flux.PointCut.
  /// </summary>
  public class PointCut : LaserStep {
    internal readonly Flux.PointCut Q3;
    protected internal PointCut(Flux.PointCut q) : base(q) { Q3 = q; }
    internal static PointCut Wrap(Flux.PointCut q) => q != null ? new PointCut(q) : null;
    public override string ToString() => Q3.ToString();
    public override int GetHashCode() => Q3.GetHashCode();
    public override bool Equals(object obj) =>
      obj is PointCut a && a.Q.Equals(Q);
    public EPierce Pierce {
      // Converts by integer value between Flux.EPierce and Flux.API.EPierce.
      get => (Flux.API.EPierce)Q3.Pierce; 
      set => Q3.Pierce = (Flux.EPierce)value;
    }
  }

  /// <summary>
  /// Fourth wrapper level. Q4 holds the same object as the fields above it, typed as
  /// Flux.StitchCut.
  /// </summary>
  public class StitchCut : LaserPathCut {
    internal readonly Flux.StitchCut Q4;
    protected internal StitchCut(Flux.StitchCut q) : base(q) { Q4 = q; }
    /// <summary>
    /// A null input returns null; otherwise a new StitchCut wrapper.
    /// </summary>
    internal static StitchCut Wrap(Flux.StitchCut q) => q != null ? new StitchCut(q) : null;
    public override string ToString() => Q4.ToString();
    public override int GetHashCode() => Q4.GetHashCode();
    public override bool Equals(object obj) =>
      obj is StitchCut a && a.Q.Equals(Q);
  }

  /// <summary>
  /// Fifth wrapper level under TraceCut. Q5 holds the same object as the fields above it, typed as
  /// Flux.MacroCut.
  /// </summary>
  public class MacroCut : TraceCut {
    internal readonly Flux.MacroCut Q5;
    protected internal MacroCut(Flux.MacroCut q) : base(q) { Q5 = q; }
    internal static MacroCut Wrap(Flux.MacroCut q) => q != null ? new MacroCut(q) : null;
    public override string ToString() => Q5.ToString();
    public override int GetHashCode() => Q5.GetHashCode();
    public override bool Equals(object obj) =>
      obj is MacroCut a && a.Q.Equals(Q);
  }

  /// <summary>
  /// Read-only view of one plane produced by the unfolder. Each collection property builds new
  /// wrapper objects on every read.
  /// </summary>
  public class DLDPlane {
    internal readonly Flux.DLDUnfolder.DLDPlane Q;
    protected internal DLDPlane(Flux.DLDUnfolder.DLDPlane q) { Q = q; }
    /// <summary>
    /// Used by DLDUnfolder.Planes to wrap each plane; a null input returns null.
    /// </summary>
    internal static DLDPlane Wrap(Flux.DLDUnfolder.DLDPlane q) => q != null ? new DLDPlane(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is DLDPlane a && a.Q.Equals(Q);
  
    /// <summary>Name of this plane</summary>
    public string Name { get => Q.Name; }
    /// <summary>Prepared Pline of this plane.  Index = B3Part.Sheet_XXX enum</summary>
    public List<Pline>[] Planes { get => Q.Planes.Select(a=>a.Select(Pline.Wrap).ToList()).ToArray(); }
    /// <summary> True if group plane </summary>
    public bool IsGroupPlane { get => Q.IsGroupPlane; }
    /// <summary> True if root plane </summary>
    public bool IsRootPlane { get => Q.IsRootPlane; }
    /// <summary> Array of Entity2.UID real UIDs of B3Helidxs in this plane
    /// Note, could still have duplicates!  Edge case </summary>
    public int[] UIDs { get => Q.UIDs; }
  }

  /// <summary>
  /// Wraps a Flux.DLDUnfolder. It can be built directly from a Model3, then Process is called, and
  /// the result is read through Flexes and Planes.
  /// </summary>
  public class DLDUnfolder {
    internal readonly Flux.DLDUnfolder Q;
    protected internal DLDUnfolder(Flux.DLDUnfolder q) { Q = q; }
    /// <summary>
    /// A null input returns null.
    /// </summary>
    internal static DLDUnfolder Wrap(Flux.DLDUnfolder q) => q != null ? new DLDUnfolder(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is DLDUnfolder a && a.Q.Equals(Q);

    /// <summary> Unfolder for conventional B3 model </summary>
    public DLDUnfolder(Model3 model, double e=0.01, bool simplifyGraphics=true) {
      // A null model is passed on as null. The values for e and simplifyGraphics go to the
      // internal unfolder unchanged, with 0.01 and true as the defaults.
      Q = new Flux.DLDUnfolder(model!=null ? model.Q : null, e, simplifyGraphics);
    }

    /// <summary>DLDFlexes after unfolding</summary>
    public List<DLDFlex> Flexes { get => Q.Flexes.Select(DLDFlex.Wrap).ToList(); }
    /// <summary>Generated planes </summary>
    public IEnumerable<DLDPlane> Planes { get => Q.Planes.Select(DLDPlane.Wrap); }

    /// <summary> Get bump ID from a uniqueID and the bend number of the containing DLD</summary>
    public static int GetBumpID(int uid, int stepNo) => Flux.DLDUnfolder.GetBumpID(uid, stepNo);
    /// <summary>Do axial all-in-one</summary>
    public EResult Process() {
      // The internal result is cast by integer value to Flux.API.EResult, so the two enums must
      // keep matching member values.
      return (Flux.API.EResult)Q.Process();
    }
  }


  /// <summary>
  /// Wraps a Flux.FoldOp. Deduction, Flexes and Radius are read-only; IsSkipped and SeqNo can be
  /// written through.
  /// </summary>
  public class FoldOp {
    internal readonly Flux.FoldOp Q;
    protected internal FoldOp(Flux.FoldOp q) { Q = q; }
    /// <summary>
    /// A null input returns null.
    /// </summary>
    internal static FoldOp Wrap(Flux.FoldOp q) => q != null ? new FoldOp(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is FoldOp a && a.Q.Equals(Q);
    
    /// <summary> How far in effective dist plate tips get driven tip to tip during the bend </summary>
    public double Deduction { get => Q.Deduction; }
    /// <summary> Flexes that are bent </summary>
    public E3Flex[] Flexes { get => Q.Flexes.Select(E3Flex.Wrap).ToArray(); }
    /// <summary> True if this FoldOp is to be skipped </summary>
    public bool IsSkipped { 
      // Reads and writes the flag on the wrapped FoldOp directly.
      get => Q.IsSkipped; 
      set => Q.IsSkipped = value;
    }
    /// <summary> User visible name for this FoldOp </summary>
    public string Name { get => ((FSimStage)Q).Name; }
    /// <summary> CLR on %radius </summary>
    public double Radius { get => Q.Radius; }
    /// <summary> Sequence # of the bend.  Must be set during Import and not touched thereafter</summary>
    public int SeqNo {
      // Writes go straight to the wrapped FoldOp.
      get => Q.SeqNo; 
      set => Q.SeqNo = value;
    }
    /// <summary>Fold sequence</summary>
    public IList<FoldStep> Steps { get => ((FSimStage)Q).Steps.Select(FoldStep.Wrap).ToList(); }
  }

  /// <summary>
  /// Wraps a Flux.Internal.FoldStep. Phase is the only writable member.
  /// </summary>
  public class FoldStep {
    internal readonly Flux.Internal.FoldStep Q;
    protected internal FoldStep(Flux.Internal.FoldStep q) { Q = q; }
    /// <summary>
    /// Used by FoldOp.Steps to wrap each step; a null input returns null.
    /// </summary>
    internal static FoldStep Wrap(Flux.Internal.FoldStep q) => q != null ? new FoldStep(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is FoldStep a && a.Q.Equals(Q);
  
    public bool GripperFixed { get => Q.GripperFixed; }
    public bool GripperTracksHub { get => Q.GripperTracksHub; }
    public float Duration { get => Q.Duration; }
    public EFPhase Phase { 
      get => (Flux.API.EFPhase)Q.Phase; 
      // Converts by integer value from Flux.API.EFPhase to Flux.EFPhase.
      set =>  Q.Phase = (Flux.EFPhase)value;
    }
  }

  /// <summary>
  /// Read-only view of the KB40 load results on a Flux.FLoadStage.
  /// </summary>
  public class FLoadStage {
    internal readonly Flux.FLoadStage Q;
    protected internal FLoadStage(Flux.FLoadStage q) { Q = q; }
    /// <summary>
    /// A null input returns null.
    /// </summary>
    internal static FLoadStage Wrap(Flux.FLoadStage q) => q != null ? new FLoadStage(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is FLoadStage a && a.Q.Equals(Q);

    /// <summary> True if B3 lock is set "Flipped", ie no height was known.  Therefore the B3 model was flipped
    /// top to bottom and turned to an arbitrary heading.  </summary>
    public bool KB40Flipped { get => Q.KB40Flipped; }
    /// <summary> Heading that was applied to all KB40 Stacks, assuming KB40StackTheta is in AngleTheta </summary>
    public double KB40StackTheta { get => Q.KB40StackTheta; }
  }

  /// <summary>
  /// Wraps a Flux.FoldTech.KB40Memo. All members are read-only except OutputXML, and the two Save
  /// methods write diagnostic files.
  /// </summary>
  public class KB40Memo {
    internal readonly Flux.FoldTech.KB40Memo Q;
    protected internal KB40Memo(Flux.FoldTech.KB40Memo q) { Q = q; }
    /// <summary>
    /// Used by FPartCentering.KB40Stacks for each element; a null input returns null.
    /// </summary>
    internal static KB40Memo Wrap(Flux.FoldTech.KB40Memo q) => q != null ? new KB40Memo(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is KB40Memo a && a.Q.Equals(Q);
    
    /// <summary> Additional magnet stack rotation that the brake will apply
    /// to simulate boost -- probably 90* or 0* </summary>
    public double BoostTheta { get => Q.BoostTheta; }
    /// <summary> True if brake could not apply a mathematical solution and this alighment is junk </summary>
    public bool Error { get => Q.Error; }
    /// <summary> True if this was computed as an upside-down solution </summary>
    public bool Flipped { get => Q.Flipped; }
    /// <summary> (Read/Write) Set >1 to cause individual ComputeWD's to output a .geo files each </summary>
    public int OutputXML { 
      // Reads and writes the setting on the wrapped memo directly.
      get => Q.OutputXML; 
      set => Q.OutputXML = value;
    }
    /// <summary> Stack rotation applied to this boost.  Defaults to SM.AngleTheta </summary>
    public double StackTheta { get => Q.StackTheta; }
    /// <summary> Aggregate solution state </summary>
    public EState State { get => (Flux.API.EState)Q.State; }
    /// <summary> Diagnostics save head geometry as .geo file </summary>
    public void SaveHeadGEO(string filename) => Q.SaveHeadGEO(filename);
    /// <summary> Diagnostics save part geometry as .geo file </summary>
    public void SavePartGEO(string filename) => Q.SavePartGEO(filename);
  }

  /// <summary>
  /// Exposes the KB40 stacks of a Flux.FPartCentering as wrappers.
  /// </summary>
  public class FPartCentering {
    internal readonly Flux.FPartCentering Q;
    protected internal FPartCentering(Flux.FPartCentering q) { Q = q; }
    internal static FPartCentering Wrap(Flux.FPartCentering q) => q != null ? new FPartCentering(q) : null;
    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) =>
      obj is FPartCentering a && a.Q.Equals(Q);
    /// <summary>
    /// The Select is lazy: each enumeration wraps the internal elements again, yielding new
    /// KB40Memo objects, and it reflects the current contents of Q.KB40Stacks.
    /// </summary>
    public IEnumerable<KB40Memo> KB40Stacks { get => Q.KB40Stacks.Select(KB40Memo.Wrap); }
  }

  /// <summary>
  /// Immutable value wrapper around a Flux.Point2. A default(Point2) holds a default Flux.Point2,
  /// not Nil.
  /// </summary>
  public readonly struct Point2 {
    internal readonly Flux.Point2 Q;
    internal Point2(Flux.Point2 q) { Q = q; }
    public override string ToString() => Q.ToString();
    public Point2(double x, double y) {
      Q = new Flux.Point2(x, y);
    }
    public Point2(string s) {
      Q = new Flux.Point2(s);
    }
    /// <summary>
    /// Nil and Zero are separate values; IsNil and IsValid test only for Nil.
    /// </summary>
    public static Point2 Nil => new Point2(Flux.Point2.Nil);
    public double X { get {return Q.X;}}
    public double Y { get {return Q.Y;}}
    public static Point2 Zero => new Point2(Flux.Point2.Zero);

    // ---------------- Class Methods  ------------------------
    public bool IsNil { get {return Q.IsNil;}}
    /// <summary>
    /// Always the opposite of IsNil.
    /// </summary>
    public bool IsValid() => !Q.IsNil;
    /// <summary>
    /// Delegates the comparison to Flux.Point2.EQ. The struct does not override Equals, so == and
    /// Equals do not go through this method.
    /// </summary>
    public bool EQ(Point2 b) => Q.EQ(b.Q);
    public override int GetHashCode() => Q.GetHashCode();

    // ---------------- Operators ------------------------

    public static Point2 operator+ (Point2 p, Vector2 v) {
        // Point plus vector gives a point.
        return new Point2(p.Q + v.Q); }
    public static Point2 operator* (Point2 p, double f) {
        // Scales the coordinates by f through the internal operator.
        return new Point2(p.Q * f); }
    public static Point2 operator- (Point2 p, Vector2 v) {
        return new Point2(p.Q - v.Q); }
    public static Vector2 operator- (Point2 p1, Point2 p2) {
        // Subtracting two points gives the vector between them, for example (5,2) - (1,1) = (4,1).
        return new Vector2(p1.Q - p2.Q); }
  }

  /// <summary>
  /// Float-precision 2D point wrapper. Its constructor takes doubles and passes them to
  /// Flux.Point2f, and X and Y return floats.
  /// </summary>
  public struct Point2f {
    internal readonly Flux.Point2f Q;
    internal Point2f(Flux.Point2f q) { Q = q; }
    public override string ToString() => Q.ToString();
    public Point2f(double x, double y) {
      Q = new Flux.Point2f(x, y);
    }
    public float X { get {return Q.X;}}
    public float Y { get {return Q.Y;}}
    // --------------- Instance Methods ------------------
    public bool EQ(Point2f b) => Q.EQ(b.Q);
  }

  /// <summary>
  /// Immutable value wrapper around a Flux.Vector2. Each operator applies the internal operator and
  /// wraps the result in a new Vector2.
  /// </summary>
  public readonly struct Vector2 {
    internal readonly Flux.Vector2 Q;
    internal Vector2(Flux.Vector2 q) { Q = q; }
    public override string ToString() => Q.ToString();
    public Vector2(double x, double y) {
      Q = new Flux.Vector2(x, y);
    }
    public Vector2(string value) {
      // Parses the string through the internal Flux.Vector2 constructor.
      Q = new Flux.Vector2(value);
    }
    public static Vector2 Nil => new Vector2(Flux.Vector2.Nil);
    public double X { get {return Q.X;}}
    public static Vector2 XAxis => new Vector2(Flux.Vector2.XAxis);
    public double Y { get {return Q.Y;}}
    public static Vector2 YAxis => new Vector2(Flux.Vector2.YAxis);
    public static Vector2 Zero => new Vector2(Flux.Vector2.Zero);
    public override int GetHashCode() => Q.GetHashCode();
    /// <summary>
    /// Builds the vector from angle using Flux.Vector2.UnitVec.
    /// </summary>
    public static Vector2 UnitVec(double angle) => new Vector2(Flux.Vector2.UnitVec(angle));

    // ---------------- Operators ------------------------

    public static Vector2 operator+ (Vector2 v1, Vector2 v2) {
        return new Vector2(v1.Q + v2.Q); }
    public static Vector2 operator* (Vector2 v, double factor) {
        return new Vector2(v.Q * factor); }
    public static Vector2 operator/ (Vector2 v, double factor) {
        // Division goes through the internal operator; a factor of zero behaves however
        // Flux.Vector2 division does.
        return new Vector2(v.Q / factor); }
    public static Vector2 operator- (Vector2 v1, Vector2 v2) {
        return new Vector2(v1.Q - v2.Q); }
  }

  /// <summary>
  /// Immutable value wrapper around a Flux.Point3, built the same way as Point2.
  /// </summary>
  public readonly struct Point3 {
    internal readonly Flux.Point3 Q;
    internal Point3(Flux.Point3 q) { Q = q; }
    public override string ToString() => Q.ToString();
    public Point3(double x, double y, double z) {
      Q = new Flux.Point3(x, y, z);
    }
    public Point3(string value) {
      Q = new Flux.Point3(value);
    }

    /// <summary>
    /// Nil and Zero are separate values; IsNil tests only for Nil.
    /// </summary>
    public static Point3 Nil => new Point3(Flux.Point3.Nil);
    public double X { get {return Q.X;}}
    public double Y { get {return Q.Y;}}
    public double Z { get {return Q.Z;}}
    public static Point3 Zero => new Point3(Flux.Point3.Zero);

  //---------------- Static Methods -----------------------
    public bool IsNil { get { return Q.IsNil; }}
    public static Point3 Along(Point3 a, Point3 b, double lie) { 
        // Delegates to Flux.Point3.Along with the same arguments.
        return new Point3(Flux.Point3.Along(a.Q, b.Q, lie)); }
  //---------------- Instance Methods ---------------------
    public override int GetHashCode() => Q.GetHashCode();
  //---------------- Operators ------------------------
    public static Point3 operator+ (Point3 p, Vector3 v) {
        return new Point3(p.Q + v.Q); }
    public static Point3 operator+ (Point3 p, Point3 v) {
        // Unlike Point2, Point3 also supports adding two points, which gives a point.
        return new Point3(p.Q + v.Q); }
    public static Point3 operator* (Point3 p, double scale) {
        return new Point3(p.Q * scale); }
    public static Point3 operator- (Point3 p, Vector3 v) {
        return new Point3(p.Q - v.Q); }
    public static Vector3 operator- (Point3 p1, Point3 p2) {
        // Subtracting two points gives a Vector3, for example (3,3,3) - (1,2,3) = (2,1,0).
        return new Vector3(p1.Q - p2.Q); }
  }

  /// <summary>
  /// Float-precision 3D point wrapper that can be built from doubles or a string, with float
  /// getters.
  /// </summary>
  public readonly struct Point3f {
    internal readonly Flux.Point3f Q;
    internal Point3f(Flux.Point3f q) { Q = q; }
    public override string ToString() => Q.ToString();
    public Point3f(double x, double y, double z) {
      Q = new Flux.Point3f(x, y, z);
    }
    public Point3f(string s) {
      Q = new Flux.Point3f(s);
    }
    public float X { get {return Q.X;}}
    public float Y { get {return Q.Y;}}
    public float Z { get {return Q.Z;}}
  }

  /// <summary>
  /// Wraps a Flux.Vector3f. It can only be built from a string or, inside the assembly, from an
  /// internal value, and it exposes no components.
  /// </summary>
  public struct Vector3f {
    internal readonly Flux.Vector3f Q;
    internal Vector3f(Flux.Vector3f q) { Q = q; }
    public override string ToString() => Q.ToString();
    public Vector3f(string s) {
      Q = new Flux.Vector3f(s);
    }
  }

}
