/*
 * Builds the view model for one machine and the canvas tile that draws it. MacVM groups the
 * machine's plannables by raw material into pickable tree rows, and each row can load the
 * compatible pages as its own pickable children. Runtime status comes from static tables shared by
 * every MacVM. MacTile takes its MacVM from the constructor or from DataContext and draws on
 * Loaded. It then listens to the view model's property changes and refreshes the workload queue,
 * the job queue or the whole layout.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradetor
{
   internal class MacVM : Controls.PXTree.Node
   {
      /// <summary>
      /// One row per raw material: Data holds the plannables that use it, and the page child that
      /// is picked is what GetLTTPage reports.
      /// </summary>
      public class MtlNode : Controls.PXTree.Node
      {
         public readonly string RM;
         public readonly IEnumerable<Plannable> Data;

         private readonly List<LTTNode> LTTs = [];

         public MtlNode(Controls.PXTree.Node parent, string label, IEnumerable<Plannable> data, string rm,
            bool hasLTT = false) : base(parent, label, hasLTT)
         {
            CanPick = true;
            // Rows that can get page children start collapsed, and the others start expanded.
            IsExpanded = !hasLTT;
            Data = data;
            RM = rm;
            SingleChildPick = true;
         }

         public int Todo => Data.Sum(x => x.Todo);

         /// <summary>
         /// Null when no page child is picked, and also before LoadChildren has filled LTTs.
         /// </summary>
         public PageRef? LTTPage => LTTs.FirstOrDefault(x => x.IsPicked)?.Page;

         protected override void LoadChildren()
         {
            // Without a MacVM parent there is no machine ID to ask for compatible pages, so the
            // row gets no children. The page returned through page0 starts picked, matched by ID.
            if (Parent is not MacVM vm)
               return;

            var page0 = default(PageRef);
            var rm = RawMaterial.Find(RM);
            var pages = rm.GetCompatiblePages(vm.Mac.ID, out page0);

            LTTs.AddRange(pages.Select(x => new LTTNode(this, x, false)
            {
               IsPicked = x.ID == page0.ID
            }));
         }

         private class LTTNode : Controls.PXTree.Node
         {
            public readonly PageRef Page;

            public LTTNode(MtlNode parent, PageRef page, bool iVirtual = false) : base(parent, page.Desc, iVirtual)
            {
               Page = page;
               CanPick = true;
            }
         }
      }

      /// <summary>
      /// Keyed by machine ID and shared by all instances. GetStatus hands out these same objects,
      /// so the change UpdateRuntime makes to Nested is seen by every MacVM of that machine.
      /// </summary>
      private static readonly Dictionary<Id, ItemStatus> sStatus = [];
      /// <summary>
      /// Process names already queried, so each process runs its workload query only once while
      /// this set lives.
      /// </summary>
      private static readonly HashSet<string> sLoadedProcesses = [];

      public readonly Machine Mac;
      public readonly IEnumerable<Plannable> All;

      private ItemStatus mRuntime;
      private JobStatus mStatus;

      private readonly List<MtlNode> RMs;
      /// <summary>
      /// Per-instance memo of HasNamedPages results, keyed by machine ID.
      /// </summary>
      private readonly Dictionary<int, bool> mHasPages = [];

      // A machine tile with one material row per raw material of its plannables.
      public MacVM(Machine mac, IEnumerable<Plannable> plans) : base(null, mac.Name)
      {
         Mac = mac;
         All = plans;
         CanPick = true;
         IsExpanded = true;
         bool pages = HasNamedPages(mac);
         // A null RM is grouped with the empty one. For example, plans with RM A, A and B give two
         // rows, and row A holds two items.
         RMs = plans.GroupBy(x => x.RM ?? "").Select(g => new MtlNode(this, g.Key, g.ToArray(), g.Key, pages)).ToList();
         mLabel = XLator.XL(Str.TRunQLabel, $"{RMs.Count}/{Todo}");
      }

      public string Title => Mac.Name;
      public int Todo => RMs.Sum(x => x.Todo);

      public IEnumerable<Plannable> Selected => RMs.Where(x => x.IsPicked).SelectMany(x => x.Data);

      public override bool IsPicked
      {
         // A machine with rows counts as picked when any of its rows is picked. The setter pushes
         // the value down to every row.
         get => Children.Count > 0 ? Children.Any(x => x.IsPicked) : base.IsPicked;
         set
         {
            _ = base.IsPicked;
            base.IsPicked = value;
            Children.ForEach(x => x.IsPicked = value);
         }
      }

      /// <returns> (name,todo) </returns>
      public IEnumerable<(string Name, int Qty)> RawMaterials => RMs.Select(x => (x.RM, x.Todo));

      public ItemStatus Runtime => mRuntime ?? (mRuntime = GetStatus(Mac));

      public JobStatus WorkStatus => mStatus;

      public void Remove(string rm)
      {
         var mtl = RMs.FirstOrDefault(x => x.RM == rm);

         if (mtl == null)
            return;

         RMs.Remove(mtl);
         Children.Remove(mtl);

         mLabel = XLator.XL(Str.TRunQLabel, $"{RMs.Count}/{Todo}");
         Changed("Label");
      }

      public void UpdateRuntime(IEnumerable<LytVM> sheets)
      {
         // Reading Runtime fills mRuntime, which the rest of the method uses directly.
         if (Runtime == null)
            return;

         var mid = Mac.ID;
         sheets = sheets.Where(x => x.Machine.ID == mid);
         var updated = false;

         // Nested is rebuilt from scratch, and a change is reported whenever it held a value or
         // any sheet of this machine adds to it. For example, 2 copies of runtime 300 plus 1 copy
         // of runtime 100 give 700.
         if (mRuntime.Nested != 0)
         {
            mRuntime.Nested = 0;
            updated = true;
         }

         sheets.ForEach(n =>
         {
            mRuntime.Nested += n.Copies * n.Item.RunTime;
            updated = true;
         });

         if (updated)
            Changed("Runtime");
      }

      public void UpdateWorkStatus(IEnumerable<PartVM> parts)
      {
         // If any part lacks a job item, the previous status is kept.
         if (parts == null || parts.Any(x => x.JobItem == null))
            return;

         // Only parts whose job item belongs to a picked material row feed the status.
         var jis = Selected.Select(x => x.JobItem).Distinct().ToArray();

         var status = parts.Where(x => jis.Contains(x.JobItem.ID)).Select(x => x.JobItemStatus);
         mStatus = new JobStatus(status);

         Changed("WorkStatus");
      }

      private bool HasNamedPages(Machine mac)
      {
         // Non-laser machines never get page children, and FX lasers always do. Other lasers need
         // at least one page with a non-blank description.
         if (!mac.IsLaser())
            return false;

         if (mac.IsFXLaser())
            return true;

         if (mHasPages.TryGetValue(mac.ID, out var has))
            return has;

         var pages = PageRef.GetPages(mac.ID, false);

         return mHasPages[mac.ID] = has =
            !pages.IsBlank() && pages.Any(x => !x.Desc.IsBlank());
      }

      public static void EnableUniqueOptionPicking(IEnumerable<MacVM> macs)
      {
         // Hands every material row of all the given machines to the picker, keyed on the RM
         // member.
         UniqueOptionPicker.Attach(macs.SelectMany(x => x.RMs), nameof(MtlNode.RM));
      }

      public static ItemStatus GetStatus(Machine mac)
      {
         if (mac == null)
            return null;

         const int t = 8 * 60 * 60;

         // The cache is filled once per process, the first time a machine of that process is
         // asked; machines without queued rows fall through to the default below.
         if (sLoadedProcesses.Add($"{mac.Process}"))
         {
            var q = Queries.Get($"{mac.Process}WorkLoad.RunTime");
            var qr = DB.Query(q, Machine.Available.Where(x => x.Process == mac.Process).Select(x => x.ID));
            var workQ = qr.ToBags();

            if (!workQ.IsBlank())
            {
               var tm = ((workQ.Max(x => x.GetN("RunTime")) / t) + 1) * t;

               foreach (var item in workQ)
               {
                  sStatus[item.GetID("MachineID")] = new ItemStatus
                  {
                     ID = item.GetID("MachineID"),
                     InCutQ = item.GetN("RunTime"),
                     Ordered = tm
                  }.Self(x => x.Todo = tm - x.InCutQ);
               }
            }
         }

         if (sStatus.TryGetValue((Id)mac.ID, out var ret))
            return ret;

         // This object is not cached, so each call returns a new one. Its Nested then stays local
         // to the MacVM that holds it.
         return new ItemStatus { ID = (Id)mac.ID, Ordered = t, Todo = t };
      }

      internal bool GetLTTPage(string rm, ref Dictionary<string, PageRef> ltts)
      {
         // The page for rm is stored only on success, and the dictionary is created then. On
         // failure ltts is left as it was, even when it is null.
         if (!GetLTTPage(rm, out var page))
            return false;

         ltts ??= new Dictionary<string, PageRef>();
         ltts[rm] = page;
         return true;
      }

      private bool GetLTTPage(string rm, out PageRef page)
      {
         page = PageRef.Nil;

         // Punch machines get no page. Otherwise the result is true only when a material row for
         // rm exists and its picked page has a positive ID.
         if (Mac.IsPunch())
            return false;

         var mtl = RMs.FirstOrDefault(x => x.RM == rm);

         if (mtl == null)
            return false;

         page = mtl.LTTPage.GetValueOrDefault();
         return page.ID > 0;
      }
   }

   internal class MacTile : Canvas
   {
      private static readonly double ItemWidth = 300;
      private static readonly double ItemHeight = 150;

      private MacVM VM;
      private Controls.PXWorkQ mJobQ;
      private Controls.PXWorkQ mWorkloadQ;
      private bool mDrawing;
      private bool mViewDirty;

      public MacTile() : this(null)
      {
      }

      public MacTile(MacVM vm)
      {
         VM = vm;

         // Set 10 smaller than the 300 by 150 item size, which gives 290 by 140.
         Width = ItemWidth - 10;
         Height = ItemHeight - 10;
         Background = Brushes.Transparent;
         Loaded += (a, b) => Draw();

         ClipToBounds = true;
      }

      private void OnItemUpdated(object sender, System.ComponentModel.PropertyChangedEventArgs e)
      {
         if (e.PropertyName == "Item")
         {
            try
            {
               // A full redraw whose exceptions are swallowed, so one bad update leaves the
               // handler working.
               Draw();
            }
            catch { }
         }

         if (e.PropertyName == "WorkStatus" && VM != null)
         {
            // The job queue exists only if WorkStatus was non-null at the last draw, so the first
            // status needs a full redraw.
            if (mJobQ == null)
               Draw();
            else
               mJobQ.SetStatus(VM.WorkStatus);
         }

         if (e.PropertyName == "Runtime" && VM != null)
            UpdateMacQ();
      }

      private void Draw()
      {
         VM ??= DataContext as MacVM;

         if (VM == null)
            return;

         // A re-entrant call only marks the view dirty, and the outer call then runs one extra
         // pass.
         if (mDrawing)
         {
            mViewDirty = true;

            return;
         }

         try
         {
            // Detaching first and reattaching in finally keeps this tile subscribed once, however
            // many draws run. Changes raised while building do not re-enter the drawing code.
            VM.PropertyChanged -= OnItemUpdated;
            Do();

            if (mViewDirty)
               Do();
         }
         finally
         {
            VM.PropertyChanged += OnItemUpdated;
            mDrawing = false;
         }
      }

      private void Do()
      {
         mDrawing = true;
         mViewDirty = false;

         // Each pass rebuilds every child from scratch.
         Children.Clear();

         var nm = VM.Title.MakeTextBlock(Theme.EFont.Label);

         // Workload queues
         mWorkloadQ = new Controls.PXWorkQ(Controls.PXWorkQ.BGMode)
         {
            Semantics = ESemantics.Misc,
            Width = ActualWidth - 5,
            Height = nm.Measure().Height,
            Child = nm
         };

         // This call must come after mWorkloadQ is created, because UpdateMacQ writes into it.
         UpdateMacQ();
         this.Add(mWorkloadQ, 3, 2);

         var dx = 110.0;
         var y = mWorkloadQ.Height + 4;

         // Machine icon
         var img = UI.GetDradetorImage($"icons/misc/{VM.Mac.Icon}.png").ToImage(100);

         this.Add(img, 5, y);

         // Job status queue
         if (VM.WorkStatus != null)
         {
            mJobQ = new Controls.PXWorkQ
            {
               Width = 100
            };

            mJobQ.SetStatus(VM.WorkStatus);

            this.Add(mJobQ, 15, 100);
         }

         // tree
         var tree = new Controls.PXTree
         {
            Height = ItemHeight - 40,
            Focusable = false
         };

         tree.SetRoot(VM);
         tree.SetFont(Theme.EFont.Subhead);
         this.Add(tree, dx - 20, y);
      }

      /// <summary>
      ///  Update the daily workload queue above each mac tile.
      /// </summary>
      void UpdateMacQ()
      {
         var rs = VM.Runtime;
         var inQ = rs.InCutQ;
         var nested = rs.Nested;
         // The estimate is what is left of Ordered after the cutting and nested work. For example,
         // Ordered 57600, InCutQ 30000 and Nested 5000 give 22600.
         var est = rs.Ordered - nested - inQ;

         mWorkloadQ.SetData([
            (EQueue.InCutQ, inQ, XLator.XL(Str.TInCuttingQ)),
            (EQueue.Nested, nested, XLator.XL(Str.TEstNestedQ)),
            (EQueue.PrevNext, est, XLator.XL(Str.TNextMonthQ))]);
      }
   }
}
