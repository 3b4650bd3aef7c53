/*
 * Base wrapper for any internal Flux.IStepCollection, forwarding step queries, wirejoint edits,
 * scrap marking and measurements to Q. Entity arguments are unwrapped with ?. so a null argument
 * is passed through as null. Returned internal steps are rewrapped through CutStep.Wrap or the
 * matching wrapper.
 */
namespace Flux.API
{
  public class IStepCollection
  {
    internal readonly Flux.IStepCollection Q;

    /// <summary>
    /// Picks the most specific wrapper by testing types in order. A FlatTech becomes a CutTech only
    /// when its drawing has an owning part; otherwise the remaining checks apply, ending in a plain
    /// IStepCollection.
    /// </summary>
    internal static IStepCollection Wrap(Flux.IStepCollection tech) =>
      tech is Flux.Layout lay ? new Layout(lay) :
      tech is Flux.FlatArranger arr ? new FlatArranger(arr) :
      tech is FlatTech ft && ft.Dwg.Owner != null ? new CutTech(ft, ft.Dwg.Owner) :
      tech is Flux.CLGroup clg ? new CLGroup(clg) : new IStepCollection(tech);

    public IEnumerable<CutStep> AllSteps => Q.AllSteps.Select(a => CutStep.Wrap(a));

    public virtual IEnumerable<CutStep> GetAllStepsOf(Entity2 ent) => Q.GetAllStepsOf(ent?.Q).Select(a => CutStep.Wrap(a));
    /// <summary>
    /// Returns null when the internal call returns null, otherwise a list of wrapped cuts;
    /// iReduceInstead is passed through unchanged.
    /// </summary>
    public List<PlineCut> IncreaseWirejoints(E2Pline ep, bool iReduceInstead) => Q.IncreaseWirejoints(ep?.Q2, iReduceInstead)?.Select(a => PlineCut.Wrap(a)).ToList();
    /// <summary>
    /// cut is unwrapped through its Q4, and lie is passed on as given.
    /// </summary>
    public void MoveApproach(TraceCut cut, double lie) => Q.MoveApproach(cut?.Q4, lie);
    public void RefreshMarkings() => Q.RefreshMarkings();

    protected internal IStepCollection(Flux.IStepCollection q) => Q = q;

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is IStepCollection q && q.Q.Equals(Q);

    public Bound2 Bound => new Bound2(Q.Bound);
    public CutConfig Config => CutConfig.Wrap(Q.Config);
    [Rep(EGTag.CutLength)] public double CutLength => Q.CutLength;
    public Drawing2 Dwg => Drawing2.Wrap(Q.Dwg);
    public int HitCount => Q.HitCount;

    public int GetPierceCount() => Q.GetPierceCount();
    public bool HasSteps(Entity2 ent) => Q.HasSteps(ent?.Q);
    public bool HasWirejoints(E2Pline ep) => Q.HasWirejoints(ep?.Q2);
    public bool IsScrapped(E2Pline ep) => Q.IsScrapped(ep?.Q2);
    public void RemoveWirejoints(E2Pline ep) => Q.RemoveWirejoints(ep?.Q2);
    /// <summary>
    /// Always passes true as the second argument to the internal Scrap; a null result comes back as
    /// null.
    /// </summary>
    public ScrapCut Scrap(E2Pline e2p) => ScrapCut.Wrap(Q.Scrap(e2p?.Q2, true));
    public void Unscrap(E2Pline e2p) => Q.Unscrap(e2p?.Q2);
  }
}
