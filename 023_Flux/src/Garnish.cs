/*
 * Stores an item as a zip archive with two entries: "Data" holds the object and "Surfaces" holds
 * its surface array, so surfaces are read from the file only on first access. Save writes both
 * entries and assigns a new GUID when none is set. Bound and Summary are derived from the surfaces
 * and cached.
 */
using System.IO.Compression;
namespace Flux;

public abstract class Garnish
{	protected Guid mGuid; string mID, mName;// Guid is permanent ID
	readonly string mSrcFilename;
	public static Color32 ClrIdentified = new(144,255,144), ClrUnknown = new(255,255,144);
	/// <summary>
	/// Does nothing without a filename; any exception while saving is swallowed.
	/// </summary>
	public void Save() {try {if (!mFilename.IsBlank()) Save(mFilename);} catch {}}
	SurfaceSummary mSummary; Surface[] mSurfaces;// Lazy loaded surfaces
	protected string mFilename;
	/// <summary>
	/// Built from every surface's outer points and cached; it is recomputed only while still empty,
	/// e.g. with no surfaces.
	/// </summary>
	Bound3 mBound = Bound3.Empty; public Bound3 Bound {get {if (mBound.IsEmpty) {List<Point3f> pts=[]; foreach (var s in Surfaces) {pts.Clear(); s.GetOuterPoints(pts); foreach (var p in pts) mBound.Union(p);}} return mBound;}}
	public Guid GUID {get=>mGuid; set=>mGuid=value;}
	public virtual double Height => Bound.ZSpan.Length;
	public string ID {get=>mID; set=>mID=value;}
	public bool IsIdentified => mGuid!=Guid.Empty;
	/// <summary>
	/// Colons are replaced by underscores.
	/// </summary>
	public string Name {get=>mName; set=>mName = value.Replace(':','_');}
	public string Filename => mFilename;
	public string SrcFilename => mSrcFilename;
	protected Garnish() {}
	protected Garnish(IEnumerable<Surface> surfaces, string origin) {Surfaces = surfaces.ToArray(); var a = Bound; mSrcFilename = origin;}// Calling Bound here avoids race condition if called concurrently
	public SurfaceSummary Summary => mSummary ??= new(Surfaces);
	public Surface[] Surfaces
	{get
		{	if (mSurfaces==null) using (var fs = File.OpenRead(mFilename)) using (var zip = new ZipArchive(fs, ZipArchiveMode.Read)) mSurfaces = (Surface[])zip.GetObject("Surfaces");
			return mSurfaces;
		}
		// Replacing surfaces clears the cached summary but keeps the cached bound.
		set {mSurfaces = value; mSummary = null;}
	}
	/// <summary>
	/// Only the Data entry is read; surfaces load later on demand from this same file.
	/// </summary>
	protected static Garnish Load(string file) {using (var fs = File.OpenRead(file)) using (var zip = new ZipArchive(fs, ZipArchiveMode.Read)) {var g = (Garnish)zip.GetObject("Data"); g.mFilename = file; return g;}}
	protected void Save(string file)
	{	var surfs = mFilename.IsBlank() ? mSurfaces : Surfaces;// Load lazily from the current file before it is replaced
		mFilename = file; if (!IsIdentified) mGuid = Guid.NewGuid();
		mSurfaces = null;// Surfaces are written to their own entry
		try {using (var fs = new FileStream(file, FileMode.Create)) using (var zip = new ZipArchive(fs, ZipArchiveMode.Create)) {zip.AddObject("Data", this); zip.AddObject("Surfaces", surfs);}}
		finally {mSurfaces = surfs;}// mSurfaces must not change as a result of Save()
	}
}
