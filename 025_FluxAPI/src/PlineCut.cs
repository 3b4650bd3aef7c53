/*
 * Wraps a polyline trace cut and converts positions between two numberings. The API counts lie and
 * TraceNode from the start of TD0.AppProfile, while the internal cut counts them from its end.
 * Each conversion adds or subtracts AppSegmentCount, so a CCChange or CornerData read here must be
 * converted back through the same PlineCut before it is passed in.
 */
namespace Flux.API
{
  public class PlineCut : TraceCut
  {
    internal readonly Flux.PlineCut Q5;

    /// <summary>
    /// This is the offset between API and internal positions, and it is 0 without an AppProfile.
    /// For example, with 2 segments an API lie of 3.5 is internal lie 1.5.
    /// </summary>
    public int AppSegmentCount => Q5.TD0.AppProfile?.Count ?? 0;

    public IEnumerable<CCChange> CCChanges => Q5.CCChanges.Select(a => new CCChange(this, a));
    public void AddCCChange(CCChange ccc) => Q5.AddCCChange(ccc.ToFx(this));

    public IEnumerable<CornerData> Corners => Q5.Corners.Select(a => new CornerData(this, a));
    /// <summary>
    /// Converts cd to internal numbering and stores it as an override built with the cut's
    /// settings.
    /// </summary>
    public void OverrideCornerTreatment(CornerData cd) => Q5.AddCornerData(new Flux.CornerTreatmentOverride(cd.ToFx(this), Q5.Settings));

    /// <summary>
    /// With AppSegmentCount 2, lie 1.2 becomes -0.8 and returns the cut's base CCId. Lie 3.0
    /// becomes 1.0 and is looked up internally.
    /// </summary>
    public int GetCCAt(double lie)
    {
      lie -= AppSegmentCount;
      return lie < 0 ? Q5.CCId : Q5.GetCCAt(lie);
    }

    public bool IsCornerTreatmentOverriden(int node) => Q5.IsCornerTreatmentOverriden(node);
    public void RemoveCCChanges(double lie)
    {
      // Shifts to internal numbering and narrows to float before removing the change at that
      // position.
      lie -= AppSegmentCount;
      Q5.RemoveCCChange((float)lie);
    }

    public bool RemoveCornerTreatmentOverride(int node) => Q5.RemoveCornerOverride(node);

    protected internal PlineCut(Flux.PlineCut q) : base(q) => Q5 = q;

    internal static new PlineCut Wrap(Flux.PlineCut q) => q == null ? null : new PlineCut(q);

    public override string ToString() => Q5.ToString();
    public override int GetHashCode() => Q5.GetHashCode();
    public override bool Equals(object obj) => obj is PlineCut q && q.Q.Equals(Q);

    /// <summary>
    /// A condition switch at a position along the cut, with Lie in API numbering.
    /// </summary>
    public struct CCChange : IComparable<CCChange>
    {
      public double Lie;
      public int CCId;

      internal CCChange(PlineCut pc, Flux.PlineCut.CCChange C)
      {
        Lie = C.Lie + pc.AppSegmentCount;
        CCId = C.CCId;
      }

      /// <summary>
      /// Lies equal within EQ's tolerance are ordered by CCId, all others by Lie; for example,
      /// (2.0, 5) sorts before (2.0, 7), and both sort after (1.0, 9).
      /// </summary>
      public int CompareTo(CCChange ot) => Lie.EQ(ot.Lie) ? CCId - ot.CCId : Lie < ot.Lie ? -1 : 1; // CCId sort gives preference to later entries for at same lie.
      public bool EQ(CCChange ot) => CCId == ot.CCId && Lie.EQ(ot.Lie);

      /// <summary>
      /// Subtracts the offset that was added on read, so a change read and written back through one
      /// PlineCut keeps its position.
      /// </summary>
      internal Flux.PlineCut.CCChange ToFx(PlineCut pc) => new Flux.PlineCut.CCChange(Lie - pc.AppSegmentCount, CCId);
    }

    // Construction and application of parameters changes tracked through path, such as CC swtichover and corner treatment.
    public struct CornerData
    {
      public ECornerTreatment Treatment;

      public float Param;
      public short Node;
      public short TraceNode;

      /// <summary>
      /// Sets TraceNode to the same value as Node and Param to 0.
      /// </summary>
      public CornerData(int node, ECornerTreatment treatment)
      {
        TraceNode = Node = (short)node;
        Treatment = treatment;
        Param = 0;
      }

      internal CornerData(PlineCut pc, Flux.CornerData cd)
      {
        Treatment = (ECornerTreatment)cd.Treatment;
        Param = cd.Param;
        Node = cd.Node;
        // Only TraceNode is offset by AppSegmentCount; Node is copied unchanged.
        TraceNode = (short)(pc.AppSegmentCount + cd.TraceNode);
      }

      public override string ToString() => $"Node:{Node} Treatment:{Treatment} Param:{Param.ToS(2)}";
      /// <summary>
      /// Reverses the TraceNode offset, and Node, Param and Treatment are written as they are.
      /// </summary>
      internal Flux.CornerData ToFx(PlineCut pc) => new Flux.CornerData { Node = Node, Param = Param, Treatment = (Flux.ECornerTreatment)Treatment, TraceNode = (short)(TraceNode - pc.AppSegmentCount) };
    }
  }
}
