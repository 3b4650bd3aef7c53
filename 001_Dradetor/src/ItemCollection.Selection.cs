/*
 * Extension methods that turn a "select similar" request into a hub selection for parts, jobs or
 * layouts. Each method compares the first 250 items of the list against the target item, keeping
 * only the items that pass every flagged check. It moves the target to the front of the matches
 * and sends them to Hub.SetSelection with the current Hub.Modifiers. With ESelect.None, each
 * method only sets IsSelected on the items whose ID matches the target's. For parts, a tooling
 * target switches to comparing toolings, and any unloaded parts are batch-loaded first and
 * released afterwards.
 */
using Aegis;
using Flux;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor
{
  public static class ItemCollectionExtesions
  {
    /// <summary>
    /// A ToolingVM target is resolved to its owning part. Part fields are then compared when the
    /// target is a part, or each candidate's toolings are compared when the target is a tooling.
    /// </summary>
    public static void Select(this IList<PartVM> src, IVModel vmTo, ESelect flags)
    {
      if (src.IsBlank())
        return;
      if (flags == ESelect.None)
      {
        // vmTo is cast both to PartVM and to ToolingVM, so at most one of the two no-flag branches
        // below acts.
        var part = vmTo as PartVM;
        if (!part.IsNull())
          src.ForEach(x => x.IsSelected = x.ID == part.ID);
        var tooling = vmTo as ToolingVM;
        if (!tooling.IsNull() && !tooling.Part.IsNull())
          src.ForEach(x => { if (x.IsSelected = x.ID == tooling.Part.ID) { var mtool = x.Toolings.FirstOrDefault(b => b.Machine == tooling.Machine); mtool.IsSelected = true; Hub.SetSelection(mtool, EModifiers.None); } });
        return;
      }
      var vmToPart = vmTo as PartVM;
      var vmToTool = vmTo as ToolingVM;
      if (vmToTool != null)
        vmToPart = vmToTool.Part;
      if (vmToPart == null)
      {
        return;
      }
      var selectedIds = new List<IVModel>();
      // ThisPart narrows the candidates to the target's own part, so only it or its toolings can
      // match.
      var coll = flags.HasFlag(ESelect.ThisPart) ? new PartVM[] { vmToPart } : src;
      // Work is capped at 250 items: with 1000 rows, only indices 0 to 249 are compared.
      var count = Math.Min(coll.Count, 250);
      IDisposable dispose = null;
      if(vmToTool != null)
      {
        // Only tooling comparisons batch-load the unloaded parts among the capped range; the
        // returned handle is disposed in the finally block.
        dispose = DB.Load<Part>(coll.Take(count).Where(x => !x.IsLoaded).Select(x => x.ID));
      }
      try
      {
        for (var i = 0; i < count; ++i)
        {
          if (vmToTool == null)
          {
            var selected = true;
            var part = vmToPart.Item;
            var pitem = coll[i].Item;
            var ji = vmToPart.JobItem;
            var ji2 = coll[i].JobItem;
            var job = vmToPart.Job;
            var job2 = coll[i].Job;
            if (flags.HasFlag(ESelect.SameMaterial))
            {
              // Material matching uses the first rule that applies. When RM is set, RM must be
              // equal. Otherwise, with a positive thickness, both material and EqThk thickness
              // must match. Otherwise material alone decides.
              if (!part.RM.IsBlank())
                selected = part.RM == pitem.RM;
              else if (part.Thickness > 0)
                selected = part.Material == pitem.Material && part.Thickness.EqThk(pitem.Thickness);
              else
                selected = part.Material == pitem.Material;
            }
            if (selected && flags.HasFlag(ESelect.SameState))
              selected = part.StateID switch { EState.Remnant => part.StateID == pitem.StateID, _ => part.StateID == pitem.StateID && part.ErrorCode == pitem.ErrorCode };
            if (selected && flags.HasFlag(ESelect.SameJobItemRM))
              selected = ji.PartID == part.ID && part.RM == pitem.RM;
            if (selected && flags.HasFlag(ESelect.SameBendCount))
              selected = part.BendCount == pitem.BendCount;
            if (selected && flags.HasFlag(ESelect.SameJobID))
              selected = ji.JobID == ji2.JobID;
            if (selected && flags.HasFlag(ESelect.SamePartGrain))
              selected = part.Grain == pitem.Grain;
            if (selected && flags.HasFlag(ESelect.SameJobItemRef))
              selected = job.JobRef.EqualsIC(job2.JobRef);
            if (selected && flags.HasFlag(ESelect.SameJobItemCustomer))
              selected = job.Customer.EqualsIC(job2.Customer);
            if (selected && flags.HasFlag(ESelect.SameJobItemPriority))
              selected = ji.Priority == ji2.Priority;
            if (selected && flags.HasFlag(ESelect.SameJobItemDueDate))
              selected = ji.DueDate == ji2.DueDate;
            if (selected && flags.HasFlag(ESelect.SamePartTwinlined))
              selected = part.CanTwinline == pitem.CanTwinline;
            if (selected && flags.HasFlag(ESelect.SamePartCustomer))
              selected = part.Customer.EqualsIC(pitem.Customer);
            if (selected && flags.HasFlag(ESelect.SamePartUserEdited))
              selected = part.UserEdited == pitem.UserEdited;
            if (selected)
              selectedIds.Add(coll[i]);
          }
          else
          {
            var vm = coll[i];
            // Refreshes parts that the batch load did not cover, so that their Toolings can be
            // read.
            if (!vm.IsLoaded)
              vm.Refresh();
            // Matching toolings, not parts, are added to selectedIds here.
            SelectToolings(vmToTool, coll[i], flags, selectedIds);
          }
        }
        // Moves the target to the front. With matches [A, T, B] and target T, the list becomes [T,
        // A, B]. If T did not match, the order is left as it is.
        var selsection = selectedIds.FirstOrDefault(x => x.Equals(vmTo));
        var found = selectedIds.Remove(vmTo);
        if(found && !selsection.IsNull())
          selectedIds.Insert(0, selsection);
      }
      finally
      {
        if(!dispose.IsNull())
          dispose.Dispose();
      }
      // When nothing matched, the hub is not called and the current selection stays.
      if (!selectedIds.IsBlank())
        Hub.SetSelection(selectedIds, Hub.Modifiers);
    }
    /// <summary>
    /// Adds each tooling of vmPart that has an item, sits on an available machine and passes every
    /// flagged check against the target tooling. It does nothing when the target tooling has no
    /// item.
    /// </summary>
    static void SelectToolings(ToolingVM vmToTool, PartVM vmPart, ESelect flags, List<IVModel> selected)
    {
      var mTool = vmToTool?.Item;
      if (mTool == null)
        return;
      foreach (var mMach in vmPart.Toolings)
      {
        var tool = mMach.Item;
        // A tooling without an item can never be selected.
        var sel = tool != null;
        if (mMach.Machine.IsAvailable)
        {
          if (sel && flags.HasFlag(ESelect.SameMachine))
            sel = mMach.Machine == vmToTool.Machine;
          // SameState also requires an equal Status, not only an equal StateID.
          if (sel && flags.HasFlag(ESelect.SameState))
            sel = tool != null && tool.StateID == mTool.StateID && tool.Status == mTool.Status;
          if (sel && flags.HasFlag(ESelect.SameErrorCode))
            sel = tool != null && tool.ErrorCode == mTool.ErrorCode;
          if (sel && flags.HasFlag(ESelect.SameToolingUserEdited))
            sel = tool.UserEdited == mTool.UserEdited;
          // SimilarToolings combines same machine, same state and same error code in one flag.
          if (sel && flags.HasFlag(ESelect.SimilarToolings))
            sel = tool != null && mMach.Machine == vmToTool.Machine && tool.StateID == mTool.StateID && tool.ErrorCode == mTool.ErrorCode;
          if (sel)
            selected.Add(mMach);
        }
      }
    }

    /// <summary>
    /// SameCustomer is the only filter here, so any other flag selects every job among the first
    /// 250.
    /// </summary>
    public static void Select(this IList<JobVM> src, IVModel vmTo, ESelect flags)
    {
      if (src.IsBlank())
        return;
      if (flags == ESelect.None)
      {
        // With no flags, vmTo is read as an ItemVM and only the job with the same ID is marked.
        src.ForEach(x => x.IsSelected = x.ID == ((ItemVM)vmTo).ID);
        return;
      }
      var vmToJob = vmTo as JobVM;
      if (vmToJob == null)
        return;
      var selectedIds = new List<IVModel>();
      var coll = src;
      var count = Math.Min(coll.Count, 250);
      IDisposable dispose = null;
      using (dispose)
      {
        for (var i = 0; i < count; ++i)
        {
          var selected = true;
          var job = vmToJob.Item;
          var pitem = coll[i].Item;
          if (flags.HasFlag(ESelect.SameCustomer))
            selected = job.Customer.EqualsIC(pitem.Customer);
          if (selected)
            selectedIds.Add(coll[i]);
        }
        // Same front-of-list move for the target as in the part overload.
        var selsection = selectedIds.FirstOrDefault(x => x.Equals(vmTo));
        var found = selectedIds.Remove(vmTo);
        if (found && !selsection.IsNull())
          selectedIds.Insert(0, selsection);
      }
      if (!selectedIds.IsBlank())
        Hub.SetSelection(selectedIds, Hub.Modifiers);
    }

    /// <summary>
    /// Layout overload: every set flag compares one layout field, or the parts, against the target
    /// layout.
    /// </summary>
    public static void Select(this IList<LytVM> src, IVModel vmTo, ESelect flags)
    {
      if (src.IsBlank())
        return;
      if (flags == ESelect.None)
      {
        src.ForEach(x => x.IsSelected = x.ID == ((ItemVM)vmTo).ID);
        return;
      }
      var vmLyt = vmTo as LytVM;
      if (vmLyt == null)
        return;
      var selectedIds = new List<IVModel>();
      var count = Math.Min(src.Count, 250);
      var layout = vmLyt.Item;
      var maxP = EPriority.Normal;
      IDisposable ddispose = null;
      // The priority check needs parts and their job items. So if any layout is unloaded, the
      // first 250 are batch-loaded, the job items of all layouts are fetched and every layout is
      // refreshed before the reference priority is read.
      if(flags.HasFlag(ESelect.SameLayoutPriority))
      {
        if (src.Any(x => !x.IsLoaded))
        { 
          ddispose = DB.Load<Layout>(src.Take(count).Where(x => !x.IsLoaded).Select(x => x.ID));
          var jitems = DB.Fetch<JobItem>(src.Select(x => x.Item).SelectMany(x => x.Parts).Select(x => x.JobItemID).Distinct());
          src.ForEach(x => x.Refresh(true));
        }
        // The reference is the target's highest part priority. If the target's parts are Low and
        // High, only layouts whose highest part priority is High match.
        maxP = vmLyt.Parts.Max(x => x.JobItem.Priority);
      }
      // Refreshes any unloaded layouts so the Item fields compared below are available even
      // without the priority flag.
      if(src.Any(x => !x.IsLoaded))
        src.ForEach(x => x.Refresh(true));
      try
      {
        for (var i = 0; i < count; ++i)
        {
          var selected = true;
          var vm = src[i];
          var selLayout = vm.Item;
          if (flags.HasFlag(ESelect.SameLayoutMachine))
            selected = layout.MachineID == selLayout.MachineID;
          if (selected && flags.HasFlag(ESelect.SameLayoutState))
            selected = layout.StateID == selLayout.StateID;
          if (selected && flags.HasFlag(ESelect.SameLayoutMaterial))
            selected = layout.RM == selLayout.RM;
          if (selected && flags.HasFlag(ESelect.SameLayoutSheet))
            selected = layout.SheetID == selLayout.SheetID;
          if (selected && flags.HasFlag(ESelect.SameLayoutPriority))
            selected = !vm.Parts.IsBlank() && vm.Parts.Max(x => x.JobItem.Priority) == maxP;
          if (selected && flags.HasFlag(ESelect.SameLayoutLTTPage))
            selected = layout.LTTPage.EqualsIC(selLayout.LTTPage);
          if (selected && flags.HasFlag(ESelect.SameLayoutGrain))
            selected = layout.Grain == selLayout.Grain;
          // Matches when the layout shares at least one PartID with the target layout.
          if (selected && flags.HasFlag(ESelect.SameLayoutPart))
            selected = vm.Item.Parts.Any(x => layout.Parts.Any(y => y.PartID == x.PartID));
          // OutOfDate matches layouts whose Dirty value equals the target's.
          if (selected && flags.HasFlag(ESelect.OutOfDate))
            selected = layout.Dirty == selLayout.Dirty;
          if (selected && flags.HasFlag(ESelect.TwinlineLayouts))
            selected = layout.HasTwinline == selLayout.HasTwinline;
          if (selected && flags.HasFlag(ESelect.SameRemnantState))
            selected = layout.RemnantState == selLayout.RemnantState;
          if (selected)
            selectedIds.Add(src[i]);
        }
        var selsection = selectedIds.FirstOrDefault(x => x.Equals(vmTo));
        var found = selectedIds.Remove(vmTo);
        if (found && !selsection.IsNull())
          selectedIds.Insert(0, selsection);
      }
      finally
      {
        // Releases the batch load only when the priority path created it.
        if (ddispose != null)
          ddispose.Dispose();
      }
      if (!selectedIds.IsBlank())
        Hub.SetSelection(selectedIds, Hub.Modifiers);
    }
  }
}
