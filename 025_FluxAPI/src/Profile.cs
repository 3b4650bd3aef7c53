/*
 * Wraps an inner Flux.Profile held in Q, made from a material name and thickness plus an ordered
 * list of PrSeg segments, with loading and saving done through AuCurl. Segment access wraps each
 * inner segment again on every read, so no wrappers are kept.
 */
using System.Linq;

namespace Flux.API {
  public class Profile {
    protected internal Profile(Flux.Profile q) => Q = q;
    internal readonly Flux.Profile Q;
    internal static Profile Wrap(Flux.Profile q) => q is null ? default : new Profile(q);
    public Profile(string matlname, double thickness) => Q = new Flux.Profile(matlname, thickness);

    public int Base => Q.Base;
    public int Count => Q.Count;
    public double ExtrudeLength { get => Q.ExtrudeLength; set => Q.ExtrudeLength = value; }
    public double KFactor { get => Q.KFactor; set => Q.KFactor = value; }
    public string MatlName { get => Q.MatlName; set => Q.MatlName = value; }
    public Point2 Origin { get => new Point2(Q.Origin); set => Q.Origin = value.Q; }
    public double Radius { get => Q.Radius; set => Q.Radius = value; }
    public double Thickness { get => Q.Thickness; set => Q.Thickness = value; }
    public double UnfoldLength => Q.UnfoldLength;
    public IEnumerable<PrSeg> Segments => Q.Segments.Select(a => new PrSeg(a));
    public Pline Pline => new Pline(Q.Pline);

    public override string ToString() => Q.ToString();
    public override int GetHashCode() => Q.GetHashCode();
    public override bool Equals(object obj) => obj is Profile a && a.Q.Equals(Q);

    /// <summary>
    /// The loaded object is cast to Flux.Profile, so a file holding another type throws
    /// InvalidCastException. A null load gives null through Wrap.
    /// </summary>
    public static Profile Load(string fileName) => Wrap((Flux.Profile)AuCurl.Load(fileName));

    /// <summary>
    /// Appends to Q.Segments directly, whereas InsertSeg and RemoveSegAt go through Profile
    /// methods.
    /// </summary>
    public void AddSeg(PrSeg seg) => Q.Segments.Add(seg.Q);
    public void ComputeSegEnds() => Q.ComputeSegEnds();
    public void Dirty() => Q.Dirty();
    public void InsertSeg(int n, PrSeg seg) => Q.InsertSeg(n, seg?.Q);
    public void RemoveSegAt(int n) => Q.RemoveSegAt(n);
    public bool SimilarTo(Profile prf) => Q.SimilarTo(prf?.Q);

    public Profile Clone() => new Profile(Q.Clone<Flux.Profile>());
    public void Save(string fileName) => AuCurl.Save(Q, fileName, null);
    public Part MakeExtrudeDwg() => new Part(Q.MakeExtrudedDwg());
    /// <summary>
    /// The dictionary is created on first read and stored back into Q, so later reads return the
    /// same dictionary.
    /// </summary>
    public Dictionary<string, string> MiscData => Q.MiscData ?? (Q.MiscData = new Dictionary<string, string>());
    public PrSeg this[int idx] => new PrSeg(Q.Segments[idx]);
  }
}
