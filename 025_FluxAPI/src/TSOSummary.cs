/*
 * Exposes a bend batch to reports as objects whose tagged properties are recomputed from the
 * engine batch on each read. TSOBatch gives totals and opens either a Summary over the whole batch
 * or a Slice for the one setup at the batch's RepIndex. Both build numbered TSOPart and TSOTool
 * rows, and the Summary also builds one TSOBendSetup per setup. Row indexes are shown one-based.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux.API;

internal class TSOBatch
{
	private Flux.TSOBatch mJob;

	private int mIndex;

	/// <summary>
	/// Study is read in pairs: slots 0/1 hold setups, 2/3 mounts and 4/5 pieces, with the even slot
	/// for the 1 columns and the odd slot for the 2 columns.
	/// </summary>
	[Rep(1122)] public int CSetups1 => mJob.Study[0];
	[Rep(1123)] public int CMounts1 => mJob.Study[2];
	[Rep(1124)] public int CPieces1 => mJob.Study[4];
	[Rep(1125)] public int CSetups2 => mJob.Study[1];
	[Rep(1126)] public int CMounts2 => mJob.Study[3];
	[Rep(1127)] public int CPieces2 => mJob.Study[5];
	/// <summary>
	/// Falls back to a placeholder for a blank file name, and shows forward slashes as backslashes;
	/// Folder does the same.
	/// </summary>
	[Rep(EGTag.Name)] public string Name => mJob.Filename.IsBlank() ? "<Untitled>" : Path.GetFileNameWithoutExtension(mJob.Filename).Replace('/','\\');
	[Rep(1098)] public string Filename => mJob.Filename;
	[Rep(1115)] public string Folder => mJob.Filename.IsBlank() ? "<Unknown>" : Path.GetDirectoryName(mJob.Filename).Replace('/','\\');
	[Rep(1128)] public int PartCount => mJob.Data.Count;
	[Rep(1110)] public int SetupCount => mJob.Setups.Length;
	[Rep(1116)] public TSOSummary Summary => new TSOSummary(mJob);
	[Rep(1117)] public TSOSlice Slice => new TSOSlice(mJob,mIndex);

	/// <summary>
	/// The slice index is taken once from the batch at construction, so a later change to RepIndex
	/// does not affect this object.
	/// </summary>
	public TSOBatch(Flux.TSOBatch job) { mIndex = (mJob = job).RepIndex; }
}

internal class TSOBendSetup
{
	private Flux.TSOBatch mJob;
	private Flux.BendSetup mSetup;

	[Rep(1120)] public int SetupNo => mSetup.OptimizeID;
	[Rep(1119)] public IPictureSource Image => new BendSetupPicture(mSetup);
	/// <summary>
	/// Lists the one-based positions of parts whose bend setups include this setup's OptimizeID. If
	/// parts at positions 0 and 2 match, the list is 1 and 3, then formatted by ToCSV.
	/// </summary>
	[Rep(1121)] public string PartsUsedBy
	{ get
		{	List<int> numbers = new List<int>();
			for(int i=0;i<mJob.Data.Count;i++)
			{	if(mJob.Data[i].Part.BendTech.Setups.Any(a => a.OptimizeID==mSetup.OptimizeID)) numbers.Add(i+1);
			}
			return numbers.ToCSV(", ","'");
		}
	}

	public TSOBendSetup(Flux.TSOBatch job,Flux.BendSetup setup)
		{ mJob = job; mSetup = setup; }
}

internal class TSOSummary
{
	private Flux.TSOBatch mJob;

	[Rep(1099)] public TSOPart[] Parts => mJob.Data.Numbered().Select(a => new TSOPart(a.Item1,a.Item2)).ToArray();
	[Rep(1111)] public TSOBendSetup[] Setups => mJob.Setups.Select(a => new TSOBendSetup(mJob,a)).ToArray();
	/// <summary>
	/// The summary asks for tools with -1, where a slice passes its own setup index.
	/// </summary>
	[Rep(1113)] public TSOTool[] Tools => mJob.GetTools(-1).Numbered().Select(a => new TSOTool(a.Item1,a.Item2)).ToArray();

	public TSOSummary(Flux.TSOBatch job)
		=> mJob = job;
}


internal class TSOSlice
{
	private Flux.TSOBatch mJob;
	private int mIndex;

	/// <summary>
	/// Appends the one-based setup number, so index 0 ends in 1.
	/// </summary>
	[Rep(1109)] public string SetupName => 1120.XL() + (mIndex + 1);
	[Rep(673)] public BendSetup Setup => new BendSetup(mJob.Setups[mIndex]);
	[Rep(1099)] public TSOPart[] Parts => mJob.GetParts(mIndex).Numbered().Select(a => new TSOPart(a.Item1,a.Item2)).ToArray();
	[Rep(1113)] public TSOTool[] Tools => mJob.GetTools(mIndex).Numbered().Select(a => new TSOTool(a.Item1,a.Item2)).ToArray();

	public TSOSlice(Flux.TSOBatch job,int index)
		{ mJob = job; mIndex = index; }
}

internal class TSOPart
{
	[Rep(1118)] public readonly int Index;
	private IPictureSource mImage;
	private Flux.TSOBatch.PartData mData;
	private Flux.BendTech mTech;
	private Flux.Part mPart;

	[Rep(EGTag.Size)] public Size3 Size
	{ get
		{	Size3 sze = new Size3(new Bound3(mPart.Model.Bound));
			return new Size3(sze.X.Round(0),sze.Y.Round(0),sze.Z.Round(0));
		}
	}
	[Rep(1101)] public int Bends => mTech.ValidOps.Count;
	[Rep(EGTag.Name)] public string Name => mPart.DisplayName;
	[Rep(1102)] public string Filename => mData.OriginalFile;
	/// <summary>
	/// The picture is created on first read and then reused.
	/// </summary>
	[Rep(1100)] public IPictureSource Image => mImage ?? (mImage=new PartModelPicture(mPart));

	public TSOPart(Flux.TSOBatch.PartData data,int index)
	{	mData = data;
		Index = index+1;
		mPart = data.Part;
		mTech = mPart.BendTech;
	}
}

internal class TSOTool
{
	[Rep(1118)] public readonly int Index;
	private IPictureSource mImage;
	private Flux.TSOBatch.ToolData mData;
	private Flux.BTool mTool;

	[Rep(EGTag.Name,AutoInclude=true)] public string Name => mTool.Name;
	[Rep(1100,AutoInclude=true)] public IPictureSource Image => mImage ?? (mImage=new BendToolPicture(mTool));
	/// <summary>
	/// Sums quantity times length over all pieces: two pieces of 100 and one of 50 give 250.
	/// </summary>
	[Rep(1104)] public float TotalLength => mData.Pieces.Sum(a => a.Qty*a.Length);
	/// <summary>
	/// Pieces are listed longest first, using each piece's string form.
	/// </summary>
	[Rep(1106,AutoInclude=true)] public string PieceList => string.Join(", ",mData.Pieces.OrderByDescending(a => a.Length));
	[Rep(1107)] public BTool.CatalogPiece[] Pieces => mData.Pieces.Select(a => new BTool.CatalogPiece(a)).ToArray();

	public TSOTool(Flux.TSOBatch.ToolData data,int index)
		{ mTool = (mData=data).Tool; Index = index+1; }
}
