/*
 * Builds the property-panel controls for a single part and backs them with properties that read
 * and write the part's job item. GetUI adds settings controls (material, customer, grain, further
 * settings) once the part is past its new state, and order fields when the part's job item belongs
 * to the order job. It also adds upward navigation to the containing job, layout or assembly, and
 * shortcuts that widen the selection to matching parts. The order-field setters write to the job
 * item and then call Save, which persists it and fires a change event. Material and grain changes
 * go through ItemUIUtils and PEngine instead.
 */
using PxPrint;
using EGrain = Flux.EGrain;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace Dradetor {
	internal class PartGlob : DocGlob<PartVM> {
		public PartGlob(PartVM vm) : base(vm) {
			// While Glob.UpdatingGang is set, both predicates return true without checking.
			// Otherwise only this part is checked, wrapped in a one-element array.
			CanChangeRawMaterial = rm => !Glob.UpdatingGang ? ItemUIUtils.CanChangeRawmaterial(new PartVM[1] { mVM }, rm as IMaterial) : true;
			CanChangeCustomer = cust => !Glob.UpdatingGang ? ItemUIUtils.CanChangeCustomer(new PartVM[1] { mVM }, cust as Customer) : true;
		}
		public override void GetUI(List<GElement> set) {
			// An expired item is refreshed before the base class builds its controls, so they read
			// current values.
			if(mVM.Item.Flags.HasFlag(EFlag.Expired))
				mVM.Refresh();
			base.GetUI(set);
			if(Vault.CheckPermissions(EPermit.EditParts)) {
				if(mVM.Item == null)
					return;
				if(mVM.Item.StateID != S.New)
					using(set.Expander(EGTag.Settings)) {
						if(T.AssignMaterial.CanApply(mVM.Item, mVM)) {
							// The current material is cached here so that ChangeRawMaterial and
							// the Material setter can skip a pick of the same material.
							mMaterial = RawMaterial.Find(mVM.Item.RM);
							set.Add(new GButton(EGTag.AssignMaterial, ChangeRawMaterial) { SetValuePredicate = CanChangeRawMaterial });
						}
						if(T.AssignCustomer.CanApply(mVM.Item, mVM)) {
							set.Add(new GButton(EGTag.AssignCustomer, ChangeCustomer) { SetValuePredicate = CanChangeCustomer });
						}

						// The control is given the names of the Grain and Grains properties below,
						// which supply its value and its list.
						set.Add(new GChoices(EGTag.Grain, this, "Grain", "Grains") { WideCombo = true });

						set.AddButton(EGTag.EditMore, RunSettings);
					}

				if(IsOrder)
					using(set.Expander(EGTag.OrderDetails)) {

						set.Add(new GTextBox(EGTag.SetQuantity, this, "Qty", 1, 999999, 1));
						set.Add(new GButton(EGTag.SetDueDate, PickDuedate));
						set.Add(new GChoices(EGTag.SetPriority, this, "Priority", "Priorities") { WideCombo = true });
						set.Add(new GTextBox(EGTag.SetPartOrder, this, "PartOrder"));
						set.Add(new GTextBox(EGTag.SetOrderID, this, "OrderID", 1, int.MaxValue, 1));
					}

			}

			switch(mVM.List) {
				case JobVM job:
					set.AddNavigate(GNavigate.EDir.Up, EGTag.Job, () => SetSelection(job));
					break;
				case LytVM lyt:
					set.AddNavigate(GNavigate.EDir.Up, EGTag.Layout, () => SetSelection(lyt));
					break;
				case AssyVM assy:
					set.AddNavigate(GNavigate.EDir.Up, EGTag.Assembly, () => SetSelection(assy));
					break;
			}

			if(mVM.Item.StateID != S.New)
				set.AddNavigate(GNavigate.EDir.Down, EGTag.Toolings, OpenTooling);

			if(mVM.List != null) {
				// Order parts and parts without a job item select by size; every other part
				// selects by foil.
				set.AddSelection(EGTag.SelectSameMaterial, () => SelectMore(IsOrder || mVM.JobItem.IsNull() ? ESelect.BySize : ESelect.HasFoil));
				set.AddSelection(EGTag.SelectSameState, () => SelectMore(ESelect.BySameState));
				set.AddSelection(EGTag.SelectSameBendCount, () => SelectMore(ESelect.BySideCount));
				set.AddSelection(EGTag.SelectSamePartCustomer, () => SelectMore(ESelect.BySameCustomer));
				if(mVM.Item.UserEdited)
					set.AddSelection(EGTag.SelectSamePartUserEdited, () => SelectMore(ESelect.Edited));
				if(mVM.Item.Grain != EGrain.None)
					set.AddSelection(EGTag.SelectSameGrain, () => SelectMore(ESelect.WithGrain));
				if(mVM.Item.CanTwinline)
					set.AddSelection(EGTag.SelectTwinlinedPart, () => SelectMore(ESelect.Twinlined));

				// Job-item selections appear only for parts with a job item outside the order job.
				// Job ID and job reference selections are left out when the part's list is itself
				// a job.
				if(mVM is PartVM p && !p.JobItem.IsNull() && !IsOrder) {
					if(!(p.List is JobVM)) {
						set.AddSelection(EGTag.SelectSameJobID, () => SelectMore(ESelect.BySameOrderID));
						set.AddSelection(EGTag.SelectSameJobRef, () => SelectMore(ESelect.SameJobRef));
					}
					set.AddSelection(EGTag.SelectSameJobItemCustomer, () => SelectMore(ESelect.BySameJobItemCustomer));
					set.AddSelection(EGTag.SelectSameJobItemDueDate, () => SelectMore(ESelect.SameDueDate));
					set.AddSelection(EGTag.SelectSameJobItemPriority, () => SelectMore(ESelect.SamePriority));
				}
			}
		}
		bool IsOrder => mVM.JobItem?.JobID == Job.OrderID;

		public int OrderID {
			// Gives 0 when there is no job item.
			get => mVM.JobItem?.OrderID ?? default;
			set {
				var ji = mVM.JobItem;
				if(ji is null)
					return;
				if(ji.OrderID == value)
					return;
				// Looks up a job item that already holds the new order ID. If a different one
				// does, a message is shown, but the value is still stored and saved.
				var taken = DB.Query<Id>($"SELECT TOP 1 {J.ID} FROM {J.JobItems} WHERE OrderID={{0}}", value);
				if(taken != default(Id) && taken != ji.ID) {
					BA.Out(EOut.EMsgBox, XLator.XL(Str.MFmt_JobIDTaken, value));
				}
				ji.OrderID = value;
				Save(ji);
			}
		}
		public string PartOrder {
			get => mVM.JobItem?.PONumber;
			set {
				var ji = mVM.JobItem;
				if(ji is null)
					return;
				if(ji.PONumber == value)
					return;
				ji.PONumber = value;
				Save(ji);
			}
		}

		public int Qty {
			get => mVM.Qty;
			set {
				var ji = mVM.JobItem;
				if(ji is null)
					return;
				// Writes the view model and the job item together. This setter has no equality
				// check, so every assignment saves.
				mVM.Qty = ji.Qty = value;
				Save(ji);
			}
		}
		public string Priority {
			get => mVM.JobItem?.Priority.XL();
			set {
				var ji = mVM.JobItem;
				if(ji is null)
					return;
				// The displayed text is mapped back to its enum value through the cached pairs.
				// Text that is not found is ignored.
				int P = mPriorities.IndexOf(x => x.Item2 == value);
				if(P < 0)
					return;
				EPriority p = mPriorities[P].Item1;
				if(p == ji.Priority)
					return;
				ji.Priority = p;
				Save(ji);
			}
		}
		void PickDuedate() {
			var ji = mVM.JobItem;
			if(ji is null)
				return;
			var due = Controls.PXDatePicker.Pick(ji.DueDate);
			// A negative result from the picker counts as no choice.
			if(due < 0 || due == ji.DueDate)
				return;
			ji.DueDate = due;
			Save(ji);
		}
		void Save(JobItem? ji) {
			if(ji is null)
				return;
			DB.Save(ji);
			// The change event carries the part view model's ID.
			DB.FireEvent(P.Job, mVM.ID, Dradetor.Net.EventOp.Changed);
		}

		static (EPriority, string)[]? mPriorities;
		public IEnumerable<string> Priorities {
			get {
				var x = mPriorities;
				if(x is null)
					mPriorities = x = typeof(EPriority).GetEnumValues().Cast<EPriority>().Select(x => (x, x.XL())).ToArray();
				return x.Select(x => x.Item2);
			}
		}
		void SelectMore(ESelect sel) {
			GlobHost.ShowPinned = true;
			ItemUIUtils.ApplySelection(mVM, sel);
			// The selection is reset to 0 before the chosen mode is applied.
			PartsGlob.SetSelection(0);
			PartsGlob.SetSelection(sel);
		}

		Func<object, bool> CanChangeRawMaterial;
		Func<object, bool> CanChangeCustomer;

		static string[]? mGrains;

		void ChangeRawMaterial() {
			var rm = MaterialPickerDlg.Pick(mVM.Item);
			if(rm is null)
				return;
			if(rm == mMaterial)
				return;
			if(!CanChangeRawMaterial(rm!))
				return;
			Material = rm!;
		}
		void ChangeCustomer() {
			var c = CustomerPickerDlg.Pick(mVM.Item);
			if(c.IsNull() || !CanChangeCustomer(c!))
				return;
			// Picking the no-customer entry for a part that has no customer is not a change.
			if(c!.Name.EqualsIC(XLator.XL(EChoice.NoCustomer)) && mVM.Item.Customer.IsBlank())
				return;
			if(c.Name == mVM.Item.Customer)
				return;
			// The customer is applied only while the item is not checked out.
			if(!mVM.Item.CheckedOut)
				ItemUIUtils.ApplyCustomer(mVM.Item, c);
		}
		void RunSettings() => TCallbacks.DoRunPartSettings(mVM);

		public string Grain {
			get => mVM.Item.Grain.XL();
			set {
				int gr = Grains.IndexOf(value);
				if(gr < 0)
					return;
				// The list index is cast to the enum. For example, the third entry becomes
				// (EGrain)2.
				EGrain g = (EGrain)(byte)gr;
				if(g == mVM.Item.Grain)
					return;
				// Converted to the Flux.API grain type for PEngine, after which the view model is
				// refreshed.
				PEngine.SetGrain(mVM.Item, (Flux.API.EGrain)g);
				mVM.Refresh();
			}
		}
		public IList<string> Grains => mGrains ??= typeof(EGrain).GetEnumValues().Cast<EGrain>().Select(x => x.XL()).ToArray();

		public IMaterial Material {
			get => mMaterial;
			set {
				if(value == mMaterial)
					return;
				mMaterial = value;
				ApplyMaterial();
			}
		}
		void ApplyMaterial() {
			if(!ItemUIUtils.ApplyMaterial(mVM.Item, mMaterial))
				return;
			// After a successful apply, a silent Modified transaction is run for the item.
			new TArgs(T.Modified, mVM.Item, mVM) { Silent = true }.Apply();
		}

		/// <summary>
		/// With the VB tooling group it opens the first entry of Toolings, otherwise the first
		/// entry of ToolingsGrp.
		/// </summary>
		void OpenTooling() => SetSelection(PX.Env.ToolingGroup == EToolingGroup.VB ? mVM.Toolings.FirstOrDefault() : mVM.ToolingsGrp.FirstOrDefault());

		IMaterial? mMaterial;
	}
}
