/*
 * Presents a step collection whose children are a drawing view model at index 0 followed by one
 * view model per cut step. The step list is built lazily on the first GetChildVM and dropped by
 * RegatherSteps. While shown, the class follows step additions and removals and watches config
 * properties. When a maker arranger is given, drawing and step view models come from its cache;
 * otherwise they are built directly. It also draws uncut segments, bevel caps and sequence travel
 * lines, and picks steps and corners in the collection's local coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Flux
{
  public class FlatTechVM : VModel
  {
    public readonly IStepCollection Tech;
    protected readonly FlatArrangerVM mVModelMaker;	//can be null
    /// <summary>
    /// Used only for the drawing child; when it returns null, the maker or DrawingVM.Make is used
    /// instead.
    /// </summary>
    public Func<Drawing2, DrawingVM> DwgVMMaker; //overrides mVModelMaker

    List<CutStepVM> mSteps;
    DrawingVM mDwgVM;

    public FlatTechVM(IStepCollection tech, FlatArrangerVM vmMaker) : base(tech) {
      Tech = tech;
      mVModelMaker = vmMaker;
    }

    /// <summary>
    /// Arrangers get their own FlatArrangerVM so nested arrangements expose their placements.
    /// </summary>
    public static FlatTechVM Make(IStepCollection tech, FlatArrangerVM owner) {
      if (tech is FlatArranger fa)
        return new FlatArrangerVM(fa, owner);
      else
        return new FlatTechVM(tech, owner);
    }

    public override void Draw() {
      DrawUncutSegs();

      //Bevel cuts cap
      Lux.Layer = ELayer.Work0;
      Tech.Dwg.E2Plines.Where(a => a.Flags.HasFlag(E2Flags.BevelCut)).ForEach(b => Lux.DrawPline(b.Pline));
    }

    protected override void OnShow() {
      RegatherSteps();
      Tech.CollectionChanged += OnStepsChanged;
      Tech.Config.PWatch(OnConfigPropChanged);
    }
    protected override void OnHide() {
      Tech.CollectionChanged -= OnStepsChanged;
      Tech.Config.PUnwatch(OnConfigPropChanged);
    }

    protected override void OnPropChanged(object ent, EProp prop) {
      if (prop == EProp.SettingsElemSortStart)
        RegatherSteps();
      base.OnPropChanged(ent, prop);
    }

    public override VModel GetChildVM(int n) {
      if (mSteps is null) {
        mSteps = Tech.AllSteps.Select(a => mVModelMaker is null ? CutStepVM.Make(a, true, false) : mVModelMaker.MakeVM(a)).ToList();
      }

      //Child0 is our drawing if it exists.
      if (n == 0) {
        // Cached after the first call, so the maker chain runs only once per drawing view model.
        return mDwgVM ??= DwgVMMaker?.Invoke(Tech.Dwg) ?? mDwgVM ?? (mVModelMaker is null ? DrawingVM.Make(Tech.Dwg, EPartView.CutCAM) : mVModelMaker.MakeVM(Tech.Dwg));
      }
      n--;

      if (n < mSteps.Count) {
        return mSteps[n];
      } else {
        return null;
      }
    }

    protected virtual void OnConfigPropChanged(object config, EProp prop) { }

    /// <summary>
    /// Travel moves between consecutive atoms in the same frame are split into three point lists.
    /// Index 0 holds low-Z travel, index 2 holds ping-pong travel when the machine supports it and
    /// the atom does not disable it, and index 1 holds the rest. Each move adds an even number of
    /// points, forming segments pairwise: End, W, W, Start gives End–W and W–Start, which is why
    /// waypoints are added twice.
    /// </summary>
    protected void DrawSequenceLines() {
      bool supportsPP = Tech.Config.Machine.Cut?.SupportsPingPong ?? false;
      var polys = new List<Point2>[3] { new List<Point2>(), new List<Point2>(), new List<Point2>() };
      var layers = new ELayer[] { ELayer.Work1, ELayer.Work2, ELayer.Work3 };
      bool warnUser = !Tech.IsSequenceReady; //note the user that we need to compute the sequence
      List<CutAtom> atoms = Tech.Sequence.ToList();
      // n counts adjacent atom pairs; an empty sequence draws nothing.
      int n = atoms.Count - 1;
      if (n < 0)
        return;
      for (int i = 0; i < n; i++) {
        CutAtom a = atoms[i];
        CutAtom b = atoms[i + 1];
        if (a.NFrame == b.NFrame) {
          int k = a.LowZTravelAfter ? 0 : supportsPP && !a.PingPongOff ? 2 : 1;
          List<Point2> poly = polys[k];
          poly.Add(a.End);
          if (a.Waypoints is not null)
            a.Waypoints.ForEach(p => { poly.Add((Point2)p); poly.Add((Point2)p); });
          poly.Add(b.Start);
        }
      }
      // Lead-in from the bound corner chosen by ElemSortStart to the first atom, in the ping-pong
      // list when supported.
      polys[supportsPP ? 2 : 1].AddRange(new Point2[] { Tech.Bound.GetCorner(Tech.Config.Settings.ElemSortStart), atoms[0].Start });
      for (int i = 0; i < 3; i++) {
        List<Point2> poly = polys[i];
        if (poly.Count > 0) {
          Lux.Layer = layers[i];
          Lux.Draw(EDraw.Poly2D, poly);
          Lux.DrawCosmeticArrows(poly);
        }
      }
      if (warnUser)
        OutSeqWarnings();
    }

    protected void DrawUncutSegs() {
      Lux.Layer = ELayer.Misc2;
      Tech.UncutSegs.ForEach(a => Lux.DrawPline(a));
      Tech.UnmarkedText.ForEach(Lux.DrawPline);
    }

    /// <summary>
    /// With a part gap of 0.001 or less, an empty outline is returned.
    /// </summary>
    public Outline GetOffsetOutline() =>
      Tech.Config.Settings.Layout.Nest.PartGap > 0.001 ? Tech.NestOutline.FullBridgeOutline : new(Enumerable.Empty<Pline>());

    /// <summary>
    /// Works only after the steps were gathered. Straight nodes (turn angle within 1e-6) are
    /// skipped. Rounded or looped corners also match on their profile point, offset by the approach
    /// profile length. The threshold shrinks to each hit's distance, so the nearest corner within
    /// half the pick box plus 0.01 wins.
    /// </summary>
    public CornerInstance PickCorner(Point2 pt) {
      if (mSteps is not null) {
        CornerInstance ret = null;
        double thres = FX.PickBoxF * 0.5 + 0.01;
        foreach (var cut in Tech.AllSteps.OfType<PlineCut>()) {
          Pline p = cut.EntityPline.Pline;
          foreach (var td in cut.TDsReal) {
            int traceOffset = td.AppProfile?.Count ?? 0;
            foreach (var cd in td.CDs) {
              if (Math.Abs(p.GetTurnAngle((int)cd.Node)) > 1e-6) {
                double dist = pt.DistTo(p.GetNode((int)cd.Node));
                if (cd.Treatment == ECornerTreatment.Rounding || cd.Treatment == ECornerTreatment.Looping)
                  dist = Math.Min(dist, td.Profile[cd.TraceNode + traceOffset].DistTo(pt, false));
                if (dist < thres) {
                  ret = new CornerInstance(cd, cut, Tech);
                  thres = dist;
                }
              }
            }
          }
        }
        return ret;
      } else
        return null;
    }

    public CutStepVM PickStep(Point2 pt) {
      CutStepVM ret = null;
      double thres = FX.PickBoxF + 0.01;
      if (mSteps is not null) {
        foreach (CutStepVM d in mSteps) {
          CutStep cs = d.Obj as CutStep;
          if (cs is not null) {
            // The inflated bound is a cheap prefilter before the exact DistTo.
            Bound2 b = cs.Bound.InflatedL(FX.PickBoxF);
            if (b.Contains(pt)) {
              double dist = cs.DistTo(pt);
              if (dist < thres) {
                thres = dist;
                ret = d;
              }
            }
          }
        }
      }
      if (ret is not null) {
        // When the scrap is closer than every real trace, the first child step is returned
        // instead.
        if (ret.Cut is PlineCut pcut && pcut.Scrap is not null && pcut.Scrap.DistTo(pt) < pcut.TracesReal.Select(a => a.DistTo(pt)).Min()) {
          //Flatten chain. Pick on scrap before trace
          ret = ret.GetChildVM(0) as CutStepVM;
        }
        ret.Tech = Tech;
      }
      return ret;

    }
    /// <summary>
    /// A removal drops the first view model with the same step object; an addition is appended at
    /// the end regardless of its position in the collection.
    /// </summary>
    protected void OnStepsChanged(IStepCollection sender, CutStep cs, bool iRemoved) {
      if (mSteps is null)
        return;
      if (iRemoved) {
        for (int i = 0, n = mSteps.Count; i < n; i++) {
          if (ReferenceEquals(mSteps[i].Obj, cs)) {
            mSteps[i].Removed(Id);
            mSteps.RemoveAt(i);
            return;
          }
        }
      } else {
        mSteps.Add(mVModelMaker is null ? CutStepVM.Make(cs, true, false) : mVModelMaker.MakeVM(cs));
        ChildAdded();
      }
    }

    protected void OutSeqWarnings() {
      Func<CutAtom, bool> pred = null;
      // For a sheet larger than the machining bound, atoms are also checked for contours outside
      // it; the warning reports how many atoms have warnings.
      if (this.Tech is Layout lay && !lay.Config.Machine.WillSheetFitInMachiningBound(lay.SheetSize)) {
        lay.ResetSheetMachiningBounds();
        pred = lay.IsContourOutsideMachiningBound;
      }
      int n = Tech.Sequence.Count(x => x.GetWarnings(pred) is not null);
      if (n > 0)
        FX.Out(EOut.Warning, 6399, n);
    }

    /// <summary>
    /// Nulling the list makes GetChildVM rebuild it; the Removed calls release the old children
    /// first.
    /// </summary>
    void RegatherSteps() {
      if (mSteps is not null) {
        mSteps.ForEach(a => a.Removed(Id));
        mSteps = null;
      }
      ChildAdded();
      Redraw();
    }
  }
}
