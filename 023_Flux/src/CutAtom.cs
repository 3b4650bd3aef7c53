using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using static Flux.FX;

namespace Flux
{
  /// <summary>Represents a specific cut of a CutEntity with (potentially) a specific machine or process config</summary>
  public class CutAtom : INotifyPropChanged
  {
    /// <summary>Flags to specify various about the atom in the program and export sequence</summary>
    [Flags]
    public enum EFlags
    {
      Inner                       = 0x001,    //  Atom is an inner contour or otherwise spatially contained
      LowZTraverse                = 0x002,    //  Issue a low-Z traverse after this atom
      PierceOnly                  = 0x004,    //  This atom has only a pierce, features PierceDrill step type, no end point
      CutOnly                     = 0x008,    //  In machines that have pierce and cut modalities and air preheats, suppress the pierce process for subsequent cuts (e.g. on a sorted rows and columns layout),
      Final                       = 0x010,    //  This atom represents the end point cut-wise of the original cut entity
      Selected                    = 0x020,    //  (Non-persisted)
      RetainRouting               = 0x040,    //  (Non-persisted) Retain the existing (non-automatic) routing for this entity when re-running routing
      PingPongOff                 = 0x080,    //  Pin-pong toolpath traversal is disallowed for this atom
      Done                        = 0x100,    //  Done cutting this atom (state only during toolpath simulation)
      Grouped                     = 0x200,    //  Atom belongs to a micro-joint group
      GroupStart                  = 0x400,    //  Atom is the starting atom for its micro-joint group
      GroupEnd                    = 0x800,    //  Atom is the ending atom for its micro-joint group
      MachineStop                 = 0x1000,   //  Immediately after this atom is the end of a thermal calibration and the machine needs to stop for material removal
      SuppressApproachSoft        = 0x2000,   //  No stdApp+LeadIn   - NB this is persisted along with all other CutAtom flags
      SuppressApproachNano        = 0x4000,   //  No ApproachBase    - same
    }

    /// <summary>Atom sorting/layout postures</summary>
    public enum ESort
    {
      Frame,
      SheetSlicingAtStart,
      SheetSlicingAtEnd,
      Pierce,
      InnerOuter,
      ToolArea,
      CutCondition,
      Marking,
    }

    public readonly CutEntity Entity;                         //  Containing toolpath object
    public EFlags Flags;                                      //  Atom properties
    public int GenerationIndex;                               //  Index into generations of contours across one entire toolpath. Assigned when toolpath generated.
    short mNFrame;                                            //  Cutting frame the cut belongs to (0..15)
    CutStep mStep;                                            //  Cut step shape and config
    string _label;                                            //  Optional label to show atom position in a sequence
    public float SafeTraverseHeight;                          //  Preflight traverse Z for changes in Frame, MetaToolIndex, or LowZTraverse assignments
    CutAtomVM _vmodel;                                        //  View model object
    /// <summary>
    /// The default 0xFFFF allows every frame, 0..15.
    /// </summary>
    ushort mUFrames = 0xFFFF;                                 //  Bit mask of valid frames (bits 0..15) to start the cut from.
    public Point2f[] Waypoints;                               //  Optional nano-route for traverse moves over part to start
    PropChangedHandler mPCHandler;                            //  INotifyPropChanged client list
    CutStep _original;                                        //  NOT PERSISTED - used only for re-route suitability checks which should not
                                                              //    change the toolpath unless iEvaluateStepExts specified.

    public CutAtom(CutStep step, CutEntity ce)
    {
      Step = step;
      Entity = ce;
      // Any step whose entity is not an outer polyline counts as inner, including open or
      // non-polyline geometry; only an outer E2Pline leaves the flag clear.
      if (!(step.Entity is E2Pline p && p.Pline.IsOuter))
        Flags |= EFlags.Inner;
    }

    /// <summary>
    /// Parameterless constructor leaves Entity, Step and Flags unset; Step is null until something
    /// assigns it.
    /// </summary>
    private CutAtom() { }

    /// <summary>Overall 2D bounding box of atom including approach path</summary>
    public Bound2  Bound                    => Step.GetBound(Xfm);

    /// <summary>Determines if the pierice position of this step can be relocated</summary>
    public bool    CanMovePiercePoint       { get {
                                              // Pierce-only and cut-only atoms are bound to a
                                              // fixed pierce sequence, so their pierce point never
                                              // moves.
                                              if (PierceOnly || CutOnly)
                                                return false;
                                              if (Step.IsFullCut && Step is PlineCut pc)
                                                if (!Entity.IsFromSubLay && !Entity.IsThinLongRect && pc.CanAutoMoveApp && Entity.IsClosedPline)
                                                {
                                                  if (!Entity.IsOnLayout) //  On a placeholder layout it's moot
                                                    return true;
                                                  // A Pcmt with no stored original means no clone was
                                                  // made for this check, so the step stays where it
                                                  // is.
                                                  if (Entity.Pcmt != null && _original == null) //  Already proven not to be the case
                                                    return false;          //  but ClonedStep forced to optimal location
                                                  if (!Entity.IsOuterPline && !Entity.HasInners)
                                                    return true;
                                                  // An outer contour or one with inners may move its
                                                  // pierce only when the tooling fits inside the part
                                                  // gap.
                                                  return pc.IsToolingWithinPartGap;
                                                }
                                              return false;
                                            }}
   
    /// <summary>Indicates that the pierce process is suppressed for this atom</summary>
    public bool    CutOnly                  => Flags.HasFlag(EFlags.CutOnly);

    /// <summary>Cut-wise end positon of cut, factoring of out pierce-only atoms</summary>
    public Point2  End                      { get {
                                                //  Note Start <> End reversal for PierceOnly, see propagation in CutEntity.ReallocateToolables() 
                                                return PierceOnly ? Start : Step.End * Xfm; } }

    /// <summary>Inverse/final to global transformation matrix</summary>
    public Matrix2 InvXfm                   => Entity.InvXfm;

    /// <summary>True after this atom's machining operations are done</summary>
    internal bool  IsDone                   => (Flags & EFlags.Done) != 0;

    /// <summary>Indicates that this atom cuts the linked contour to its original endpoint</summary>
    public bool    IsFinal                  => (Flags & EFlags.Final) != 0;

    /// <summary>Indicates that this atom is bound with one or more other atoms to make a single micro-joint with a specific order-of-outozer-cutting constraint</summary>
    public bool    IsGrouped                => (Flags & EFlags.Grouped) != 0;

    /// <summary>Indicates that this atom is the last atom in the sequence of atoms that make a single micro-joint with a specific order-of-outozer-cutting constraint</summary>
    public bool    IsGroupEnd               => (Flags & EFlags.GroupEnd) != 0;

    /// <summary>Indicates that this atom is the first atom in the sequence of atoms that make a single micro-joint with a specific order-of-outozer-cutting constraint</summary>
    public bool    IsGroupStart             => (Flags & EFlags.GroupStart) != 0;

    /// <summary>Indicates that this atom is an inner contour and must be cut before any connected outer-connected contour</summary>
    public bool    IsInner                  => (Flags & EFlags.Inner) != 0;

    /// <summary>Indicates that this atom is selected</summary>
    public bool IsSelected
    {
      get => Flags.HasFlag(EFlags.Selected);
      // The event fires only on a real change. The other flag setters such as LowZTravelAfter fire
      // nothing.
      set  { if (value != IsSelected)
             { if (value) Flags |= EFlags.Selected; else Flags &= ~EFlags.Selected; PFire(EProp.IsSelected); } }
    }

    /// <summary>Text to display at atom position in a cutting sequence</summary>
    public string  Label                    { get => _label;
                                              set { if (_label != value)
                                                    { _label = value; PFire(EProp.Label); } } }
    /// <summary>Indicates a low-Z traverse after this atom, overriding other indications that make it prudent to do so e.g. a tall nested cluster</summary>
    public bool LowZTravelAfter         { get => (Flags & EFlags.LowZTraverse) != 0;
                                                  set { if (value) Flags |= EFlags.LowZTraverse; else Flags &= ~EFlags.LowZTraverse; } }

    /// <summary>Global 2D position of the midpoint of the step bound</summary>
    public Point2f Midpoint                 => Step.Bound.Midpoint * Xfm;

    /// <summary>First cutting frame that this step might be cut within</summary>
    public short    NFrame                  { get => mNFrame;
                                              set { mNFrame = value; } }
    /// <summary>Not persisted - used only in re-route suitability checks.</summary>
    public CutStep  OriginalStep            => _original; 

    /// <summary>Indicates that this atom has only a pierce</summary>
    public bool     PierceOnly              => Flags.HasFlag(EFlags.PierceOnly);

    /// <summary>Indicates that ping-pong toolpath traversal is disallowed for this atom</summary>
    public bool PingPongOff       { get => (Flags & EFlags.PingPongOff) != 0;
                                    set { if (value) Flags |= EFlags.PingPongOff; else Flags &= ~EFlags.PingPongOff; } }

    /// <summary>Denotes that the existing routing of this atom is retained when re-running routing</summary>
    public bool RetainRouting         { get => Flags.HasFlag(EFlags.RetainRouting);
                                        set { if (value) Flags |= EFlags.RetainRouting; else Flags &= ~EFlags.RetainRouting; } }

    /// <summary>Cut-wise 2D position of the start of this cluster start</summary>
    public Point2  Start                    { get { if (Flags.HasFlag(EFlags.SuppressApproachNano))
                                                      if (Step is PlineCut plc)
                                                        return plc.ApproachBase * Xfm;
                                                      // With nano approach suppressed, a polyline cut
                                                      // starts at its approach base, not at the step
                                                      // start. Other step types ignore the flag.
                                                      return Step.Start * Xfm; } }
    /// <summary>Primary step geometry</summary>
    public CutStep Step         { get => mStep;
                                  internal set => mStep = value; }

    /// <summary>True if any of the nano/soft approach suppression flags are set</summary>
    public bool SuppressApproach    => (Flags & (EFlags.SuppressApproachSoft | EFlags.SuppressApproachNano)) != 0;

    /// <summary>Indicates this atom is the end of a thermal calibration and the machine needs to stop for material removal</summary>
    public bool MachineStop
    {
      get => Flags.HasFlag(EFlags.MachineStop);
      set { if (value) 
              Flags |= EFlags.MachineStop; 
            else 
              Flags &= ~EFlags.MachineStop; 
            // The event fires on every set, even when the value did not change.
            PFire(EProp.Label); } //  Can cause tool displayed position to change
    }

    public ushort UFrames           { get => mUFrames;
                                      set => mUFrames = value; }
    /// <summary>Visual model for the display system</summary>
    public CutAtomVM VModel         { get => _vmodel; 
                                      set => _vmodel = value; }
    /// <summary>Part-to-global transformation matrix</summary>
    public Matrix2 Xfm              => Entity.Xfm;

    /// <summary>
    /// Keeps the current step in _original and works on a clone, so re-route checks can change the
    /// clone and leave the shared step as it was. Only entities with a Pcmt that do not come from a
    /// sub-layout are cloned.
    /// </summary>
    internal void CloneStep()
    {
      if (Entity.Pcmt != null && !Entity.IsFromSubLay)
      { _original = mStep;
        mStep = _original.Clone(_original.Config); }
    }

    /// <summary>Chooses the best cutting frame for this atom, altering its NFrame member</summary>
    public void ComputeNFrame(bool iEarlyFrame)
    {
      // A zero mask leaves the frame unconstrained, marked by -1. A nonzero mask takes its lowest
      // set bit for an early frame and its highest for a late one, so mask 0x0014 gives 2 or 4.
      if (mUFrames == 0)    //  Non-constraint case
        mNFrame = -1;
      else if (iEarlyFrame)
      { for (short i = 0; i < 16; i++)
          if ((mUFrames & (1 << i)) != 0)
            { mNFrame = i; break; } }
      else
      { for (short i = 15; i >= 0; i--)
          if ((mUFrames & (1 << i)) != 0)
            { mNFrame = i; break; } }
    }

    /// <summary>
    /// Copies only the routing state. Waypoints become a new array so later edits to one atom's
    /// route leave the other's alone.
    /// </summary>
    internal void CopyRoutingFrom(CutAtom o)
    { SafeTraverseHeight = o.SafeTraverseHeight;
      Waypoints = o.Waypoints?.ToArray();
      PingPongOff = o.PingPongOff;
      LowZTravelAfter = o.LowZTravelAfter; }

    /// <summary>Call when regenerating toolpath with no CutStep clones</summary>
    internal void DecloneStep(List<CutStep> clones)
    { if (_original != null)
      { if (mStep.IsIdentical(_original))
          mStep = _original;
        else
        { //  Share identical clones across atoms
          // Clones that are identical are merged into one instance, so atoms with equal geometry
          // share a single step after declone.
          var cs = clones.FirstOrDefault(a => a.IsIdentical(mStep));
          if (cs == null)
            clones.Add(cs = mStep);
          // Pcmt is told about every swap from original to clone, so its lookups stay valid.
          Entity.Pcmt?.RegisterStepSwap(this, _original, cs); }
          // _original is cleared on both paths, whether the step fell back to the original or kept
          // a clone, so the atom leaves the clone state.
          _original = null; } }

    /// <summary>Atom is fully done, process particulars can be discarded</summary>
    internal void Done()                    { Flags |= EFlags.Done; Entity.Done(this); }

    /// <summary>Retrieves a single string that summarized items that a human user might be interested in</summary>
    public string GetWarnings(Func<CutAtom, bool> contourPosCheckPredicate = null)
    { StringBuilder sb = new StringBuilder();
      // Warnings about the whole entity are added only on its final atom, so a contour split over
      // many atoms reports them once.
      if (IsFinal)
      { var ce = Entity;
        if (ce.PendingInnerTooling)
          sb.AppendLine(6012.XL()); //  Inner contour requires tooling from another contour
        if (ce.IsOuterPline && ce.IsCutFree)
        { if (ce.FreedomState == CutEntity.EFreedomStates.FallThrough || ce.FreedomState == CutEntity.EFreedomStates.Tipping)
            sb.AppendLine(6013.XL()); //  This contour will fall through or tip
          // Any inner atom in another frame than this outer one raises the warning. A frame of -1
          // also counts as different.
          if (ce.AllInners.SelectMany(a=>a.Atoms).Any(a => a.NFrame != NFrame))
            sb.AppendLine(2662.XL()); //  Inner contours are in a different frame
        }
      }
      if (Step is CLLaserCut lc)
      { var wx = lc.Warnings;
        if (wx.HasFlag(CLLaserCut.EWarnings.ClosedOpen)) 
          sb.AppendLine(6367.XL()); //  Steps that should be closed are open
        if (wx.HasFlag(CLLaserCut.EWarnings.PierceOnContour)) 
          sb.AppendLine(6368.XL()); //  Pierce is on a contour
        if (wx.HasFlag(CLLaserCut.EWarnings.StartingOnUncutPoint)) 
          sb.AppendLine(6369.XL()); //  Starts on an uncut point
        if (wx.HasFlag(CLLaserCut.EWarnings.PierceOnContourForMicrojoint))
          sb.AppendLine(6463.XL()); //  Bad sequencing for microjoint creation
      }
      if (Step.Flags.HasFlag(ESFlags.TinyContour))
        sb.AppendLine(6376.XL()); //  Contour is small
      if (Step.Flags.HasFlag(ESFlags.OffsetIssues))
        sb.AppendLine(6417.XL()); //  Offset issues
      if (contourPosCheckPredicate != null && contourPosCheckPredicate(this))
        sb.AppendLine(2669.XL()); //  Contour is not within a part grid space on a layout
      // With no warnings the result is null, not an empty string. The trailing line break is
      // trimmed.
      if (sb.Length > 0)
        return sb.ToString().TrimEnd();
      return null; }

    /// <summary>Atom is no longer done and is of active interest again</summary>
    internal void Undone()                  { Entity.Undone(this); Flags &= ~EFlags.Done;  }

    #region INotifyPropChanged implementation
    public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
                                            => BA.PWatch(ref mPCHandler, handler, file, line);
    public void PUnwatch(PropChangedHandler handler)
                                            => BA.PUnwatch(ref mPCHandler, handler);
    public void PFire(EProp prop)           => mPCHandler.Fire(this, prop);
    #endregion
  }
}
