namespace Flux;

/// <summary>What LaserAutotooler.DoTooling(ECutAuto) tools of a part's drawing.</summary>
public enum ECutAuto
{
    /// <summary>The stitch cuts: rows of holes cut in one pass (StitchCutterCircles, then StitchCutter).</summary>
    Stitch,
}
