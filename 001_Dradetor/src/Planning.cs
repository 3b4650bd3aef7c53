/*
 * Builds, resets and re-nests the Works rows that plan job items onto bending and cutting
 * machines. Reads use query templates from Queries.Get with positional parameters. Their results
 * come back as Bags or DataTable rows, which are mapped into Plannable objects. Writes go through
 * DB.Exec, DB.Save and QueryBuilder. The GetPlannables family works out how much of each job item
 * is still unplanned per machine, and PlanBend and PlanCut turn that into new Work tickets. The
 * reset methods delete an item's Works, tidy or re-nest the layouts those works belonged to, and
 * then fire job and machine-queue events.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dradetor.Net;

namespace Dradetor {
    public partial class Planning {
        #region Nesting Process



        /// <summary>
        /// Groups nesting-queue rows and calls act once per group, passing the group's JobItems IDs
        /// and its key. With no item IDs, the filter selects Works whose StateID is '1005'.
        /// Otherwise it restricts rows to the given job items, whose list fills the {0} left in the
        /// filter text. When MixPartsFromMultipleJobs is set, rows sharing a machine and RM form
        /// one group keyed "MachineID,RM", so one call may span several jobs. Otherwise each job
        /// number gets its own group.
        /// </summary>
        public static void ProcessNestQueue(JobWorkflowSettings set, Action<Id[], string> act, params Id[] itemids) {
            foreach (var kvp in DB.Query($@" {Queries.Get("NestingQueue").Fmt(
                    itemids.IsBlank() ? "AND Works.StateID = '1005'" : "AND JobItems.ID IN ({0})")}",
                itemids
            ).ToBags().GroupBy(x => set.MixPartsFromMultipleJobs ? $"{x.Get("MachineID")},{x.Get("RM")}" : $"Job: {x.Get("JobNumber")}"))
                act(kvp.Select(y => y.GetID("ID")).ToArray(), kvp.Key);
        }

        /// <summary>
        /// Deletes every Works row of the given job items and does nothing for an empty set. If any
        /// of those works is InProcess and force is false, it only shows a warning and deletes
        /// nothing.
        /// </summary>
        public static void DoResetPlan(IEnumerable<Id> items, bool force = false) {
            var itemids = items.ToArray();
            if (itemids.IsBlank())
                return;
            if (!force && AnyPlannableInState(itemids, S.InProcess)) {
                PX.Out(EOut.Warning, Str.CannotResetJob);
                return;
            }
            // Batch and machine IDs are read before the delete below, because those rows are gone
            // afterwards. BatchID > 0 leaves out works that are in no batch.
            var lyts = DB.QueryCol<Id>($@" SELECT DISTINCT BatchID FROM Works WHERE BatchID > 0 "+
                                       "AND JobItem IN ({0})", itemids)
                         .ToList();
            var macs = DB.QueryCol<int>(@" SELECT DISTINCT MachineID FROM Works "+
                                        "WHERE JobItem IN ({0})", itemids);
            // Layouts are the ItemIDs of the Works whose own ID is a batch ID, so they must be
            // looked up while those rows still exist.
            if (!lyts.IsBlank())
                DeleteActiveLayouts(DB.QueryCol<Id>("SELECT DISTINCT ItemID FROM Works WHERE ID IN ({0})", lyts), lyts);
            // The doubled braces leave a literal {0}, which DB.Exec fills with the item IDs.
            DB.Exec($"DELETE FROM Works WHERE JobItem IN ({{0}})", itemids);
            // Each machine that held a deleted work is notified once, because the list was
            // selected DISTINCT.
            macs.ForEach(id => DB.FireMachineQChanged(id, EventOp.Delete));
        }

        /// <summary>
        /// Resets the plan of individual job items while keeping the plan of other items that
        /// shared a nesting batch with them. Those other items' works are taken out of the batch,
        /// merged per item and machine, and nested again.
        /// </summary>
        public static void DoResetPartPlan(IEnumerable<Id> items, IProgressMeter progress = null, bool force = false) {
            var ids = items.ToArray();
            if (ids.IsBlank())
                return;
            if (!force && AnyPlannableInState(ids, S.InProcess)) {
                PX.Out(EOut.Warning, Str.CannotResetPart);
                return;
            }
            // Gets one row per distinct machine, job and batch of the works being reset. These
            // rows decide which jobs and machines are notified at the end.
            var works = DB.Query($@"SELECT DISTINCT MachineID, JobID, BatchID FROM Works,JobItems " +
                                 $"WHERE JobItems.ID=Works.JobItem AND Works.JobItem IN ({{0}})", ids)
                          .ToBags();
            var lyts = works
                              .Select(x => x.GetID("BatchID"))
                              .Distinct().ToArray();
            Bag[] worksToMerge = null;
            List<Id> lyts2 = null;
            if (!lyts.IsBlank()) {
                // Selects the works of other job items that share a batch with the items being
                // reset. These works lose their layout and must be planned again.
                worksToMerge = DB.Query($@" SELECT Works.ID, PartID, JobItem, MachineID, JobID, Todo " +
                                                $"FROM Works, JobItems " +
                                                $"WHERE JobItems.ID=Works.JobItem " +
                                                $"AND BatchID IN ({{0}})", lyts)
                                         .ToBags()
                                         .Where(b => !ids.Contains(b.GetID("JobItem")))
                                         .ToArray();
                if (!worksToMerge.IsBlank()) {
                    //merge works for the same job item and machine
                    foreach (var g in worksToMerge
                                          .GroupBy(x => (JobItemID: x.GetID("JobItem"), MCID: x.GetN("MachineID")))) {
                        g.First().Set("Todo", g.Sum(x => x.GetN("Todo")));
                        g.Skip(1).ForEach(x => x.Set("Todo", 0));
                    }
                    QueryBuilder qb = new QueryBuilder();
                    worksToMerge
                       .OrderByDescending(x => x.GetN("Todo"))
                       .ForEach(b => {
                            if (b.GetN("Todo") > 0) {
                                qb.AppendQuery(
                                    "UPDATE Works SET BatchID='0', StateID='5004', Process='6', ItemType='1001', ItemID={1}, Todo={2}, Total={2} WHERE ID={0}",
                                    b.GetID("ID"), b.GetID("PartID"), b.GetN("Todo"));
                            } else {
                                qb.AppendQuery("DELETE FROM Works WHERE ID={0}", b.GetID("ID"));
                            }
                        });
                    DB.Exec(qb);
                }
                // Layout IDs are read after the merge, from the works whose IDs are the batch IDs.
                lyts2 = DB.QueryCol<Id>("SELECT DISTINCT ItemID FROM Works WHERE ID IN ({0})", lyts);
            }
            // The reset items' works are deleted only now, so the batch works were still there for
            // the layout lookup above.
            DB.Exec($"DELETE FROM Works WHERE JobItem IN ({{0}})", ids);
            if (!worksToMerge.IsBlank()) {
                //auto-nest every line that may be affected
                var v = PX.Settings.Job;
                // Layouts still in Preview are rejected silently first. The nest queue then runs
                // only for the job items whose works were merged, and each DoNesting call gets
                // lyts2.
                DBSet db = new DBSet(true);
                db.Lyts.Load(lyts2);
                new TArgs(T.RejectLayout,
                    db.Lyts
                      .Where(x => x.StateID == S.Preview)
                      .ToArray(),
                    null) {
                    Silent = true
                }.Apply();
                ProcessNestQueue(v, (e, key) => PEngine.DoNesting(e, lyts2),
                    worksToMerge.Select(b => b.GetID("JobItem")).ToArray());
            } else if (!lyts.IsBlank()) {
                // When nothing was merged, the batches held only reset items, so their layouts are
                // deleted outright.
                DeleteActiveLayouts(lyts2, lyts);
            }

            // Each affected job gets a Reset event and each machine a delete queue event. Both
            // lists come from the snapshot in works taken before the delete.
            if (!works.IsBlank()) {
                var js = works.Select(x => x.GetID("JobID")).Distinct();
                var bt = works.Select(x => x.GetN("MachineID")).Distinct();
                js.ForEach(id => DB.FireEvent(P.Job, id, EventOp.Reset));
                bt.ForEach(id => DB.FireMachineQChanged(id, EventOp.Delete));
            }
        }

        /// <summary>
        /// Returns order lines that may still be planned, as Bags, or an empty list when no order
        /// IDs are given. iByOrder decides whether the IDs are matched against o.OrderID or o.ID.
        /// </summary>
        public static List<Bag> GetAnyPlannables(bool iByOrder, params int[] orderids) {
            List<Bag> plannables = new List<Bag>();
            if (orderids == null || orderids.Length == 0)
                return plannables;
            var idsInWork = $@"(SELECT COALESCE(Sum (CASE WHEN Todo > 0 THEN Todo ELSE 0 END),0) from Works WHERE Works.JobItem = o.ID)";
            // The template's {0} gets the IDs as a quoted comma list, {1} the column to match, and
            // {2} the subquery above.
            return DB.Query(String.Format(Queries.Get("AnyPlannableOrderLines"),
                                orderids.ToCSV(",", "\""), (iByOrder ? "o.OrderID" : "o.ID"), idsInWork))
                     .ToBags();
        }

        /// <summary>
        /// Returns true when a Works row of the given job items has the given state, judged by the
        /// first matching ID being greater than zero.
        /// </summary>
        public static bool AnyPlannableInState(IEnumerable<Id> ids, S state) {
            return DB.Query<Id>(
                       $@"SELECT TOP 1 ID FROM Works WHERE JobItem IN ({{0}})" +
                       $" AND StateID={{1}}", ids, state)
                     > 0;
        }

        /// <summary>
        /// Reads the plannables of the given layouts on the given machines, or by default on every
        /// available cutting machine. Rows with nothing left to do are dropped.
        /// </summary>
        public static List<Plannable> GetReplannables(IEnumerable<Id> lytids, IEnumerable<int> mcids = null) {
            List<Plannable> replannables = new List<Plannable>();
            mcids = mcids ?? Machine.Available.Where(x => x is CutMachine)
                                     .Select(x => x.ID)
                                     .ToArray();
            var t = DB.Query(Queries.Get("Layouts.Replannable"), lytids, mcids);
            // Columns are read by position, so their order must match the Layouts.Replannable
            // query. This method also fills LytID from column 14.
            for (int i = 0; i < t.Rows.Count; i++) {
                Plannable p = new Plannable {
                    JobItem = t.Rows[i].Field<Id>(0),
                    ToolingID = t.Rows[i].Field<Id>(1),
                    Total = t.Rows[i].Field<int>(2),
                    MachineID = t.Rows[i].Field<int>(3),
                    RM = Converter.Convert<string>(t.Rows[i][4]),
                    JobID = t.Rows[i].Field<Id>(5),
                    PartID = t.Rows[i].Field<Id>(6),
                    Revision = t.Rows[i].Field<short>(7),
                    DocRevision = t.Rows[i].Field<short>(8),
                    Todo = t.Rows[i].Field<int>(9),
                    Width = t.Rows[i].Field<double>(10),
                    Height = t.Rows[i].Field<double>(11),
                    Priority = (EPriority)t.Rows[i].Field<int>(12),
                    DueDate = t.Rows[i].Field<int>(13),
                    LytID = t.Rows[i].Field<Id>(14),
                };
                if (p.Todo <= 0)
                    continue;
                replannables.Add(p);
            }
            return replannables;
        }

        #endregion Nesting Process

        /// <summary>
        /// The overloads below pass null for filters they lack, which removes that filter from the
        /// query. The Assy variants pass iAssy true, and the variants without an out parameter
        /// discard the in-process quantity.
        /// </summary>
        public static List<Plannable> GetPlannables(IEnumerable<Id> itemids) {
            int x;
            return GetPlannables(itemids, out x);
        }

        public static List<Plannable> GetPlannables(IEnumerable<Id> itemids, out int qtyInProcess) {
            return GetPlannables(itemids, null, null, false, out qtyInProcess);
        }

        public static List<Plannable> GetPlannables(IEnumerable<Machine> macs) {
            return GetPlannables(null, macs, null);
        }

        public static List<Plannable> GetPlannables(IEnumerable<Id> itemids, IEnumerable<Machine> macs, IEnumerable<string> rms) {
            int x;
            return GetPlannables(itemids, macs, rms, false, out x);
        }

        public static List<Plannable> GetAssyPlannables(IEnumerable<Id> itemids) {
            int x;
            return GetAssyPlannables(itemids, out x);
        }

        public static List<Plannable> GetAssyPlannables(IEnumerable<Id> itemids, out int qtyInProcess) {
            return GetPlannables(itemids, null, null, true, out qtyInProcess);
        }

        public static List<Plannable> GetAssyPlannables(IEnumerable<Machine> macs) {
            return GetAssyPlannables(null, macs, null);
        }

        public static List<Plannable> GetAssyPlannables(IEnumerable<Id> bomids, IEnumerable<Machine> macs, IEnumerable<string> rms) {
            int x;
            return GetPlannables(bomids, macs, rms, true, out x);
        }

        /// <summary>
        /// Works out, per job item and machine, how much is still to plan: it reads the plannable
        /// rows, then subtracts quantities already in Works. qtyInProcess returns the sum of Total
        /// over the in-process rows that were counted. With no filter at all, it returns an empty
        /// list.
        /// </summary>
        private static List<Plannable> GetPlannables(IEnumerable<Id> itemids, IEnumerable<Machine> macs, IEnumerable<string> rms, bool iAssy,
                                            out int qtyInProcess) {
            qtyInProcess = 0;
            var list = new List<Plannable>();
            if (itemids.IsBlank() && macs.IsBlank() && rms.IsBlank())
                return list;
            // Machine IDs are taken while macs may still be null, so GetPlannablesQuery removes
            // the filters that are null. Only then are nulls replaced with empty arrays, so the
            // query still gets three positional parameters. Without item IDs, the query is capped
            // at 10000 rows.
            var mids = macs?.Select(x => x.ID).ToArray();
            var q = GetPlannablesQuery(itemids, mids, rms, itemids == null ? 10000 : 0, iAssy);
            mids = mids ?? BA.NoInts;
            itemids = itemids ?? BA.NoIds;
            rms = rms ?? BA.NoStrings;
            var t = DB.Query(q, mids, itemids, rms);
            for (int i = 0; i < t.Rows.Count; i++) {
                Plannable p = new Plannable {
                    JobItem = t.Rows[i].Field<Id>(0),
                    ToolingID = t.Rows[i].Field<Id>(1),
                    Total = t.Rows[i].Field<int>(2),
                    MachineID = t.Rows[i].Field<int>(3),
                    RM = Converter.Convert<string>(t.Rows[i][4]),
                    JobID = t.Rows[i].Field<Id>(5),
                    PartID = t.Rows[i].Field<Id>(6),
                    Revision = t.Rows[i].Field<short>(7),
                    DocRevision = t.Rows[i].Field<short>(8),
                    Todo = t.Rows[i].Field<int>(9),
                    Width = t.Rows[i].Field<double>(10),
                    Height = t.Rows[i].Field<double>(11),
                    Priority = iAssy ? EPriority.Normal :
                               (EPriority)t.Rows[i].Field<int>(12),
                    DueDate = iAssy ? 99999 : t.Rows[i].Field<int>(13)
                };
                // Drops rows with nothing left to do and rows whose machine is not in
                // Machine.Available.
                if (p.Todo <= 0 || !Machine.Available.Select(x => x.ID).ToList().Contains(p.MachineID))
                    continue;
                list.Add(p);
            }
            if (list.Count == 0)
                return list;
            if (iAssy)
                list.ForEach(x => x.Revision = x.DocRevision);
            // Without explicit machines, all available ones are used. Only bending or cutting
            // machines in M classify rows, so rows on other machines are kept but never reduced.
            var M = macs;
            if (M.IsBlank())
                M = EntityUtils.StdOrderBy(Machine.Available);
            //bending ones don't change state
            var bendmacs = M.Where(x => x.Process == EProcess.Bending).Select(x => x.ID).ToList();
            var cutmacs = M.Where(x => x.Process == EProcess.Cutting).Select(x => x.ID).ToList();
            var bitems = list.Where(x => bendmacs.Contains(x.MachineID)).ToList(); //parts to bend
            var citems = list.Where(x => cutmacs.Contains(x.MachineID)).ToList(); //parts to cut
            if (itemids.IsBlank())
                itemids = list.Select(x => x.JobItem).Distinct().ToArray();
            List<Bag> b = DB.Query(Queries.Get(iAssy ? "Assy.ItemsInProcess" : "ItemsInProcess"), itemids).ToBags();
            // Bending rows are moved to the front, so the ignore list is complete before any
            // cutting row is checked against it.
            b = b.Where(x => x.Get<EProcess>("Process") == EProcess.Bending)
                 .Concat(b.Where(x => !(x.Get<EProcess>("Process") == EProcess.Bending)))
                 .ToList();
            var ignore = new List<Bag>();
            if (!b.IsBlank()) {
                foreach (var it in b) {
                    var jitem = it.GetID("JobItem");
                    var process = it.Get<EProcess>("Process");
                    int total = it.GetN("Total");
                    var state = (S)it.Get<short>("StateID");
                    var todo = it.GetN("Todo");
                    if (process == EProcess.Bending) {
                        if (state == S.Possible)
                            continue;
                        foreach (var c in bitems) {
                            if (c.JobItem != jitem)
                                continue;
                            if (state == S.Cutting)
                                c.Todo -= todo;
                            else
                                c.Todo -= total;
                        }
                        if (todo > 0) {
                            //must not process this if item is partialy bent BUT the cut is not finished
                            ignore.Add(it);
                            foreach (var c in citems.Where(y => y.JobItem == jitem))
                                c.Todo -= todo;
                        }
                        qtyInProcess += total;
                        continue;
                    }
                    // Cutting rows in Possible state are skipped when the item has no bend
                    // plannable or is marked ignored. Every other row takes its Total off the
                    // item's cut plannables.
                    if (state == S.Possible && (!bitems.Any(x => x.JobItem == jitem) || ignore.Any(x => x.GetID("JobItem") == jitem)))
                        continue; //if not(not started cutting and not being processed for bend) then consider that was left out intentionally to avoid processing
                    foreach (var c in citems) {
                        if (c.JobItem != jitem)
                            continue;
                        c.Todo -= total;
                    }
                    qtyInProcess += total;
                }
            }
            // For parts, the largest remaining bend quantity of each item is also taken off its
            // cut plannables. In the example above, cut 6 minus bend 6 leaves 0, and the loop
            // below removes that row.
            if (!iAssy) {
                foreach (var bitem in bitems.GroupBy(x => x.JobItem)) {
                    var max = bitem.Max(x => x.Todo);           //using max because one may have been cutted from tooling alone
                    if (max > 0) {
                        foreach (var citem in citems.Where(y => y.JobItem == bitem.Key))
                            citem.Todo -= max;
                    }
                }
            }
            // The loop runs backwards, so removing a row does not shift the rows still to be
            // checked.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i].Todo <= 0) list.RemoveAt(i);
            // Keeps only the first row for each job item and machine.
            list = list.GroupBy(x => (jitem: x.JobItem, mid: x.MachineID)).Select(x => x.First()).ToList();
            return list;
        }

        /// <summary>
        /// Picks the Plannables or Assy.Plannables template and edits it line by line when a filter
        /// is null or a limit is given. " TOP n" is appended to the first line. Each filter line
        /// starting with a known prefix is removed if its filter is null. The scan starts at the
        /// bottom and stops once three filter lines are seen. With all filters given and no limit,
        /// the template is returned unchanged.
        /// </summary>
        private static string GetPlannablesQuery(IEnumerable<Id> itemids, IEnumerable<int> macs, IEnumerable<string> rms, int limit, bool iAssy = false) {
            string housekeep = "Plannables";
            if (iAssy)
                housekeep = "Assy." + housekeep;
            var q = Queries.Get(housekeep);
            if (itemids == null || macs == null || rms == null || limit > 0) {
                var lines = q.ToLines();
                if (limit > 0)
                    lines[0] += $" TOP {limit}";
                int count = 0;
                for (int i = lines.Count - 1; i >= 0; i--) {
                    var line = lines[i];
                    if (line.StartsWith("AND I.ID IN (")) {
                        ++count;
                        if (itemids == null) lines.RemoveAt(i);
                    } else if (line.StartsWith("AND MachineID IN (")) {
                        ++count;
                        if (macs == null) lines.RemoveAt(i);
                    } else if (line.StartsWith("AND P.RM IN (")) {
                        ++count;
                        if (rms == null) lines.RemoveAt(i);
                    }
                    if (count >= 3)
                        break;
                }
                q = String.Join("\n", lines);
            }
            return q;
        }

        public static int PlanBend(IEnumerable<Plannable> items, int idMac, Func<Plannable, int> fnGetQty = null) {
            if (idMac < 0)
                return 0;
            items = items.Where(x => x.MachineID == idMac);
            var items2 = items.ToArray();
            List<Work> tickets = new List<Work>();
            for (int i = 0; i < items2.Length; i++) {
                var item = items2[i];
                var qty = item.Todo;
                if (fnGetQty != null)
                    qty = fnGetQty.Invoke(item);
                var w = item.Ticket = NewBendWork(item.JobItem, qty,
                                                  item.PartID, idMac, 0);
                if (!Lic.Cutting) {
                    w.Todo = qty;
                    w.StateID = S.Cutting;
                }
                tickets.Add(w);
            }
            // The saves, the job Reset events and the machine queue event share one batch, and the
            // count is returned from inside it.
            using (DB.BatchSave()) {
                tickets.ForEach(w => DB.Save(w));
                items.Select(x => x.JobID).Distinct().ForEach(x => DB.FireEvent(P.Job, x, EventOp.Reset));
                DB.FireMachineQChanged(idMac);
                return tickets.Count;
            }
        }

        public static Work NewBendWork(Id jobitem, int total, Id part, int idMac, int todo = 0) {
            return new Work {
                JobItem = jobitem,
                ItemID = part,
                ItemType = P.Part,
                Todo = todo,
                Total = total,
                Process = EProcess.Bending,
                MachineID = idMac,
                StateID = S.Planned
            };
        }

        /// <summary>
        /// Plan the parts to cut on the given machine
        /// </summary>
        public static int PlanCut(IEnumerable<Plannable> items, int idMac, IEnumerable<Sheet> sheets = null, Func<Plannable, int> fnGetQty = null) {
            if (idMac < 0)
                return 0;
            items = items.Where(x => x.MachineID == idMac);
            var items2 = items.ToArray();
            List<Work> tickets = new List<Work>();
            for (int i = 0; i < items2.Length; i++) {
                var item = items2[i];
                var qty = item.Todo;
                if (fnGetQty != null)
                    qty = fnGetQty.Invoke(item);
                item.Ticket = new Work {
                    JobItem = item.JobItem,
                    ItemID = item.PartID,
                    ItemType = P.Part,
                    Todo = qty,
                    Total = qty,
                    Process = EProcess.Nesting,
                    MachineID = idMac,
                    StateID = S.Paused
                };
                tickets.Add(item.Ticket);
            }
            using (DB.BatchSave()) {
                tickets.ForEach(w => DB.Save(w));
                items.Select(x => x.JobID).Distinct().ForEach(x => DB.FireEvent(P.Job, x, EventOp.Reset));
                DB.FireMachineQChanged(idMac);
                return tickets.Count;
            }
        }
    }
}
