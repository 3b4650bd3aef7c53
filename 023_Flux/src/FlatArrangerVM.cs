/*
 * Presents an arrangement of placed parts and keeps one PlacementVM per entry of Fa.Children, at
 * the same index. The list is built lazily on the first child request and, while shown, is updated
 * through the Children.Changed event. Picking tries the edit-tooling placements first, then the
 * arranger's own steps, then the sheet edge, then the nearest containing placement. Drawing, step
 * and tech view models are cached per model object unless an owning arranger exists, in which case
 * creation is delegated upward so the top arranger's caches are shared. Collision recomputation is
 * debounced through a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;

namespace Flux
{
  public class FlatArrangerVM : FlatTechVM
  {
    public readonly FlatArranger Fa;

    /// <summary>
    /// Index i here matches index i in Fa.Children; OnChildrenChanged relies on this when inserting
    /// and removing.
    /// </summary>
    public IEnumerable<PlacementVM> PcmtVMs => mPcmtVMs;
    List<PlacementVM> mPcmtVMs = new();
    /// <summary>
    /// Caches used only when there is no owning arranger; RegatherChildren empties all three.
    /// </summary>
    Dictionary<Drawing2, DrawingVM> _dwgVMs = new();
    Dictionary<CutStep, CutStepVM> _stepVMs = new();
    Dictionary<IStepCollection, FlatTechVM> _techVMs = new();
    /// <summary>
    /// Created on the first PostCollisionCheck and reused afterwards.
    /// </summary>
    DispatcherTimer mRecomputeCollisionTimer;

    public class PlacementVM : VModel
    {
      public PlacementVM(FlatArranger.Placement pcmt, FlatArrangerVM owner) : base(pcmt) {
        mPcmt = pcmt;
        mOwner = owner;
      }
      FlatArrangerVM mOwner;
      FlatArranger.Placement mPcmt;
      FlatTechVM mTechVM;

      public FlatArrangerVM Owner => mOwner;
      public FlatArranger.Placement Pcmt => mPcmt;
      /// <summary>
      /// Built on first access through the owner's MakeVM, so placements of the same tech share one
      /// view model.
      /// </summary>
      public FlatTechVM TechVM { get => mTechVM ??= mOwner.MakeVM(mPcmt.Tech); }

      public override void Draw() {
        // Reads the field rather than TechVM, so the gap outline appears only once the tech view
        // model has been requested as a child.
        if (Mood == EMood.Hilited && mTechVM is not null) {
          Lux.Layer = ELayer.EditTool5;
          foreach (Pline p in mTechVM.GetOffsetOutline().Plines)
            Lux.DrawPline(p);
        }
      }

      public override VModel GetChildVM(int n) {
        if (n == 0)
          return TechVM;
        return null;
      }

      public override Matrix3 GetXFM() => mPcmt.Xfm.ToMatrix3();

      /// <summary>
      /// Disabled takes precedence over GrainMismatch, which takes precedence over the base mood.
      /// </summary>
      public override EMood Mood {
        get {
          if (mPcmt.IsDisabled)
            return EMood.Disabled;
          if (mPcmt.GrainMismatch)
            return EMood.GrainMismatch;
          return base.Mood;
        }
      }

      public override void OnClick(PickData pdata) {
        if (Pcmt.Owner is Layout lay && lay.ShearedPart)
          return;
        base.OnClick(pdata);
      }

      protected override void OnPropChanged(object ent, EProp prop) {
        base.OnPropChanged(ent, prop);
        if (prop == EProp.EnabledChanged)
          Redraw(); //good for turning off part gaps
        else if (prop == EProp.XfmChanged)
          XfmChanged();
      }
    }

    public FlatArrangerVM(FlatArranger fa, FlatArrangerVM owner) : base(fa, owner) { Fa = fa; }

    /// <summary>
    /// In edit-tooling mode only the edited placements are considered, with the point mapped into
    /// each placement's local space by InvXfm. A corner hit returns null so that PickCorner handles
    /// it. A step hit is tagged with its placement.
    /// </summary>
    public VModel Pick(Point2 pt) {
      if (Fa.EditToolingMode is not null) {
        foreach (var pcmt in Fa.EditToolingMode.Pcmts) {
          var p = mPcmtVMs.FirstOrDefault(a => ReferenceEquals(a.Pcmt, pcmt));
          if (p is not null) {
            var x = p.TechVM.PickCorner(pt * pcmt.InvXfm);
            if (x is not null)
              return null; //abort
            var t = p.TechVM.PickStep(pt * pcmt.InvXfm);
            if (t is not null) {
              t.TechPcmt = pcmt;
              return t;
            }
          }
        }
        return null;
      }

      //wound tubes' steps
      var step = PickStep(pt);
      if (step is not null)
        return step;

      //the sheet?
      {
        if (this.Fa is Layout l && l.SheetOutline.DistTo(pt) < FX.PickBoxF) {
          return this;
        }
      }

      //unedited part(s)
      {
        // Among placements that contain the point, the one with the smallest reported distance
        // wins; on equal distances the earlier placement is kept.
        PlacementVM closest = null;
        double minDist = double.MaxValue;
        foreach (PlacementVM pcmt in mPcmtVMs) {
          if (pcmt.Pcmt.Contains(pt, out var dist) && dist < minDist) {
            minDist = dist;
            closest = pcmt;
          }
        }
        return closest;
      }
    }

    public CornerInstance PickCorner(Point2 pt) {
      if (Fa.EditToolingMode is not null) {
        foreach (var pcmt in Fa.EditToolingMode.Pcmts) {
          var p = mPcmtVMs.FirstOrDefault(a => ReferenceEquals(a.Pcmt, pcmt));
          if (p is not null) {
            var x = p.TechVM.PickCorner(pt * pcmt.InvXfm);
            if (x is not null) {
              x.TechPcmt = pcmt;
              return x;
            }
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Children are the placements first, then the base children re-indexed from zero. With 3
    /// placements, n = 3 reaches the base drawing at 0 and n = 4 reaches the first step.
    /// </summary>
    public override VModel GetChildVM(int n) {
      if (mPcmtVMs.Count == 0) {
        foreach (var pcmt in Fa.Children)
          mPcmtVMs.Add(new PlacementVM(pcmt, this));
      }
      if (n < mPcmtVMs.Count)
        return mPcmtVMs[n];
      return base.GetChildVM(n - mPcmtVMs.Count);
    }

    protected override void OnShow() {
      base.OnShow();
      // Drops the existing child view models so they are rebuilt on the next GetChildVM; the
      // subscriptions here are undone in OnHide.
      RegatherChildren();
      Fa.Children.Changed += OnChildrenChanged;
      GLMouse.Register(OnMouseClick, EMouse.Op_Left);

      if (Fa.CollisionDirty)
        PostCollisionCheck();
    }
    protected override void OnHide() {
      base.OnHide();
      Fa.Children.Changed -= OnChildrenChanged;
      GLMouse.Unregister(OnMouseClick);
    }

    void OnMouseClick(EMouse em) {
      if (em == EMouse.Op_Left && Fa.EditToolingMode is { AutoExit: true } et) {
        // The edited plates' bounds are inflated by 1.2. A left click outside all of them ends
        // edit tooling, zooms out, clears the selection and consumes the click.
        if (!et.Pcmts.Any(x => x.GetBound().InflatedF(1.2).Contains(GLMouse.Pos2D))) {
          //user clicked outside of one of edit tooled plates - stop edit tooling
          et.Finish();
          Lux.UIScene.ZoomRegion(Lux.UIScene.Bound2.InflatedF(1.2), 0.2);
          BHub.ClearSelection();
          //eat the click
          GLMouse.Handled = true;
        }
      }
    }

    protected override void OnPropChanged(object ent, EProp prop) {
      base.OnPropChanged(ent, prop);

      switch (prop) {
        case EProp.FlatArr_InvalidateCol:
          PostCollisionCheck();
          break;
        case EProp.FlatArr_DirtyAdapters:
          BA.Post(Fa.ProcessAdapters);
          break;
      }
    }

    /// <summary>
    /// Each call restarts the 0.3 s timer, so a burst of calls leads to a single
    /// RecomputeCollisions at context-idle priority after the last one.
    /// </summary>
    private void PostCollisionCheck() {
      if (mRecomputeCollisionTimer is null) {
        mRecomputeCollisionTimer = new DispatcherTimer(DispatcherPriority.ContextIdle) {
          Interval = TimeSpan.FromSeconds(0.3)
        };
        mRecomputeCollisionTimer.Tick += (a, b) => {
          mRecomputeCollisionTimer.Stop();
          Fa.RecomputeCollisions(true);
        };
      }
      mRecomputeCollisionTimer.Stop();
      mRecomputeCollisionTimer.Start();
    }

    void RegatherChildren() {
      foreach (var pcmt in mPcmtVMs)
        pcmt.Removed(Id);
      mPcmtVMs.Clear();
      _dwgVMs.Clear();
      _stepVMs.Clear();
      _techVMs.Clear();
      ChildAdded();
      Redraw();
    }

    /// <summary>
    /// Insert and remove use the event index on both lists to keep them aligned; other actions are
    /// ignored.
    /// </summary>
    void OnChildrenChanged(object sender, AListEventArgs args) {
      switch (args.Action) {
        case AListAction.Insert:
          mPcmtVMs.Insert(args.Index, new PlacementVM(Fa.Children[args.Index], this));
          ChildAdded();
          break;
        case AListAction.Remove:
          var part = Fa.Children[args.Index];
          mPcmtVMs[args.Index].Removed(Id);
          mPcmtVMs.RemoveAt(args.Index);
          break;
      }
    }

    /// <summary>
    /// With an owning arranger the request goes up the chain; otherwise the view model is created
    /// once per drawing and cached.
    /// </summary>
    public DrawingVM MakeVM(Drawing2 dwg) {
      if (mVModelMaker is not null)
        return mVModelMaker.MakeVM(dwg);
      else {
        if (!_dwgVMs.TryGetValue(dwg, out var ret)) {
          _dwgVMs[dwg] = ret = new(dwg, true) { Skin = EPartView.CutCAM };
        }
        return ret;
      }
    }
    public CutStepVM MakeVM(CutStep step) {
      if (mVModelMaker is not null)
        return mVModelMaker.MakeVM(step);
      else {
        if (!_stepVMs.TryGetValue(step, out var ret)) {
          _stepVMs[step] = ret = CutStepVM.Make(step, true, false);
        }
        return ret;
      }
    }

    FlatTechVM MakeVM(IStepCollection tech) {
      if (mVModelMaker is not null)
        return mVModelMaker.MakeVM(tech);
      else {
        if (!_techVMs.TryGetValue(tech, out var ret)) {
          _techVMs[tech] = ret = FlatTechVM.Make(tech, this);
        }
        return ret;
      }
    }

  }
}
