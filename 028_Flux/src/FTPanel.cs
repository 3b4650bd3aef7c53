/*
 * Implements a WPF code-editor control that draws and edits the FTLine list of an FTDocument.
 * Keyboard and mouse handlers turn input into ECmd values, and Command carries them out. Each
 * command moves or edits around mCaret and then calls Moved, which keeps the selection state in
 * mSelAnchor, mSelStart and mSelEnd; an mSelEnd.Line of -1 means nothing is selected. OnRender
 * measures the line height, records mnBotLine and draws the glyphs, and hit testing, scrolling and
 * the scroll thumb all use those values from the last render. A 0.1-second dispatcher tick drives
 * caret blinking and hover tooltips, and a second timer repeats page scrolling while the mouse is
 * held in the scroll strip.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Flux.Internal;

namespace Flux;

public class FTPanel:UserControl,INotifyPropChanged
{
	private FTDocument  mDoc;
	/// <summary>
	/// Line list taken from the document when Doc is set; editing, hit testing and drawing all
	/// index into it by line number.
	/// </summary>
	protected List<FTLine> mLines;
	/// <summary>
	/// Caret column and line last reported to watchers, 1-based; OnRender writes them through the
	/// Column and Line setters, which fire only on a change.
	/// </summary>
	private int			mColumn;
	private int			mLine;
	private FTStyle[]	mStyles;
	private List<FTError> mErrors = new List<FTError>();
	private PropChangedHandler mPCHandler;
	/// <summary>
	/// Incremental search state: the active flag, the typed pattern, and the caret where the search
	/// started, which every search restarts from.
	/// </summary>
	protected bool miIncremental;
	protected string mIncrementalText;
	protected TextPt mIncrementalCaret;
	private readonly DispatcherTimer mEditorTick;
	/// <summary>
	/// Counts heartbeat ticks for the blink. The caret is drawn while the count is below
	/// CARET_TICK, so it is on for about 0.7 s and off for about 0.7 s.
	/// </summary>
	private int		mnCaretClock;
	private const int CARET_TICK = 7;
	/// <summary>
	/// Text that ECmd.Insert puts at the caret; callers set it before issuing the command.
	/// </summary>
	protected string mInsert;
	/// <summary>
	/// Set to 5 ticks when the mouse reaches a new run; the tooltip opens when the count reaches
	/// zero, about half a second later.
	/// </summary>
	private int mnHoverCountdown;
	private FTRun mHoverRun;
	private readonly Popup mTooltip = new Popup();
	protected Popup mIntellisense = new Popup() { StaysOpen=false, Placement=PlacementMode.Relative };
	private readonly ListBox mListBox = new ListBox();
	protected const int TOP_MARGIN = 4;
	/// <summary>
	/// Width of the line-number gutter: the rendered width of "9999" plus 5 pixels, measured once
	/// in the constructor.
	/// </summary>
	private readonly int LMargin;
	private Typeface[]	mFaces;
	private FastTypeface[] mGFaces;
	/// <summary>
	/// Line height in pixels; 0 means it has not been measured since the faces were last rebuilt.
	/// </summary>
	protected double	mdyLine;            // Cache.
	private double		mxStartPos;         // Horizontal scroll position.
	private readonly CultureInfo mCulture;      // Cache
	private double mSize;                   // Cache
	private readonly Brush mbrCurrentLine;
	private readonly Brush mbrHighlight;
	private readonly Brush mbrSelection=Brushes.LightBlue;
	private readonly Brush mbrLineNumBgrd;
	private readonly Brush mbrLineNumber;
	private readonly Brush mbrIncrementalBgrd;
	private readonly Brush mbrIncrementalText;
	private readonly Brush mbrThumbBgrd;
	private readonly Pen   mSquigglePen=new (Brushes.OrangeRed,2);
	private readonly Brush mbrWhite;
	/// <summary>
	/// Index of the first visible line; mnBotLine is set by OnRender to the last line that fitted
	/// completely.
	/// </summary>
	protected int		mnTopLine;          // Top visible nLine number (1 pixel per).
	protected int		mnBotLine;          // Last nLine shown at bottom of page.
	protected TextPt	mCaret;             // Line number and character number.
	/// <summary>
	/// Horizontal scrolling in OnRender follows this column. Moved skips updating it while the
	/// mouse is held, so the view does not shift sideways during a drag.
	/// </summary>
	private TextPt		mCaretPrev;         // Caret immediately before most recent mouse click.
	/// <summary>
	/// mSelAnchor is the fixed end of a selection and mSelEnd the moving end, and DrawSelection
	/// swaps start and end into document order.
	/// </summary>
	protected TextPt	mSelStart;
	protected TextPt	mSelAnchor;
	protected TextPt	mSelEnd		 =	new() {Line = -1 };
	/// <summary>
	/// Caret x in pixels from the last render; XSpring picks it up as the column target for
	/// vertical moves.
	/// </summary>
	private double		mxCursor;           // Cursor x position in pixels.
	/// <summary>
	/// While set, Moved keeps the current selection and anchor instead of clearing them.
	/// </summary>
	private bool		miExtendingSelection;
	private bool		miMouseDown;
	/// <summary>
	/// Any document line longer than this makes the panel read-only, and drawn lines are cut off
	/// here with "...".
	/// </summary>
	private const int MAX_CHARS_PERLINE_DRAWN = 1000;
	private const int SCROLL_WIDTH = 12;
	private const int THUMB_WIDTH	 = 8;
	private const int THUMB_RADIUS = 5;
	private double		mThumbYPos;
	private double		mThumbHeight;
	/// <summary>
	/// Repeats ScrollPage while the mouse is held in the scroll strip: the first repeat comes after
	/// 400 ms, the rest every 60 ms.
	/// </summary>
	private readonly System.Windows.Forms.Timer mTimer = new ();
	/// <summary>
	/// Signed vertical mouse distance from the press point while the thumb is dragged.
	/// </summary>
	private double		mDragOffset;
	private Point		mptPrev;
	/// <summary>
	/// NaN means "not set"; XSpring fills it from mxCursor the next time it is read.
	/// </summary>
	private double		mxSpring	 =	double.NaN;        // Column while moving up and down under word wrap.
	private bool		miThumbDragging;

	/// <summary>
	/// Zero-based line and column. CompareTo orders by line first and then by column, and selection
	/// drawing relies on that order.
	/// </summary>
	protected struct TextPt
	{
		public int Line;
		public int Column;
		public int CompareTo(TextPt other)
		{
			var line_cmp=Line.CompareTo(other.Line);
			if (line_cmp!=0) return line_cmp;
			return Column.CompareTo(other.Column);
		}
		public override string ToString() => $"L{Line} C{Column}";
	}

	/// <summary>
	/// Each Select value lies exactly 14 after its plain move (SelectLeft 15, Left 1), and both
	/// Command and OnKeyDown depend on this, so the order of the members must be kept.
	/// </summary>
	public enum ECmd
	{
		Null,
		Left,				Right,				Up,					Down,
		StartOfWord,		EndOfWord,			PageUp,				PageDown,
		StartOfLine,		StartOfDoc,			EndOfDoc,			StartOfPage,
		EndOfPage,			EndOfLine,
		SelectLeft,			SelectRight,		SelectUp,			SelectDown,
		SelectStartOfWord,	SelectEndOfWord,	SelectPageUp,		SelectPageDown,
		SelectStartOfLine,	SelectStartOfDoc,	SelectEndOfDoc,		SelectStartOfPage,
		SelectEndOfPage,	SelectEndOfLine,
		SelectAll,			StartIncrementalSearch,EndIncrementalSearch,
		Insert,				Backspace,			Delete,				NewLine,
		Cut,				Copy,				Paste,
		FindNext,			FindPrevious,		ReplaceNext,		ReplaceAll,
		Find,				Replace,			Undo,				Redo,
	}
	/// <summary>
	/// LMargin is measured from FontFamily and FontSize as they stand after SetFont here, and it is
	/// never measured again after later font changes.
	/// </summary>
	public FTPanel()
	{
		mStyles =
		[	new ("normal",	"normal",		Brushes.Black)
		];
		mEditorTick						=	new() { Interval=TimeSpan.FromSeconds(0.1) };
		mCulture						=	CultureInfo.CurrentUICulture;
		var c=BA.Clr(96,224,224,224);
		mbrCurrentLine					=	c.ToBrush();
		mbrHighlight					=	BA.Clr(226,230,214).ToBrush();
		c								=	BA.Clr(184,184,192);
		mbrLineNumBgrd					=	c.ToBrush();
		c								=	BA.Clr(128,128,128);
		mbrLineNumber					=	c.ToBrush();
		mbrIncrementalBgrd				=	Color32.Gray(96).ToBrush();
		mbrIncrementalText				=	Color32.Gray(240).ToBrush();
		mbrThumbBgrd					=	new SolidColorBrush(Color.FromArgb(40,96,96,103));
		mbrWhite						=	BA.Clr(240,240,246).ToBrush();
		this.Focusable=ClipToBounds=true;
		this.FocusVisualStyle = null;
		this.Cursor = Cursors.IBeam;
		mEditorTick.Tick				+=	EditorHeartbeat;
		this.SetFont(Theme.EFont.Mono);
		Typeface face					=	new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
		LMargin							=	(int)new FormattedText("9999",mCulture,FlowDirection.LeftToRight,face,FontSize,mbrLineNumBgrd,BA.DPIScale).Width+5;
		// The heartbeat runs only while the control is loaded.
		Loaded							+=	(s,e)=> { Focus(); mEditorTick.IsEnabled = true; };
		Unloaded						+=	(s,e)=> { mEditorTick.IsEnabled = false;};
		mIntellisense.KeyDown			+=  (s,e)=> PopupKeyHandler(e);
		mListBox.MouseDown				+=  (s,e)=> IntellisenseSelected();
		mListBox.SetFont(Theme.EFont.Small);
		mbrCurrentLine.Freeze();
		mbrSelection.Freeze();
		mSquigglePen.Freeze();
		mbrHighlight.Freeze();
		// Each repeat tick scrolls one more page.
		mTimer.Tick						+=  (a,b)=>ScrollPage();
	}
	/// <summary>
	/// The value must be non-null, because its Lines are read at once. Every line is
	/// syntax-coloured on assignment.
	/// </summary>
	public	FTDocument Doc
	{
		get { return mDoc;}
		set
		{	mDoc				=	value;
			mLines				=	mDoc.Lines; 
			foreach (var line in mDoc.Lines)
				SyntaxColor(line);
			IsReadOnly			=	mDoc.Lines.Any(line=>line.FullTextLength>MAX_CHARS_PERLINE_DRAWN);
			InvalidateVisual();
		}
	}

	public	bool		IsReadOnly	{get;private set;}

	private int Column { set { if (mColumn==value) return; mColumn=value; PFire(EProp.ColumnNo); } }
	private int Line { set { if (mLine==value) return; mLine=value; PFire(EProp.LineNo); } }
	/// <summary>
	/// The value is clamped to 0..Count-1, and Moved then clears any selection.
	/// </summary>
	public int  TopLine
	{
		get { return mnTopLine; }
		set
		{
			if(mnTopLine==value)	return;
			mnTopLine=IntExtensions.Clamp(value,0,mLines.Count-1);
			Moved();
		}
	}
	protected bool IsDirty { get; set; }
	/// <summary>
	/// The order of the array gives each run's NStyle index. The faces are dropped so that
	/// MakeFText or OnRender rebuilds them for the new styles.
	/// </summary>
	protected IList<FTStyle> Styles
	{
		set
		{	mStyles=value.ToArray();
			ResetGlyphs();
		}
	}
	/// <summary>
	/// Keeps the old list and fires nothing when the new list has the same count and EQ holds for
	/// every pair in order; otherwise it stores the new list and fires DocErrors.
	/// </summary>
	public List<FTError> DocErrors
	{
		get { return mErrors; }
		set
		{
			bool eq=true;
			if(mErrors.Count!=value.Count)
				{eq=false;}
			else
				for(int i=0;i<mErrors.Count;i++)
					if(!mErrors[i].EQ(value[i]))
						{eq=false;break;}
			if(eq)							return;
			mErrors=value;
			PFire(EProp.DocErrors);
		}
	}
	/// <summary>
	/// Hook for subclasses; here a chosen completion is dropped.
	/// </summary>
	protected virtual void InsertIntellisenseText(string text)
	{
	}
	public virtual void Load(IList<string> text)
	{
		Doc=new FTDocument(text);
	}
	/// <summary>
	/// Line indexes outside the document are ignored, and a valid line is recoloured.
	/// </summary>
	protected virtual void OnLineChanged(int nLine)
	{
	    if (nLine<0 || nLine>=Doc.Lines.Count)		return;
		SyntaxColor(Doc.Lines[nLine]);
	}
	protected virtual void SyntaxColor(FTLine line)
	{
	}
	/// <summary>
	/// The compiler attributes capture the caller's file and line, which are passed on with the
	/// handler.
	/// </summary>
	public void PWatch(PropChangedHandler handler,
						   [CallerFilePath] string file="",
						   [CallerLineNumber] int line=0)
		=>		BA.PWatch(ref mPCHandler,handler,file,line);
	public void PUnwatch(PropChangedHandler handler)
		=>		BA.PUnwatch(ref mPCHandler,handler);
	/// <summary>
	/// Does nothing when no handler is registered.
	/// </summary>
	public void PFire(EProp prop)
		=>		mPCHandler?.Invoke(this,prop);

	/// <summary>
	/// Returns true when incremental search consumed the command. Start and End are always
	/// consumed, and Insert and Backspace only while a search is active. Any other command ends the
	/// search and returns false, so Command handles it normally.
	/// </summary>
	private bool CommandIncrementalMode(ECmd cmd)
	{
		int nn;
		switch(cmd)
		{
		case ECmd.StartIncrementalSearch:
			miIncremental						=	true;
			mIncrementalText					=	"";
			mIncrementalCaret					=	mCaret;
			break;
		case ECmd.EndIncrementalSearch:
			miIncremental						=	false;
			break;
		case ECmd.Insert:
			if(!miIncremental)					return false;
			mIncrementalText					+=	mInsert;
			FindIncremental();
			break;
		case ECmd.Backspace:
			if(!miIncremental)					return false;
			nn									=	mIncrementalText.Length;
			// Backspace on an empty pattern leaves it empty and just searches again.
			if(nn>0)							mIncrementalText=mIncrementalText.Substring(0,nn-1);
			FindIncremental();
			break;
		default:
			miIncremental						=	false;
			InvalidateVisual();
			return								false;
		}
		// Number of whole lines that fit, at least 1; a height of 404 with a margin of 4 and
		// 20-pixel lines gives 20.
		var pageheight							=	Math.Max(1,(int)Math.Floor((ActualHeight-TOP_MARGIN)/mdyLine));
		// The bounds passed are the caret line minus the page plus 2, and the caret line: caret 50
		// on a 20-line page gives 32..50.
		if(mnTopLine>mCaret.Line || mLines.Count-1>mnBotLine)
			BA.Clamp(ref mnTopLine,mCaret.Line-pageheight+2,mCaret.Line);
		InvalidateVisual();
		return true;
	}
	/// <summary>
	/// Central dispatcher for moves, selections and edits. It ends by bringing the caret back into
	/// view and redrawing.
	/// </summary>
	public virtual void Command(ECmd cmd)
	{
		// Captured before any move, so edits apply to the caret's starting line. mLines must hold
		// at least one line.
		var	ftLine0							=	mLines[mCaret.Line];
		int page							=	Math.Max(1,(int)Math.Floor((ActualHeight-TOP_MARGIN)/mdyLine));
		if(CommandIncrementalMode(cmd))		return;
		int f;
		FTLine ftl;
		switch(cmd)
		{
		// The caret goes to the start, Moved anchors the selection there, and SelectEndOfDoc
		// extends it to the end.
		case ECmd.SelectAll:
			mCaret.Column							=	mCaret.Line=0;
			Moved();
			Command(ECmd.SelectEndOfDoc);
			break;
		case ECmd.SelectLeft:
		case ECmd.SelectRight:
		case ECmd.SelectUp:
		case ECmd.SelectDown:
		case ECmd.SelectStartOfWord:
		case ECmd.SelectEndOfWord:
		case ECmd.SelectPageUp:
		case ECmd.SelectPageDown:
		case ECmd.SelectStartOfLine:
		case ECmd.SelectStartOfDoc:
		case ECmd.SelectEndOfDoc:
		case ECmd.SelectStartOfPage:
		case ECmd.SelectEndOfPage:
		case ECmd.SelectEndOfLine:
			miExtendingSelection			=	true;
			// Runs the plain move with the selection kept, then stretches the selection to the new
			// caret; SelectUp (17) minus 14 gives Up (3).
			Command((ECmd)((int)cmd-14));
			ExtendSelection(mCaret);
			miExtendingSelection			=	false;
			break;

		// At the end of a line the caret wraps to the start of the next; on the last line it stays
		// where it is.
		case ECmd.Right:
			if(mCaret.Column<ftLine0.FullTextLength)	++mCaret.Column;
			else if(mCaret.Line<mLines.Count-1)			{mCaret.Column=0;++mCaret.Line;}
			Moved(false);
			break;
		case ECmd.Left:
			if(mCaret.Column>0)							--mCaret.Column;
			else if(mCaret.Line>0)						mCaret.Column=mLines[--mCaret.Line].FullTextLength;
			Moved(false);
			break;
		case ECmd.Up:
			// The column comes from the spring in pixels, so moving across a short line and back
			// lands near the original horizontal position.
			if(mCaret.Line>0)							mCaret.Column=GetXGutter(mLines[--mCaret.Line],XSpring);
			Moved(iKeepSpring:true);
			break;

		// At or past the end of the line the caret moves to the start of the next line.
		case ECmd.EndOfWord:
			string text=ftLine0.FullText;
			if(text.Length<=mCaret.Column)
				{
				if(mCaret.Line<mLines.Count-1){mCaret.Column=0;mCaret.Line++;}
				Moved(false);
				break;
				}
			// The pattern depends on the character under the caret: an identifier start looks for
			// the next non-word character, a digit (or a dot before a digit) for a number, and a
			// space for the next word character. Anything else moves one step.
			string separator="";								// Special case
			char  ch=text.ElementAt(mCaret.Column);
			if(ch.IsIdentifierStart())
				separator="\\W";
			else
				if(char.IsDigit(ch) || ch == '.' && mCaret.Column + 1 < text.Length && char.IsDigit(text.ElementAt(mCaret.Column + 1)))
					separator="\\d*\\.?\\d*";
				else
					if(ch==' ')
						separator="\\w";
			if(string.IsNullOrEmpty(separator))	{++mCaret.Column;Moved(false);break;}
			Regex re=new Regex(separator);
			var caretColMatch=re.Match(text,mCaret.Column);
			// A match that starts at the caret sends the caret to its end, any other match to its
			// start, and no match to the end of the line. In "foo bar", caret 0 goes to 3, and
			// from there to 4.
			mCaret.Column						=	re.IsMatch(text,mCaret.Column)
													?	mCaret.Column==caretColMatch.Index
														?	caretColMatch.Index+caretColMatch.Length
														:	caretColMatch.Index
													:	text.Length;
			Moved(false);
			break;
		case ECmd.StartOfWord:
			// At column 0 the caret goes to the end of the previous line.
			if(mCaret.Column==0)		{if(mCaret.Line>0)mCaret.Column=mLines[--mCaret.Line].FullTextLength;Moved(false);break;}
			text								=	ftLine0.FullText;
			separator							=	"";								// Special case.
			ch									=	text.ElementAt(mCaret.Column-1);
			// Looks at the character before the caret and searches right-to-left: past identifier
			// characters for a non-word character, or past spaces for a word character.
			if(ch.InIdentifier())
				separator="\\W(\\d*\\.?\\d*)";
			if(ch==' ')
				separator="\\w";
			if(string.IsNullOrEmpty(separator))	{--mCaret.Column;Moved(false);break;}
			re									=	new(separator,RegexOptions.RightToLeft);
			// The caret lands just after the match, or at 0 when there is none; in "foo bar",
			// caret 7 finds the space at 3 and moves to 4.
			mCaret.Column						=	re.IsMatch(text,mCaret.Column)
													?	re.Match(text,mCaret.Column).Index+1
													:	0;
			Moved(false);
			break;
		case ECmd.StartOfPage:
			mCaret.Line							=	mnTopLine;
			mCaret.Column						=	GetXGutter(mLines[mCaret.Line],XSpring);
			Moved(iKeepSpring:true);
			break;
		case ECmd.EndOfPage:
			// The line is never allowed past the last document line.
			mCaret.Line							=	Math.Min(mnTopLine+Math.Min(page-2,1),mLines.Count-1);
			mCaret.Column						=	GetXGutter(mLines[mCaret.Line],XSpring);
			Moved(iKeepSpring:true);
			break;
		case ECmd.StartOfDoc:
			mCaret.Line							=
						mCaret.Column			=	0;
			Moved(iKeepSpring:true);
			break;
		case ECmd.EndOfDoc:
			mCaret.Line							=	mLines.Count-1;
			mCaret.Column						=	mLines[mCaret.Line].FullTextLength;
			Moved(iKeepSpring:true);
			break;
		case ECmd.Down:
			if(mCaret.Line<mLines.Count-1)	{
											mCaret.Column=GetXGutter(mLines[++mCaret.Line],XSpring);
											Moved(iKeepSpring:true);
											}
			break;
		case ECmd.PageUp:
			// f runs from page-2 down to 0, so a 20-line page issues 19 Up commands, each reusing
			// the same spring.
			for(f=page-2;f>=0;--f)
				Command(ECmd.Up);
			break;
		case ECmd.PageDown:
			// Clamped to the last line. The column is taken from the spring on the line the caret
			// lands on.
			mCaret.Line							=	mCaret.Line+(page-2)>=mLines.Count?mLines.Count-1:mCaret.Line+(page-2);
			mCaret.Column						=	GetXGutter(mLines[mCaret.Line],XSpring);
			Moved(iKeepSpring:true);
			break;

		case ECmd.EndOfLine:
			mCaret.Column						=	ftLine0.FullTextLength;
			Moved(false);
			break;
		case ECmd.StartOfLine:
			int leadSpaceCount					=	ftLine0.LeadingSpaceCount;
			// Toggles between the first non-space column and 0: in "   x", caret 4 goes to 3, then
			// 0, then 3.
			mCaret.Column						=	mCaret.Column==leadSpaceCount?0:leadSpaceCount;
			Moved(false);
			break;

		case ECmd.Insert:
			if(IsReadOnly)						break;
			// A selection is replaced by the insert. ftLine0 is read again because the deletion
			// can merge lines and move the caret to another line.
			if(mSelEnd.Line!=-1)				{DeleteSelection();ftLine0=mLines[mCaret.Line];}
			ftLine0.Insert(mCaret.Column,mInsert);
			mCaret.Column						+=	mInsert.Length;
			OnLineChanged(mCaret.Line);
			Moved(false);
			IsDirty								=	true;
			break;
		case ECmd.Backspace:
			if(IsReadOnly)						break;
			// Cleared on the caret's starting line before any deletion.
			ftLine0.ExpectedType				=	null;
			if(!DeleteSelection())
			{
				// At column 0 the line is joined onto the previous one: "ab","cd" with the caret
				// at (1,0) gives "abcd" with the caret at (0,2).
				if(mCaret.Column==0)
				{
					if(mCaret.Line>0)
					{
						mCaret.Column			=	mLines[mCaret.Line-1].FullTextLength;
						mLines[mCaret.Line-1].Append(mLines[mCaret.Line]);
						mLines.RemoveAt(mCaret.Line);
						mCaret.Line--;
						OnLineChanged(mCaret.Line);
					}
				}
				else
				{
					// The column is decremented first, so the character before the caret is
					// removed.
					mLines[mCaret.Line].Delete(--mCaret.Column,1);
					OnLineChanged(mCaret.Line);
				}
				Moved(false);
			}
			IsDirty								=	true;
			break;
		case ECmd.Delete:
			if(IsReadOnly)						break;
			ftLine0.ExpectedType				=	null;
			if(DeleteSelection())				break;
			// Right then Backspace removes the character after the caret, and at the end of a line
			// joins the next line onto it.
			Command(ECmd.Right);
			Command(ECmd.Backspace);
			break;
		case ECmd.NewLine:
			if(IsReadOnly)						break;
			// The new line copies the current indentation; its text starts as one style-0 run
			// until OnLineChanged recolours it.
			ftl									=	new FTLine();
			if(mCaret.Column==ftLine0.FullTextLength)
				ftl.Runs.Add(new FTRun(new string(' ' ,ftLine0.LeadingSpaceCount),0));
			else
			{
				// Insert new line to right of cursor
				ftl.Runs.Add(new FTRun((mCaret.Column==0?"":new string(' ',ftLine0.LeadingSpaceCount))
											+(ftLine0.FullText.Substring(mCaret.Column,ftLine0.FullText.Length-mCaret.Column)),0));
				// Chop the remainder from the end of current line.
				mLines[mCaret.Line].Delete(mCaret.Column,ftLine0.FullTextLength-mCaret.Column);
			}
			// Example: "  foo bar" with the caret at 6 leaves "  foo " and adds "  bar", with the
			// caret at (next line, 2).
			mLines.Insert(mCaret.Line+1,ftl);
			OnLineChanged(mCaret.Line+1);
			mCaret.Column						=	ftLine0.LeadingSpaceCount;
			mCaret.Line++;
			Moved(false);
			IsDirty								=	true;
			break;

		case ECmd.Cut:
			CutSelection();
			break;
		case ECmd.Copy:
			CopySelection();
			break;
		case ECmd.Paste:
			PasteSelection();
			break; 
		}
		// Same scroll-into-view step as in incremental mode: caret 50 with page 20 gives the range
		// 32..50.
		if(mnTopLine>mCaret.Line || mLines.Count-1>mnBotLine)
			BA.Clamp(ref mnTopLine,mCaret.Line-page+2,mCaret.Line);
		InvalidateVisual();
	}

	/// <summary>
	/// Every call searches from where the search started, so typing more characters narrows the
	/// match from that origin rather than moving on from the last hit. A blank pattern does
	/// nothing.
	/// </summary>
	private void FindIncremental()
	{
		var prev							=	mIncrementalCaret;
		if(BStringExtensions.IsBlank(mIncrementalText))			return;
		var fromSearchText							=	mLines[prev.Line].FullText;
		// The starting line is searched first, without regard to case, from the starting column,
		// but only when the line is longer than the pattern.
		if (fromSearchText.Length>mIncrementalText.Length)
		{
			// Same line, further ahead.
			var Startpos					=	fromSearchText.IndexOf(mIncrementalText,Math.Min(prev.Column,fromSearchText.Length-2),StringComparison.OrdinalIgnoreCase);
			if (Startpos != -1)
			{														// Found on same line.
				mCaret.Column				=	Startpos;
				Moved(false);
				return;
			}
		}
		for(int ii=0;ii<mLines.Count;ii++)
		{
			int nline						=	(prev.Line+ii)%mLines.Count;
			int nPos						=	BStringExtensions.Index(mLines[nline].FullText,mIncrementalText);
			if (nPos==-1)					continue;
											// Match found.
			mCaret.Line						=	nline;
			// Here the caret goes after the match, while the same-line path puts it at the match
			// start.
			mCaret.Column					=	nPos+mIncrementalText.Length;
			Moved(false);
			return;
		}
	}
	/// <summary>
	/// Builds one Typeface and one FastTypeface per style, indexed like mStyles. mdyLine is reset
	/// so OnRender measures the line height again with the new faces.
	/// </summary>
	private void ComputeFaces()
	{
		mFaces							=	new Typeface[mStyles.Length];
		mGFaces							=	new FastTypeface[mStyles.Length];
		int nn							=	0;
		foreach (var s in mStyles)
		{
			mFaces[nn]					=	new Typeface(FontFamily,s.Style,s.Weight,FontStretches.Normal);
			mGFaces[nn]					=	new FastTypeface(FontFamily,mStyles[nn].Style,mStyles[nn].Weight);
			nn++;
		}
		mdyLine							=	0;
	}
	// The first line is taken from the selection start and the last up to the selection end.
	string SelectedLinesText(List<FTLine> lines)
		=>	string.Join("\r\n",lines.Select((x,i)=>i==0?x.FullText.Substring(mSelStart.Column):i==lines.Count-1?x.FullText.Substring(0,mSelEnd.Column):x.FullText));
	/// <summary>
	/// Copies a one-line selection as a substring and a multi-line selection through
	/// SelectedLinesText; with no selection nothing happens.
	/// </summary>
	protected virtual void CopySelection()
	{
		if(IsReadOnly)						return;
		if(mSelEnd.Line!=-1)
		{
			FTLine  selectionStart			=	mLines[mSelStart.Line];
			FTLine selectionEnd				=	mLines[mSelEnd.Line];
			if(selectionStart==selectionEnd)
				SetClipboardText(selectionStart.FullText.Substring(mSelStart.Column,mSelEnd.Column-mSelStart.Column));
			else
			{
				var lines					=	new List<FTLine>();
				for(int ii = mSelStart.Line;ii<=mSelEnd.Line;++ii)
					lines.Add(mLines[ii]);
				SetClipboardText(SelectedLinesText(lines));
			}
		}
	}
	/// <summary>
	/// Deletes only when the clipboard write succeeded, then moves the caret to the selection start
	/// and marks the document dirty.
	/// </summary>
	protected virtual void CutSelection()
	{
		if(IsReadOnly)						return;
		if(mSelEnd.Line!=-1)
		{
			FTLine selectionStart				=	mLines[mSelStart.Line];
			FTLine selectionEnd					=	mLines[mSelEnd.Line];
			if(selectionStart == selectionEnd)
			{
				string text			=	selectionStart.FullText;
				int len				=	mSelEnd.Column-mSelStart.Column;
				if (SetClipboardText(text.Substring(mSelStart.Column,len)))
					selectionStart.Delete(mSelStart.Column,len);
			}
			else
			{
				var lines			=	new List<FTLine>();
				for(int ii=mSelStart.Line;ii<=mSelEnd.Line;ii++)
					lines.Add(mLines[ii]);
				if(SetClipboardText(SelectedLinesText(lines)))
				   DeleteSelection();
			}
			// Keeps at least one line in the document, since Command indexes mLines by the caret
			// line.
			if(mLines.Count==0)	mLines.Add(new FTLine());
			OnLineChanged(mSelStart.Line);
			mCaret							=	mSelStart;
			Moved(false);
			IsDirty							=	true;
		}
	}
	/// <summary>
	/// Returns false when there is no selection. Otherwise it removes the selected text, puts the
	/// caret at the selection start, clears the selection through Moved, and returns true.
	/// </summary>
	protected virtual bool DeleteSelection()
	{
		if(mSelEnd.Line!=-1)
		{
			FTLine selectionStart					=	mLines[mSelStart.Line];
			FTLine selectionEnd						=	mLines[mSelEnd.Line];
			if(selectionStart==selectionEnd)
				selectionStart.Delete(mSelStart.Column,mSelEnd.Column-mSelStart.Column);
			else
			{
				// Cuts the first line after the start column, strips the last line up to the end
				// column, and joins what is left of the last line onto the first.
				selectionStart.Delete(mSelStart.Column,int.MaxValue);
				selectionEnd.Delete(0,mSelEnd.Column);
				selectionStart.Append(selectionEnd);
				// Removes from the bottom up so that removing one line does not shift the indexes
				// still to be removed.
				for(int ii=mSelEnd.Line;ii>mSelStart.Line;--ii)
				{
					mLines.RemoveAt(ii);
				}
			}
			OnLineChanged(mSelStart.Line);
			mCaret					=	mSelStart;
			Moved(false);
			IsDirty					=	true;
			return true;
		}
		return false;
	}
	/// <summary>
	/// Draws the search pattern in a 200-pixel box at the top right while incremental search is
	/// active.
	/// </summary>
	private void DrawIncrementalSearch(DrawingContext dc)
	{
		if (miIncremental)
		{
			dc.DrawRectangle(mbrIncrementalBgrd,null,
							 new Rect(ActualWidth-200,0,200,mdyLine+1));
			Typeface face					=	new Typeface(FontFamily,FontStyles.Normal,FontWeights.Normal,FontStretches.Normal);
			var text=new FormattedText(mIncrementalText??"",mCulture,FlowDirection.LeftToRight,face,FontSize,mbrIncrementalText,BA.DPIScale);
			dc.DrawText(text,new Point(ActualWidth-200+4,0));
		}
	}
	/// <summary>
	/// Line numbers are 1-based, drawn two points smaller than the text and right-aligned 6 pixels
	/// inside the gutter.
	/// </summary>
	private void DrawLineNumbers(DrawingContext dc)
	{
		dc.DrawRectangle(
			mbrLineNumBgrd,
			null,
			new Rect(0,0,LMargin-2,ActualHeight));
		var	dyLow							=	ActualHeight;
		var dy								=	(double)TOP_MARGIN;
		Typeface face						=	new Typeface(FontFamily,FontStyles.Normal,FontWeights.Normal,FontStretches.Normal);
		double size							=	FontSize;
		for(int ii=0;;++ii)
		{
			int nLine						=	ii+mnTopLine;
			// Stops below the panel or after the last line.
			if(dy>dyLow || nLine>=mLines.Count)		break;
			FormattedText text				=	new((nLine+1).ToString(),mCulture,
													FlowDirection.LeftToRight,face,size-2,mbrLineNumber,BA.DPIScale);
			dc.DrawText(text,new Point(LMargin-text.Width-6,dy+2));
			dy								+=	mdyLine;
		}
	}
	private void DrawThumb(DrawingContext dc)
	{
		var pageheight						=	mnBotLine-mnTopLine+1;
		if(pageheight==mLines.Count-1)		return;
		var linesize						=	(double)pageheight/mLines.Count*mdyLine;
		mThumbHeight				=	pageheight*linesize;
		// Never shorter than 24 pixels, so it stays easy to grab.
		mThumbHeight				=	Math.Max(mThumbHeight,24);
		mThumbYPos					=	miThumbDragging
											?	(mThumbYPos+mDragOffset).Clamp(0,(mLines.Count-pageheight)*linesize)
											:	mnTopLine*linesize;
		dc.DrawRoundedRectangle(mbrThumbBgrd,null,
				 new Rect(ActualWidth-SCROLL_WIDTH,mThumbYPos,THUMB_WIDTH,mThumbHeight),THUMB_RADIUS,THUMB_RADIUS);
	}
	/// <summary>
	/// The top line is clamped so a full page stays visible: with 100 lines and 20 visible it is at
	/// most 80. The page size comes from the last render.
	/// </summary>
	private void Scroll(int delta)
	{
		var nLine							=	mnTopLine+delta;
		var pageheight						=	Math.Max(1,mnBotLine-mnTopLine+1);
		nLine								=	IntExtensions.Clamp(nLine,0,mLines.Count-pageheight);
		if(nLine!=mnTopLine)
		{	mnTopLine=nLine;
			InvalidateVisual();	
		}
	}
	/// <summary>
	/// True when the mouse is in the rightmost SCROLL_WIDTH pixels.
	/// </summary>
	private bool InsideScroll() => BA.GetMousePos(this).X>ActualWidth-SCROLL_WIDTH;
	private void ScrollPage()
	{
		var pt								=	BA.GetMousePos(this);
		// Clicking on the thumb itself does not page.
		if(pt.Y>=mThumbYPos && pt.Y<=mThumbYPos+mThumbHeight)	return;
		// The first call waits 400 ms before repeating, and later ticks every 60 ms.
		mTimer.Interval						=	mTimer.Enabled?60:400;
		mTimer.Enabled						=	true;
		// Scrolls one line less than the visible count toward the mouse.
		var page							=	mnBotLine-mnTopLine;
		Scroll(pt.Y<mThumbYPos?-page:page);
	}
	private void DrawSelection(DrawingContext dc)
	{
		if(mSelEnd.Line==-1)	return;
		// Swapping the fields themselves leaves start and end in document order for later copy,
		// cut and delete.
		if (mSelStart.CompareTo(mSelEnd)>0)		BA.Swap(ref mSelStart,ref mSelEnd);
		double dyHi							=	(double)TOP_MARGIN;
		double dyLow						=	ActualHeight;
		for(int ii=0;;ii++)
		{
			int nLine						=	ii+mnTopLine;
			if(dyHi>dyLow || nLine>=mLines.Count)	break;
			if(nLine>=mSelStart.Line && nLine<=mSelEnd.Line)
			{
				double x1					=	0;
				var line					=	mLines[nLine];
				if (nLine==mSelStart.Line)	x1=GetXPixel(line,mSelStart.Column);
				// The first line starts at the start column, middle lines span their full text
				// width, and the last line ends at the end column.
				double x2					=	nLine==mSelEnd.Line?GetXPixel(line,mSelEnd.Column):GetXPixel(line,line.FullTextLength);
				// The x origin matches the one GetTextPt uses, so highlights line up with hit
				// testing when scrolled sideways.
				var rect=new Rect(
		x1				+ (mxStartPos < 0 ? mxStartPos : LMargin),
		dyHi			-0.5, x2 - x1,mdyLine + 0.5);
				dc.DrawRectangle(mbrSelection,null,rect);
			}
			dyHi							+=	mdyLine;
		};
	}
	/// <summary>
	/// The start is reset from the anchor on every call, so the swap in DrawSelection never builds
	/// up; the caret follows the moving end.
	/// </summary>
	private void ExtendSelection(TextPt pt)
	{
		mSelStart							=	mSelAnchor;
		mCaret								=
			mSelEnd							=	pt;
	}
	/// <summary>
	/// Paused while the thumb is dragged. Redrawing at 7 hides the caret, and at 14 OnRender resets
	/// the clock and shows it again.
	/// </summary>
	protected virtual void EditorHeartbeat(object? sender,EventArgs e)
	{
		if(miThumbDragging)					return;
		// Paused while the thumb is dragged; otherwise it hides the caret at CARET_TICK and starts
		// the cycle again at twice that.
		if(++mnCaretClock==CARET_TICK || mnCaretClock>=CARET_TICK*2)
													InvalidateVisual();
		if(--mnHoverCountdown==0 && mHoverRun!=null)
													ShowTooltip(true);
	}
	private FTRun GetTokenAt(Point pt)
	{
		// Returns null above the first or below the last line.
		int nLine							=	(int)((pt.Y-TOP_MARGIN)/mdyLine)+mnTopLine;
		if(nLine<0 || nLine>=mLines.Count) return null;
		return GetTokenFromX(mLines[nLine], pt.X-(mxStartPos<0?mxStartPos:LMargin));
	}
	private TextPt GetTextPt(Point pt)
	{
		TextPt tp							=	new();
		// The line is clamped, so clicks below the text land on the last line.
		tp.Line								=	((int)((pt.Y-TOP_MARGIN)/mdyLine)+mnTopLine).Clamp(0,mLines.Count-1);
		tp.Column							=	GetXGutter(mLines[tp.Line], pt.X-(mxStartPos<0?mxStartPos:LMargin));
		return tp;
	}
	/// <summary>
	/// Subtracts each run's width in turn and returns the first run that reaches x, or null past
	/// the end of the line.
	/// </summary>
	private FTRun GetTokenFromX(FTLine line, double x)
	{
		foreach(var token in line.Runs)
		{
			var ft							=	MakeFText(token.NStyle,token.Text);
			var w							=	ft.WidthIncludingTrailingWhitespace;
			if (x<=w)		return				token;
			x								-=	w;
		};
		return null;
	}
	/// <summary>
	/// Turns a pixel x into a column. Runs wholly left of x add their length; inside the run that
	/// holds x, the character boundary whose prefix width is nearest wins. With 8-pixel characters
	/// and x 13 the distances are 13, 5 and 3, giving column 2.
	/// </summary>
	private int GetXGutter(FTLine line,double x)
	{
		int gutter							=	0;
		foreach(var token in line.Runs)
		{
			var ft							=	MakeFText(token.NStyle,token.Text);
			var w							=	ft.WidthIncludingTrailingWhitespace;
			if(x<w)
			{	// Nearest character boundary inside this run.
				string text					=	token.Text;
				int nBest					=	0;
				double dBest				=	double.MaxValue;
				for(int ii=0;ii<=text.Length;ii++)
				{
					double dist				=	Math.Abs(MakeFText(token.NStyle,text.Substring(0,ii)).WidthIncludingTrailingWhitespace-x);
					if(dist<dBest)			{dBest=dist;nBest=ii;}
					// At most 121 boundaries are measured in one run.
					if(ii==120)				break;
				}
				gutter						+=	nBest;
				break;
			}
			x								-=	w;
			gutter							+=	token.Text.Length;
		}
		return gutter;
	}
	/// <summary>
	/// The inverse of GetXGutter: whole run widths before the column plus the prefix width in its
	/// run. A column past the end gives the full line width.
	/// </summary>
	private double GetXPixel(FTLine line, int nGutter)
	{
		double w							=	0;
		foreach(var token in line.Runs)
		{
			int length						=	token.Text.Length;
			if (nGutter>=length)
			{
				var ft						=	MakeFText(token.NStyle,token.Text);
				nGutter						-=	length;
				w							+=	ft.WidthIncludingTrailingWhitespace;
			}
			else
			{
				w							+=	MakeFText(token.NStyle,token.Text.Substring(0,nGutter)).WidthIncludingTrailingWhitespace;
				break;
			}
		}
		return w;
	}
	/// <summary>
	/// Values outside 0..Count are ignored; the move goes through Command, so spring and scrolling
	/// apply.
	/// </summary>
	public void GoTo(int nLine)
	{
		if(nLine<0 || nLine>mLines.Count)			return;
		if(nLine==mLines.Count)		{mCaret.Line=Math.Max(0,nLine-2);Command(ECmd.Down);return;}
		mCaret.Line									=	nLine;
		Command(ECmd.Up);
	}
	private void IntellisenseSelected()
	{
		// Clicks with no list or no selected item do nothing.
		if(mListBox.ItemsSource==null)		return;
		if(mListBox.SelectedIndex<0)		return;
		var token							=	mListBox.SelectedItem.ToString();
		mIntellisense.IsOpen				=	false;
		InsertIntellisenseText(token);
	}
	/// <summary>
	/// Every width measurement goes through here at mSize with the style's face, building the faces
	/// first when needed.
	/// </summary>
	private FormattedText MakeFText(int nStyle,string text)
	{
		if(mFaces==null)	ComputeFaces();
		return new(text,mCulture,FlowDirection.LeftToRight,mFaces[nStyle],mSize,mStyles[nStyle].Foreground,BA.DPIScale);
	}
	/// <summary>
	/// Called after every caret change. Outside selection extension it drops the selection and
	/// re-anchors at the caret. Vertical moves pass iKeepSpring so the pixel column survives.
	/// </summary>
	protected void Moved(bool iKeepSpring = false)
	{
		if(!miExtendingSelection)
		{
			mSelEnd.Line					=	-1;
			mSelAnchor						=	mCaret;
		}
		if(!iKeepSpring)		mxSpring	=	double.NaN;
		if(!miMouseDown)		mCaretPrev	=	mCaret;
	}
	/// <summary>
	/// Splits on CR and LF with empty entries removed, so blank clipboard lines vanish: "a", "",
	/// "b" pastes two lines. A single line goes through Insert and replaces any selection.
	/// </summary>
	protected virtual void PasteSelection()
	{
		if(IsReadOnly)						return;
		var text							=	Clipboard.GetText();
		var lines							=	text.Split(
			"\r\n".ToCharArray(),StringSplitOptions.RemoveEmptyEntries);
		if (lines.Length==1)				//	we use paste for one line replacing selection
			{mInsert=lines[0];
			Command(ECmd.Insert);
			return;
			}
		
		if(mSelEnd.Line!=-1)				DeleteSelection();
		
		for(int ii=0;ii<lines.Length;ii++)
		{
			var    run=new FTRun(lines[ii],0);
			var line							=	ii==0?mLines[mCaret.Line]:new FTLine();
			
			if(ii==0)
			{
			mInsert								=	lines[0];	// Plain text insert
			// On a whitespace-only line the caret steps back by the indentation, not below 0.
			if (string.IsNullOrWhiteSpace(line.FullText))
				mCaret.Column = Math.Max(0,mCaret.Column-line.LeadingSpaceCount);
			line.Insert(mCaret.Column,mInsert);
			mCaret.Column						+=	mInsert.Length;
			}
			else
			{
					// Each later line becomes a new single style-0 run below the caret, and the
					// caret goes to its end.
					line.Runs.Add(run);
				mLines.Insert(mCaret.Line+1,line);
					mCaret.Column				=	line.FullText.Length;
					mCaret.Line++;
				}
			OnLineChanged(mCaret.Line);
			}
		mCaret.Column							=	mLines[mCaret.Line].FullTextLength;
		Moved(false);
		IsDirty									=	true;
    	}
	/// <summary>
	/// Returns false when the clipboard call throws COMException, so CutSelection keeps the text.
	/// </summary>
	protected static bool SetClipboardText(string text)
	{
		try
		{
			Clipboard.SetDataObject(text,copy:true);
		}
		catch (COMException)
		{return false;}
		return true;
	}
	/// <summary>
	/// Selects the first item and places the list one line below the caret: top 10, caret 13 and
	/// 20-pixel lines give 84.
	/// </summary>
	protected void ShowIntellisense(List<string> text)
	{
	    mListBox.ItemsSource					=	text;
	    mIntellisense.Child						=	mListBox;
	    mListBox.SelectedIndex					=	0;
	    mIntellisense.IsOpen					=	true;
	    mIntellisense.PlacementTarget			=	this;
	    var pt									=	GetXPixel(mLines[mCaret.Line],mCaret.Column);
	    mIntellisense.HorizontalOffset			=	pt+LMargin;
	    mIntellisense.VerticalOffset			=	(mdyLine)*(1+Math.Abs(mnTopLine-mCaret.Line))+TOP_MARGIN;
	}
	private void ShowTooltip(bool iShow)
	{
		// Only a hovered run with an Error opens the tooltip; otherwise it closes.
		if(iShow && mHoverRun!=null && mHoverRun.Error!=null)
		{
			var txt							=	new TextBlock() { Text = mHoverRun.Error,Padding=Geo.Thk(5,1,5,1) }.SetFont(Theme.EFont.Std);
			mTooltip.Child					=	new Border() {BorderBrush=Brushes.Black,
																		Background=Brushes.LightGoldenrodYellow,
																		BorderThickness=Geo.Thk(1),
																		Child=txt};
			// Finds the visible line that holds this exact run object and puts the tooltip under
			// the run's first character.
			for(int ii=mnTopLine;ii<=mnBotLine;ii++)
			{
				FTLine line					=	mLines[ii];
				int ix						=	line.Runs.IndexOf(mHoverRun);
				if(ix==-1)					continue;
				double yt					=	(ii-mnTopLine+1)*mdyLine+TOP_MARGIN;
				mTooltip.PlacementTarget	=	this;
				mTooltip.Placement			=	PlacementMode.Relative;
				int nx=0;
				for(int token=0;token<ix;token++)
					nx						+=	line.Runs[token].Text.Length;
				mTooltip.HorizontalOffset	=	GetXPixel(line,nx)+LMargin;
				mTooltip.VerticalOffset		=	yt;
				mTooltip.IsOpen				=	true;
				return;
			}
		}
		mTooltip.IsOpen						=	false;
	}
	/// <summary>
	/// The first read after a reset takes the caret's pixel x, and later vertical moves reuse it.
	/// </summary>
	private double XSpring
	{
		get
		{
			if (double.IsNaN(mxSpring)) mxSpring = mxCursor;
			return mxSpring;
		}
	}
	/// <summary>
	/// Drops the faces and every line's cached glyphs, so both are rebuilt on the next render.
	/// </summary>
	private void ResetGlyphs()
	{
		mFaces					=	null;
		mLines?.ForEach(a=>a.ResetGlyphs());
	}
	/// <summary>
	/// A run's glyph is cached with its origin and rebuilt when the origin moves. Empty runs get
	/// none, and Width is filled in so OnRender can advance x.
	/// </summary>
	private void UpdateGlyph(FTRun run,double x,double y)
	{
		if (run.PtGlyph.X!=x || run.PtGlyph.Y!=y)
			run.Glyph=null;
		if (run.Glyph == null && run.Text.Length > 0)
			run.Glyph = mGFaces[run.NStyle].MakeGlyphRun(run.Text,mSize,run.PtGlyph=new (x,y), out run.Width);
	}
	/// <summary>
	/// Any key closes the completion popup. Printable characters arrive through OnTextInput
	/// instead, and only keys mapped to a command are marked handled.
	/// </summary>
	protected override void OnKeyDown(KeyEventArgs e)
	{
		ECmd ecmd							=	ECmd.Null;
		if(mIntellisense.IsOpen)			mIntellisense.IsOpen=false;
		miMouseDown							=	false;
		bool	ctrl						=	(Keyboard.Modifiers & ModifierKeys.Control) != 0;
		bool	shift						=	(Keyboard.Modifiers & ModifierKeys.Shift) != 0;
		switch(e.Key)
		{
		case Key.I:			if(ctrl)		ecmd=ECmd.StartIncrementalSearch;						break;
		case Key.Escape:	if(miIncremental)	ecmd=ECmd.EndIncrementalSearch;					break;
		case Key.Left: 		ecmd			=	ctrl?ECmd.StartOfWord:ECmd.Left;				break;
		case Key.Right: 	ecmd			=	ctrl?ECmd.EndOfWord:ECmd.Right;				break;
		case Key.Up: 		ecmd			=	ECmd.Up;		  									break;
		case Key.Down:		ecmd			=	ECmd.Down;		  									break;
		case Key.PageUp:	ecmd			=	ctrl?ECmd.StartOfPage:ECmd.PageUp;					break;
		case Key.PageDown:	ecmd			=	ctrl?ECmd.EndOfPage:ECmd.PageDown;					break;
		case Key.Home: 		ecmd			=	ctrl?ECmd.StartOfDoc:ECmd.StartOfLine;				break;
		case Key.End: 		ecmd			=	ctrl?ECmd.EndOfDoc:ECmd.EndOfLine;					break;
		case Key.Back:		ecmd			=	ECmd.Backspace;		  								break;
		case Key.Delete:	ecmd			=	ECmd.Delete;		  								break;
		case Key.Enter:		ecmd			=	ECmd.NewLine;		  								break;
		// Tab inserts three spaces.
		case Key.Tab:		mInsert			=	new String(' ',3);	ecmd=ECmd.Insert;				break;
		case Key.A:			if(ctrl)		ecmd=ECmd.SelectAll;	  								break;
		case Key.C:			if(ctrl)		ecmd=ECmd.Copy;		  	  								break;
		case Key.V:			if(ctrl)		ecmd=ECmd.Paste;	  	  								break;
		case Key.X:			if(ctrl)		ecmd=ECmd.Cut;	 	  	  								break;
		}
		// Shift turns a move into its Select form: Shift+Home gives StartOfLine 9 plus 14,
		// SelectStartOfLine 23.
		if(shift && ecmd>=ECmd.Left && ecmd<=ECmd.EndOfLine)
			ecmd								+=	14;
		if (ecmd != ECmd.Null)	{Command(ecmd);e.Handled=true;}
	}

	#region Mouse_handlers
	/// <summary>
	/// Selects the word under the caret: StartOfWord anchors at the word start, and SelectEndOfWord
	/// extends to its end.
	/// </summary>
	protected override void OnMouseDoubleClick(MouseButtonEventArgs e)
	{
		if(InsideScroll())			return;
		Command(ECmd.StartOfWord);
		Command(ECmd.SelectEndOfWord);
	}

	/// <summary>
	/// Captures the mouse so drags keep coming here. Shift extends from the anchor, a click in the
	/// scroll strip pages, and any other click places the caret and clears the selection.
	/// </summary>
	protected override void OnMouseDown(MouseButtonEventArgs e)
	{
		if(miThumbDragging)			return;
		Mouse.Capture(this);
		miMouseDown					=	true;
		Focus();
		mTimer.Enabled				=	false;
		var pt = GetTextPt(BA.GetMousePos(this));
		if((Keyboard.Modifiers&ModifierKeys.Shift)!=0)
		{	// Extending the selection.
			ExtendSelection(pt);
		}
		else if (InsideScroll())
		{
			ScrollPage();
		}
		else          {mCaret=pt;Moved();}
		// The press point is kept as the reference for thumb dragging.
		mptPrev						=	BA.GetMousePos(this);
		InvalidateVisual();
		e.Handled					=	true;
	}
	protected override void OnMouseMove(MouseEventArgs e)
	{
		Point ptMouse					=	BA.GetMousePos(this);
		bool inScroll					=	InsideScroll();
		Cursor							=	inScroll?Cursors.Arrow:Cursors.IBeam;
		if(0!=(e.LeftButton&MouseButtonState.Pressed) && Mouse.Captured!=null)
		{
			if(miThumbDragging)
			{
				// The previous offset is taken away first so that it is not counted twice once the
				// new offset from the press point is worked out.
				mThumbYPos				-=	mDragOffset;
				mDragOffset				=	(mptPrev.Y<ptMouse.Y?1:-1)*Math.Abs(mptPrev.Y-ptMouse.Y);
				var pageheight			=	Math.Max(1,mnBotLine-mnTopLine+1);
				var	linesize			=	(double)pageheight/mLines.Count*mdyLine;
				// The top line follows the thumb position divided by pixels per line, clamped so a
				// full page stays visible.
				var	nLine				=	(int)((mThumbYPos+mDragOffset)/linesize);
				nLine					=	IntExtensions.Clamp(nLine,0,mLines.Count-pageheight);
				mnTopLine				=	nLine;
				InvalidateVisual();
				return;
			}
			// A drag that starts in the strip becomes a thumb drag; any other drag extends the
			// selection to the mouse.
			if(!(miThumbDragging=inScroll))
				{ExtendSelection(GetTextPt(ptMouse));InvalidateVisual();return;}
		}
		else
		{
			var ht						=	GetTokenAt(BA.GetMousePos(this));
			// With no button down, moving onto a new run restarts the hover countdown.
			if(ht==null)				{mnHoverCountdown=0;ShowTooltip(false);}
			else
				if(ht!=mHoverRun)
						{mnHoverCountdown=5;ShowTooltip(false);}
			mHoverRun				=	ht;
		}
	}

	protected override void OnMouseUp(MouseButtonEventArgs e)
	{
		mTimer.Enabled					=	false;
		Mouse.Capture(null);
		miThumbDragging					=	false;
		mDragOffset						=	0;
	}

	protected override void OnMouseWheel(MouseWheelEventArgs e)
	{
		// Three lines per wheel notch; a negative delta scrolls down.
		Scroll(e.Delta<0?3:-3);
	}
	protected override void OnTextInput(TextCompositionEventArgs e)
	{
		// Only single characters from space up to 127 are inserted; control keys arrive through
		// OnKeyDown.
		if(e.Text.Length==1 && e.Text[0]>=' ' && e.Text[0]<=127)
		{
			mInsert						=	e.Text;
			Command(ECmd.Insert);
		}
	}
	#endregion Mouse_handlers
	protected override void OnPreviewKeyDown(KeyEventArgs e)
	{
		// Popup keys are handled at the preview stage, and marking them handled keeps OnKeyDown
		// from treating them as editor keys.
		PopupKeyHandler(e);
	}
	protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
	{
		base.OnPropertyChanged(e);
		switch(e.Property.Name)
		{
		// mSize is only updated here, and a change of size or family drops the cached faces and
		// glyphs.
		case nameof(FontSize): mSize = FontSize;ResetGlyphs();break;
		case nameof(FontFamily):ResetGlyphs();break;
		}
	}
	protected override void OnRender(DrawingContext dc)
	{
		// Any render other than the caret-off one restarts the blink, so the caret shows right
		// after an edit.
		if (mnCaretClock != CARET_TICK)	mnCaretClock=0;
		var	dyLow							=	ActualHeight;
		var dxLow							=	ActualWidth;
		dc.DrawRectangle(mbrWhite,null,new Rect(0,0,dxLow,dyLow));
		if(mDoc==null)						return;
		dc.PushClip(new RectangleGeometry(new(0,0,dxLow,dyLow)));
		if(mFaces==null)					ComputeFaces();
		var	dyBaseline						=	mGFaces[0].GTF.Baseline*mSize;
		var	dy								=	(double)TOP_MARGIN;
		// Measured once per face build from "Ay", then rounded.
		if(mdyLine==0)
			mdyLine							=	Math.Round(MakeFText(0,"Ay").Height+0.25);
		var	dxChar							=	MakeFText(0,"A").Width;
		var	nxChars							=	(int)((dxLow-LMargin)/dxChar);		// Visible screen width in chars.
		// The selection goes on first, so text is drawn over it.
		if(mSelEnd.Line!=-1)
			DrawSelection(dc);
		for(int ii=0;;ii++)
		{
			double	dx							=	LMargin;
			// Shifts the text left when the caret column would pass the right edge: 400 pixels at
			// 8 pixels a character gives 50 columns, so column 60 shifts it by 80 pixels.
			if(dxLow-LMargin<dxChar*mCaretPrev.Column)
			{
				mxStartPos					=
				dx							=	dx-(mCaretPrev.Column-nxChars)*dxChar;
			}
			else
				mxStartPos					=	0;
			int nLine						=	ii+mnTopLine;
			// Stops before a line that would not fit completely; mnBotLine ends as the last line
			// drawn.
			if(dy+mdyLine>dyLow || nLine>=mLines.Count)		break;
			var line						=	mLines[mnBotLine=nLine];
			
			if (nLine==mCaret.Line)
				dc.DrawRectangle(mbrCurrentLine,null,new Rect(0,dy,dxLow,mdyLine));
			int xToken							=	0;
			foreach (var run in line.Runs)
			{
				// Past the limit a temporary run is drawn, cut short with "...", and the rest of
				// the line is skipped.
				bool truncatedLine				=	xToken+run.Text.Length>MAX_CHARS_PERLINE_DRAWN;
				FTRun trun						=	truncatedLine?new FTRun(run.Text.Substring(0,MAX_CHARS_PERLINE_DRAWN-xToken)+"...",run.NStyle):run;
				UpdateGlyph(trun,dx,dy+dyBaseline);
				dc.DrawGlyphRun(mStyles[trun.NStyle].Foreground,trun.Glyph);
				if(trun.Error!=null)
				{
					double dy1=dy+mdyLine-2;
					dc.DrawLine(mSquigglePen,new Point(dx,dy1),new Point(dx+trun.Width,dy1));
				}
				if(truncatedLine)	break;
				dx								+=	trun.Width;
				xToken							+=	run.Text.Length;
			}
			if(nLine==mCaret.Line)
			{
				// Taken as the column times the width of "A", not from the run widths.
				mxCursor						=	mCaret.Column*dxChar;
				double xx;								// Cursor x-pixel.
				if(dxLow-LMargin<dxChar*mCaretPrev.Column)
				//	this is really ugly but need to deal with the panel being scrolled horizontally
					xx							=	miMouseDown
													?	mxCursor-Math.Abs(mxStartPos) 
													:	LMargin+(mCaret.Column*dxChar-Math.Abs((mCaret.Column-nxChars)*dxChar));
				else
					xx							=	mxCursor+LMargin-1;
				// The caret is a 2-pixel red bar, drawn only in the on half of the blink and while
				// the panel has focus.
				if(mnCaretClock<7 && IsFocused)
					dc.DrawRectangle(Brushes.Red,null,new(xx,dy,2,mdyLine));
			}
			dy								+=	mdyLine;
		}
		// The gutter is drawn after the text, covering any text scrolled under it.
		DrawLineNumbers(dc);
		Column							=	mCaret.Column+1;
		Line							=	mCaret.Line+1;
		DrawIncrementalSearch(dc);
		DrawThumb(dc);
		dc.Pop();
	}
	/// <summary>
	/// Acts only while the popup is open with a ListBox. Tab or Enter accept the item, and Shift
	/// with semicolon or 0 accept it with ":" or ")". Escape closes the popup. Up and Down move
	/// focus into the list, and any other key returns focus to the editor.
	/// </summary>
	protected virtual void PopupKeyHandler(KeyEventArgs e)
	{
	bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
		if(mIntellisense.Child is not ListBox lb)		return;
		ListBoxItem? selected			=	null;
		if (lb.SelectedIndex >= 0)
			selected=lb.ItemContainerGenerator.ContainerFromIndex(lb.SelectedIndex) as ListBoxItem;
		string AddToken					=	"";
		if(mIntellisense.IsOpen)
		{
			switch(e.Key)
			{
			case Key.Tab:
			case Key.Enter:
			if (lb.SelectedItem != null)
			{
				mIntellisense.IsOpen = false;
				AddToken			=	lb.SelectedItem.ToString();
				e.Handled			=	true;
			}
				break;
			case Key.Escape:
				mIntellisense.IsOpen		=	false;
				lb.SelectedItem				=	null;
				e.Handled					=	true;
				Focus();
				break;
			case Key.OemSemicolon:
				if(shift && lb.SelectedItem!=null)
				{
					mIntellisense.IsOpen	=	false;
					AddToken				=	lb.SelectedItem.ToString()+":";
					e.Handled				=	true;
				}
				break;
			case Key.D0:
				if(shift && lb.SelectedItem!=null)
				{
					mIntellisense.IsOpen	=	false;
					AddToken				=	lb.SelectedItem.ToString()+")";
					e.Handled				=	true;
				}
				break;
			case Key.Up:
				if(selected!=null)		{selected.Focus();e.Handled=true;}
				break;
			case Key.Down:
				if(selected!=null)		{selected.Focus();e.Handled=true;}
				break;
			default:
				Focus();
				break;
			}
			if(!string.IsNullOrEmpty(AddToken))	InsertIntellisenseText(AddToken);
		}
	}
}
