/*
 * Builds and manages one nested sheet layout: it places part placements on a sheet, keeps them
 * inside the sheet margins, and owns the sheet's size, grain, non-rectangular contours, clamps and
 * measuring points. It writes and reads the layout as a zip archive holding a serialized package,
 * an optional thumbnail, an optional INI summary and optional per-part geometry entries. It
 * produces warnings, time estimates and NC code, and a machine folder's post.cs can override the
 * code generator. It also overrides the base arranger's sequencing. Part-wise sequencing groups
 * cut atoms into PartCity nodes, nests them by containment and orders the top-level ones with the
 * PartSorter travelling-salesman adapter, with a separate pass per head on multi-head gantries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Text;
using System.IO;
using System.Collections.Immutable;

namespace Flux
{
/// <summary>
/// Holds sheet state in private fields that most setters guard with a change test. Each real change
/// fires a property event and sets CollisionDirty or CodeDirty, so views and collision checks
/// refresh lazily instead of recomputing inside the setter.
/// </summary>
public sealed class Layout : FlatArranger
{
	private Guid mGuid;
	/// <summary>
	/// Created lazily on first read, so a layout that never asks for its Guid never gets one, and
	/// an empty stored value is replaced on the next read.
	/// </summary>
	public Guid Guid{ get{ if( mGuid == Guid.Empty ) mGuid= Guid.NewGuid(); return mGuid; } }
	/// <summary>
	/// Holds the value Checkin returned during the last repository save. It is null when no
	/// repository handled the save.
	/// </summary>
	internal int? _SavedToRepo;
	internal Guid _TcNcGuid;
	private SheetSliceAdapter _SheetSliceAdaptor;
	private string mName;
	[AuDefault("")]
	private string mSheetName = string.Empty;
	public string Name{ get{ return mName; } set{ mName= value; } }
	public string SheetName{ get{ return mSheetName; } set{ mSheetName= value; } }
	/// <summary>
	/// Units come from the owning part's info when a single part owns the layout, otherwise from
	/// the global default.
	/// </summary>
	public override EUnit Unit => mOwner?.Info.Unit ?? FX.DefaultUnit;
	public Dictionary<string, string> Dict = new();
	public string CodeFilePath;
	public Point2 PtCustomNCOrigin= Point2.Nil;
	private bool _diagnostic;
	public bool Diagnostic {
		get => _diagnostic;
		set => _diagnostic = value;
	}
	private string mAuthor;
	public string Author{ get{ return mAuthor; } set{ mAuthor= value; } }
	private string mFilename;
	public string Filename{ get{ return mFilename; } set{ mFilename= value; } }
	private int mCopies= 1;
	public int Copies
	{
		get{ return mCopies; }
		// The NestedIn event fires only on a real change, so assigning the same count twice raises
		// nothing.
		set
		{
			if( mCopies != value )
			{
				mCopies= value;
				PFire( EProp.NestedIn );
			}
		}
	}

	private static Layout	sCurrent;
	public Material Material => Config.Material;

	private float[] mClamps;
	private float mLoadPosition;
	private Point2[] mOVSPos;
	private Size2 mSheetSize;
	private Margin2 mSheetMargin;
	private EGrain mSheetGrain;
	private Pline[] mSheetContours;
	/// <summary>
	/// Starts empty rather than default, because most operations on a default ImmutableArray throw.
	/// PostLoad repeats this reset for deserialized instances.
	/// </summary>
	private ImmutableArray<SheetMeasurePt> mSheetMeasurePts = ImmutableArray.Create<SheetMeasurePt>();
	/// <summary>
	/// Set whenever the sheet size or the measure-point list changes. MeasurePts then checks the
	/// stored points against PossibleMeasurePts on its next read.
	/// </summary>
	private bool _validateMeasurePts;
	private Part mOwner;
	private Estimates mEstimate;
	private List<LayPart> _partList;
	private int mMainProgNo;
	/// <summary>
	/// Primary and secondary machining bounds for the current sheet size. ResetSheetMachiningBounds
	/// fills them, and IsContourOutsideMachiningBound reads them, so the reset has to run first.
	/// </summary>
	private Bound2 _pb= Bound2.Empty;
	private Bound2 _sb= Bound2.Empty;


	public NestPattern Pattern { get; internal set; }
	public static Layout Current { get => sCurrent; set => sCurrent = value; }

	public float[] Clamps { get => mClamps; set => mClamps = value; }
	public float LoadPosition { get => mLoadPosition; set => mLoadPosition = value; }
	public Point2[] OVSPos { get => mOVSPos; set => mOVSPos = value; }

	/// <summary>
	/// Each access builds a new wrapper over Config, so edits made through the result go to Config
	/// itself and not to a cached copy.
	/// </summary>
	public LayoutSettings Settings => new LayoutSettings( Config );
	public LaserSeqSettings SettingsLaserSeq => new LaserSeqSettings( Config );
	public LayoutViewSettings DisplaySettings => new LayoutViewSettings( Config );

	private Layout()
	{ }
	private Layout( CutConfig config ) : base( config )
	{ }
	/// <summary>
	/// Builds a single-part layout from the part's quick-nest settings. An empty outline gets one
	/// placement at the margin corner. A singleton, a part under 2 units in either direction, or a
	/// sheared sheet gets one placement. Anything else is filled in a grid by OnePartNester. The
	/// result is then moved to the start corner, and clamps, the detect line and the adapters are
	/// set up.
	/// </summary>
	public Layout( Part part, bool iSingleton= false ) : this( part.CutTech.Config )
	{
		var tech= part.CutTech;
		var settings= Config.Settings.QNest;
		mOwner= part;
		Name= part.Info.Name;
		Author= FX.UserName;
		var bound= tech.NestOutline.OriginalOutline.Bound;
		var margin= SheetMargin= settings.SheetMargin;
		var size= SheetSize= settings.SheetSize;
		mSheetGrain= settings.SheetGrain;
		if( bound.IsEmpty )
			Children.Add( new Placement( tech, new Point2(margin.Left, margin.Bottom), 0 ) );
		else if( iSingleton || bound.Height < 2 || bound.Width < 2 || tech.Config.Settings.ShearedSheet ) // if the part's too small, just do a one-part-array
		{
			// On a sheared sheet the sheet is sized to the part's exact outer bound plus the
			// sheared margins, so the sheet fits the part. Example: a 300 x 200 part with 10-unit
			// margins all round gives a 320 x 220 sheet. Remnant creation and slicing are switched
			// off for it.
			Margin2 m;
			Size2 s;
			if( tech.Config.Settings.ShearedSheet )
			{
				SheetMargin= m= tech.Config.Settings.ShearedSheetMargins;
				margin= m;
				var pbound= tech.Dwg.OuterPline.ExactBound.AddMargin(margin);
				s= new Size2(pbound.Width, pbound.Height);
				SheetSize= s;
				size= s;
				if( part.Settings.Info.Grain != EGrain.Nil ) mSheetGrain= part.Settings.Info.Grain;
				Settings.Skeleton.CreateRemnantSheet= false;
				Settings.Skeleton.SliceSheet= false;
			}
			// Shifts the part so that its bound's minimum corner lands on the bottom-left margin
			// corner, whatever the drawing's own origin is.
			var pt= new Point2(margin.Left-bound.XMin, margin.Bottom-bound.YMin);
			var angle= 0.0;
			// When the part is taller or wider than the usable area and rotation is allowed, the
			// part is turned a quarter turn and re-anchored using the rotated bound. With rotation
			// off it stays unrotated even if it overhangs.
			if( bound.Height > (size.Y - (margin.Top+margin.Bottom)) || bound.Width > (size.X - (margin.Left + margin.Right)) )
			{
				if( settings.TryRotate90 )
				{
					var bb= bound.Rotated90();
					angle= Math.PI / 2;
					pt= new Point2(margin.Left-bb.XMin, margin.Bottom-bb.YMin);
				}
			}
			Children.Add( new Placement( tech, pt, angle ) );
		}
		else
		{
			var grain= part.Settings.Info.Grain;
			// The nester gets the usable sheet area (the size less both margins) together with the
			// part size and a pitch of part size plus part gap on each axis.
			var arrayer= new OnePartNester( size.X-margin.Right-margin.Left, size.Y-margin.Top-margin.Bottom,
			                                bound.Width, bound.Height, bound.Width+settings.PartGap, bound.Height+settings.PartGap );
			List<OnePartNester.Block> blocklist;
			// With both grains set, a single array is made, rotated only when the two grains
			// differ. Without grain and with rotation allowed, the nester's full DoNesting is
			// used. Otherwise both orientations are tried and the one with more cells (Cols *
			// Rows) wins. On a tie the unrotated block is kept.
			var skeletonize= mSheetGrain != EGrain.Nil && grain != EGrain.Nil;
			// load the sheet along grain
			if( settings.TryRotate90 && !skeletonize )
				blocklist= arrayer.DoNesting();
			else if( skeletonize )
				blocklist= new List<OnePartNester.Block>{ arrayer.DoOneArray( mSheetGrain != grain ) };
			else
			{
				var blockNoRot= arrayer.DoOneArray( false );
				var blockRot= arrayer.DoOneArray( true );
				blocklist= new List<OnePartNester.Block>{ blockRot.Cols * blockRot.Rows > blockNoRot.Cols * blockNoRot.Rows ? blockRot : blockNoRot };
			}
			foreach( var block in blocklist )
			{
				// For a rotated block the pitch values are swapped. Example: a 50 x 30 part with a
				// gap of 2 gives a 52 x 32 pitch, or 32 x 52 when rotated.
				var w= bound.Width+settings.PartGap;
				var h= bound.Height+settings.PartGap;
				if( block.Rotate )
					BA.Swap( ref w, ref h );
				
				var outline= bound;
				if( block.Rotate )
					outline= outline.Rotated90();

				for( var row= 0; row < block.Rows; row++ )
				{
					for( var col= 0; col < block.Cols; col++ )
					{
						// Cell origin = block offset + margin + col*w, row*h, less the outline's
						// minimum corner. Example: margin.Left 10, w 52, col 2, outline.XMin -5
						// gives x = block.Pt.X + 10 + 104 + 5.
						var pxy= block.Pt.Move( margin.Left+col*w, margin.Bottom+row*h );
						pxy= pxy.Move( -outline.XMin, -outline.YMin );
						Children.Add( new Placement( tech, pxy, block.Rotate ? Math.PI/2 : 0 ) );
					}
				}
			}
		}
		// A bottom-left start only needs the content pulled inside the margins. Any other corner
		// moves the whole array into that corner, and AlignContentsToCorner then clamps it back
		// inside the margins.
		if( settings.NestStartCorner == ECorner.BottomLeft )
			BringWithinMargin();
		else
			AlignContentsToCorner( settings.NestStartCorner );
		// Clamps depend on the final sheet size, so they are computed after any sheared-sheet
		// resize above.
		SetClampPosition();
		SetDetectLine();
		_SheetSliceAdaptor= new SheetSliceAdapter( this );
		// The commonline adapter is created for its effect on this layout; the returned instance
		// is not kept.
		new CLAdapter( this, true );
	}
	/// <summary>
	/// Builds a layout from a nesting pattern, named after the job and the pattern's 1-based index.
	/// Example: the third pattern of job "J" becomes "J_3". The sheet settings are applied before
	/// AddElementsFromPattern so that the placements are checked against the final margins.
	/// </summary>
	public Layout( NestPattern pattern ) : this( pattern.Job.Config )
	{
		Name= pattern.Job.Name + "_" + (pattern.Job.Patterns.IndexOf( pattern )+1);
		SheetName= pattern.Sheet.Name;
		Author= FX.UserName;
		SheetSize= pattern.Sheet.Size;
		SheetMargin= pattern.Sheet.Margin;
		SheetContours= pattern.Sheet.SheetContours;
		Copies= pattern.Qty;
		mSheetGrain= pattern.Sheet.Grain;
		AddElementsFromPattern( pattern );
		SetDetectLine();
		_SheetSliceAdaptor= new SheetSliceAdapter( this );
		new CLAdapter( this, true );
	}

	[PostLoad]
	private void PostLoad()
	{
		// After deserialization the slice and commonline adapters may be absent. Each is created
		// only if missing, and the cached slice adapter is looked up again afterwards so that it
		// points at whichever instance is attached.
		base.PostLoad();
		if( !Adapters.OfType<SheetSliceAdapter>().Any() )
			new SheetSliceAdapter( this );
		if( !Adapters.OfType<CLAdapter>().Any() )
			new CLAdapter( this, false );
		if( mSheetMeasurePts.IsDefault )
			mSheetMeasurePts= ImmutableArray.Create<SheetMeasurePt>();
		_SheetSliceAdaptor= Adapters.OfType<SheetSliceAdapter>().FirstOrDefault();
	}
	public static Layout Load( Stream stm, bool silent )
	{
		LayPackage package= null;
		Dictionary<string, string> sections = null;
		try
		{
			// The archive is opened with leaveOpen false, so disposing it also disposes stm. That
			// is why the fallback below reopens the file by name instead of reading stm again.
			var archive= new ZipArchive( stm, ZipArchiveMode.Read, false );
			try
			{
				// When diagnostics can start for a file stream, a warning is issued and the loaded
				// layout is flagged Diagnostic. The archive variable is passed by ref, so later
				// reads use whatever archive that call leaves in it.
				if( stm is FileStream fs && DiagnosticMode.StartCutDiagnostics( ref archive, fs.Name ) )
				{
					FX.Out( EOut.Warning, 1029 );
					package= (LayPackage)archive.GetObject( "Layout" );
					if( package != null )
						package.Lay.Diagnostic= true;
				}
				else
				{
					package= (LayPackage)archive.GetObject( "Layout" );
				}
				sections= archive.GetIni( "Summary" )?.GetSection( "Basic" );
				// The geometry entry names follow the same "Geo/{NestID}_{file name}" pattern that
				// SaveFX writes, so saved data is matched back to the right part.
				if( TechnologyAdapter.UseMagicCut )
				{
					foreach( var pt in package.Parts )
						pt.SrcGeoFile= archive.GetData( $"Geo/{pt.Info.NestID}_{Path.GetFileName( pt.Info.SrcFilename )}" );
				}
			}
			finally
			{
				archive.Dispose();
			}
		}
		catch( Exception )
		{}
		// Any exception while reading the zip is swallowed, leaving package null. The stream's
		// file is then read as a plain serialized stream, so files that are not zip archives can
		// still load.
		if( package == null )
		{
			using var stream= File.OpenRead( stm.GetFilename() );
			package= AuStream.Load( stream ) as LayPackage;
		}
		if( package != null )
		{
			// A missing resource ends the load with null. The error message is delayed by 100 ms
			// when not silent.
			if( package.Lay.Config.IsResourceMissing( !silent ) )
			{
				if( !silent )
					BA.After( 100, () => FX.Out( EOut.Error, 6362 ) );
				return null;
			}
			// Parts loaded from the package get their drawing and info owners pointed back at
			// themselves before the layout is handed out.
			foreach( var pt in package.Parts )
			{
				pt.Dwg.Owner= pt;
				pt.Info.Owner= pt;
			}
			if( stm is FileStream fs )
				package.Lay.Filename= fs.Name;
			if( sections != null )
				package.Lay.Dict= sections;
			return package.Lay;
		}
		return null;
	}
	/// <summary>
	/// Opens the file and loads it. The layout's Filename becomes the given path only when the
	/// repository reports it as a file; otherwise it keeps the name set in Load.
	/// </summary>
	public static Layout LoadFX( string file, bool silent= false )
	{
		using( var stm= BA.OpenRead( file ) )
		{
			var lay= Layout.Load( stm, silent );
			if( lay != null && BHub.Repo?.IsFile( file ) == true )
				lay.Filename= file;
			return lay;
		}
	}
	/// <summary>
	/// Chooses clamp positions. If the table lists clamps per sheet size, the entry whose SheetSize
	/// is closest to the sheet's X size is used. Otherwise the table's clamp list is spread evenly
	/// across the sheet. With neither, the result is an empty array, never null.
	/// </summary>
	private void SetClampPosition()
	{
		var sz= SheetSize;
		var table= Config.Machine.Table;
		if( table?.ClampsBySize != null && table.ClampsBySize.Length != 0 )
		{
			var closest= table.ClampsBySize.MinBy( a => Math.Abs(sz.X - a.SheetSize) );
			Clamps= closest.Clamps;
		}
		// Only the first clamp's side and size are read. They set the two end clamps' distance
		// from the sheet edges along X (top or bottom side) or along Y (left or right side).
		if( Clamps == null && !(table?.Clamps).IsBlank() )
		{
			var side= table.Clamps[0].Side;
			var lastIdx= table.Clamps.Length-1;
			// The array gets one slot per table clamp. Example: 4 clamps, cx = 100 and sheet X =
			// 3000 give ends of 100 and 2900.
			var clamps= Clamps= new float[lastIdx+1];
			switch( side )
			{
				case RSide.Top:
				case RSide.Bottom:
					var cx= Math.Max( table.Clamps[0].Size.Left, table.Clamps[0].Size.Right );
					clamps[0]= cx;
					clamps[lastIdx]= sz.X - cx;
					break;
				case RSide.Left:
				case RSide.Right:
					var cy= Math.Max( table.Clamps[0].Size.Bottom, table.Clamps[0].Size.Top );
					clamps[0]= cy;
					clamps[lastIdx]= sz.Y - cy;
					break;
			}
			// The inner clamps are placed at the fractions i/lastIdx between the two ends.
			// Continuing the example, the fractions are 1/3 and 2/3 of the way from 100 to 2900.
			for( var i= 1; i < lastIdx; i++ )
				clamps[i]= ((double)i / lastIdx).Along( clamps[0], clamps[lastIdx] );
		}
		if( Clamps == null )
			Clamps= Array.Empty<float>();
	}
	/// <summary>
	/// Clears the measure points when the machine has no detect line. Otherwise it fills them only
	/// when none exist: first from up to two small round holes, then, on a rectangular sheet with
	/// fewer than two points, from the configured corner.
	/// </summary>
	private void SetDetectLine()
	{
		if( Config.Machine.Cut?.DetectLine != true )
			ClearMeasurePts();
		else if( mSheetMeasurePts.IsBlank() )
		{
			if( mSheetContours != null )
			{
				// Only inner circular contours with a radius under 50 qualify. Take(2) limits them
				// to the first two found.
				foreach( var pl in mSheetContours.Where( a => !a.IsOuter && a.IsCircle && a[0].Radius < 50 ).Take(2) )
					AddMeasurePt( new SheetMeasurePt( pl[0].Center, pl[0].Radius * 2 ) );
			}

			// The corner point's extents point inward from the chosen corner. Example:
			// bottom-right uses origin (X, 0) with extents -X and +Y.
			if( IsRectangleSheet && (mSheetMeasurePts.IsBlank() || mSheetMeasurePts.Length < 2) )
			{
				SheetMeasurePt ptMeasure;
				switch( Settings.SheetHandling.MeasureCorner )
				{
					case ECorner.BottomLeft:
						ptMeasure= new SheetMeasurePt( Point2.Zero, mSheetSize.X, mSheetSize.Y );
						break;
					case ECorner.BottomRight:
						ptMeasure= new SheetMeasurePt( new Point2(mSheetSize.X, 0), -mSheetSize.X, mSheetSize.Y );
						break;
					case ECorner.TopRight:
						ptMeasure= new SheetMeasurePt( new Point2(mSheetSize.X, mSheetSize.Y), -mSheetSize.X, -mSheetSize.Y );
						break;
					default:
						ptMeasure= new SheetMeasurePt( new Point2(0, mSheetSize.Y), mSheetSize.X, -mSheetSize.Y );
						break;
				}
				AddMeasurePt( ptMeasure );
			}
		}
	}
	/// <summary>
	/// Adds the sheet rectangle and every sheet contour as collision geometry. A sheared part's
	/// layout adds nothing, because its sheet is cut to the part itself.
	/// </summary>
	protected override IEnumerable<(Pline, EContourType)> GetMisclaneousCollisionPlines()
	{
		if( !ShearedPart )
		{
			if( IsRectangleSheet )
				yield return (Pline.MakeRectangle(new Bound2(mSheetSize)), EContourType.SheetGeo);
			if( mSheetContours != null )
			{
				foreach( var pline in mSheetContours )
					yield return (pline, EContourType.SheetGeo);
			}
		}
	}
	protected override void OnMachineChanged()
	{
		SetDetectLine();
	}
	/// <summary>
	/// Makes two passes, first with bounds that include tooling, then with bounds that exclude it.
	/// Each pass shifts the content toward the margin box just enough to bring the low edge inside
	/// without pushing the high edge out. Returns true if either pass moved anything.
	/// </summary>
	public bool BringWithinMargin()
	{
		var altered= false;
		for( var phase= 0; phase < 2; phase++ )
		{
			var bound= Bound2.Empty;
			if( phase == 0 )
				bound= ContentBound;
			else
			{
				foreach( var P in Children )
					bound.Union( P.GetBoundSansTooling() );
			}
			var margBound= new Bound2( mSheetMargin.Left, mSheetMargin.Bottom, mSheetSize.X - mSheetMargin.Right, mSheetSize.Y - mSheetMargin.Top );
			double dx= 0;
			double dy= 0;
			// dx = max(0, min(gap on the low side, room on the high side)). Example: box 10..990
			// with content 5..500 gives min(5, 490) = 5, a shift right of 5. Content 5..1000 gives
			// min(5, -10), clamped to 0, so content wider than the box is not moved.
			if( bound.XMin < margBound.XMin - 1e-6 )
				dx= Math.Max( 0, Math.Min( margBound.XMin - bound.XMin, margBound.XMax - bound.XMax ) );
			else if( bound.XMax > margBound.XMax + 1e-6 )
				dx= - Math.Max( 0, Math.Min( bound.XMax - margBound.XMax, bound.XMin - margBound.XMin ) );
			if( bound.YMin < margBound.YMin - 1e-6 )
				dy= Math.Max( 0, Math.Min( margBound.YMin - bound.YMin, margBound.YMax - bound.YMax ) );
			else if( bound.YMax > margBound.YMax + 1e-6 )
				dy= - Math.Max( 0, Math.Min( bound.YMax - margBound.YMax, bound.YMin - margBound.YMin ) );
			if( !dx.IsZero() || !dy.IsZero() )
			{
				MoveContent( new Vector2( dx, dy ) );
				altered= true;
			}
		}
		return altered;
	}
	/// <summary>
	/// Centers the content on each requested axis, but only when the content is at least 0.001
	/// narrower than the margin box on that axis.
	/// </summary>
	public bool CenterContents( bool inX, bool inY )
	{
		var bound= ContentBound;
		var margBound= new Bound2( mSheetMargin.Left, mSheetMargin.Bottom, mSheetSize.X - mSheetMargin.Right, mSheetSize.Y - mSheetMargin.Top );
		double dx= 0;
		double dy= 0;
		if( inX && bound.Width < margBound.Width - 0.001 )
			dx= margBound.Midpoint.X - bound.Midpoint.X;
		if( inY && bound.Height < margBound.Height - 0.001 )
			dy= margBound.Midpoint.Y - bound.Midpoint.Y;
		if( !dx.IsZero() || !dy.IsZero() )
		{
			MoveContent( new Vector2( dx, dy ) );
			return true;
		}
		return false;
	}
	/// <summary>
	/// Places the pattern's elements. Each part's tech is rebuilt when it is missing or belongs to
	/// another machine, cloned when it is for this machine but a different config object, and
	/// reused otherwise. Every point of an element becomes one placement with the element's angle
	/// and mirror flag.
	/// </summary>
	internal void AddElementsFromPattern( NestPattern pattern )
	{
		foreach( var NI in pattern.Elements )
		{
			var part= NI.Part.Part;
			var tech= part.CutTech;
			if( tech == null || tech.Config.Machine.IdN != Config.Machine.IdN )
				tech= part.CutTech= new FlatTech( part.Dwg, Config );
			else if( part.CutTech.Config !=  Config )
				tech= part.CutTech= part.CutTech.Clone( Config );
			else
				tech= part.CutTech;
			foreach( Vector2 pt in NI.Pts )
				Children.Add( new Placement( tech, (Point2)pt, NI.Angle, NI.Mirrored ) );
		}
		BringWithinMargin();
		SetClampPosition();
	}
	/// <summary>
	/// Moves the content so that its bound touches the chosen corner of the margin box, then pulls
	/// it back within the margins. Patterns with bevel contours are always aligned bottom-left.
	/// </summary>
	public bool AlignContentsToCorner( ECorner corner )
	{
		if( Pattern != null && Pattern.HasBevelContours )
			corner= ECorner.BottomLeft;
		var bound= ContentBound;
		var margBound= new Bound2( mSheetMargin.Left, mSheetMargin.Bottom, mSheetSize.X - mSheetMargin.Right, mSheetSize.Y - mSheetMargin.Top );
		double dx, dy;
		switch( corner )
		{
			case ECorner.BottomLeft:
				(dx, dy) = (margBound.XMin - bound.XMin, margBound.YMin - bound.YMin);
				break;
			case ECorner.BottomRight:
				(dx, dy) = (margBound.XMax - bound.XMax, margBound.YMin - bound.YMin);
				break;
			case ECorner.TopRight:
				(dx, dy) = (margBound.XMax - bound.XMax, margBound.YMax - bound.YMax);
				break;
			default: // top left
				(dx, dy) = (margBound.XMin - bound.XMin, margBound.YMax - bound.YMax);
				break;
		}
		if( !dx.IsZero() || !dy.IsZero() )
		{
			MoveContent( new Vector2( dx, dy ) );
			BringWithinMargin();
			return true;
		}
		return false;
	}
	/// <summary>
	/// Detaches only the modified techs whose drawing is the owner part's drawing. Distinct keeps
	/// each shared tech from being handled twice.
	/// </summary>
	internal void DelinkDwg()
	{
		foreach( var f in PartPlacements.Where( a => a.Tech is ModFTech d && d.Dwg == Owner.Dwg ).Select( a => a.Tech as ModFTech ).Distinct() )
			f.DelinkDwg();
	}
	/// <summary>
	/// Combines status flags for the sheet and machine stroke, the laser page versus config
	/// thickness, film and surface treatment, part overlap, grain, fallout, tooling, tiny contours,
	/// offset issues and the machining bounds.
	/// </summary>
	public ECutStatus GetWarnings()
	{
		ECutStatus warns;
		warns= ECutStatus.OK;
		var table= Config.Machine.Table;
		if( mSheetSize.X > table.Stroke.X + 1e-6 || mSheetSize.Y > table.Stroke.Y + 1e-6 )
			warns|= ECutStatus.OutOfMachineStroke;
		if( Config.LaserPage != null )
		{
			if( !Config.LaserPage.Thickness.EQ( (float)Config.Thickness, 0.001f ) || Config.LaserPage.Film != Config.Film || Config.LaserPage.SurfaceTreatment != Config.SurfaceTreatment )
				warns|= ECutStatus.BadLTT;
		}
		foreach( var pt in Children )
		{
			if( pt.IsColliding )
				warns|= ECutStatus.PartOverlap;
			if( pt.GrainMismatch )
				warns|= ECutStatus.GrainMismatch;
		}
		if( Children.Any( a => a.IsColliding ) )
			warns|= ECutStatus.PartOverlap;
		// The entity loop stops once both fallout flags are set, since further entities cannot add
		// anything more to those two flags.
		const ECutStatus falloutWarns= ECutStatus.OuterBeforeInner | ECutStatus.PartFallingUnder;
		foreach( var ent in Sequence.Select( a => a.Entity ).Distinct() )
		{
			if( ent.PendingInnerTooling )
				warns|= ECutStatus.OuterBeforeInner;
			if( ent.IsOuterPline && ent.IsCutFree )
			{
				if( ent.FreedomState == CutEntity.EFreedomStates.FallThrough || ent.FreedomState == CutEntity.EFreedomStates.Tipping )
					warns|= ECutStatus.PartFallingUnder;
			}
			if( (falloutWarns & warns) == falloutWarns )
				break;
		}
		// Walks each distinct tech once. The walk stops at the first tech with uncut segments, so
		// the remaining techs add no flags after that point.
		using( var itr= Children.Select( a => a.Tech ).Distinct().GetEnumerator() )
		{
			while( itr.MoveNext() )
			{
				if( itr.Current.HasUncutSegs )
				{
					warns|= ECutStatus.UntooledPlines;
					break;
				}
				if( itr.Current.HasCutPathOutsideOuter )
					warns|= ECutStatus.CutPathsOutsideOuter;
				if( itr.Current is CLGroup g )
				{
					if( g.AllSteps.OfType<CLLaserCut>().Any( x => x.Warnings != 0 ) )
						warns|= ECutStatus.BadCLTooling;
				}

				foreach( var step in itr.Current.AllSteps )
				{
					if( step.Flags.HasFlag( ESFlags.TinyContour ) )
						warns|= ECutStatus.TinyContours;
					if( step.Flags.HasFlag( ESFlags.OffsetIssues ) )
						warns|= ECutStatus.BeamCompIssues;
				}
			}
		}
		// The bounds are refreshed before IsContourOutsideMachiningBound reads them. The per-atom
		// test runs only when the sheet does not fit the machine's machining bound.
		ResetSheetMachiningBounds();
		if( !Config.Machine.WillSheetFitInMachiningBound( mSheetSize ) && Sequence.Any( a => IsContourOutsideMachiningBound( a ) ) )
			warns |= ECutStatus.CutPathsOutsideMachiningBound;
		return warns;
	}
	/// <summary>
	/// Maps the drawing's entities by UID so that each modified tech can re-attach its steps, then
	/// has each distinct commonline group rebuild its inner cut entities.
	/// </summary>
	internal Layout RelinkDwg( Drawing2 dwg )
	{
		var distEntMap= dwg.Entities.ToDictionary( a => a.UID );
		foreach( var t in PartPlacements.Where( a => a.Tech is ModFTech ).Select( a => a.Tech as ModFTech ) )
			t.RelinkDwg( dwg, distEntMap );
		foreach( var gra in Children.Select( a => a.Tech ).OfType<CLGroup>().Distinct() )
			gra.RedoInnerCEs();
		return this;
	}
	/// <summary>
	/// Renests this layout's parts in a temporary job and accepts the result only if it gives
	/// exactly one pattern and the optional predicate approves it. The old pattern is untracked
	/// during the run and re-tracked with the outcome in finally, so it is restored even if nesting
	/// throws.
	/// </summary>
	public bool Renest( bool spreadOut, Func<NestPattern,bool> acceptPatternPredicate= null )
	{
		var oldPattern= Pattern;
		var partsC= PartCounts;
		var nestSucceeded= false;
		try
		{
			oldPattern?.UnTrackLayout();
			// Without spreading out, each part's quantity is max(0, the old pattern's required
			// quantity + this layout's count of that part). Example: required 10 and 3 on the
			// layout give 13. With spreadOut or no old pattern, no quantity function is passed.
			using( var tempJob= new NewLayJob( this, false, spreadOut || oldPattern == null ? null : part => Math.Max( 0, oldPattern.PartsPlaced.FirstOrDefault( a => a.Part == part.Part ).Quantity.Required + partsC[part.Part] ) ) )
			{
				if( oldPattern != null )
					tempJob.CopyPartProperties( oldPattern.Job );
				tempJob.Job.Config.SettingsNest.SpreadOutLastLayout= spreadOut;
				if( spreadOut )
					tempJob.Job.Config.Settings.Layout.Skeleton.MinRemnantSheetWidth= float.MaxValue;
				tempJob.Job.DoNesting();
				// Only a single resulting pattern replaces the placements. Zero patterns or
				// several leave the layout unchanged and return false.
				if( tempJob.Job.Patterns.Count == 1 )
				{
					var pattern= tempJob.Job.Patterns[0];
					if( acceptPatternPredicate == null || acceptPatternPredicate(pattern) )
					{
						Children.Clear();
						foreach( var NI in pattern.Elements )
						{
							foreach( var pt in NI.Pts )
								Children.Add( new Placement( NI.Part.Part.CutTech, (Point2)pt, NI.Angle, NI.Mirrored ) );
						}
						nestSucceeded= true;
					}
				}
			}
		}
		finally
		{
			oldPattern?.TrackLayout( nestSucceeded );
			if( nestSucceeded )
			{
				// After a successful plain renest, the old job is nested again for the old pattern
				// when any part is now complete but not finished.
				if( !spreadOut && oldPattern != null && oldPattern.Job != null )
				{
					if( oldPattern.Job.GoodParts.Any( a => !a.Quantity.Finished && a.Quantity.Complete ) )
						oldPattern?.Job?.DoNesting( oldPattern, true );
				}
				BringWithinMargin();
				ProcessAdapters();
			}
		}
		return nestSucceeded;
	}
	/// <summary>
	/// Writes a plain-text listing of the sheet data and every placement. Placement IDs are
	/// refreshed first so that the listed IDs are current.
	/// </summary>
	public void Dump( StringBuilder sb )
	{
		UpdatePlacementIDs();
		sb.AppendLine(" name:" + Name );
		sb.AppendLine("------------ Sheet --------------------");
		sb.AppendLine("  material:" + Material.Name );
		sb.AppendLine(" sheet size:" + SheetSize.ToS(2) );
		sb.AppendLine(" sheet margin:" + SheetMargin.ToS(2) );
		sb.AppendLine(" sheet grain:" + SheetGrain.ToString() );
		sb.AppendLine(" copies:" + Copies.ToString() );
		sb.AppendLine(" load position:" + LoadPosition.ToString() );
		sb.Append(" clamps:" );
		if( !Clamps.IsBlank() )
		{
			foreach(var f in Clamps)
				sb.Append( f.ToS(2) + " " );
		}
		sb.AppendLine("------------ Placements ---------------");
		foreach( var pt in Children )
		{
			sb.Append("ID:" + pt.ID );
			sb.Append(" part ID:" + pt.PartID );
			sb.Append(" pt:" + pt.Pt.ToS(6) );
			sb.Append(" angle:" + pt.Angle.ToS(6) );
			if( pt.Mirrored )
				sb.Append(" mirrored:true" );
			sb.Append(" grain mismatch?:" + pt.GrainMismatch );
			sb.Append(" colling?:" + pt.IsColliding );
			sb.AppendLine();
		}
	}
	/// <summary>
	/// Rebuilds the outputs when none exist, when the code is dirty or when forced. CodeDirty is
	/// cleared only when layout code is actually generated, so a layout with no code destination
	/// stays dirty.
	/// </summary>
	public override void GenAllOutputs( bool forceRegenerate= false )
	{
		if( _outputs == null || CodeDirty || forceRegenerate )
		{
			_outputs= new List<ProgOutput>();
			var stngs= Config.Settings.Outputs;
			if( !string.IsNullOrWhiteSpace( stngs.LayoutCodeDestination ) )
			{
				_outputs.AddNonNull( ProgOutput.GenerateLayoutCode( this ) );
				CodeDirty= false;
			}
			// The report is generated only when a report destination is set and the BoostTZLaser
			// permit is not held.
			if( !string.IsNullOrWhiteSpace( stngs.LayoutRepDestination ) && !Permit.BoostTZLaser )
			{
				_outputs.AddNonNull( ProgOutput.GenReport( this, stngs.LayoutRepTemplate, Config.Machine.Id, stngs.LayoutRepDestination, stngs.LayRepFormat ) );
			}
		}
	}
	/// <summary>
	/// Appends parts in upward columns to the right of the existing content. A null list does
	/// nothing, and parts whose fresh tooling fails are skipped.
	/// </summary>
	public void ComputePosAndAddParts( List<Part> parts )
	{
		if( parts == null )
			return;
		var gap= Settings.Nest.PartGap;
		// The first column starts at the left margin, or one part gap past the content's right
		// edge, whichever is larger.
		double x= Math.Max( SheetMargin.Left, ContentBound.XMax + gap );
		var y= SheetMargin.Bottom;
		var width= 0.0;
		foreach( var pt in parts )
		{
			if( pt.CutTech == null || pt.CutTech.Config.Machine.IdN != Config.Machine.IdN )
			{
				pt.CutTech= new FlatTech(pt.Dwg, Config);
				if( pt.DoCutTooling().IsBad() )
					continue;
			}
			else
				pt.CutTech= pt.CutTech.Clone( Config );
			var b= pt.CutTech.Bound;
			// A new column starts when the part would pass the sheet's top and the column already
			// holds something. Example: bottom margin 10, gap 10, sheet Y 1000 and parts 400 high:
			// y goes 10, then 420, and the third part at 830 would reach 1230, so it opens a
			// column shifted by the widest part.
			if( y > SheetMargin.Bottom + 1e-6 && y+b.Height > SheetSize.Y )
			{
				y= SheetMargin.Bottom;
				x+= width;
				width= 0;
			}
			Children.Add( new Placement( pt.CutTech, new Point2( x-b.XMin, y-b.YMin ), 0 ) );
			width= Math.Max( width, b.Width );
			y+= b.Height + gap;
		}
	}
	/// <summary>
	/// Renders the layout at its sheet bound scaled by 1.1. With noTooling a simple view model is
	/// used, given whether the background is dark or nil; otherwise the full layout view is used.
	/// </summary>
	public Figure MakeThumbnail( NPoint2 size, Color32 bgrd, bool noTooling= false )
	{
		if( noTooling )
		{
			var scene= new Scene( new SimpleLayoutVM(this, bgrd.IsDark || bgrd.IsNil), Bound.InflatedF(1.1) );
			scene.BgrdColor= bgrd;
			return Lux.RenderToFigure( scene, size );
		}
		else
		{
			var scene= new Scene( new LayoutVM(this, true, true), Bound.InflatedF(1.1) );
			scene.BgrdColor= bgrd;
			return Lux.RenderToFigure( scene, size );
		}
	}
	/// <summary>
	/// Drops the cached estimate and part list together, because Parts fills its list as a side
	/// effect of reading Estimate.
	/// </summary>
	protected override void MarkCodeDirty()
	{
		base.MarkCodeDirty();
		mEstimate= null;
		_partList= null;
	}

	/// <summary>
	/// Each cavity-removing cut becomes a line entity on the cut-tooling layer plus a PlineCut with
	/// no pierce, both added to this layout's own drawing.
	/// </summary>
	public void SliceConcavities()
	{
		foreach( var cut in new TrimCavities( 15, 5 ).GetCavityRemovingCuts( this ) )
		{
			var e2Pline= new E2Pline( Pline.MakeLine( cut.A, cut.B ) ) { Layer= Dwg.GetStdLayer( Layer2.EUse.CutTooling ) };
			Dwg.Entities.Add( e2Pline );
			Add( new PlineCut( e2Pline, Config ){ Pierce= EPierce.None } );
		}
	}

	/// <summary>
	/// Exports the layout as DXF with one block per part name (case-insensitive) and one insert per
	/// placement. Returns false after reporting any exception.
	/// </summary>
	public bool ToNestedDXF( string file )
	{
		try
		{
			var nestedDwg= new Drawing2();
			nestedDwg.Layers.Clear();
			foreach( var placement in PartPlacements )
			{
				var dwg= placement.Tech.Dwg;
				var name= placement.PartName;
				// A block is built only for the first placement of each part name; later
				// placements reuse it by name.
				if( !nestedDwg.Blocks.Any( a => a.Name.EqualsIC( name ) ) )
				{
					var entList= new List<Entity2>();
					dwg.Entities.ForEach( a => {
						// Cut-tooling points that carry laser text become text entities on the
						// mark layer. Other cut-tooling points are dropped. Every other entity is
						// cloned, and its layer is created in the new drawing.
						if( a is E2Point && a.Layer.Use == Layer2.EUse.CutTooling )
						{
							if( placement.Tech.GetAllStepsOf( a ).FirstOrDefault() is LaserText lt )
							{
								var markLayer= nestedDwg.GetStdLayer( Layer2.EUse.Mark );
								var text= new E2Text( lt.Text, lt.Start, lt.FontHeight * 0.75, "Simplex", lt.Angle ){ Layer= markLayer };
								entList.Add( text );
							}
						}
						else
						{
							var clone= BA.Clone( a );
							entList.Add( clone );
							nestedDwg.GetLayer( a.Layer.Name, a.Layer.Color, a.Layer.Use );
						}
					});
					var block= new Block2( name, Point2.Zero, entList );
					nestedDwg.Blocks.Add( block );
				}
				var pt= placement.Pt;
				var angle= placement.Angle;
				// A mirrored placement is written as XScale -1 with the angle reduced by pi, and
				// its insert point is shifted by a rotated vertical offset that comes from the
				// difference between the drawing bound and the tech bound.
				if( placement.Mirrored )
				{
					angle-= Math.PI;
					var rot= placement.Tech.Bound;
					var bound= dwg.Bound;
					var yShift= (float)( bound.YMin - rot.YMin + bound.YMax - rot.YMax );
					pt= new Point2( 0, bound.Height - yShift ) * Matrix2.Rotation( angle );
					pt= new Point2( placement.Pt.X - pt.X,
					                placement.Pt.Y - pt.Y );
				}
				var E= new E2Insert( name )
				{
					Pt= pt,
					Angle= angle,
					XScale= placement.Mirrored ? -1 : 1,
				};
				nestedDwg.Entities.Add( E );
			}
			DXFWriter.Save( nestedDwg, file, Unit, FX.ExportKeys );
			return true;
		}
		catch( Exception e )
		{
			FX.Out( EOut.Error, 9045, Path.GetFileName(file), e.Message );
		}
		return false;
	}
	internal void AddSliceLine( Point2 pt, double angle, short finalCutIdx )
	{
		_SheetSliceAdaptor.AddSliceLine( pt, angle, finalCutIdx );
	}
	/// <summary>
	/// Moves only the placements; the sheet, clamps and measure points stay where they are.
	/// </summary>
	public void MoveContent( Vector2 v )
	{
		foreach( var pt in Children )
			pt.Pt+= v;
	}
	/// <summary>
	/// Adds two checks to the base collision pass. On a rectangular sheet, a placement whose bound
	/// without tooling leaves the margin box (widened by 0.1) is marked colliding. The grain
	/// mismatch is then reset and re-evaluated against the sheet grain.
	/// </summary>
	public override void RecomputeCollisions( bool canComputeInBgrd= false )
	{
		base.RecomputeCollisions( canComputeInBgrd );
		if( ShearedPart )
			return;
		var sheetOuter= new Bound2( mSheetMargin.Left, mSheetMargin.Bottom, mSheetSize.X - mSheetMargin.Right, mSheetSize.Y - mSheetMargin.Top ).InflatedL( 0.1 );
		var rectangleSheet= IsRectangleSheet;
		foreach( var pt in Children )
		{
			if( rectangleSheet && !pt.IsColliding && !sheetOuter.Contains( pt.GetBoundSansTooling() ) )
				pt.IsColliding= true;
			pt.GrainMismatch= false;
			// A composite tech mismatches if any of its inner placements fails the grain test.
			if( mSheetGrain != EGrain.Nil )
			{
				if( pt.Tech is ICompositeFlatTech pt2 )
				{
					if( pt2.PartPlacements.Any( a => !GrainFits( mSheetGrain, a ) ) )
						pt.GrainMismatch= true;
				}
				else if( !GrainFits( mSheetGrain, pt ) )
					pt.GrainMismatch= true;
			}
		}
	}
	/// <summary>
	/// Returns true when the part has no grain, has no owning part, or sits at an angle that fits.
	/// With the same grain as the sheet it fits at 0 or pi; with a different grain only at plus or
	/// minus pi/2.
	/// </summary>
	internal static bool GrainFits( EGrain sheetGrain, Placement P )
	{
		var part= P.Tech.Dwg.Owner;
		if( part != null )
		{
			var grain= part.Settings.Info.Grain;
			if( grain == EGrain.Nil )
				return true;
			var angle= Geo.NormalizeAngle( P.Angle );
			if( grain == sheetGrain )
				return angle.IsZero() || Math.Abs(angle).EQ(Math.PI);
			return Math.Abs(angle).EQ( Math.PI/2 );
		}
		return true;
	}
	public void RecomputeCommonline()
	{
		Adapters.OfType<CLAdapter>().First().Recompute();
	}
	/// <summary>
	/// With dropAllTooling, every part is retooled from scratch. Otherwise only user-modified techs
	/// are touched: for each uncut entity, the steps from the original tech are copied into an
	/// editable copy, and the reduced copy replaces the placement's tech.
	/// </summary>
	public void RecomputeTooling( bool dropAllTooling )
	{
		if( dropAllTooling )
			PartsOnLayout.ForEach( a => a.DoCutTooling( EDoFlags.DropAllTooling ) );
		else
		{
			foreach( var pt in PartPlacements )
			{
				if( pt.Tech is ModFTech tech && tech.HasUserChanges )
				{
					ModFTech newTech= null;
					foreach( var uncut in tech.UncutEntities )
					{
						if( newTech == null )
							newTech= new ModFTech( tech ){ Editable= true };
						newTech.ClearStepsOf( uncut );
						tech.Original.GetAllStepsOf( uncut ).ForEach( newTech.Add );
					}
					if( newTech != null )
						pt.Supplant( newTech.Reduced( false ) );
				}
			}
		}
	}
	/// <summary>
	/// Saves through the repository when one handles the file, otherwise straight to Filename. Any
	/// exception is reported and gives false.
	/// </summary>
	public bool SaveFX( ESaveFX flags )
	{
		try
		{
			// A non-null count means the repository took the save. Any value other than 2 marks
			// the layout unmodified and issues a close command, and only 1 counts as success.
			int? stepsLeftToComplete= _SavedToRepo= BHub.Repo?.Checkin( Filename, this );
			if( stepsLeftToComplete != null )
			{
				if( stepsLeftToComplete != 2 )
				{
					Modified= false;
					FX.IssueCmd( ECmd.Close );
				}
				return stepsLeftToComplete == 1;
			}
			using( var file= File.Create( Filename ) )
				return SaveFX( file, flags );
		}
		catch( Exception ex )
		{
			FX.Out( EOut.Error, 576, Path.GetFileName( Filename ), ex.Message );
		}
		return false;
	}
	/// <summary>
	/// Writes the zip archive that Load reads. The archive is created with leaveOpen false, so the
	/// caller's stream is disposed when it closes.
	/// </summary>
	public bool SaveFX( Stream stm, ESaveFX flags )
	{
		try
		{
			using( var archive= new ZipArchive( stm, ZipArchiveMode.Create, false ) )
			{
				// The thumbnail is rendered at 512 x 512 without tooling and stored as a 256 x 256
				// PNG.
				if( ( flags & ESaveFX.NoThumbnail ) == 0 )
				{
					var f= MakeThumbnail( new NPoint2( 512, 512 ), Theme.ThumbnailBgrd, noTooling: true );
					if( f != null )
						archive.AddEntry( "Thumbnail", f.Bitmap.Resize( 256, 256 ).ToPNG() );
				}
				if( TechnologyAdapter.UseMagicCut )
				{
					foreach( var part in PartsOnLayout )
					{
						var geo= part.GetGeoIfBevelCut();
						if( geo != null )
							archive.AddEntry( $"Geo/{part.Info.NestID}_{Path.GetFileName(part.Info.SrcFilename)}", geo );
					}
				}
				// The summary is written only when Dict has entries, so Load leaves Dict unchanged
				// for archives that lack one.
				if( Dict.Count > 0 )
				{
					using( var summary= new StringWriter() )
					{
						SaveLaySummary( summary );
						archive.AddEntry( "Summary", Encoding.UTF8.GetBytes( summary.ToString() ) );
					}
				}
				var pack= new LayPackage( this );
				archive.AddObject( "Layout", pack );
				if( flags.HasFlag( ESaveFX.Diagnostic ) )
					DiagnosticMode.Append( Config, archive );
				return true;
			}
		}
		catch( Exception ex )
		{
			FX.Out( EOut.Error, 576, Path.GetFileName( Filename ), ex.Message );
		}
		return false;
	}
	/// <summary>
	/// Writes Dict as an INI "[Basic]" section and skips blank values. This is the section Load
	/// reads back into Dict.
	/// </summary>
	private void SaveLaySummary( TextWriter tw )
	{
		tw.WriteLine( "[Basic]" );
		foreach( var kvp in Dict )
		{
			if( !string.IsNullOrWhiteSpace( kvp.Value ) )
				tw.WriteLine( "{0}={1}", kvp.Key, kvp.Value );
		}
		tw.WriteLine();
	}
	protected override bool RepositionLate => Settings.Repo.RepositionLate;
	/// <summary>
	/// Unions the full placement bounds, tooling included. It is empty when there are no
	/// placements.
	/// </summary>
	public Bound2 ContentBound
	{
		get{
			var bound= Bound2.Empty;
			foreach( var pt in Children )
				bound.Union( pt.GetBound() );
			return bound;
		}
	}
	public Bound2d ContentBoundExact
	{
		get{
			var bound= Bound2d.Empty;
			foreach( var pt in Children )
				bound.Union( pt.GetBoundExact() );
			return bound;
		}
	}
	public override Bound2 Bound => new Bound2( SheetSize );
	public bool ShearedPart => mOwner != null && Config.Settings.ShearedSheet;
	/// <summary>
	/// The setter ignores changes within 1e-6. A real change pulls the content inside the margins,
	/// fires area and measure-point events, and flags both measure-point revalidation and
	/// collisions.
	/// </summary>
	public Size2 SheetSize{
		get => mSheetSize;
		set{
			if( !mSheetSize.EQ( value, 1e-6 ) )
			{
				mSheetSize= value;
				BringWithinMargin();
				PFire( EProp.SheetArea );
				PFire( EProp.MeasurePts );
				_validateMeasurePts= CollisionDirty= true;
			}
		}
	}
	public Margin2 SheetMargin{
		get => mSheetMargin;
		set{
			if( !mSheetMargin.EQ( value ) )
			{
				mSheetMargin= value;
				BringWithinMargin();
				PFire( EProp.SheetArea );
				CollisionDirty= true;
			}
		}
	}
	public EGrain SheetGrain{
		get => mSheetGrain;
		set{
			if( mSheetGrain != value )
			{
				mSheetGrain= value;
				PFire( EProp.SheetArea );
				CollisionDirty= true;
			}
		}
	}
	internal void ResetSheetMachiningBounds()
	{
		(_pb, _sb)= Config.Machine.GetSheetMachiningBounds( SheetSize );
	}
	/// <summary>
	/// Only PlineCut steps are tested. Each trace profile is transformed to the sheet and must fit
	/// the primary bound when its cut angle is zero, or the secondary bound otherwise.
	/// </summary>
	internal bool IsContourOutsideMachiningBound( CutAtom atom )
	{
		if( !( atom.Step is PlineCut path ) )
			return false;
		foreach( var traceData in path.TDs )
		{
			var b= traceData.Profile.Xformed( atom.Xfm ).Bound;
			var ab= traceData.CutAngle.IsZero() ? _pb : _sb;
			if( !ab.Contains( b ) )
				return true;
		}
		return false;
	}
	public double MachiningTime => Estimate[EST.TotalTime] / 1000.0;
	/// <summary>
	/// The region lies halfway between the sheet edge and the margin. Example: a left margin of 20
	/// puts XMin at 10.
	/// </summary>
	public IEnumerable<Pline> SheetNestRegion
	{
		get{
			if( IsRectangleSheet )
			{
				var r= new Bound2d()
				{
					XMin=  mSheetMargin.Left - mSheetMargin.Left / 2,
					YMin= mSheetMargin.Bottom - mSheetMargin.Bottom / 2,
					XMax= mSheetSize.X - mSheetMargin.Right + mSheetMargin.Right / 2,
					YMax= mSheetSize.Y - mSheetMargin.Top + mSheetMargin.Top / 2,
				};
				yield return Pline.MakeRectangle(r);
			}
			else if( !mSheetContours.IsBlank() )
			{
				// Non-rectangular sheets use half the left margin for every contour, with the sign
				// flipped between outer and inner contours, and keep the largest-area piece of
				// each offset.
				var offset= mSheetMargin.Left - mSheetMargin.Left / 2;
				foreach( var pline in mSheetContours )
					yield return pline.Offset( pline.IsOuter ? offset : -offset ).MaxBy( z => z.Bound.Area );
			}
		}
	}
	/// <summary>
	/// Takes the sheet shape from a drawing's outer contour and sets the sheet size to its bound. A
	/// null drawing clears the contours. Returns false, changing nothing, when there is no outer
	/// contour.
	/// </summary>
	public bool SetSheetContours( Drawing2 dwg )
	{
		if( dwg != null )
		{
			dwg.DoQuickMarkInOut();
			var oPline= dwg.OuterPline;
			if( oPline == null )
				return false;
			var offset= new Vector2( oPline.Bound.XMin, oPline.Bound.YMin );
			mSheetSize= new Size2( oPline.Bound.Width, oPline.Bound.Height );
			// For punched shapes only the outer plines are kept; otherwise every standard pline
			// is. Each is cloned and moved by the outer bound's minimum corner, and an empty
			// result is stored as null.
			if( oPline.ShapeDesc.Id == ShapeId.Punched )
				mSheetContours= dwg.E2PlinesStd.Where( a => a.Pline.IsOuter ).Select( a => a.Pline.Clone().Move( offset.X, offset.Y ) ).ToArray();
			else
				mSheetContours= dwg.E2PlinesStd.Select( a => a.Pline.Clone().Move( offset.X, offset.Y ) ).ToArray();
			if( mSheetContours.Length == 0 )
				mSheetContours= null;
		}
		else
			mSheetContours= null;
		PFire( EProp.SheetArea );
		PFire( EProp.MeasurePts );
		CollisionDirty= CodeDirty= true;
		return true;
	}
	public ImmutableArray<Pline> SheetContours
	{
		get => mSheetContours?.ToIArray() ?? ImmutableArray.Create<Pline>();
		internal set
		{
			if( value.IsDefaultOrEmpty )
				mSheetContours= null;
			else
				mSheetContours= value.ToArray();
			PFire( EProp.SheetArea );
			CollisionDirty= true;
			CodeDirty= true;
		}
	}
	/// <summary>
	/// A rectangular sheet gives its size rectangle. Otherwise the first outer contour is returned.
	/// </summary>
	public Pline SheetOutline => IsRectangleSheet ? Pline.MakeRectangle( new Bound2( mSheetSize ) ) : mSheetContours.First( x => x.IsOuter );
	/// <summary>
	/// Example: a 1000 x 2000 sheet whose only contours are two inner holes of area 50 gives
	/// 2,000,000 - 100. With outer contours, the result is the sum of outer areas less the inner
	/// ones.
	/// </summary>
	public double SheetArea
	{
		get{
			if( mSheetContours.IsBlank() )
				return SheetSize.Area;
			if( IsRectangleSheet )
				return SheetSize.Area - mSheetContours.Sum( z => z.Area );
			// The contour should be orientation aware; however, it's possible that the sheet is open
			return mSheetContours.Sum( z => z.IsOuter ? z.Area : -z.Area );
		}
	}
	/// <summary>
	/// True when there are no contours or none of them is outer; a sheet that has only holes still
	/// counts as rectangular.
	/// </summary>
	public bool IsRectangleSheet => mSheetContours.IsBlank() || !mSheetContours.Any( x => x.IsOuter );
	/// <summary>
	/// Adds a point that is not already present and keeps at most two. A round hole displaces a
	/// leading point that is not a round hole, and an inside corner displaces a leading round hole.
	/// Returns false for a duplicate.
	/// </summary>
	public bool AddMeasurePt( SheetMeasurePt pt )
	{
		if( !mSheetMeasurePts.Contains( pt ) )
		{
			var items= mSheetMeasurePts.Add( pt );
			// Example: [H1, H2] plus H3 gives [H1, H2, H3], trimmed to [H2, H3]. The leading H2 is
			// also a round hole, so both stay.
			if( items.Length > 2 )
				items= items.RemoveAt( 0 );
			if( items.Length > 1 )
			{
				if( pt.Type == SheetMeasurePt.EType.RoundHole && items[0].Type != SheetMeasurePt.EType.RoundHole )
					items= items.RemoveAt( 0 );
				else if( pt.Type == SheetMeasurePt.EType.InsideCorner && items[0].Type == SheetMeasurePt.EType.RoundHole )
					items= items.RemoveAt( 0 );
			}
			MeasurePts= items;
			return true;
		}
		return false;
	}
	public void ClearMeasurePts()
	{
		MeasurePts= MeasurePts.Clear();
	}
	/// <summary>
	/// The getter revalidates lazily when flagged. The setter flags revalidation and code
	/// regeneration only when the array differs from the stored one.
	/// </summary>
	public ImmutableArray<SheetMeasurePt> MeasurePts
	{
		get{
			if( _validateMeasurePts )
				ValidateMeasurePts();
			return mSheetMeasurePts;
		}
		set{
			if( mSheetMeasurePts != value )
			{
				mSheetMeasurePts = value;
				_validateMeasurePts= CodeDirty= true;
				PFire( EProp.SheetArea );
			}
		}
	}
	/// <summary>
	/// Lists every point a user could measure: the four sheet corners on a rectangular sheet, each
	/// inner circle as a hole, and each right-angle vertex joining two straight, axis-aligned
	/// segments.
	/// </summary>
	public IEnumerable<SheetMeasurePt> PossibleMeasurePts
	{
		get
		{
			if( IsRectangleSheet )
			{
				yield return new SheetMeasurePt( Point2.Zero, mSheetSize.X, mSheetSize.Y );
				yield return new SheetMeasurePt( new Point2(mSheetSize.X, 0), -mSheetSize.X, mSheetSize.Y );
				yield return new SheetMeasurePt( new Point2(mSheetSize.X, mSheetSize.Y), -mSheetSize.X, -mSheetSize.Y );
				yield return new SheetMeasurePt( new Point2(0, mSheetSize.Y), mSheetSize.X, -mSheetSize.Y );
			}
			if( mSheetContours != null )
			{
				foreach( var pline in mSheetContours )
				{
					if( pline.IsCircle && !pline.IsOuter )
						yield return new SheetMeasurePt( pline[0].Center, pline[0].Radius * 2 );
					else
					{
						// i runs from 1 to c inclusive, and i % c wraps the last step back to
						// vertex 0, so the corner between the last and first segments is also
						// tested.
						for( int i= 1, c= pline.Count; i <= c; i++ )
						{
							if( pline.GetTurnAngle( i % c ).EQ( Math.PI /2 ) )
							{
								var w0= pline[i - 1];
								var w1= pline[i % c];
								if( !w0.IsCurved && !w1.IsCurved && w0.Orthogonal && w1.Orthogonal )
								{
									if( Math.Abs(w0.Slope).EQ( Math.PI / 2 ) )
										yield return new SheetMeasurePt( w0.B, w1.Slope.IsZero() ? - w0.Length : w0.Length, (-w1.Length) * Math.Sign(w1.Slope), !pline.IsOuter );
									else
										yield return new SheetMeasurePt( w0.B, w0.Slope.IsZero() ? w0.Length : -w0.Length , w1.Length * Math.Sign(w1.Slope), !pline.IsOuter );
								}
							}
						}
					}
				}
			}
		}
	}
	/// <summary>
	/// Drops every stored point that is no longer among PossibleMeasurePts, walking backward so
	/// that removals do not shift the indices still to be checked. A warning is issued for each
	/// removal.
	/// </summary>
	internal void ValidateMeasurePts()
	{
		_validateMeasurePts= false;
		if( mSheetMeasurePts.IsBlank() )
			return;
		var combos= PossibleMeasurePts.ToHashSet();
		for( int i= mSheetMeasurePts.Length - 1; i >= 0; i-- )
		{
			if( !combos.Contains( mSheetMeasurePts[i] ) )
			{
				// remove it if it's no more in the combination of possible setup
				mSheetMeasurePts= mSheetMeasurePts.RemoveAt( i );
				FX.OutNoQuickRepeats( EOut.Warning, 6385 );
			}
		}
	}
	public Part Owner
	{
		get => mOwner;
		internal set => mOwner= value;
	}

	/// <summary>
	/// Built on first read and cleared by MarkCodeDirty. The sequence is timed once; each atom's
	/// elapsed time is split among the parts it belongs to and added to that part's LayPart
	/// processing time.
	/// </summary>
	public Estimates Estimate
	{
		get{
			if( mEstimate == null )
			{
				// Each owning part gets one LayPart, indexed in the order first seen, and its
				// Quantity grows with each further placement of that part.
				var partMap= new Dictionary<Part, LayPart>();
				foreach( var pt in PartPlacements )
				{
					var part= pt.Tech.Dwg.Owner;
					if( part != null )
					{
						LayPart lp;
						if( !partMap.TryGetValue( part, out lp ) )
							partMap.Add( part, new LayPart( part, partMap.Count ) );
						else
							lp.Quantity++;
					}
				}
				mEstimate= new Estimates();
				var accum= new EstAccumulator( Config.Machine, mEstimate );
				// The two callbacks run before and after each atom. The first records the start
				// time and which parts own the atom, either one part at weight 1.0 or a composite
				// tech's part areas. The second spreads the elapsed milliseconds by those weights.
				Dictionary<Part, double> partAllotments= null;
				int tBefore = 0;
				accum.Do( Sequence,
				(atom,t) => {
					tBefore= t;
					var part= atom.Entity.Tech?.Dwg.Owner;
					if( part != null )
						partAllotments= new(){{ part, 1.0 }};
					else if( atom.Entity.Tech != this && atom.Entity.Tech is ICompositeFlatTech compTech)
						partAllotments= compTech.GetPartAreas();
					else
						partAllotments= null;
				},
				(atom,t) => {
					if( partAllotments != null )
					{
						var ms= t - tBefore;
						foreach( var partKvp in partAllotments )
						{
							if( partMap.TryGetValue( partKvp.Key, out var lp ) )
								lp.ProcessingTime+= (int)(ms * partKvp.Value);
						}
					}
				} );
				_partList= partMap.Values.ToList();
			}
			return mEstimate;
		}
	}
	/// <summary>
	/// Reading Estimate fills _partList as a side effect, so the discard assignment is what builds
	/// the list.
	/// </summary>
	public List<LayPart> Parts
	{
		get{
			if( _partList == null )
				_=Estimate;
			return _partList;
		}
	}
	/// <summary>
	/// Returns the slice adapter's remnant rectangles when there are any. Otherwise, on a closed
	/// sheet outline, each edge-to-edge cut splits the outline in two, and each half that contains
	/// no point of any placed part outline is returned.
	/// </summary>
	public IEnumerable<Pline> RemnantParts
	{
		get
		{
			var remnants= (System.Linq.Enumerable.FirstOrDefault(Adapters.OfType<SheetSliceAdapter>()))?.Remnants.ToArray();
			if( !remnants.IsBlank() )
			{
				foreach( var remnant in remnants )
				{
					var rm= Pline.MakeRectangle(remnant);
					yield return rm;
				}
			}
			else if( SheetOutline.IsClosed )
			{
				foreach( var cut in AllSteps.OfType<PlineCut>().Where( a => a.StartsOnSheetEdge && a.EndsOnSheetEdge ) )
				{
					var p1s= cut.EntityPline.Pline.P1;
					var p2s= cut.EntityPline.Pline.P2;
					var p1= SheetOutline.GetClosestPoint(p1s, out var indexA);
					var p2= SheetOutline.GetClosestPoint(p2s, out var indexB);
					if( !p1s.EQ(p1, 1e-3) || !p2s.EQ(p2, 1e-3) )
						continue;
					// The cut's end points must lie within 1e-3 of the outline. Each is then
					// turned into a position along the outline (segment index plus fraction),
					// which Slice uses to take the outline between the two cut ends.
					var lie1= indexA + SheetOutline[indexA].GetLie(p1);
					var lie2= indexB + SheetOutline[indexB].GetLie(p2);
					var sheetSlice1= new Pline[]{
						cut.EntityPline.Pline.Clone().Append( SheetOutline.Slice(lie1, lie2), 1e-6 ).CloseCCW(),
						cut.EntityPline.Pline.Clone().Append( SheetOutline.Slice(lie2, lie1), 1e-6 ).CloseCCW(),
					};
					foreach( var pline in sheetSlice1 )
					{
						// Part outlines are sampled at 0.5 spacing and tested with a 0.1
						// tolerance; one sampled point inside the piece rejects it.
						var pointInPlineTester= new PointInPlineTester( pline, 0.1 );
						if( !PartPlacements.SelectMany( a => a.PartOutlines ).SelectMany( a => a.Discretize(0.5) ).Any( pointInPlineTester.Contains ) )
							yield return pline;
					}
				}
			}
		}
	}
	/// <summary>
	/// Loads the part file through a throw-away job. The replacement happens only when the part
	/// loads, its state value is at least 255 and tooling produces a tech. Returns whether the part
	/// was replaced.
	/// </summary>
	public bool ReloadPart( Part part, string newFilePath= null )
	{
		var file= newFilePath??part.Info.FileName;
		var tempJob= new NestJob( "", Config );
		var np= tempJob.CheckAndAddPart( file, false ).Item1;
		if( np.Part != null && (int)np.State >= 255 )
		{
			np.PrepTooling();
			if( np.Part.CutTech != null )
			{
				ReplacePart( part, np.Part );
				return true;
			}
		}
		return false;
	}
	/// <summary>
	/// Batch form of ReloadPart that shares one temporary job across all the parts and returns how
	/// many were replaced.
	/// </summary>
	public int ReloadParts( IEnumerable<(Part,string)> parts )
	{
		var tempJob= new NestJob( "", Config );
		var pn= 0;
		foreach( var (part,newFilePath) in parts )
		{
			var file= newFilePath??part.Info.FileName;
			var np= tempJob.CheckAndAddPart( file, false ).Item1;
			if( np.Part != null && (int)np.State >= 255 )
			{
				np.PrepTooling();
				if( np.Part.CutTech != null )
				{
					ReplacePart( part, np.Part );
					pn++;
				}
			}
		}
		return pn;
	}
	/// <summary>
	/// Under testing it always returns 1001. Otherwise the first read takes the stored counter
	/// (default 1000), adds one, saves it back under a lock and keeps it, so a fresh store gives
	/// 1001 and the next layout 1002.
	/// </summary>
	public int MainProgNo
	{
		get{
			if( BA.Testing )
				return 1001;
			if( mMainProgNo == 0 )
			{
				lock( FX.Notes )
					FX.Notes.Set( "LayProgNo", (mMainProgNo= FX.Notes.GetN("LayProgNo", 1000)+1) );
			}
			return mMainProgNo;
		}
		set{ mMainProgNo= value; }
	}
	/// <summary>
	/// On a multi-head machine with independent gantries and more than one frame in use, one
	/// program is generated per head and each is followed by a "--END--" line. Otherwise a single
	/// generator is used.
	/// </summary>
	public string GenerateCode( string ncFilepath )
	{
		if( Config.Machine.Cut.HeadCount > 1 && Config.Machine.Cut.IndependentGantries )
		{
			var list= LinqExtensions.Sorted( Sequence.Select( a => a.NFrame ).Distinct() ).ToList();
			if( list.Count > 1 )
			{
				var sb= new StringBuilder(2048);
				foreach( var head in list )
				{
					ICodeGenerator codeGen= GetCodeGenerator( head );
					sb.Append( codeGen.Generate( false, ncFilepath ) );
					sb.AppendLine("--END--");
				}
				return sb.ToString();
			}
		}
		var icg= GetCodeGenerator();
		var code= icg.Generate( false, ncFilepath );
		// When the default generator is used and the adapter's post-processing flag is set, the
		// code is post-processed. If hardware tables are included, the two marked sections are
		// located and their table values overwrite the estimated total time and per-part
		// processing times.
		if( icg is ValdanoLaserCodeGenerator && TechnologyAdapter.UseZelos )
		{
			code= TechnologyAdapter.PostProcessNCWithZelos( code, out var includeHardwareTables );
			if( includeHardwareTables )
			{
				var codelines= code.Split( new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries );
				var indexToEinrichteInfo= -1;
				var indexToParts= -1;
				for( int i= 0, c = codelines.Length; i < c; i++ )
				{
					if( codelines[i].StartsWith("BEGIN_EINRICHTEPLAN_INFO") )
					{
						indexToEinrichteInfo= i;
						if( indexToParts >= 0 )
							break;
					}
					else if( codelines[i].StartsWith("BEGIN_PARTS_IN_PROGRAM") )
					{
						indexToParts= i;
						if( indexToEinrichteInfo >= 0 )
							break;
					}
				}
				// The first table after the first marker is read. A double found under key 150 is
				// multiplied by 60000 and stored as the total time.
				var table1= LSTTable.ReadTables(codelines.AsSpan(indexToEinrichteInfo))[0];
				if( table1.TryGetValue(150, out var lstTime) && lstTime is double totalTimeInMin )
					Estimate[EST.TotalTime]= (int)(totalTimeInMin * 60000);
				if( indexToParts >= 0 )
				{
					var tables = LSTTable.ReadTables( codelines.AsSpan(indexToParts) );
					foreach( var table in tables )
					{
						// For each table in the parts section, a double under key 240 selects the
						// LayPart with that type index. A double under key 80 is multiplied by the
						// part's quantity and by 60000 to give its processing time.
						if( table.TryGetValue( 240, out var partTypeIndexObj ) && partTypeIndexObj is double partTypeIndex )
						{
							if( table.TryGetValue(80, out var pStepsPerTime) && pStepsPerTime is double stepsPerTime )
							{
								var lp= Parts.FirstOrDefault( a => a.LSTPartTypeIndex == (int)partTypeIndex );
								if( lp != null )
									lp.ProcessingTime= (int)(stepsPerTime * lp.Quantity * 60000 );
							}
						}
					}
				}
			}
		}
		return code;
	}
	/// <summary>
	/// A machine-folder post file takes precedence, and its compile or lookup errors are shown as
	/// warnings. Next comes the DIN extension, then the lower-cased machine brand, with unknown
	/// brands falling back to the default generator.
	/// </summary>
	private ICodeGenerator GetCodeGenerator( int head= -1 )
	{
		var codeGenSupplier= GetCodeGeneratorFromPostFile( out var errors );
		if( codeGenSupplier != null )
			return codeGenSupplier;
		else if( errors != null )
		{
			foreach( var error in errors )
				FX.Out( EOut.Warning, error );
		}
		if( Config.Machine.NCExtension == "DIN" )
			return new DINCodeGenerator( this, head );
		else
			return Config.Machine.Brand.ToLower() switch
			{
				"telnevel" => new TelnevelLaserCodeGenerator( this, Unit ),
				"mitsubishi" => new MitsubishiLaserCodeGenerator( this, Unit ),
				"amada" => new AmadaLaserCodeGenerator( this, Unit ),
				"mazak" => new MazakLaserCodeGenerator( this, Unit ),
				"cincinnati" => new CincyLaserCodeGenerator( this, Unit ),
				_ => new ValdanoLaserCodeGenerator( this ),
			};
	}
	/// <summary>
	/// Compiles the machine folder's post.cs in memory with Roslyn and creates an instance of the
	/// first type whose BaseType is ICodeGenerator. Returns null with errors filled in when
	/// compilation fails or no such type exists, and null with no errors when there is no post
	/// file.
	/// </summary>
	private ICodeGenerator GetCodeGeneratorFromPostFile( out string[] errors )
	{
		// To allow users to add their own post processor that overrides the one within Flux.Base, if a post.cs file exists inside the machine folder, then it will use it to instantiate a code generator
		var postFile= "mc:" + Config.Machine.Id + "/post.cs";
		if( BA.ExistsRead( postFile ) )
		{
			var code= BA.OpenRead( postFile ).ReadAllText();
			var icgType= typeof(ICodeGenerator);
			var referencePaths= new List<string>{
				// always load the assembly that defined System.Object
				typeof(object).Assembly.Location,
				Path.Combine( Path.GetDirectoryName(typeof(System.Runtime.GCSettings).Assembly.Location), "System.Runtime.dll" ),
				Path.Combine( Path.GetDirectoryName(typeof(System.Runtime.GCSettings).Assembly.Location), "System.Collections.dll" ),
				// Load immutable type assembly for ICodeGenerator's input parameter SheafSliceAdapter.Remnants.IsBlank() to work
				typeof(System.Collections.Immutable.ImmutableArray).Assembly.Location,
				// Load LINQ assembly
				typeof(System.Linq.Enumerable).Assembly.Location,
				// Load Flux.Base for ICodeGenerator
				typeof(AuCurl).Assembly.Location,
				// Load the assembly that defines the ICodeGenerator type
				icgType.Assembly.Location
			};
			var references= referencePaths.Select(r => Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(r));
			// The compilation gets a random name and builds a DLL against only the listed
			// references, so the post file can use nothing outside those assemblies.
			var compilation= Microsoft.CodeAnalysis.CSharp.CSharpCompilation.Create(Path.GetRandomFileName(), references: references, options: new Microsoft.CodeAnalysis.CSharp.CSharpCompilationOptions(Microsoft.CodeAnalysis.OutputKind.DynamicallyLinkedLibrary))
								 .AddSyntaxTrees(Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(code));
			using( var ms= new MemoryStream(1024) )
			{
				var result= compilation.Emit(ms);
				if( result.Success )
				{
					ms.Seek(0, SeekOrigin.Begin);
					var MyMethodAssembly= System.Reflection.Assembly.Load(ms.ToArray());
					var myType= MyMethodAssembly.DefinedTypes.FirstOrDefault(a => a.BaseType == icgType);
					if( myType == null )
					{
						errors= new[]{ $"ICodeGenerator implementation not found in the post.cs" };
						return null;
					}
					else
					{
						var constructors= myType.GetConstructors();
						// Constructors are tried in declared order. The first taking (Layout,
						// EUnit) or just (Layout) is invoked with this layout.
						foreach( var ctor in constructors )
						{
							var param= ctor.GetParameters();
							if( param.Length == 2 && param[0].ParameterType.IsAssignableFrom( typeof(Layout) ) && param[1].ParameterType.IsAssignableFrom( typeof(EUnit) ) )
							{
								errors= null;
								return ctor.Invoke(new object[]{ this, Unit }) as ICodeGenerator;
							}
							if( param.Length == 1 && param[0].ParameterType.IsAssignableFrom( typeof(Layout) ) )
							{
								errors= null;
								return ctor.Invoke(new object[]{ this }) as ICodeGenerator;
							}
						}
						// Without a matching constructor, an error message is set and the
						// parameterless constructor is still tried, so a generator can be returned
						// along with errors.
						errors= new[]{ $"Implemented ICodeGenerator does not have a constructor that takes Layout as the input parameter" };
						return System.Activator.CreateInstance(myType.AsType()) as ICodeGenerator;
					}
				}
				else
				{
					// Only errors and warnings-as-errors are reported, each as its id, its
					// zero-based start line and its message.
					errors= result.Diagnostics.Where( a => a.IsWarningAsError || a.Severity == Microsoft.CodeAnalysis.DiagnosticSeverity.Error ).Select( a => $"Id:{a.Id} Line:{a.Location.GetLineSpan().StartLinePosition.Line} Message:{a.GetMessage()}" ).ToArray();
					return null;
				}
			}
		}
		errors= null;
		return null;
	}

	/// <summary>
	/// In part-wise mode a request for frame setup becomes a request to gather atoms again, and the
	/// base flag is left alone.
	/// </summary>
	protected override bool NeedsSetupFrames
	{
		get => base.NeedsSetupFrames;
		set
		{
			if( value && IsPartWiseSequencing )
				NeedsGatherAtoms= true;
			else
				base.NeedsSetupFrames= value;
		}
	}
	protected override bool NeedsSequencing
	{
		get => base.NeedsSequencing;
		set
		{
			if( value && IsPartWiseSequencing )
				NeedsGatherAtoms= true;
			else
				base.NeedsSequencing= value;
		}
	}
	/// <summary>
	/// True when a cutting head exists and either the laser sequence setting is part-wise or a
	/// sequencing path is set.
	/// </summary>
	public bool IsPartWiseSequencing
	{
		get{
			if( Config.Machine.Cut == null )
				return false;
			if( !SettingsLaserSeq.LaserSeq.IsPartwise() && _seqPath == null )
				return false;
			return true;
		}
	}

	/// <summary>
	/// Classifies each final atom's entity as jointed, falling through or tipping, trying pin
	/// supports and microjoints to stabilise it when fix is true. Returns the indices of steps that
	/// were stabilised this way.
	/// </summary>
	protected override List<int> CheckAndFixFreedomIssues( IList<CutAtom> seq, IEnumerable<int> indices, bool fix= true )
	{
		var NozzleRadius= Config.LaserPage.NozzleDia / 2.0;
		var SmallHoleThreshold= Config.SettingsLaserSeq.RouteSmallHoleThreshold;
		var table= Config.Settings.Layout.Support;
		var ss= Config.Settings.Layout.SheetHandling;
		var static_params= new IStepCollection.TippingParams(Config.Material.Density, Config.Thickness, NozzleRadius, table.SlatDistance, table.SupportPinDistance, table.SlatsAlongX);
		// Moving pierce points to stop tipping is allowed only when fixing.
		bool MovePierceIfTipping= fix ? Config.SettingsLaserSeq.MovePiercePtsForTipping : false;
		bool MicrojointNestedHoles= Config.SettingsLaserSeq.MicrojointNestedHoles;
		var confidenceIntervals= new List<Matrix2>();
		var confidenceIntervalsInverse= new List<Matrix2>();
		double xFudge= ss.ShtLoadErrorX;
		double yFudge= ss.ShtLoadErrorY;
		double angleFudge= Math.Min( 45, ss.ShtLoadErrorAng );
		double ox= ss.SheetOffsetX; // Offset of sheet from grippers when loaded
		double oy= ss.SheetOffsetY;
		// One transform is built for each combination of X, Y and angle load error taken from
		// 3.Generate(), each value scaled by half its error limit. When a limit is zero its loop
		// breaks after the first value, so that axis adds no variation. The angle limit is capped
		// at 45 degrees.
		foreach( double x in 3.Generate().Select(n => n * xFudge / 2 ) )
		{
			foreach( double y in 3.Generate().Select(n => n * yFudge / 2) )
			{
				foreach( double theta in 3.Generate().Select(n=> n * angleFudge/2 ) )
				{
					var ang= theta.D2R();
					var toRet= Matrix2.Rotation( ang );
					// Each transform is a rotation followed by a translation of the X error plus
					// sheet height times sin(angle) plus the sheet offset along X, and the Y error
					// plus the sheet offset along Y. Its inverse is kept for EvaluateTipping.
					toRet*= Matrix2.Translation( x + mSheetSize.Y * Math.Sin(ang) + ox, y + oy );
					confidenceIntervals.Add(toRet);
					confidenceIntervalsInverse.Add(toRet.GetInverse());
					if( angleFudge.IsZero() ) break;
				}
				if( yFudge.IsZero() ) break;
			}
			if( xFudge.IsZero() ) break;
		}
		var skippedSteps= new List<int>();
		var supports= new List<Point2>();
		foreach( var i in indices )
		{
			if( !seq[i].IsFinal ) continue;
			var atom= seq[i];
			var ent= atom.Entity;
			if( !ent.IsCutFree )
			{
				ent.FreedomState= CutEntity.EFreedomStates.Jointed;
				continue;
			}
			// Precedence makes this slugged-out OR (both X and Y below the small-hole threshold).
			// A piece small in only one direction does not count as falling through.
			if( ent.IsSluggedOut || ent.Size.X < SmallHoleThreshold && ent.Size.Y < SmallHoleThreshold )
			{
				ent.FreedomState= CutEntity.EFreedomStates.FallThrough;
				continue;
			}
			if( atom.Step is LaserPathCut tc )
				static_params.KerfWidth= tc.CC.KerfWidth;
			else
				static_params.KerfWidth= 0;

			// The entity bound is grown by its four corners mapped through every load-error
			// transform, then inflated by 0.001, so the support pins found cover every likely
			// sheet position.
			var b= ent.Pline.Bound;
			var bnd= b;
			// this block of code finds the outer box encasing the inner box after getting all 4 points of the inner box in varying orientations.
			// this bound is the bounding box of the max sheet confidence interval.
			if( confidenceIntervals.Count > 0 )
			{
				foreach( var ci in confidenceIntervals )
				{
					b.Union( new Point2(bnd.XMin, bnd.YMin) * ci );
					b.Union( new Point2(bnd.XMax, bnd.YMin) * ci );
					b.Union( new Point2(bnd.XMax, bnd.YMax) * ci );
					b.Union( new Point2(bnd.XMin, bnd.YMax) * ci );
				}
				b= b.InflatedL(0.001);
			}
			supports.Clear();
			// find if the part is single inner and that contour is eligible for premicrojointing
			bool mpift_only_one_inner_location_eligible= MovePierceIfTipping && ent.AtomsCount == 1 && ent.Atoms.First().CanMovePiercePoint && ent.Atoms.First().Step is PlineCut;
			ent.FreedomState= EvaluateTipping(ent, atom, static_params, CutLib.GetSupportingPins(b, table).ToList(), confidenceIntervalsInverse, mpift_only_one_inner_location_eligible ? supports : null);
			// if we got a better chance by using convex hull of supports, then evaluate that next
			if( fix && ent.FreedomState == CutEntity.EFreedomStates.Tipping && supports.Count > 1 )
			{
				// The hull of the collected supports is tried as a pin support. It is kept when
				// the entity stops tipping and is either an inner or fully stable; otherwise the
				// support is removed and the earlier tipping state and height are restored.
				var cp= new Pline(Geo.GetConvexHull(supports));
				if( cp.Count > 1 )
					cp.CloseCCW();
				var s= ent.Atoms.First().Step as PlineCut;
				s.PinSupport= cp.Clone().Xform(ent.InvXfm);
				var height= ent.TippingHeight;
				ent.FreedomState= EvaluateTippingWithHull( ent, atom, static_params, cp );
				if( ent.FreedomState != CutEntity.EFreedomStates.Tipping && (!ent.IsOuterPline || ent.FreedomState == CutEntity.EFreedomStates.Stable) )
				{
					ent.TippingHeight= 0;
					skippedSteps.Add(i);
					continue;
				}
				else
				{
					s.PinSupport= null;
					ent.FreedomState= CutEntity.EFreedomStates.Tipping;
					ent.TippingHeight= height;
				}
			}
			// A nested hole that is still unstable and has its own inners gets an end joint,
			// provided its first step is a full PlineCut. It is then marked jointed.
			if( MicrojointNestedHoles && !CutLib.IsStableState( ent.FreedomState ) && !ent.IsOuterPline && ent.HasInners )
			{
				var paf= ent.Atoms.First().Step as PlineCut;
				if( paf != null && paf.IsFullCut )
				{
					paf.EndJoint= true;
					paf.AutoJointOnLayout= true;
					ent.TippingHeight= 0;
					ent.FreedomState= CutEntity.EFreedomStates.Jointed;
					skippedSteps.Add(i);
				}
			}
		}
		return skippedSteps;
	}

	/// <summary>
	/// Only the top-level outer contour of a placement is checked. The placement's bound without
	/// tooling, inflated by the approach length, must lie within the sheet.
	/// </summary>
	protected override bool CheckSpaceForMovingApproach( CutAtom atom )
	{
		if( atom.Entity.IsOuterPline && atom.Entity.Outer == null && atom.Entity.Pcmt != null )
		{
			if( atom.Step is PlineCut cut )
			{
				var time= cut.Settings.AppLength;
				var sheetBound= new Bound2(SheetSize);
				return sheetBound.Contains( atom.Entity.Pcmt.GetBoundSansTooling().InflatedL(time) );
			}
		}
		return true;
	}
	
	/// <summary>
	/// Sorts the atoms by their keys, splits them into runs that compare equal, and orders each run
	/// with AtomSorter starting from the previous run's end point. The final run also aims at the
	/// end point. Part-wise sequencing replaces all of this when it applies.
	/// </summary>
	protected override void DoSequencing( CutAtom[] seq, EDir9 seqDirection ) 
	{
		if( DoPartWiseSequencing( seq ) )
			return;
		SetAtomSortKeys();
		Array.Sort( seq, CompareAtom2 );
		// setup initial state
		Point2 start, end;
		GetStartEndPoints( seqDirection, out start, out end );
		// perform sorting on each block of atoms with identical cut pri, frame, act etc.
		var i= 0;
		var seqRet= new List<CutAtom>( seq.Length );
		var stage= new List<CutAtom>();
		// j runs to c inclusive so that the last run is flushed. At j == c the short-circuit keeps
		// seq[j] from being read.
		for( int j= 0, c= seq.Length; j <= c; j++ )
		{
			if( j == c || CompareAtom( seq[i], seq[j] ) != 0 )
			{
				var seqr= new AtomSorter( stage, seqRet.Count > 0 ? seqRet[seqRet.Count-1].End : start, j == c ? end : Point2.Nil, Config.Settings.ElemSortDirection );
				// write out the sorted atoms
				foreach( var atom in seqr.Sort( false ) )
				{
					seqRet.Add( atom );
					atom.Done();
				}
				stage.Clear();
				if( (i= j) == c )
					break;
			}
			stage.Add( seq[j] );
		}
		// Results go back into the caller's array in place, since the method returns nothing.
		for( int j= 0, c= seq.Length; j < c; j++ )
		{
			seq[j]= seqRet[j];
		}
	}

	protected override void OnSettingsChanged( SH sh )
	{
		switch( sh )
		{
			case SH.SlatDistance:
			case SH.FirstSlatOffset:
			case SH.SupportPinDistance:
			case SH.OffsetAlternateSlats:
			case SH.ShtLoadErrorX:
			case SH.ShtLoadErrorY:
			case SH.ShtLoadErrorAng:
			case SH.SlatsAlongX:
			case SH.FirstPinOffset:
				NeedsRouting= true;
				break;
		}
		base.OnSettingsChanged( sh );
	}
	/// <summary>
	/// On a multi-head machine with independent gantries, unless cutting with a single head is set,
	/// each atom goes to the nearest allowed head. Head i sits at ((i + 0.5) / hc) of the sheet
	/// width and mid-height; with 2 heads and a width of 3000 those are x = 750 and x = 2250.
	/// </summary>
	protected override void SetupFrames( IList<CutAtom> atoms )
	{
		if( Config.Machine.Cut != null )
		{
			var hc= Config.Machine.Cut.HeadCount;
			if( hc > 1 && Config.Machine.Cut.IndependentGantries && !Config.SettingsLaserSeq.CutWithSingleHead )
			{
				// It's a multihead machine that supports indepdent gantries and is not set to 'Cut With Single Head'
				var ptDivs= new Point2[hc];
				for( var i= 0; i < hc; i++ )
					ptDivs[i]= new Point2( (i+0.5) / hc * mSheetSize.X, mSheetSize.Y * 0.5 );
				foreach( var atom in atoms )
				{
					var step= atom.Step;
					var pt= (Point2)(step.Bound.Center * atom.Xfm);
					var closest= 0;
					var closestDist= double.MaxValue;
					for( var i= 0; i < hc; i++ )
					{
						// Only heads whose bit is set in the atom's UFrames mask are candidates.
						// If none is set, the atom stays on head 0.
						if( (atom.UFrames & (1 << i)) != 0 )
						{
							var d= pt.DistToSq( ptDivs[i] );
							if( d < closestDist )
							{
								closest= i;
								closestDist= d;
							}
						}
					}
					atom.NFrame= (short)closest;
				}
				// Inners whose frames are not among their outer's frames are moved to the closest of the outer's frames
				foreach( var ce in atoms.Select( a => a.Entity ).Distinct().OrderBy( a => a.Depth ).SkipWhile( a => a.Depth == 0 ) )
				{
					// Entities are walked by depth, skipping depth 0. A cut-free outer whose
					// inners use heads it does not use has those inners moved to its nearest head,
					// and it is marked split when its own atoms use more than one head.
					var outerFrames= ce.Atoms.Select(b=>b.NFrame).ToHashSet();
					var frames= ce.Inners.SelectMany(f=> f.Atoms).Select(f=> f.NFrame).ToHashSet();
					if( ce.IsOuterPline && ce.IsCutFree && !frames.IsSubsetOf( outerFrames ) )
						ce.Inners.ForEach( a => a.MoveToClosestFrame( outerFrames ) );
					ce.SplitBetweenHeads= outerFrames.Count > 1;
				}
				return;
			}
		}
		base.SetupFrames( atoms );
	}

	protected override void SetUFrames( IList<CutAtom> atoms )
	{
		if( Config.Machine.Cut != null )
		{
			var hc= Config.Machine.Cut.HeadCount;
			if( hc > 1 && Config.Machine.Cut.IndependentGantries && !Config.SettingsLaserSeq.CutWithSingleHead )
			{
				// Allows every head with a mask of 2^hc - 1. Example: 3 heads give 7 (binary 111).
				var allFrames= (ushort)((int)Math.Pow( 2, hc )-1);
				foreach( var atom in atoms )
					atom.UFrames= allFrames;
				return;
			}
		}
		base.SetUFrames( atoms );
	}

	/// <summary>
	/// Builds the sort keys from most to least significant: frame, pierce, slicing start or end,
	/// marking, then inner/outer and cut condition as the laser sequence requires.
	/// </summary>
	protected override void SetAtomSortKeys( List<CutAtom.ESort> keys )
	{
		keys.Clear();
		var cfg= Config;
		var machine= cfg.Machine;
		var lpp= cfg.SettingsLaserSeq.LaserProcessSeq;
		if( machine.Table.CanReposition || (machine.Cut != null && machine.Cut.IndependentGantries && !cfg.SettingsLaserSeq.CutWithSingleHead) )
			keys.Add( CutAtom.ESort.Frame );
		if( machine.Cut != null && lpp.HasPrePierce() )
			keys.Add( CutAtom.ESort.Pierce );
		if( AllSteps.OfType<SliceCut>().Any() )
			keys.Add( cfg.Settings.Layout.Skeleton.SliceAtEnd ? CutAtom.ESort.SheetSlicingAtEnd : CutAtom.ESort.SheetSlicingAtStart );
		// For the mark-pierce-cut order, marking is inserted before the last key already added
		// instead of being appended.
		if( lpp.HasPreMark() )
		{
			// put marking second to last because sec and slice could get proximity infinity below
			if( lpp == Sheaf.ELaserProcessSeq.MarkPierceCut )
				keys.Insert( keys.Count - 1, CutAtom.ESort.Marking );
			else
				keys.Add( CutAtom.ESort.Marking );
		}
		switch( cfg.SettingsLaserSeq.LaserSeq )
		{
		case Sheaf.ELaserSeq.InnerFirst:
			keys.Add( CutAtom.ESort.InnerOuter );
			break;
		case Sheaf.ELaserSeq.SortByCC:
			keys.Add( CutAtom.ESort.InnerOuter );
			keys.Add( CutAtom.ESort.CutCondition );
			break;
		}
	}
	/// <summary>
	/// Returns false when part-wise sequencing does not apply. Otherwise it builds the final order:
	/// non-final slices first (unless slicing at the end), then parts in sorted order with their
	/// inners, then open non-slice atoms, then open slices. Pierce-only atoms are moved to the
	/// front when pre-piercing is not part-wise.
	/// </summary>
	private bool DoPartWiseSequencing( CutAtom[] seq )
	{
		if( !IsPartWiseSequencing )
			return false;
		// Any atom on a head other than 0 sends the sequence to the multi-head routine instead.
		if( seq.Any( a => a.NFrame != 0 ) )
		{
			// Multihead laser implements part-wise seq in a more complex way that supports cutting a single part using both heads, so handoff control to that handler.
			DoPartWiseSeqForMultiHeadGantry( seq );
		}
		else
		{
			// After sorting by generation index, each placement's atoms are expected to lie
			// together, so a PartCity is started wherever the placement changes and records its
			// first index. Atoms without a placement are collected as traversable.
			Array.Sort( seq, (a,b) => a.GenerationIndex - b.GenerationIndex );
			var traversable= new List<CutAtom>( seq.Length );
			var parts= new List<PartCity>();
			PartCity p= null;
			for( int i= 0, c= seq.Length; i < c; i++ )
			{
				var a= seq[i];
				if( p == null || p.Pcmt != a.Entity.Pcmt )
				{
					if( a.Entity.Pcmt == null )
					{
						traversable.Add( a );
						continue;
					}
					parts.Add( p= new PartCity( a.Entity.Pcmt, i ) );
				}
			}
			// Topology links contained parts as inners, so only the top-level parts are sorted
			// here; each sequences its own inners.
			TopologyComputer.ComputeTopology( parts );
			var topParts= parts.Where( a => a.Outer == null ).ToList();
			// find slices that can be traversed, and suck them out for insertion later
			var A= new List<CutAtom>( seq.Length );
			if( !Config.Settings.Layout.Skeleton.SliceAtEnd )
			{
				for( var i= 0; i < traversable.Count; i++ )
					if( traversable[i].Step is SliceCut s && !s.Owner.IsFinalCut )
					{
						A.Add( traversable[i] );
						traversable.RemoveAt(i);
						i--;
					}
			}
			var cfg= Config.Settings;
			var sortedParts= (List<PartCity>)null;
			// sort the parts
			var p1= new Bound2( SheetSize ).GetCorner( cfg.ElemSortStart );
			var p2= traversable.Count > 0 ? traversable[0].Start : Point2.Nil;
			if( _seqPath == null )
				sortedParts= new PartSorter( topParts, p1, cfg.ElemSortDirection ).Sort().ToList();
			else
			{
				p1= _seqPath.P1;
				p2= _seqPath.P2;
				foreach( var pc in topParts )
				{
					_seqPath.GetClosestPoint( pc.MidPoint, out var segIndex );
					pc.Lie= segIndex + (float)_seqPath[segIndex].GetLie( _seqPath.GetClosestPoint( pc.MidPoint, out _ ) );
				}
				sortedParts= topParts.OrderBy( a => a.Lie ).ToList();
			}
			try
			{
				// Directed-sequence caching is switched on for every placement's tech during
				// sequencing and switched off in finally, even if sequencing throws.
				var retainNativeSeq= SettingsLaserSeq.LaserSeq == Sheaf.ELaserSeq.PartwiseNative;
				foreach( var pt in PartPlacements )
				{
					if( !pt.Tech.CacheDirectedSequence )
						pt.Tech.CacheDirectedSequence= true;
				}
				for( int i= 0, c= sortedParts.Count; i < c; i++ )
				{
					var pc= sortedParts[i];
					// The direction hint runs from the current point to the part's midpoint, plus
					// on to the next part's midpoint (or to the end point for the last part). It
					// is mapped into the part's local frame before GetDir9.
					var pms= pc.MidPoint - p1;
					if( i < c - 1 )
						pms+= sortedParts[i+1].MidPoint - pc.MidPoint;
					else if( !p2.IsNil )
						pms+= p2 - pc.MidPoint;
					pms*= pc.Pcmt.InvXfm;
					A.AddRange( pc.Sequence( p1, pms.GetDir9(), seq, retainNativeSeq ) );
					p1= A[A.Count-1].End;
				}
			}
			finally
			{
				foreach( var pt in PartPlacements )
				{
					if( pt.Tech.CacheDirectedSequence )
						pt.Tech.CacheDirectedSequence= false;
				}
			}
			// Pre-pierce atoms are taken out wherever they fall and re-sorted as one group from
			// the start corner, so all piercing happens first.
			if( Config.Machine.Cut != null )
			{
				var settingsLaserSeq= SettingsLaserSeq;
				// laser must add pierce cuts after prepierce, remove them all, sort them and add them to the front
				if( settingsLaserSeq.LaserProcessSeq.HasPrePierce() && !settingsLaserSeq.PrePiercePartwise )
				{
					var pierceCuts= new List<CutAtom>();
					for( int i= 0; i < A.Count; i++ )
					{
						if( A[i].PierceOnly )
						{
							pierceCuts.Add( A[i] );
							A.RemoveAt(i);
							i--;
						}
					}
					if( pierceCuts.Count > 0 )
					{
						var start= new Bound2( SheetSize ).GetCorner( Config.Settings.ElemSortStart );
						var seqr= new AtomSorter( pierceCuts, start, Point2.Nil, cfg.ElemSortDirection );
						A.InsertRange( 0, seqr.Sort( false ) );
					}
				}
			}
			// Remaining traversable atoms are split: slices and edge-to-edge PlineCuts go last in
			// their current order, and the rest are sorted from the last cut's end.
			var openSlices= new List<CutAtom>();
			var openNonSlices= new List<CutAtom>();
			foreach( var atom in traversable )
				(atom.Step is SliceCut || (atom.Step is PlineCut pline && pline.StartsOnSheetEdge && pline.EndsOnSheetEdge) ? openSlices : openNonSlices).Add( atom );
			if( openNonSlices.Count > 0 )
			{
				var seqr= new AtomSorter( openNonSlices, A.Count > 0 ? A[A.Count-1].End : p1, Point2.Nil, cfg.ElemSortDirection );
				A.AddRange( seqr.Sort( false ) );
			}
			A.AddRange( openSlices );
			// the sequence atoms need to be set here.
			for( int i= 0, c= seq.Length; i < c; i++ )
			{
				// This copy assumes A now holds exactly as many atoms as seq.
				var atom= A[i];
				atom.Done();
				seq[i]= atom;
			}
		}
		return true;
	}
	/// <summary>
	/// Runs the single-head part-wise steps once per head in ascending head number, keeping only
	/// the atoms assigned to that head. Everything is appended to one list, which is copied back
	/// into seq at the end.
	/// </summary>
	private void DoPartWiseSeqForMultiHeadGantry( CutAtom[] seq )
	{
		Array.Sort( seq, (a,b) => a.GenerationIndex - b.GenerationIndex );
		var A= new List<CutAtom>( seq.Length );
		// each iteration sorts parts and inserts contours of that part and contours from the same part...
		//  ...that is, the parts may be locally sorted either ping pong or belt because they can have different frames
		foreach( var part in seq.Select( a=>a.NFrame ).Distinct().OrderBy( a => a ) )
		{
			// This conditional block does what the single head part wise sequencing does,
			//  but only takes the cuts that use the current frame.
			var traversable= new List<CutAtom>();
			var parts= new List<PartCity>();
			// traversable is the local reference to traverse parts in this iteration
			// A gets all of the traversables that have been populated
			// parts gets the list of parts that ahve been populated with which head has nonzero number of atoms
			PartCity p= null;
			var found= false; // flag if the last part has atoms for this head
			// A part is kept for this head only if at least one of its atoms is on this head;
			// found tracks that for the current run of atoms.
			for( int i= 0, c= seq.Length; i < c; i++ )
			{
				var a= seq[i];
				if( a.Entity.Pcmt == null )
				{
					if( a.NFrame == part )
						traversable.Add( a );
					continue;
				}
				if( p?.Pcmt != a.Entity.Pcmt )
				{
					if( p != null && found )
					{
						parts.Add( p );
						found= false;
					}
					p= new PartCity( a.Entity.Pcmt, i );
				}
				if( a.NFrame == part )
					found= true;
			}
			if( p != null && found )
				parts.Add( p );
			TopologyComputer.ComputeTopology( parts );
			var topParts= parts.Where( a => a.Outer == null ).ToList();
			if( !Config.Settings.Layout.Skeleton.SliceAtEnd )
			{
				for( var i= 0; i < traversable.Count; i++ )
					if( traversable[i].Step is SliceCut s && !s.Owner.IsFinalCut )
					{
						A.Add( traversable[i] );
						traversable.RemoveAt(i);
						i--;
					}
			}
			var cfg= Config.Settings;
			var sortedParts= (List<PartCity>)null;
			var p1= new Bound2( SheetSize ).GetCorner( cfg.ElemSortStart );
			var p2= traversable.Count > 0 ? traversable[0].Start : Point2.Nil;
			if( _seqPath == null )
				sortedParts= new PartSorter( topParts, p1, cfg.ElemSortDirection ).Sort().ToList();
			else
			{
				p1= _seqPath.P1;
				p2= _seqPath.P2;
				foreach( var pc in topParts )
				{
					_seqPath.GetClosestPoint( pc.MidPoint, out var segIndex );
					pc.Lie= segIndex + (float)_seqPath[segIndex].GetLie( _seqPath.GetClosestPoint( pc.MidPoint, out _ ) );
				}
				sortedParts= topParts.OrderBy( a => a.Lie ).ToList();
			}
			try
			{
				var retainNativeSeq= SettingsLaserSeq.LaserSeq == Sheaf.ELaserSeq.PartwiseNative;
				foreach( var pcmt in PartPlacements )
				{
					if( parts.Any( a => a.Pcmt == pcmt ) && !pcmt.Tech.CacheDirectedSequence )
						pcmt.Tech.CacheDirectedSequence= true;
				}
				for( int i= 0, c= sortedParts.Count; i < c; i++ )
				{
					var pc= sortedParts[i];
					var pms= pc.MidPoint - p1;
					if( i < c - 1 )
						pms+= sortedParts[i+1].MidPoint - pc.MidPoint;
					else if( !p2.IsNil )
						pms+= p2 - pc.MidPoint;
					pms*= pc.Pcmt.InvXfm;
					// The head number is passed on so that PartCity.Sequence yields only that
					// head's atoms.
					A.AddRange( pc.Sequence( p1, pms.GetDir9(), seq, retainNativeSeq, part ) );
					p1= A[A.Count-1].End;
				}
			}
			finally
			{
				foreach( var pcmt in PartPlacements )
				{
					if( parts.Any( a => a.Pcmt == pcmt ) && pcmt.Tech.CacheDirectedSequence )
						pcmt.Tech.CacheDirectedSequence= false;
				}
			}
			// laser must add pierce cuts after prepierce, remove them all, sort them and add them to the front
			if( Config.Machine.Cut != null )
			{
				var settingsLaserSeq= SettingsLaserSeq;
				if( settingsLaserSeq.LaserProcessSeq.HasPrePierce() && !settingsLaserSeq.PrePiercePartwise )
				{
					var pierceCuts= new List<CutAtom>();
					// This scan covers all of A, including atoms added for earlier heads, so the
					// pierce-only atoms gathered so far are re-sorted to the front again on each
					// pass.
					for( int i= 0; i < A.Count; i++ )
					{
						if( A[i].PierceOnly )
						{
							pierceCuts.Add( A[i] );
							A.RemoveAt(i);
							i--;
						}
					}
					if( pierceCuts.Count > 0 )
					{
						var start= new Bound2( SheetSize ).GetCorner( Config.Settings.ElemSortStart );
						var seqr= new AtomSorter( pierceCuts, start, Point2.Nil, cfg.ElemSortDirection );
						A.InsertRange( 0, seqr.Sort( false ) );
					}
				}
			}
			// Setup to append all of the remaining atoms to the sequence list
			var openSlices= new List<CutAtom>();
			var openNonSlices= new List<CutAtom>();
			foreach( var atom in traversable )
				(atom.Step is SliceCut || (atom.Step is PlineCut pline && pline.StartsOnSheetEdge && pline.EndsOnSheetEdge) ? openSlices : openNonSlices).Add( atom );
			if( openNonSlices.Count > 0 )
			{
				var seqr= new AtomSorter( openNonSlices, A.Count > 0 ? A[A.Count-1].End : p1, Point2.Nil, cfg.ElemSortDirection );
				A.AddRange( seqr.Sort( false ) );
			}
			A.AddRange( openSlices );
		}
		// The list is copied back into seq only after every head's pass, and Done is called on
		// each atom as it is written.
		for( int i= 0, c= seq.Length; i < c; i++ )
		{
			var atom= A[i];
			atom.Done();
			seq[i]= atom;
		}
	}
	
	/// <summary>
	/// One placement's atoms within a part-wise sequence. Start and End are the placement's first
	/// and last sequenced points in sheet coordinates, and Inners holds placements whose start
	/// point lies inside this placement's tech.
	/// </summary>
	public class PartCity
	{
		public readonly Point2 End, Start;
		public readonly FlatArranger.Placement Pcmt;
		public readonly int AtomStartIndex;
		public readonly Point2 MidPoint;
		private List<PartCity> mInners;
		public IEnumerable<PartCity> Inners => mInners ?? Enumerable.Empty<PartCity>();
		public PartCity Outer { get; private set; }
		public float Lie;
		/// <summary>
		/// Requires a non-empty tech sequence, since it reads the first and last atoms.
		/// </summary>
		public PartCity( FlatArranger.Placement pcmt, int atomStartIndex )
		{
			Pcmt= pcmt;
			AtomStartIndex= atomStartIndex;
			var xfm= Pcmt.Xfm;
			var atoms= Pcmt.Tech.Sequence;
			Start= atoms[0].Start * xfm;
			End= atoms[atoms.Length-1].End * xfm;
			MidPoint= (Point2)(pcmt.Tech.PartOutlines.GetBound().Midpoint * xfm);
		}
		/// <summary>
		/// Recursive insertion: cp goes to the deepest existing inner that contains it, or becomes
		/// a direct inner of this placement. Containment is tested by cp's start point in local
		/// coordinates.
		/// </summary>
		internal bool CheckAndAddInner( PartCity cp )
		{
			if( Pcmt.Tech.Contains( cp.Start * Pcmt.InvXfm ) )
			{
				if( mInners != null )
				{
					foreach( var i in mInners )
					{
						if( i.CheckAndAddInner( cp ) )
							return true;
					}
				}
				AddInner( cp );
				return true;
			}
			return false;
		}
		private void AddInner( PartCity cp )
		{
			if( mInners == null )
				mInners= new List<PartCity>();
			mInners.Add( cp );
			cp.Outer= this;
		}
		/// <summary>
		/// Yields inners first, ordered by an Auto-direction sort from startPoint and each
		/// sequenced recursively, and then this placement's own atoms. Each atom is mapped into seq
		/// through AtomStartIndex + GenerationIndex.
		/// </summary>
		internal IEnumerable<CutAtom> Sequence( Point2 startPoint, EDir9 seqDirection, CutAtom[] seq, bool forceRetainNativeSeq, int nFrame= -1 )
		{
			if( mInners != null )
			{
				var cities= new PartSorter( mInners, startPoint, Sheaf.EBeltSortDir.Auto ).Sort().ToList(); // initially sort by auto
				for( int i= 0, c= cities.Count - 1; i <= c; i++ )
				{
					var cp= cities[i];
					// find a nearby vector towards either side of the dividing line
					var pms= cp.MidPoint - startPoint;
					if( i < c )
						pms+= cities[i+1].MidPoint - cp.MidPoint;
					pms*= cp.Pcmt.InvXfm;
					foreach( var atom in cp.Sequence( startPoint, pms.GetDir9(), seq, forceRetainNativeSeq, nFrame ) )
						yield return atom;
					startPoint= cp.End;
				}
			}
			// The native order is kept when forced or when the tech will not recompute on the
			// layout. For a FlatTech, every atom except the last keeps its routing, with waypoints
			// mapped into sheet coordinates.
			if( forceRetainNativeSeq || !Pcmt.Tech.TryRecomputeSeqOnLayout )
			{
				if( Pcmt.Tech is FlatTech t )
				{
					for( int i= 0, c= t.Sequence.Length; i < c; i++ )
					{
						var atom= t.Sequence[i];
						var localAtom= seq[AtomStartIndex + atom.GenerationIndex];
						if( nFrame < 0 || localAtom.NFrame == nFrame )
						{
							if( i < c - 1 )
							{
								// not last, clone atom and update positions
								localAtom.RetainRouting= true;
								localAtom.Waypoints= atom.Waypoints?.Select( pt => pt * Pcmt.Xfm ).ToArray();
								localAtom.LowZTravelAfter= atom.LowZTravelAfter;
							}
							// else latest contour terminate the sequence; don't change start or end points
							yield return localAtom;
						}
					}
					yield break;
				}
			}
			// Otherwise the tech computes an order for the given direction, and each atom is
			// mapped the same way and filtered by head.
			var atoms= Pcmt.Tech.ComputeDirectedSequence( seqDirection );
			for( var i= 0; i < atoms.Length; i++ )
			{
				var atom= atoms[i];
				var localAtom= seq[AtomStartIndex + atom.GenerationIndex];
				if( nFrame < 0 || localAtom.NFrame == nFrame )
					yield return localAtom;
			}
		}
	}

	/// <summary>
	/// Adapts a list of PartCity nodes to the travelling-salesman solver. Node 0 is the start point
	/// and node k is part k-1.
	/// </summary>
	public class PartSorter : ITSProblem
	{
		private List<PartCity> mParts;
		private Point2f mStartPoint;
		private int mcParts;
		private BandSorter.EFlags mBeltFlags;
		public PartSorter( List<PartCity> parts, Point2 startPoint, Sheaf.EBeltSortDir beltDir= Sheaf.EBeltSortDir.Auto )
		{
			mParts= parts;
			mcParts= mParts.Count;
			mStartPoint= (Point2f)startPoint;
			if( beltDir == Sheaf.EBeltSortDir.XFirst )
				mBeltFlags= BandSorter.EFlags.BeltXFirst;
			else if( beltDir == Sheaf.EBeltSortDir.YFirst )
				mBeltFlags= BandSorter.EFlags.BeltYFirst;
			else if( beltDir == Sheaf.EBeltSortDir.Staggered )
				mBeltFlags= BandSorter.EFlags.BeltStaggered;
			else
				mBeltFlags= BandSorter.EFlags.Nil;
		}
		public IEnumerable<PartCity> Sort()
		{
			// Skip(1) drops the start node, and each remaining index is shifted down by one to get
			// its part.
			return new TSPSolver( this ).Sort( true, mBeltFlags ).Skip( 1 ).Select( a => mParts[a-1] );
		}
		public double DistBetween( int a, int b)
		{
			// Travel cost runs from one node's end (or the start point for node 0) to the next
			// part's start, so each part is entered at its first cut and left at its last.
			return CutLib.ServoDist( a == 0 ? (Point2)mStartPoint : mParts[a-1].End, mParts[b-1].Start );
		}
		public double EndDistFrom(int a)
		{
			return 0;
		}
		public bool CanGoTo(int index)
		{
			return true;
		}
		public int Count => mcParts+1;
		public void Unvisit(int a){}
		public void Visited(int a){}

		public Point2f GetStartPoint(int a)
		{
			if( a == 0 )
				return mStartPoint;
			return (Point2f)mParts[a-1].Start;
		}

		public Point2f GetEndPoint(int a)
		{
			if( a == 0 )
				return mStartPoint;
			return (Point2f)mParts[a-1].End;
		}

		public Point2f GetMidPoint(int a)
		{
			if( a == 0 )
				return mStartPoint;
			return (Point2f)mParts[a-1].MidPoint;
		}
	}
}

}
