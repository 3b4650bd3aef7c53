/*
 * Builds the panel UI for one item view model: workflow transition buttons, next/previous
 * navigation, and a delayed reload when the item changes while it is selected. GetUI unsubscribes
 * OnItemRefreshed before subscribing it again, so repeated calls keep a single handler, and
 * OnDetach removes it. OnItemRefreshed stores the current glob in a static field and schedules
 * Reload after 500 ms. Reload refreshes only if that glob is still current. mSkipNextRead stops
 * the attach that follows from reading the item from DB again.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Dradetor
{
	/// <summary>Glob CLASS for renderable drawings and work items</summary>
	internal class ItemGlob<T> : Glob where T : ItemVM
	{
		/// <summary>
		/// Set when a reload is scheduled, so the next OnAttach skips one DB read. It is cleared at
		/// the end of every OnAttach.
		/// </summary>
		private bool mSkipNextRead;
		private static Glob mPendingReload;
		protected T mVM;
		protected ItemGlob(T item) : base(item)
		{
			mVM = item;
			mPendingReload = null;
		}
		
		protected override void OnAttach()
		{
			base.OnAttach();
			if (!mSkipNextRead && mVM.Obj != null)
				DB.ReadItems(new IEntity[]{ (IEntity)mVM.Obj });
			if (!mVM.IsLoaded)
				mVM.Refresh();
			mSkipNextRead = false;
		}

		protected override void OnDetach()
		{
			base.OnDetach();
			mVM.PropertyChanged -= OnItemRefreshed;
		}
		
		#region Glob Impl
		
		public override void GetUI(List<GElement> set)
		{
			mVM.PropertyChanged -= OnItemRefreshed;
			var item = mVM.Obj as IWorkItem;
			if (item == null) return;
			// A transition gets a button only if its CanApply accepts the args and it lacks the
			// Auto flag.
			PX.Workflow.GetTransitions(item)
				.Select(t => new TArgs(t, item, mVM)).Where(x=>x.Transition.CanApply(x))
				.Where(arg => !arg.Transition.Flags.HasFlag(TFlag.Auto))
				.ForEach(a => set.AddButton(a, ApplyTransition));	//Button-for, must be explicit
			
			if (mVM.List != null)
			{
				set.AddNavigate(GNavigate.EDir.Next, EGTag.Next, () => GoNav(1));
				set.AddNavigate(GNavigate.EDir.Prev, EGTag.Prev, () => GoNav(-1));
			}
			
			mVM.PropertyChanged += OnItemRefreshed;
		}

		private void GoNav(int delta)
		{
			GlobHost.ShowPinned = true;
			mVM.List.GoTo(delta);
		}

		protected void OnItemRefreshed(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName != "Item")
				return;
			if (mVM.IsSelected && GlobHost.IsOpen)
			{
				mPendingReload = Glob.Current;
				mSkipNextRead = true;
				// Cancelling first means repeated Item changes restart the scheduled Reload rather
				// than stacking several.
				Act.Cancel(Reload);
				Act.Delay(Reload, 500, int.MaxValue, true);
			}
		}
		
		private static void Reload()
		{
			if (GlobHost.IsOpen)
			{
				if (!ReferenceEquals(mPendingReload, Current))
					return;
				mPendingReload = null;
				Refresh();
			}
		}

		/// <summary>Wrapper for FSM.ApplyTransition that figures out what UI refresh is required</summary>
		private void ApplyTransition(TArgs args)
		{
			if (!(mVM.Obj is IWorkItem))
				return;
			// More than 10 affected items (e.g. 11) counts as a bulk change. The host display is
			// cleared, and on success a full refresh replaces the per-item refreshes.
			bool wasMany = args.Items.Count > 10;
			if (wasMany)
				GlobHost.Display(null);	//< efficiency
			if (FSM.ApplyTransition(args))
			{
				if (wasMany || args.Transition.Flags.HasFlag(TFlag.Lead))
				{
					//Require complete refresh of open windows that represent the changed Item set
					if (args.RefreshAfter) 
						ItemUIUtils.DoRefresh();
					Hub.Selection = null; //Critical for timing
				}
				else if (args.RefreshAfter)
				{
					// Each affected VM is refreshed. The first one that has lost its object
					// rebuilds the list once and ends the loop.
					foreach (var vm in args.VMs)
					{
						vm.Refresh();
						if (vm.Obj == null)	//Upon deletion, rebuild the full list of active items 
						{
							if (mVM.List != null) mVM.List.Refresh();
							else PX.IssueCmd(ECmd.Rebuild);
							Hub.Selection = null;
							break;
						}
					}
				}
			}
		}

		#endregion
		
		#region Misc
		
		public override void GetTips(List<GElement> set)
		{
			set.AddHeader((mVM.Obj as Document)?.ToString() ?? "");
		}
		protected void SetSelection(object obj)
		{
			GlobHost.ShowPinned = true;
			Hub.Selection = obj;
		}

		#endregion
	}
}
