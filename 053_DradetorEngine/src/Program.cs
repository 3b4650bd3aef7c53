/*
 * Runs a background engine that either acts as one numbered agent process or, as the coordinator,
 * finds pending database work and hands it out. In coordinator mode, Process queries documents,
 * nest queues and machine outputs and calls SubmitWork. SubmitWork splits item lists into
 * WorkChunks on the blocking queue sWorkQ. DispatchWorks drains that queue, and AssignWork runs
 * each chunk on a free agent slot; sAgents and sTasks share one index per slot. PostResult submits
 * each finished chunk's successful outputs as the next stage, and LogStart/LogFinish record Events
 * that feed stats and error emails. Without agents, work runs in process through the same submit
 * and result path.
 */
using System;
using System.Text;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Dradetor;
using Dradetor.Net;
using Status = Dradetor.Net.Status;
namespace Dradetor.Engine;
static class Program {
   internal enum ELog { Info, Warning, Error }

   const int ImportAgent = 0;
   const int PullDelay = 5000;

   /// <summary>
   /// Time of the last Process pass; DoRun uses it to run Process at most about once a second.
   /// </summary>
   static DateTime TSLastQuery = DateTime.MinValue;
   static int start = DB.TSNow;
   /// <summary>
   /// Set by Ctrl+C in coordinator mode; the dispatcher loop checks it each time it takes a chunk.
   /// </summary>
   static Boolean sStopped = false;
   /// <summary>
   /// Pending chunks. Actions below EWork.Stop are real work; Stop and above are control messages.
   /// DispatchWorks is the only consumer.
   /// </summary>
   static BlockingCollection<WorkChunk> sWorkQ = [];
   static readonly Object _syncobj = new();

   /// <summary>
   /// Failed events with their error statuses, waiting for Notify to send them; guarded by locking
   /// the list itself.
   /// </summary>
   static readonly List<(Event, List<Status>)> sNotEvents = [];
   /// <summary>
   /// Start and finish records for dispatched chunks, pruned by GatherStats.
   /// </summary>
   static List<Event> sEvents = [];
   /// <summary>
   /// One task per agent slot, indexed like sAgents. A completed task means the slot is idle, which
   /// CheckSlot and CanPullMoreWork rely on.
   /// </summary>
   static Task[] sTasks = [Task.CompletedTask];
   /// <summary>
   /// Agent per slot, null when not launched or dropped after a failure. The array object is also
   /// the lock for slot assignment and queue adds.
   /// </summary>
   internal static Agent[] sAgents = new Agent[1];
   /// <summary>
   /// Default items per chunk when SubmitWork is given no size.
   /// </summary>
   static Int32 ChunkSize = 10;
   
   internal static Boolean UsingAgents = false;
   internal static Boolean IsAgent = false;
   
   /// <summary>
   /// Chooses the role from the first argument. "agentid=N" makes this process agent N, running its
   /// service on an STA scheduler until Ctrl+C stops it. For agentid=2 the app name gets the suffix
   /// 3, and a non-numeric id parses as 0. Any other arguments go to ParseArgs and, once the server
   /// initialises, start the coordinator.
   /// </summary>
   internal static void Run(String[] args) {
      if (BA.AppID == EApp.None)
         BA.AppName = "PEngine";
      if (!Lic.Engine) return;
      Agent.AgentApp = BA.GetLocalFile("PEngine.exe");
      if (args.Length > 0 && args[0].StartsWith("agentid=")) {
         IsAgent = true;
         Int32.TryParse(args[0][8..], out var iAgentID);
         if (!Agent.Start<AgentService>(iAgentID)) {
            return;
         }
         BA.AppName += (iAgentID + 1);
         Console.CancelKeyPress += (_,_) => {
            Log(ELog.Warning, "Stopping");
            Scheduler.Stop();
            Server.Shutdown();
         };
         // The using disposes the scheduler when Run returns.
         using var scheduler = Scheduler = new();
         Scheduler.Run();
      }
      else {
         ParseArgs(args);
         if (!Server.Init()) return;
         try {
            Run();
         }
         catch (Exception x) {
            Log(ELog.Error, "Error: " + x.Message);
         }
      }
   }

   static readonly Object mSync = new();
   static STAScheduler mScheduler;
   /// <summary>
   /// Reads and writes go through mSync because the Ctrl+C handlers read the scheduler from another
   /// thread.
   /// </summary>
   internal static STAScheduler Scheduler {
      get { lock (mSync) { return mScheduler; } }
      set { lock (mSync) { mScheduler = value; } }
   }

   /// <summary>
   /// Each argument is split on '=' and the option is lowercased. With no '=', the value equals the
   /// option text. Unknown options are ignored.
   /// </summary>
   static void ParseArgs(String[] args) {
      foreach (var arg in args) {
         var parts = arg.Split('=');
         var opt = parts.First().ToLower().Trim();
         var val = parts.Last().Trim();
         switch (opt) {
         case "agents":
            // Counts 1 to 15 resize the slot arrays. Any other count still turns agent mode on,
            // with the single default slot.
            UsingAgents = true;
            if (Int32.TryParse(val, out var agents) && agents > 0 && agents < 16) {
               sAgents = new Agent[agents];
               sTasks = new Task[agents];
               // Each slot starts with an empty task so it reads as idle once that task finishes.
               for (int n = 0; n < agents; ++n)
                  sTasks[n] = Task.Run(() => { });
            }
            break;
         case "chunks":
            if (Int32.TryParse(val, out var ch) && ch > 0)
               ChunkSize = ch;
            break;
         case "help" or "-h":
            ShowUsage();
            Environment.Exit(0);
            break;
         // Sends a one-off Show, Hide or ShutDown to running agents, then exits. "hide" or
         // "show=0" give Hide. Slots 0 to 24 are all targeted unless the second argument is a
         // non-negative number, so "shutdown 3" reaches only agent 3.
         case "show" or "hide" or "shutdown":
            IEnumerable<int> ids = Enumerable.Range(0, 25);
            var act = EWork.Show;
            if (opt == "shutdown") act = EWork.ShutDown;
            var flag = 0;
            if (opt == "hide" || (opt == "show" && Int32.TryParse(val, out flag) && flag == 0))
               act = EWork.Hide;
            var id = 0;
            if (args.Length > 1 && Int32.TryParse(args[1], out id) && id >= 0) {
               ids = new[] { id };
            }
            if (!EnsureAgents(ids, act))
               Log(ELog.Warning, "Agents are not running");
            Environment.Exit(0);
            break;
         }
      }
   }
   static void ShowUsage() {
      Console.WriteLine("PEngine: Fennoza backgroud worker. (Build 1)");
      Console.WriteLine("Usage: ");
      Console.WriteLine("   PEngine [agents=10 chunks=10]");
   }

   /// <summary>
   /// Contacts each id in parallel and sends the chunk to every agent that reports Ready. Returns
   /// true if at least one did. Errors are logged per agent and do not stop the others.
   /// </summary>
   static Boolean EnsureAgents(IEnumerable<int> ids, EWork act = (EWork)(-1), Boolean iFire = false) {
      Boolean iOK = false;
      Task.WaitAll(ids.Select(id => Task.Run(()=> {
         try {
            var agent = Agent.Get(id, iFire);
            if (agent?.Ready == true) {
               iOK = true;
               agent.Do(new WorkChunk(act));
            }
         }
         catch (Exception x) {
            Log(ELog.Error, "Error: " + x.Message);
         }
      })).ToArray());
      return iOK;
   }

   /// <summary>
   /// Under test, only a dot is printed. Warnings and errors are coloured, and the colour is reset
   /// afterwards.
   /// </summary>
   internal static void Log(ELog level, String msg) {
      if (BA.Testing) {
         Console.Write(".");
         return;
      }
      if (level == ELog.Warning)
         Console.ForegroundColor = ConsoleColor.Yellow;
      else if (level == ELog.Error)
         Console.ForegroundColor = ConsoleColor.Red;
      Console.WriteLine(msg);
      if (level != ELog.Info) Console.ResetColor();
   }

   internal static void PostQueryWork() {
      if (CanPullMoreWork)
         SubmitWork(EWork.Query);
   }

   /// <summary>
   /// Without agents, a single DoRun pass does all the work on this thread. With agents, the
   /// dispatcher runs in the background and a query is offered every PullDelay ms. Ctrl+C sets
   /// sStopped and queues Stop so the blocked dispatcher wakes.
   /// </summary>
   static void Run() {
      if (!UsingAgents) {
         DoRun();
         return;
      }
      Log(ELog.Warning, $"Agents:{sAgents.Length}, Chunks:{ChunkSize}");
      Log(ELog.Warning, "Press 'Ctrl+C' to exit.");
      Console.CancelKeyPress += (_,_) => {
         Log(ELog.Warning, "Stopping");
         sStopped = true;
         SubmitWork(EWork.Stop);
         Scheduler.Stop();
      };
      PX.BgrdExec(DispatchWorks);
      Act.Delay(PullPendingWork, PullDelay);
      DoRun();
   }
   /// <summary>
   /// Locking sWorkQ serialises passes coming from the timer, the dispatcher and here. The
   /// timestamp is set after Process, so a pass within a second of the last one finishing is
   /// skipped.
   /// </summary>
   static void DoRun() {
      lock (sWorkQ) {
         if (!CanPullMoreWork) return;
         if ((DateTime.Now - TSLastQuery).TotalSeconds > 1) {
            Process();
            TSLastQuery = DateTime.Now;
         }
      }
   }

   /// <summary>
   /// Returns the count posted: one per nest task plus each document ID; Breps items are not
   /// counted.
   /// </summary>
   static int Process() {
      if (!Lic.Engine) return 0;
      int nPosted = 0;

      try { // start tasks that are ready
         var set = PX.Settings;
         var jobset = set.Job;
         // Pull workflow: machines are ranked by their total output-directory count, largest
         // first. Each machine with a nonzero count is auto-planned if none of its Works rows is
         // in state 1005 or 5004. Otherwise its Works rows whose JobItem no longer exists are
         // deleted.
         if (jobset?.UsePullWorkflow == true) {
            var machines = Machine.Available.OfType<NCMachine>().Where(x => x is not BendMachine)
               .Select(x => (x, EntityUtils.GetOutDirs(x, set, PEngine.ESaveOutput.All)
                           .Sum(y => y.Item2)))
               .OrderByDescending(x => x.Item2).ToList();
            for (int i = 0; i < machines.Count; i++) {
               if (machines[i].Item2 != 0) {
                  var m = machines[i].x;
                  // find out if there's already a work in queue that matches this machine, otherwise create a new one for this machine
                  if (DB.Query<Id>("SELECT TOP 1 ID FROM Works WHERE Process='6' AND StateID IN ('1005', '5004') AND MachineID={0}", m.ID).IsNil()) {
                     PEngine.DoAutoPlan(m, machines[i].Item2);
                  } else {
                     // delete orphan work queues
                     var orphanIDs = DB.QueryCol<Id>("SELECT Works.ID FROM Works LEFT JOIN JobItems ON (JobItems.ID=Works.JobItem) WHERE JobItems.ID IS NULL AND MachineID={0}", m.ID);
                     if (!orphanIDs.IsBlank())
                        DB.Exec("DELETE FROM Works WHERE ID IN ({0})", orphanIDs);
                  }
               }
            }
            if (jobset.AutoCompleteWorkOnOutputDelete) {
               if (machines.Any(x => x.Item1.Process == EProcess.Cut))
                  PEngine.MarkProcessedWorkCompleted(machines.Select(x=>x.Item1).OfType<CutMachine>().ToList(), set);
            }
         }
         // For each queued nest batch, a Nest chunk of up to 999 items is posted unless its task
         // lock is held. With pull workflow and an engine user, only the first entry of a
         // comma-separated key is used as the task key.
         Planning.ProcessNestQueue(jobset, (ids, key) => {
            var taskkey = key;
            if (jobset.UsePullWorkflow && Vault.IsEngine(DB.User))
               taskkey = key.SplitCSV().FirstOrDefault(); // whichever machine
            if (!DB.CheckTaskLock(WorkChunk.GetLockID(EWork.Nest,taskkey))) {
               SubmitWork(EWork.Nest, ids, 999, taskkey);
               nPosted++;
            }
         });
      } catch(Exception x) {
         x.LogToFile();
      }
      // Each row gives a document state, profile, action and how many IDs to take per pass. Each
      // stage's query has its own try, so a failure in one still lets the others run.
      var list = new(S,P,EWork,int) [] { 
         ((S)1001,(P)1001,EWork.Convert, 500),
         ((S)1002,(P)1001,EWork.Optimize, 25),
         ((S)1003,(P)1001,EWork.CostRollup, 25)
      };
      foreach (var (state, profile, act, csz) in list) {
         try {
            var ids = DB.QueryCol<Id>($"SELECT TOP {csz} ID FROM Documents WHERE StateID={{0}} AND ProfileID={{1}} ORDER BY ID", state, profile);
            if (ids.IsBlank()) continue; // nothing to do at the moment
            nPosted += ids.Count;
            Log(ELog.Info, $"Processing {ids.Count} items.");
            SubmitWork(act, ids);
         }
         catch(Exception x) {
            Log(ELog.Error, "Error: " + x.Message);
         }
      }
      try { // breps check
         // Up to 500 unchecked MiscQs rows go out as Breps work in chunks of 150; 500 IDs make
         // chunks of 150, 150, 150 and 50.
         var ids = DB.QueryCol<Id>("SELECT TOP 500 ID FROM MiscQs WHERE CheckedOut={0} ORDER BY ID", false);
         if (!ids.IsBlank())
            SubmitWork(EWork.Breps, ids, 150);
      }
      catch(Exception x) {
         Log(ELog.Error, "Error: " + x.Message);
      }
      return nPosted;
   }

   /// <summary>
   /// Locks sAgents so an add cannot interleave with slot assignment, which holds the same lock.
   /// </summary>
   static void AddWork(WorkChunk work) {
      lock(sAgents) {
         sWorkQ.Add(work);
      }
   }

   /// <summary>
   /// First connects to PX.AgentCount agents and drops any that fail Ping, then blocks on the
   /// queue. Control chunks above Stop trigger another DoRun shortly if the queue is empty, or
   /// queue a Query if the last entry is not already one.
   /// </summary>
   static void DispatchWorks() {
      for (int n = 0; n < PX.AgentCount;++n) {
         try {
            var agent = sAgents[n] = Agent.Get(n, true);
            agent?.Ping(); // validates it
         }
         catch {
            try { sAgents[n]?.Dispose(); } catch { }
            sAgents[n] = null;
         }
      }
      var skip = new HashSet<int>();
      // TryTake waits indefinitely. Once sStopped is set, the next chunk taken, such as the Stop
      // queued by Ctrl+C, ends the loop without being run.
      while (sWorkQ.TryTake(out var work, -1) && !sStopped) {
         if (work.Action > EWork.Stop) {
            if (sWorkQ.Count == 0)
               Act.Delay(DoRun, 100, 10);
            else if (sWorkQ.Last().Action != EWork.Query)
               SubmitWork(EWork.Query);
            continue;
         }
         if (work.Items.IsBlank())
            continue;
         work.Agent = -1;
         // With import restricted to one engine, Convert work waits for slot 0. If slot 0 is busy,
         // the chunk is requeued at the end and slot 0 joins skip, so other work avoids it until
         // some chunk is placed on another slot.
         if (sAgents.Length > 1 && work.Action == EWork.Convert && PX.Settings.Import.UseOnlyOneEngineForImportTasks) {
            if (!CheckSlot(ImportAgent)) {
               sWorkQ.Add(work);
               skip.Add(ImportAgent);
               continue;
            }
            work.Agent = ImportAgent;
            AssignWork(work);
            continue;
         }
         // Two passes over the slots; between them the loop waits for any slot task to finish.
         for (int ntry = 0; ntry < 2; ++ntry) {
            lock (sAgents) {
               for (int n = 0; n < sAgents.Length; ++n) {
                  if (skip.Count > 0 && skip.Contains(n)) continue;
                  if (CheckSlot(n)) {
                     work.Agent = n;
                     AssignWork(work);
                     skip.Clear();
                     break;
                  }
               }
            }
            if (work.Agent >= 0) break;
            Task.WaitAny(sTasks);
         }
      }
      
      // A slot is free only when its task has finished, it has an agent and that agent says Ready.
      // If Ready throws, the slot is reset to no agent with a fresh idle task.
      Boolean CheckSlot(int n) {
         lock (sAgents) {
            if (!sTasks[n].IsCompleted) return false;
            if (sAgents[n] == null) return false;
            try {
               if (!sAgents[n].Ready) return false;
            }
            catch {
               sAgents[n] = null;
               sTasks[n] = Task.Run(()=> { });
               return false;
            }
            return true;
         }
      }
   }

   /// <summary>
   /// A slot without an agent gets a launch task, and the chunk goes back on the queue. Otherwise
   /// the chunk runs as the slot's task. Thumbnail events fire for each result with an output (for
   /// Nest, for every result), then PostResult and LogFinish run. If anything in the run throws, a
   /// single Failed result for the first item is logged instead.
   /// </summary>
   static void AssignWork(WorkChunk work) {
      if (sAgents[work.Agent] == null) { // launch agent
         sTasks[work.Agent] = LaunchAgent(work.Agent);
         AddWork(work);
         return;
      }
      sTasks[work.Agent] = Task.Run(()=> { // real work
         int n = work.Agent;
         var W = work;
         LogStart(W);
         try {
            var results = sAgents[n].Do(W);
            results.All.ForEach(x => {
               if (!x.Out.IsNil() || W.Action == EWork.Nest)
                  Server.FireEvent(new EventData {
                     ItemID = x.Out,
                     Op = EventOp.Thumbnail
                  });
            });
            PostResult((W, results));
            LogFinish(W, results);
            return;
         }
         catch {
         }
         var failed = new Results();
         failed.All.Add(new() { In = W.Items.FirstOrDefault(), Result = EWorkResult.Failed});
         LogFinish(W, failed);
      });
   }

   /// <summary>
   /// Re-arms itself, so a Query is offered every PullDelay ms for the life of the process.
   /// </summary>
   static void PullPendingWork() {
      PostQueryWork();
      Act.Delay(PullPendingWork, PullDelay);
   }
   /// <summary>
   /// Agent mode allows more work only while queued real chunks are fewer than idle slots. With 4
   /// slots, 2 idle and 1 chunk queued, 1 &lt; 2 so more is pulled; with 2 queued it is not.
   /// </summary>
   static Boolean CanPullMoreWork {
      get {
         if (!UsingAgents) return true;
         lock (sWorkQ)
            return sWorkQ.Count(x => x.Action < EWork.Stop) < sTasks.Count(t => t.IsCompleted);
      }
   }
   /// <summary>
   /// Without agents, items run in process at once. Control actions are queued singly. Real items
   /// start agents in the first min(slots, items+1) empty slots and are cut into chunks: 25 items
   /// with size 10 give 10, 10 and 5, and a size of 0 puts all items in one chunk.
   /// </summary>
   static void SubmitWork(EWork action, IList<Id> items = null, int chunks = -1, String taskKey = "") {
      if (!UsingAgents) {
         // As with agents, control actions and empty chunks are not run as work.
         if (action < EWork.Stop && !items.IsBlank()) Process(action, items);
         return;
      }
      if (action >= EWork.Stop) { // dont stack up queries
         if (action == EWork.Query && sWorkQ.Count > 0) {
            try {
               // ToArray snapshots the queue because the dispatcher may be taking from it
               // concurrently; any failure just queues the Query.
               var lst = sWorkQ.ToArray();
               if (lst.Any() && lst.Last().Action == EWork.Query) return;
            }
            catch {
            }
         }
         AddWork(new WorkChunk(action));
         return;
      }
      if (items.IsBlank()) return;
      lock (sAgents) { // count of how many agents we need
         var n = Math.Min(sAgents.Length, items.Count + 1);
         for (var i = 0; i < n; ++i) {
            if (sAgents[i] == null)
               sTasks[i] = LaunchAgent(i);
         }
      }
      if (chunks < 0) chunks = ChunkSize;
      for (int n = 0; n < items.Count; ) {
         var work = new WorkChunk(action, taskKey);
         while (n < items.Count) {
            work.Items.Add(items[n++]);
            if (work.Items.Count == chunks) break;
         }
         if (work.Items.Count > 0)
            AddWork(work);
      }
   }

   /// <summary>
   /// Posts ShutDown to every live agent and clears its slot in finally, whether or not the post
   /// succeeds. Empty slots are launched again by SubmitWork or AssignWork when work needs them.
   /// </summary>
   internal static void RestartAgents() {
      if (sAgents == null)
         return;
      Enumerable.Range(0, sAgents.Length).ForEach(RestartAgent);
      return;

      void RestartAgent(int n) {
         lock (sAgents) {
            if (sAgents[n] == null) return;
            try {
               sAgents[n].Post(new WorkChunk(EWork.ShutDown));
               return;
            }
            catch {
               /* don't care */
               return;
            }
            finally {
               sAgents[n] = null;
            }
         }
      }
   }
   /// <summary>
   /// Launches any missing agent inline and sends Show to the others. If something was launched, it
   /// runs again after 2.5 s so the new agents also get Show.
   /// </summary>
   internal static void ShowAll() {
      if (sAgents == null) return;
      var relaunch = false;
      lock (sAgents) {
         for (int i = 0; i < sAgents.Length; ++i) {
            try {
               if (sAgents[i] == null) {
                  DoLaunchAgent(i);
                  relaunch = true;
               }
               else
                  sAgents[i].Post(new WorkChunk(EWork.Show));
            }
            catch { }
         }
      }
      if (relaunch)
         Act.Delay(ShowAll, 2500);
   }

   static Task LaunchAgent(int n) {
      return Task.Run(() => DoLaunchAgent(n));
   }
   /// <summary>
   /// _syncobj serialises launches. When Agent.Get returns null, the slot is left as it was and an
   /// error is logged.
   /// </summary>
   static void DoLaunchAgent(int n) {
      lock (_syncobj) {
         var agent = Agent.Get(n, true);
         if (agent == null)
            Log(ELog.Error, "Cannot launch agent");
         else
            sAgents[n] = agent;
      }
   }

   /// <summary>
   /// In-process path: slot 0 holds an agent built over a local AgentService, and the chunk is
   /// flagged InProc. Its PostResult leads back into SubmitWork and here, so stages run in turn
   /// until Nest, CostRollup or no successes.
   /// </summary>
   static void Process(EWork act, IList<Id> items) {
      sAgents[0] = Agent.Get(new AgentService());
      var w = new WorkChunk(act, items){Flags = WorkChunk.EFlags.InProc};
      var results = sAgents[0].Do(w);
      PostResult((w, results));
   }
   /// <summary>
   /// Chains stages by submitting successful outputs as the next EWork value. Nest and CostRollup
   /// end the chain. When the queue holds more than the slot count plus 10, the continuation is
   /// dropped.
   /// </summary>
   static void PostResult((WorkChunk, Results) results)
   {
      (var l, var r) = results;
      if (l.Action == EWork.Nest || l.Action == EWork.CostRollup) return;
      lock (sWorkQ) {
         // avoid flooding the work queue with continuations.
         if (sWorkQ.Count > sTasks.Length + 10) return;
         var ok = r.All.Where(res => res.Result == EWorkResult.Success).Select(x => x.Out).ToArray();
         Program.SubmitWork(l.Action + 1, ok);
      }
   }

   /// <summary>
   /// Records an open Event, with Finish unset, for each real chunk.
   /// </summary>
   static void LogStart(WorkChunk W) {
      if (W.Action >= EWork.Stop) return;
      lock(sEvents) {
         sEvents.Add(new() {
            WId = W.ID,
            Action = W.Action,
            Agent = W.Agent,
            ItemName = W.Name.IsBlank() ? null : W.Name,
            Start = DateTime.Now,
            Finish = DateTime.MinValue,
            Item = W.Items.FirstOrDefault()
         });
      }
   }

   /// <summary>
   /// Finds the newest Event for this chunk, sets its finish time and error state, and stores it
   /// back. If email notification is on with recipients and any status is an error, DoNotify runs,
   /// on the UI thread when one exists. Above one million events, GatherStats with ds -1 keeps only
   /// the last hour.
   /// </summary>
   static void LogFinish(WorkChunk W, Results results) {
      if (W.Action >= EWork.Stop) return;
      lock(sEvents) {
         var set = PX.Settings.Notification;
         for (int i = sEvents.Count-1; i >= 0; --i) {
            var E = sEvents[i];
            if (E.WId == W.ID) {
               E.Finish = DateTime.Now;
               E.IsError = !results.Errors.IsBlank();
               sEvents[i] = E;
               if (set.EnableEmailNotification && !set.EMailAddresses.IsBlank()) {
                  if (results.All.Any(x => x.Status?.Any(y => y.IsError) == true)) {
                     if (PX.UIThreadID > 0)
                        UI.UIPost(() => DoNotify(E, results, set));
                     else
                        DoNotify(E, results, set);
                  }
               }
               break;
            }
         }
         if (sEvents.Count > 1_000_000)
            GatherStats(DateTime.Today, -1);
      }
   }
   /// <summary>
   /// Last notification settings seen by DoNotify; GetErrorImage reads it to choose the tooling
   /// animation flag.
   /// </summary>
   static NotificationSettings Settings;
   /// <summary>
   /// Queues the event with its error statuses, then either sends at once or, in batch mode,
   /// schedules Notify after 10 s.
   /// </summary>
   static void DoNotify(Event E, Results results, NotificationSettings set) {
      var errors = results.All.Where(x => x.Status!=null).SelectMany(x => x.Status).Where(y => y.IsError).ToList();
      lock(sNotEvents) {
         sNotEvents.Add( (E, errors) );
      }
      Settings = set;
      if (!set.SendMessagesInBatch) {
         Notify();
         return;
      }
      Act.Delay(Notify, 10000, BA.Testing ? 1 : 30);
   }

   /// <summary>
   /// Takes and clears the pending events under lock, then builds one HTML email per action group.
   /// Each document gets its name, its error lines, a row of error images and, for parts, a
   /// property table; deleted documents are skipped. Under test the created time is 0, so output
   /// does not depend on the clock.
   /// </summary>
   static void Notify() {
      (Event, List<Status>)[] events = null;
      lock (sNotEvents) {
         events = [.. sNotEvents];
         sNotEvents.Clear();
      }
      if (events.Length == 0) return;
      var db = new DBSet(PX.Settings.Import.ExtractMiscProps);
      StringBuilder body;
      HTMLWriter html;
      var rcZero = Bound2.Zero;
      void AddRow(Str key, Object value) { AddRowS(key.XL(), value); }
      void AddRowS(String key, Object value) {
         body.Append("<tr><td>");
         html.DrawText(key, rcZero);
         body.Append("</td><td>");
         html.Bold = true;
         html.DrawText(value?.ToString() ?? "", rcZero);
         html.Bold = false;
         body.Append("</td></tr>");
      }
      foreach (var g in events.GroupBy(x => x.Item1.Action)) {
         body = new StringBuilder();
         html = new HTMLWriter(body);
         html.StartDoc("Sent by Fennoza", "Segoe UI", 9.5f);
         foreach((var e, var sts) in g) {
            var doc = db.Documents[e.Item];
            if (doc == null) continue; // deleted
            html.FontSize = 15;
            html.Bold = true;
            html.DrawText(doc.Name + " ", Bound2.Zero);
            foreach (var s in sts) {
               if (!s.IsError) continue;
               html.FontSize = 9.5f;
               html.TextColor = Color32.Red;
               // Uses the error value when it is set, otherwise the state.
               var errString = s.Error != (E)0 ? ((Enum)s.Error).XL() : ((Enum)s.State).XL();
               html.DrawText(s.Name + " - " + errString, rcZero.Translated(2, 0));
            }
            body.Append("<table>");
            body.Append("<tr><td/><td/>");
            foreach (var s in sts) {
               if (!s.IsError) continue;
               body.Append("<td rowspan=10>");
               (var bytes, var ext) = GetErrorImage(doc, e, s);
               html.DrawImage(bytes, new(50, 0,200,0), ext ?? "png");
               if (!s.Name.IsBlank()) {
                  html.FontSize = 9.5f;
                  html.TextColor = Color32.Black;
                  html.DrawText(s.Name, rcZero.Translated(55, 0));
               }
               body.Append("</td>");
            }
            body.Append("</tr>");
            html.Bold = false;
            html.TextColor = Color32.Nil;
            if (doc.ProfileID == P.Part) {
               var p = doc as Part;
               AddRow(Str.Material, p.Material);
               AddRow(Str.Thk, p.Thickness.ToSWithUnit());
               if (!p.RM.IsBlank())
                  AddRow(Str.RM, p.RM);
               AddRow(Str.Bends, p.BendCount);
               AddRow(Str.Author, p.AuthorName);
               var ts = doc.TSCreated;
               if (BA.Testing) ts = 0;
               AddRow(Str.Created, ts.TSToDT().XL());
               AddRow(Str.Dim, p.Size2D.ToUnitS());
               if (!p.MiscFields.IsBlank()) {
                  body.Append("<tr><th>");
                  html.DrawText(Str.Extended.XL(), rcZero);
                  body.Append("</td><th>");
                  foreach(var de in p.MiscFields)
                     AddRowS(de.Key, de.Value);
               }
               else {
                  body.Append("<tr/><tr/>");
               }
            }
            body.AppendLine("</table>");
            html.DrawText("&nbsp;", rcZero);
            html.DrawText("&nbsp;", rcZero);
         }
         html.EndDoc();
         Email.SendNotification(new() { Header = g.Key.ToString() + " failed", Body = body.ToString(), Html = true });
      }
   }

   /// <summary>
   /// For a cost rollup whose status names a machine, the part is rendered as frames on that
   /// machine at a size clamped to 250. One or two frames return the last as PNG; more return an
   /// animated GIF. Every other case falls back to the stored thumbnail.
   /// </summary>
   internal static (byte[], String) GetErrorImage(Document doc, Event ev, Status st) {
      if (ev.Action == EWork.CostRollup) {
         var part = (Part)doc;
         var figures = new List<Figure>();
         var machine = Machine.All.FirstOrDefault(x => x.Name == st.Name);
         if (machine != null) {
            var size = Geo.ToNPt(Geo.Clamp(part.Size2D, 250, true));
            var flags = ERender.AnimationFigure;
            if (Settings.SendToolingAnimation)
               flags |= (ERender)64;
            else
               flags |= (ERender)32;
            var rendered = Hub.Render(doc, size, flags, machine);
            if (rendered is IList<Figure> list)
               figures.AddRange(list);
            else if (rendered is Figure figure)
               figures.Add(figure);
         }
         if (figures.Count > 0) {
            if (figures.Count <= 2)
               return (figures.Last().ToBytes("png"), "png");
            return (BitmapSourceExtensions.ToGIF(figures, null), "gif");
         }
      }
      return (DB.GetThumbnail(doc), "png");
   }

   /// <summary>
   /// Prunes sEvents to those started in the last hour. When ds is positive, returns per-agent
   /// buckets of events finished after 'after', plus events not yet completed. A ds of 0 gives
   /// empty lists; a negative ds gives nulls.
   /// </summary>
   public static (IList<Stat>, IList<Event>) GatherStats(DateTime after, int ds) {
      var entries = new List<Event>(sEvents.Count);
      var alive = new List<Event>();
      List<Event> active;
      lock (sEvents) {
         active = new (sEvents.Count);
         var cutoff = DateTime.Now.AddHours(-1);
         sEvents.ForEach(e => {
            if (e.Start >= cutoff)
               active.Add(e);
            if (ds > 0) {
               if (e.Finish >= after)
                  entries.Add(e);
               if (!e.Completed)
                  alive.Add(e);
            }
         });
         sEvents.Clear();
         sEvents.AddRange(active);
      }
      if (ds < 0) 
         return (null, null);
      var stats = new List<Stat> ();
      // Buckets are ds seconds long, starting at 'after'. An event finishing past the bucket end
      // starts a new bucket at its own finish time. With ds 60 from 10:00, finishes at 10:00:30
      // and 10:01:20 give buckets at 10:00 and 10:01:20. Events are taken in record order.
      foreach (var agent in entries.GroupBy(x => x.Agent)) {
         var start = after;
         var end = start.AddSeconds(ds);
         Stat s = new() { Agent = agent.Key, TS = start };
         foreach (var e in agent) {
            if (e.Finish > end) {
               if (s.Total > 0) stats.Add(s);
               start = e.Finish;
               end = start.AddSeconds(ds);
               s = new() { Agent = agent.Key, TS = start };
            }
            s.Add(e);
         }
         if (s.Total > 0) stats.Add(s);
      }
      return (stats, alive);
   }
}
