/*
 * Runs workflow transitions for documents, layouts, jobs, parts, toolings and assemblies. Each
 * public callback is tagged with the transition ids it serves and branches on args.TId. It is
 * entered with args.ApplyNow false to decide whether the transition is offered, returning that
 * verdict, and with ApplyNow true to carry it out. Private helpers for tooling commits, job
 * export, nesting, CAD assignment and sheet-metal conversion are reached only from these
 * callbacks, and some callbacks chain further transitions through FSM.ApplyTransition.
 * sLastJobFolder is the one value kept between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Flux.API;
using PID = Dradetor.P;
namespace Dradetor {
	[TCallback]
	public class PXCallbacks : TCallbacks
	{
		/// <summary>
		/// Seeds the folder dialog in DoExportJobs and is overwritten by each folder the user
		/// accepts there. It starts empty.
		/// </summary>
		[PStatic]
		static string sLastJobFolder = "";

		/// <summary>
		/// In the query phase every item must be checked out, and check-in is refused when
		/// Hub.CanEdit accepts the view model. In the apply phase ret ends up holding only the last
		/// delete or cancel-checkout outcome, not an aggregate.
		/// </summary>
		[TCallback(T.DiscardSheets)]
		[TCallback(T.DiscardChanges)]
		[TCallback(T.CheckinChanges)]
		public static bool DoDocumentOps( TArgs args ) {
			var ret = false;
			if( !args.ApplyNow ) {
				ret		= args.Items.All( x => x.CheckedOut );
				if ( ret && args.TId == T.CheckinChanges
						 && args.VM != null && Hub.CanEdit(args.VM) ) {
					ret = false;
				}
				// Jobs with an order-linked item not yet started (QtyDone 0) switch to a custom
				// prompt. SuppressPrompt holds back the default prompt, and the chosen prompt is
				// stored in args for the apply phase to read.
				if ( args.TId == T.DiscardSheets && ! args.Silent ) {
					if( args.Items.All( x => x.ProfileID == PID.Job ) ) {
						if( args.Items.OfType<Job>().Any(
							x => x.Items.Any( a => a.OrderID > 0 && a.QtyDone == 0 ) ) ) {
							args.SuppressPrompt = true;
							args.Set( TPrompt.Msg_DeleteJobsWOrder );
						}
					}
				}
				// The verdict is inverted for DiscardSheets. Example: all items checked out makes
				// ret true, so DiscardSheets returns false while the other two ids return true.
				return args.TId != T.DiscardSheets ? ret : ! ret;
			} else {
				switch( args.TId ) {
				case T.DiscardSheets:
					// This branch runs only when the query phase stored the order prompt, and it
					// collects the ids of order-linked job items.
					if( args.Get<TPrompt>() == TPrompt.Msg_DeleteJobsWOrder ) {
						var ids = args.Items.OfType<Job>()
														.SelectMany( x => x.Items )
														.Where( x => x.OrderID > 0 )
														.Select( x => x.ID ).Distinct().ToList();
						// exclude jobs referenced by a work item, ie no deletion
						var wids = DB.QueryCol<Id>( "SELECT JobItem FROM Works WHERE JobItem IN ({0})", ids );
						// Items already referenced by a Works row are removed, so ids ends up
						// holding only the deletable ones. When none remain, the "No" variant of
						// the prompt is shown, and declining returns false before anything is
						// deleted.
						if( wids.Count > 0 )
							ids.RemoveRange( wids );
						if( ! args.ShowPrompt( ids.Count == 0 ? TPrompt.Msg_DeleteJobsWOrderNo : TPrompt.Msg_DeleteJobsWOrder ) )
							return false;
					}
					// Items that are not documents are skipped. Parts and layouts have their
					// outputs removed before the document itself is deleted.
					foreach( var item in args.Items ) {
						var doc = item as Document;
						if( doc != null ) {
							var part = item as Part;
							if( part != null )
								PEngine.DeleteOutputs( part );
							var lyt = item as Layout;
							if( lyt != null )
								PEngine.DeleteOutputs( lyt );
							ret = DB.Delete( doc );
						}
					}
					break;
				case T.DiscardChanges:
					// VMs is indexed in parallel with Items but may be shorter, in which case the
					// missing view model becomes null.
					for( int i = 0; i < args.Items.Count; i++ ) {
						var item	= args.Items[ i ];
						var itemvm = args.VMs.Count > i ? args.VMs[ i ] : null;
						// Local cleanup happens only after the checkout cancel succeeds. For
						// parts, the local file is removed and each checked-out tooling is
						// cancelled as well, with that tooling machine's local changes discarded.
						if( DB.CancelCheckout( item ) ) {
							ret = true;
							var part = item as Part;
							if( part != null ) {
								Local.GetFile( part, null, false ).DeletePath();
								part.Toolings.Where( x => x.CheckedOut ).ForEach( x => {
									if( DB.CancelCheckout(x) )
										Local.DiscardChanges( part, Machine.Get( x.MachineID ) );	// discard only what was previously checked out
								} );
							}
							var lyt = item as Layout;
							if( lyt != null )
								Local.GetFile( lyt, String.Empty ).DeletePath();
							// Toolings go through DoToolingOp, which in discard mode also cancels
							// the parent part's checkout once none of its toolings is checked out.
							if( item is Tooling )
								DoToolingOp( args, item, itemvm );
						}
					}
					break;
				case T.CheckinChanges:
					// If the check-in dialog declines, nothing is committed and false is returned.
					if( !CheckinDlg.Checkin(args) )
						ret = false;
					else {
						ret = true;
						switch( args.Item ) {
						case Part part: {
							// Errors are ignored only in interactive calls where the user chose
							// the ignore-errors option.
							var ignoreError = !args.Silent && args.Get<ECheckinOption>() == ECheckinOption.CheckinChangesIgnoreErrors;
							// A successful commit chains a silent MarkProduction transition on the
							// same item and view model. MarkProduction is one of the ids tagged on
							// DoPartTransition.
							if( Local.CommitChanges( part, null, args.Get<Flux.API.Part>(), ignoreError ) ) {
								FSM.ApplyTransition( new TArgs( T.MarkProduction, args.Item, args.VM ) { Silent = true } );
							}
							break;
							}
						// A job needs no further work after the dialog check-in.
						case Job job:
							break;
						case Layout layout:
							PEngine.UpdateLayout( layout, PartUtils.GetCAMLayout( args, layout ), true );
							break;
						case Tooling tooling:
							ret = DoToolingOp( args, args.Item, args.VM );
							break;
						}
					}
					break;
				}
				return ret;
			}
		}
		/// <summary>
		/// Commits or discards one tooling's local changes for its part and machine. It then
		/// replaces its part copy and cancels the part's own checkout once no tooling remains
		/// checked out. A ToolingVM passed as itemvm takes precedence over args.VM, and a null item
		/// falls back to args.Item. The method returns true whenever it completes; an exception
		/// from the commit still propagates after the finally block has run.
		/// </summary>
		private static bool DoToolingOp( TArgs args, IWorkItem item, IVModel itemvm ) {
			var tvm	= args.VM as ToolingVM;
			if( itemvm is ToolingVM ) tvm = (ToolingVM)itemvm;
			if( item == null ) item = args.Item;
			var (part, machine) = GetPartAndMachine( item, tvm );
			try {
				var ignoreError = !args.Silent && args.Get<ECheckinOption>() == ECheckinOption.CheckinChangesIgnoreErrors;
				// Outside DiscardChanges, a commit is attempted only when args.Item is not checked
				// out, and the part is saved only if CommitChanges succeeds.
				if( args.TId == T.DiscardChanges )
					Local.DiscardChanges( part, machine );
				else if( !args.Item.CheckedOut && Local.CommitChanges( part, machine, PartUtils.GetCAMPart( args, part, machine ), ignoreError ) ) {
					DB.Save( part );
				}
			} finally {
				// part is replaced by the refreshed view model's item, or otherwise by DB.Load of
				// its id, so the tooling checkout test below reads that copy rather than the one
				// used for the commit.
				if( tvm != null ) {
					tvm.Part.Refresh();
					part = tvm.Part.Item;
				} else
					part = DB.Load<Part>( part.ID );
				if( ! part.Toolings.Any( x => x.CheckedOut ) )
					DB.CancelCheckout( part );
			}
			return true;
		}
		/// <summary>
		/// Query phase: adapt and add-parts need layout view models in queue or error state, and
		/// wizard-made, user-edited layouts cannot be adapted. ChangeLTT needs one shared non-blank
		/// LTT page, and RefreshRun needs every layout dirty and not DoneRun. Static-nest layouts
		/// block every id except MarkCompleted. MarkCompleted skips all of these checks and falls
		/// through to the apply code even with ApplyNow false.
		/// </summary>
		[TCallback(T.ExportAndSend)]
		[TCallback(T.RefreshRuns)]
		[TCallback(T.AddParts)]
		[TCallback(T.AdaptLayouts)]
		[TCallback(T.IssueCode)]
		[TCallback(T.MarkCompleted)]
		[TCallback(T.ChangeLTT)]
		[TCallback(T.RefreshRun)]
		[TCallback(T.SplitLayout)]
		[TCallback(T.AddRemnant)]
		[TCallback(T.RemoveRemnant)]
		public static bool DoLayoutTransitions( TArgs args ) {
			// Groups layouts by sheet and flags every group whose total copies exceed the sheet's
			// Qty; a sheet that is not found lets its group through. Example: layouts of 3 and 2
			// copies on a sheet with Qty 4 need 5, so both layouts are flagged. Any flagged layout
			// shows the dialog unless the call is silent, then returns false. Empty input also
			// returns false.
			bool CheckLayoutHasSheet( IEnumerable<Layout> lyts ) {
				if ( lyts.IsBlank() )
						return false;
				List<Layout> badones = new();
				IEnumerable<Sheet> sheets = Sheet.GetAll();
				foreach ( IGrouping<Id, Layout>? grp in lyts.GroupBy( x => x.SheetID ) ) {
					Sheet bg = sheets.Where( x => x.ID == grp.Key ).FirstOrDefault();
					if ( ! bg.IsNull() )
					{
						if ( bg.Qty < grp.Sum( x => x.Copies ) )
							badones.AddRange( grp );
					}
				}
				if ( badones.Count > 0 ) {
					if ( ! args.Silent )
						InsufficientSheetsDlg.Run( badones );
					return false;
				}
				return true;
			}
			// Removing a remnant is offered when some layout has one added, and adding one is
			// offered when some layout has one removed.
			bool CanRemoveRemnant( IEnumerable<Layout> lyts ) {
				return lyts.Any( x => x.IsRemnantAdded() );
			}
			bool CanAddRemnant( IEnumerable<Layout> lyts ) {
				return lyts.Any( x => x.IsRemnantRemoved() );
			}
			bool CanApplyHeatNumber( IEnumerable<Layout> lyts ) {
				return lyts.Any( x => x.HasHeatNumberedSheets() );
			}
			// Progress is shown only when applying interactively, and never for adapt or
			// add-parts. When it is off, progress stays null.
			var showProgress = args.ApplyNow && args.TId != T.AdaptLayouts && args.TId != T.AddParts && ! args.Silent;
			var lcam = args.Items.OfType<Layout>();
			var setjob = PX.Settings.Job;
			if( !args.ApplyNow ) {
				var lvms = args.VMs?.OfType<LytVM>();
				if( lvms != null ) {
					// When VMs is null, lvms is null and this check is skipped.
					if( args.TId == T.AdaptLayouts || args.TId == T.AddParts ) {
						if( lvms.Any( x => ! (x.WorkState.IsUQueue() || x.WorkState.IsError()) ) )
							return false;
					}
				}
				if( args.TId == T.AdaptLayouts ) {
					if( lcam.Any( x => x.UserEdited && x.SheetKind.HasFlag(ESheetFlag.Wizard) ) )
						return false;
				}
				if( args.TId != T.MarkCompleted ) {
					if ( args.TId == T.ChangeLTT ) {
						var lcamf = args.Items.OfType<Layout>().FirstOrDefault()?.LTTPage;
						// All selected layouts must share the first layout's non-blank LTT page,
						// compared case-insensitively.
						if ( lcamf.IsBlank() || lcam.Any( x => ! lcamf.EqualsIC( x.LTTPage ) ) )
							return false;
					}
					if ( args.TId == T.RefreshRun ) {
						// RefreshRun gets its answer here, before the remnant and static-nest
						// checks are reached.
						return lcam.All( x => x.StateID != S.DoneRun && x.Dirty );
					}
					if( ! lvms.IsBlank() ) {
						// Once any layout's work is done, the answer depends on AutoRemnant. With
						// it off, remnant add and remove are decided here and other ids continue.
						// With it on, only IssueCode is offered.
						if ( lvms.Any( x => x.WorkState == S.DoneWork ) ) {
							if ( ! setjob.AutoRemnant ) {
								if ( args.TId == T.AddRemnant )
									return CanAddRemnant( lcam );
								if ( args.TId == T.RemoveRemnant )
									return CanRemoveRemnant( lcam );
							}
							else
								return args.TId == T.IssueCode;
						}
					}
					if( ! lvms.IsBlank() ) {
						if( lvms.Any( x => x.Item.StaticNest ) )
							return false;
					}
					// ExportAndSend with heat-numbered sheets suppresses the default prompt. At
					// apply time the heat-number step receives args.Silent.
					if( args.TId == T.ExportAndSend && ! args.Silent ) {
						if( CanApplyHeatNumber( lcam ) )
							args.SuppressPrompt = true;
					}
					if ( args.TId == T.SplitLayout ) {
						// Any layout with a single copy, or any dirty layout, blocks splitting.
						if( lcam.Any( x => x.Copies == 1 || x.Dirty ) )
							return false;
					}
					return true;
				}
			}
			// Execution reaches this point with ApplyNow true, or for MarkCompleted in the query
			// phase.
			using var progress = showProgress ? args.ProgressMeter(-1) : null;
			if ( lcam.IsBlank() )
				return false;
			switch ( args.TId ) {	// SHEET ADAPT/ADD OPS
			case T.AdaptLayouts:
			case T.AddParts:
				args.RefreshAfter = false;
				if ( args.TId == T.AdaptLayouts )
					PXWizard.AdaptLayouts( lcam );
				else
					PXWizard.RunAddParts( lcam );
				return true;
			}	// SHEET ADAPT/ADD OPS
			switch ( args.TId ) {	// SHEET TRANSITION OPS
			case T.ExportAndSend:
			case T.RefreshRuns:
				// ExportAndSend first applies heat numbers and aborts if that fails. Then, when
				// inventory updating is on or remnants are used, it checks sheet stock and deducts
				// copies (approve true) before any state changes. A stock shortfall aborts the
				// transition.
				if ( args.TId == T.ExportAndSend ) {
					if( ! lcam.ApplyHeatNumber( setjob.UpdateSheetInventory, args.Silent, progress ) )
						return false;
				}
				S stateLytFrom = args.TId == T.ExportAndSend ? S.Run : S.DoneRun;
				if ( args.TId == T.ExportAndSend ) {
					if ( setjob.UpdateSheetInventory || lcam.Any( x => x.UsesRemnant() ) ) {
						var upd = setjob.UpdateSheetInventory ? lcam : lcam.Where( x => x.UsesRemnant() );
						progress.SuppressHere();
						if ( CheckLayoutHasSheet( upd ) )
							UpdateSheetQtyByState( upd, true, setjob );
						else
							return false;
					}
				}
				// Only layouts in the source state move: Run for export, DoneRun for refresh. If
				// there are none, the transition returns false.
				var onok = lcam.Where( x => x.StateID == stateLytFrom ).Select( x => x.ID );
				if( ! onok.Any() ) return false;
				var wids = DB.QueryCol<Id>( "SELECT ID FROM Works WHERE ItemType={1} AND ItemID IN ({0})", onok, P.Layout );
				// Worked through the queries below: export moves Works rows from Pending to Queued
				// and layouts from Run to DoneRun. After the swaps, refresh moves Works rows from
				// Queued to Pending and layouts from DoneRun to Run.
				S stateWorkFrom = S.Pending;
				S stateWorkTo = S.Queued;
				S stateLytTo = S.Run;
				S stateLytToB = S.DoneRun;
				if( args.TId == T.RefreshRuns ) {
					BA.Swap( ref stateWorkFrom, ref stateWorkTo );
					BA.Swap( ref stateLytToB, ref stateLytTo );
				}
				if( ! wids.IsBlank() ) {
					var q = new QueryBuilder();
					// Both the work rows themselves and any rows whose BatchID points at them are
					// moved.
					q.AppendQuery( "UPDATE Works SET StateID={2} WHERE StateID={1} AND ID IN ({0})", wids, stateWorkFrom, stateWorkTo );
					q.AppendQuery( "UPDATE Works SET StateID={2} WHERE StateID={1} AND BatchID IN ({0})", wids, stateWorkFrom, stateWorkTo );
					// Layout documents move only if at least one work row changed.
					var ok = DB.Exec( q ) > 0;
					if( ok)
						ok = DB.Exec( "UPDATE Documents SET StateID={2} WHERE StateID={1} AND ID IN ({0})", onok, stateLytTo, stateLytToB ) > 0;
					// Unless ESaveOutput is Skip, output handling runs even when the state updates
					// failed. ExportAndSend exports and sends code, while RefreshRuns deletes
					// layout outputs.
					if ( args.Get<PEngine.ESaveOutput>() != PEngine.ESaveOutput.Skip ) {
						if( args.TId == T.ExportAndSend )
							lcam.DoExportAndCodeSend( progress );
						else
							lcam.CheckAndDeleteLayoutOutputs();
					}
					// On success, a refresh event goes to every job linked through the layout view
					// models, and each distinct machine of the layouts gets a queue-changed event.
					if( ok ) {
						var ids = args.VMs?.OfType<LytVM>().Where( x => ! x.Jobs.IsBlank() )
											.SelectMany( x => x.Jobs ).Select( x => x.ID ).Distinct().ToList();
						if( ! ids.IsBlank() )
							ids.ForEach( x => DB.FireEvent( P.Job, x, Net.EventOp.Refresh ) );
						lcam.Select( x => x.MachineID ).Distinct().ForEach( mc => DB.FireMachineQChanged( mc, Net.EventOp.Add ) );
					}
					// Refreshing runs returns the sheet copies to stock (approve false), mirroring
					// the deduction made at export.
					if ( ok && args.TId == T.RefreshRuns ) {
						UpdateSheetQtyByState( setjob.UpdateSheetInventory ? lcam : lcam.Where( x => x.UsesRemnant() ), false, setjob );
					}
				}
				// Returns true once source-state layouts exist, even when no Works rows were
				// found.
				return true;
			case T.ChangeLTT:
				var first = lcam.First();
				// All layouts must share the first layout's machine and raw material; otherwise an
				// alert is shown.
				if( lcam.Any( x => first.MachineID != x.MachineID || !first.RM.EqualsIC( x.RM ) ) ) {
					BA.Out( EOut.Alert, XLator.XL( (Str)544 ) );
					return false;
				}
				// The choices are the pages compatible with that material, machine and current
				// page. The current page is preselected, and a negative pick means the user
				// cancelled.
				List<PageRef> oPg = LaserExtensions.GetCompatiblePages( RawMaterial.Find( first.RM ), first.MachineID, first.LTTPage ).ToList();
				var lpgs = oPg.Select( x => x.Desc ).ToArray();
				if( lpgs.IsBlank() ) return false;
				int pick = -1;
				using( progress.SuppressHere() )
					pick = UI.PickOne( lpgs, lpgs.IndexOf( first.LTTPage ), true );
				if( pick < 0 ) return false;
				PEngine.UpdateLTT( lcam, oPg[ pick ], progress );
				// This break leads to the final return false, so ChangeLTT, RefreshRun and
				// SplitLayout report false even after doing their work.
				break;
			case T.IssueCode:
				lcam.DoExportAndCodeSend( progress );
				return true;
			case T.MarkCompleted:
				// In the query phase the second argument is true, so this same call decides
				// availability. Outputs are deleted and a refresh is issued only when actually
				// applying.
				onok = lcam.Where( x => x.StateID == S.DoneRun ).Select( x => x.ID );
				if( onok.IsBlank() ) return false;
				var rc = PEngine.MarkLayoutsCompleted( onok, ! args.ApplyNow );
				if( rc && args.ApplyNow ) {
					if( ! setjob.IgnoreDeleteLayoutOuputs )
						lcam.CheckAndDeleteLayoutOutputs();
					PX.IssueCmd( ECmd.Refresh );
				}
				return rc;
			case T.RefreshRun:
				PEngine.RefreshOutOfDateLyts( lcam.Select( x => x.ID ), progress );
				break;
			case T.SplitLayout:
				// Splitting runs only in interactive calls; silent calls do nothing.
				if ( ! args.Silent ) {
					progress?.SuppressHere();
					lcam.SplitLayouts();
				}
				break;
			case T.AddRemnant:
				PEngine.UpdateRemnant( lcam.Select( x => x.ID ), progress );
				return true;
			case T.RemoveRemnant:
				PEngine.DeleteRemnant( lcam, progress );
				return true;
			}	// SHEET TRANSITION OPS
			return false;
		}
		/// <summary>
		/// Adjusts each sheet's inventory by the copies of the layouts on it: approve subtracts
		/// them, otherwise they are added back. Example: a sheet with Qty 10 and layouts of 2 and 3
		/// copies becomes 5 on approve and 15 otherwise. Sheets are fetched only for the layouts'
		/// distinct raw materials, and a layout whose sheet is not found is skipped. The export
		/// path runs CheckLayoutHasSheet before calling this with approve true.
		/// </summary>
		public static void UpdateSheetQtyByState( IEnumerable<Layout> layouts, bool approve, JobWorkflowSettings nestSet ) {
			if ( layouts.IsBlank() )
				return;
			if ( nestSet == null )
				nestSet = PX.Settings.Job;
			IEnumerable<Sheet> sheets = Sheet.GetAll( layouts.Select( x => x.RM ).Distinct() );
			foreach ( IGrouping<Id, Layout>? grp in layouts.GroupBy( x => x.SheetID ) ) {
				Sheet bg = sheets.Where( x => x.ID == grp.Key ).FirstOrDefault();
				if ( ! bg.IsNull() ) {
					int addedQty = grp.Sum( x => x.Copies );
					bg.UpdateInventoryQty( approve ? bg.Qty - addedQty : bg.Qty + addedQty, nestSet );
				}
			}
		}
		/// <summary>
		/// Acts on an in-work job in args.Item. cmdAble is worked out first: Plan needs plannable
		/// items, ForceRerun a positive iresult, and Queue4Nest something in the cut queue. NestJob
		/// needs no bend setups on any item, and ResetJob needs the opposite. MarkJobComplete is
		/// handled separately across all items. The other ids return cmdAble in the query phase and
		/// then dispatch.
		/// </summary>
		[TCallback(T.NestJob)]
		[TCallback(T.ResetJob)]
		[TCallback(T.Queue4Nest)]
		[TCallback(T.ExportJobs)]
		[TCallback(T.Plan)]
		[TCallback(T.ForceRerun)]
		[TCallback(T.MarkJobComplete)]
		public static bool DoJobTransition( TArgs args ) {
			if( args.Item == null ) return false;
			var showProgress = T.Plan == args.TId;
			if( args.Item.StateID != S.InWork ) return false;
			var job = (Job)args.Item;
			var cmdAble = true;
			var jobvms = args.VMs?.OfType<JobVM>().ToList();
			if( args.TId == T.Plan || args.TId == T.ForceRerun ) {
				if( job.Items.IsBlank() )
					cmdAble = false;
				else {
					// GetPlannables returns a list plus an int through iresult. Plan judges by the
					// list size, ForceRerun by iresult.
					var wl = Planning.GetPlannables( job.Items.Select( x => x.ID ), out int iresult );
					cmdAble = args.TId == T.Plan ? wl.Count > 0 : iresult > 0;
				}
			}
			if( args.TId == T.Queue4Nest ) {                
				cmdAble = JobStatus.Get( job.ID ).InCutQ > 0;
			}
			if( args.TId == T.NestJob || args.TId == T.ResetJob ) {
				showProgress = false;
				cmdAble = job.Items.All( x => x.BendSetups.IsBlank() );
				if ( args.TId == T.ResetJob )
					cmdAble = !cmdAble;
			}
			var setjob = PX.Settings.Job;
			if( args.TId == T.MarkJobComplete ) {
				if ( job.Items.IsBlank() )
					return false;
				// Each job goes through MarkJobsCompleted, with the second argument true in the
				// query phase. A success then also needs every part to be in an OK state; the
				// parts come from the matching view model, or are fetched by part id when there is
				// none. In the query phase one failing job makes the whole answer false. When
				// applying, each successful job's layout outputs are deleted unless settings say
				// to skip.
				for ( int i = 0; i < args.Items.Count; i++ ) {
					var ajob = args.Items[ i ] as Job;
					if ( ! ajob.IsNull() && ! ajob.Items.IsBlank() ) {
						var lrc = PEngine.MarkJobsCompleted( ajob, ! args.ApplyNow );
						if ( lrc ) {
							var parts = jobvms.Count <= i ? DB.Fetch<Part>( ajob.Items.Select( x => x.PartID ).Distinct() )
															: jobvms[ i ].Parts.Select( x => x.Item );
							lrc = ! parts.IsBlank() && ! parts.Any( x => ! EnumExtensions.IsOK( x.StateID ) );
						}
						if ( ! lrc && ! args.ApplyNow )
							return false;
						if( lrc && args.ApplyNow && ! ajob.Lyts.IsBlank() && ! setjob.IgnoreDeleteLayoutOuputs ) {
							var layouts = jobvms.Count <= i ? DB.Fetch<Layout>( ajob.Lyts )
								: jobvms[ i ].Lyts.Select( x => x.Item );
							if( layouts.Any() )
								layouts.CheckAndDeleteLayoutOutputs();
						}
						cmdAble |= lrc;
					}
				}
				return cmdAble;
			}
			if( ! args.ApplyNow ) return cmdAble;
			if( ! cmdAble ) return false;
			var ret = false;
			// Unloaded view models are refreshed before any case reads their parts and layouts.
			jobvms.Where( x => ! x.IsLoaded ).ForEach( x => x.Refresh() );
			switch( args.TId ) {
			case T.Plan:
				if( ! WorkflowExtensions.PlanJobs( jobvms ) ) 
					return false;
				break;
			case T.ForceRerun:
				// Layouts are collected before the plan is reset. ResetJob is then applied
				// silently to the jobs, and the layouts' outputs are deleted last.
				var lyts = jobvms.SelectMany( x => x.Lyts.Where( a => ! a.IsNull() ).Select( y => y.Item ) ).Distinct();
				Planning.DoResetPlan( jobvms.SelectMany( x => x.Parts ).Select( x => x.JobItemID ), UI.CtrlPressed );
				FSM.ApplyTransition( new TArgs( T.ResetJob, jobvms.Select( x => x.Item ).ToArray(), null ) { Silent = true } );
				lyts.CheckAndDeleteLayoutOutputs();
				break;
			case T.ExportJobs:
				args.RefreshAfter = false;
				return DoExportJobs( jobvms );
			case T.Queue4Nest:
				// Layout ids of the selected jobs whose state is not DoneWork are loaded into a
				// new DBSet, then exported and sent with a progress meter sized to their count.
				// This case returns false after sending.
				var lytids = args.Items.OfType<Job>().SelectMany(x => x.GetLyts().Where(a => a.Item2 != S.DoneWork).Select(a => a.Item1)).ToArray();
				if ( lytids.IsBlank() )
					return false;
				var set = new DBSet( true );
				var nestset = PX.Settings.Job;
				using( var prog = args.ProgressMeter( lytids.Length ) ) {
					set.Lyts[ lytids ].DoExportAndCodeSend( prog );
				}
				if( ret )
					PX.Out( EOut.General, (Str)380 );
				return false;
			}
			// showProgress is true only for Plan. While the engine is running, the task is
			// submitted and ret, still false here, is returned without running the nesting loop.
			if( showProgress && PEngine.IsRunning ) {
				if( args.TId == T.Plan) PEngine.SubmitTask();
				return ret;
			}
			ret = true;
			var nesting = PX.Settings.Job;
			using( var progress = args.ProgressMeter(-1) ) {
				// Items whose same-index view model is not a JobVM are skipped. Plan nests either
				// the parts of all selected jobs or only this job's parts, depending on
				// MixPartsFromMultipleJobs, and ret keeps the last result. NestJob and ResetJob
				// issue the nest command with a flag telling which of the two it is.
				for ( int i = 0; i < args.Items.Count; i++ ) {
					var item = args.Items[ i ];
					if ( args.VMs[ i ] is JobVM jobvm )
					{
						if( progress.IsCancelled() ) return false;
						progress.ReportOne();
						switch( args.TId ) {
						case T.Plan: 
							var vmparts = nesting.MixPartsFromMultipleJobs ? jobvms.SelectMany( x => x.Parts ) : jobvm.Parts;
							ret = NestParts( vmparts, nesting, progress ); 
							break;
						case T.NestJob:
						case T.ResetJob:
							PX.IssueCmd( ECmd.NestJob, args.TId == T.NestJob );
							break;
						}
					}
				}
				return ret;
			}	// do using progress
		}
		/// <summary>
		/// For each job, creates a folder under the chosen one named after its sanitized JobRef, or
		/// Job-&lt;number&gt; when JobRef is blank. The folder gets a CSV of the job's parts,
		/// copies of their CAD files and the job's layout export. Cancelling the dialog or choosing
		/// a path that is not a folder returns false with nothing written.
		/// </summary>
		private static bool DoExportJobs( IEnumerable<JobVM> jobvms ) {
			if( jobvms.IsBlank() ) return false;
			var jlist = jobvms.ToList();
			var files = new List<string>();
			static string getJobPath( Job job ) {
				return job.JobRef.IsBlank() ? $"Job-{job.JobNumber}" : PX.SanitizeFilename( job.JobRef );
			}
			var folderDlg = new System.Windows.Forms.FolderBrowserDialog() { ShowNewFolderButton = true, SelectedPath = sLastJobFolder };
			folderDlg.ShowNewFolderButton = true;
			if( folderDlg.ShowDialog() != System.Windows.Forms.DialogResult.OK )
				return false;
			if( ! folderDlg.SelectedPath.IsDir() )
				return false;
			sLastJobFolder = folderDlg.SelectedPath;
			// Every folder and CSV path is created before any writing starts, so files[i] lines up
			// with jlist[i].
			jlist.ForEach( x => {
				var act = getJobPath(x.Item);
				var dirj = Path.Combine( folderDlg.SelectedPath, act );
				Directory.CreateDirectory(dirj);
				files.Add( Path.Combine(dirj, act + ".csv") );
			});
			var sb = new StringBuilder();
			var db = new DBSet( true );
			var xlJobArt = XLator.XL( (Str)21 );
			for( int i=0; i < jlist.Count; i++ ) {
				var job = jlist[i];
				var f = files[i];
				if( f.IsBlank() ) continue;
				var dir = Path.GetDirectoryName( f );
				db.Parts.Load( job.Item.Items.Select( x => x.PartID ).Distinct() );
				sb.Clear();
				sb.AppendLine( "PartName,Quantity,DueDate,Priority,RawMaterial,Customer" );
				job.Parts.ForEach( part => {
					var p = db.Parts[ part.ID ];
					var ji	= part.JobItem;
					// The customer falls back from the job item to the part and then to the job. A
					// customer containing the text XLator.XL returns for string 21 is blanked.
					var customer = ji.Customer.IsBlank() ? p.Customer : ji.Customer;
					if( customer.IsBlank() ) customer = job.Item.Customer;
					if( customer.ContainsIC( xlJobArt ) ) customer = "";
					var sfile = Local.GetCADFile(p);
					// When the part's CAD file exists, it is copied next to the CSV as the part
					// name plus its extension, overwriting any existing file. CADPath on the
					// loaded part is then set to that file name, so the CSV row names the copy.
					if( sfile.IsFile() ) {
						var nfile = Path.Combine(dir, p.Name+sfile.GetPathExtn());
						File.Copy( sfile, nfile, true );
						p.CADPath = Path.GetFileName(nfile);
					}
					sb.AppendFormat( $"{p.CADPath},{part.Qty},{BConverters.DueToDT(ji.DueDate).ToShortDateString()},{ji.Priority},{p.RM},{customer}" ).AppendLine();
				});
				File.WriteAllText( f, sb.ToString() );
				job.Lyts.ExportCSV( dir, db, true );
				BA.Out( EOut.General, XLator.XL((Str)381)+" '"+f+"'" );
			}
			return true;
		}
		/// <summary>
		/// Switches part and layout view models between showing names and showing numbers. In the
		/// query phase, Number is offered when any view model shows names, and Name when any shows
		/// numbers. Layout view models count only when some layout's work is not done. Applying
		/// flips the flag on the view models that differ and refreshes them; switching to names
		/// also clears the selection and reloads the view.
		/// </summary>
		[TCallback(T.Name)]
		[TCallback(T.Number)]
		public static bool DoPartLayoutOps(TArgs args) {
			if( ! args.Items.Any( x => (x.ProfileID == PID.Part || x.ProfileID == PID.Layout) ) )
				return false;
			var pvms = args.VMs.OfType<PartVM>();
			var lvms = args.VMs.OfType<LytVM>();
			if( !args.ApplyNow ) {
				if( pvms.Any() ) {
					if( args.TId == T.Number ) {
						if( pvms.Any( x => x.EditName ) )
							return true;
					}
					if( args.TId == T.Name ) {
						if( pvms.Any( x => ! x.EditName ) )
							return true;
					}
				}
				if( lvms.Any( x => ! (x.WorkState == S.DoneWork) ) ) {      
					if ( args.TId == T.Number ) {
						if ( lvms.Any( x => x.EditName ) )
							return true;
					}
					if ( args.TId == T.Name ) {
						if ( lvms.Any( x => ! x.EditName ) )
							return true;
					}
				}
				return false;
			} else {
				var ret = false;
				args.RefreshAfter = false;
				if( pvms.Any() ) { 
					switch( args.TId ) {
					case T.Name:
						pvms.Where( x => ! x.EditName ).ForEach( x => { x.EditName = true; x.Refresh(); } );
						ret = true;
						break;
					case T.Number:
						pvms.Where( x => x.EditName ).ForEach( x => { x.EditName = false; x.Refresh(); } );
						ret = true;
						break;
					}
				}
				if( lvms.Any() ) {
					switch( args.TId ) {
					case T.Name:
						lvms.Where( x => ! x.EditName ).ForEach( x => { x.EditName = true; x.Refresh(); } );
						ret = true;
						break;
					case T.Number:
						lvms.Where( x => x.EditName ).ForEach( x => { x.EditName = false; x.Refresh(); } );
						ret = true;
						break;
					}
				}
				if ( ret && args.TId == T.Name ) {
					Hub.Selection = null;
					if ( args.VMs.Count > 0 )
						PX.IssueCmd( ECmd.ReloadView );
				}
				return ret;
			}
		}
		/// <summary>
		/// Only part view models with a job item take part, and any that belong to the order job
		/// block the transition. Reset is refused once a Works row, joined through LytParts to
		/// these items, has state '1006' or above '30000'. Planning then needs a non-empty
		/// plannable list, and reset needs a positive iresult.
		/// </summary>
		[TCallback(T.PlanParts)]
		[TCallback(T.ResetPlan)]
		public static bool DoPlanParts(TArgs args) {
			var pvms = args.VMs?.OfType<PartVM>().Where( x => ! x.JobItem.IsNull() ).ToArray();
			if( pvms.IsBlank() ) return false;
			if( pvms.Any( x => x.JobItem.JobID == Job.OrderID ) ) return false;
			if( args.TId == T.ResetPlan ) {
				var prods = 0 < (int)DB.Query<Id>( "SELECT TOP 1 LytID FROM LytParts,Works WHERE JobItemID=JobItem AND (StateID='1006' OR StateID > '30000') AND JobItemID IN ({0})", pvms.Select( x => x.JobItemID ) );
				if ( prods )
					return false;
			}
			var wl = Planning.GetPlannables( pvms.Select( x => x.JobItem.ID ), out int iresult );
			var ok = args.TId == T.PlanParts ? wl.Count > 0 : iresult > 0;
			if( ! ok ) return false;
			if( ! args.ApplyNow ) return true;
			// Nesting follows planning only when planning succeeded and the engine is not running;
			// otherwise the planning result is returned as it is.
			if( args.TId == T.PlanParts ) {
				args.RefreshAfter = false;
				ok = WorkflowExtensions.PlanItems( pvms );
				if( PEngine.IsRunning )
					return ok;
				if( ok )
					ok = NestParts( pvms, PX.Settings.Job );
			} else {
				using( Hourglass.Here ) {
					Planning.DoResetPartPlan( pvms.Select( x => x.JobItem.ID ), null, UI.CtrlPressed );
				}
				ok = true;
			}
			return ok;
		}
		[TCallback(T.ItemQC)]
		public static bool DoMarkPartsCompleted(TArgs args) {
			var pvms = args.VMs?.OfType<PartVM>().Where( x => ! x.JobItem.IsNull() ).ToArray();
			if( pvms.IsBlank() ) return false;
			if( pvms.Any( x => x.JobItem.IsNull() || x.JobItemStatus.InBendQ == 0 ) ) return false;
			if( ! args.ApplyNow ) return true;
			ItemExtensions.FillWorksteps(pvms );
			var works = pvms.SelectMany( x => x.WorkSteps.Where( w => w.StateID == S.Queued && w.Process == EProcess.CtlQC ).Select( y =>(x,y))).ToList();
			// notes is a set, so each job gets exactly one refresh event however many of its items
			// changed.
			var notes = new HashSet<(P bid, Id id)>();
			using (DB.BatchSave()) {
				works.ForEach(wi => {
					var ji = wi.x.JobItem;
					ji.QtyDone += wi.x.JobItemStatus.InBendQ;
					if( ji.QtyDone > ji.Qty ) 
						ji.QtyDone = ji.Qty;
					wi.y.Todo -= wi.x.JobItemStatus.InBendQ;
					if( wi.y.Todo < 0 ) wi.y.Todo = 0;
					if( wi.y.Todo == 0 )
						wi.y.SetState( S.DoneWork, E.OKAsIs );
					else
						DB.Save(wi.y);
					DB.Save( ji );
					notes.Add( (P.Job, ji.JobID) );
				});
			}
			// After saving, each distinct job that PEngine reports as completed is set to
			// DoneWork.
			pvms.Select( x => x.Job ).Distinct().ForEach( j => {
				if( PEngine.IsJobCompleted( j.ID ) ) {
					j.SetState( S.DoneWork, E.OKAsIs );
					notes.Add( (P.Job, j.ID) );
				}
			});
			notes.ForEach( x => DB.FireEvent( x.bid, x.id, Net.EventOp.Refresh ) );
			return true;
		}

		/// <summary>
		/// Passes the job item ids of the parts to the nest queue processing, which calls back with
		/// chunks of ids to nest. Progress advances once per chunk, and only when parts from
		/// several jobs are mixed. Any exception makes the method return false; otherwise it
		/// returns true.
		/// </summary>
		private static bool NestParts( IEnumerable<PartVM> parts, JobWorkflowSettings nestSet, IProgressMeter progress = null ) {
			try {
				using( Hourglass.Here ) {
					Planning.ProcessNestQueue(nestSet, ( ids, key ) => {
						PEngine.DoNesting( new Net.WorkChunk( Net.EWork.Nest, ids ) );
						if ( nestSet.MixPartsFromMultipleJobs )
							progress.ReportOne();
					}, parts.Where( x => ! x.JobItem.IsNull() ).Select( x => x.JobItem.ID ).ToArray() );
				}
				return true;
			} catch {}
			return false;
		}
		/// <summary>
		/// AssignCAD and ConvertToSM are offered when some item is in the CAD-required or create
		/// state respectively; applying them runs their helper and returns false. For the other
		/// ids, any CAD-required item blocks the transition. BeginBending and BeginItem also need
		/// every part in the Last, Archived or Archive state, and BeginItem refuses bend-machine
		/// toolings whose part is Archived.
		/// </summary>
		[TCallback(T.AssignCAD)]
		[TCallback(T.MarkProduction)]
		[TCallback(T.BeginBending)]
		[TCallback(T.Begin)]
		[TCallback(T.BeginCut)]
		[TCallback(T.BeginBend)]
		[TCallback(T.BeginItem)]
		[TCallback(T.ConvertToSM)]
		public static bool DoPartTransition( TArgs args ) {
			if( args.TId == T.AssignCAD ) {
				if( !args.Items.Any( x => x.StateID == S.CADReqd ) ) return false;
				if( !args.ApplyNow ) return true;
				DoAssignCAD( args );
				return false;
			}
			if( args.TId == T.ConvertToSM ) {
				if( !args.Items.Any( x => x.StateID == S.Create ) ) return false;
				if( !args.ApplyNow ) return true;
				DoConvertToSheetMetal(args);
				return false;
			}
			if( args.Items.Any( x => x.StateID == S.CADReqd ) ) return false;
			if( args.TId != T.BeginBending && args.TId == T.BeginItem ) {
				if( args.Items.OfType<Tooling>().Any( x => x.StateID == S.None ) ) return false;
			}
			var isBegin = args.TId == T.BeginBending || args.TId == T.BeginItem;
			if( isBegin ) {    // check parts can really begin
				var parts = ( args.TId == T.BeginBending
								? (IEnumerable<IWorkItem>)args.Items
								: args.VMs.OfType<ToolingVM>().Select( x => x.Part ).Select( x => x.Item ) );
				if( ! parts.All( x => x.StateID == S.Last || x.StateID == S.Archived || x.StateID == S.Archive ) )
					return false;
				if( args.TId == T.BeginItem ) {
					if( args.VMs.OfType<ToolingVM>().Any( x => x.Machine.Process == EProcess.Bend && x.Part.Item.StateID == S.Archived ) )
						return false;
				}
			}
			if( args.TId == T.MarkProduction ) {
				if( args.Items.Any( x => x.StateID == S.CADReqd ) ) return false;
			}
			// Builds part and machine-id pairs before the begin transitions run. BeginBending asks
			// for machines unless the call is silent; in silent mode macids stays null and setmacs
			// is true. Whenever setmacs is true, the part's tooling arguments are left empty
			// instead of listing machines. BeginItem pairs each part with the machines of its
			// selected toolings.
			if( args.ApplyNow && isBegin ) {
				int[] macids = null;
				var silent = true;
				var cols = new List<(Part,int[])>();
				var setmacs = false;
				if ( args.TId == T.BeginBending ) {
					if ( args.Silent )
						setmacs = true;
					if ( ! setmacs )
						macids = MachinePickerDlg.Pick( out silent );
					if ( ! macids.IsBlank() ) {
						// The order of the ids does not matter. Example: available machines 3, 1,
						// 2 and picked 2, 3, 1 both sort to 1, 2, 3, so setmacs becomes true.
						setmacs = Machine.Available.Select( x => x.ID ).OrderBy(x => x).SequenceEqual(macids.OrderBy( x => x));
					}
					if ( setmacs || ! macids.IsBlank() ) {
						args.Items.OfType<Part>().ForEach( x => {
							cols.Add( (x, macids) );
						} );
						cols.GroupBy( x => x.Item1 ).ForEach( x => PEngine.DeleteOuputs( x.Key, false ) );
					}
				} else if ( args.TId == T.BeginItem ) {
					args.VMs.OfType<ToolingVM>().GroupBy( x => x.Part.Item ).ForEach( x => {
						cols.Add( (x.Key, x.Select( a => a.Machine.ID ).ToArray()) );
					} );
				}
				if ( cols.IsBlank() )
					return false;
				foreach( var (part,mids) in cols ) {
					part.ToolingArguments.Clear();
					// silent is changed only by the picker's out value, and it is stored in each
					// part's CutPartOnScrap flag.
					part.SetTmp( ETmpFlag.CutPartOnScrap, silent );
					if ( ! setmacs )
						part.ToolingArguments.AddRange( mids.Select( x => new ToolingArg(x) ) );
				}
			}
			// While the engine runs, every id except BeginItem stops here. BeginBending and
			// MarkProduction report true, and the others report ApplyNow.
			if ( args.TId != T.BeginItem && PEngine.IsRunning ) {
				if( args.TId == T.BeginBending || args.TId == T.MarkProduction ) return true;
				return args.ApplyNow;
			}
			if ( ! args.ApplyNow ) return true;
			var ret = true;
			using( var progress = args.ProgressMeter(-1) ) {
				for( int i = 0; i < args.Items.Count; i++ ) {
					var item = args.Items[ i ];
					var vm = args.VMs != null && args.VMs.Count > i ? args.VMs[ i ] : null;
					if( progress.IsCancelled() ) return false;
					progress.ReportOne();
					switch( args.TId ) {
					case T.MarkProduction:
						// Import runs only when the state change to Produce succeeds.
						if( item.SetState( S.Produce, E.OKAsIs, item.StateID ) )
							PEngine.ImportPart( item.ID );
						break;
					case T.BeginBending:
					case T.BeginItem:
						var state = S.BOBeg;
						IVModel pvm = vm;
						// For BeginItem the work is done on the tooling's part rather than on the
						// tooling itself.
						if( args.TId == T.BeginItem ) {
							var tvm = vm as ToolingVM;
							if( tvm != null ) {
								pvm = tvm.Part;
								item = tvm.Part.Item;
							}
						}
						if( item == null ) continue;
						var bpart = item as Part;
						// Parts with no bends go to NoBends instead of BOBeg. Only BOBeg starts
						// bending, while cut tooling starts in both cases. These two ids always
						// leave ret false.
						if ( bpart != null && bpart.BendCount == 0 )
							state = S.NoBends;
						if( item.SetState( state, E.OKAsIs, item.StateID ) ) {
							if ( state == S.BOBeg ) {
								if ( pvm != null )
									pvm.Refresh();
								PEngine.DoBending( item.ID );
							}
							if ( pvm != null )
								pvm.Refresh();
							PEngine.DoCutTooling( item.ID );
						}
						ret = false;
						break;
					case T.Begin:
						PEngine.ImportPart( item.ID );
						break;
					case T.BeginBend:
						PEngine.DoBending( item.ID );
						break;
					case T.BeginCut:
						PEngine.DoCutTooling( item.ID );
						break;
					}
				}
				return ret;
			}	// do using progress
		}
		/// <summary>
		/// For each part, the model is sheet-metalized, CADPath is cleared, and the part is saved,
		/// moved to Produce and imported. Parts without a model are skipped. An APIException is
		/// mapped to a message for its code and alerted with the part name, and the loop continues;
		/// other exception types are not caught here. Returns true whenever the list is non-empty.
		/// </summary>
		static bool DoConvertToSheetMetal( TArgs args ) {
			var parts = args.Items.OfType<Part>().ToList();
			if( parts.Count == 0 ) return false;
			using( var progress = args.ProgressMeter(-1) ) {
				for( int i = 0; i < parts.Count; i++ ) {
					Part part = parts[ i ];
					try {
						var pfx = PartUtils.GetFPart( part, null );
						if( pfx.IsNull() ) continue;
						pfx.SheetMetalize( true );
						part.CADPath = "";
						PartUtils.SaveFX( part, pfx, null, true );
						part.SetState( S.Produce, E.OKAsIs, part.StateID );
						PEngine.ImportPart(part.ID);
					} catch( APIException e ) {
						Str errstr = e.Code switch { 
						  EResult.PartTooThick => (Str)654,
						  EResult.NoBendSurfacesFound => (Str)655,
						  EResult.PartTooThin => (Str)656,
						  EResult.PartTooSmall => (Str)657,
						  EResult.NeedSurfaceModel => (Str)653,
						  _ => (Str)10,
						};
						BA.Out( EOut.Alert, part?.Name + ": " + XLator.XL( errstr ) );
					}
				}
				return true;
			}
		}
		/// <summary>
		/// Matches the chosen files to CAD-required parts, copies each matched file into a temp
		/// folder under its part's name plus the original extension, and imports those copies. The
		/// result is true when the first item returned by AddParts is positive.
		/// </summary>
		static bool DoAssignCAD( TArgs args ) {
			var parts = args.Items.Where( x => x.StateID == S.CADReqd ).OfType<Part>().ToList();
			if( parts.Count == 0 ) return false;
			using( var progress = args.ProgressMeter(-1) ) {
				var filenames = UI.SelectFiles( ESelectFile.AssignCAD, true );
				if( filenames.IsBlank() ) return false;
				using var tmp	= TmpDir.New( "AssignCAD" ).Sub( null );
				List<(Part part, string fullname)> lm = new List<(Part, string)>();
				int ntries = 1;	// first pass matches names exactly, second by prefix
				for ( int pass = 0; pass < ntries; pass++ ) {
					// Files are scanned from the end so that RemoveAt keeps the lower indices
					// valid, and each match removes both the part and the file. Example: parts A
					// and B with files a.dxf and B_rev.dxf: pass 0 pairs A with a.dxf
					// case-insensitively, and pass 1 pairs B because B_rev starts with B.
					for( int i = filenames.Count-1; i >=0; i-- ) {
						if ( parts.Count == 0 ) break;
						var fnoe = filenames[i].GetNameWOExtn();
						var ifound = parts.IndexOf( x => (pass == 0 && fnoe.EqualsIC(x.Name))|| (pass == 1 && fnoe.StartsWithIC(x.Name)) );
						if( ifound >= 0 ) {
							lm.Add( (parts[ifound], filenames[i]) );
							parts.RemoveAt( ifound );
							filenames.RemoveAt( i );
						}
					}
					// The prefix pass runs only if the exact pass leaves both parts and files
					// unmatched.
					if (pass == 0 && parts.Count > 0 && filenames.Count > 0)
						ntries = 2;
				}
				// allow a match just by being a sequence between unmatched
				for( int i = 0, j = 0; i < parts.Count && j < filenames.Count; i++, j++ ) {
					// The first leftover part is paired with the first leftover file, and so on up
					// to the shorter list.
					lm.Add( (parts[ i ], filenames[ j ]) );
				}
				if( lm.Count == 0 ) return false;
				var nfn = new List<string>();
				foreach ( var l in lm ) {
					var part = l.part;
					var fullname = l.fullname;
					var ext = fullname.GetPathExtn();
					nfn.Add( tmp.Combine( part.Name + ext ) );
					File.Copy( fullname, nfn.Last(), true );
				}
				var importrule = PX.Settings.Import;
				return DB.AddParts( nfn, importrule, progress ).Item1 > 0;
			}
		}
		/// <summary>
		/// CreateNestJob needs exactly one item. When an assembly already has layouts, at least one
		/// BOM part must also be plannable on a bend machine. Applying it opens the nesting wizard
		/// and returns false. NestParts needs every assembly to have layouts.
		/// </summary>
		[TCallback(T.CreateNestJob)]
		[TCallback(T.NestParts)]
		public static bool DoAssyTransition( TArgs args ) {
			var assyvms = args.VMs.OfType<AssyVM>().ToList();
			if( args.TId == T.CreateNestJob ) {
				if( args.Items.Count != 1 ) return false;
				if( assyvms.Any( x => x.Lyts.Count > 0 ) ) {
					var machs = Machine.Available.Where( x => x.Process == EProcess.Bend );
					if( 0 == Planning.GetAssyPlannables( assyvms.SelectMany( x=> x.Item.BOM.Where( a => a.ProfileID == PID.Part ).Select( b => b.ID ) ), machs, null ).Count )
						return false;
				} 
			}
			if( args.TId == T.NestParts ) {
				if( args.Items.OfType<Assy>().Any( x => ! x.Lyts.Any() ) )
					return false;
			}
			if( ! args.ApplyNow ) return true;
			switch( args.TId ) {		// do ops
			case T.CreateNestJob:
				PXWizard.NestAssembly( args.Item as Assy ); 
				return false;
			case T.NestParts:
				List<Layout> layouts = assyvms.SelectMany( x => x.Lyts ).Select( x => x.Item ).ToList();
				if ( layouts.Count == 0 )
					return false;
				// Each layout is deleted along with its outputs, and the loop stops early on
				// cancel. A refresh event then goes to each assembly even after a cancel.
				using( var progress = layouts.ProgressMeter( args.Silent, -1 ) ) {
					foreach( var lyt in layouts ) {
						if ( progress.IsCancelled() )
							break;
						DB.Delete( lyt );
						PEngine.DeleteOutputs( lyt, null );
						((IProgress<int>)progress).Report( 1 );
					}
					assyvms.ForEach( x => DB.FireEvent( P.Assy, x.ID, Net.EventOp.Refresh ) );
				}
				break;
			}
			return true;
		}
	}
}
