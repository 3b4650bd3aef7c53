/*
 * Wraps one laser database page, the cutting parameters for a material, thickness, film and
 * treatment, together with its laser conditions. Each Rep attribute tags a property with a numeric
 * or EGTag key. Enum properties are cast from the internal enums by numeric value.
 */
namespace Flux.API
{
  public class LaserDBPage
  {
    internal readonly Flux.LaserDBPage Q;

    internal LaserDBPage(Flux.LaserDBPage page) => Q = page;

    internal static LaserDBPage Wrap(Flux.LaserDBPage page) => page == null ? null : new LaserDBPage(page);

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is LaserDBPage q && q.Q.Equals(Q);

    /// <summary>
    /// Wraps every condition of any kind, with null entries staying null.
    /// </summary>
    public LaserCondition[] Conds => Q.Conds.Select(LaserCondition.Wrap).ToArray();
    public int ID => Q.Id;

    [Rep(EGTag.Film)] public EFilm Film => (Flux.API.EFilm)Q.Film;
    [Rep(EGTag.FocalLength)] public float FocalLength => Q.FocalLength;
    [Rep(6206)] public EGasTypes Gas => (Flux.API.EGasTypes)Q.GasType;
    /// <summary>
    /// Kerf width comes from the first condition of cut type Cut, or 0 when the page has none.
    /// </summary>
    [Rep(EGTag.KerfWidth)] public float KerfWidth => Q.GetCCs(Flux.ECut.Cut).FirstOrDefault()?.KerfWidth ?? 0;
    [Rep(651)] public string MatrlName => Q.Material;
    [Rep(6207)] public string Name => Q.PageName;
    [Rep(6208)] public string Nozzle => Q.Lense;
    [Rep(6209)] public ELaserProcessTypes ProcessType => (Flux.API.ELaserProcessTypes)Q.ProcType;
    [Rep(6210)] public string Remarks => Q.Remarks;
    [Rep(EGTag.SurfaceTreatment)] public ETreatment SurfaceTreatment => (Flux.API.ETreatment)Q.SurfaceTreatment;
    [Rep(EGTag.Thickness)] public float Thickness => Q.Thickness;
    public LaserDBPageSettings Settings => new LaserDBPageSettings(new Flux.LaserDBPageSettings(Q));

    /// <summary>
    /// Unlike Conds, returns only conditions of kind Path. The overload below instead asks the
    /// internal page for the conditions of one cut type.
    /// </summary>
    public IEnumerable<LaserCondition> GetCCs() => Q.Conds.Where(a => a.Kind == Flux.LaserCondition.EKind.Path).Select(a => LaserCondition.Wrap(a));
    public IEnumerable<LaserCondition> GetCCs(ECut type) => Q.GetCCs((Flux.ECut)type).Select(a => LaserCondition.Wrap(a));
    public LaserCondition GetPC(EPierce pierce) => LaserCondition.Wrap(Q.GetPC((Flux.EPierce)pierce));
    /// <summary>
    /// cc must not be null; a null internal result comes back as null.
    /// </summary>
    public LaserCondition GetSlowerCC(LaserCondition cc) => LaserCondition.Wrap(Q.GetSlowerCC(cc.Q));
    public void Used() => Q.Used();
  }
}
