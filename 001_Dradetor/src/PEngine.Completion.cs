/*
 * Completes jobs, layouts and partial sheet runs by rewriting Works, JobItems and Documents rows,
 * then fires change events and can export completion CSV files. MarkJobsCompleted and
 * MarkLayoutsCompleted queue their updates in one QueryBuilder and run it with DB.Exec near the
 * end. Both use UpdateTasks to move finished cut quantities onto bending works, or straight into
 * JobItems.QtyDone. SheetsCompleted records a partial run on one layout and hands off to
 * Trigger.Complete once nothing is left to do.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Flux.API;

namespace Dradetor;

public static partial class PEngine
{
	/// <summary>
	/// Mark a job as DONE
	/// </summary>
	public static bool MarkJobsCompleted(Job job, bool onlycheck)
	{
		// With onlycheck the method only reports whether completion is allowed and changes
		// nothing; otherwise it completes the job and returns true. A job with no items is never
		// completable.
		if (job.Items.IsBlank())
		{
			return false;
		}
		var itemids = job.Items.Select(x => x.ID).ToList();
		var cuttasks = new List<Bag>();
		
		if (!job.Lyts.IsBlank())
		{
			// Each LytParts row becomes a cut task bag, and its JobItemID can name a job item
			// outside this job; the loop further down handles those.
			cuttasks = DB.Query($"SELECT ID,JobItemID,Qty FROM LytParts WHERE LytID IN ({{0}})", job.Lyts).ToBags();
			if (onlycheck && !cuttasks.IsBlank()) { //check for subtasks being planned or in progress
				// When layouts have parts, the check covers the job items on those layouts instead
				// of the job's own items.
				return !Planning.AnyPlannableInState(cuttasks.Select(x => x.GetID("JobItemID")), EState.InProgress);
			}
		}
		//for incomplete sheets check for Planned or InProgress status
		if (onlycheck) { //check for if any works not in progress or planned
			return !Planning.AnyPlannableInState(itemids, EState.InProgress);
		}
		
		var lyts = job.Lyts;
		var sb = new QueryBuilder();

		job.Items.ForEach(x => x.QtyDone = x.Qty);
		
		//executed for incomplete job, but lyt is present
		if (!lyts.IsBlank())						
		{

			sb.AppendQuery($"UPDATE Works SET StateID={{2}}, Todo='0' WHERE ItemType={{1}} AND ItemID IN ({{0}})",
				lyts, EntityID.Lyt, EState.Completed);
			sb.AppendQuery($"UPDATE Documents SET StateID={{0}} WHERE ID IN ({{1}})",
				EState.Completed, lyts);
		}
		
		// Machines are read before the batch runs; UpdateTasks appends bend machines, and the list
		// drives the machine queue events.
		var jcmac = DB.QueryCol<int>($"SELECT DISTINCT MachineID FROM Works WHERE JobItem IN ({{0}})", itemids);
		sb.AppendQuery($"UPDATE Works SET StateID={{1}}, Todo='0' WHERE JobItem IN ({{0}})", itemids /*itemids->jobitems*/, EState.Completed);
		sb.AppendQuery($"UPDATE JobItems SET QtyDone=Qty WHERE JobID={{0}}", job.ID);
		sb.AppendQuery($"UPDATE Documents SET StateID={{0}} WHERE ID={{1}}", EState.Completed, job.ID);
		var jids = new List<Id>{job.ID};
		
		//do nothing for jobs without bending subtask for now
		if (!cuttasks.IsBlank())
		{
			var ji = DB.Fetch<JobItem>(cuttasks.Select(x => x.GetID("JobItemID")).Distinct());
			foreach (var ct in cuttasks)
			{
				var jid = ct.GetID("JobItemID");
				var ctt = ct.GetN("Qty");
				var ctid = ct.GetID("ID");
				var jitem = ji.Where(x => x.ID == jid).FirstOrDefault();
				// Example: a shared layout part whose job item belongs to another job, with Qty 10
				// and QtyDone 4, enters this branch; this job's items and finished foreign items
				// are skipped.
				if (!itemids.Contains(jid) && (jitem.Qty != jitem.QtyDone)) //only for Bending jobs
				{
					//get matching Bending tasks
					var bt = DataUtil.ToBags(DB.Query($"SELECT ID, JobItem, Todo FROM Works WHERE ItemID IN ({{0}}) AND StateID IN ({{1}},{{2}},{{3}},{{4}})", ctid, EState.Planned, EState.InProgress, EState.BendPartiallyCompleted, EState.Completed));
					// bt holds the works whose ItemID is this layout part and serves as cut-task
					// input to UpdateTasks; bts holds all bending works of their job items in ID
					// order, the order UpdateTasks fills them in.
					var bts = new List<Bag>();
					if (bt.Any()) {
						bts = DataUtil.ToBags(DB.Query($"SELECT ID, JobItem, ItemID, Todo, Total, MachineID, StateID FROM Works WHERE JobItem IN ({{0}}) AND Process={{1}} ORDER BY ID",
							bt.Select(x => x.GetID("JobItem")), EProcess.Bending));
					}
					UpdateTasks(bt, bts, sb, jcmac);

					sb.AppendQuery($"UPDATE Works SET StateID={{1}},Todo=0 WHERE ItemID={{2}} AND JobItem={{0}}", jid, EState.BendPartiallyCompleted, ctid);
					jids.Add(jitem.JobID);
				}
			}
		}
		// Runs before DB.Exec because UpdateRemnant, called without a meter, skips layouts whose
		// works are already Completed; while completion is only queued, these layouts still get
		// their remnants.
		UpdateRemnant(lyts);

		DB.Save(job);
		DB.Exec(sb);
		jids.Distinct().ForEach(jid =>  DB.FireEvent(EntityID.Job, jid, Dradetor.Net.EventOp.Edit));
		jcmac.Distinct().ForEach(id => DB.FireMachineQChanged(id, Dradetor.Net.EventOp.Edit));
		
		//export csv files
		if(PX.Settings.Job.ExportJobCompletionCSV)
		{
			var path = PX.Settings.Report.JobReportsExportPath;
			var name = job.JobRef;
			if (name.IsBlank())	
			{
				name = job.Name.GetNameWOExtn();
			}
			(new JobVM(job).Lyts).ExportCompletionCSV(path, name);
		}

		return true;
	}

	static void UpdateTasks(List<Bag> cutTasks, List<Bag> bendTasks, QueryBuilder query, List<int> macs)
	{
		//interable version of layout completed 
		var jids = new List<Id>();
		var touchedBendTasks = new HashSet<Bag>();	
		foreach(var grp in cutTasks.GroupBy(x => x.GetID("JobItem"))) {
			jids.Add(grp.Key);
			var groupBendTasks = bendTasks.Where(x => grp.Key == x.GetID("JobItem"));
			if (groupBendTasks.IsBlank()) {
				//write it off if no bend subtask
				query.AppendQuery($"UPDATE JobItems SET QtyDone=(QtyDone+{{1}}) WHERE ID={{0}}", 
					grp.Key, grp.Sum(x => x.GetN("Todo")) );
			} else {
				//for each cut task, create bend tasks according to the todo in cut task
				foreach (var cc in grp) {
					var todo = cc.GetN("Todo");
					foreach(var b in groupBendTasks) {
						if (todo <= 0) break;
						var btodo = b.GetN("Todo");
						var btotal = b.GetN("Total");
						switch (b.Get<EState>("StateID"))
						{
							case EState.InProgress: break;
							case EState.Completed: break;
							default:
								if (btodo < btotal) {
									var cnt = Math.Min(btotal - btodo, todo);
									todo -= cnt;
									btodo += cnt;
									b.Set("Todo", btodo);
									touchedBendTasks.Add(b);
									macs.Add(b.GetN("MachineID"));
								}
							break;
						}
					}
				}
			}
			//mark all cut tasks as completed
			foreach(var x in grp)
			{
				query.AppendQuery($"UPDATE Works SET StateID={{3}}, Todo='0' WHERE StateID IN ({{1}},{{2}}) AND ID={{0}}",
					x.GetID("ID"), EState.Planned, EState.InProgress, EState.Completed);	
			}
		}
		//reconcile todos -> totals
		foreach(var bt in touchedBendTasks) {
			var todo = bt.GetN("Todo");
			var total = bt.GetN("Total");
			var id = bt.GetID("ID");
			var jid = bt.GetID("JobItem");
			var itemid = bt.GetID("ItemID");
			var mid = bt.GetN("MachineID");
			//add row for batching
			var wk = DB.FetchOne<Work>("JobItem={0} AND StateID={1} AND Total > 0 AND Todo=Total AND MachineID={2}", jid, EState.Planned, mid);
			var diff = total - todo;
			if (diff > 0) {
				query.AppendQuery($"UPDATE Works SET Todo=0, Total={{1}}, StateID={{2}} WHERE ID={{0}}", id, diff, EState.BendPartiallyCompleted);
			} else {
				query.AppendQuery($"DELETE FROM Works WHERE ID={{0}}", id);
			}
			if (wk != null) { 
				wk.Todo = wk.Total = wk.Todo + todo;
			} else {
				wk = Planning.NewBendWork(jid, todo, itemid, mid);
				wk.Todo = todo;
				wk.StateID = EState.Planned;
			}
			DB.Save(wk);
			macs.Add(wk.MachineID);
		}
	}
	
	/// <summary>
	/// Returns false when no layout work is Planned or InProgress; with onlycheck it returns true
	/// without changing anything.
	/// </summary>
	public static bool MarkLayoutsCompleted(IEnumerable<Id> lytids, bool onlycheck)
	{	
		var lswid = DB.QueryCol<Id>($"SELECT ID FROM Works WHERE ItemType={{1}} AND ItemID IN ({{0}}) AND StateID IN ({{2}}, {{3}})", lytids, EntityID.Lyt, EState.Planned, EState.InProgress);
		var jobids = new List<Id>();
		var macs = new List<int>();
		if (lswid.IsBlank()) {
			return false;
		}
		if (onlycheck) {
			return true;
		}
		//mark all tasks completed
		var sb = new QueryBuilder();
		sb.AppendQuery($"UPDATE Works SET StateID={{3}}, Todo='0' WHERE StateID IN ({{1}},{{2}}) AND ID IN ({{0}})", lswid, EState.Planned, EState.InProgress, EState.Completed);
		// Cut tasks are the open works batched under the layout works through BatchID, and their
		// job items select the bending works.
		var cuttasks = DataUtil.ToBags(DB.Query($"SELECT ID, JobItem, Todo FROM Works WHERE BatchID IN ({{0}}) AND StateID IN ({{1}},{{2}})", lswid, EState.Planned, EState.InProgress));
		var bendtasks = DataUtil.ToBags(DB.Query($"SELECT ID, JobItem, ItemID, Todo, Total, MachineID, StateID FROM Works WHERE JobItem IN ({{0}}) AND Process={{1}} ORDER BY ID",				
			cuttasks.Select(x => x.GetID("JobItem")), EProcess.Bending));
		UpdateTasks(cuttasks, bendtasks, sb, macs);
		jobids = cuttasks.Select(x => x.GetID("JobItem")).ToList();

		sb.AppendQuery($"UPDATE Documents SET StateID={{0}} WHERE ID IN ({{1}})", EState.Completed, lytids);
		// Called before DB.Exec for the same reason as in MarkJobsCompleted.
		UpdateRemnant(lytids);
		DB.Exec(sb);
		var jobs = new List<Id>();
		if (!jobids.IsBlank())
		{
			
			lytids.ForEach(id => DB.FireEvent(EntityID.Lyt, id, Dradetor.Net.EventOp.OnComplete));
			//now check if the associated jobs are done
			
			jobs = DB.QueryCol<Id>($"SELECT DISTINCT JobID FROM JobItems WHERE ID IN ({{0}})", jobids.Distinct()).ToList();
			jobs.ForEach(id => DB.FireEvent(EntityID.Job, id, Dradetor.Net.EventOp.Edit));
		}
		var ctx = new DBSet(true);
		var path = PX.Settings.Report.JobReportsExportPath;
		var set = PX.Settings.Job;
		if (set.ExportJobCompletionCSV)
		{
			ctx.Lyts.Load(lytids);
			if (jobs.Count > 0) {
				ctx.Jobs.Load(jobs);
			}
			ctx.Lyts.Select(x => new LytVM(x)).ToList().ForEach(x => (new [] { x }).ExportCompletionCSV(path, x.Title, ctx));
		}

		if(!jobs.IsBlank())
		{
			foreach(var j in jobs.Distinct())
			{
				// Runs after the batch, so IsJobCompleted sees the new work states.
				if (IsJobCompleted(j)) {
					DB.Exec($"UPDATE Documents SET StateID={{0}} WHERE ID={{1}}", EState.Completed, j);
					DB.FireEvent(EntityID.Job, j, Dradetor.Net.EventOp.Edit);
					if(set.ExportJobCompletionCSV)
					{
						var job = ctx.Jobs[j];
						var name = job.JobRef;
						if (name.IsBlank())	
						{
							name = job.Name.GetNameWOExtn();
						}
						(new JobVM(job).Lyts).ExportCompletionCSV(path, name, ctx);
					}
				}
			}
		}
		macs.ForEach(x => DB.FireMachineQChanged(x, Dradetor.Net.EventOp.Add));	

		return true;
	}
	
	public static void SheetsCompleted(Id idlyt, int done, int rejected)
	{
		var lyt = DB.Load<Layout>(idlyt);
		var w = FetchWork(DB.Query<Id>($"SELECT ID FROM Works WHERE ItemID={{0}} AND ItemType={{1}} AND StateID IN ({{2}},{{3}})", lyt.ID, EntityID.Lyt, EState.Planned, EState.InProgress));
		if (w == null) {
			return;
		}
		// When the whole remaining run is confirmed without rejects, the layout goes through the
		// full completion path instead.
		if (w.Todo == done && rejected == 0) {
			Trigger.Complete.Apply(lyt);
			return;
		}
		
		var jids = w.SubTasks.Select(x => x.JobItem).Distinct();

		Work FetchWork(Id workId) {
			var wk =  DB.FetchOne<Work>(workId);
			if (wk == null) return null;
			wk.SubTasks.AddRange(DB.Fetch<Work>("BatchID={0}", wk.ID));
			return wk;
		}

		var ji = DB.Fetch<JobItem>(jids);
		var btw = DB.Fetch<Work>($"JobItem IN ({{0}}) AND Process={{1}}", jids, EProcess.Bending);

		w.TSLast = DB.TSNow;
		w.Rejected += rejected;
		if (w.Rejected > w.Total)
			w.Rejected = w.Total;
		
		//count may be 0 for GUI confirm if its a reject
		var tdcnt = done + rejected;
		w.Todo -= tdcnt;
		if (w.Todo < 0) {
			w.Todo = 0;
		}

		var jobIds = new HashSet<Id>();
		var save = new HashSet<IEntity>{w};
		//Update the quantities for the job item directly
		foreach(var lp in lyt.Parts)
		{
			var witem = w.SubTasks.FirstOrDefault(x => x.ItemID == lp.ID);
			if (witem != null){
				witem.Todo = lp.Qty * w.Todo;
				witem.Rejected = lp.Qty * w.Rejected;
				var jcd = btw.Where(x => x.JobItem == witem.JobItem);
				
				// Without bending works, done times part quantity goes straight to QtyDone, capped
				// at Qty; items already done are neither changed nor saved.
				if (jcd.IsBlank()) {
					var jci = ji.FirstOrDefault(x => x.ID == witem.JobItem);					
					if (jci != null && jci.QtyDone != jci.Qty) {
						jci.QtyDone += done * lp.Qty;
						if (jci.QtyDone >= jci.Qty) {
							jci.QtyDone = jci.Qty;
						}
						jobIds.Add(jci.JobID);
						save.Add(jci);
					}
				} else {
					// With bending works, the quantity fills them up to Total, skipping InProgress
					// and Completed ones, as UpdateTasks does.
					var cnt = lp.Qty * done;
					foreach(var x in jcd)	{
						if (cnt <= 0) break;
						//must do the op where its not completed
						if (x.StateID != EState.InProgress && x.StateID != EState.Completed && x.Todo < x.Total) {
							var todo = Math.Min(x.Total - x.Todo, cnt);
							cnt -= todo;
							x.Todo += todo;
							save.Add(x);
						}
					}
				}
			}
		}
		
		using (DB.BatchSave()) save.ForEach(ent => DB.Save(ent));
		
		if (w.Todo == 0) {
			Trigger.Complete.Apply(lyt);
		}
	}
}
