/*
 * Wraps an internal Flux.CutConfig, which holds material name, thickness, machine, film and
 * surface treatment, and forwards every property and method to it. Enum values are cast between
 * the API and internal enum types by numeric value, so both enums must keep matching members. Wrap
 * turns null into null. Equality and hashing defer to the wrapped object, so two wrappers of equal
 * configs compare equal.
 */
namespace Flux.API
{
  public class CutConfig
  {
    internal readonly Flux.CutConfig Q;

    /// <summary>
    /// Builds the config from a laser database page's material fields, then sets that exact page
    /// when the page wraps one; otherwise LaserPage is left as the internal constructor set it.
    /// </summary>
    public CutConfig(CutMachine machine, LaserDBPage page) : this(new Flux.CutConfig(page.MatrlName, page.Thickness, machine.Q2, (Flux.Sheaf.EFilm)page.Film, (Flux.Sheaf.ETreatment)page.SurfaceTreatment))
    {
      if (page.Q != null)
        Q.LaserPage = page.Q;
    }

    [Rep(6211)] public LaserDBPage LaserPage
    {
      get => new LaserDBPage(Q.LaserPage);
      // value must not be null, because its Q is read directly.
      set => Q.LaserPage = value.Q;
    }

    protected internal CutConfig(Flux.CutConfig q) => Q = q;

    /// <summary>
    /// Used by getters so that a missing internal config comes back as null rather than as an empty
    /// wrapper.
    /// </summary>
    internal static CutConfig Wrap(Flux.CutConfig q) => q == null ? null : new CutConfig(q);

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is CutConfig q && q.Q.Equals(Q);

    /// <summary>
    /// Unlike the page-based constructor, machine may be null here and is passed on as null.
    /// </summary>
    public CutConfig(string matlName, double thickness, CutMachine machine, EFilm surfaceFilm, ETreatment surfaceTreatment) =>
      Q = new Flux.CutConfig(matlName, thickness, machine?.Q2, (Flux.Sheaf.EFilm)surfaceFilm, (Flux.Sheaf.ETreatment)surfaceTreatment);

    public EFilm Film
    {
      get => (Flux.API.EFilm)Q.Film;
      set => Q.Film = (Flux.Sheaf.EFilm)value;
    }
    public string FullMatrlDescription => Q.FullMatrlDescription;
    public CutMachine Machine
    {
      get => CutMachine.Wrap(Q.Machine);
      // Assigning null clears the internal machine instead of throwing.
      set => Q.Machine = value?.Q2;
    }
    public Material Material => Flux.API.Material.Wrap(Q.Material);
    public string MaterialName
    {
      get => Q.MaterialName;
      set => Q.MaterialName = value;
    }
    public EMicrojointType MicrojointType => (Flux.API.EMicrojointType)Q.MicrojointType;
    public int MissingLaserPageId => Q.MissingLaserPageId;
    public float ReqSpaceAroundAppPath => Q.ReqSpaceAroundAppPath;
    public LaserCAMSettings SettingsLaserCAM => LaserCAMSettings.Wrap(Q.SettingsLaserCAM);
    public float StdAppLength => Q.StdAppLength;
    public ETreatment SurfaceTreatment
    {
      get => (Flux.API.ETreatment)Q.SurfaceTreatment;
      set => Q.SurfaceTreatment = (Flux.Sheaf.ETreatment)value;
    }
    public double Thickness
    {
      get => Q.Thickness;
      set => Q.Thickness = value;
    }
    public EVaporization Vaporize => (Flux.API.EVaporization)Q.Vaporize;

    public CutConfig Clone() => Wrap(Q.Clone());
    /// <summary>
    /// A null info is passed on as null to the internal check.
    /// </summary>
    public bool IsPartMaterialOK(PartInfo info) => Q.IsPartMaterialOK(info?.Q);
    public bool IsResourceMissing(bool outputMessages) => Q.IsResourceMissing(outputMessages);
    public bool IsSubtreeValid(string path) => Q.IsSubtreeValid(path);
  }
}
