/*
 * Exposes a "px:" repository whose checkin, enumeration, open, timestamp and command calls are all
 * forwarded to one inner plugin chosen by application name: a document plugin by default, or one
 * of two subclasses that list machine programs. The static setup resolves dependent assemblies
 * from the plugin's own folder before any instance exists. The base inner plugin tracks opened
 * URLs in a static set shared by every instance, defers configuration sync while any are open, and
 * cancels leftover checkouts at process exit. The subclasses fill a URL-keyed program table in
 * EnumFiles, and Open, Do and Checkin then look programs up by URL in that table. Database change
 * events are batched, then re-raised through the outer repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

using Flux.API;
using Dradetor;
using Dradetor.Net;

namespace Dradetor.Monitor {
  //------------------------------------------------------------------------
  // class PXPlugin
  //------------------------------------------------------------------------

  [ComVisible(false)]
  public class PXPlugin :Repository {
    /// <summary>
    /// The inner plugin picked by the constructor; every public override below forwards to it
    /// unchanged.
    /// </summary>
    private PXPlugin.FXPlugin G;
    static PXPlugin() {
      // RootDir is assigned before the resolve handler is attached, so the handler never sees it
      // unset.
      RootDir=Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      AppDomain.CurrentDomain.AssemblyResolve+=OnAssemblyResolve;
      Program.Init();
    }

    /// <summary>
    /// "Flux" matches neither named case in the constructor's switch, so the parameterless form
    /// always builds the plain FXPlugin.
    /// </summary>
    public PXPlugin() :this("Flux") { }

    public PXPlugin(string appname) :base("px:",500) {

      // The match ignores case, so "Vulcan" becomes "VULCAN" and selects VLPlugin. A null appname
      // throws here because ToUpper is called on it.
      switch (appname.ToUpper()) {
      case "RA": G=new RAPlugin(); break;
      case "VULCAN": G=new VLPlugin(); break;
      default: G=new FXPlugin(); break;
      }

      // Relays the inner plugin's DbChanged notifications to this wrapper's FireEvent, so
      // listeners attached to the outer repository receive them.
      G.DbChanged+=FireEvent;
    }

    public override int? Checkin(string url,object obj,int flags) => G.Checkin(url,obj,flags);

    public override (int,object) Do(string op,params object[] args) => G.Do(op,args);

    public override IEnumerable<string> EnumFiles(string spec) => G.EnumFiles(spec);

    public override DateTime? GetTime(string url) => G.GetTime(url);

    public override Stream Open(string url,FileAccess access) => G.Open(url,access);

    /// <summary>
    /// Folder holding the executing assembly; probed for any assembly the runtime cannot find by
    /// itself.
    /// </summary>
    static readonly string RootDir;
    static Assembly OnAssemblyResolve(object sender,ResolveEventArgs args) {
      var file=Path.Combine(RootDir,args.Name.Split(',').FirstOrDefault()+".dll");
      if(!File.Exists(file)) {

        // Returning null lets normal resolution carry on, or fail if nothing else can supply the
        // assembly.
        return null;
      }

      try {
        return Assembly.LoadFrom(file);
      } catch {
        // After a load failure the handler detaches itself, so later resolve requests no longer
        // probe RootDir.
        AppDomain.CurrentDomain.AssemblyResolve-=OnAssemblyResolve;
        return null;
      }
    }

    //----------------------------------------------------------------------
    // class FXPlugin
    //----------------------------------------------------------------------

    class FXPlugin :Repository {
      /// <summary>
      /// Static, so it is shared by every plugin instance. It holds the URLs opened while checked
      /// out and writable, compared without regard to case. A non-empty set defers SyncConfig,
      /// blocks the window minimize after checkin, and lists the documents OnProcessExit cancels.
      /// </summary>
      protected static readonly HashSet<string> sActive=new HashSet<string>(StringComparer.OrdinalIgnoreCase); // url
      /// <summary>
      /// Stream name for the persisted static values; set in OnAppInit and reused by OnAppExit.
      /// </summary>
      static string sPStaticFile;

      /// <summary>
      /// Null until Init first runs, then caches the license result. The setup in Init, including
      /// the error dialog, therefore runs at most once per instance.
      /// </summary>
      bool? mLicValid;
      TmpDir mTmpDir;
      /// <summary>
      /// One record per part copy handed out by PARTSTOINSERT. Open and Do look records up by
      /// PartUrl, and checkin of the owning layout removes them.
      /// </summary>
      List<LytPartData> mLytParts=new List<LytPartData>();


      /// <summary>
      /// Starts true so the first SyncConfig call performs a sync.
      /// </summary>
      bool mConfigOutOfDate=true;
      /// <summary>
      /// Subclasses clear this flag, and RAPlugin and VLPlugin also set mSilentCheckin, so program
      /// checkins stay silent and the window stays visible.
      /// </summary>
      protected bool mMinimizeWindowAterCheckin=true;
      protected bool mSilentCheckin;

      /// <summary>
      /// Links a temp part copy (PartFile, served as PartUrl) to the layout URL and objects it was
      /// inserted into.
      /// </summary>
      class LytPartData {
        public string LytUrl,PartUrl;
        public Layout Lyt;
        public PartVM Part;
        public string PartFile { get; internal set; }
      }

      // Constructor //

      public FXPlugin() :base("px:",500) {
        Init();
      }

      /// <summary>
      /// Idempotent gate that every i/o entry point calls first. The first call names the app,
      /// initialises libraries, hooks process exit and checks the license. Only a license that is
      /// not invalid goes on to sync configuration, subscribe to config updates and load persisted
      /// statics.
      /// </summary>
      protected bool Init() {
        if(mLicValid!=null) {
          return mLicValid.Value;
        }

        var file=Assembly.GetEntryAssembly().Location;
        BA.AppName=nameof(FXPlugin);
        Program.InitLibs(null);
        PX.MainWin=Sys.MainWin;

        AppDomain.CurrentDomain.ProcessExit+=OnProcessExit;

        // Stores the result before testing it, so a failed check is remembered and later calls
        // return false without showing the message again.
        var valid=mLicValid=Lic.Valid;
        if(valid==false) {
          MsgBox.Display(MsgBox.EStyle.OK,XLator.XL("Corrupt\nLicense"),XLator.XL("Thank you for choosing Flux integration"),null);
          return false;
        }

        // Subscribing after the first sync means an update signal cannot run before the initial
        // configuration has been loaded.
        SyncConfig();
        FX.RemoteConfigUpdated+=OnFluxConfigUpdated;
        Hook.ConnectionRestored+=OnFluxConfigUpdated;

        OnAppInit(); // load statics from file
        return mLicValid.Value;
      }

      // Prefix & i/o //

      public override IEnumerable<string> EnumFiles(string spec) {
        // For "partstoinsert?lyt=px:a.fxlyt", args is ["partstoinsert","lyt=px:a.fxlyt"] and dict
        // maps "lyt" to "px:a.fxlyt".
        var args=spec.Split('?');

        var dict=ParseArgs(args.Skip(1).FirstOrDefault());
        switch(args.First().ToUpper()) {
        case "PARTSTOINSERT": // partstoinsert?lyt=url
          // Parts are offered only for a layout that this process has opened as active, which
          // means checked out and writable.
          if(!dict.TryGetValue("lyt",out var lyturl)||!sActive.Contains(lyturl)) {
            return Array.Empty<string>();
          }

          var (docObj,mac)=Local.UrlToDoc(lyturl??""); // (Document obj,Machine mac)
          if(docObj==null||!docObj.CheckedOut) {
            return Array.Empty<string>();
          }
          var lyt=docObj as Layout;
          if(lyt==null) {
            return Array.Empty<string>();
          }

          // Copies a selected part's platform file into TmpDir\<layout name> under a generated
          // name and records the mapping. It returns the "px:" URL the host will later pass to
          // Open.
          string convert(PartVM x) {
            var part=x;

            if(part==null) {
              return null;
            }

            var dirobj=Directory.CreateDirectory(TmpDir.Combine(docObj.Name));
            var partfile=Local.GetFile(part.Item,mac,false); // platform origin file.
            var newname=LytPart.GetPartName(part.JobItemID,part.ID,(int)part.Item.RevisionID,".fx");
            var filepath=Path.Combine(dirobj.FullName,newname);
            // The copy overwrites any earlier copy with the same name, so the same part and
            // revision can be inserted again.
            File.Copy(partfile,filepath,true);
            var data=new LytPartData {
              LytUrl=lyturl,
              Lyt=lyt,
              Part=part,
              PartUrl="px:"+newname,
              PartFile=filepath
            };
            mLytParts.Add(data);
            return data.PartUrl;
          }

          // Modal dialog; SelectedParts is read only after it closes.
          var win=new InsertPartFluxDlg(lyt) { ShowInTaskbar=false, };
          win.ShowDialog();

          // Select is deferred, so the copies and mLytParts records are made only as the caller
          // enumerates the result.
          return win.SelectedParts.Select(convert);
        }
        return base.EnumFiles(spec);
      }

      public override (int,object) Do(string op,params object[] args) {
        // With blank args, every op returns (0,null) here and never reaches base.Do.
        if(args.IsBlank()) {
          return (0,null);
        }

        switch(op.ToUpper()) {
        case "GETINSERTCOUNT":
          if(args[0].IsEnumerableOf<string>(out var lyts)) { // used to determine whether to notify insert success or not
            // Maps each given URL to its insert record and drops URLs that are not recorded. Each
            // survivor yields (url, NestableQty, NestableQty), kept only when the quantity is
            // above zero.
            var results=lyts.Select(x => mLytParts.FirstOrDefault(y => x==y.PartUrl))
              .NonNull()
              .Select(lp => (lp.PartUrl,lp.Part.JobItemStatus.NestableQty,lp.Part.JobItemStatus.NestableQty))
              .Where(x => x.Item3>0)
              .ToList();

            return (1,results);
          }
          break;
        case "GETNAME":
          // Answers only for inserted part copies; an unknown URL returns (0,null) without
          // consulting base.Do.
          var lp=mLytParts.FirstOrDefault(x => x.PartUrl==(args[0]?.ToString()??""));
          if(lp!=null) {
            return (1,lp.Part.Title);
          }
          return (0,null);
        }
        return base.Do(op,args);
      }

      /// <summary>
      /// Created on first use and disposed in OnProcessExit. Checkin deletes only the per-layout
      /// subfolders inside it.
      /// </summary>
      TmpDir TmpDir => mTmpDir??=Dradetor.TmpDir.New(@"Nesting\InsertPart");

      public override Stream Open(string name,FileAccess access) {
        if(!Init()) {
          return null;
        }

        if(!name.StartsWith(Prefix)) {
          return null;
        }

        // Inserted part copies take priority over document URLs, whatever access was requested.
        if(mLytParts.Count>0) {
          var data=mLytParts.FirstOrDefault(x => x.PartUrl==name);
          if(data!=null) {
            return PX.OpenRead(data.PartFile);
          }
        }

        if(!sActive.Contains(name)) { // > when first time opened, check if we should checkin
          // An unresolvable URL ends the open with null. A document that is checked out but not
          // writable is still opened, but it is not marked active, so it neither defers SyncConfig
          // nor gets cancelled at exit.
          var (wi,mac)=GetWorkItem(name);
          if(wi==null) {
            return null;
          }
          if(wi.CheckedOut&&DB.CanReadWrite(wi,false)) {
            sActive.Add(name);
          }
        }

        // Runs after the active mark is added, so opening the first document already defers any
        // pending sync rather than syncing under it.
        SyncConfig();
        string file=Local.UrlToFilename(name);
        // Write access creates the folder and truncates the file. Any other access opens the
        // existing file read-write with sharing, and throws if the file is absent.
        if(access==FileAccess.Write) {
          Directory.CreateDirectory(Path.GetDirectoryName(file));
          return new FileStream(file,FileMode.Create,FileAccess.Write);
        }

        return new FileStream(file,FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
      }
      public override DateTime? GetTime(string name) {
        if(!Init()) {
          return null;
        }

        if(!name.StartsWith(Prefix)) {
          return null;
        }
        // Strips the prefix and resolves under Local.Dir. For example, "px:a\b.fx" maps to
        // Local.Dir\a\b.fx, and a missing file returns null.
        var info=new FileInfo(Path.Combine(Local.Dir,name[Prefix.Length..]));
        if(!info.Exists) {
          return null;
        }
        return info.LastWriteTime;
      }

      /// <summary>
      /// Return codes: null means not handled or not applicable, and 0 means nothing was checked in
      /// or the checkin went through. 1 means the applied options include AllowOptimize, and 2
      /// means the user cancelled. Cleanup in finally runs only for results 0 and 1.
      /// </summary>
      public override int? Checkin(string name,object obj,int flags) {
        if(!Init()) {
          return null;
        }

        // Stays null on the early exits for an unresolved document, an item that is not checked
        // out, or a checkin that cannot apply. Those paths therefore skip the finally cleanup and
        // keep the URL active.
        int? result=null;

        IWorkItem wi=null; // for finally
        try {
          // Flux object to checkin //
          var (root,_)=GetWorkItem(name);
          wi=root;
          if(root==null) {
            return null;
          }
          else if(root.CheckedOut==false) {
            return 0;
          }

          var tfs=new TArgs(T.CheckinChanges,wi,null) { Silent=mSilentCheckin };
          if(mSilentCheckin) {
            tfs.Set(ECheckinOption.Silent);
          }

          // TArgs building for original object //
          if(root is Layout) {
            var lyt=obj as Flux.API.Layout;
            if(lyt==null) {
              lyt=Flux.API.Layout.Wrap(obj);
            }
            if(lyt==null||lyt.Modified==false) {
              result=0;
              return 0;
            }
            // The layout takes the work item's document name without its extension; for example,
            // "Sheet1.fxlyt" becomes "Sheet1".
            lyt.Name=((Document)wi).Name.Replace(".fxlyt","");
            tfs.Set(lyt);
          } else {
            var part=obj as Flux.API.Part;
            if(part==null) {
              part=Flux.API.Part.Wrap(obj);
            }
            // An object that cannot be wrapped as a part is skipped.
            if(part==null) {
              result=0;
              return 0;
            }
            else if(part.FoldTech==null&&!part.IsDirty) {
              result=0;
              return 0;
            }
            tfs.Set(part);
          }
          if(tfs.CanApply()==false) {
            return null;
          }

          // Set before Apply, so if Apply throws, finally still cancels the checkout and releases
          // the URL.
          result=0;
          tfs.Apply();

          var options=tfs.Get<ECheckinOption>();
          // AllowOptimize is tested first, so it wins over Cancelled when both are set.
          if(options.HasFlag(ECheckinOption.AllowOptimize)==true) {
            result=1;
          } else if(tfs.Cancelled==true) {
            result=2;
          }
          return result;
        } finally {
          if(result==0||result==1) {
            // Cancels a checkout that is still open, so a finished or abandoned checkin does not
            // leave the document locked.
            if(wi!=null&&wi.CheckedOut) {
              FSMExtensions.Apply(T.CancelCheckout,wi,null,true);
            }
            sActive.Remove(name);
            if(mLytParts.IsBlank()==false) {
              var lpdatas=mLytParts.Where(x => x.LytUrl==name).ToList();
              // Takes the first inserted part of this layout whose copy still exists, and
              // deletes that layout's temp folder.
              var first=lpdatas.FirstOrDefault(x => x.PartFile.IsFile());
              // Checks only that one copy for this layout still exists, then deletes that layout's
              // whole temp subfolder.
              if(mTmpDir!=null&&first!=null) {
                mTmpDir.Combine(first.Lyt.Name).DeletePath();
              }
              mLytParts.RemoveRange(lpdatas);
            }

            // The window is minimized only after the last active document is released.
            if(mMinimizeWindowAterCheckin&&sActive.IsBlank()==true) {
              NativeExtensions.ShowWindow(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle,EShowWin.Minimize);
            }
          }
        }
      }

      // Doc mgmt. methods //
      protected virtual (IWorkItem,Machine) GetWorkItem(string url) {
        // Resolves the URL to a document and machine. A document that is not checked out comes
        // back as resolved, while a checked-out one is reloaded from the database before any
        // tooling lookup.
        var (doc,mac)=Local.UrlToDoc(url);
        IWorkItem fWI;
        var docobj=doc;
        fWI=docobj;
        if(docobj==null) {
          return (null,null);
        } else if(docobj.CheckedOut==false) {
          return (docobj,mac);
        }

        if(docobj!=null) {
          fWI=docobj=DB.Load<Document>(docobj.ID,-1);
        }

        if(mac!=null) {
          // With a machine, looks for a checked-out tooling row for this part and machine: bend
          // tooling for a BendMachine, cut tooling otherwise. If none is found, the document
          // itself is the work item.
          var pTID=DB.Query<Id>("SELECT ID FROM Toolings WHERE PartID={0} AND MachineID={1} AND CheckedOut='true'",docobj.ID,mac.ID);
          fWI=(mac is BendMachine)
              ?DB.FetchOne<BendTooling>(pTID)
              :(IWorkItem)DB.FetchOne<CutTooling>(pTID);
          if(fWI==null) {
            fWI=docobj;
          }
        }
        return (fWI,mac);
      }

      void OnProcessExit(object sender,EventArgs e) {
        // Iterates a snapshot, because CancelActive in a subclass removes entries from sActive
        // during the loop.
        foreach(var file in sActive.ToArray()) {
          var wi=GetWorkItem(file).Item1;
          if(wi!=null&&wi.CheckedOut) {
            // Each failure is swallowed, so one URL that cannot be cancelled does not stop the
            // rest or the statics save below.
            try {
              CancelActive(file);
              FSMExtensions.Apply(T.CancelCheckout,wi,null,true);
            } catch {
            }
          }
        }

        mTmpDir?.Dispose();
        OnAppExit();
      }

      // Configuration Updated //
      void OnFluxConfigUpdated() {
        // Marks the config stale before syncing. If documents are open, SyncConfig keeps
        // rescheduling until the sync can happen.
        mConfigOutOfDate=true;
        SyncConfig();
      }

      protected void SyncConfig() {
        if(mConfigOutOfDate==false) {
          return;
        }
        // Syncs only when no document is active, so configuration never changes under an open
        // file.
        if(sActive.IsBlank()) {
          FX.SyncLocal();
          mConfigOutOfDate=false;
          return;
        }

        if(mConfigOutOfDate) {
          // Reschedules itself through Act.Delay while documents stay open; the flag check at the
          // top ends the retries once a sync succeeds.
          Act.Delay(SyncConfig,5000,int.MaxValue,true);
        }
      }

      /// <summary>
      /// Splits on '&amp;' and then '=', keeping the first piece as key and the last as value, with
      /// case-insensitive keys. "lyt=px:a&amp;term=x" gives {lyt: px:a, term: x}, and "a=b=c" gives
      /// {a: c}. Null input returns null.
      /// </summary>
      protected Dictionary<string,string> ParseArgs(string str) =>
        str?.Split('&').Select(x => x.Split('=')).ToDict(kv => kv.FirstOrDefault(),kv => kv.LastOrDefault(),StringComparer.OrdinalIgnoreCase);

      /// <summary>
      /// Hook that OnProcessExit calls before cancelling a checkout; the base does nothing.
      /// </summary>
      protected virtual void CancelActive(string url) { }


      // APP INIT //

      private void OnAppInit() {
        try {
          // The name carries BA.AppName, so each app persists its own statics; Init sets that name
          // before this runs.
          sPStaticFile="recent:pstatic-"+BA.AppName+".curl";
          PStaticAttribute.AddAssembly(GetType().Assembly);
          PStaticAttribute.AddAssembly(typeof(UI).Assembly);

          // A missing stream leaves the defaults in place, and any failure while loading is
          // ignored.
          using(var stm=PX.OpenRead(sPStaticFile)) {
            if(stm!=null) {
              PStaticAttribute.Load(stm);
            }
          }
        } catch {
        }
      }
      private void OnAppExit() {
        try {
          // Runs from OnProcessExit; save failures are swallowed so exit is not interrupted.
          using(var stm=PX.OpenWrite(sPStaticFile)) {
            PStaticAttribute.Save(stm);
          }
        } catch {
        }
      }
    } // FXPlugin

    //----------------------------------------------------------------------
    // class RAPlugin
    //----------------------------------------------------------------------

    class RAPlugin :FXPlugin {
      /// <summary>
      /// Programs from the last BENDPROGRAMS query, keyed by "px:WI{id}.fx" without regard to case;
      /// it is replaced wholesale on every requery.
      /// </summary>
      Dictionary<string,Program> mPrograms=new Dictionary<string,Program>(StringComparer.OrdinalIgnoreCase);
      /// <summary>
      /// Pending event ids queued by OnServerEvent, deduplicated, and drained by FireEvent.
      /// </summary>
      readonly List<int> mSvrEvents=new List<int>();
      /// <summary>
      /// Setup string chosen through SETCURRENTSETUP that filters BENDPROGRAMS; "-" selects
      /// programs without setups, and null or blank disables the filter.
      /// </summary>
      string mCurrentSolution;
      /// <summary>
      /// Set when bend setups change for the current machine; it nulls Solutions so the next
      /// BENDPROGRAMS requeries.
      /// </summary>
      bool mValidateSetupData;

      /// <summary>
      /// Cache scope from DB.EnableCache; disposed whenever programs are reloaded, unloaded or
      /// refreshed.
      /// </summary>
      IDisposable mContext;
      /// <summary>
      /// Machine from the last BENDPROGRAMS "mc" argument; Open, GetWorkItem and the checkout
      /// caption all use it.
      /// </summary>
      Machine mMac;
      static HashSet<Id> mJobs;
      /// <summary>
      /// Row set loaded in BENDPROGRAMS. Program constructors read parts and jobs from it, so it
      /// must be filled before they run.
      /// </summary>
      static DBSet Db;
      class Program {
        /// <summary>
        /// Work id 42 gives "px:WI42.fx".
        /// </summary>
        public readonly string Url; // "px:WI{ID}.fx" is file name in local, each opt.-fx file is defined under WI{ID}.
        public readonly Bag I; // Work
        public Job J { get; private set; }
        public Part P { get; private set; }
        string mFilename;
        /// <summary>
        /// SetupData written out as CSV; an empty string when there are no setups. SETCURRENTSETUP
        /// values and solution groups compare against this text.
        /// </summary>
        public string BendSetups {
          get {
            if(SetupData!=null) {
              return SetupData.ToCSV(",","\"");
            }
            return "";
          }
        }
        public int[] SetupData {
          get; set;
        }

        public S WorkState => I.Get<S>("WorkState");
        public bool IsInQueue => WorkState == S.Queued;
        public bool ReloadSetupData { get; internal set; }

        /// <summary>
        /// Requires Db to already contain the bag's PartID and JobID.
        /// </summary>
        public Program(Bag bag) {
          Url=$"px:WI{bag.GetID("ID")}.fx";
          I=bag;
          P=Db.Parts[bag.GetID("PartID")];
          J=Db.Jobs[bag.GetID("JobID")];
        }
        /// <summary>
        /// Does nothing until GetCached has set mFilename and the file exists. "everything" removes
        /// the whole WI folder, including .rv; otherwise only the cached .fx is deleted.
        /// </summary>
        public void DeleteCache(bool everything=true) {
          if(mFilename.IsFile()==false) {
            return;
          }
          if(everything) {
            var dirWI=Path.GetDirectoryName(mFilename);
            if(dirWI.IsDir()) {
              dirWI.DeletePath();
            }
          } else if(mFilename.IsFile()) {
            mFilename.DeletePath();
          }
        }
        public string GetCached(Machine mac) {
          // Cleared on each cache access, which lets Solutions answer again after OnServerEvent
          // has flagged a reload.
          ReloadSetupData=false;

          //               = Download file, if not. =
          var filename=Local.GetFile(P,mac,false);
          if(filename.IsBlank()) {
            return null;
          }

          //               = Cache, if not. =
          var dirWI=Path.Combine(Local.GetDir(J.ID,J.RevisionID,false),"WI",I.GetID("ID").ToString());
          var file=Path.Combine(dirWI,P.Name+".fx");
          if(dirWI.IsDir()==false) {
            Directory.CreateDirectory(dirWI);
          }

          // The file is rebuilt when missing, older than the job's modification time, or older
          // than the downloaded source.
          var needsreload=!file.IsFile();

          // expires
          var cachetime=File.GetLastWriteTime(file);
          var rvfile=Path.Combine(dirWI,".rv");
          var rv=I.Get<long>("RV").ToString();

          if(needsreload==false) {
            needsreload=cachetime<BConverters.TSToDT(J.TSModified);
          }

          if(needsreload==false) {
            needsreload=cachetime<File.GetLastWriteTime(filename);
          }

          // When the cache is current but the stored RV differs from the bag's RV, the .rv file is
          // deleted. The branch below then restamps properties from the cached part without a full
          // reload.
          if(needsreload==false&&rvfile.IsFile()&&rv!=File.ReadAllText(rvfile)) {
            rvfile.DeletePath();
          }

          mFilename=file;
          if(needsreload) {
            using(var stm=BA.OpenRead(filename)) {
              WriteProps(Flux.API.Part.LoadFX(stm),file,rvfile);
            }
          } else {
            if(SetupData==null) { // if unknown, fetch first
              // Load from local - compatibility with fluxconfigurator info.
              using(var stm=BA.OpenRead(mFilename)) {
                // Reads pxBendSetups from the [Basic] section of the "Summary" entry in the cached
                // zip. For example, "3,7" becomes [3,7], so optimization survives a fresh Program
                // instance.
                using(var ini=new IniFile(stm.OpenZip(false).Open("Summary").ReadAllLines(),"Basic")) {
                  var setupdata=ini.GetS("pxBendSetups");
                  if(!setupdata.IsBlank()) {
                    SetupData=setupdata.SplitCSV().Select(x => int.Parse(x)).ToArray();
                  }
                }
              }
            }
            if(rvfile.IsFile()==false) {
              WriteProps(Flux.API.Part.Load(file),file,rvfile);
            }
          }
          return file;
        }

        /// <summary>
        /// Stamps job and work details into the part info and saves it to the cache. The URL
        /// becomes FileName, JobNumber falls back to "Job-" plus the number when JobRef is blank,
        /// and the RV is recorded in .rv for GetCached to compare.
        /// </summary>
        void WriteProps(Flux.API.Part part,string file,string rvfile) {
          // Info-save
          var info=part.Info;
          var dict=info.Dict;
          info.Customer=J.Customer;
          info.FileName=Url;
          dict["JobNumber"]=J.JobRef;
          if(J.JobRef.IsBlank()) {
            dict["JobNumber"]="Job-"+J.JobNumber.ToString();
          }
          var totalqty=I.GetN("Total");
          dict["pxQtyTotal"]=totalqty.ToString();
          var todoqty=I.GetN("Todo");
          dict["pxQtyDone"]=(totalqty-todoqty).ToString();
          dict["pxRawMaterial"]=P.RM;
          dict["pxDuedate"]=I.GetN("DueDate").ToString();
          dict["pxPriority"]=I.Get<EPriority>("Priority").ToString();

          var ms=new MemoryStream();
          part.SaveFX(ms,ESaveFX.Normal);
          File.WriteAllBytes(file,ms.ToArray());
          File.WriteAllText(rvfile,I.Get<long>("RV").ToString());
        }

        /// <summary>
        /// Reloads part and job rows and drops only the cached .fx, so the next GetCached rebuilds
        /// it from fresh data.
        /// </summary>
        public void Refresh() {
          P=DB.FetchOne<Part>(P.ID);
          J=DB.FetchOne<Job>(J.ID);
          DeleteCache(false);
        }

        /// <summary>
        /// Needs mFilename from an earlier GetCached. Keeps only positive OptimizeIDs: none removes
        /// pxBendSetups, otherwise they become SetupData and are written as CSV before the part is
        /// saved over the cache.
        /// </summary>
        internal void SaveOptimizedPart(Flux.API.Part part) {
          if(part==null) {
            return;
          }

          SetupData=null;
          var setups=part.BendTech.Setups.Select(a => a.OptimizeID).Where(x => x>0).ToArray();

          if(setups.IsBlank()) {
            part.Info.Dict.Remove("pxBendSetups");
          } else {
            SetupData=setups;
            part.Info.Dict["pxBendSetups"]=BendSetups;
          }

          var totalqty=I.GetN("Total");
          part.Info.Dict["pxQtyTotal"]=totalqty.ToString();
          var todoqty=I.GetN("Todo");
          var doneqty=totalqty-todoqty;
          part.Info.Dict["pxQtyDone"]=doneqty.ToString();

          ReloadSetupData=false;

          var ms=new MemoryStream();
          part.SaveFX(ms,ESaveFX.Normal);
          File.WriteAllBytes(mFilename,ms.ToArray());
        }
      }

      /// <summary>
      /// Events OnServerEvent considers in addition to document events.
      /// </summary>
      static readonly EventID[] sWatchList=[
        // changes q'ty of jobitem
        EventID.ToBendSetups,
        EventID.UpdateWorkState,

        EventID.UpdateQtyComplete, // updates q'ty remaining for part
        EventID.DownloadParts, // downloading part
      ];
      /// <summary>
      /// Silent checkins and no window minimize suit a machine-program list that stays open between
      /// programs.
      /// </summary>
      public RAPlugin() {
        DBEvents.Watch(EventID.ToBendSetups);
        DBEvents.Watch(EventID.UpdateWorkState);
        DBEvents.Watch(EventID.UpdateQtyComplete);

        DBEvents.DBChanged+=OnServerEvent;

        mMinimizeWindowAterCheckin=false;
        mSilentCheckin=true;
      }

      /// <summary>
      /// Null while a revalidation or setup reload is pending, which forces BENDPROGRAMS to
      /// requery. Otherwise, returns one entry per distinct setup string in sorted order, titled
      /// "Optimized #1", "#2" and so on. "Not Optimized" ("-") is added when some queued program
      /// has no setups.
      /// </summary>
      IEnumerable<(string Title,string Solutions)> Solutions {
        get {
          if(mValidateSetupData||mPrograms.Values.Any(x => x.ReloadSetupData)) {
            return null;
          }

          // Programs with setups "3,7", "1,2" and "3,7" yield Optimized #1 = "1,2" and Optimized
          // #2 = "3,7".
          var result=mPrograms.Values.Where(x => x.SetupData!=null).Select(x => x.BendSetups).Distinct().OrderBy(x => x).Select((x,n) => (Title: "Optimized #{0:D}".FmtXL(n+1),Solutions: x)).ToList();
          if(result.Count>0) {
            if(mPrograms.Values.Any(x => x.IsInQueue&&x.SetupData==null)) {
              result.Add((Title: XLator.XL("Not Optimized"),Solutions: "-"));
            }
          }
          return result.IsBlank()?null:result;
        }
      }

      // Return value evaluation    - 1 replace now  0 - continue to check in
      public override int? Checkin(string name,object obj,int flags) {
        if(!Init()) {
          return null;
        }

        if(!name.StartsWith(Prefix)) {
          return null;
        }
        if(!mPrograms.TryGetValue(name,out var program)) {
          return null;
        }

        // A null object means the host closed without saving: the checkout is cancelled and the
        // work is returned to the queue. If no work item resolves, it falls through to 0.
        if(obj==null) {
          var (work,_)=GetWorkItem(name); // with just machine
          if(work!=null) {
            FSMExtensions.Apply(T.CancelCheckout,work,null,false);
            UnloadProgram(program);
            return 1;
          }
        } else {
          if(!(obj is Flux.API.Part part)) {
            return null;
          }
          // An optimized program is not checked in through the base. Its checkout is cancelled and
          // the part is written back to the cache, keeping the setup data.
          if(program.SetupData!=null) { // opt. saving/editing
            var (work,_)=GetWorkItem(name);
            if(work!=null) {
              FSMExtensions.Apply(T.CancelCheckout,work,null,false);
            }
            program.SaveOptimizedPart(part);
          } else {
            var result=base.Checkin(name,obj,flags);
            // After a successful base checkin, the rows are reloaded and the cache dropped, so the
            // next Open rebuilds the file.
            if(result==1) {
              RefreshProgram(program);
              return 1;
            }
          }
        }
        return 0;
      }
      /// <summary>
      /// Cases that break still end in base.Do, so those commands are also offered to the base.
      /// </summary>
      public override (int,object) Do(string op,params object[] args) {
        switch(op.ToUpper()) {
        case "OPTIMIZESETUPS": // Args = drop optimization
          if(args.Length<1) {
            break;
          }

          // args[0] true clears all optimization; false optimizes the queued programs for the
          // current machine.
          bool dropOptimization=(bool)args[0];
          BendOptimize(mPrograms.Values.Where(x => x.IsInQueue),(BendMachine)mMac,dropOptimization);
          break;
        case "SETCURRENTSETUP":
          if(args.Length<1) {
            break;
          }

          // Matches the title against Solutions. An unknown title, or Solutions being null, yields
          // a null setup and so clears the filter.
          var setup=Solutions?.FirstOrDefault(x => x.Title==(string)args[0]).Solutions;
          mCurrentSolution=setup;
          break;

        case "SETFLUXDIR":
          var dir=args.FirstOrDefault()?.ToString()??"";
          if(!dir.IsDir()) {
            break;
          }
          // Only an existing directory is accepted; it is made absolute before a full config sync.
          FX.SetFluxDir(Path.GetFullPath(dir));
          FX.SyncConfig(true);
          break;
        case "SYNCFLUXCONFIG":
          FX.SyncConfig(false);
          break;

        case "GETNAMEFROMURL":
          var name=args.FirstOrDefault() as string;
          if(name.IsBlank()) {
            return base.Do(op,args);
          }

          // Names without the prefix return their bare file name; known programs return their part
          // name.
          if(!name.StartsWith(Prefix)) {
            return (0,Path.GetFileName(name));
          }
          if(mPrograms.TryGetValue(name,out var program)) {
            return (0,program.P.Name);
          }
          break;
        case "DOCHECKOUT":
          name=args.FirstOrDefault() as string;
          if(name.IsBlank()) {
            return base.Do(op,args);
          }

          if(!name.StartsWith(Prefix)) {
            break;
          }

          // args is [url, task]. "RUNPROGRAM" checks out and loads the program, and any other task
          // only checks out, with an unload caption.
          var task=(args.Skip(1).FirstOrDefault()?.ToString()??"").ToUpper();
          if(!mPrograms.TryGetValue(name,out program)) {
            break;
          }

          var (wiobj,_)=GetWorkItem(name);
          bool runprogram=task=="RUNPROGRAM";
          var caption=(runprogram?"Load To {0}":"Unload From {0}").FmtXL(program.P.Name+" ("+XLator.XL((object)mMac)+")"); // computer to load to.

          // Returns (0,null) when the checkout applies and (1,null) when it does not; only a
          // successful run marks the work InProcess.
          if(FSMExtensions.Apply(new TArgs(T.Checkout,wiobj,null) { Silent=true }
            .Set(T.Checkout,caption)
            .Set(program.P)
            .Set(EProduct.RA))) {
            if(runprogram) {
              LoadProgram(program);
            }
            return (0,null);
          }
          return (1,null);

        case "REPORTPROGRESS": // used to reduce workload ( compared to APP-side FLUX API to report progress )
          name=args.FirstOrDefault() as string;
          if(mPrograms.TryGetValue(name,out program)) {
            var w=DB.FetchOne<Work>(program.I.GetID("ID"));
            w.TSLast=(long)DB.TSNow;
            var finished=(int)args.Skip(1).FirstOrDefault();
            var rejected=(int)args.Skip(2).FirstOrDefault();
            w.Rejected+=rejected;
            if(w.Rejected>w.Total) {
              w.Rejected=w.Total;
            }

            w.Todo=w.Todo-(finished+rejected);
            if(w.Todo<0) {
              w.Todo=0;
            }
            if(w.Todo==0) {
              w.SetState(S.Completed,0);
              program.DeleteCache(true);
            }
            DB.Save(w);
            // The job item's QtyDone increases by finished only; rejected pieces are not added.
            DB.Exec("UPDATE JobItems SET QtyDone=QtyDone+{1} WHERE ID={0}",w.JobItem,finished);
            program.I.Set("Todo",w.Todo);
            // The job is marked completed only when this work is done and PEngine reports that the
            // whole job is finished.
            if(w.Todo==0&&PEngine.IsJobCompleted(program.J.ID)) {
              program.J.SetState(S.Completed,0);
            }
            DB.FireEvent(EventID.UpdateDocumentState,program.J.ID,EventOp.Update);
          }
          break;
        }
        return base.Do(op,args);
      }

      /// <summary>
      /// For a known program, the work item is its bend tooling with the current machine; otherwise
      /// the document lookup in the base applies.
      /// </summary>
      protected override (IWorkItem,Machine) GetWorkItem(string url) {
        if(!mPrograms.TryGetValue(url,out var program)) {
          return base.GetWorkItem(url);
        }
        var tooling=DB.FetchOne<BendTooling>(program.I.GetID("ToolingID"));
        if(tooling!=null) {
          return (tooling,mMac);
        }
        return base.GetWorkItem(url);
      }

      // IO management //
      public override IEnumerable<string> EnumFiles(string spec) {
        // The limit of 2 keeps any later '?' inside the query part; "bendprograms?mc=5&term=ab"
        // gives mc 5 and term "ab".
        var args=spec.Split('?',2);
        var dict=ParseArgs(args.Skip(1).FirstOrDefault());
        switch(args.First().ToUpper()) {
        case "BENDPROGRAMS":
          IEnumerable<Program> dsp=null;
          {// BEND
            string strmcid=null; // mc=macid
            string filter=null; // term
            dict?.TryGetValue("mc",out strmcid);
            // A missing or non-numeric mc parses as 0.
            _=int.TryParse(strmcid,out var mcid);
            mMac=Machine.Get(mcid);
            if(mMac==null||!mMac.IsAvailable) {
              break;
            }
            dict?.TryGetValue("term",out filter);

            var query=Queries.Get("RA.BendPrograms");

            // A full requery happens only when there are no optimization groups or Solutions is
            // null. Otherwise, the current program set is kept so the optimized groups stay
            // stable.
            if(Solutions.IsBlank()) {
              mValidateSetupData=false;
              mContext?.Dispose();
              SyncConfig();

              List<Bag> bjpid;
              if(filter.IsBlank()) {
                var lines=query.ToLines(); // without the final searching condition
                // Without a term, drops the second-to-last query line (the search condition, per
                // the comment above) and omits the pattern argument.
                lines.RemoveAt(lines.Count-2);

                query=string.Join("\n",lines);
                bjpid=DB.Query(query,mcid,S.Queued,S.InProcess,S.Ready).ToBags();
              } else {
                bjpid=DB.Query(query,mcid,S.Queued,S.InProcess,S.Ready,AuSQLExtensions.ToSqlText("%"+filter+"%")).ToBags();
              }

              // An empty result clears the table, and the request falls back to the base listing.
              if(bjpid.IsBlank()) {
                mPrograms.Clear();
                return base.EnumFiles(spec);
              }
              var pids=bjpid.Select(x => x.GetID("PartID"));
              mContext=DB.EnableCache<Part>();
              Db=new DBSet(false);
              var jids=bjpid.Select(x => x.GetID("JobID"));
              if(Db.Documents[pids.Union(jids).Distinct()].IsBlank()) {
                break;
              }
              // Fetch content revision from remote mgmt. module - as we process mgmt. by ourselves, might not be needed but for sync.

              DB.UpdateContentRev(DB.UpdateContentRev(Db.Parts[pids]),x => strmcid);

              var oldItems=mPrograms;
              mPrograms=bjpid.Select(x => new Program(x)).ToDict(x => x.Url,x => x,StringComparer.OrdinalIgnoreCase);
              if(oldItems!=null) {
                // Programs that existed before and had setup data are re-cached; GetCached then
                // reads pxBendSetups back from the file, so the optimization carries over.
                // Programs that no longer appear lose their whole cache.
                mPrograms.ForEach(x => {
                  if(oldItems.TryGetValue(x.Key,out var old)) {
                    oldItems.Remove(x.Key);
                    if(old.SetupData!=null) {
                      try {
                        x.Value.GetCached(mMac);
                      } catch {
                      }
                    }
                  }
                });
                oldItems.ForEach(x => x.Value.DeleteCache(true));
              }

              dsp=mPrograms.Values;
            } else {
              if(!filter.IsBlank()) {
                var itemids=DB.Query(query,mMac?.ID,S.Queued,S.InProcess,S.Ready,AuSQLExtensions.ToSqlText("%"+filter+"%"))
                  .ToBags()
                  .Select(x => x.GetID("JobItem"))
                  .ToList();
                // While groups exist, a term only narrows the kept programs to the job items the
                // query returns.
                dsp=mPrograms.Values.Where(x => itemids.Contains(x.I.GetID("JobItem")))
                  .ToList();
              } else {
                dsp=mPrograms.Values;
              }
            }

            if(!mCurrentSolution.IsBlank()) {
              // "-" maps to the empty BendSetups string, so it selects programs without setup
              // data.
              var setup=mCurrentSolution=="-" ? "" : mCurrentSolution;
              dsp=dsp.Where(x => x.BendSetups==setup);
            }

          }// final else goes into base function.
          if(dsp!=null) {
            // Only queued programs are listed; the filter is deferred until the caller enumerates.
            return dsp.Where(x => x.IsInQueue).Select(x => x.Url);
          }
          break;
        case "OPTIMIZEDSETUPS":
          return Solutions?.Select(x => x.Title);
        }

        return base.EnumFiles(spec);
      }

      public override Stream Open(string name,FileAccess access) {
        if(!Init()) {
          return null;
        }

        if(!name.StartsWith(Prefix)) {
          return null;
        }
        if(!mPrograms.TryGetValue(name,out var program)) {
          return null;
        }

        // Builds or refreshes the cache before opening. Write truncates the cached file; reads go
        // through BA.OpenRead.
        string file=program.GetCached(mMac);
        if(access==FileAccess.Write) {
          Directory.CreateDirectory(Path.GetDirectoryName(file));
          return new FileStream(file,FileMode.Create,FileAccess.Write);
        }

        return BA.OpenRead(file);
      }

      protected override void CancelActive(string url) {
        if(!mPrograms.TryGetValue(url,out var program)) {
          return;
        }

        UnloadProgram(program);
      }

      /// <summary>
      /// Marks the URL active only when the part is checked out and writable, then moves the work
      /// to InProcess and notifies the job.
      /// </summary>
      bool LoadProgram(Program pgm) {
        var work=DB.FetchOne<Work>(pgm.I.GetID("ID"));
        if(work==null) {
          return false;
        }

        if(pgm.P.CheckedOut&&DB.CanReadWrite(pgm.P,false)) {
          sActive.Add(pgm.Url);
        }

        work.TSLast=(long)DB.TSNow;
        work.SetState(S.InProcess,0);
        DB.Save(work);
        DB.FireEvent(EventID.UpdateDocumentState,pgm.J.ID,EventOp.Update);

        return true;
      }
      /// <summary>
      /// Always releases the URL and the cache scope. The work returns to Queued only when it was
      /// InProcess; otherwise the method returns false.
      /// </summary>
      bool UnloadProgram(Program pgm) {
        sActive.Remove(pgm.Url);
        mContext?.Dispose();
        mContext=null;

        var work=DB.FetchOne<Work>(pgm.I.GetID("ID"));
        if(work==null||work.StateID!=S.InProcess) {
          return false;
        }

        work.TSLast=(long)DB.TSNow;
        work.SetState(S.Queued,0);
        DB.Save(work);
        DB.FireEvent(EventID.UpdateDocumentState,pgm.J.ID,EventOp.Update);
        return true;
      }

      // Listeners //

      public override void Dispose() {
        base.Dispose();
        DBEvents.DBChanged-=OnServerEvent;
      }

      /// <summary>
      /// Stops at the first event that invalidates; one delayed FireEvent then raises every queued
      /// id.
      /// </summary>
      void OnServerEvent(EventData[] data) {
        bool invalidate=false;

        // build affected items pool, and mark to cancel current opened item
        foreach(var d in data.Where(x => x.IsDocumentEvent() || sWatchList.Contains(x.Event))) {
          if(d.Event==EventID.ToBendSetups) { // << Bend Setup changed
            if(!(d.Item is int mcid)) {
              continue;
            }

            // Bend setups changed for this machine: mValidateSetupData nulls Solutions, so the
            // next BENDPROGRAMS requeries.
            if(mMac!=null&&mcid==mMac.ID) {
              invalidate=true;
              mValidateSetupData=true;
              QEvent(1); // refresh all items (ex.let host app re-enumerate file. QEvent=queue event)
            }
          } else if(d.Event==EventID.UpdateWorkState) { // << job q'ty, job status changed
            // Invalidates only when the item text ends with the RABendManager factory name.
            invalidate=(d.Item?.ToString()??"").EndsWith(((EFactoryData)ClientApps.RABendManager).ToString());
            if(invalidate) {
              QEvent(2);
            }
          } else {
            // Any event touching a listed part or job refreshes the list and flags optimized
            // programs for setup reload, which also nulls Solutions.
            invalidate=mPrograms.Values.Any(x => x.P.ID==d.ItemID||x.J.ID==d.ItemID); // << jobitem q'ty changed
            if(invalidate) {
              QEvent(1);
              mPrograms.Values.ForEach(x => { if(x.SetupData!=null) { x.ReloadSetupData=true; } });
            }
          }

          if(invalidate) {
            break;
          }
        }

        // Queues an id once, however many events request it.
        void QEvent(int id) {
          if(!mSvrEvents.Contains(id)) {
            mSvrEvents.Add(id);
          }
        }

        // NOTE: turn-down datarefresh speed/response for UX.
        if(invalidate) {
          Act.Delay(FireEvent,100,int.MaxValue,true);
        }
      }
      /// <summary>
      /// Snapshots and clears before firing, so ids queued during firing wait for the next round.
      /// </summary>
      void FireEvent() {
        var events=mSvrEvents.ToArray();
        mSvrEvents.Clear();
        events.ForEach(eid => FireEvent(eid,""));
      }
      /// <summary>
      /// Collects ids under the lock; the delayed Notify fires them together.
      /// </summary>
      static void NotifyJobChanged(Id id) {
        lock(mJobs) {
          mJobs.Add(id);
        }
        Act.Delay(Notify,100,int.MaxValue,true); // more bulk-ish
      }
      /// <summary>
      /// Swaps the set out under the lock and fires UpdateDocumentState for each job outside it.
      /// </summary>
      static void Notify() {
        Id[] jobs=null;
        lock(mJobs) {
          jobs=mJobs.ToArray();
          mJobs.Clear();
        }
        if(jobs.IsBlank()) {
          return;
        }

        jobs.ForEach(x => DB.FireEvent(EventID.UpdateDocumentState,x,EventOp.Update));
      }

      /// <summary>
      /// Runs only for a bend-tech machine. Dropping clears the filter, the setup data and each
      /// whole cache. Otherwise, all loadable parts are optimized together, and each part with
      /// positive OptimizeIDs stores them and writes pxBendSetups into its cached file.
      /// </summary>
      void BendOptimize(IEnumerable<Program> list,BendMachine mac,bool iDropOptimization) {
        if(mac==null||mac.Tech!=ETech.Bend) {
          return;
        }

        // optimized drop //
        if(iDropOptimization) {
          mCurrentSolution=null;
          list.ForEach(p => {
            p.ReloadSetupData=false;
            p.SetupData=null;
            p.DeleteCache();
          });
          return;
        }

        // optimized version
        var dict=list.ToDict(p => p.Url,p => p);
        var fluxparts=list.Select(ji => { // Flux Part
          var p=dict[ji.Url];
          p.SetupData=null;
          Flux.API.Part part=null;
          var filename=ji.GetCached(mac);

          try {
            part=Flux.API.Part.Load(filename);
          } catch {
          }
          return (Info: ji,Program: p,File: filename,FPart: part);
        }).Where(p => p.FPart?.BendTech!=null).ToList(); // expired job - no progress..

        // Any result other than OK leaves the cleared SetupData in place and writes no files.
        if(Flux.API.BendTech.Optimize(fluxparts.Select(p => p.FPart),Flux.API.BendTech.EOptimize.Default)!=Flux.API.EResult.OK) {
          return; // cancelled.
        }

        foreach(var (_, program, file, fPart) in fluxparts) {
          program.SetupData=null;
          int[] ids=fPart.BendTech.Setups.Select(a => a.OptimizeID).Where(x => x>0).ToArray();
          if(!ids.IsBlank()) {
            program.ReloadSetupData=false;
            program.SetupData=ids;
            var setup=program.BendSetups;
            fPart.Info.Dict["pxBendSetups"]=setup;
            fPart.SaveFX(file,ESaveFX.Normal);
          }

        }
      }

      // Plugin:Refresh
      void RefreshProgram(Program pgm) {
        // The cache scope is disposed before the rows reload, so the reload is not served stale
        // cached rows.
        mContext?.Dispose();
        mContext=null;

        pgm.Refresh();
      }
    } // RAPlugin

    //----------------------------------------------------------------------
    // class VLPlugin
    //----------------------------------------------------------------------

    class VLPlugin :FXPlugin {
      class Program {
        /// <summary>
        /// Work id 42 gives "px:WI42.fxlyt".
        /// </summary>
        public readonly string Url; // "px:WI{ID}.fxlyt" is file name in local, each opt.-fxlyt file is defined under WI{ID}.
        public readonly Bag I; // Work
        public Layout Lyt { get; private set; }
        string mFilename;
        IniFile mSummary;
        /// <summary>
        /// Opened on first use from next to the cached layout, so GetCached must have set mFilename
        /// first.
        /// </summary>
        public IniFile Summary => mSummary??=new IniFile(Path.Combine(Path.GetDirectoryName(mFilename),"Summary.ini"),"");

        public S WorkState => I.Get<S>("WorkState");
        public bool IsInQueue => WorkState == S.Queued;

        public Program(Bag bag) {
          // Requires Db to already hold the bag's LytID.
          Url=$"px:WI{bag.GetID("ID")}.fxlyt";
          I=bag;
          Lyt=Db.Lyts[bag.GetID("LytID")];
        }
        /// <summary>
        /// Same rules as the bend variant: "everything" removes the WI folder, including
        /// Summary.ini; otherwise only the cached layout is deleted.
        /// </summary>
        public void DeleteCache(bool everything=true) {
          if(mFilename.IsFile()==false) {
            return;
          }
          if(everything) {
            var dirWI=Path.GetDirectoryName(mFilename);
            if(dirWI.IsDir()) {
              dirWI.DeletePath();
            }
          } else if(mFilename.IsFile()) {
            mFilename.DeletePath();
          }
        }
        /// <summary>
        /// Caches to &lt;source dir&gt;\WI\&lt;work id&gt;\&lt;layout name&gt;, rebuilding when
        /// missing or older than the source. A rebuild saves the layout under the program URL and
        /// writes a [Basic] Summary.ini with job and sheet details.
        /// </summary>
        public string GetCached(Machine mac) {
          //               = Download file, if not. =
          var filename=Local.GetFile(Lyt,"");
          if(filename.IsBlank()) {
            return null;
          }

          //               = Cache, if not. =
          var dirWI=Path.Combine(Path.GetDirectoryName(filename),"WI",I.GetID("ID").ToString());
          var file=Path.Combine(dirWI,Lyt.Name);
          if(dirWI.IsDir()==false) {
            Directory.CreateDirectory(dirWI);
          }

          var needsreload=!file.IsFile();
          var cachetime=File.GetLastWriteTime(file);
          if(needsreload==false) {
            needsreload=cachetime<File.GetLastWriteTime(filename);
          }

          mFilename=file;
          if(needsreload) {
            using(var stm=BA.OpenRead(filename)) {
              Flux.API.Layout lyt=Flux.API.Layout.Load(stm);

              Dictionary<string,string> keyvals=new Dictionary<string,string>();
              lyt.Filename=Url;
              var totalqty=I.GetN("Total");
              keyvals["pxFileName"]=Lyt.Name;
              keyvals["pxFilePath"]=file;
              keyvals["pxQtyTotal"]=totalqty.ToString();
              var todoqty=I.GetN("Todo");
              var doneqty=totalqty-todoqty;
              keyvals["pxQtyDone"]=doneqty.ToString();
              keyvals["pxRawMaterial"]=Lyt.RM;
              keyvals["pxDuedate"]=I.GetN("DueDate").ToString();
              keyvals["pxPriority"]=I.Get<EPriority>("Priority").ToString();
              keyvals["pxModified"]=BConverters.TSToDT(Lyt.TSModified).ToString();
              keyvals["pxAuthor"]=Lyt.AuthorName??"";
              keyvals["pxRunTime"]=Lyt.RunTime.ToString();
              keyvals["pxSheetSize"]=new Size2(Lyt.Width,Lyt.Height).ToString();

              var ms=new MemoryStream();
              lyt.Save(ms,ESaveFX.Normal);
              File.WriteAllBytes(file,ms.ToArray());

              var lines=keyvals.Select(pair => pair.Key+"="+pair.Value).ToList();
              lines.Insert(0,"[Basic]");
              File.WriteAllLines(Path.Combine(dirWI,"Summary.ini"),lines);
            }
          }
          return file;
        }
        /// <summary>
        /// Reloads the layout row and drops only the cached file, so the next GetCached rebuilds
        /// it.
        /// </summary>
        public void Refresh() {
          Lyt=DB.Load<Layout>(Lyt.ID,-1);
          DeleteCache(false);
        }

      } // VLPlugin.Program

      static readonly EventID[] sWatchList=new EventID[] {
        // changes q'ty of jobitem
        EventID.ToBendSetups,
        EventID.UpdateWorkState,

        EventID.UpdateQtyComplete, // updates q'ty remaining for part
        EventID.DownloadParts, // downloading part
      };
      /// <summary>
      /// Programs from the last CUTPROGRAMS query, keyed by "px:WI{id}.fxlyt" without regard to
      /// case.
      /// </summary>
      Dictionary<string,Program> mPrograms=new Dictionary<string,Program>(StringComparer.OrdinalIgnoreCase);
      readonly List<int> mSvrEvents=new List<int>();

      IDisposable mContext;
      Machine mMac;
      static HashSet<Id> mJobs;
      /// <summary>
      /// Row set loaded in CUTPROGRAMS; Program constructors read layouts from it.
      /// </summary>
      static DBSet Db;

      public VLPlugin() {
        DBEvents.Watch(EventID.ToBendSetups);
        DBEvents.Watch(EventID.UpdateWorkState);
        DBEvents.Watch(EventID.UpdateQtyComplete);

        DBEvents.DBChanged+=OnServerEvent;
        mMinimizeWindowAterCheckin=false;
        mSilentCheckin=true;
      }

      public override int? Checkin(string name,object obj,int flags) {
        if(!Init()) {
          return null;
        }

        if(!name.StartsWith(Prefix)) {
          return null;
        }
        if(!mPrograms.TryGetValue(name,out var program)) {
          return null;
        }

        // A null object means the host closed without saving. UnloadProgram requeues the work and
        // cancels the checkout, then the layout is refreshed. CancelActive reaches this path.
        if(obj==null) {
          var (work,_)=GetWorkItem(name);
          if(work!=null) {
            UnloadProgram(program);
            RefreshProgram(program);
            return 1;
          }
        } else {
          if(!(obj is Flux.API.Layout lyt)) {
            return null;
          }
          var result=base.Checkin(name,obj,flags);
          if(result==1) {
            RefreshProgram(program);
            // A layout that is still Nested after checkin gets a second silent checkin that
            // regenerates its output.
            if(((Document)program.Lyt).StateID==S.Nested) {
              // Checkout again, then checkin.
              var checkout=new TArgs(T.Checkin,program.Lyt,null) { Silent=true };
              checkout.Set(PEngine.ESaveOutput.Regenerate);
              checkout.Apply(); // Checkin 
            }
            return 1;
          }
        }
        return 0;
      }
      public override (int,object) Do(string op,params object[] args) {
        switch(op.ToUpper()) {
        case "SETFLUXDIR":
          var dir=args.FirstOrDefault()?.ToString()??"";
          if(!dir.IsDir()) {
            break;
          }
          FX.SetFluxDir(Path.GetFullPath(dir));
          FX.SyncConfig(true);
          break;
        case "SYNCFLUXCONFIG":
          FX.SyncConfig(false);
          break;

        case "GETNAMEFROMURL":
        case "GETFILEINFO":
        case "GETFILE":
          // GETFILE returns the cached layout path and GETFILEINFO returns the Summary.ini beside
          // it; both build the cache first. GETNAMEFROMURL returns the layout name.
          var name=args.FirstOrDefault() as string;
          if(name.IsBlank()) {
            return base.Do(op,args);
          }

          if(!name.StartsWith(Prefix)) {
            return (0,Path.GetFileName(name));
          }
          if(mPrograms.TryGetValue(name,out var program)) {
            if(op.ToUpper()=="GETNAMEFROMURL") {
              return (0,program.Lyt.Name);
            } else {
              var file=program.GetCached(mMac);
              if(op.ToUpper()=="GETFILE") {
                return (0,file);
              } else {
                var file2=Path.Combine(Path.GetDirectoryName(file),"Summary.ini");
                return (0,file2);
              }
            }
          }
          break;
        case "DOCHECKOUT":
          name=args.FirstOrDefault() as string;
          if(name.IsBlank()) {
            return base.Do(op,args);
          }

          if(!name.StartsWith(Prefix)) {
            break;
          }

          // args is [url, task]; "RUNPROGRAM" loads the work after a successful silent checkout.
          var task=(args.Skip(1).FirstOrDefault()?.ToString()??"").ToUpper();
          if(!mPrograms.TryGetValue(name,out program)) {
            break;
          }

          var (wiobj,_)=GetWorkItem(name);
          bool runprogram=task=="RUNPROGRAM";
          var caption=(runprogram?"Load To {0}":"Unload From {0}").FmtXL(((Document)program.Lyt).Name+" ("+XLator.XL((object)mMac)+")"); // computer to load to.

          if(FSMExtensions.Apply(new TArgs(T.Checkout,wiobj,null) { Silent=true }
            .Set(T.Checkout,caption)
            .Set(EProduct.Vulcan))) {
            if(runprogram) {
              LoadProgram(program);
            }
            return (0,null);
          }
          return (1,null);

        case "REPORTPROGRESS": // used to reduce workload ( compared to APP-side FLUX API to report progress )
          name=args.FirstOrDefault() as string;
          if(mPrograms.TryGetValue(name,out program)) {
            // Already completed work returns (1,null). If nothing remains, the layout is
            // completed, refreshed, unloaded and its cache removed.
            var work=FetchWork(program);
            if(work.StateID==S.Completed) {
              return (1,null);
            }

            if(work.Todo==0) {
              FSMExtensions.Apply(T.CompleteLayout,program.Lyt,null,true); // program's work complete.
              RefreshProgram(program); // must destroy memory binding first.. they're display-only links.
              CancelActive(name);
              program.DeleteCache();
              DB.Save(work);
            }
            else {

              var finished=(int)args.Skip(1).FirstOrDefault();
              var rejected=(int)args.Skip(2).FirstOrDefault();

              program.GetCached(mMac);
              PEngine.SheetsCompleted(((Document)program.Lyt).ID,finished,rejected);
              work=FetchWork(program);
              if(work.Todo==0) {
                RefreshProgram(program);
                CancelActive(name);
                program.DeleteCache();
              }

              program.I.Set("Todo",work.Todo);
              program.Summary["Basic"].Set("pxQtyDone",work.Total-work.Todo);

              program.Lyt.GetJobs().ForEach(x => DB.FireEvent(EventID.UpdateDocumentState,x,EventOp.Update));
            }

          }
          break;
        }
        return base.Do(op,args);
      }

      void RefreshProgram(Program pgm) {
        mContext?.Dispose();
        mContext=null;

        pgm.Refresh();
      }

      /// <summary>
      /// For a known program, the work item is the layout itself, paired with the current machine.
      /// </summary>
      protected override (IWorkItem,Machine) GetWorkItem(string url) {
        if(!mPrograms.TryGetValue(url,out var program)) {
          return base.GetWorkItem(url);
        }

        return (program.Lyt,mMac);
      }

      // IO management //
      public override IEnumerable<string> EnumFiles(string spec) {
        var args=spec.Split('?');
        var dict=ParseArgs(args.Skip(1).FirstOrDefault());
        switch(args.First().ToUpper()) {
        case "CUTPROGRAMS":
          {// CUT
            string strmcid=null; // mc=macid
            string filter=null; // term
            dict?.TryGetValue("mc",out strmcid);
            // A missing or non-numeric mc parses as 0.
            int.TryParse(strmcid,out int mcid);
            mMac=Machine.Get(mcid);
            if(mMac==null||!mMac.IsAvailable) {
              break;
            }
            dict?.TryGetValue("term",out filter);

            var query=Queries.Get("Vulcan.CutPrograms");
            // Unlike the bend list, this always requeries. The states passed are Completed and
            // Queued, but only queued programs are returned.
            mContext?.Dispose();

            SyncConfig();

            List<Bag> bjpid;
            if(filter.IsBlank()) {
              var lines=query.ToLines(); // without the final searching condition
              // Without a term, drops the last query line and omits the pattern argument.
              lines.RemoveAt(lines.Count-1);
              query=string.Join("\n",lines);
              bjpid=DB.Query(query,mcid,S.Completed,S.Queued).ToBags();
            } else {
              bjpid=DB.Query(query,mcid,S.Completed,S.Queued,AuSQLExtensions.ToSqlText("%"+filter+"%")).ToBags();
            }

            if(bjpid.IsBlank()) {
              mPrograms.Clear();
              return base.EnumFiles(spec);
            }

            var lids=bjpid.Select(bag => bag.GetID("LytID"));
            mContext=DB.EnableCache<Layout>();
            Db=new DBSet(true);
            var jids=bjpid.Select(bag => bag.GetID("JobID"));
            if(Db.Documents[lids.Union(jids).Distinct()].IsBlank()) {
              break;
            }
            // Fetch content revision from remote mgmt. module - as we process mgmt. by ourselves, might not be needed but for sync.

            DB.UpdateContentRev(DB.UpdateContentRev(Db.Lyts[lids]),x => strmcid);

            var oldItems=mPrograms;
            mPrograms=bjpid.Select(x => new Program(x)).ToDict(x => x.Url,x => x,StringComparer.OrdinalIgnoreCase);
            if(oldItems!=null) {
              mPrograms.ForEach(x => {
                // Keeps caches for programs still listed; programs that disappeared lose their
                // whole WI folder.
                if(oldItems.TryGetValue(x.Key,out var _)) {
                  oldItems.Remove(x.Key);
                }
              });
              oldItems.ForEach(x => x.Value.DeleteCache(true));
            }

            return mPrograms.Values.Where(x => x.IsInQueue).Select(x => x.Url);
          }
        }

        return base.EnumFiles(spec);
      }

      public override Stream Open(string name,FileAccess access) {
        if(!Init()) {
          return null;
        }

        if(!name.StartsWith(Prefix)) {
          return null;
        }
        if(!mPrograms.TryGetValue(name,out var program)) {
          return null;
        }

        // Builds or refreshes the cache; Write truncates it, and reads go through BA.OpenRead.
        string file=program.GetCached(mMac);
        if(access==FileAccess.Write) {
          Directory.CreateDirectory(Path.GetDirectoryName(file));
          return new FileStream(file,FileMode.Create,FileAccess.Write);
        }

        return BA.OpenRead(file);
      }

      protected override void CancelActive(string url) {
        if(!mPrograms.TryGetValue(url,out var program)) {
          return;
        }

        // A null-object checkin unloads the program, cancels its checkout and refreshes it.
        Checkin(url,null,0); // will close
      }

      /// <summary>
      /// Adds the work rows whose BatchID points at this work as its SubTasks.
      /// </summary>
      Work FetchWork(Program pgm) {
        var work=DB.FetchOne<Work>(pgm.I.GetID("ID"));
        work.SubTasks.AddRange(DB.Fetch<Work>("BatchID={0}", work.ID));
        return work;
      }

      /// <summary>
      /// Marks the URL active when the layout is checked out and writable. It then sets TSStart and
      /// InProcess and notifies every job of the layout.
      /// </summary>
      bool LoadProgram(Program pgm) {
        var work=FetchWork(pgm);
        
        if(work==null) {
          return false;
        }

        if(pgm.Lyt.CheckedOut&&DB.CanReadWrite(pgm.Lyt,false)) {
          sActive.Add(pgm.Url);
        }

        work.TSStart=(long)DB.TSNow;
        work.SetState(S.InProcess,0);
        DB.Save(work);
        pgm.Lyt.GetJobs().ForEach(x => DB.FireEvent(EventID.UpdateDocumentState,x,EventOp.Update));

        return true;
      }
      /// <summary>
      /// Returns true when the work was requeued or the checkout was cancelled; only then are the
      /// layout's jobs notified.
      /// </summary>
      bool UnloadProgram(Program pgm) {
        sActive.Remove(pgm.Url);
        mContext?.Dispose();
        mContext=null;

        var work=FetchWork(pgm);
        bool fired=false;
        if(work!=null&&work.StateID==S.InProcess) {
          work.TSLast=(long)DB.TSNow;
          work.SetState(S.Queued,0);
          DB.Save(work);
          fired=true;
        }

        if(pgm.Lyt!=null&&pgm.Lyt.CheckedOut) {
          fired|=FSMExtensions.Apply(T.CancelCheckout,pgm.Lyt,null,false);
        }

        if(fired) {
          pgm.Lyt.GetJobs().ForEach(x => DB.FireEvent(EventID.UpdateDocumentState,x,EventOp.Update));
        }

        return fired;
      }

      // Listeners //

      public override void Dispose() {
        base.Dispose();
        DBEvents.DBChanged-=OnServerEvent;
      }

      /// <summary>
      /// Same batching as the bend listener, but any event on a listed layout or one of its jobs
      /// refreshes the list.
      /// </summary>
      void OnServerEvent(EventData[] data) {
        bool invalidate=false;

        // build affected items pool, and mark to cancel current opened item
        foreach(var d in data.Where(x => x.IsDocumentEvent() || sWatchList.Contains(x.Event))) {
          if(d.Event==EventID.ToBendSetups) {
            if(!(d.Item is int mcid)) {
              continue;
            }

            if(mcid==mMac.ID) {
              invalidate=true;
              QEvent(1);
            }
          } else if(d.Event==EventID.UpdateWorkState) {
            invalidate=(d.Item?.ToString()??"").EndsWith(((EFactoryData)ClientApps.RABendManager).ToString());
            if(invalidate) {
              QEvent(2);
            }
          } else {
            invalidate=mPrograms.Values.Any(x => x.Lyt.ID==d.ItemID||x.Lyt.GetJobs().Contains(d.ItemID));
            if(invalidate) {
              QEvent(1);
            }
          }

          if(invalidate) {
            break;
          }
        }

        void QEvent(int id) {
          if(!mSvrEvents.Contains(id)) {
            mSvrEvents.Add(id);
          }
        }

        // NOTE: turn-down datarefresh speed/response for UX.
        if(invalidate) {
          Act.Delay(FireEvent,100,int.MaxValue,true);
        }
      }
      /// <summary>
      /// Snapshots and clears before firing, so ids queued meanwhile wait for the next round.
      /// </summary>
      void FireEvent() {
        var events=mSvrEvents.ToArray();
        mSvrEvents.Clear();
        events.ForEach(eid => FireEvent(eid,""));
      }
      static void NotifyJobChanged(Id id) {
        lock(mJobs) {
          mJobs.Add(id);
        }
        Act.Delay(Notify,100,int.MaxValue,true); // more bulk-ish
      }
      /// <summary>
      /// Swaps the set out under the lock and fires UpdateDocumentState for each job outside it.
      /// </summary>
      static void Notify() {
        Id[] jobs=null;
        lock(mJobs) {
          jobs=mJobs.ToArray();
          mJobs.Clear();
        }
        if(jobs.IsBlank()) {
          return;
        }

        jobs.ForEach(x => DB.FireEvent(EventID.UpdateDocumentState,x,EventOp.Update));
      }
    } // VLPlugin
  } // PXPlugin
}
