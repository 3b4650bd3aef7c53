/*
 * Tracks engine-agent server state and runs incoming work requests. Server subscribes to database
 * change notifications for Works, turning each change batch into PostQueryWork, and keeps a
 * PXAgentBeat timestamp current until Shutdown zeroes it on process exit. AgentService takes
 * WorkChunk requests through Post, which discards the result, or Do, which returns Results. In
 * agent mode both go through Scheduler.Exec; otherwise Perform runs on the caller's thread.
 * Perform initializes the libraries once through LibInit, clears Ready while it dispatches on the
 * work action, and restores Ready in a finally block.
 */
using System.Threading;
using System.Windows;
namespace Dradetor.Engine;

using static PEngine;
using static Program;

  #region Server State Tracking
  internal struct Event {
    public static readonly Event Nil = new() { Action = EWork.Nil };

    /// <summary>
    /// Completed is true once Finish holds any value later than the default DateTime.MinValue.
    /// </summary>
    public bool Completed => Finish > DateTime.MinValue;
    public int WId, Agent;
    public EWork Action;
    public Id Item;
    public string ItemName {
      // The name is read from the database on first access and cached; because Event is a struct,
      // the cache exists only in the copy that was read.
      get => mItemName ?? (mItemName = DBUtils.GetDocumentName(Item));
      set => mItemName = value;
    } public DateTime Start, Finish;
    public bool IsError;
    public bool IsNil => Action == EWork.Nil;
    string mItemName;
  } // struct Event

  internal struct Stat {
    public int Agent;
    public DateTime TS;
    public int[]? Counts;
    public int Errors;
    /// <summary>
    /// Slot 0 holds the running total, so Total is 0 before the first Add.
    /// </summary>
    public int Total => Counts == null ? 0 : Counts[0];

    public void Add(Event data) {
      // Slot 0 counts every event and slots 1 to 5 count per action at index action value + 1; for
      // example, an action with value 2 increments Counts[3].
      if (Counts == null) Counts = new int[6];
      ++Counts[0]; if (data.IsError) ++Errors;
      var i = (int)data.Action + 1;
      ++Counts[i];
    }
  } // struct Stat

  internal static class Server {
    /// <summary>
    /// Resolved through IPC.GetServer on every access; null means no server is reachable.
    /// </summary>
    public static IPXService? It => IPC.GetServer();

    /// <summary>
    /// The handler is subscribed before Watch starts, and the first beat is written before Init
    /// reports whether a server is reachable.
    /// </summary>
    internal static bool Init() {
      DBEvents.DBChanged += DBEvents_DBChanged;
      DBEvents.Watch(EventID.Works);
      HeartBeat();
      AppDomain.CurrentDomain.ProcessExit += OnProcessExit;
      return It != null;
    } // Init

    private static void HeartBeat() {
      // The lock is shared with Shutdown, so a beat cannot write or re-arm after Shutdown has set
      // siExited and cleared the value.
      if (siExited || !Lic.Engine) return;
      lock (_BeatSync) {
        try {
          DB.Ints["PXAgentBeat"] = DB.TSNow;
        } catch (Exception e) { Log(ELog.Error, "HeartBeat: " + e.Message); }
        // Re-arms itself through Act.Delay after each write, even when the write threw.
        Act.Delay(HeartBeat, 3000, int.MaxValue, true);
      }
    } // HeartBeat

    static bool siExited;
    private static void OnProcessExit(object? sender, EventArgs? e) => Shutdown();

    /// <summary>
    /// The event contents are ignored; any change batch triggers PostQueryWork.
    /// </summary>
    private static void DBEvents_DBChanged(EventData[] _) => PostQueryWork();

    internal static void FireEvent(EventData eventData) => It?.FireEvent(eventData);

    internal static void Shutdown() {
      lock (_BeatSync) {
        // siExited lets Shutdown run only once and also stops HeartBeat from rescheduling.
        if (siExited) return;
        siExited = true;
        Act.Cancel(HeartBeat);
        DB.Ints["PXAgentBeat"] = 0;
      }
    } // Shutdown

    static readonly object _BeatSync = new();
  } // class Server
  #endregion

  internal class AgentService : ServiceBase, IAgent {
    public Bool IsReady() => new() { Value = Ready };

    private bool miReady = true;
    readonly object _sync = new();
    internal bool Ready {
      get {
        // In agent mode the getter polls every 50 ms until Scheduler is assigned.
        if (IsAgent) while (Scheduler == null) Thread.Sleep(50);
        // Ready is reported only when no Perform is in progress and the scheduler has not stopped.
        lock (_sync) return miReady && !Scheduler.Stopped;
      }
      private set { lock (_sync) miReady = value; }
    } // Ready

    public void Post(WorkChunk work) {
      // Shutdown stops the scheduler directly and never reaches Perform.
      if (work.Action == EWork.Shutdown) Scheduler.Stop();
      else if (!IsAgent) _ = Perform(work);
      else Scheduler.Exec(() => { _ = Perform(work); });
    }

    public Results Do(WorkChunk work) {
      if (work.Action == EWork.Shutdown) { Scheduler.Stop(); return Results.Empty; }
      else if (!IsAgent) return Perform(work);
      return Scheduler.Exec(() => Perform(work));
    } // Do

    private Results Perform(WorkChunk work) {
      LibInit();
      // outs aliases res.All; cases that replace res with another Results do not use it.
      var res = new Results(); var outs = res.All;
      var notif = PX.Settings.Notification;
      try {
        // Ready stays false for the whole dispatch, and the finally block restores it even when
        // the work throws.
        Ready = false;
        switch (work.Action) {
          case EWork.Custom:
            var fi = work.Items.FirstOrDefault();
            LogW($"Work: {work.Action}, Agent: {work.Agent}, In: {fi}");
            outs.Add(new() {
              In = fi, Out = fi, Result = EWorkResult.Success,
              Status = [new((S)4000, E.NONE, $"Thread: {Environment.CurrentManagedThreadId}, Agent: {BA.AgentID}")]
            });
            break;
          case EWork.Shutdown:
            Scheduler.Stop();
            break;
          case EWork.WindowShow:
            Agent.ShowWindow(1); Agent.ShowWindow(1);
            break;
          case EWork.WindowHide:
            Agent.ShowWindow(0);
            break;
          case EWork.Cutting: {  // Bulk Cut
            res = DoBulkCutting(work);
            break; }
          case EWork.APMisc: { // Tooling
            res = ProcessMiscQ(work);
            break; }
          case EWork.APNesting: { // APNesting
            // If the task lock on LockID is denied, the case logs and returns the empty Results.
            var nid = work.LockID; var ok = DB.AcquireTaskLock(nid, 999999);
            if (!ok) { LogE("Nest lock denied: " + work.Name); break; }
            try {
              LogW("Acquired Nest lock: " + work.Name);
              if (work.Action == EWork.APNesting) {
                // Items are moved to the Nesting state before DoNesting runs, while the lock is
                // held.
                _ = DB.Exec("UPDATE Works SET StateID={0} WHERE ID IN ({1})", [S.Nesting, work.Items]);
                res = DoNesting(work);
              }
            } finally { if (ok) { DB.ReleaseTaskLock(nid); LogW("Nest lock released: " + work.Name); } }
            break; }
          default:
            // Per-item actions produce one WorkResult for each non-nil input; nil inputs are
            // skipped without a result.
            foreach (var input in work.Items) {
              if (input.IsNil()) continue;
              var wr = new WorkResult() { In = input };
              outs.Add(wr);
              // A status list is allocated only when email notification is enabled; otherwise the
              // handlers receive null.
              var stateLog = wr.Status = notif.EnableEmailNotification ? new() : null;
              try {
                switch (work.Action) {
                  case EWork.APToolPart: {  // APToolPart
                    ImportPart(input, stateLog);
                    wr.Out = wr.In; break; }
                  case EWork.APToolTooling: { // APToolTooling
                    DoBending(input, stateLog);
                    wr.Out = wr.In; break; }
                }
              } catch (Flux.API.APIException e) {  // ImportPart/DoBending
                // The API error code becomes the item's result and Out stays unset; other
                // exception types propagate out of Perform.
                wr.Result = (EWorkResult)e.Code;
                Console.ForegroundColor = ConsoleColor.Red;
                Console.Write(e.Message); Console.ResetColor();
              } // try
            } // foreach part
            break; 
        } // switch action
      } finally { Ready = true; }
      return res;
    } // Perform
    internal static void LibInit() {
      if (sInitialized) return;
      // The flag is set before initialization runs, so later calls return immediately even if an
      // earlier call threw partway.
      sInitialized = true;
      PX.Init(false, false, false);
      PEngine.Login();
      if (!IsAgent) FX.SyncLocal();
      Window? MakeWindow() { 
        // A small tool window placed off screen at Left -5000, kept out of the taskbar and
        // unfocusable.
        var w = new Window() { Title = "FennozaEngine", ShowInTaskbar = false, ShowActivated = false,
          Focusable = false, WindowStyle = WindowStyle.ToolWindow, ResizeMode = ResizeMode.NoResize,
          Width = 300, Height = 200, Top = 0, Left = -5000
        }; // Main window should not be big
        PX.RCMain = new(0, 0, PX.ScreenWidth, PX.ScreenHeight);
        w.Show();
        return w;
      }
#pragma warning disable RS0030
      // A window is created only when FX.HasGL is false; otherwise FX.Init receives null.
      var mw = !FX.HasGL ? MakeWindow() : null;
      if (mw != null) PX.MainWin = mw;
      FX.Init(mw);
      UI.Init(Flux.API.Sys.MainWin);
#pragma warning restore RS0030
      if (Experimental.EnableSingleThreadedNesting)
        Flux.API.Sys.UseSingleThreadInNesting = true;
      if (IsAgent) InitHoops();
    } // LibInit

    internal static void InitHoops() { try {
      // Loads the part file returned by BA.GetEtc only if it exists; any exception is ignored.
      var p = ""; if ((p = BA.GetEtc("X123.X_T")).IsFile())
        _ = Flux.API.Part.Load(p);
    } catch { } }

    static bool sInitialized;
  } // class AgentService

  internal static class Debug {
    public static void BendTool() {
      Flux.API.Part? test = null;
      // Takes the first BendTooling document and, for each enabled NC3 bend machine, writes an FX
      // file with bend tech and a DXF of the unfolded 2D drawing; a failure on one machine is
      // printed and the loop moves on.
      test = DB.Load<Part>((Id)DB.Query<int>("SELECT TOP 1 ID FROM Documents WHERE StateID={0} AND ProfileID={1}",
        S.BendTooling, P.Default), -1).LoadFX();
      foreach (var mac in Machine.All.OfType<BendMachine>().Where(x => x.IsEnabled && x.Tech == ETech.NC3)) {
        try {
          var bm = Flux.API.BendMachine.Get(mac.ID.ToString());
          test.MakeBendTech(bm);
          test.SaveFX($"c:\\temp\\test-{mac.ID}.fx");
          test.MakeBendTech(null); test.MakeFoldTech(null); test.UnfoldTo2D();
          test.Dwg.SaveDXF($"c:\\temp\\abc-{mac.ID}.dxf");
        } catch (Exception e) { Console.WriteLine($"Mac - {mac.ID}.{mac.Name}:" + e.Message); }
      }
    } // BendTool
    public static void Run() { }
  } // class Debug
