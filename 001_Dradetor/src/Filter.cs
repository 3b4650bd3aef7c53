/*
 * Builds one column's filter from a list of selectable choices and a free search text, and turns
 * it into WHERE conditions on a QueryBuilder. Choices are installed through AddChoices, which
 * carries earlier selections over and subscribes to each choice. When a choice's IsOn changes, the
 * cached key array is cleared and FilterChanged fires. Apply uses the text search when nothing is
 * checked and the column has a field. Otherwise it opens an AND or OR block and tries timestamp
 * ranges or value ranges from the unit-dependent range tables before falling back to
 * ApplyByColumn. Static helpers read distinct values from the database for building choice lists.
 */
using Aegis.API;
using Flux;
using Flux.API;
using Dradetor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace Dradetor {
	/// <summary>Allows Jobs, Layouts and Parts to be filtered by various criteria.</summary>
	public partial class Filter : Notifiable {
		/// <summary>One selectable choice</summary>
		public class Choice : Notifiable, IEquatable<Choice> {
			/// <summary>
			/// When set, this overrides the translated Tag in both Title and FName.
			/// </summary>
			string _Name;
			bool mOn;
			bool _Highlighted;
			bool _InCtx;
			/// <summary>
			/// Defaults to true; IsReallyOn needs both this and mOn, so an excluded choice can stay
			/// checked without counting as selected.
			/// </summary>
			bool _Included = true;
			int _Order;
			internal object _Icon;
			internal Size _IconSize = new Size(40, 40);
			/// <summary>
			/// Called by the Icon getter only while _Icon is null; a null result leaves the cache
			/// empty, so it is called again on the next read.
			/// </summary>
			public Func<Choice, object> _FnGetIcon;
			string _Tip;
			internal string _Desc;
			string _Key;
			/// <summary>Alternatively, use original enum for value</summary>
			public EChoice Tag;
			public object Obj;
			/// <summary>
			/// _CTXInfo is appended to Desc only while the choice is in context.
			/// </summary>
			public string _CTXInfo, _MiscInfo;
			bool _NeedsApproval;
			bool _AffectsChoices;

			//---
			/// <summary>Name to display.</summary>
			public string Title { get { return _Name ?? XLator.XL(Tag); } }
			/// <summary>Filter name.</summary>
			public string FName {
				// An explicit name wins; otherwise the translated Tag gets a range suffix. Zero
				// and NonZero get fixed suffixes and None shows dashes. A Tag in ChoiceRanges
				// replaces the suffix: mm Small (5,15) gives name, tab, then the XLVal forms of 5
				// and 15 in backticks, while Huge (Max infinite, above MaxValue) gives ">" and the
				// XLVal form of 250.
				get {
					if (_Name != null) return _Name;
					string name = XLator.XL(Tag);
					string range = "";
					if (Tag == EChoice.Zero) range = "=0";
					else if (Tag == EChoice.NonZero) range = ">0";
					else if (Tag == EChoice.None) name = "---";
					if (ChoiceRanges.TryGetValue(Tag, out var range1)) {
						if (range1.Max > MaxValue) range = ">" + Tag.XLVal(range1.Min);
						else range = Tag.XLVal(range1.Min) + "‒" + Tag.XLVal(range1.Max);
					}
					if (!range.IsBlank()) name = name + "\t`" + range + "`";
					return name;
				}
				set { _Name = value; Changed(); }
			}
			/// <summary>
			/// These setters raise Changed only on a real change; Filter listens for the IsOn name
			/// through OnChoiceSelected.
			/// </summary>
			public bool IsOn { get { return mOn; } set { if (mOn == value) return; mOn = value; Changed(); } }
			public bool IsHighlighted { get { return _Highlighted; } set { if (_Highlighted == value) return; _Highlighted = value; Changed(); } }
			public bool IsReallyOn { get { return mOn && _Included; } }
			public bool IsInContext { get { return _InCtx; } set { if (_InCtx == value) return; _InCtx = value; Changed(); } }
			/// <summary>
			/// Included and Order change silently, with no notification.
			/// </summary>
			public bool Included { get { return _Included; } set { _Included = value; } }
			public int Order { get { return _Order; } set { _Order = value; } }
			public object Icon {
				get { return _Icon ?? (_Icon = _FnGetIcon?.Invoke(this)); }
				set { _Icon = value; }
			}
			public Size IconSize { get { return _IconSize; } }
			/// <summary>
			/// Joins _Desc and _CTXInfo with a newline only when both are non-blank and the choice
			/// is in context.
			/// </summary>
			public string Desc { get {
					string desc = _Desc;
					if (IsInContext && !_CTXInfo.IsBlank()) {
						if (!desc.IsBlank()) desc += Environment.NewLine;
						desc += _CTXInfo;
					}
					return desc;
				} set { _Desc = value; } }
			/// <summary>
			/// Falls back to FName when no explicit tooltip is set.
			/// </summary>
			public string Tooltip { get { return _Tip ?? FName; } set { _Tip = value; } }
			internal string StrKey {
				// Computed once and cached, so later changes to Tag or Obj don't alter it. A
				// non-None Tag gives its enum name; otherwise Obj's string is used, and when Obj
				// is null too the key is "None|". These keys are what FilterKeys stores and what
				// AddChoices matches against.
				get { return _Key ?? (_Key = (Tag != EChoice.None) ? Tag.ToString() : (Obj != null) ? Obj.ToString() ?? "" : Tag.ToString() + "|" + Obj); }
			}
			public bool NeedsApproval { get { return _NeedsApproval; } set { _NeedsApproval = value; } }
			public bool AffectsChoices { get { return _AffectsChoices; } set { _AffectsChoices = value; } }
			//---
			public bool Equals(Choice other) {
				if (other == null) return false;
				return Tag == other.Tag && object.Equals(Obj, other.Obj);
			}
			public override bool Equals(object obj) {
				return this.Equals(obj as Choice);
			}
			/// <summary>
			/// Agrees with Equals: the Tag hash, mixed with Obj's hash when Obj is present.
			/// </summary>
			public override int GetHashCode() {
				var hash = Tag.GetHashCode();
				if (Obj != null)
					hash = (hash * 53) ^ Obj.GetHashCode();
				return hash;
			}
			public override string ToString() {
				return FName;
			}
			public object ExObj { get { return _ExObj; } set { _ExObj = value; } }
			object _ExObj;

		}
		static readonly Dictionary<object, object> sImgCache = new Dictionary<object, object>();
		/// <summary>All available choices. Text, TStamps only use Obj</summary>
		List<Choice> _All;
		/// <summary>All available choices. Text, TStamps only use Obj</summary>
		public List<Choice> AllChoices {
			// With no list yet but stored keys present, EnumerateChoices builds the list.
			// Otherwise an empty list is created, so this getter never returns null.
			get {
				if (_All == null && !_Keys.IsBlank())
					EnumerateChoices(true);
				if (_All == null)
					_All = new List<Choice>();
				return _All;
			}
			private set { _All = value; }
		}
		AuColumn _Col;
		/// <summary>Filtering column</summary>
		public AuColumn Column { get { return _Col ?? (_Col = AuColumn.Get(ColumnName)); } }
		/// <summary>Name of column to filter by</summary>
		public string ColumnName;
		/// <summary>Only checked/true item(s).</summary>
		public IEnumerable<Choice> Choices { get { return AllChoices?.Where(x => x.IsReallyOn); } }
		bool _ApplyTextFilter = true;
		public bool CanApplyTextFilter { get { return _ApplyTextFilter; } private set { _ApplyTextFilter = value; } }
		bool _CanReorderChoices;
		public bool CanReorderChoices { get { return _CanReorderChoices; } private set { _CanReorderChoices = value; } }
		bool _FilterChoicesMatchingSearchText;
		/// <summary>
		/// True whenever no column resolves for ColumnName, whatever the stored flag.
		/// </summary>
		public bool FilterChoicesMatchingSearchText { get { return Column == null || _FilterChoicesMatchingSearchText; } }

		/// <summary>True when the column allows matching all chosen values.</summary>
		public bool CanMatchAll { get { return sMatchAllList.Contains(ColumnName); } }
		/// <summary>Whenever any choices are checked or the text field is non-blank.</summary>
		public bool IsOn { get {
				// Counts only choices that are both on and included; text counts only when text
				// filtering is allowed.
				return AllChoices.Any(x => x.IsReallyOn)
				|| (!Text.IsBlank() && CanApplyTextFilter);
			} }

		/// <summary>If multiple values are chosen, true = AND, false = OR.</summary>
		public bool MatchAll { get { return CanMatchAll && mMatchAll; } set { if (MatchAll == value) return; mMatchAll = value; Changed(); FilterChanged.Fire(); } }
		/// <summary>
		/// The MatchAll getter yields false for columns outside sMatchAllList, whatever is stored
		/// here. The setter compares against that effective value before storing and firing
		/// FilterChanged.
		/// </summary>
		bool mMatchAll;

		/// <summary>Search text</summary>
		public string Text { get { return mText ?? ""; } set { var s = value.IsBlank() ? null : value; if (mText == s) return; mText = value; } }
		/// <summary>
		/// The Text getter turns a null here into an empty string; the setter raises no
		/// notification.
		/// </summary>
		string mText;

		/// <summary>
		/// Either keys read in before choices exist, or a cache of the selected StrKeys that
		/// OnChoiceSelected clears.
		/// </summary>
		string[] _Keys;
		/// <summary>List of all selected keys, for serialization</summary>
		string[] FilterKeys {
			// Fills the cache from the selected choices on demand and reports an empty set as
			// null.
			get => (_Keys ?? (_Keys = Choices?.Select(x => x.StrKey).ToArray()))?.Length == 0 ? null : _Keys;
			set => _Keys = value;
		}

		/// <summary>
		/// Leaves ColumnName unset; Clone fills the fields directly.
		/// </summary>
		Filter() { }  // for serialization
		/// <summary>A copy on the same column with the same text, match mode and chosen keys.</summary>
		public Filter Clone() => new Filter { ColumnName = ColumnName, Text = Text, mMatchAll = mMatchAll, _Keys = FilterKeys?.ToArray() };
		/// <summary>
		/// Stores only the column's full name; Column resolves it lazily through AuColumn.Get.
		/// </summary>
		public Filter(AuColumn col) { ColumnName = col.FullName; }

		/// <summary>
		/// An operator-led text such as "&gt;5" gives "Column &gt;5", while "abc" gives "Column :
		/// abc". An empty Text yields '\0', which the lookup doesn't find.
		/// </summary>
		public override string ToString() {
			string joiner = " : ";
			if ("<>=!".IndexOf(Text.FirstOrDefault()) >= 0)
				joiner = " ";
			int on = AllChoices.Count(x => x.IsReallyOn);
			var col = Column.FName;
			// One selected choice shows its Title; two or more show a translated item count; none
			// shows the text.
			string value = (on > 0) ? (on > 1) ? XLator.XL(Str.Items, on) : Choices.First().Title : Text;
			return XLator.XL(col) + joiner + value;
		}

		/// <summary>
		/// Factors to millimetres: sqft is 25.4²·144 = 92903.04 mm² and sqm is 1,000,000 mm². lb
		/// converts pounds to kilograms, the unit of the mm weight table.
		/// </summary>
		const double inch = 25.4;
		const double sqft = 25.4 * 25.4 * 144;
		const double sqm = 1000.0 * 1000.0;
		const double lb = 0.453592;
		/// <summary>
		/// Range maxima above this are treated as open-ended and shown or queried as "greater than
		/// Min".
		/// </summary>
		const double MaxValue = 9.999999e+06;

		/// <summary>Ranges in mm</summary>
		static readonly Dictionary<EChoice, ValueRange> sRangesMM = new Dictionary<EChoice, ValueRange> {
			{ EChoice.Tiny, new ValueRange(1.0, 5.0) },
			{ EChoice.Small, new ValueRange(5.0, 15.0) },
			{ EChoice.Medium, new ValueRange(15.0, 50.0) },
			{ EChoice.Large, new ValueRange(50.0, 250.0) },
			{ EChoice.Huge, new ValueRange(250.0, double.PositiveInfinity) },

			{ EChoice.TinyHits, new ValueRange(1.00, 50.00) },
			{ EChoice.SmallHits, new ValueRange(50.0, 250.0) },
			{ EChoice.MediumHits, new ValueRange(250.0, 1000.0) },
			{ EChoice.LargeHits, new ValueRange(1000.00, 2500.00) },
			{ EChoice.HugeHits, new ValueRange(2500.00, double.PositiveInfinity) },

			{ EChoice.SmallLength, new ValueRange(1.00, 500.00) },
			{ EChoice.MediumLength, new ValueRange(500.00, 1500.00) },
			{ EChoice.LargeLength, new ValueRange(1500.00, 10000.00) },
			{ EChoice.HugeLength, new ValueRange(10000.00, double.PositiveInfinity) },

			{ EChoice.Thin, new ValueRange(0.00, 1.00) },
			{ EChoice.Normal, new ValueRange(1.00, 3.00) },
			{ EChoice.Thick, new ValueRange(3.00, 10.00) },
			{ EChoice.VeryThick, new ValueRange(10.00, double.PositiveInfinity) },

			{ EChoice.LightWeight, new ValueRange(0.00, 1.00) },
			{ EChoice.MediumWeight, new ValueRange(1.00, 15.00) },
			{ EChoice.HeavyWeight, new ValueRange(15.00, 50.00) },
			{ EChoice.VeryHeavy, new ValueRange(50.00, double.PositiveInfinity) },

			{ EChoice.Poor, new ValueRange(0.00, 0.30) },
			{ EChoice.BelowAverage, new ValueRange(0.30, 0.50) },
			{ EChoice.Average, new ValueRange(0.50, 0.75) },
			{ EChoice.Good, new ValueRange(0.75, 0.90) },
			{ EChoice.VeryGood, new ValueRange(0.90, double.PositiveInfinity) },

			{ EChoice.ExtraShortDuration, new ValueRange(0.00, 1.00 * 60) },
			{ EChoice.ShortDuration, new ValueRange(1.00 * 60, 5.00 * 60) },
			{ EChoice.MediumDuration, new ValueRange(5.00 * 60, 30.00 * 60) },
			{ EChoice.LongDuration, new ValueRange(30.00 * 60, 2.00 * 3600) },
			{ EChoice.ExtraLongDuration, new ValueRange(2.00 * 3600, double.PositiveInfinity) },

			{ EChoice.SmallArea, new ValueRange(0.00, 0.50 * sqm) },
			{ EChoice.MediumArea, new ValueRange(0.50 * sqm, 1.50 * sqm) },
			{ EChoice.LargeArea, new ValueRange(1.50 * sqm, 3.50 * sqm) },
			{ EChoice.HugeArea, new ValueRange(3.50 * sqm, double.PositiveInfinity) },
		};
		/// <summary>Ranges in inch</summary>
		static readonly Dictionary<EChoice, ValueRange> sRangesIN = new Dictionary<EChoice, ValueRange> {
			{ EChoice.SmallLength, new ValueRange(0.010 * inch, 24.00 * inch) },
			{ EChoice.MediumLength, new ValueRange(24.00 * inch, 60.00 * inch) },
			{ EChoice.LargeLength, new ValueRange(60.00 * inch, 600.00 * inch) },
			{ EChoice.HugeLength, new ValueRange(600.00 * inch, double.PositiveInfinity) },

			{ EChoice.Thin, new ValueRange(0.00 * inch, 0.03 * inch) },
			{ EChoice.Normal, new ValueRange(0.03 * inch, 0.1 * inch) },
			{ EChoice.Thick, new ValueRange(0.1 * inch, 0.5 * inch) },
			{ EChoice.VeryThick, new ValueRange(0.5 * inch, double.PositiveInfinity) },

			{ EChoice.LightWeight, new ValueRange(0.00 * lb, 5.00 * lb) },
			{ EChoice.MediumWeight, new ValueRange(5.00 * lb, 25.00 * lb) },
			{ EChoice.HeavyWeight, new ValueRange(25.00 * lb, 100.00 * lb) },
			{ EChoice.VeryHeavy, new ValueRange(100.00 * lb, double.PositiveInfinity) },

			{ EChoice.SmallArea, new ValueRange(0.00, 4.00 * sqft) },
			{ EChoice.MediumArea, new ValueRange(4.00 * sqft, 16.00 * sqft) },
			{ EChoice.LargeArea, new ValueRange(16.00 * sqft, 36.00 * sqft) },
			{ EChoice.HugeArea, new ValueRange(36.00 * sqft, double.PositiveInfinity) },
		};
		/// <summary>
		/// Distinct non-zero semantics of every EChoice that has an mm range; ApplyBySemantic uses
		/// this to route those columns to range expressions.
		/// </summary>
		static readonly List<ESemantics> sRangesSemantics =
			Enum.GetValues(typeof(EChoice))
				.Cast<EChoice>()
				.Where(x => sRangesMM.ContainsKey(x))
				.Select(x => x.Semantic())
				.Distinct().Where(x => x != 0).ToList();
		/// <summary>
		/// Filled on first use of ChoiceRanges; nothing here resets it.
		/// </summary>
		static Dictionary<EChoice, ValueRange> sRanges = null;
		/// <summary>Value ranges of the range choices, in the current measurement units.</summary>
		static Dictionary<EChoice, ValueRange> ChoiceRanges {
			// sRanges is the same dictionary instance as sRangesMM, so in inch mode the inch
			// entries overwrite it in place. Entries without an inch version (sizes, hits,
			// quality, durations) keep mm values. For example, MediumLength becomes 609.6–1524 mm.
			get {
				if (sRanges != null) return sRanges;
				sRanges = sRangesMM;
				if (PX.Unit == EUnit.IN)
					sRangesIN.ForEach(pair => sRanges[pair.Key] = pair.Value);
				return sRanges;
			}
		}
		/// <summary>Columns that should have multiple/all selected values, rather than any.</summary>
		static readonly HashSet<string> sMatchAllList = new HashSet<string>() { "Parts.BendMounts", "Parts.UsedTools", "Parts.ToolingStatus", "Parts.Formings" };
		///<summary>True when there are selected items and the column is "Parts.Formings"</summary>
		public bool CanEditItems { get { return ColumnName == "Parts.Formings" && !Choices.IsBlank(); } }
		///<summary>True when any of the choices needs approval</summary>
		public bool CanApproveItems { get { return AllChoices.Any(x => x.NeedsApproval); } }
		/// <summary>Adds new values (and initially checks selected ones, if selected == true)</summary>
		public void AddChoices(List<Choice> list, bool iRetainSelected = true) {
			// Order records each choice's position in the incoming list.
			for (int c = 0; c < list.Count; c++)
				list[c].Order = c;
			if (iRetainSelected) {
				if (!_Keys.IsBlank()) {
					// Turns on new choices whose StrKey was stored, such as keys read in before
					// the list existed.
					var hash = new HashSet<string>(_Keys);
					list.ForEach(x => { if (hash.Contains(x.StrKey)) x.IsOn = true; });
				}
				if (_All != null) {
					// Each previously selected choice found in the new list (by Equals) is
					// switched on there. Those not found are put in front, so the selection
					// survives a refresh. With old A and B selected and a new list holding only B,
					// B is turned on and A is prepended.
					var selected = _All.Where(x => x.IsOn).ToList();
					selected.ToArray().ForEach(a => {
						int i = list.FindIndex(b => a.Equals(b));
						if (i >= 0) { list[i].IsOn = true; selected.Remove(a); }
					});
					list.InsertRange(0, selected);
					// Unhooks the old list so replaced choices stop raising FilterChanged;
					// carried-over choices are hooked again below.
					_All.ForEach(x => x.PropertyChanged -= OnChoiceSelected);
				}
			}
			_All = list;
			// Subscribing after the IsOn changes above means that restoring selections doesn't
			// fire FilterChanged.
			if (_All != null) _All.ForEach(x => x.PropertyChanged += OnChoiceSelected);
			ChoicesModified?.Invoke();
		}
		public event Action FilterChanged, ChoicesModified;
		/// <summary>Enumerate all available choices.</summary>
		public static Filter GetFor(AuColumn col) {
			// Builds the choice list immediately rather than waiting for the first AllChoices
			// read.
			var filter = new Filter(col);
			filter.EnumerateChoices(true);
			return filter;
		}
		/// <summary>Applies the filter to an SQL query</summary>
		public void Apply(QueryBuilder query) {
			var filter = this;
			if (!filter.IsOn) return;
			// Text search is used only when nothing is checked and the column has a database
			// field; IsOn already ensured text or choices exist.
			if (filter.Choices.IsBlank() && filter.Column.Field != null) { // text search
				Expression.FromText(filter)
					.Apply(query);
				return;
			}
			// Every condition added inside the block is joined by AND in match-all mode, otherwise
			// by OR.
			using (MatchAll ? query.AndBlock() : query.OrBlock()) {
				if (ApplyBySemantic(query))
					return;
				ApplyByColumn(query);
			}
		}
		/// <summary>True if the column is one of {"Layouts.RM", "Jobs.RM", "Parts.RM", "Layouts.Material", "Parts.Material"}</summary>
		public bool NeedsChoiceRefresh() {
			// A fixed list of column names; any other column returns false.
			return ColumnName == "Layouts.RM"
				|| ColumnName == "Jobs.RM"
				|| ColumnName == "Parts.RM"
				|| ColumnName == "Layouts.Material"
				|| ColumnName == "Parts.Material";
		}
		/// <summary>Apply based on column semantics; TStamp => ApplyTStamp, Ranges</summary>
		/// <returns>false when semantics don't apply and column should apply instead</returns>
		private bool ApplyBySemantic(QueryBuilder query) {
			// Timestamp and due-date columns go to date ranges; columns with range semantics get
			// choice expressions. A false result makes Apply fall back to ApplyByColumn.
			var sem = Column.Semantics;
			if (sem == ESemantics.TStamp || sem == ESemantics.DueDate)
				return ApplyTStamp(query);
			if (sRangesSemantics.Contains(Column.Semantics)) {
				// With no selected choices FromChoices gives null, which counts as not applied.
				return Expression.FromChoices(this)?.Apply(query) ?? false;
			}
			return false;
		}
		/// <summary>
		/// Each date range pair becomes an inclusive BETWEEN ending one below the upper bound, so
		/// (100, 200) yields BETWEEN 100 AND 199. Empty pairs are skipped, and false is returned if
		/// nothing was added.
		/// </summary>
		bool ApplyTStamp(QueryBuilder query) {
			if (Column.Field == null) return false;
			bool added = false;
			foreach (var range in FilterExtensions.GetDateRanges(Choices.Select(x => x.Tag))) {
				int r1 = range.Item1, r2 = range.Item2;
				if (r1 != r2) {
					query.AppendWhere(ColumnName + " BETWEEN {0} AND {1}", r1, r2 - 1);
					added = true;
				}
			}
			return added;
		}
		/// <summary>
		/// Only IsOn changes matter; clearing _Keys makes FilterKeys rebuild from the current
		/// selection.
		/// </summary>
		void OnChoiceSelected(object sender, PropertyChangedEventArgs e) {
			if (e.PropertyName == nameof(Choice.IsOn)) {
				_Keys = null;
				FilterChanged.Fire();
			}
		}
		/// <summary>A range composed of Min/Max values.</summary>
		internal class ValueRange {
			public readonly double Min, Max;
			/// <summary>
			/// Swaps arguments given in reverse, so (15, 5) gives Min 5 and Max 15.
			/// </summary>
			public ValueRange(double d1, double d2) {
				if (d1 > d2)
					(Max, Min) = (d1, d2);
				else
					(Min, Max) = (d1, d2);
			}
			/// <summary>Max - Min</summary>
			public double Length { get { return Max - Min; } }
			/// <summary>True when value falls between Min and Max (not including Max)</summary>
			public bool Contains(double f) {
				// Half-open: Min is inside and Max is not.
				return f >= Min && f < Max;
			}
		}

		/// <summary>Base expression class for an SQL comparsion.</summary>
		internal partial class Expression {
			public enum EKind { None, TextMatch, Numeric, RangeMatch, Multiple }
			readonly Filter mFilter;
			object mValue;
			private Expression(Filter filter) {
				mFilter = filter;
			}
			/// <summary>
			/// Has Kind None, so OK is false and Apply returns before touching the null filter.
			/// </summary>
			private static readonly Expression Empty = new Expression(null);

			/// <summary>
			/// Range expressions need only a value. Text and numeric ones also need non-blank Term
			/// and Op; a numeric value's string form is never blank, so it needs only Op.
			/// </summary>
			public virtual bool OK {
				get {
					if (Kind == EKind.None) return false;
					if (mValue == null) return false;
					if (Kind != EKind.RangeMatch && (Term.IsBlank() || Op.IsBlank()))
						return false;
					return true;
				}
			}
			public EKind Kind { get; private set; }
			public string Op { get; private set; }
			/// <summary>Non-blank text to search against</summary>
			private string Term { get { return mValue?.ToString() ?? ""; } set { mValue = value; Kind = value == null ? EKind.None : EKind.TextMatch; } }
			/// <summary>Only defined when Kind = RangeMatch.</summary>
			public ValueRange Range { get { return (Kind == EKind.RangeMatch) ? ((ValueRange)mValue) : null; } private set { mValue = value; Kind = (mValue == null ? EKind.None : EKind.RangeMatch); } }
			/// <summary>Only defined when Kind = Numeric.</summary>
			public double Value { get { return (Kind == EKind.Numeric) ? (double)mValue : double.NaN; } private set { mValue = value; Kind = EKind.Numeric; } }

			/// <summary>
			/// Returns false without touching the query when the expression is incomplete, the
			/// column has no field, or the SQL text is blank.
			/// </summary>
			public virtual bool Apply(QueryBuilder query) {
				if (!OK) return false;
				var col = mFilter.Column;
				if (col.Field == null) return false;
				var (s, pars) = ToSQL(col.FullName);
				if (s.IsBlank()) return false;
				query.AppendWhere(s, pars);
				return true;
			}

			/// <summary>NONEs or null AND => AND, else OR</summary>
			public static Expression FromChoices(Filter filter) {
				// Zero gives "= 0" and NonZero gives "> 0". A ranged tag gives Range(Min, Max), or
				// "> Min" as a single value when Max exceeds MaxValue. For example, mm Medium
				// gives Range(15, 50), and Huge gives > 250.
				var ranges = ChoiceRanges;
				var list = new List<Expression>();
				foreach (Choice choice in filter.Choices) {
					var expr = new Expression(filter);
					// -1 works as a sentinel: v1 below zero means no value was found, and v2 below
					// zero means a single-value comparison.
					double v1 = -1.00, v2 = -1.00;
					string op = ">=";
					switch (choice.Tag) {
						case EChoice.Zero: v1 = 0; op = "="; break;
						case EChoice.NonZero: v1 = 0; op = ">"; break;
						default:
							if (ranges.TryGetValue(choice.Tag, out var vr)) {
								v1 = vr.Min; v2 = vr.Max;
								if (v2 > MaxValue) { op = ">"; v2 = -1; }
							}
							break;
					}
					// Unknown tags and zero-width ranges add an empty expression whose OK is
					// false. Inside MultiExpression.Apply, All stops at it.
					if (v1 < 0 || v1 == v2) {
						list.Add(expr); continue; // for none type expressions
					}
					expr.Op = op;
					if (v2 < 0)
						expr.Value = v1;
					else {
						var max = v2;
						// For a date-time column Range(60, 300) becomes (60, 299.999999).
						if (filter.Column.IsDateTime())
							max -= 1e-6; // right bound exclusive
						expr.Range = new ValueRange(v1, max);
					}
					list.Add(expr);
				}
				// No selected choices give null, one gives that expression, and several are
				// wrapped together.
				return list.Count <= 1 ? list.FirstOrDefault() : new MultiExpression(filter, list);
			}
			/// <summary>Uses defined choices or text search, whichever is applicable</summary>
			/// <returns>Never null</returns>
			public static Expression GetFor(Filter filter) {
				// Any exception falls through to the shared Empty expression, so callers get a
				// non-null result.
				try {
					return filter.Choices.IsBlank() ? FromText(filter)
						: FromChoices(filter);
				} catch { }
				return Empty;
			}
			/// <summary>Picks either text filter (if no choices) or all expressions corresponding to the chosen filters (as if there were no OR expressions)</summary>
			public static IEnumerable<Expression> GetAll(Filter filter) {
				// An iterator, so nothing is built until the caller enumerates it.
				if (filter.Choices.IsBlank()) {
					yield return FromText(filter);
					yield break;
				}
				var fromC = FromChoices(filter);
				if (fromC is MultiExpression multi) {
					foreach (var expr in multi.Expressions)
						yield return expr;
				}
				else yield return fromC;
			}
			/// <summary>Considers its expressions to be OR-ed.</summary>
			private class MultiExpression : Expression {
				/// <summary>
				/// mValue stays null, so the base OK would always fail; OK is overridden below.
				/// </summary>
				public MultiExpression(Filter filter, IEnumerable<Expression> expressions) : base(filter) {
					mExpressions.AddRange(expressions);
					Kind = EKind.Multiple;
				}
				/// <summary>All of the expressions must be OK</summary>
				public override bool OK { get { return mExpressions.All(x => x.OK); } }
				public IEnumerable<Expression> Expressions { get { return mExpressions; } }
				List<Expression> mExpressions = new List<Expression>();
				public override bool Apply(QueryBuilder query) {
					// Each part appends its own WHERE condition. The OR comes from the enclosing
					// block opened in Filter.Apply, and All stops at the first part that fails.
					return mExpressions.All(x => x.Apply(query));
				}
				/// <summary>
				/// Joins the parts with OR into one parameter list, shifting each later part's
				/// placeholders by the count already taken. Replacement runs from the highest index
				/// down. With offset 1 and two parameters, {1} becomes {2} before {0} becomes {1};
				/// ascending order would shift {0} twice.
				/// </summary>
				internal override (string, object[])ToSQL(string col) {
					if (mExpressions.IsBlank()) return ("", new object[0]);
					var (j, pars) = mExpressions[0].ToSQL(col);
					var parames = new List<object>();
					if (pars != null)
						parames.AddRange(pars);
					int off = parames.Count;
					var str = j;
					for (int c = 1; c < mExpressions.Count; c++) {
						(j, pars) = mExpressions[c].ToSQL(col);
						if (!pars.IsBlank()) {
							for (int i = pars.Length - 1; i >= 0; i--)
								j = j.Replace($"{{{i}}}", $"{{{off + i}}}"); // make refs correct for external parameters
							off += pars.Length;
							parames.AddRange(pars);
						}
						str = str + " OR " + j;
					}
					return (str, parames.ToArray());
				}
			}
		}

		public enum Op { Eq, Neq, Le, Leq, Gt, Geq, Like, In, All }

		#region Statics

		/// <summary>
		/// Table name depends on the profile; at most 50 distinct pages.
		/// </summary>
		static IEnumerable<string> GetLTTPages(P profile) {
			string tbl = (profile == P.Topsolid) ? "CutToolings" : "Layouts";
			return DB.QueryCol<string>("SELECT DISTINCT TOP 50 LTTPage FROM " + tbl);
		}

		static IEnumerable<string> GetUsedRMs() {
			// Distinct raw materials used by parts, ignoring null and empty.
			return DB.QueryCol<string>("SELECT DISTINCT RM FROM Parts WHERE RM IS NOT NULL AND RM<>''");
		}

		static IEnumerable<Id> GetUsedSheets() {
			// The Error state's integer value is concatenated into the SQL, so sheets are taken
			// only from layouts whose document is in another state.
			return DB.QueryCol<Id>("SELECT DISTINCT Layouts.SheetID FROM Layouts, Documents "
				+ "WHERE Layouts.ID=Documents.ID AND Documents.StateID!=" + (int)EDocState.Error);
		}

		static IEnumerable<string> GetUsedLayoutsRM() {
			// Like GetUsedSheets, but also restricted to non-static nests and non-empty RM.
			return DB.QueryCol<string>("SELECT DISTINCT RM FROM Layouts, Documents "
				+ "WHERE Layouts.ID=Documents.ID AND Documents.StateID!=" + (int)EDocState.Error
				+ " AND Layouts.StaticNest='False' AND RM IS NOT NULL AND RM<>''");
		}

		static IEnumerable<string> GetUsedJobsRM() {
			return DB.QueryCol<string>("SELECT DISTINCT Parts.RM FROM Parts, JobItems "
				+ "WHERE Parts.RM IS NOT NULL AND Parts.RM<>'' AND JobItems.PartID=Parts.ID");
		}

		static IEnumerable<string> GetUsedJobItemsRM() {
			// Same as GetUsedJobsRM, but only items with remaining quantity (Qty above QtyDone).
			return DB.QueryCol<string>("SELECT DISTINCT Parts.RM FROM Parts, JobItems "
				+ "WHERE Parts.RM IS NOT NULL AND Parts.RM<>'' AND JobItems.PartID=Parts.ID AND JobItems.Qty > JobItems.QtyDone");
		}

		static IEnumerable<string> GetUsedJobItemsMaterial() {
			return DB.QueryCol<string>("SELECT DISTINCT Parts.Material FROM Parts, JobItems "
				+ "WHERE Parts.Material IS NOT NULL AND Parts.Material<>'' AND JobItems.PartID=Parts.ID");
		}

		static IEnumerable<string> GetUsedLayoutsMaterial() {
			return DB.QueryCol<string>("SELECT DISTINCT Material FROM Layouts, Documents "
				+ "WHERE Layouts.ID=Documents.ID AND Documents.StateID!=" + (int)EDocState.Error 
				+ " AND Layouts.StaticNest='False' AND Material IS NOT NULL AND Material<>''");
		}
		
		static IEnumerable<string> GetUsedMaterials() {
			return DB.QueryCol<string>("SELECT DISTINCT Material FROM Parts WHERE Material IS NOT NULL AND Material<>''");
		}

		static IEnumerable<(string, Id, Id, Id, string, int)> GetPartOrders(string hint) { // PO#, PartID, JobID, JobItemID, JobRef, JobNumber
			// A blank hint lists the 20 newest job items that have a PO number. Otherwise the
			// hint, wrapped in % and passed as parameter {0}, is matched against PONumber or the
			// document Name; wildcards inside the hint stay active.
			var q = hint.IsBlank()
				? DB.Query("SELECT DISTINCT TOP 20 PONumber, PartID, JobID, JobItems.ID, JobRef, JobNumber "
					+ "FROM Jobs,JobItems WHERE Jobs.ID=JobItems.JobID AND PONumber IS NOT NULL AND PONumber<>'' ORDER BY JobItems.ID DESC")
				: DB.Query("SELECT DISTINCT TOP 20 PONumber, PartID, JobID, JobItems.ID, JobRef, JobNumber "
					+ "FROM JobItems, Documents, Jobs "
					+ "WHERE Jobs.ID=JobItems.JobID AND JobItems.PartID=Documents.ID AND (PONumber LIKE {0} OR Name LIKE {0})", "%" + hint + "%");
			// Deferred: rows are mapped to tuples only when the result is enumerated.
			var l = from x in q.ToBags()
					select (DataUtil.GetS(x, "PONumber"), DataUtil.GetID(x, "PartID"), DataUtil.GetID(x, "JobID"), 
						DataUtil.GetID(x, "ID"), DataUtil.GetS(x, "JobRef"), DataUtil.GetN(x, "JobNumber"));
			return l;
		}

		static IEnumerable<(Id, string, int)> GetPkgInfos(string hint) {
			// Same pattern as GetPartOrders: the newest 100 layouts, or those whose package name
			// contains the hint.
			var q = hint.IsBlank()
				? DB.Query("SELECT DISTINCT TOP 100 ID, PKgName, Copies FROM Layouts ORDER BY Layouts.ID DESC")
				: DB.Query("SELECT DISTINCT TOP 100 ID, PKgName, Copies FROM Layouts WHERE PkgName LIKE {0}", "%" + hint + "%");
			return from x in q.ToBags() select (DataUtil.GetID(x, "ID"), DataUtil.GetS(x, "PkgName"), DataUtil.GetN(x, "Copies"));
		}

		bool MatchSearchText(Choice ch) { return ch.FName.ContainsIC(Text); }
		bool MatchBlankText(Choice ch) { return ch.FName.ContainsIC(Text); }

		/// <summary>Lists all enums in a Flux enum 'S'</summary>
		internal static void AddSChoices(List<Choice> list) {
			// Tag stays None, so each choice's StrKey comes from the enum value's string; the list
			// is sorted by translated name.
			var c = Enum.GetValues(typeof(S)).Cast<S>().Select(x => new Choice() { FName = XLator.XL(x), Obj = x }).OrderBy(x => x.FName);
			list.AddRange(c);
		}
		/// <summary>Enumerates all enums belonging to semantics</summary>
		internal static IEnumerable<EChoice> GetChoicesBySemantic(ESemantics sem) => (Enum.GetValues(typeof(EChoice)).Cast<EChoice>().Where(x => x.Semantic() == sem));
		/// <summary>Enumerates all enums in range min..max</summary>
		internal static IEnumerable<EChoice> GetChoicesBetween(EChoice min, EChoice max) => (Enum.GetValues(typeof(EChoice)).Cast<EChoice>().Where(x => x.Between(min,max)));
		/// <summary>Lists all enums of type EPriority in a descending order</summary>
		internal static void AddPriorities(List<Choice> list) => AddEnumChoices<EPriority>(list, false);
		/// <summary>Lists all enums of type T in ascending or descending order</summary>
		internal static void AddEnumChoices<T>(List<Choice> list, bool sortasc = true) where T : Enum {
			// Sorting is by enum value, not by name; AddPriorities passes false for descending
			// order.
			var items = Enum.GetValues(typeof(T)).Cast<T>();
			if (sortasc)
				items = items.OrderBy(x => x);
			else
				items = items.OrderByDescending(x => x);

			// Choices carry the value in Obj with Tag None, so equality and keys depend on the
			// enum value.
			var l = items.Select(x => new Choice() { FName = XLator.XL(x), Obj = x });
			list.AddRange(l);
		}
		#endregion Statics
	}
}
