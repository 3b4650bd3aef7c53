/*
 * Wraps a traced cut with its approach settings, pierce settings, traces and start and end
 * positions, forwarding each to the internal Flux.TraceCut in Q4. Wrap maps only PlineCut and
 * MacroCut internals and throws for any other type.
 */
namespace Flux.API
{
  public class TraceCut : LaserPathCut
  {
    internal readonly Flux.TraceCut Q4;

    /// <summary>
    /// Null when the AppProfile is absent or is not a Flux.Pline.
    /// </summary>
    public Pline AppPline => Q4.TD0.AppProfile is Flux.Pline app ? new Pline(app) : null;

    public float AppLength
    {
      get => Q4.Settings.AppLength;
      set => Q4.Settings.AppLength = value;
    }
    public float AppRadius
    {
      get => Q4.Settings.AppRadius;
      set => Q4.Settings.AppRadius = value;
    }
    public float AppAngle
    {
      get => Q4.Settings.AppAngle;
      set => Q4.Settings.AppAngle = value;
    }

    [Obsolete("There can be multiple traces per cut (in the case of bevel cutting). Use Traces property to walk through all traces.")]
    public Pline Trace => Q4.TD0.Profile is Flux.Pline prof ? new Pline(prof) : null;
    public IEnumerable<Pline> Traces => Q4.TracesReal.Select(a => new Pline(a));

    public float WirejointWidth
    {
      // Each read or write builds a new Flux.CutCAMSettings over this cut and goes through its
      // WirejointWidth.
      get => new Flux.CutCAMSettings(Q4).WirejointWidth;
      set => new Flux.CutCAMSettings(Q4).WirejointWidth = value;
    }

    protected internal TraceCut(Flux.TraceCut q) : base(q) => Q4 = q;

    internal static new TraceCut Wrap(Flux.TraceCut q) => q == null ? null :
      q is Flux.PlineCut pc ? PlineCut.Wrap(pc) :
      q is Flux.MacroCut mc ? MacroCut.Wrap(mc) :
      throw new Exception("Unmapped type " + q.GetType().FullName);

    public override string ToString() => Q4.ToString();
    public override int GetHashCode() => Q4.GetHashCode();
    public override bool Equals(object obj) => obj is TraceCut q && q.Q.Equals(Q);

    public Point2 ApproachBase => new Point2(Q4.ApproachBase);
    public bool EndJoint
    {
      get => Q4.EndJoint;
      set => Q4.EndJoint = value;
    }
    /// <summary>
    /// EndLie and StartLie are the internal values, without the AppSegmentCount offset that
    /// PlineCut applies to its own positions.
    /// </summary>
    public float EndLie => Q4.EndLie;

    // Link to pierce definition - part of the laser database.
    public EPierce Pierce
    {
      get => (EPierce)Q4.Pierce;
      set => Q4.Pierce = (Flux.EPierce)value;
    }
    public short PierceDwell
    {
      get => Q4.PierceDwell;
      set => Q4.PierceDwell = value;
    }
    public float StartLie => Q4.StartLie;
  }
}
