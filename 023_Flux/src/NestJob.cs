/*
 * Holds a nesting job: parts with their quantity ranges, sheets, and patterns, where each pattern
 * is one sheet layout repeated Qty times. DoNesting loads and prepares the parts. It then
 * repeatedly takes the best pattern offered by NestInRectOptions across the sheets, in priority
 * order, and adds it to Patterns. The Patterns change handler updates each part's nested count and
 * each sheet's used count, and the next round reads those counts back. A pattern comes from array
 * packing, which places grids of part cells in free rectangles and splits the leftover space into
 * remnant rectangles, and from pixel-map filling in PackFiller. The last sheet may then be
 * repacked smaller or spread out. AutoRewinder instead searches pattern sequences depth first and
 * keeps the sequence that uses the fewest sheets.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Xml.Linq;

namespace Flux;

public partial class NestJob {
	/// <summary>
	/// Stages passed to the progress callbacks of DoNesting and FinishAddedPatterns, together with
	/// a fraction from 0 to 1.
	/// </summary>
	public enum EProgress {
		PreparingParts,
		Nesting,
		CompactingLastLayout,
		SpreadingOut,
		SpreadingOutOnLastLayout
	}

	/// <summary>
	/// Selects which packers NestInRectOptions runs; Both is the union of the two bits, so HasFlag
	/// is true for either one.
	/// </summary>
	[Flags]
	private enum ENestAlgos {
		Array = 1,
		PurePixel = 2,
		Both = 3
	}

	/// <summary>
	/// Totals computed once by the Summary property from the current patterns.
	/// </summary>
	public class NSummary {
		public int PartsNested;

		public int SheetsUsed;

		public double NestTime;

		public double LastSheetLengthUtilization;
	}

	/// <summary>
	/// Preview scene that shows up to 16 part thumbnails in a square grid, each with its own pastel
	/// fill.
	/// </summary>
	private class JobPreview : VModel {
		private List<XfmVModel> mChildren;

		public JobPreview(NestJob job, double size)
			: base(null)
		{
			List<DrawingVM> thumbnails = job.GoodParts.Take(16).Select((NestPart a) => DrawingVM.Make(a.Part.Dwg, EPartView.DrawingThumbnail)).ToList();
			Bound2 iView = new Bound2(0.0, 0.0, size, size);
			// The grid is the smallest square that holds every thumbnail, e.g. 10 thumbnails give
			// 4 per row. With no thumbnails perRow is 1 and nothing is added.
			int perRow = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(thumbnails.Count)));
			mChildren = new List<XfmVModel>(thumbnails.Count);
			double cellWidth = iView.Width / (double)perRow;
			double cellHeight = iView.Height / (double)perRow;
			for (int i = 0; i < thumbnails.Count; i++)
			{
				int col = i % perRow;
				// Rows are counted from the top, so the first thumbnails appear on the top row of
				// a Y-up view.
				int row = perRow - i / perRow - 1;
				Point2 point = new Point2(((double)col + 0.5) * cellWidth + iView.XMin, ((double)row + 0.5) * cellHeight + iView.YMin);
				Bound2 bound = thumbnails[i].Dwg.Bound;
				// Scales the drawing to fit its cell in both directions, with a 5% margin.
				double scale = Math.Min(iView.Width / (bound.Width * (double)perRow), iView.Height / (bound.Height * (double)perRow)) * 0.95;
				Matrix2 toStd = Matrix2.Translation(point - (Point2)bound.Midpoint) * Matrix2.Scaling(point, scale, scale);
				mChildren.Add(new XfmVModel("", toStd.ToMatrix3(), thumbnails[i]));
				thumbnails[i].FillColor = Theme.GetAPastelColor((uint)i);
			}
		}

		/// <summary>
		/// Returns null past the last child, which ends the caller's enumeration.
		/// </summary>
		public override VModel GetChildVM(int n)
		{
			if (n < mChildren.Count)
			{
				return mChildren[n];
			}

			return null;
		}
	}

	/// <summary>
	/// Searches sequences of patterns depth first. Each option returned by NestInRectOptions is
	/// applied to the job, the search recurses, and then the option is undone. The best complete
	/// sequence is kept in BestSolution. Start runs the search synchronously and finishes in Done.
	/// Stop and StopAsync only wait while another thread is inside Start.
	/// </summary>
	public class AutoRewinder : IDisposable {
		public enum EState {
			NotStarted,
			Computing,
			Stopping,
			Done
		}

		public readonly NestJob Job;

		public readonly NestSheet Sheet;

		/// <summary>
		/// Patterns of the current search path. The top of the stack is the most recently chosen,
		/// i.e. the last sheet.
		/// </summary>
		private readonly Stack<NestPattern> mPatternStack = new Stack<NestPattern>();

		private readonly Stopwatch mSW = new Stopwatch();

		/// <summary>
		/// Search stage counter. Start sets it to 1 or 3, and the first solution found in each run
		/// advances it. Reaching 4 marks the late stage.
		/// </summary>
		private int mnStage = 1;

		/// <summary>
		/// Whether every part's quantity was complete when BestSolution was last taken. This value
		/// decides how ties in sheet count are broken.
		/// </summary>
		private bool miPartsPackedCompletely;

		public EState State { get; private set; }

		public ImmutableArray<NestPattern> BestSolution { get; private set; }

		public double SheetUsage
		{
			get
			{
				if (BestSolution.IsDefault)
				{
					return double.NaN;
				}

				// Counts full sheets plus the used fraction of the last one. BestSolution[0] is
				// the stack top, i.e. the last sheet. Example: Qty 3 and 1 with the last payload
				// at 40% of the usable area gives 3 + 1 - 1 + 0.4 = 3.4.
				return BestSolution.Sum((NestPattern a) => a.Qty) - 1 + (double)BestSolution[0].Payload / Sheet.UsableArea;
			}
		}

		public bool IsInLateStageComputing => mnStage >= 4;

		public TimeSpan TimeSinceLateStageComputingCommenced
		{
			get
			{
				if (!IsInLateStageComputing)
				{
					return TimeSpan.Zero;
				}

				return mSW.Elapsed;
			}
		}

		public event Action<AutoRewinder> LateStageComputingCommenced;

		public AutoRewinder(NestJob job, NestSheet sheet)
		{
			Job = job;
			Sheet = sheet;
		}

		/// <summary>
		/// Stops the search, then appends the best sequence to the job. FinishAddedPatterns then
		/// compacts and spreads out the result; a finishing share of 1.0 makes its progress start
		/// at 0.
		/// </summary>
		public void ApplyResult(Func<EProgress, double, bool> progressCallback = null)
		{
			Stop();
			if (BestSolution.IsDefaultOrEmpty)
			{
				return;
			}

			// BestSolution is in stack order (last sheet first), so it is reversed to add the
			// patterns in the order they were chosen.
			foreach (NestPattern item in BestSolution.Reverse())
			{
				Job.Patterns.Add(item);
			}

			Job.FinishAddedPatterns(BestSolution.Length, 1.0, progressCallback);
		}

		/// <summary>
		/// Drops the working notes of the kept patterns and the cached pixel-map iterators of every
		/// part.
		/// </summary>
		public void Dispose()
		{
			Stop();
			if (!BestSolution.IsDefault)
			{
				foreach (NestPattern item in BestSolution)
				{
					item.DropNotes();
				}
			}

			Job.FlushPartsPixMapIters();
		}

		/// <summary>
		/// Runs the whole search on the calling thread. For rectangular sheets, a quick pass
		/// without filling comes first (stage 1). The full pass with filling follows (stage 3).
		/// </summary>
		public void Start(bool doPartTooling)
		{
			Job.LoadParts(doPartTooling);
			Job.PrepareForNesting();
			State = EState.Computing;
			mnStage = 1;
			if (Sheet.IsRectangular)
			{
				DoNext(skipFilling: true);
			}
			mnStage = 3;
			DoNext(skipFilling: false);
			State = EState.Done;
		}

		public void Stop()
		{
			if (State == EState.Computing)
			{
				State = EState.Stopping;
				// Polls until Start has left DoNext and set Done. Both loops check Stopping, so
				// the search unwinds at the next check.
				while (State != EState.Done)
				{
					Task.Delay(50).Wait();
				}
			}
		}

		public async Task StopAsync()
		{
			if (State == EState.Computing)
			{
				State = EState.Stopping;
				while (State != EState.Done)
				{
					await Task.Delay(250);
				}
			}
		}

		/// <summary>
		/// One level of the search. When no option remains (sheets exhausted or nothing fits), the
		/// current stack is a complete sequence and is scored.
		/// </summary>
		private void DoNext(bool skipFilling)
		{
			if (State == EState.Stopping)
			{
				return;
			}

			Job.PrepareForNext();
			// Sheet.Remain of 0 gives a null list, which IsBlank treats as no options.
			List<NestPattern> list = ((Sheet.Remain != 0) ? Job.NestInRectOptions(Sheet, Sheet.PackingRect(Job.Bridge, Job.Config), lastSheet: false, NestJob.ENestAlgos.Both, provideOptions: true, skipFilling) : null);
			if (list.IsBlank())
			{
				UpdateSolution();
				return;
			}

			for (int i = 0; i < list.Count; i++)
			{
				if (State == EState.Stopping)
				{
					break;
				}

				NestPattern nestPattern = list[i];
				// SetMaxQty repeats the pattern as often as the remaining quantities allow. A Qty
				// of 0 means the option cannot be used.
				nestPattern.SetMaxQty();
				if (nestPattern.Qty != 0)
				{
					mPatternStack.Push(nestPattern);
					// Adding to Job.Patterns fires OnPatternsChanged, which adds the pattern's
					// parts to the nested counts. Removing the pattern afterwards subtracts them
					// again, so every sibling option starts from the same state.
					Job.Patterns.Add(nestPattern);
					DoNext(skipFilling);
					Job.Patterns.RemoveLast();
					mPatternStack.Pop();
					// A single-copy pattern below the first level ends the loop over siblings,
					// which limits the width of the deep search; the root level still tries every
					// option.
					if (nestPattern.Qty == 1 && mPatternStack.Count > 0)
					{
						break;
					}
				}
			}
		}

		/// <summary>
		/// Scores the current stack against BestSolution. A sequence with fewer sheets wins. On a
		/// tie in sheet count, the rules depend on whether the stored best packed every part.
		/// </summary>
		private void UpdateSolution()
		{
			if (State == EState.Stopping)
			{
				return;
			}

			Job.FlushPartsPixMapIters();
			if (mPatternStack.Count == 0)
			{
				return;
			}

			ImmutableArray<NestPattern> immutableArray = BestSolution;
			if (immutableArray.IsDefault)
			{
				immutableArray = mPatternStack.ToImmutableArray();
				miPartsPackedCompletely = Job.Parts.All((NestPart p) => p.Quantity.Complete);
				BestSolution = immutableArray;
			}
			else
			{
				// Sheet counts are the sums of the pattern repeat counts, e.g. patterns of Qty 4
				// and 1 use 5 sheets.
				int bestSheets = BestSolution.Sum((NestPattern a) => a.Qty);
				int stackSheets = mPatternStack.Sum((NestPattern a) => a.Qty);
				if (stackSheets < bestSheets)
				{
					BestSolution = mPatternStack.ToImmutableArray();
				}
				else if (stackSheets == bestSheets)
				{
					immutableArray = BestSolution;
					NestPattern bestTop = immutableArray[0];
					NestPattern stackTop = mPatternStack.Peek();
					bool packedCompletely;
					bool allPartsComplete = Job.Parts.All((NestPart p) => p.Quantity.Complete);
					packedCompletely = allPartsComplete;
					// While the stored best left parts unpacked, a tie goes to the sequence whose
					// last sheet holds more parts. Once the best is complete, a complete sequence
					// replaces it only if its last sheet carries less payload, by more than 0.001.
					if (!miPartsPackedCompletely)
					{
						if (bestTop.PartsOnSheet < stackTop.PartsOnSheet)
						{
							immutableArray = mPatternStack.ToImmutableArray();
							miPartsPackedCompletely = packedCompletely;
							BestSolution = immutableArray;
						}
					}
					else if (allPartsComplete && stackTop.Payload < bestTop.Payload - 0.001)
					{
						BestSolution = mPatternStack.ToImmutableArray();
					}
				}
			}

			// The first scored solution of each run advances the stage from 1 to 2 or from 3 to 4.
			// At 4 the stopwatch restarts and LateStageComputingCommenced is raised once.
			if (mnStage == 1 || mnStage == 3)
			{
				mnStage++;
				if (mnStage == 4)
				{
					mSW.Restart();
					this.LateStageComputingCommenced?.Invoke(this);
				}
			}
		}
	}

	/// <summary>
	/// A candidate placement found by PackFiller: a part at pixel position Pt on one rotated pixel
	/// map. Product is the score that the candidates are ranked by.
	/// </summary>
	public class FillerInsert {
		public readonly NestPattern Pattern;

		public readonly NestPart Part;

		public readonly NPoint2 Pt;

		public readonly PixelMap Map;

		public double Product;

		public int OctDecrement;

		private NestInsert _insert;

		private Bound2 _bound;

		public NestInsert Insert
		{
			get
			{
				if (_insert == null)
				{
					// The sheet position is the pixel position plus the map's shift. The insert is
					// built on first use and then reused.
					_insert = new NestInsert(Part, Geo.P2(Pt.X, Pt.Y) + Map.Shift, Map.Angle, NestInsert.EKind.Filler, false);
				}

				return _insert;
			}
		}

		public Bound2 Bound
		{
			get
			{
				// A zero bound serves as the not-yet-computed marker, so it is computed from
				// Insert on first access.
				if (_bound.IsZero)
				{
					_bound = Insert.GetBound();
				}

				return _bound;
			}
		}

		public FillerInsert(NestPattern pattern, NestPart part, NPoint2 pt, PixelMap map)
		{
			Pattern = pattern;
			Part = part;
			Pt = pt;
			Map = map;
		}

		/// <summary>
		/// Ranks two candidates. Product decides first, within 1e-6. Next the larger part payload
		/// wins, then the smaller angle. Position towards the start corner comes next: X first,
		/// then Y. For a left-edge corner the smaller X wins, otherwise the larger X. The exact
		/// Product then breaks any remaining tie.
		/// </summary>
		internal bool IsBetterThan(FillerInsert other, ECorner startCorner)
		{
			if (Product > other.Product + 1e-06)
			{
				return true;
			}

			if (other.Product > Product + 1e-06)
			{
				return false;
			}

			if (Part.Payload > other.Part.Payload)
			{
				return true;
			}

			if (other.Part.Payload > Part.Payload)
			{
				return false;
			}

			if (Map.Angle < other.Map.Angle)
			{
				return true;
			}

			if (other.Map.Angle < Map.Angle)
			{
				return false;
			}

			if (Pt.X < other.Pt.X)
			{
				return startCorner.OnLeftEdge();
			}

			if (other.Pt.X < Pt.X)
			{
				return !startCorner.OnLeftEdge();
			}

			if (Pt.Y < other.Pt.Y)
			{
				return startCorner.OnBottomEdge();
			}

			if (other.Pt.Y < Pt.Y)
			{
				return !startCorner.OnBottomEdge();
			}

			// Reached only when the two Products differed by no more than 1e-6 and every other key
			// was equal.
			if (Product > other.Product)
			{
				return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Scratch state for packing one pattern: a work list of free rectangles, the quantities still
	/// to place, and the packing options.
	/// </summary>
	internal class WorkNotes {
		public Bound2 StartRect;

		/// <summary>
		/// Free rectangles still to fill. PackBiggestNFirst removes them from the front, and the
		/// remnant functions append new ones.
		/// </summary>
		public readonly List<Bound2> Rects = new List<Bound2>();

		/// <summary>
		/// Per-part copy, indexed by NestPart.Index, of the quantities still open when the pattern
		/// is to be repeated Repeat times.
		/// </summary>
		public readonly List<PartQty> Remain;

		public int NBiggestFirst;

		public int NBigToSkip;

		public bool ChooseRemnantRectSmart;

		public bool PureFiller;

		public int Repeat;

		public bool ProgressiveFilling;

		/// <summary>
		/// Factor applied to spare area in GuessPayload. A higher value rates grids that leave room
		/// beside them more highly.
		/// </summary>
		public double PackingGuess = 0.5;

		public WorkNotes(Bound2 sheet, IEnumerable<PartQty> remain, int repeat = 1)
		{
			Rects.Add(sheet);
			Remain = remain.Select((PartQty a) => a.GetRemainingQty(repeat)).ToList();
			StartRect = sheet;
			Repeat = repeat;
		}
	}

	public const double BridgeTolerance = 1.0;

	private CutConfig mConfig;

	private bool _diagnostic;

	private string mFilename;

	public const int FillLevel = 2;

	private bool _modified;

	private string mName;

	/// <summary>
	/// A negative value means no override, and Bridge then reads the configured part gap.
	/// </summary>
	private float _tempBridge = -1f;

	private bool _slatsAlongX;

	private NSummary mSummary;

	private AList<NestPattern> mPatterns = new AList<NestPattern>();

	private AList<NestSheet> mSheets = new AList<NestSheet>();

	private AList<NestPart> mParts = new AList<NestPart>();

	/// <summary>
	/// One counter shared by patterns, parts and sheets, so their UIDs never collide within a job.
	/// </summary>
	private int mNextUID;

	private double mNestTime;

	private static ConstructorInfo _hookConstructor;

	private static MethodInfo _hookMethod;

	/// <summary>
	/// Smallest cell side of the good parts, capped at 75, computed in LoadParts and exposed
	/// through Small.
	/// </summary>
	private double _small;

	/// <summary>
	/// Smallest cell X and Y over parts that may still be placed, recomputed by PrepareForNext. It
	/// stays at double.MaxValue when there is no such part.
	/// </summary>
	private Size2 _smallest;

	/// <summary>
	/// Extra clearance added on each side of commonline cells, computed in PrepareForNesting.
	/// </summary>
	private float mCLExtra;

	/// <summary>
	/// Good parts in placement order. LoadParts fills it, PrepareForNext reorders it, and
	/// SpreadoutLastSheet narrows it for a while.
	/// </summary>
	private List<NestPart> mSorted;

	public float Bridge
	{
		get
		{
			// The temporary gap set through TempBridge takes precedence over the configured part
			// gap.
			if (!(_tempBridge >= 0f))
			{
				return mConfig.Settings.Layout.Nest.PartGap;
			}

			return _tempBridge;
		}
		set
		{
			// The gap is stored in the configuration only when a machine is set and the value
			// differs. Every part's nest data is then flushed because it depends on the gap.
			if (mConfig.Machine != null && mConfig.Settings.Layout.Nest.PartGap != value)
			{
				mConfig.Settings.Layout.Nest.PartGap = value;
				FlushPartNestData();
				Modified = true;
			}
		}
	}

	/// <summary>
	/// Sets a temporary gap without touching the configuration and flushes nest data for the sorted
	/// parts, or for all parts before LoadParts.
	/// </summary>
	internal float TempBridge
	{
		set
		{
			_tempBridge = value;
			foreach (NestPart item in (IEnumerable<NestPart>)mSorted ?? (IEnumerable<NestPart>)mParts)
			{
				item.FlushNestData();
			}
		}
	}

	public CutConfig Config => mConfig;

	public bool Diagnostic
	{
		get
		{
			return _diagnostic;
		}
		set
		{
			_diagnostic = value;
		}
	}

	public string Filename
	{
		get
		{
			return mFilename;
		}
		set
		{
			mFilename = value;
		}
	}

	/// <summary>
	/// Parts whose status is Ready. Only these are sized, sorted and nested.
	/// </summary>
	public IEnumerable<NestPart> GoodParts => mParts.Where((NestPart a) => a.State == NestPart.EStatus.Ready);

	public bool LessNestPatterns
	{
		get
		{
			return mConfig.Settings.Layout.Nest.LessNestPatterns;
		}
		set
		{
			mConfig.Settings.Layout.Nest.LessNestPatterns = value;
		}
	}

	public bool Modified
	{
		get
		{
			return _modified;
		}
		set
		{
			_modified = value;
		}
	}

	public string Name
	{
		get
		{
			return mName;
		}
		set
		{
			if (mName != value)
			{
				mName = value;
				UpdateLayoutNames();
				Modified = true;
			}
		}
	}

	public bool NestInHoles
	{
		get
		{
			return mConfig.SettingsNest.NestInsideHoles;
		}
		set
		{
			if (mConfig.SettingsNest.NestInsideHoles != value)
			{
				mConfig.SettingsNest.NestInsideHoles = value;
				FlushPartNestData();
				Modified = true;
			}
		}
	}

	internal bool PackingLastSheet { get; private set; }

	public IReadOnlyList<NestPart> Parts => mParts;

	public AList<NestPattern> Patterns => mPatterns;

	public AList<NestSheet> Sheets => mSheets;

	private bool SlatsAlongX => _slatsAlongX;

	public ECorner StartCorner
	{
		get
		{
			return mConfig.Settings.Layout.Nest.NestStartCorner;
		}
		set
		{
			mConfig.Settings.Layout.Nest.NestStartCorner = value;
			Modified = true;
		}
	}

	public NSummary Summary
	{
		get
		{
			// Built on first access from the patterns: sheets as the sum of Qty, parts as parts
			// per sheet times Qty. Later reads return the same object.
			if (mSummary == null)
			{
				mSummary = new NSummary
				{
					SheetsUsed = mPatterns.Sum((NestPattern a) => a.Qty),
					NestTime = mNestTime,
					PartsNested = mPatterns.Sum((NestPattern a) => a.PartsOnSheet * a.Qty)
				};
				if (mPatterns.Count > 0)
				{
					mSummary.LastSheetLengthUtilization = mPatterns.Last().LengthUtilization.Round(2);
				}
			}

			return mSummary;
		}
	}

	/// <summary>
	/// Every constructor chains here so that list changes assign UIDs and keep the nested and used
	/// counts in step.
	/// </summary>
	private NestJob()
	{
		mPatterns.Changed += OnPatternsChanged;
		mSheets.Changed += OnSheetsChanged;
		mParts.Changed += OnPartsChanged;
	}

	/// <summary>
	/// The optional hook assembly is loaded once per process, and only when the experimental flag
	/// is set.
	/// </summary>
	static NestJob()
	{
		if (Experimental.NestingHook)
		{
			LoadNestingHook();
		}
	}

	public NestJob(string name, CutConfig config)
		: this()
	{
		mName = name;
		mConfig = config;
		mConfig.PWatch(OnConfigChanged);
	}

	/// <summary>
	/// Job for nesting one part, on a sheet taken from the part's configuration with a stock of
	/// 100.
	/// </summary>
	public NestJob(Part part)
		: this()
	{
		mName = part.DisplayName + "_Nest";
		mConfig = part.CutTech.Config.Clone();
		mConfig.PWatch(OnConfigChanged);
		mParts.Add(new NestPart(part));
		SheetSettings sheet = mConfig.Settings.Layout.Sheet;
		mSheets.Add(new NestSheet
		{
			Size = sheet.SheetSize,
			Margin = sheet.SheetMargin,
			Priority = 1,
			Qty = 100
		});
	}

	/// <summary>
	/// Job built from an existing layout. Each part's minimum and maximum are both set to its count
	/// on the layout, or to the predicate's value. The sheet has unlimited stock.
	/// </summary>
	public NestJob(Layout lay, bool createPattern, bool cloneConfig = true, Func<NestPart, int> setPartQtyPredicate = null)
		: this()
	{
		mName = lay.Name;
		mConfig = (cloneConfig ? lay.Config.Clone() : lay.Config);
		mConfig.PWatch(OnConfigChanged);
		foreach (KeyValuePair<Part, int> partCount in lay.PartCounts)
		{
			NestPart nestPart = new NestPart(partCount.Key);
			// Records the new nest UID on the part so that saved geometry and lookups can be
			// matched back to it.
			nestPart.Quantity.Min = (nestPart.Quantity.Max = ((setPartQtyPredicate == null) ? partCount.Value : setPartQtyPredicate(nestPart)));
			mParts.Add(nestPart);
			partCount.Key.Info.NestID = nestPart.UID;
		}

		NestSheet nestSheet = new NestSheet
		{
			Size = lay.SheetSize,
			SheetContours = lay.SheetContours,
			Margin = lay.SheetMargin,
			Priority = 1,
			Qty = int.MaxValue,
			Grain = lay.SheetGrain
		};
		mSheets.Add(nestSheet);
		// Adding the layout as a pattern fires OnPatternsChanged, which counts its parts as nested
		// and its sheet as used.
		if (createPattern)
		{
			mPatterns.Add(new NestPattern(this, lay, nestSheet));
		}
	}

	/// <summary>
	/// Restores what the constructors set up for a job that was read from a stream: change
	/// handlers, config watching, part indices and per-part cleanup.
	/// </summary>
	private void PostLoad()
	{
		mPatterns.Changed += OnPatternsChanged;
		mSheets.Changed += OnSheetsChanged;
		mParts.Changed += OnPartsChanged;
		mConfig.PWatch(OnConfigChanged);
		UpdatePartIndex();
		foreach (NestPart part in mParts)
		{
			part.Part?.CutTech?.PostLoadCleanup();
			part.Postload();
		}
	}

	public static NestJob LoadFX(string file, bool silent = false)
	{
		if (!file.IsFile())
		{
			return null;
		}

		// StartsWith accepts any extension that begins with .fxjob, not only that exact one.
		string ext = Path.GetExtension(file).ToLower();
		if (ext.StartsWith(".fxjob"))
		{
			NestJob nestJob = null;

			// The zip container is tried first; a failure before the job is read, including a bad
			// archive, falls through to the older stream format below. A later failure is passed on.
			try {
				using Stream stream = BA.OpenRead(file);
				ZipArchive zipArchive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
				try
				{
					if (DiagnosticMode.StartCutDiagnostics(ref zipArchive, file))
					{
						FX.Out(EOut.Warning, 1029);
						nestJob = (NestJob)zipArchive.GetObject("Job");
						nestJob.Diagnostic = true;
					}
					else
					{
						nestJob = (NestJob)zipArchive.GetObject("Job");
					}

					if (TechnologyAdapter.UseMagicCut)
					{
						foreach (NestPart item in nestJob.Parts)
						{
							PartInfo info = item.Part.Info;
							item.Part.SrcGeoFile = zipArchive.GetData($"Geo/{info.NestID}_{Path.GetFileName(info.SrcFilename)}");
						}
					}
				}
				finally
				{
					zipArchive.Dispose();
				}
			}
			catch (Exception) when (nestJob == null) {
			}

			// Older files are a plain serialized stream rather than a zip archive.
			if (nestJob == null) {
				using Stream stream2 = BA.OpenRead(file);
				nestJob = AuStream.Load(stream2) as NestJob;
			}

			if (nestJob != null)
			{
				// A job whose configuration lacks resources is rejected. The error is shown after
				// a short delay, unless silent.
				if (nestJob.Config.IsResourceMissing(!silent))
				{
					if (!silent)
					{
						BA.After(100, delegate
						{
							FX.Out(EOut.Error, 6362);
						});
					}

					return null;
				}

				nestJob.Filename = file;
				nestJob.PostLoad();
				// Cleared last so that the load steps above do not leave the job marked as
				// changed.
				nestJob.Modified = false;
			}

			return nestJob;
		}

		if (ext == ".ftjob")
		{
			NestJob job = AuCurl.Load(file) as NestJob;
			if (job != null)
			{
				job.Filename = file;
				// Jobs of this format may come without a configuration, so a fixed default one is
				// attached.
				if (job.Config == null) {
					job.mConfig = new CutConfig("1.0038", 1.5, CutMachine.Get(97), Sheaf.EFilm.None, Sheaf.ETreatment.None);
				}
			}

			return job;
		}

		if (ext == ".job")
		{
			// Imports the XML job format with a fixed default configuration. The file name is
			// changed to .ftjob so that saving does not overwrite the source.
			NestJob job = CreateFromValdanoJob(file, new CutConfig("1.0038", 1.5, CutMachine.Get(97), Sheaf.EFilm.None, Sheaf.ETreatment.None));
			if (job != null)
			{
				job.Filename = Path.ChangeExtension(file, "ftjob");
			}

			return job;
		}

		return null;
	}

	/// <summary>
	/// Loads from memory. No file name is set and the resource check is not made.
	/// </summary>
	public static NestJob LoadFX(ByteStm stm)
	{
		NestJob nestJob = new AuReader(stm).Load() as NestJob;
		if (nestJob != null) {
			nestJob.PostLoad();
		}
		return nestJob;
	}

	/// <summary>
	/// Explodes the assembly and adds each sheet-metal child as a part, with its quantity in the
	/// assembly. Returns true only if at least one part was added.
	/// </summary>
	public bool AddPartsFromAssembly(string file)
	{
		int count = Parts.Count;
		Part part = FX.LoadPart(file);
		Model3 model = part.SurfaceModel ?? part.Model;
		if (model == null || !model.CanExplode)
		{
			return false;
		}

		foreach (Part item in model.ExplodeModel())
		{
			Model3 model2 = item.SurfaceModel ?? item.Model;
			// Children without a material take the job's material before they are unfolded.
			if (item.Info.MatlName.EqualsIC("NONE"))
			{
				item.Info.MatlName = Config.MaterialName;
			}

			// Components are skipped, and so is any child that fails to convert to sheet metal or
			// to unfold.
			if (model2 != null && model2.Category != Model3.ECategory.Component && item.DoSheetMetalize() == EResult.OK && item.DoUnfold() == EResult.OK)
			{
				NestPart nestPart = AddPart(item, item.Info.QtyInAssy);
				item.Info.NestID = nestPart.UID;
				nestPart.PrepTooling();
			}
		}

		return Parts.Count > count;
	}

	/// <summary>
	/// Turns a drawing of placed blocks into one pattern. Each block becomes a part, and each
	/// insert of it becomes a placement. Returns false when the drawing has no inserts or no usable
	/// block.
	/// </summary>
	public bool CheckAndAddNestedLyt(string file)
	{
		Drawing2 dwg = FX.LoadDrawing(file);
		IEnumerable<E2Insert> enumerable = dwg.Entities.OfType<E2Insert>();
		if (!enumerable.Any())
		{
			return false;
		}

		// Picks the smallest sheet that still has stock and holds the drawing bound; otherwise a
		// default sheet is added.
		NestSheet nestSheet = GetNestSheet(dwg.Bound);
		NestPattern nestPattern = new NestPattern(this, nestSheet);
		foreach (Block2 block in dwg.Blocks)
		{
			Part part = GetPart(block);
			if (part == null)
			{
				continue;
			}

			IEnumerable<E2Insert> source = enumerable.Where((E2Insert a) => a.BlockName.EqualsIC(block.Name));
			int insertCount = source.Count();
			if (insertCount == 0)
			{
				continue;
			}

			E2Insert e2Insert = source.First();
			// The scale of the first insert is baked into the part's drawing. Its sign is dropped
			// because mirroring is handled per insert below.
			double xScale = Math.Abs(e2Insert.XScale);
			double yScale = Math.Abs(e2Insert.YScale);
			if (xScale != 1.0 || yScale != 1.0)
			{
				part.Dwg.XForm(Matrix2.Scaling(xScale, yScale));
			}

			// Duplicates, by name and equal area, only gain quantity. A new part is tagged with
			// its UID and gets its tooling prepared.
			var (nPart, iDuplicate) = CheckAndAddPart(part, insertCount);
			if (!iDuplicate)
			{
				part.Info.NestID = nPart.UID;
				nPart.PrepTooling();
			}

			source.ForEach(delegate(E2Insert a)
			{
				Point2 iPt = a.Pt;
				double angle = a.Angle;
				// The product of the two scales is negative exactly when one axis is mirrored.
				bool mirrored = a.XScale * a.YScale < 0.0;
				if (mirrored)
				{
					Bound2 partBound = nPart.Part.CutTech.Bound;
					Bound2 blockBound = a.Block.Bound;
					// For mirrored inserts the placement point is rebuilt from the vertical offset
					// between block and part bounds. It is flipped when Y is mirrored, rotated by
					// the insert angle and added to the insert point. An X mirror equals a Y
					// mirror plus a half turn, hence the extra π.
					float val = blockBound.YMin - partBound.YMin + (blockBound.YMax - partBound.YMax);
					iPt = new Point2(0.0, blockBound.Height - val);
					if (a.YScale < 0.0)
					{
						iPt = iPt.WithY(0.0 - iPt.Y);
					}

					iPt *= Matrix2.Rotation(a.Angle);
					iPt = new Point2(a.Pt.X + iPt.X, a.Pt.Y + iPt.Y);
					if (a.XScale < 0.0)
					{
						angle += Math.PI;
					}
				}

				nestPattern.Elements.Add(new NestInsert(nPart, iPt, angle, NestInsert.EKind.Single, mirrored));
			});
		}

		if (nestPattern.Elements.Count == 0)
		{
			return false;
		}

		// Placements are aligned to the configured start corner before the pattern joins the job.
		nestPattern.Layout.AlignContentsToCorner(StartCorner);
		nestSheet.Used++;
		Patterns.Add(nestPattern);
		return true;
	}

	/// <summary>
	/// Adds a part by file. When asked, it first looks for an existing part with the same file
	/// name, case-insensitively, and returns that one with iDuplicate set.
	/// </summary>
	public (NestPart part, bool iDuplicate) CheckAndAddPart(string file, bool checkForDuplicates)
	{
		if (checkForDuplicates)
		{
			NestPart nestPart = mParts.FirstOrDefault((NestPart a) => a.Filename.EqualsIC(file) || (a.Part?.Info.FileName.EqualsIC(file) ?? false));
			if (nestPart != null)
			{
				return (part: nestPart, iDuplicate: true);
			}
		}

		NestPart newPart = new NestPart(Path.GetFileNameWithoutExtension(file), file, 1, 1);
		mParts.Add(newPart);
		return (part: newPart, iDuplicate: false);
	}

	public (NestPart part, bool iDuplicate) CheckAndAddPart(Part part, bool checkForDuplicates)
	{
		if (checkForDuplicates)
		{
			NestPart nestPart = mParts.FirstOrDefault((NestPart a) => a.Filename.EqualsIC(part.Info.FileName) || (a.Part?.Info.FileName.EqualsIC(part.Info.FileName) ?? false));
			if (nestPart != null)
			{
				return (part: nestPart, iDuplicate: true);
			}
		}

		NestPart newPart = new NestPart(part);
		mParts.Add(newPart);
		return (part: newPart, iDuplicate: false);
	}

	/// <summary>
	/// Generates outputs for every layout and writes a package list of the layout programs beside
	/// the first program. Unless the permit flag is set, it also writes the released-parts CSV and
	/// the job report.
	/// </summary>
	public void GenAllOutputs()
	{
		bool anyEmptySequence = false;
		if (mName.IsBlank())
		{
			Name = "NONAME";
		}

		UpdatePartIndex();
		List<(Layout, ProgOutput)> codeOutputs = new List<(Layout, ProgOutput)>();
		foreach (NestPattern pattern in Patterns)
		{
			Layout layout = pattern.Layout;
			layout.GenAllOutputs();
			if (layout.Sequence.Length == 0)
			{
				anyEmptySequence = true;
				continue;
			}

			// Only layouts with a non-empty sequence and a successful code output go into the
			// package. Empty sequences raise one warning for the whole job.
			ProgOutput progOutput = layout.Outputs.FirstOrDefault((ProgOutput a) => a.Kind == ProgOutput.EKind.LayoutCode);
			if (progOutput != null && progOutput.Status == ProgOutput.EStatus.OK)
			{
				codeOutputs.Add((layout, progOutput));
			}
		}

		if (anyEmptySequence)
		{
			FX.Out(EOut.Warning, 17500);
		}

		LayoutOutputSettings outputs = Config.Settings.Outputs;
		if (codeOutputs.Count > 0)
		{
			// The package file sits in the first program's folder and is named after the job, e.g.
			// job "A B" gives "A-B_pkg.lst".
			string directoryName = Path.GetDirectoryName(codeOutputs[0].Item2.OutputFile);
			string packagePath = Name.ToFilename('-');
			packagePath = Path.Combine(directoryName, packagePath + "_pkg.lst");
			File.WriteAllText(packagePath, ValdanoLaserCodeGenerator.GenerateProductionPackage(codeOutputs, Name));
			FX.Out(EOut.Info, 6262, packagePath);
			NCFilePath = packagePath;
			new ProgOutput(ProgOutput.EKind.LayoutCode)
			{
				OutputFile = packagePath
			};
		}

		if (!Permit.BoostTZLaser)
		{
			GenReleasedPartsCSV();
			ProgOutput jobReport = ProgOutput.GenReport(this, outputs.JobRepTemplate, outputs.LayoutRepDestination, outputs.LayRepFormat);
			FX.Out(EOut.Info, 9037, "*" + jobReport.OutputFile + "*", (Action)delegate
			{
				Hub.Edit(jobReport);
			});
		}
	}

	public string NCFilePath { get; private set; }

	/// <summary>
	/// One minus total part area over total sheet area of the patterns, where each pattern counts
	/// once whatever its Qty.
	/// </summary>
	public double GetWastageRatio()
	{
		double partArea = 0.0;
		double sheetArea = 0.0;
		foreach (NestPattern pattern in mPatterns)
		{
			partArea += pattern.PartArea;
			sheetArea += pattern.Sheet.Size.Area;
		}

		return 1.0 - partArea / sheetArea;
	}

	/// <summary>
	/// Greedy nesting: repeatedly takes the best pattern any sheet offers until none fits, then
	/// finishes the added patterns. A callback returning true stops the run at once; the finally
	/// block still cleans up and records the time.
	/// </summary>
	public void DoNesting(bool iDoPartTooling = false, Func<EProgress, double, bool> progressCallback = null)
	{
		Stopwatch sw = Stopwatch.StartNew();
		try
		{
			// Progress fractions: 0 to 0.1 for loading, 0.1 to 0.7 for nesting in proportion to
			// payload placed, and 0.7 to 1 for finishing.
			double nestingStart = 0.1;
			double finishing = 0.3;
			if (progressCallback != null)
			{
				progressCallback(EProgress.PreparingParts, 0.0);
			}

			LoadParts(iDoPartTooling);
			int patternsAdded = 0;
			if (progressCallback != null && progressCallback(EProgress.Nesting, nestingStart))
			{
				return;
			}

			double taken = 0.0;
			// Payload still required, used as the denominator of nesting progress.
			double payloadRequired = mSorted.Where((NestPart a) => !a.Quantity.Complete).Sum((NestPart a) => a.Payload * (double)a.Quantity.Required);
			PrepareForNesting();
			while (true)
			{
				PrepareForNext();
				NestPattern nestPattern = null;
				// Sheets are tried in priority order. Once a pattern is found, sheets of a later
				// priority are not tried, so a lower priority sheet is used only when no better
				// one fits.
				foreach (NestSheet item in from a in mSheets
					orderby a.Priority
					select a)
				{
					if (nestPattern != null && nestPattern.Sheet.Priority < item.Priority)
					{
						break;
					}

					NestPattern candidate = NestOnSheet(item);
					if (candidate != null && (nestPattern == null || candidate.Compare(nestPattern) < 0))
					{
						nestPattern = candidate;
					}
				}

				if (nestPattern == null)
				{
					break;
				}

				// Adding the pattern updates nested and used counts, which changes what the next
				// round may place.
				mPatterns.Add(nestPattern);
				patternsAdded++;
				taken += nestPattern.Elements.Sum((NestInsert a) => a.Part.Payload * (double)a.Qty) * (double)nestPattern.Qty;
				// Example: with 1000 payload required and 500 taken, progress is 0.1 + 0.5 × 0.6 =
				// 0.4.
				if (progressCallback != null && progressCallback(EProgress.Nesting, nestingStart + taken / payloadRequired * (1.0 - finishing - nestingStart)))
				{
					return;
				}
			}
			FinishAddedPatterns(patternsAdded, finishing, progressCallback);
		}
		finally
		{
			// Working notes and pixel-map iterators hold packing scratch data; they are released
			// even when the callback stopped the run.
			foreach (NestPattern pattern in mPatterns)
			{
				pattern.DropNotes();
			}
			FlushPartsPixMapIters();
			sw.Stop();
			mNestTime = sw.Elapsed.TotalSeconds;
			FX.Out(EOut.Info, 6319, mNestTime.ToS(1));
		}
	}

	/// <summary>
	/// Post-processes the last patternsAdded patterns. Earlier ones may be renested or spread out.
	/// The last one may be repacked into a smaller area and then spread out. Progress runs from 1 -
	/// finishing towards 1.
	/// </summary>
	private void FinishAddedPatterns(int patternsAdded, double finishing, Func<EProgress, double, bool> progressCallback = null)
	{
		if (patternsAdded == 0)
		{
			return;
		}

		double progress = 1.0 - finishing;
		float minRemnantSheetWidth = mConfig.Settings.Layout.Skeleton.MinRemnantSheetWidth;
		bool spreadOutPartsOnLayout = mConfig.SettingsNest.SpreadOutPartsOnLayout;
		// Starts at 1, so it covers every added pattern except the last, which gets its own
		// treatment below.
		for (int i = 1; i < patternsAdded; i++)
		{
			NestPattern np = mPatterns[mPatterns.Count - 1 - i];
			if (progressCallback != null && progressCallback(EProgress.SpreadingOut, progress))
			{
				return;
			}

			// A renest is tried only for sheets under 60% full, with a remnant width configured,
			// more than one part type and fewer than 100 parts. It is accepted only if it shortens
			// the used length by over 10% and leaves a remnant at least the minimum width. In
			// every other case the spacing branch runs.
			if (!(np.AccuratePayload / np.Sheet.UsableArea < 0.6) || !(minRemnantSheetWidth < float.MaxValue) || mParts.Count <= 1 || np.PartsOnSheet >= 100 || !np.Layout.Renest(spreadOut: false, (NestPattern pattern) => pattern.LengthUsed < np.LengthUsed * 0.9 && Math.Max(pattern.Sheet.Size.X, pattern.Sheet.Size.Y) - pattern.LengthUsed > (double)minRemnantSheetWidth - 1E-06))
			{
				// Spreading out applies to sheets without bevel or twinline parts, below 98%
				// length use, whose remnant is already narrower than a usable remnant.
				if (spreadOutPartsOnLayout && !np.HasBevelContours && np.LengthUtilization < 0.98 && Math.Max(np.Sheet.Size.X, np.Sheet.Size.Y) - np.LengthUsed < (double)minRemnantSheetWidth - 1E-06 && !np.HasTwinline)
				{
					using LayoutSpacer layoutSpacer = new LayoutSpacer(np.Layout);
					layoutSpacer.SpaceOutParts(true, true);
				}

				progress += finishing / (double)patternsAdded;
			}
		}
		// Nest data of the parts on the last sheet may have been flushed while finishing, so it is
		// rebuilt before the repack.
		PrecomputeNestData(mPatterns[mPatterns.Count - 1].PartsPlaced.ToList());
		// float.MaxValue as the minimum remnant width switches the last-sheet repack off.
		if (minRemnantSheetWidth < float.MaxValue)
		{
			if (progressCallback != null && progressCallback(EProgress.CompactingLastLayout, progress))
			{
				return;
			}

			RepackLastSheet();
			progress += (1.0 - progress) * 0.5;
		}
		if (!mConfig.SettingsNest.SpreadOutLastLayout)
		{
			return;
		}

		NestPattern nestPattern = mPatterns[mPatterns.Count - 1];
		// The last sheet is spread out only when it leaves no usable remnant anyway.
		if (Math.Max(nestPattern.Sheet.Size.X, nestPattern.Sheet.Size.Y) - nestPattern.LengthUsed < (double)minRemnantSheetWidth)
		{
			if (progressCallback != null && progressCallback(EProgress.SpreadingOutOnLastLayout, progress))
			{
				return;
			}

			SpreadoutLastSheet();
		}
	}

	/// <summary>
	/// Renests one existing pattern. With elements, it fills the free space around them. When
	/// empty, it nests the sheet from scratch and takes the result's elements.
	/// </summary>
	public void DoNesting(NestPattern pattern, bool fillOnlyInPackedArea = false)
	{
		int index = mPatterns.IndexOf(pattern);
		if (index < 0)
		{
			return;
		}

		LoadParts(doTooling: true);
		PrepareForNesting();
		PrepareForNext();
		if (pattern.Elements.Any())
		{
			// Elements are added directly, not through Patterns, so nested counts are corrected by
			// hand: every element is counted, then the old ones are removed. Example: Qty 2 and
			// three new single inserts raise the nested count by 6.
			List<NestInsert> earlier = pattern.Elements.ToList();
			pattern.Notes = new WorkNotes(pattern.Sheet.PackingRect(Bridge, Config), mParts.Select((NestPart a) => a.Quantity).ToList());
			PackFiller(pattern, lastSheet: false, 0, checkOct: true, fillOnlyInPackedArea, null, iIsFirstPack: false);
			foreach (NestInsert element in pattern.Elements)
			{
				element.Part.Quantity.Nested += element.Qty * pattern.Qty;
			}

			foreach (NestInsert item in earlier)
			{
				item.Part.Quantity.Nested -= item.Qty * pattern.Qty;
			}
		}
		else
		{
			// The empty pattern keeps its identity in the list. Only its elements and Qty change,
			// and MergePattern accounts for them.
			NestPattern nestPattern = NestOnSheet(pattern.Sheet);
			if (nestPattern != null)
			{
				pattern.Elements.AddRange(nestPattern.Elements);
			}

			pattern.SetMaxQty();
			MergePattern(pattern, pattern.Qty);
		}

		pattern.DropNotes();
		FlushPartsPixMapIters();
		pattern.RefreshLayout();
	}

	private void FlushPartsPixMapIters()
	{
		mParts.ForEach(delegate(NestPart p)
		{
			p.FlushPixMapIters();
		});
	}

	/// <summary>
	/// Caches values used while packing. The commonline clearance is the approach length plus the
	/// space around it, less the part gap, never below zero. Example: 3 + 1 - 2 = 2.
	/// </summary>
	private void PrepareForNesting()
	{
		_slatsAlongX = mConfig.Settings.Layout.Support.SlatsAlongX;
		mCLExtra = Math.Max(0f, mConfig.StdAppLength + mConfig.ReqSpaceAroundAppPath - Bridge);
	}

	/// <summary>
	/// Called before each new pattern: reorders parts, marks fillers and measures the smallest
	/// placeable cell.
	/// </summary>
	private void PrepareForNext()
	{
		// Order: lower EffectivePriority first; within a priority, incomplete parts before
		// complete ones; then larger FuzzyPayload first.
		mSorted.Sort((NestPart a, NestPart b) => (a.EffectivePriority == b.EffectivePriority) ? ((a.Quantity.Complete == b.Quantity.Complete) ? ((a.Data.FuzzyPayload > b.Data.FuzzyPayload) ? (-1) : 1) : (a.Quantity.Complete ? 1 : (-1))) : (a.EffectivePriority - b.EffectivePriority));
		MarkPotentialFillers();
		double minWidth = double.MaxValue;
		double minHeight = minWidth;
		IEnumerable<NestPart> iParts = GoodParts;
		// Only parts with quantity still allowed count. With none, both sizes stay at MaxValue,
		// which the callers check against.
		foreach (NestCell item in iParts.Where((NestPart a) => a.Quantity.Allowed > 0).SelectMany((NestPart a) => a.Data.Cells))
		{
			minWidth = Math.Min(minWidth, item.XBound);
			minHeight = Math.Min(minHeight, item.YBound);
		}
		_smallest = new Size2(minWidth, minHeight);
	}

	public Figure MakeThumbnail(NPoint2 size)
	{
		return new Scene(new JobPreview(this, size.X), new Bound2(new Size2(size.X, size.Y)).InflatedF(1.1))
		{
			BgrdColor = Theme.ThumbnailBgrd
		}.RenderToFigure(size);
	}

	public void PrepToSaveTestResults()
	{
		mParts.ForEach(delegate(NestPart a)
		{
			a.Filename = Path.GetFileName(a.Filename);
		});
		Summary.NestTime = 0.0;
		mFilename = null;
		foreach (NestPattern pattern in mPatterns)
		{
			foreach (NestInsert element in pattern.Elements)
			{
				element.PrepToSaveTestResults();
			}
		}
	}

	public void RemovePart(int index)
	{
		mParts.RemoveAt(index);
	}

	public void RemovePart(NestPart part)
	{
		mParts.Remove(part);
	}

	/// <summary>
	/// Factor favouring patterns that can be repeated more often when LessNestPatterns is on. It is
	/// 1 + min(1, 0.01 × (copies - 1)^0.75), e.g. 17 copies give 1.08, and it never exceeds 2.
	/// </summary>
	internal double PackingBias(int patternCopies)
	{
		if (!LessNestPatterns)
		{
			return 1.0;
		}

		return 1.0 + Math.Min(1.0, 0.01 * Math.Pow(patternCopies - 1, 0.75));
	}

	/// <summary>
	/// Writes the job as a zip archive: an optional 256-pixel thumbnail, geometry entries for
	/// bevel-cut parts, the serialized job, and diagnostics on request. Any failure is reported and
	/// returns false.
	/// </summary>
	public bool SaveFX(ESaveFX flags)
	{
		try
		{
			using FileStream s = File.Create(Filename);
			using ZipArchive zipArchive = new ZipArchive(s, ZipArchiveMode.Create, leaveOpen: false);
			if ((flags & ESaveFX.NoThumbnail) == 0)
			{
				Figure figure = MakeThumbnail(Geo.P2N(512, 512));
				if (figure != null)
				{
					zipArchive.AddEntry("Thumbnail", figure.Bitmap.Resize(256, 256).ToPNG());
				}
			}
			if (TechnologyAdapter.UseMagicCut)
			{
				foreach (NestPart item in Parts)
				{
					Part part = item.Part;
					byte[] geoIfBevelCut = part.GetGeoIfBevelCut();
					if (geoIfBevelCut != null)
					{
						// Entry names use the part's nest UID and source file name, the same key
						// LoadFX reads back.
						zipArchive.AddEntry($"Geo/{part.Info.NestID}_{Path.GetFileName(part.Info.SrcFilename)}", geoIfBevelCut);
					}
				}
			}
			zipArchive.AddObject("Job", this);
			if (flags.HasFlag(ESaveFX.Diagnostic))
			{
				DiagnosticMode.Append(Config, zipArchive);
			}

			// Cleared only after everything was written, so a failed save leaves the job marked as
			// changed.
			Modified = false;
			Hub.TriggerExternal?.Invoke(this, ETrigger.JobSaved);
			return true;
		}
		catch (Exception ex)
		{
			FX.Out(EOut.Error, 576, Path.GetFileName(Filename), ex.Message);
			return false;
		}
	}

	/// <summary>
	/// Exports the first sheet and every part with its quantities, constraints and nest outline
	/// contours as XML. First throws when the job has no sheet.
	/// </summary>
	public XElement SaveXML()
	{
		NestSheet nestSheet = Sheets.First();
		XElement root = new XElement("NestJob", new XAttribute("Bridge", Bridge), new XAttribute("StartCorner", StartCorner), new XElement("Sheet", new XAttribute("Width", nestSheet.Size.X), new XAttribute("Height", nestSheet.Size.Y), new XAttribute("MarginLeft", nestSheet.Margin.Left), new XAttribute("MarginRight", nestSheet.Margin.Right), new XAttribute("MarginBottom", nestSheet.Margin.Bottom), new XAttribute("MarginTop", nestSheet.Margin.Top), new XAttribute("Quantity", nestSheet.Qty), new XAttribute("Grain", nestSheet.Grain)));
		foreach (NestPart nestPart in mParts)
		{
			// The Name attribute is written from the part.
			XElement partElement = new XElement("Part", new XAttribute("Name", nestPart.Part.Info.Name), new XAttribute("Min", nestPart.Quantity.Min), new XAttribute("Max", nestPart.Quantity.Max), new XAttribute("Group", nestPart.Group), new XAttribute("Grain", nestPart.Grain), new XAttribute("Priority", nestPart.Priority), new XAttribute("Rotation", nestPart.Rotate));
			foreach (Pline item in from a in nestPart.Part.GetNestOutline(0, 0, false, true).Contours
				select a.Pline)
			{
				partElement.Add(new XElement("Contour", new XAttribute("Data", item.ToString(6)), new XAttribute("IsOuter", (item.IsOuter != false) ? 1 : 0)));
			}

			root.Add(partElement);
		}

		return root;
	}

	/// <summary>
	/// Writes one DXF per pattern, numbered from 1, e.g. "job.dxf" gives "job-1.dxf", "job-2.dxf".
	/// </summary>
	public void ExportNestedDXFs(string fileName)
	{
		string basePath = Path.ChangeExtension(fileName, null);
		for (int i = 0; i < mPatterns.Count; i++)
		{
			mPatterns[i].Layout.ToNestedDXF($"{basePath}-{i + 1}.dxf");
		}
	}

	/// <summary>
	/// Renames every layout after the given file with a 1-based suffix and saves it, using the
	/// diagnostic extension when that flag is set.
	/// </summary>
	public void SaveAllLayouts(string layFileName, ESaveFX flags)
	{
		string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(layFileName);
		string basePath = Path.Combine(Path.GetDirectoryName(layFileName), fileNameWithoutExtension);
		for (int i = 0; i < mPatterns.Count; i++)
		{
			Layout layout = mPatterns[i].Layout;
			layout.Name = fileNameWithoutExtension + "-" + (i + 1);
			layout.Filename = basePath + "-" + (i + 1) + (flags.HasFlag(ESaveFX.Diagnostic) ? ".fxlytdiag" : ".fxlyt");
			layout.SaveFX(flags);
		}
	}

	public void UpdateLayoutNames()
	{
		for (int i = 0; i < mPatterns.Count; i++)
		{
			mPatterns[i].RedoLayoutName(i);
		}
	}

	public void UpdatePartIndex()
	{
		for (int i = 0; i < mParts.Count; i++)
		{
			mParts[i].Index = i;
		}
	}

	/// <summary>
	/// Adds a part whose minimum and maximum both equal quantity. The material fix runs after Add,
	/// when OnPartsChanged has already given the part its UID and owner.
	/// </summary>
	private NestPart AddPart(Part part, int quantity)
	{
		NestPart nestPart = new NestPart(part);
		nestPart.Quantity.Min = (nestPart.Quantity.Max = quantity);
		nestPart.AutoSetRotationAndGrain();
		mParts.Add(nestPart);
		nestPart.FixPartMaterial(force: true);
		return nestPart;
	}

	private (NestPart part, bool iDuplicate) CheckAndAddPart(Part part, int quantity)
	{
		// A duplicate is a part with the same name, case-insensitive, and an equal drawing area.
		// Its quantity range grows instead of a new part being added.
		NestPart nestPart = mParts.FirstOrDefault((NestPart a) => a.Part.Info.Name.EqualsIC(part.Info.Name) && a.Part.Dwg.Area.EQ(part.Dwg.Area));
		if (nestPart != null)
		{
			nestPart.Quantity.Min += quantity;
			nestPart.Quantity.Max += quantity;
			return (part: nestPart, iDuplicate: true);
		}

		return (part: AddPart(part, quantity), iDuplicate: false);
	}

	/// <summary>
	/// Builds a job from the XML job format: the part list with file, name and quantity limits, the
	/// gap, raw sheets, and a rotation constraint. First throws when a required element is missing.
	/// </summary>
	private static NestJob CreateFromValdanoJob(string file, CutConfig config)
	{
		NestJob nestJob = new NestJob(Path.GetFileNameWithoutExtension(file), config);
		XElement root = XElement.Load(file);
		XElement partList = root.Descendants("refcol").Where((XElement a) => a.Attribute("name").Value == "NestingPartList").First();
		foreach (XElement partElement in partList.Elements("class"))
		{
			string path = null;
			string name = null;
			foreach (XElement stringElement in partElement.Descendants("UnicodeString"))
			{
				if (stringElement.Attribute("name").Value == "FilePath")
				{
					// Part files are looked up in a "parts" folder relative to the working path,
					// keeping only the file name.
					path = Path.Combine("parts", Path.GetFileName(stringElement.Attribute("value").Value));
				}
				else if (stringElement.Attribute("name").Value == "Name")
				{
					name = stringElement.Attribute("value").Value;
				}
			}

			int min = int.Parse(partElement.Descendants("long").First((XElement x) => x.Attribute("name").Value == "TotalNumberOfPartsMin").Attribute("value")
				.Value);
			int max = int.Parse(partElement.Descendants("long").First((XElement x) => x.Attribute("name").Value == "TotalNumberOfPartsMax").Attribute("value")
				.Value);
			nestJob.mParts.Add(new NestPart(Path.GetFileNameWithoutExtension(name), Path.Combine(path, name), min, max));
		}

		XElement parameters = root.Descendants("ref").Where((XElement a) => a.Attribute("name").Value == "NestingParameter").First();
		// The smaller of the two web values becomes the gap. The Bridge setter stores it only when
		// the configuration has a machine.
		nestJob.Bridge = (float)Math.Min(BStringExtensions.ToDouble(parameters.Descendants("double").First((XElement a) => a.Attribute("name").Value == "WebY").Attribute("value")
			.Value), BStringExtensions.ToDouble(parameters.Descendants("double").First((XElement a) => a.Attribute("name").Value == "WebX").Attribute("value")
			.Value));
		foreach (XElement sheetElement in root.Descendants("class").Where((XElement a) => a.Attribute("type")?.Value == "RawSheet"))
		{
			double x = BStringExtensions.ToDouble(sheetElement.Descendants("double").First((XElement a) => a.Attribute("name").Value == "DimensionX").Attribute("value")
				.Value);
			double y = BStringExtensions.ToDouble(sheetElement.Descendants("double").First((XElement a) => a.Attribute("name").Value == "DimensionY").Attribute("value")
				.Value);
			double left = BStringExtensions.ToDouble(sheetElement.Descendants("double").First((XElement a) => a.Attribute("name").Value == "MarginLeft").Attribute("value")
				.Value);
			double bottom = BStringExtensions.ToDouble(sheetElement.Descendants("double").First((XElement a) => a.Attribute("name").Value == "MarginBottom").Attribute("value")
				.Value);
			double right = BStringExtensions.ToDouble(sheetElement.Descendants("double").First((XElement a) => a.Attribute("name").Value == "MarginRight").Attribute("value")
				.Value);
			double top = BStringExtensions.ToDouble(sheetElement.Descendants("double").First((XElement a) => a.Attribute("name").Value == "MarginTop").Attribute("value")
				.Value);
			nestJob.Sheets.Add(new NestSheet
			{
				Size = new Size2(x, y),
				Margin = new Margin2(left, bottom, right, top),
				Qty = 999
			});
		}

		// When every angle in the file is a multiple of 90 degrees, all parts are limited to
		// 90-degree steps. Example: 180 passes, while 45 rounds to 0 and fails.
		if (root.Descendants("double").Where((XElement a) => a.Attribute("name")?.Value == "Angle").All(delegate(XElement a)
		{
			double angle = BStringExtensions.ToDouble(a.Attribute("value").Value);
			return Math.Round(angle, 3) == Math.Round(angle / 90.0) * 90.0;
		}))
		{
			foreach (NestPart part in nestJob.mParts)
			{
				part.Rotate = NestPart.ERotationConstraints.D90;
			}
		}

		return nestJob;
	}

	/// <summary>
	/// Writes one CSV row per part with its nested count and settings, in a folder expanded for
	/// this job and machine and named after the job.
	/// </summary>
	private void GenReleasedPartsCSV()
	{
		string cSVPathOfReleasedParts = mConfig.Settings.Outputs.CSVPathOfReleasedParts;
		string csvPath = Path.Combine(ProgOutput.ExpandPath(cSVPathOfReleasedParts, this, Config.Machine.Id), Name.ToFilename('_') + ".csv");
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.AppendLine("File path,Quantity,Priority,Rotation,Grain,Group,Twinline,Order name,CSV file path");
		foreach (NestPart part in mParts)
		{
			stringBuilder.AppendLine($"{part.Filename},{part.Quantity.Nested},{part.Priority},{part.Rotate},{part.Grain},{part.Group},{Convert.ToInt32(part.Commonline)},{part.OrderName},{part.CSVPath}");
		}

		Directory.CreateDirectory(Path.GetDirectoryName(csvPath));
		File.WriteAllText(csvPath, stringBuilder.ToString());
		FX.Out(EOut.Info, 9033, csvPath);
	}

	private NestSheet GetNestSheet(Bound2 bnd)
	{
		SheetSettings sheet = mConfig.Settings.Layout.Sheet;
		// Sheets in stock, smallest area first. The first whose usable size holds the bound, with
		// 0.001 tolerance, is taken.
		List<NestSheet> list = Sheets.Where((NestSheet a) => a.Remain > 0).OrderBy((NestSheet a) => a.Area).ToList();
		NestSheet nestSheet = (from a in list
			where a.Size.X - a.Margin.Left - a.Margin.Right > bnd.Width - 0.001 && a.Size.Y - a.Margin.Bottom - a.Margin.Top > bnd.Height - 0.001
			select a).FirstOrDefault();
		if (nestSheet == null)
		{
			nestSheet = new NestSheet
			{
				Size = sheet.SheetSize,
				Priority = 1,
				Qty = 100,
				Margin = sheet.SheetMargin
			};
			Sheets.Add(nestSheet);
		}

		return nestSheet;
	}

	/// <summary>
	/// Builds a part from a block's entities. A block that only wraps another insert is followed
	/// down to the wrapped block. An empty block gives null.
	/// </summary>
	private Part GetPart(Block2 block)
	{
		int count = block.Entities.Count;
		if (count == 0)
		{
			return null;
		}

		if (count == 1 && block.Entities[0] is E2Insert { Block: var iBlock })
		{
			return GetPart(iBlock);
		}

		// Entities are cloned into a new drawing with only the layers they use, then stitched into
		// contours.
		Drawing2 drawing = new Drawing2();
		drawing.Layers.Clear();
		HashSet<Layer2> layers = new HashSet<Layer2>();
		block.Entities.ForEach(delegate(Entity2 a)
		{
			drawing.Entities.Add(BA.Clone(a));
			layers.Add(a.Layer);
		});
		drawing.Layers.AddRange(layers);
		drawing.StitchEntities(recursing: false);
		Part part = new Part
		{
			Dwg = drawing
		};
		part.Info.Name = block.Name;
		return part;
	}

	internal NestPart GetPart(int uid)
	{
		return mParts.FirstOrDefault((NestPart a) => a.mUID == uid);
	}

	internal NestPart GetPart(Part part)
	{
		return mParts.FirstOrDefault((NestPart a) => a.Part == part);
	}

	public void FlushPartNestData()
	{
		foreach (NestPart part in mParts)
		{
			part.FlushNestData();
		}
	}

	/// <summary>
	/// Marks as potential fillers the parts whose payload is small compared with the average.
	/// Fillers are placed only after the other parts have had their turn.
	/// </summary>
	private void MarkPotentialFillers()
	{
		// The average is over two values per part, its payload and its half-gap outline bound
		// area, so bulky outlines raise it.
		List<double> list = (from a in GoodParts
			where a.Quantity.Allowed > 0
			from p in new double[2]
			{
				a.Payload,
				a.Data.NOutline.HalfBridgeOutline.Bound.Area
			}
			select p).ToList();
		if (list.Count == 0)
		{
			return;
		}

		double avg = list.Average();
		foreach (NestPart goodPart in GoodParts)
		{
			// The threshold scales with 1/required but not below 0.1, e.g. average 1000 and 4
			// required gives 250; 20 required gives 100. A required count of 0 makes the threshold
			// infinite, so such parts are always fillers.
			goodPart.PotentialFiller = goodPart.Payload < avg * Math.Max(0.1, 1.0 / (double)goodPart.Quantity.Required);
		}
	}

	/// <summary>
	/// Any configuration change marks the job modified. Only a change to the individual part
	/// settings refreshes the long-part settings of the good parts.
	/// </summary>
	private void OnConfigChanged(object sender, EProp prop)
	{
		Modified = true;
		if (prop != EProp.NestIndividualPartSetting)
		{
			return;
		}

		LayoutSettings scratch = Config.Settings.Layout;
		foreach (NestPart goodPart in GoodParts)
		{
			if ((uint)goodPart.State >= 255u)
			{
				goodPart.Data?.RefreshLongPartSetting(scratch);
			}
		}
	}

	private void OnPatternsChanged(object sender, AListEventArgs e)
	{
		// The pattern is read at the event index for removals too, so its Qty and elements are
		// still available for subtracting.
		NestPattern nestPattern = mPatterns[e.Index];
		if (e.Action == AListAction.Insert)
		{
			nestPattern.mUID = ++mNextUID;
		}

		// Insertion adds the pattern's parts to the nested counts and its sheet's used count, and
		// removal subtracts them, keeping counts in step with the list.
		MergePattern(nestPattern, (e.Action == AListAction.Remove) ? (-nestPattern.Qty) : nestPattern.Qty);
		// When the last pattern goes, nested counts are reset to exactly zero.
		if (e.Action == AListAction.Remove && mPatterns.Count == 1)
		{
			foreach (NestPart part in mParts)
			{
				part.Quantity.Nested = 0;
			}
		}

		if (e.Action == AListAction.Remove)
		{
			nestPattern.Removed();
		}

		UpdateLayoutNames();
		Modified = true;
	}

	private void OnPartsChanged(object sender, AListEventArgs e)
	{
		if (e.Action == AListAction.Insert)
		{
			mParts[e.Index].mUID = ++mNextUID;
			mParts[e.Index].Owner = this;
		}

		Modified = true;
	}

	private void OnSheetsChanged(object sender, AListEventArgs e)
	{
		if (e.Action == AListAction.Insert)
		{
			mSheets[e.Index].UID = ++mNextUID;
		}

		Modified = true;
	}

	/// <summary>
	/// Adds qty copies of the pattern to the counts; a negative qty removes them. Example: qty 3
	/// with an insert of Qty 4 adds 12 to that part.
	/// </summary>
	internal void MergePattern(NestPattern np, int qty)
	{
		foreach (NestInsert element in np.Elements)
		{
			element.Part.Quantity.Nested += qty * element.Qty;
		}

		np.Sheet.Used += qty;
	}

	/// <summary>
	/// Draws the pattern's sheet frame and every placed part into a pixel map and dumps it to a
	/// file.
	/// </summary>
	public void Dump(NestPattern np, string path)
	{
		List<Pline> list = np.Sheet.GetPlinesForFillerAlgo(np.Notes.StartRect, Bridge, Config);
		double minSize = Math.Min(Smallest.X, Smallest.Y);
		foreach (NestInsert element in np.Elements)
		{
			List<Pline> plines = element.Part.GetRotatedPlines(element.Angle, iTooling: true, NestInHoles, minSize).ToList();
			foreach (Vector2 pt in element.Pts)
			{
				list.AddRange(plines.Select((Pline a) => a.Clone().Move(pt)));
			}
		}

		new PixelMap(list, Bridge / 2.0, Config.ReqSpaceAroundAppPath / 2.0, true, 2).Dump(path);
	}

	/// <summary>
	/// Fills the free space of the pattern one part at a time on a pixel map of the sheet: each
	/// part that may still go on offers the first free spot of each rotation, the best of all
	/// (FillerInsert.IsBetterThan, scored by payload less the free space lost when checkOct) is
	/// placed, and this repeats until nothing fits or maxParts (0 = no limit) are placed. The
	/// search runs in each of rects, each one it places parts in taken out of rects, else in the
	/// packed area (fillOnlyInPackedArea) or the whole start rectangle. On the last sheet only
	/// required quantities are placed, otherwise up to the allowed ones. Returns true when a part
	/// was placed.
	/// </summary>
	private bool PackFiller(NestPattern pattern, bool lastSheet, int maxParts, bool checkOct, bool fillOnlyInPackedArea, List<Bound2> rects, bool iIsFirstPack)
	{
		WorkNotes notes = pattern.Notes;
		// With fillOnlyInPackedArea, filling stays inside the bound of what is already placed; an
		// empty pattern uses the whole start rectangle.
		Bound2 limit = (fillOnlyInPackedArea && pattern.Elements.Any()) ? pattern.PayloadBound : notes.StartRect;
		double smallest = Math.Min(Smallest.X, Smallest.Y);
		// A map of one smallest-part rectangle, reduced to the coarse mini resolution.
		// ComputeOctDecrement uses it to count free smallest-part slots that a placement would
		// block.
		PixelMap octMini = (checkOct && Smallest.X < double.MaxValue && Smallest.Y < double.MaxValue)
			? new PixelMap(new[] { Pline.MakeRectangle(0, 0, Smallest.X, Smallest.Y) }, Bridge / 2.0, Config.ReqSpaceAroundAppPath / 2.0, false, 2).Mini
			: null;
		int placed = 0;
		// A copy is iterated because rectangles that receive parts are removed from the caller's
		// list inside the loop.
		foreach (Bound2 rect in rects?.ToList() ?? new List<Bound2> { limit })
		{
			int placedBefore = placed;
			List<Pline> plines = pattern.Sheet.GetPlinesForFillerAlgo(rect, Bridge, Config);
			foreach (NestInsert element in pattern.Elements)
			{
				List<Pline> shapes = element.Part.GetRotatedPlines(element.Angle, iTooling: true, NestInHoles, smallest).ToList();
				// The map is filled even-odd: a part outside the rectangle, already blocked by the frame around it,
				// would be freed again, so only the parts that meet the rectangle are drawn.
				foreach (Vector2 pt in element.Pts)
				{
					plines.AddRange(shapes.Select((Pline a) => a.Clone().Move(pt)).Where((Pline a) => a.Bound.Intersects(rect)));
				}
			}

			// Half the gap and half the required clearance are applied to the drawn shapes, so two
			// parts meeting on the map keep the full gap between them.
			PixelMap sheetMap = new PixelMap(plines, Bridge / 2.0, Config.ReqSpaceAroundAppPath / 2.0, true, 2);
			while (maxParts == 0 || placed < maxParts)
			{
				FillerInsert best = null;
				foreach (NestPart part in mSorted)
				{
					// Only the quantity left in the notes limits placement: required quantities on
					// the last sheet, allowed ones otherwise.
					PartQty qty = notes.Remain[part.Index];
					if ((lastSheet ? qty.Required : qty.Allowed) <= 0 || !pattern.CanInsert(part))
					{
						continue;
					}

					List<FillerInsert> fis = new List<FillerInsert>();
					// The bevel limit applies only when the pattern has a secondary bound and the
					// part has bevel contours.
					GetPossibleInserts(pattern, sheetMap, part, fis, StartCorner, pattern.SecBound, !pattern.SecBound.IsEmpty && part.HasBevelContours);
					foreach (FillerInsert fi in fis)
					{
						if (octMini != null && sheetMap.Mini != null)
						{
							fi.OctDecrement = ComputeOctDecrement(sheetMap.Mini, octMini, fi);
						}

						// The score is part payload less the lost free space. Example: payload 500
						// with 192 pixels of slots lost scores 308.
						fi.Product = part.Payload - fi.OctDecrement;
						if (best == null || fi.IsBetterThan(best, StartCorner))
						{
							best = fi;
						}
					}
				}

				if (best == null)
				{
					break;
				}

				pattern.AddParts(best.Insert);
				// The placed part is merged into the sheet map so that later candidates see it as
				// occupied.
				sheetMap.Merge(best.Map, best.Pt.X, best.Pt.Y);
				placed++;
				Progress();
			}

			FlushPartsPixMapIters();
			// A rectangle that received parts is taken out of the caller's list, so progressive
			// filling does not fill it again.
			if (placed > placedBefore)
			{
				rects?.Remove(rect);
			}
		}

		return placed > 0;
	}

	/// <summary>
	/// Collects the first free point of each pixel-map iterator of the part. The iterators run in
	/// parallel, so additions to fis are locked. Returns true when any iterator found a point.
	/// </summary>
	private bool GetPossibleInserts(NestPattern pattern, PixelMap sheetMap, NestPart part, List<FillerInsert> fis, ECorner startCorner, Bound2 bevelMachiningBound, bool iHasBevelMacBound, bool yFirstAlso = false)
	{
		bool iAdded = false;
		Parallel.ForEach(part.GetPixMapIterators(sheetMap, pattern.Sheet.Grain, startCorner, bevelMachiningBound, iHasBevelMacBound, yFirstAlso), delegate(PixmapIter iter)
		{
			foreach (NPoint2 pt in iter.Pts)
			{
				if (fis != null)
				{
					lock (fis)
					{
						fis.Add(new FillerInsert(pattern, part, pt, iter.Map));
					}
				}

				// Every iterator sets the flag to true and none resets it, so concurrent writes
				// agree.
				iAdded = true;
				break;
			}
		});
		return iAdded;
	}

	/// <summary>
	/// Counts how many smallest-part positions on the coarse sheet map are free before the insert
	/// and blocked after it. Each counts 64, one coarse cell standing for 8×8 pixels. Example: 3
	/// lost slots give 192.
	/// </summary>
	private static int ComputeOctDecrement(PixelMap sheetMini, PixelMap octMini, FillerInsert insert)
	{
		PixelMap mini = insert.Map.Mini;
		if (mini == null)
		{
			// Without a coarse map the whole pixel area of the insert is the penalty.
			return insert.Map.Size.X * insert.Map.Size.Y;
		}

		// Converts the pixel position to the coarse map, which is eight times smaller in each
		// direction.
		int x = insert.Pt.X / 8;
		int y = insert.Pt.Y / 8;
		// The window covers every position where a smallest-part rectangle could overlap the
		// insert, clipped so that the rectangle stays on the sheet.
		int xFrom = Math.Max(x - octMini.Size.X + 1, 0);
		int xTo = Math.Min(x + mini.Size.X, sheetMini.Size.X - octMini.Size.X);
		int yFrom = Math.Max(y - octMini.Size.Y + 1, 0);
		int yTo = Math.Min(y + mini.Size.Y, sheetMini.Size.Y - octMini.Size.Y);
		int count = 0;
		PixelMap pixelMap = sheetMini.Clone();
		pixelMap.Merge(mini, x, y);
		for (int i = yFrom; i < yTo; i++)
		{
			for (int j = xFrom; j < xTo; j++)
			{
				if (sheetMini.IsClear(octMini, j, i) && !pixelMap.IsClear(octMini, j, i))
				{
					count += 64;
				}
			}
		}

		return count;
	}

	/// <summary>
	/// Loads the optional hook assembly from the application folder. It needs a NestingHook.Layout
	/// type with a (double, double) constructor and a public Weight method. Missing pieces are
	/// reported and leave the statics null.
	/// </summary>
	private static void LoadNestingHook()
	{
		string localFile = BA.GetLocalFile("NestingHook.dll");
		if (!File.Exists(localFile))
		{
			return;
		}

		try
		{
			Assembly assembly = Assembly.LoadFrom(localFile);
			Type type = assembly.GetType("NestingHook.Layout");
			if (type != null)
			{
				_hookConstructor = type.GetConstructor(new Type[2]
				{
					typeof(double),
					typeof(double)
				});
				if (_hookConstructor != null)
				{
					_hookMethod = type.GetMethod("Weight", BindingFlags.Instance | BindingFlags.Public);
					if (_hookMethod == null)
					{
						FX.Out(EOut.Info, "Weight function not found on NestingHook.Layout class");
					}
				}
				else
				{
					FX.Out(EOut.Info, "Required constructor not found on NestingHook.dll");
				}
			}
			else
			{
				FX.Out(EOut.Info, "NestingHook.Layout type not found in NestingHook.dll");
			}
		}
		catch (Exception ex)
		{
			FX.Out(EOut.Error, "Failed to load nesting hook. " + ex.Message);
		}
	}

	/// <summary>
	/// Estimates the payload of a grid of cells in an area. Units cost their biased payload, and
	/// spare strips count as guessFactor times their area when wider than the smallest part. The
	/// result is halved when the angle is penalized for the slat direction.
	/// </summary>
	private double GuessPayload(Size2 area, NestCell cell, NestCell.ColsRows ccr, double guessFactor)
	{
		int units = ccr.Cols * ccr.Rows * cell.UnitCount;
		// Mask bit 1 adds one unit per row (an extra column), and bit 2 adds one unit per column
		// (an extra row).
		if ((ccr.Mask & 1) != 0)
		{
			units += ccr.Rows;
		}

		if ((ccr.Mask & 2) != 0)
		{
			units += ccr.Cols;
		}

		double payload = (double)units * cell.Owner.BiasedPayload;
		Size2 size = cell.GetSize(ccr);
		Size2 smallest = Smallest;
		double spareX = area.X - size.X;
		double spareY = area.Y - size.Y;
		// Example: area 1000×500, grid 800×400, smallest 50×50, factor 0.5. The corner gives
		// 200×100×0.5 = 10000, the right strip 200×400×0.5 = 40000, and the top strip 100×800×0.5
		// = 40000.
		if (spareX > smallest.X && spareY > smallest.Y)
		{
			payload += spareX * spareY * guessFactor;
		}

		if (spareX > smallest.X)
		{
			payload += spareX * size.Y * guessFactor;
		}

		if (spareY > smallest.Y)
		{
			payload += spareY * size.X * guessFactor;
		}

		if (cell.Owner.PenalizeForThisAngle(cell.Units[0].Angle, SlatsAlongX))
		{
			payload *= 0.5;
		}

		return payload;
	}

	/// <summary>
	/// Prepares parts for nesting: assigns UIDs and indices, relocates missing files, optionally
	/// prepares tooling and precomputes nest data. It then recounts sheet usage from the existing
	/// patterns and snapshots the good parts into mSorted.
	/// </summary>
	public void LoadParts(bool doTooling = false)
	{
		// Layers are ignored while parts load; the previous setting is restored when the block
		// ends.
		using (new PropMemo(FX.IO, "IgnoreLayers", true))
		{
			for (int i = 0; i < mParts.Count; i++)
			{
				NestPart nestPart = mParts[i];
				if (nestPart.mUID == 0)
				{
					nestPart.mUID = ++mNextUID;
				}

				nestPart.Index = i;
				nestPart.Owner = this;
				if (nestPart.State == NestPart.EStatus.FileNotFound)
				{
					// A relative path that cannot be found is retried as the same file name beside
					// the job file.
					if (!Path.IsPathRooted(nestPart.Filename) && !mFilename.IsBlank())
					{
						string besideJob = Path.Combine(Path.GetDirectoryName(mFilename), Path.GetFileName(nestPart.Filename));
						if (besideJob.IsFile())
						{
							nestPart.Filename = besideJob;
							nestPart.ReevaluateState();
						}
					}
					else if (nestPart.Filename.IsRepoFile())
					{
						nestPart.ReevaluateState();
					}
				}

				if (doTooling)
				{
					nestPart.PrepTooling();
				}
			}

			// 75 caps the smallest cell size when every cell is larger or there are no good parts.
			_small = 75.0;
			foreach (NestCell item in GoodParts.SelectMany((NestPart a) => a.Data.Cells))
			{
				_small = Math.Min(_small, Math.Min(item.XBound, item.YBound));
			}

			PrecomputeNestData(mParts);
			// Used counts are rebuilt from the patterns rather than trusted, so loaded or edited
			// jobs start consistent.
			foreach (NestSheet sheet in mSheets)
			{
				sheet.Used = 0;
			}

			foreach (NestPattern pattern in mPatterns)
			{
				pattern.Sheet.Used += pattern.Qty;
			}

			mSorted = GoodParts.ToList();
			foreach (NestSheet sheet in mSheets)
			{
				if (sheet.UID == 0)
				{
					sheet.UID = ++mNextUID;
				}
			}
		}
	}

	/// <summary>
	/// Prep runs per part, in parallel unless single-threaded nesting is set. The pixel maps are
	/// then prepared one part at a time.
	/// </summary>
	internal static void PrecomputeNestData(IList<NestPart> parts)
	{
		if (FX.UseSingleThreadInNesting)
		{
			parts.ForEach(delegate(NestPart p)
			{
				p.Prep();
			});
		}
		else
		{
			Parallel.For(0, parts.Count, delegate(int n)
			{
				parts[n].Prep();
			});
		}

		foreach (NestPart part in parts)
		{
			part.PrepPixMaps();
		}
	}

	/// <summary>
	/// Nests a full sheet, or returns null when the sheet has no stock left.
	/// </summary>
	private NestPattern NestOnSheet(NestSheet sheet)
	{
		if (sheet.Remain == 0)
		{
			return null;
		}

		return NestInRect(sheet, sheet.PackingRect(Bridge, Config), lastSheet: false);
	}

	/// <summary>
	/// Returns the best option repeated as often as quantities allow, or null when nothing fits.
	/// </summary>
	private NestPattern NestInRect(NestSheet sheet, Bound2 bound, bool lastSheet, ENestAlgos algo = ENestAlgos.Both)
	{
		List<NestPattern> list = NestInRectOptions(sheet, bound, lastSheet, algo, provideOptions: false, skipFilling: false);
		if (list.IsBlank())
		{
			return null;
		}

		NestPattern nestPattern = list[0];
		nestPattern.SetMaxQty();
		Progress();
		return nestPattern;
	}

	/// <summary>
	/// Produces up to three patterns for one rectangle, best first. Array packing runs a grid of
	/// packing trials in parallel and fills the best ones with PackFiller. A pure pixel fill may be
	/// added when arrays look weak. Returns null when array packing produced nothing.
	/// </summary>
	private List<NestPattern> NestInRectOptions(NestSheet sheet, Bound2 bound, bool lastSheet, ENestAlgos algo, bool provideOptions, bool skipFilling)
	{
		// The trials all start from the same snapshot of part quantities.
		List<PartQty> remain = mParts.Select((NestPart a) => a.Quantity).ToList();
		// Only simple rectangles can take grid packing, so any other sheet shape uses the pixel
		// filler alone.
		if (!sheet.IsSimpleRectangle)
		{
			algo = ENestAlgos.PurePixel;
		}

		List<NestPattern> options = new List<NestPattern>();
		// A pattern that finishes the job beats one that does not. Otherwise higher biased payload
		// wins by 0.001. On equal payload, a shorter used length wins, then a smaller payload
		// bound.
		bool IsNewPatternBetter(NestPattern newPattern, NestPattern oldPattern)
		{
			if (oldPattern == null)
			{
				return true;
			}

			if (oldPattern.WillBeLastPattern != newPattern.WillBeLastPattern)
			{
				if (newPattern.WillBeLastPattern)
				{
					return true;
				}
			}
			else
			{
				if (newPattern.Payload * PackingBias(newPattern.GetMaxQty()) > oldPattern.Payload * PackingBias(oldPattern.GetMaxQty()) + 0.001)
				{
					return true;
				}

				if (newPattern.Payload.EQ(oldPattern.Payload))
				{
					if (newPattern.LengthUsed < oldPattern.LengthUsed - 0.001)
					{
						return true;
					}

					if (newPattern.LengthUsed < oldPattern.LengthUsed + 0.001 && newPattern.PayloadBound.Area < oldPattern.PayloadBound.Area - 0.001)
					{
						return true;
					}
				}
			}

			return false;
		}
		// Inserts at the first place where the new pattern is better, so options stay sorted best
		// first.
		void AddOption(NestPattern newPattern)
		{
			for (int j = 0; j < options.Count; j++)
			{
				if (IsNewPatternBetter(newPattern, options[j]))
				{
					options.Insert(j, newPattern);
					return;
				}
			}

			options.Add(newPattern);
		}
		double maxFillGain = 0.0;
		if (algo.HasFlag(ENestAlgos.Array))
		{
			int typesRequired = remain.Count((PartQty a) => a.Required > 0);
			// Besides single patterns, patterns meant to be repeated are tried: 2 to 5 copies and
			// the factors of required quantities. This happens only off the last sheet and when
			// fewer patterns are wanted or options are requested.
			List<int> repeatCounts = new List<int> { 1 };
			if (!lastSheet && (LessNestPatterns || provideOptions))
			{
				repeatCounts.AddM(2, 3, 4, 5);
				repeatCounts.AddM(remain.Where((PartQty a) => a.Required > 1).SelectMany((PartQty a) => a.Required.Factors()));
			}

			int pass = 0;
			// A second pass with progressive filling runs only when not packing the last sheet and
			// with at least two parts.
			for (int passes = ((!PackingLastSheet && mParts.Count >= 2) ? 2 : 1); pass < passes; pass++)
			{
				List<NestPattern> candidates = new List<NestPattern>();
				double firstPayload = 0.0;
				foreach (int item in (from a in repeatCounts.Distinct()
					orderby a
					select a).ToList())
				{
					List<NestPattern> trialPatterns = new List<NestPattern>();
					// Pass 0 tries packing guesses 0.2 to 0.7 in steps of 0.1. Pass 1 tries 0.5
					// only.
					double packingGuess = ((pass == 0) ? 0.2 : 0.5);
					while (packingGuess <= ((pass == 0) ? 0.71 : 0.51))
					{
						for (int j = 0; j < typesRequired && j < 2; j++)
						{
							int i;
							for (i = 0; i < 4; i++)
							{
								if (!lastSheet && i == 0)
								{
									continue;
								}

								// i is how many of the biggest part types are placed first, with 3
								// meaning all types, and j how many biggest are skipped. Skipping
								// needs i above j, and 0 first is tried only on the last sheet.
								if (j > 0 && j >= i)
								{
									continue;
								}

								if (i > typesRequired)
								{
									break;
								}

								for (int k = 0; k < 2; k++)
								{
									// Each combination is tried twice: with plain remnant
									// splitting and with the split chosen by trial packing.
									int biggestFirst = ((i == 3) ? typesRequired : i);
									WorkNotes data = new WorkNotes(bound, remain, item)
									{
										PackingGuess = packingGuess,
										NBiggestFirst = biggestFirst,
										NBigToSkip = j,
										ChooseRemnantRectSmart = (k == 1),
										ProgressiveFilling = (pass == 1)
									};
									NestPattern pattern = new NestPattern(this, sheet, data);
									trialPatterns.Add(pattern);
								}
							}
						}

						packingGuess += 0.1;
					}

					if (trialPatterns.Count <= 0)
					{
						continue;
					}

					if (FX.UseSingleThreadInNesting)
					{
						trialPatterns.ForEach(delegate(NestPattern p)
						{
							p.DoPack();
						});
					}
					else
					{
						Parallel.For(0, trialPatterns.Count, delegate(int n)
						{
							trialPatterns[n].DoPack();
						});
					}

					candidates.AddRange(trialPatterns);
					double bestPayload = trialPatterns.Select((NestPattern a) => a.Payload).Max();
					// The repeat counts ascend, and the search stops once the best payload for a
					// count drops below 80% of the first count's.
					if (firstPayload == 0.0)
					{
						firstPayload = bestPayload;
					}
					else if (bestPayload < firstPayload * 0.8)
					{
						break;
					}
				}

				if (candidates.Count == 0)
				{
					return null;
				}

				// The last sheet keeps the best by biased payload. Other sheets also keep the best
				// by ultra-biased payload, or with options the three best distinct biased
				// payloads.
				NestPattern[] chosen = (lastSheet ? new NestPattern[1]
				{
					candidates.MaxBy((NestPattern a) => a.BiasedPayload)
				} : new NestPattern[2]
				{
					candidates.MaxBy((NestPattern a) => a.BiasedPayload),
					candidates.MaxBy((NestPattern a) => a.UltraBiasedPayload)
				});
				if (!lastSheet && provideOptions)
				{
					List<NestPattern> distinct = new List<NestPattern>();
					foreach (NestPattern np in candidates)
					{
						if (!distinct.Any((NestPattern a) => a.BiasedPayload.EQ(np.BiasedPayload)))
						{
							distinct.Add(np);
						}
					}

					chosen = distinct.OrderByDescending((NestPattern a) => a.BiasedPayload).Take(3).ToArray();
				}

				bool? filled = null;
				foreach (NestPattern nestPattern in chosen.Distinct())
				{
					if (nestPattern.Elements.Count == 0)
					{
						continue;
					}

					double payload = nestPattern.Payload;
					// Filling is skipped for huge single-part patterns of 1000 or more parts. The
					// first-pack flag is set only for the first filled pattern of pass 0 off the
					// last sheet.
					if (!skipFilling && (nestPattern.PartsOnSheet < 1000 || mParts.Count > 1) && PackFiller(nestPattern, lastSheet, 0, checkOct: true, fillOnlyInPackedArea: false, null, !filled.HasValue && pass == 0 && !lastSheet))
					{
						filled = true;
					}

					// Compaction is done only with a gap of at least 1, a bottom-left start corner
					// and no bevel contours.
					if (Bridge >= 1f && StartCorner == ECorner.BottomLeft && !nestPattern.HasBevelContours)
					{
						new LayoutCompactor(nestPattern).Do(mSorted);
					}

					// maxFillGain is the largest gain from filling, e.g. 1.3 when filling raised payload
					// by 30%; gains above 1.2 also call for a pure pixel attempt below.
					maxFillGain = Math.Max(maxFillGain, nestPattern.Payload / payload);
					AddOption(nestPattern);
				}

				if (options.Count == 0)
				{
					return null;
				}

				// If no chosen pattern gained parts from filling, the progressive-filling pass is
				// not run.
				if (!filled.GetValueOrDefault())
				{
					break;
				}
			}
		}

		NestPattern best = ((options.Count > 0) ? options[0] : null);
		// The pure pixel fill runs when asked for alone, or when filling gained over 20%. It also
		// runs for fewer than 20 parts, more than 5 part types, holes above 20% of payload, or
		// with the experimental hook.
		if (algo.HasFlag(ENestAlgos.PurePixel) && !skipFilling && (algo == ENestAlgos.PurePixel || maxFillGain > 1.2 || (best?.PartsOnSheet ?? remain.Where((PartQty a) => a.Required > 0).Sum((PartQty a) => a.Required)) < 20 || (best?.PartVariety ?? 0) > 5 || (best != null && best.HolesArea / best.Payload > 0.2) || Experimental.NestingHook))
		{
			NestPattern pixelPattern = new NestPattern(this, sheet, new WorkNotes(bound, remain)
			{
				PureFiller = true
			});
			// The pixel fill is capped at the parts count of the best array pattern, or at the
			// total required when there is none.
			PackFiller(pixelPattern, lastSheet, best?.PartsOnSheet ?? remain.Where((PartQty a) => a.Required > 0).Sum((PartQty a) => a.Required), checkOct: true, fillOnlyInPackedArea: false, null, iIsFirstPack: false);
			if (pixelPattern.Elements.Any())
			{
				// With the hook enabled, the pixel pattern becomes the only option.
				if (Experimental.NestingHook)
				{
					options.Clear();
					options.Add(pixelPattern);
				}
				else
				{
					AddOption(pixelPattern);
				}
			}
		}

		return options.Take(3).ToList();
	}

	internal void Progress()
	{
		if (!BA.ParallelTest)
		{
			Console.Write('.');
		}
	}

	/// <summary>
	/// Repacks the last pattern into a smaller rectangle, bisecting first the X extent and then the
	/// Y extent. The tighter pattern is kept when it holds at least as many parts and as much area;
	/// PickBetterOf chooses between the results.
	/// </summary>
	private void RepackLastSheet()
	{
		if (!BA.ParallelTest)
		{
			Console.Write('+');
		}

		// A pattern repeated on several sheets is left alone.
		if (mPatterns[mPatterns.Count - 1].Qty > 1)
		{
			return;
		}

		// Single-copy patterns are kept when optional quantities remain, or when required parts
		// remain but no sheet has stock.
		if (mPatterns[mPatterns.Count - 1].Notes.Repeat == 1 && (mPatterns.Count == 0 || GoodParts.Any((NestPart a) => a.Quantity.Complete && !a.Quantity.Finished) || (GoodParts.Any((NestPart a) => !a.Quantity.Complete) && Sheets.All((NestSheet a) => a.Remain == 0))))
		{
			return;
		}
		// The pattern leaves the list before repacking, so its parts count as unplaced for the
		// trials.
		NestPattern nestPattern = mPatterns.RemoveLast();
		PrepareForNext();
		NestSheet sheet = nestPattern.Sheet;
		int partsOnSheet = nestPattern.PartsOnSheet;
		bool hasBevelContours = nestPattern.HasBevelContours;
		double areaToBeat = nestPattern.PartArea - 0.001;
		Bound2 packingRect = sheet.PackingRect(Bridge, Config);
		NestPattern shrunkInX = null;
		NestPattern shrunkInY = null;
		// Whether the packing area is at least as wide as it is high; it decides the step counts
		// and ties in PickBetterOf.
		bool wide = packingRect.Width > packingRect.Height - 1E-06;
		try
		{
			PackingLastSheet = true;
			double xHigh = packingRect.XMax;
			// The lower X bound is at least the smallest part width, and at least the width the
			// part area needs at full height.
			double xLow = Math.Max(packingRect.XMin + Smallest.X, (double)nestPattern.PartArea / packingRect.Height);
			int steps = ((!wide) ? 5 : 12);
			if (wide)
			{
				// For wide sheets, a pixel fill that holds everything sets the upper X bound. The
				// search then narrows to the last 20% with 5 steps.
				NestPattern pixelTry = ((partsOnSheet < 1000) ? NestInRect(sheet, packingRect, lastSheet: true, ENestAlgos.PurePixel) : null);
				if (pixelTry != null && pixelTry.PartsOnSheet >= partsOnSheet && pixelTry.PartArea > areaToBeat)
				{
					if (pixelTry.PayloadBound.XMax < nestPattern.PayloadBound.XMax - 0.001)
					{
						shrunkInX = pixelTry;
					}

					xHigh = pixelTry.PayloadBound.XMax;
					xLow = Math.Max(xLow, xHigh * 0.8);
					steps = 5;
				}
			}

			// Bisection on the width: a trial that fits lowers the upper bound to its actual used
			// extent, and a failure raises the lower bound. Example: bounds 1000 and 400 give a
			// first trial at 700.
			for (int i = 0; i < steps; i++)
			{
				double xMid = (xHigh + xLow) / 2.0;
				Bound2 bnd = new Bound2(packingRect.XMin, packingRect.YMin, xMid, packingRect.YMax);
				// For a right-hand start corner the trial rectangle is anchored to the right edge,
				// unless bevel parts are present.
				if (!StartCorner.OnLeftEdge() && !hasBevelContours)
				{
					bnd = bnd.Translated(packingRect.Width - bnd.Width, 0.0);
				}

				NestPattern xTry = NestInRect(sheet, bnd, lastSheet: true, ENestAlgos.Array);
				if (xTry != null && xTry.PartsOnSheet >= partsOnSheet && xTry.PartArea > areaToBeat)
				{
					shrunkInX = xTry;
					xHigh = ((!StartCorner.OnLeftEdge() && !hasBevelContours) ? (packingRect.XMax - xTry.PayloadBound.XMin) : xTry.PayloadBound.XMax);
					// When the fitted extent falls below the lower bound, the lower bound is
					// halved and two more steps are allowed.
					if (xHigh < xLow)
					{
						xLow = xHigh * 0.5;
						steps += 2;
					}
				}
				else
				{
					xLow = xMid;
				}
			}

			double yHigh = packingRect.YMax;
			// The Y search uses both packers and 12 steps on tall areas, 5 on wide ones.
			double yLow = packingRect.YMin + Smallest.Y;
			steps = ((!wide) ? 12 : 5);
			for (int j = 0; j < steps; j++)
			{
				double yMid = (yHigh + yLow) / 2.0;
				Bound2 bnd2 = new Bound2(packingRect.XMin, packingRect.YMin, packingRect.XMax, yMid);
				if (!StartCorner.OnBottomEdge() && !hasBevelContours)
				{
					bnd2 = bnd2.Translated(0.0, packingRect.Height - bnd2.Height);
				}

				NestPattern yTry = NestInRect(sheet, bnd2, lastSheet: true);
				if (yTry != null && yTry.PartsOnSheet >= partsOnSheet && yTry.PartArea > areaToBeat)
				{
					shrunkInY = yTry;
					yHigh = yMid;
				}
				else
				{
					yLow = yMid;
				}
			}
		}
		finally
		{
			// Reset in finally so that a failed trial does not leave later nesting in last-sheet
			// mode.
			PackingLastSheet = false;
		}
		float remW = Config.Settings.Layout.Skeleton.MinRemnantSheetWidth;
		// Chooses which of two patterns to add by the remnant each leaves: the free length along
		// the direction it was shrunk in.
		void PickBetterOf(NestPattern p1, bool p1AlongX, NestPattern p2, bool p2AlongX, bool iBothNew)
		{
			// Example: a pattern shrunk along X on a 3000-wide area with a payload width of 2200
			// leaves a remnant of 800.
			float remnant1 = ((!p1AlongX) ? (packingRect.Height - p1.PayloadBound.Height) : (packingRect.Width - p1.PayloadBound.Width));
			float remnant2 = ((!p2AlongX) ? (packingRect.Height - p2.PayloadBound.Height) : (packingRect.Width - p2.PayloadBound.Width));
			// If the candidate uses the same bound as the original, the original is kept.
			if (!iBothNew && p1.PayloadBound.EQ(p2.PayloadBound))
			{
				mPatterns.Add(p1);
			}
			else if (remnant1 < remW - 1E-06 && remnant2 < remW - 1E-06)
			{
				// When neither leaves a usable remnant, the original is kept, or between two new
				// ones the one cut along the longer side.
				mPatterns.Add(iBothNew ? (wide ? p1 : p2) : p1);
			}
			else if (Config.Settings.Layout.Skeleton.PreferRemSheetAlongLongDim & (remnant1.EQ(remnant2) || (remnant1 > remW - 1E-06 && remnant2 > remW - 1E-06)))
			{
				// With the long-side preference, remnants are compared by strip area, and the
				// cross-direction strip must be 1.5 times larger to win. Example: 3000×1500, X
				// remnant 800 against Y remnant 500: 3000×500 = 1.5M does not exceed 1.5×1500×800
				// = 1.8M, so the X-cut pattern is kept.
				if (wide)
				{
					if (p1AlongX & p2AlongX)
					{
						mPatterns.Add(((double)remnant1 > (double)remnant2 - 1E-06) ? p1 : p2);
					}
					else if (p1AlongX)
					{
						mPatterns.Add((packingRect.Width * (double)remnant2 > 1.5 * packingRect.Height * (double)remnant1) ? p2 : p1);
					}
					else
					{
						mPatterns.Add((packingRect.Width * (double)remnant1 > 1.5 * packingRect.Height * (double)remnant2) ? p1 : p2);
					}
				}
				else if (!p1AlongX && !p2AlongX)
				{
					mPatterns.Add(((double)remnant1 > (double)remnant2 - 1E-06) ? p1 : p2);
				}
				else if (!p1AlongX)
				{
					mPatterns.Add((packingRect.Height * remnant2 > 1.5 * packingRect.Width * remnant1) ? p2 : p1);
				}
				else
				{
					mPatterns.Add((packingRect.Height * remnant1 > 1.5 * packingRect.Width * remnant2) ? p1 : p2);
				}
			}
			else
			{
				// Without the preference, when both remnants are usable or equal the larger strip
				// area wins, with ties to p1. Otherwise the longer remnant wins.
				mPatterns.Add(((remnant1.EQ(remnant2) || (remnant1 > remW - 1E-06 && remnant2 > remW - 1E-06)) ? (((p1AlongX ? packingRect.Height : packingRect.Width) * (double)remnant1 < (double)((p2AlongX ? packingRect.Height : packingRect.Width) * remnant2) - 1E-06) ? p2 : p1) : (remnant1 > remnant2 ? p1 : p2)));
			}
		}
		// The original goes back when neither search improved it. A single improvement along the
		// area's long side is taken directly.
		if (shrunkInX == null && shrunkInY == null)
		{
			mPatterns.Add(nestPattern);
		}
		else if (shrunkInY == null)
		{
			if (wide)
			{
				mPatterns.Add(shrunkInX);
			}
			else
			{
				PickBetterOf(nestPattern, wide, shrunkInX, p2AlongX: true, iBothNew: false);
			}
		}
		else if (shrunkInX == null)
		{
			if (!wide)
			{
				mPatterns.Add(shrunkInY);
			}
			else
			{
				PickBetterOf(nestPattern, wide, shrunkInY, p2AlongX: false, iBothNew: false);
			}
		}
		else
		{
			PickBetterOf(shrunkInX, p1AlongX: true, shrunkInY, p2AlongX: false, iBothNew: true);
		}
	}

	/// <summary>
	/// Renests the last sheet with a growing extra gap between parts while all of its parts and
	/// their area still fit, keeping the widest spacing that worked.
	/// </summary>
	private void SpreadoutLastSheet()
	{
		if (!BA.ParallelTest)
		{
			Console.Write('+');
		}

		// Not done when optional quantities remain, or when required parts are left with no sheet
		// stock.
		if (mPatterns.Count == 0 || GoodParts.Any((NestPart a) => a.Quantity.Complete && !a.Quantity.Finished) || (GoodParts.Any((NestPart a) => !a.Quantity.Complete) && Sheets.All((NestSheet a) => a.Remain == 0)))
		{
			return;
		}

		NestPattern nestPattern = mPatterns.RemoveLast();
		NestSheet sheet = nestPattern.Sheet;
		int partsOnSheet = nestPattern.PartsOnSheet;
		double partArea = nestPattern.PartArea;
		List<NestPart> npOnSheet = nestPattern.PartsPlaced.ToList();
		List<NestPart> oldSorted = mSorted;
		Bound2 packingRect = sheet.PackingRect(Bridge, Config);
		NestPattern spread = null;
		float bridge = Bridge;
		NestPart.ERotationConstraints[] oldRots = npOnSheet.Select((NestPart a) => a.Rotate).ToArray();
		try
		{
			// Only the parts already on this sheet may be placed during the trials.
			mSorted = mSorted.Where((NestPart a) => npOnSheet.Contains(a)).ToList();
			PackingLastSheet = true;
			// The extra gap doubles: 1, 2, 4, 8, 16, 32, 64.
			for (int extraGap = 1; extraGap < 65; extraGap += extraGap)
			{
				TempBridge = bridge + (float)extraGap;
				foreach (NestPart item in npOnSheet)
				{
					// From an extra gap of 4, freely rotating parts are limited to 90-degree
					// steps, and above 4 only array packing is tried.
					if (extraGap == 4 && item.Rotate == NestPart.ERotationConstraints.Free)
					{
						item.Rotate = NestPart.ERotationConstraints.D90;
					}
				}

				PrecomputeNestData(npOnSheet);
				// The bridge changed, so the parts' nest data is rebuilt before each trial.
				NestPattern candidate = NestInRect(sheet, packingRect, lastSheet: false, (extraGap > 4) ? ENestAlgos.Array : ENestAlgos.Both);
				// The first trial that loses a part or any area ends the search; the previous one
				// stands.
				if (candidate == null || candidate.PartsOnSheet < partsOnSheet || !(candidate.PartArea >= partArea - 1E-06))
				{
					break;
				}

				spread = candidate;
			}
		}
		finally
		{
			// Rotation limits, the bridge, the last-sheet flag and the sorted list are restored
			// even if a trial throws.
			for (int i = 0; i < npOnSheet.Count; i++)
			{
				npOnSheet[i].Rotate = oldRots[i];
			}

			TempBridge = -1f;
			PackingLastSheet = false;
			mSorted = oldSorted;
		}

		mPatterns.Add(spread ?? nestPattern);
	}

	public double Small => _small;

	private Size2 Smallest => _smallest;

	/// <summary>
	/// After inserts fill a corner of rect, splits the rest into a right strip and a top strip and
	/// queues the ones wider than the smallest part side. The larger spare direction gets the
	/// full-length strip.
	/// </summary>
	private void AddRemnantRectangles(NestPattern pattern, NestInsert[] nis, Bound2 rect, bool clInserts)
	{
		double minRemWidth = Math.Min(Smallest.X, Smallest.Y);
		Bound2 bound = new Bound2(nis.Select((NestInsert a) => a.GetBound()));
		Size2 size = bound.Size;
		// Commonline inserts need the extra clearance on both sides, added to the used size.
		if (clInserts)
		{
			size.X += mCLExtra * 2f;
			size.Y += mCLExtra * 2f;
		}

		// Any offset of the inserts from the rectangle corner counts as used space.
		if (!rect.XMin.EQ(bound.XMin))
		{
			size.X += Math.Abs(bound.XMin - rect.XMin);
		}

		if (!rect.YMin.EQ(bound.YMin))
		{
			size.Y += Math.Abs(bound.YMin - rect.YMin);
		}

		double spareX = rect.Width - size.X;
		double spareY = rect.Height - size.Y;
		WorkNotes notes = pattern.Notes;
		// Example: rect 1000×500 with 600×300 used gives spareX 400 > spareY 200, so the right
		// strip spans the full height and the top strip only the used 600 width.
		if (spareX > spareY)
		{
			Bound2 remRight = new Bound2((double)rect.XMin + size.X, rect.YMin, rect.XMax, rect.YMax);
			Bound2 remTop = new Bound2(rect.XMin, (double)rect.YMin + size.Y, (double)rect.XMin + size.X, rect.YMax);
			if (pattern.SecBound.IsEmpty)
			{
				AdjustingForStartCorner(nis, ref remRight, ref remTop);
			}

			// The narrower top strip is queued first, so PackBiggestNFirst fills it before the
			// full-height strip.
			if (spareY > minRemWidth)
			{
				notes.Rects.Add(remTop);
			}

			if (spareX > minRemWidth)
			{
				notes.Rects.Add(remRight);
			}

			return;
		}

		// Otherwise the top strip spans the full width and the right strip only the used height.
		Bound2 remTop2 = new Bound2(rect.XMin, (double)rect.YMin + size.Y, rect.XMax, rect.YMax);
		Bound2 remRight2 = new Bound2((double)rect.XMin + size.X, rect.YMin, rect.XMax, (double)rect.YMin + size.Y);
		if (pattern.SecBound.IsEmpty)
		{
			AdjustingForStartCorner(nis, ref remRight2, ref remTop2);
		}

		if (spareX > minRemWidth)
		{
			notes.Rects.Add(remRight2);
		}

		if (spareY > minRemWidth)
		{
			notes.Rects.Add(remTop2);
		}
	}

	/// <summary>
	/// Chooses between the two ways of splitting the leftover L shape by trial-packing each strip
	/// with any parts. Only the strips of the richer split that received payload are queued. The
	/// trial inserts are not placed.
	/// </summary>
	private void AddRemnantRectanglesSmart(NestPattern pattern, NestInsert[] nis, Bound2 rect, bool clInserts)
	{
		double minRemWidth = Math.Min(Smallest.X, Smallest.Y);
		Bound2 bound = new Bound2(nis.Select((NestInsert a) => a.GetBound()));
		Size2 size = bound.Size;
		if (clInserts)
		{
			size.X += mCLExtra * 2f;
			size.Y += mCLExtra * 2f;
		}

		if (!rect.XMin.EQ(bound.XMin))
		{
			size.X += Math.Abs(bound.XMin - rect.XMin);
		}

		if (!rect.YMin.EQ(bound.YMin))
		{
			size.Y += Math.Abs(bound.YMin - rect.YMin);
		}

		double spareX = rect.Width - size.X;
		double spareY = rect.Height - size.Y;
		WorkNotes notes = pattern.Notes;
		Bound2 remRight = new Bound2((double)rect.XMin + size.X, rect.YMin, rect.XMax, rect.YMax);
		Bound2 remTop = new Bound2(rect.XMin, (double)rect.YMin + size.Y, (double)rect.XMin + size.X, rect.YMax);
		double bPayload = 0.0;
		if (spareX > minRemWidth)
		{
			PackRectangleWithAnyParts(pattern, remRight, out bPayload, out var _);
		}
		double bPayload2 = 0.0;
		if (spareY > minRemWidth)
		{
			PackRectangleWithAnyParts(pattern, remTop, out bPayload2, out var _);
		}
		Bound2 remRight2 = new Bound2(rect.XMin, (double)rect.YMin + size.Y, rect.XMax, rect.YMax);
		Bound2 remTop2 = new Bound2((double)rect.XMin + size.X, rect.YMin, rect.XMax, (double)rect.YMin + size.Y);
		double bPayload3 = 0.0;
		if (spareY > minRemWidth)
		{
			PackRectangleWithAnyParts(pattern, remRight2, out bPayload3, out var _);
		}
		double bPayload4 = 0.0;
		if (spareX > minRemWidth)
		{
			PackRectangleWithAnyParts(pattern, remTop2, out bPayload4, out var _);
		}
		// A tie goes to the split with the full-width top strip.
		if (bPayload + bPayload2 > bPayload3 + bPayload4)
		{
			if (pattern.SecBound.IsEmpty)
			{
				AdjustingForStartCorner(nis, ref remRight, ref remTop);
			}

			if (bPayload > 0.0)
			{
				notes.Rects.Add(remRight);
			}

			if (bPayload2 > 0.0)
			{
				notes.Rects.Add(remTop);
			}

			return;
		}

		if (pattern.SecBound.IsEmpty)
		{
			AdjustingForStartCorner(nis, ref remTop2, ref remRight2);
		}

		if (bPayload3 > 0.0)
		{
			notes.Rects.Add(remRight2);
		}

		if (bPayload4 > 0.0)
		{
			notes.Rects.Add(remTop2);
		}
	}

	/// <summary>
	/// For start corners off the left or bottom edge, moves the inserts to the far side and moves
	/// the remnant rectangles to the near side. Example: rect 0 to 1000 with 600 used on the left:
	/// inserts shift by 400, the right strip becomes 0 to 400 and the top strip 400 to 1000.
	/// </summary>
	private void AdjustingForStartCorner(NestInsert[] nis, ref Bound2 remRight, ref Bound2 remTop)
	{
		float shiftX = 0f;
		float shiftY = 0f;
		// The shift equals the width of the right strip, or the height of the top strip, which
		// puts the inserts against the far edge.
		if (!StartCorner.OnLeftEdge())
		{
			shiftX = remRight.Width;
		}

		if (!StartCorner.OnBottomEdge())
		{
			shiftY = remTop.Height;
		}

		if (!(shiftX > 0f) && !(shiftY > 0f))
		{
			return;
		}

		foreach (NestInsert nestInsert in nis)
		{
			nestInsert.Shift(shiftX, shiftY);
		}
		if (shiftX > 0f)
		{
			// Computed before the top strip moves: it places the right strip at the rectangle's
			// left edge. A top strip that ended where the right strip began moves along with the
			// inserts.
			float rightShiftX = remTop.XMin - remRight.XMin;
			if (remTop.XMax.EQ(remRight.XMin))
			{
				remTop.XMin += shiftX;
				remTop.XMax += shiftX;
			}
			remRight.XMin += rightShiftX;
			remRight.XMax += rightShiftX;
		}
		if (!(shiftY > 0f))
		{
			return;
		}

		// The same move in Y: the top strip goes to the bottom and a right strip that met it moves
		// up with the inserts.
		float topShiftY = remRight.YMin - remTop.YMin;
		if (remRight.YMax.EQ(remTop.YMin))
		{
			remRight.YMin += shiftY;
			remRight.YMax += shiftY;
		}
		remTop.YMin += topShiftY;
		remTop.YMax += topShiftY;
	}

	/// <summary>
	/// Array packing of one pattern. The biggest required parts of the top priority go first, each
	/// into the first free rectangle as a grid of cells. Then every remaining and newly split
	/// rectangle is packed with any parts until none is left.
	/// </summary>
	internal void PackBiggestNFirst(NestPattern pattern)
	{
		WorkNotes data = pattern.Notes;
		List<NestPart> required = mSorted.Where((NestPart a) => a.Quantity.Required > 0).ToList();
		CutMachine machine = Config.Machine;
		Size2 size = pattern.Sheet.Size;
		int biggestFirst = data.NBiggestFirst;
		// Bevel parts on a sheet too large for the machining area are limited to the machine's
		// secondary bound.
		pattern.SecBound = (required.Any((NestPart a) => a.HasBevelContours) ? (machine.WillSheetFitInMachiningBound(size) ? Bound2.Empty : machine.GetSheetMachiningBounds(size).Item2) : Bound2.Empty);
		int topPriority = ((required.Count > 0) ? required[0].EffectivePriority : int.MaxValue);
		// Round 0 places non-filler parts, and round 1 places fillers only when round 0 placed
		// nothing.
		for (int i = 0; i < 2; i++)
		{
			bool anyPlaced = false;
			// Part types before NBigToSkip are skipped, and the loop stops at NBiggestFirst types
			// or at the first lower-priority part.
			for (int j = data.NBigToSkip; j < biggestFirst && j < required.Count; j++)
			{
				NestPart nestPart = required[j];
				if (nestPart.EffectivePriority > topPriority)
				{
					break;
				}

				if (pattern.CanInsert(nestPart) && (i == 1) == nestPart.PotentialFiller)
				{
					// The front rectangle is taken, and put back at the front when the part does
					// not fit, so the next part tries the same rectangle.
					Bound2 rect = data.Rects.RemoveFirst();
					Bound2 bnd = rect;
					if (!pattern.SecBound.IsEmpty && nestPart.HasBevelContours)
					{
						bnd = rect * pattern.SecBound;
					}

					NestInsert[] inserts = PackRectangleWithThisPart(pattern, bnd, nestPart, targetMaxQty: false, out var iBPayload, out var iBCL);
					if (inserts == null)
					{
						data.Rects.Insert(0, rect);
						continue;
					}

					anyPlaced = true;
					pattern.AddParts(inserts);
					if (data.ChooseRemnantRectSmart)
					{
						AddRemnantRectanglesSmart(pattern, inserts, rect, iBCL);
					}
					else
					{
						AddRemnantRectangles(pattern, inserts, rect, iBCL);
					}

					if (pattern.Notes.ProgressiveFilling && data.Rects.Count > 0)
					{
						PackFiller(pattern, lastSheet: false, 0, checkOct: true, fillOnlyInPackedArea: false, data.Rects, iIsFirstPack: false);
					}

					// In the filler round only one part is placed, and placing stops when no free
					// rectangle is left.
					if (i > 0 || data.Rects.Count == 0)
					{
						break;
					}
				}
			}

			if (anyPlaced)
			{
				break;
			}
		}

		// Every rectangle is removed whether or not parts fit it, so the loop ends even when
		// nothing fits.
		while (data.Rects.Count > 0)
		{
			Bound2 rect = data.Rects.RemoveFirst();
			double iBPayload2;
			bool iBCL2;
			NestInsert[] fillerInserts = PackRectangleWithAnyParts(pattern, rect, out iBPayload2, out iBCL2);
			if (fillerInserts != null)
			{
				pattern.AddParts(fillerInserts);
				if (data.ChooseRemnantRectSmart)
				{
					AddRemnantRectanglesSmart(pattern, fillerInserts, rect, iBCL2);
				}
				else
				{
					AddRemnantRectangles(pattern, fillerInserts, rect, iBCL2);
				}

				if (pattern.Notes.ProgressiveFilling && data.Rects.Count > 0)
				{
					PackFiller(pattern, lastSheet: false, 0, checkOct: true, fillOnlyInPackedArea: false, data.Rects, iIsFirstPack: false);
				}
			}
		}
	}

	/// <summary>
	/// Packs rect with the single part that gives the highest guessed payload, in three tiers. The
	/// tiers are non-filler parts still required, then fillers as well, then complete parts with
	/// allowed quantity. The first tier that fits anything decides.
	/// </summary>
	private NestInsert[] PackRectangleWithAnyParts(NestPattern np, Bound2 rect, out double bPayload, out bool cl)
	{
		NestInsert[] best = null;
		bPayload = 0.0;
		cl = false;
		WorkNotes data = np.Notes;
		int unfinished = 0;
		List<NestPart> required = mSorted.Where((NestPart a) => data.Remain[a.Index].Required > 0).ToList();
		int topPriority = ((required.Count > 0) ? required[0].EffectivePriority : int.MaxValue);
		// Tier 0 compares every eligible part, while tiers 1 and 2 take the first part that fits.
		for (int i = 0; i < 3; i++)
		{
			bool found = false;
			foreach (NestPart nestPart in mSorted)
			{
				PartQty partQty = data.Remain[nestPart.Index];
				if (partQty.Finished)
				{
					continue;
				}

				if (i == 0)
				{
					unfinished++;
				}

				// Fillers are left out of tier 0 so that larger parts claim rectangles first.
				if (nestPart.PotentialFiller && i < 1)
				{
					continue;
				}

				if (partQty.Complete && i < 2)
				{
					continue;
				}

				// The sorted order puts higher priorities first, so parts beyond the top priority
				// are never considered.
				if (nestPart.EffectivePriority > topPriority)
				{
					break;
				}

				if (!np.CanInsert(nestPart))
				{
					continue;
				}

				Bound2 bnd = rect;
				if (!np.SecBound.IsEmpty && nestPart.HasBevelContours)
				{
					bnd = rect * np.SecBound;
				}

				// Parts are packed up to their allowed quantity in tier 2, and in tier 1 when only
				// one unfinished part was counted in tier 0; otherwise up to their required
				// quantity.
				NestInsert[] inserts = PackRectangleWithThisPart(np, bnd, nestPart, i == 2 || (unfinished == 1 && i == 1), out var iBPayload, out var iBCL);
				if (inserts != null)
				{
					found = true;
					if (iBPayload > bPayload)
					{
						bPayload = iBPayload;
						best = inserts;
						cl = iBCL;
					}

					if (i > 0)
					{
						break;
					}
				}
			}

			if (found)
			{
				break;
			}
		}

		return best;
	}

	/// <summary>
	/// Chooses the cell arrangement and grid size that give the highest guessed payload for one
	/// part in rect, then builds one insert per unit of the cell. Returns null when no cell fits.
	/// </summary>
	private NestInsert[] PackRectangleWithThisPart(NestPattern np, Bound2 rect, NestPart part, bool targetMaxQty, out double bPayload, out bool cl)
	{
		bPayload = 0.0;
		cl = false;
		Size2 area = new Size2(rect.Width, rect.Height);
		NestCell nestCell = null;
		NestPart nestPart = null;
		NestCell.ColsRows optimalColsAndRows = default(NestCell.ColsRows);
		WorkNotes notes = np.Notes;
		// Target count: allowed quantity when packing to the maximum, otherwise required quantity.
		int target = (targetMaxQty ? notes.Remain[part.Index].Allowed : notes.Remain[part.Index].Required);
		foreach (NestCell cell in part.Data.Cells)
		{
			// When both part and sheet have a grain, equal grains allow only 0 or 180 degrees and
			// different grains only ±90 degrees.
			if (part.Grain != 0 && np.Sheet.Grain != 0)
			{
				if (part.Grain == np.Sheet.Grain)
				{
					if (cell.Units.Any((NestCell.Unit a) => !a.Angle.IsZero() && !a.Angle.Abs().EQ(Math.PI)))
					{
						continue;
					}
				}
				else if (cell.Units.Any((NestCell.Unit a) => !a.Angle.Abs().EQ(Math.PI / 2.0)))
				{
					continue;
				}
			}

			if (!cell.GetColsAndRows(rect.Width, rect.Height, out var iColsRows))
			{
				continue;
			}

			// Three ways to size the grid: trimmed in columns to the target, trimmed in rows, or
			// the full grid plus an extra row or column when the target leaves room.
			for (int attempt = 0; attempt < 3; attempt++)
			{
				bool usable = true;
				NestCell.ColsRows ccr = iColsRows;
				int units = ccr.Rows * ccr.Cols * cell.UnitCount;
				ccr.Mask = 0;
				switch (attempt)
				{
					case 0:
						// Example: a 5×4 grid of single-unit cells with target 12 keeps 12/4 = 3
						// columns. With target 2 the columns become 0, so one column of min(2, 4)
						// = 2 rows is used.
						if (units > target && ccr.Cols > 1)
						{
							ccr.Cols = (short)(target / (cell.UnitCount * ccr.Rows));
							if (ccr.Cols == 0)
							{
								ccr.Cols = 1;
								ccr.Rows = (short)Math.Min(target / cell.UnitCount, ccr.Rows);
							}
						}
						else
						{
							usable = false;
						}

						break;
					case 1:
						if (units > target && ccr.Rows > 1)
						{
							ccr.Rows = (short)(target / (cell.UnitCount * ccr.Cols));
							if (ccr.Rows == 0)
							{
								ccr.Rows = 1;
								ccr.Cols = (short)Math.Min(target / cell.UnitCount, ccr.Cols);
							}
						}
						else
						{
							usable = false;
						}

						break;
					case 2:
						// The extra column adds one unit per row and the extra row one per column;
						// each is taken only if the total stays within the target.
						if (units <= target)
						{
							if ((iColsRows.Mask & 1) != 0 && units + ccr.Rows <= target)
							{
								ccr.Mask |= 1;
							}

							if ((iColsRows.Mask & 2) != 0 && units + ccr.Cols <= target)
							{
								ccr.Mask |= 2;
							}
						}
						else
						{
							usable = false;
						}

						break;
				}

				if (!usable || ccr.Cols < 1 || ccr.Rows < 1)
				{
					continue;
				}

				double guess = GuessPayload(area, cell, ccr, notes.PackingGuess);
				// Within 0.001 of the best guess, the cell with the longer commonline wins by more
				// than 1.
				if (guess > bPayload + 0.001 || (guess > bPayload - 0.001 && cell.CommonlineLength > nestCell.CommonlineLength + 1f))
				{
					bPayload = guess;
					nestCell = cell;
					nestPart = part;
					optimalColsAndRows = ccr;
				}

				// The same grid without the extra row and column is scored too.
				if ((ccr.Mask & 3) != 0)
				{
					ccr.Mask = 0;
					guess = GuessPayload(area, cell, ccr, notes.PackingGuess);
					if (guess > bPayload)
					{
						bPayload = guess;
						nestCell = cell;
						nestPart = part;
						optimalColsAndRows = ccr;
					}
				}

				// On an empty pattern with fewer units than the target, one column or row less is
				// also scored, which may leave a strip usable for other parts.
				if (np.Elements.Any() || units >= target)
				{
					continue;
				}

				if (ccr.Cols > 1 && (ccr.Mask & 1) == 0)
				{
					ccr.Cols--;
					guess = GuessPayload(area, cell, ccr, notes.PackingGuess);
					if (guess > bPayload)
					{
						bPayload = guess;
						nestCell = cell;
						nestPart = part;
						optimalColsAndRows = ccr;
					}

					ccr.Cols++;
				}

				if (ccr.Rows <= 1 || (ccr.Mask & 2) != 0)
				{
					continue;
				}

				ccr.Rows--;
				guess = GuessPayload(area, cell, ccr, notes.PackingGuess);
				if (guess > bPayload)
				{
					bPayload = guess;
					nestCell = cell;
					nestPart = part;
					optimalColsAndRows = ccr;
				}

				ccr.Rows++;
			}
		}

		if (nestCell == null)
		{
			return null;
		}

		// The first unit carries the extra column and row; all units share the grid counts and
		// butting distances of the cell.
		NestInsert[] inserts = new NestInsert[nestCell.Units.Length];
		for (int j = 0; j < inserts.Length; j++)
		{
			NestCell.Unit unit = nestCell.Units[j];
			Point2 iPt = Geo.P2(rect.XMin + unit.Shift.X, rect.YMin + unit.Shift.Y);
			// Commonline cells are offset by the clearance that AddRemnantRectangles adds to their
			// used size.
			if (nestCell.KW)
			{
				iPt = new Point2(iPt.X + mCLExtra, iPt.Y + mCLExtra);
			}
			int iCols = optimalColsAndRows.Cols;
			int iRows = optimalColsAndRows.Rows;
			if (j == 0)
			{
				if ((optimalColsAndRows.Mask & 1) != 0)
				{
					iCols++;
				}

				if ((optimalColsAndRows.Mask & 2) != 0)
				{
					iRows++;
				}
			}

			inserts[j] = new NestInsert(nestPart, iPt, unit.Angle, iCols, nestCell.XButt, iRows, nestCell.YButt, (inserts.Length <= 1) ? NestInsert.EKind.Single : NestInsert.EKind.RectArray, nestCell.KW ? nestCell.CommonlineLength : 0f);
		}

		cl = nestCell.KW;
		return inserts;
	}
}
