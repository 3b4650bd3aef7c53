/*
 * Plans cut jobs one per call, rotating the first machine tried and keeping each job on the
 * machine that last cut it; PlanOneJob returns the planned job, or null when nothing could be
 * planned.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor.API {

public class SimpleJobPlanner {

Dictionary<Id, Dradetor.Machine> mJobMachine = new();
int NextMachine;
public Predicate<(Id id, string name)> CanPlanJob;

public SimpleJobPlanner() { }

public Job PlanOneJob() {
  var macs = Dradetor.Machine.Available.OfType<Dradetor.Machine>().ToList();
  DBSet db = new(true); var parts = new DBSet(false).Parts;
  for(int i = 0 ; i < macs.Count ; i++) {
    // With three machines and NextMachine at 1, machines are tried in the order 1, 2, 0.
    int m = (NextMachine + i) % macs.Count; var mac = macs[m];
    foreach(var g in Planning.GetPlannables(new[] { mac }).GroupBy(x => x.RM)) {
      foreach(var jg in g.GroupBy(x => x.JobID)) {
        var job = db.Jobs[jg.Key];
        // Skips missing jobs, jobs that CanPlanJob rejects, and jobs with any part whose state is
        // not OK; a null CanPlanJob rejects none.
        if(job is null || CanPlanJob?.Invoke((job.ID, job.JobRef)) == false ||
           parts[job.Items.Select(x => x.PartID)].Any(x => !x.StateID.IsOK())) continue;
        var pls = jg as IEnumerable<Plannable>;
        var macid = mac.ID; bool doadv = true;
        if(mJobMachine.TryGetValue(job.ID, out var job_mac)) {
          var sp = Planning.GetPlannables(jg.Select(x => x.JobItem), new[] { job_mac }, null);
          // Plannables for the remembered machine take over, and the rotation is left unchanged.
          if(!sp.IsBlank()) { pls = sp; macid = job_mac.ID; doadv = false; }
        }
        if(Planning.PlanCut(pls, macid) != 0) {
          // Records the machine that got the cut, which may be the remembered machine.
          mJobMachine[job.ID] = doadv ? mac : job_mac;
          if(doadv) NextMachine = (NextMachine + 1) % macs.Count;
          return new Job(job);
        }
      }
    }
  }
  return null;
} // PlanOneJob

} // SimpleJobPlanner
} // Dradetor.API
