/*
 * Turns one attribute of a view model into a display value, sends it to PX as a search-guide
 * command keyed by a database field name, and then selects matching rows in the list using the
 * combined ESelect flags. Each view-model type (ToolingVM, PartVM, LytVM, JobVM) has its own
 * GetValue, which its ApplySelection and RemoveSelection reuse, so the guide text matches the
 * shown value. Field names come from sSearchFields through GetSearchField, or from the string
 * constants in the other part of this class. Removal clears the guide for the dropped selector,
 * then reselects using the OR of the remaining flags, or resets to ESelect.None when none remain.
 * The list selection is always deferred through Act.Delay rather than run inline.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;
using Flux.API;

namespace Dradetor
{
   internal static partial class ItemUIUtils
   {
      //============================================================================================================================
      internal static string GetValue(this ToolingVM vm, ESelect sel)
      {
         // When the item's StateID is 2007 the status shows the translated NA choice; otherwise it
         // shows the part's tooling status for this machine. A null Item makes the nullable
         // comparison false, so the tooling-status path is taken.
         string  status = (int?)vm.Item?.StateID == 2007 ? XLator.XL(EChoice.NA) : XLator.XL( vm.Part.Item.GetToolingStatus((NCMachine)vm.Machine));
         string  mach   = XLator.XL(vm.Machine);
         // err stays null when there is no item; the ToolingError case turns that into an empty
         // string.
         string  err    = vm.Item != null ? XLator.XL(vm.Item.ErrorCode) : null;
         // Concatenating a null err adds nothing, so with no item this gives "status|machine|".
         string  both   = status +"|"+ mach +"|"+ err;

         switch (sel)
         {
         case ESelect.ToolingStatus:
           return   status;

         case ESelect.Machine:
           return  mach;

         case ESelect.ToolingError:
            return  ! err.IsNull()  ? err : "";

         case ESelect.ToolingStatus2:
           return   both;

         case ESelect.ToolingUserEdited:
           return vm.UserEdited ? XLator.XL(EChoice.Yes) : XLator.XL(EChoice.No);
           }

         // Selectors that tooling rows do not handle give an empty value.
         return "";
      }

      internal static void ApplySelection(this ToolingVM vm, ESelect sel, List<ESelect> more = null)
      {
         // A selector carrying the Toggle flag leaves the search guide unchanged and only changes
         // the list selection.
         if (!sel.HasFlag(ESelect.Toggle))
            PX.IssueCmd(ECmd.SearchGuide, sToolingStatus, vm.GetValue(sel), (vm.Part.Item as Document).GetType());

         // The flags already active are ORed in, so a single Select call covers all of them.
         // Aggregate without a seed throws on an empty list, so more must be null or non-empty.
         if (more != null) 
            sel |= more.Aggregate((x, y) => x | y);
      
         Act.Delay (() =>  vm.Part.List.Select(vm, sel));
      }
      /// <summary>
      /// from is the caller's list of active selectors and is changed in place; with toRemove false
      /// the list is used as given, so the guide can be rebuilt for a list that is already trimmed.
      /// </summary>
      internal static void RemoveSelection(this ToolingVM vm, ESelect sel, List<ESelect> from, bool toRemove=true)
      {
         if (toRemove)   
            from.Remove(sel);

         // With no selector left, pinned items are shown again, the tooling guide is cleared for
         // the document type, and the selection is reset to None.
         if (from.IsBlank())
            {
            GlobHost.ShowPinned = true;
            PX.IssueCmd(ECmd.RemoveSearchGuide, sToolingStatus, (vm.Part.Item as Document).GetType());

            Act.Delay (() =>  vm.Part.List.Select(vm,  ESelect.None));
            return;
            }

         // Otherwise the guide is cleared and then reissued with every remaining selector's value
         // joined by '|'. For example, remaining ToolingStatus and Machine give "status|machine".
         PX.IssueCmd(ECmd.RemoveSearchGuide, sToolingStatus);

         string  toolingStatus = string.Join('|', from.Select(x=> vm.GetValue(x)));

         PX.IssueCmd(ECmd.SearchGuide, sToolingStatus, toolingStatus, (vm.Part.Item as Document).GetType());

         // Assembly lists are refreshed before the deferred reselect.
         if (vm.Part.List is AssyVM av) av.Refresh();

         Act.Delay (() =>  vm.Part.List.Select (vm, from.Aggregate((x, y) => x | y)));
      }


      //--------------------------------------------------------------------------------------------------------------------
      internal static string GetValue(this PartVM vm, ESelect sel)
      {
         switch(sel)
         {
         case ESelect.PartMaterial:
         case ESelect.PartMaterial2:
           // Both material selectors show the raw material name, or the translated NoRM text when
           // there is none.
           return vm.Item.RM.IsNull()    ? XLator.XL(Str.NoRM) : vm.Item.RM;

         case ESelect.PartState:
           return XLator.XL(vm.Item.StateID);

         case ESelect.PartBendCount:
           return XLator.XL(vm.Item.BendCount);

         case ESelect.PartJob:
           return XLator.XL(vm.Job.JobNumber);

         case ESelect.PartJobRef:
           return vm.Job.JobRef;

         case ESelect.PartJobCustomer:
            // A blank customer is shown as the translated None choice rather than as empty text.
            return vm.Job.Customer.IsBlank()  ? XLator.XL(EChoice.None) : vm.Job.Customer;

         case ESelect.JobItemPriority:
           return XLator.XL(vm.JobItem.Priority);

         case ESelect.JobItemDueDate:
           return vm.JobItem.DueDate.ToString();

         case ESelect.PartGrain:
           return XLator.XL(vm.Item.Grain);

         case ESelect.PartCanTwinline:
           return vm.Item.CanTwinline  ? XLator.XL(EChoice.Yes) : XLator.XL(EChoice.No);

         case ESelect.PartCustomer:
           return vm.Item.Customer.IsBlank() ? XLator.XL(EChoice.None)  : vm.Item.Customer;


         case ESelect.PartUserEdited:
           return vm.Item.UserEdited ? XLator.XL(EChoice.Yes) : XLator.XL(EChoice.No);
         }

         return "";
      }

      internal static void ApplySelection(this PartVM vm, ESelect sel, List<ESelect> more = null)
      {
         // The guide targets the JobItem's type when the part has a job item, and otherwise the
         // part item's type. DoRemoveSelection uses the same rule.
         PX.IssueCmd(ECmd.SearchGuide, sel.GetSearchField(), vm.GetValue(sel), (!vm.JobItem.IsNull() ? vm.JobItem.GetType() : vm.Item.GetType()));

         // When a part has no raw material, it is matched by material name (if set) and by
         // thickness instead. Only PartMaterial does this, not PartMaterial2. DoRemoveSelection
         // clears these two extra guides.
         if (sel == ESelect.PartMaterial  &&  vm.Item.RM.IsNull())
            {
            if (!vm.Item.Material.IsBlank())
               PX.IssueCmd(ECmd.SearchGuide, sPartMaterial   , vm.Item.Material   , (!vm.JobItem.IsNull() ? vm.JobItem.GetType() : vm.Item.GetType()));

            PX.IssueCmd(ECmd.SearchGuide, sPartThickness, vm.Item.Thickness.ToUnit(-1), (!vm.JobItem.IsNull() ? vm.JobItem.GetType() : vm.Item.GetType()));
            }

         if (more != null)
            sel |= more.Aggregate((x, y) => x | y);

         Act.Delay (() =>  vm.List.Select (vm, sel));
      }

      //--------------------------------------------------------------------------------------------------------------------
      internal static object GetValue(this LytVM vm, ESelect sel)
      {
         // The return type is object because LayoutPart gives the highlighted PartVM itself, and
         // Sheet gives null when no sheet has the layout's SheetID. The plain and Not variants
         // give the same value. sSearchFields maps only the Not forms, so GetSearchField returns
         // null for plain Machine, RM and State.
         switch(sel)
         {
         case ESelect.Machine:
         case ESelect.MachineNot:
            return vm.Machine.Name;

         case ESelect.RM:
         case ESelect.RMNot:
            return vm.Item.RM;

         case ESelect.State:
         case ESelect.StateNot:
            return XLator.XL(vm.Item.StateID);

         case ESelect.Sheet:
           return Sheet.GetAll().FirstOrDefault(x => x.ID == vm.Item.SheetID)?.XL(EUnit.Inches);

         case ESelect.Priority:
           // Priority is the highest JobItem priority among the layout's parts.
           return XLator.XL(vm.Parts.Max(x => x.JobItem.Priority));

         case ESelect.LayoutLTTPage:
           return vm.Item.LTTPage;

         case ESelect.LayoutPart:
            return vm.Parts.FirstOrDefault(x=> x.IsHighlighted);

         case ESelect.LayoutGrain:
           return XLator.XL(vm.Item.Grain);


         case ESelect.LayoutDirty:
           return vm.Item.Dirty ? XLator.XL(EChoice.Yes) : XLator.XL(EChoice.No);

         case ESelect.LayoutHasTwinline:
           return vm.Item.HasTwinline ? XLator.XL(EChoice.Yes) : XLator.XL(EChoice.No);

         case ESelect.LayoutRemnantState:
           return XLator.XL(vm.Item.RemnantState);

         }

         return "";
      }
      internal static void ApplySelection(this LytVM vm, ESelect sel, IEnumerable<ESelect> more = null)
      {
         object val = vm.GetValue (sel);

         // A remnant state equal to the translated Remainder value, compared case-insensitively,
         // also sets the document-state guide to S.All. RemoveSelection clears it under the
         // matching condition.
         if (sel == ESelect.LayoutRemnantState)
            if ((val?.ToString() ?? "").EqualsIC(XLator.XL(Layout.ERemnantState.Remainder)))
               PX.IssueCmd (ECmd.SearchGuide, sDocStateID, S.All, vm.Item.GetType());

         PX.IssueCmd (ECmd.SearchGuide, sel.GetSearchField(), val, vm.Item.GetType());

         // Picking a highlighted part on a layout also filters by that part's job number.
         if (sel == ESelect.LayoutPart  &&  val is PartVM partVM  &&  partVM.Job != null)
             PX.IssueCmd (ECmd.SearchGuide, sLayoutJob, partVM.Job.JobNumber, vm.Item.GetType());

         if (more != null) 
            sel |= more.Aggregate((x, y) => x | y);

         Act.Delay (() =>  vm.List.Select(vm, sel));
      }
      /// <summary>
      /// from maps each active selector to the value applied for it. TryGet recovers the typed
      /// value, a PartVM or a string, so the extra guides issued by ApplySelection can be cleared
      /// before the shared removal runs.
      /// </summary>
      internal static void RemoveSelection(this LytVM vm, ESelect sel, Dictionary<ESelect, object> from)
      {
         if (sel == ESelect.LayoutPart   &&  from.TryGet(sel, out PartVM partVM)  &&  partVM.Job != null)
             PX.IssueCmd (ECmd.RemoveSearchGuide, sLayoutJob, vm.Item.GetType());

         if (sel == ESelect.LayoutRemnantState)
            if (from.TryGet(sel, out string remainderXL)  &&  remainderXL == XLator.XL(Layout.ERemnantState.Remainder))
               PX.IssueCmd (ECmd.RemoveSearchGuide, sDocStateID, vm.Item.GetType());

         ((ItemVM)vm).RemoveSelection (sel, from);
      }

      //--------------------------------------------------------------------------------------------------------------------
      internal static void RemoveSelection(this ItemVM vm, ESelect sel, List<ESelect> from)
      {
         // The selector is removed first, so DoRemoveSelection sees only the selectors that
         // remain.
         from.Remove(sel);
         vm.DoRemoveSelection(sel, from);
      }
      internal static void RemoveSelection(this ItemVM vm, ESelect sel, Dictionary<ESelect, object> from)
      {
         from.Remove(sel);
         // The dictionary's live Keys collection is passed, so it reflects the removal just made.
         vm.DoRemoveSelection(sel, from.Keys);
      }
      static void DoRemoveSelection(this ItemVM vm, ESelect sel, IEnumerable<ESelect> more)
      {
         PartVM  partVM     = vm as PartVM;
         bool    hasJobItem = partVM != null  &&  !partVM.JobItem.IsNull();
         // For views that are not parts, the type comes from vm.Obj, or is null when Obj is null.
         Type    itemType   = hasJobItem ? partVM.JobItem.GetType() : vm.Obj?.GetType();

         PX.IssueCmd (ECmd.RemoveSearchGuide, sel.GetSearchField(), itemType);

         // RM is checked again at removal time, and the material and thickness guides are cleared
         // only if the part still has no raw material.
         if (sel == ESelect.PartMaterial  &&  partVM != null  &&  partVM.Item.RM.IsNull())
            {
            PX.IssueCmd (ECmd.RemoveSearchGuide, sPartMaterial, itemType);
            PX.IssueCmd (ECmd.RemoveSearchGuide, sPartThickness, itemType);
            }

         // With nothing left, the hub selection is cleared with no modifiers and the list
         // selection is reset to None.
         if (more.IsBlank())
            {
            Hub.SetSelection(vm, EModifiers.None);

            Act.Delay (() =>  vm.List.Select(vm, ESelect.None));
            return;
            }

         Act.Delay (() =>  vm.List.Select(vm, more.Aggregate((x, y) => x | y)));
      }

      //--------------------------------------------------------------------------------------------------------------------
      internal static string GetValue(this JobVM vm, ESelect sel)
      {
         switch(sel)
         {
         case ESelect.JobCustomer:
            return vm.Item.Customer.IsBlank()  ? XLator.XL(EChoice.None) : vm.Item.Customer;

         case ESelect.JobPart:
            // Gives the highlighted part's title, or null when no part is highlighted.
            return vm.Parts.FirstOrDefault(x=> x.IsHighlighted)?.Title;
         }

         return "";
      }
      internal static void ApplySelection(this JobVM vm, ESelect sel, List<ESelect> more = null)
      {
         PX.IssueCmd (ECmd.SearchGuide, sel.GetSearchField(), vm.GetValue(sel), vm.Item.GetType());

         if (more != null) 
            sel |= more.Aggregate((x, y) => x | y);

         // A job view may have no list, in which case nothing is selected.
         Act.Delay (() => vm.List?.Select (vm, sel));
      }

      //--------------------------------------------------------------------------------------------------------------------
      static string GetSearchField(this ESelect sel)
      {
         // Unmapped selectors give null, and that null is passed on to PX as the field.
         sSearchFields.TryGetValue(sel, out string value);
         return value;
      }

      //--------------------------------------------------------------------------------------------------------------------
      internal static void DoRefresh()
      {
         // The Refresh command is deferred through Act.Delay with a delay argument of 500.
         Act.Delay (() => PX.IssueCmd (ECmd.Refresh), 500);
      }
      }
}
