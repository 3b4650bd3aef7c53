/*
 * Merges a layout's placements into common-line groups: placements whose long straight edges run
 * parallel, one kerf width apart, are taken out of the layout and replaced by one CLGroup
 * placement. Child and laser-page changes only mark the adapter dirty and fire Pending on the
 * owner. The regrouping itself happens later in ProcessPending. A laser-page change forces a full
 * rebuild that first unrolls every existing group.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux {
	internal class CLAdapter : FlatArranger.Adapter {
		Layout mLay;
		EState mState;

		public CLAdapter(Layout lay, bool processNow) {
			// mLay must be set before Attach runs, because Attach reads mLay.Config to register
			// the watcher.
			mLay = lay;
			Attach(lay);

			if (processNow) {
				mState = EState.Dirty;
				ProcessPending();
			}
		}
		CLAdapter() { }

		public Layout Layout => mLay;

		internal void Recompute() {
			mState = EState.AllDirty;
			ProcessPending();
		}

		protected override void Attach(FlatArranger owner) {
			base.Attach(owner);
			mLay.Config.PWatch(OnConfigPropChanged);
		}

		public override void Detach() {
			mLay.Config.PUnwatch(OnConfigPropChanged);
			mState = EState.Clean;
			base.Detach();
		}

		/// <summary>
		/// Skipped while Recomputing, since ProcessPending itself removes and adds children.
		/// </summary>
		public override void OnChildAddedRemoved() {
			if (mState != EState.Recomputing)
				SetDirtyState(EState.Dirty);
		}

		public override void OnChildMoved() {
			if (mState != EState.Recomputing)
				SetDirtyState(EState.Dirty);
		}

		public override void ProcessPending() {
			// States are ordered Clean < Recomputing < Dirty < AllDirty, so this also ignores
			// calls made during a recompute; without a laser page there is no kerf width to group
			// by.
			if (mState < EState.Dirty || mLay.Config.LaserPage == null)
				return;

			try {
				bool isAllDirty = mState == EState.AllDirty;
				mState = EState.Recomputing;

				if (isAllDirty) {
					// First, unroll all existing CLGroups.
					bool ungrouped = false;
					foreach (var clg in mLay.Children.Where((a) => a.OriginalTech is CLGroup).ToList()) {
						clg.Remove();
						foreach (var pmt in (clg.OriginalTech as CLGroup).Children)
							mLay.Children.Add(pmt.Prepend(clg));
						ungrouped = true;
					}

					if (ungrouped && mLay == Flux.Layout.Current)
						FX.Out(EOut.Warning, 6365);
				}

				var polyList = mLay.Children.ToList();

				var extentPcmts = new List<FlatArranger.Placement>();
				var clgList = mLay.Children.Select((a) => a.OriginalTech).OfType<CLGroup>().ToList();
				var grouper = new CLGrouper(mLay.Config.LaserPage.StdKerfWidth);
				foreach (var lv in grouper.GetCLGroups(polyList)) {
					// Bunches of one placement are left as they are.
					if (lv.Count > 1) {
						var clb = Bound2.Empty;
						foreach (var pcmt in lv) {
							clb.Union(pcmt.GetBoundSansTooling());
						}

						// Members are stored relative to the group's lower-left corner; e.g. a
						// bound from (10,20) to (50,40) and a member at (30,25) give offset
						// (20,5), with the group placed at (10,20) and angle 0.
						var clOrg = new Vector2(clb.XMin, clb.YMin);
						var children = new List<CLGroup.Placement>(lv.Count);
						foreach (var pcmt in lv) {
							pcmt.Remove();

							if (pcmt.OriginalTech is ICompositeFlatTech comp) {
								foreach (var cp in comp.PartPlacements.Select((a) => a.Prepend(pcmt)))
									children.Add(new CLGroup.Placement(cp.Tech, cp.Pt - clOrg, cp.Angle, cp.Mirrored));
							}
							else {
								children.Add(new CLGroup.Placement(pcmt.OriginalTech, pcmt.Pt - clOrg, pcmt.Angle, pcmt.Mirrored));
							}
						}

						var clg = new CLGroup(mLay.Config, children);

						// Reuses an equal group already in the layout or formed earlier in this
						// pass.
						var clg2 = clgList.FirstOrDefault((x) => x.EQ(clg));
						if (clg2 == null)
							clgList.Add(clg);
						else
							clg = clg2;

						var placement = new FlatArranger.Placement(clg, (Point2)clOrg, 0);
						mLay.Children.Add(placement);
						extentPcmts.Add(placement);
					}
				}

				// Select the newly formed CL groups.
				if (extentPcmts.Count > 0 && mLay == Flux.Layout.Current) {
					BA.After(100,
						() => BHub.Selection = extentPcmts);
				}
			}
			finally {
				// Runs even on an exception, so the adapter cannot stay stuck in Recomputing.
				mState = EState.Clean;
			}
		}

		void SetDirtyState(EState state) {
			// Only raises the state, so Dirty never overrides a pending AllDirty.
			if (state > mState) {
				mState = state;
				Owner.PFire(EProp.Pending);
			}
		}

		void OnConfigPropChanged(object sender, EProp prop) {
			if (prop == EProp.LaserPage) SetDirtyState(EState.AllDirty);
		}

		enum EState {
			Clean,
			Recomputing,
			Dirty,
			AllDirty,
		}
	}
}
