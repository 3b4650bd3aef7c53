/*
 * Holds the pattern makers that try to punch each contour and the rules shared by all of them.
 * Gather builds the full-hole and partial-hole maker lists, optionally narrowed by TestFilter.
 * Process screens a contour by the maker's flags before the subclass's DoProcess runs, and
 * DoProcess records each punch through Add.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using Hash = System.Collections.Generic.Dictionary<string, object>;
using static System.Math;

using PATData	= Flux.Internal.PATData;
using PToolUsable	= Flux.Internal.PToolUsable;
using static Flux.Geo;

namespace Flux {
  using PUs	= PunchAutotooler;

public abstract class PatternMaker {
  public static string	TestFilter;
  [Flags]
  protected enum EFlags {
    Default			= 0,
    HoleSlugout		= 0x0001,
    OnlyOuter		= 0x0002,
    SinglePunch		= 0x0004,
  }
  private PATData	mData;
  protected abstract EFlags Flags { get; }
  protected abstract void DoProcess(PATData data);

	public static void Gather(out PatternMaker[] fullHole, out PatternMaker[] partialHole) {
    var full	= new List<PatternMaker> {
      new Internal.PMSinglePunch()
    , new Internal.PMRectSlugoutA()
    , new Internal.PMObroundSlugoutB()
    , new Internal.PMRoundSlugoutA()
    , new Internal.PMSlabSlugout()
    };
    var part	= new List<PatternMaker> {
      new Internal.PMCornerLA()
    , new Internal.PMCornerLB()
    , new Internal.PMRectNotchA()
    , new Internal.PMRectNotchB()
    , new Internal.PMUNotchB()
    , new Internal.PMVNotch()
    , new Internal.PMFilletA()
    , new Internal.PMChamferA()
    , new Internal.PMSemiCircle()
    , new Internal.PMSlabNotch()
    };
    // TestFilter is a comma-separated list of class names, and only makers named in it stay. The
    // lists are walked backwards so that RemoveAt does not skip an entry.
    if (TestFilter != null) {
      var filters	= TestFilter.Split(',');
      for (var i = full.Count - 1; i >= 0; i--) {
        if (!filters.Contains(full[i].GetType().Name))
          full.RemoveAt(i);
      }
      for (var i = part.Count - 1; i >= 0; i--) {
        if (!filters.Contains(part[i].GetType().Name))
          part.RemoveAt(i);
      }
    }
    fullHole	= full.ToArray();
    partialHole	= part.ToArray();
  }
  /// <summary>
  /// Slugout makers skip outer contours, and OnlyOuter makers skip holes. The contour is kept in
  /// mData for Add.
  /// </summary>
  public void Process(PATData data) {
    var flags	= Flags;
    if ((flags & EFlags.HoleSlugout) != 0 && data.Pline.IsOuter)
      return;
    if ((flags & EFlags.OnlyOuter) != 0 && !data.Pline.IsOuter)
      return;
    DoProcess(mData	= data);
  }
  /// <summary>
  /// A slugout maker flags its step Slugout and SkipInterfere and marks the contour Complete, so
  /// later makers pass it by. The tool is marked as used.
  /// </summary>
  protected bool Add(PToolUsable tuse, PunchStep step) {
    if ((Flags & EFlags.HoleSlugout) != 0) {
      step.Flags		|= ESFlags.Slugout | ESFlags.SkipInterfere;
      mData.Complete	= true;
    }
    mData.Tech.Add(step);
    tuse.Used	= true;
    return true;
  }

}
}
