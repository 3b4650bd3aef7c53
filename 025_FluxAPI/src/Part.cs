/*
 * Wraps a core part and serves as the entry point for loading, saving and processing it: drawing,
 * 3D and surface models, bend, fold and cut technologies, flags and info. It drives steps such as
 * unfolding, folding to 3D, sheet-metalizing and building machine technologies, each passed
 * through Check, which turns a nonzero result into an APIException. Sub-object wrappers are mostly
 * made anew on each read, while Info is cached. A static hook relays core save notifications to
 * PartSaved.
 */
using System;
using System.IO;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Flux.Desktop;
using Flux.Dwg;
using Flux.NC;
using Flux.S3;
using Flux.Shell;
using System.Windows;

namespace Flux.API;

public class Part
{
	[Flags]
	public enum EFlags : ulong
	{
		GAPHonorFlat = 1uL,
		GAPHonor3D = 2uL,
		GAPNoAdjust = 4uL,
		GAPAdjusting = 8uL,
		GAPAdjusted = 0x80uL,
		FoldPart = 0x20uL,
		BadMaterial = 0x40uL,
		AbortTooling = 0x100uL,
		/// <summary>
		/// GAPFlags masks the three low bits, GAPHonorFlat, GAPHonor3D and GAPNoAdjust;
		/// GAPAdjusting and GAPAdjusted lie outside it.
		/// </summary>
		GAPFlags = 7uL
	}

	public enum ECategory
	{
		Unknown = 0,
		Assembly = 1,
		MultiBody = 2,
		MCAMAssembly = 3,
		Surface = 4,
		SheetMetal = 5,
		Laser = 6,
		Tube = 7,
		Component = 8,
		Scrap = 9
	}

	[Flags]
	public enum EClear
	{
		BendTech = 1,
		FoldTech = 2,
		CutTech = 4,
		Drawing = 8,
		Model = 0x10,
		SurfaceModel = 0x20
	}

	internal readonly Flux.Part Q;

	private PartInfo? mInfo;

	protected internal Part(Flux.Part q)
	{
		Q = q;
	}

	internal static Part? Wrap(Flux.Part? q)
	{
		if (q != null)
		{
			return new Part(q);
		}
		return null;
	}

	public override string ToString()
	{
		return ((object)Q).ToString();
	}

	public override int GetHashCode()
	{
		return ((object)Q).GetHashCode();
	}

	public override bool Equals(object? obj)
	{
		return obj is Part part && ((object)part.Q).Equals((object)Q);
	}

	[Rep(627)]
	public Drawing2? Dwg
	{
		get
		{
			return Drawing2.Wrap(Q.Dwg);
		}
		set
		{
			Q.Dwg = value?.Q;
		}
	}

	public static ImmutableArray<string> KnownFileTypes => Flux.Part.KnownFileTypes;

	[Rep(628)]
	public Model3? Model
	{
		get
		{
			return API.Model3.Wrap(Q.Model);
		}
		set
		{
			Q.Model = value?.Q;
		}
	}

	public Mechanism? RawMech
	{
		get
		{
			return API.Mechanism.Wrap(Q.RawMech);
		}
		set
		{
			Q.RawMech = value?.Q;
		}
	}

	public static Part? LoadFX(Stream stm)
	{
		return Wrap(Flux.Part.LoadFX(stm));
	}

	public bool RefreshFromSrcFile()
	{
		return Q.RefreshFromSrcFile();
	}

	public bool SaveFX(string? file, ESaveFX flags = ESaveFX.Default)
	{
		return Q.SaveFX(file, (Flux.ESaveFX)flags);
	}

	public void SaveFX(Stream stm, ESaveFX flags = ESaveFX.Default)
	{
		Q.SaveFX(stm, (Flux.ESaveFX)flags);
	}

	public Part()
		: this(new Flux.Part())
	{
	}

	/// <summary>
	/// Runs once for the type and subscribes to the core trigger; only PartSaved triggers are
	/// forwarded, with the sender wrapped in a new Part that compares equal to other wrappers of
	/// the same core part.
	/// </summary>
	static Part()
	{
		Hub.TriggerExternal
			+= (sender, eventArgs) =>
			{
				if (eventArgs == Flux.ETrigger.PartSaved)
				{
					PartSaved?.Invoke(Wrap((Flux.Part)sender), new EventArgs());
				}
			};
	}

	/// <summary>
	/// A path that is not a file fails with FileNotFound. A loader that returns null or throws
	/// fails with InvalidFile, keeping the thrown exception as the inner one. Both exceptions carry
	/// the file name.
	/// </summary>
	public static Part Load(string? filename)
	{
		if (!filename.IsFile())
		{
			throw new APIException(EResult.FileNotFound)
			{
				File = filename
			};
		}
		Exception? ex = null;
		try
		{
			Flux.Part? part = FX.LoadPart(filename, Flux.Part.EFXLoadFlags.Full, null);
			if (part != null)
			{
				return new Part(part);
			}
		}
		catch (Exception ex2)
		{
			ex = ex2;
		}
		throw new APIException(EResult.InvalidFile, ex)
		{
			File = filename
		};
	}

	public bool RunSettings()
	{
		SheafEdit sheafEdit = new SheafEdit(Q.Settings.Info, 799, Q.DisplayName, null, (SheafEdit.ESpActions)0, false);
		sheafEdit.MinHeight = 500.0;
		// Returns true only when Run reports 129, the first of the two codes it is given.
		return sheafEdit.Run(129, 75) == 129;
	}

	public static Part? Wrap(object obj)
	{
		return Wrap(obj as Flux.Part);
	}

	public static event EventHandler PartSaved;

	[Rep(630)]
	public PartInfo Info => mInfo ?? (mInfo = new PartInfo(Q.Info));

	public Model3? SurfaceModel
	{
		get
		{
			if (Q.SurfaceModel != null)
			{
				return new Model3(Q.SurfaceModel);
			}
			return null;
		}
	}

	[Rep(626)]
	public BendTech? BendTech
	{
		get
		{
			if (Q.BendTech != null)
			{
				return new BendTech(Q.BendTech);
			}
			return null;
		}
	}

	public bool CanExplode
	{
		get
		{
			Flux.Model3 surfaceModel = Q.SurfaceModel;
			return (surfaceModel != null) ? surfaceModel.CanExplode : (Q.Dwg?.CanExplode ?? false);
		}
	}

	/// <summary>
	/// The surface model's category wins over the model's; with neither, the default value 0 maps
	/// to Unknown.
	/// </summary>
	public ECategory Category => (ECategory)((Q.SurfaceModel ?? Q.Model)?.Category ?? default);

	public CutTech? CutTech
	{
		get
		{
			if (Q.CutTech != null)
			{
				return new CutTech(Q.CutTech, Q);
			}
			return null;
		}
	}

	public Layout? Layout
	{
		get
		{
			if (Q.Layout != null)
			{
				return new Layout(Q.Layout);
			}
			return null;
		}
	}

	public EFlags Flags
	{
		get
		{
			return (EFlags)Q.Flags;
		}
		set
		{
			Q.Flags = (Flux.Part.EFlags)value;
		}
	}

	public bool IsDirty
	{
		get
		{
			return Q.IsDirty;
		}
		set
		{
			Q.IsDirty = value;
		}
	}

	[Rep(629)]
	public FoldTech? FoldTech
	{
		get
		{
			if (Q.FoldTech != null)
			{
				return new FoldTech(Q.FoldTech);
			}
			return null;
		}
	}

	/// <summary>
	/// On first read an empty dictionary is stored on the core part, so later reads and writes
	/// share it. Because of the cast, stored data of another IDictionary type makes the getter
	/// throw.
	/// </summary>
	public Dictionary<string, object> MiscData
	{
		get
		{
			Flux.Part q = Q;
			IDictionary<string, object> miscData = q.MiscData;
			if (miscData == null)
			{
				Dictionary<string, object> dictionary2;
				Dictionary<string, object> dictionary = (dictionary2 = new Dictionary<string, object>());
				q.MiscData = dictionary2;
				miscData = dictionary;
			}
			return (Dictionary<string, object>)miscData;
		}
	}

	/// <summary>
	/// Drawing, Model and SurfaceModel are each removed only while another of the three remains,
	/// tested in this order. Example: a part with a drawing and a model, cleared with
	/// Drawing|Model, loses the drawing because the model remains, then keeps the model because the
	/// drawing is now gone.
	/// </summary>
	public void Clear(EClear clear)
	{
		bool Set(EClear bit)
		{
			return ((long)clear & (long)bit) != 0;
		}
		if (Set(EClear.BendTech))
		{
			Q.BendTech = null;
		}
		if (Set(EClear.FoldTech))
		{
			Q.FoldTech = null;
		}
		if (Set(EClear.CutTech))
		{
			Q.CutTech = null;
		}
		if (Set(EClear.Drawing) && (Q.Model != null || Q.SurfaceModel != null))
		{
			Q.Dwg = null;
		}
		if (Set(EClear.Model) && (Q.Dwg != null || Q.SurfaceModel != null))
		{
			Q.Model = null;
		}
		if (Set(EClear.SurfaceModel) && (Q.Dwg != null || Q.Model != null))
		{
			Q.SurfaceModel = null;
		}
	}

	[Obsolete("Use Sys.Out (EOut, string) instead")]
	public void Log(int severity, string text)
	{
		Sys.Out((EOut)severity, text);
	}

	[Obsolete("Use Sys.Out (EOut, int, string) instead")]
	public void Log(int severity, int idFmt, string text)
	{
		Sys.Out((EOut)severity, idFmt, text);
	}

	/// <summary>
	/// Returns null when CanExplode is false. Otherwise the surface model is exploded if present,
	/// else the drawing, and each resulting core part is wrapped in a new Part.
	/// </summary>
	public Part[] ExplodePart()
	{
		if (!CanExplode)
		{
			return null;
		}
		IEnumerable<Flux.Part> parts = Q.SurfaceModel?.ExplodeModel() ?? Q.Dwg.ExplodeDrawing();
		return parts.Select((Flux.Part p) => new Part(p)).ToArray();
	}

	public void FoldTo3D(bool overwrite = false)
	{
		if (overwrite || Q.Model == null)
		{
			Check(Q.DoFoldTo3D(Flux.EDoFlags.None, null));
		}
	}

	public void LoadBendTech(Stream stm)
	{
		Q.BendTech = (Flux.BendTech)stm.LoadFXObject(Q);
	}

	public void LoadCutTech(Stream stm)
	{
		// A null result leaves the current cut technology untouched; a loaded one is relinked to
		// the part's current drawing before it is attached.
		FlatTech flatTech = (FlatTech)stm.LoadFXObject(Q);
		if (flatTech != null)
		{
			flatTech.RelinkDwg(Q.Dwg);
			Q.CutTech = flatTech;
		}
	}

	public void LoadFoldTech(Stream stm)
	{
		Q.FoldTech = (Flux.FoldTech)stm.LoadFXObject(Q);
	}

	public void MakeBendTech(BendMachine? bmc, bool doTooling = true)
	{
		// An existing bend technology is dropped when no machine is given or it belongs to another
		// machine, so passing null just clears it.
		if (Q.BendTech != null && (bmc == null || Q.BendTech.BMachine != bmc.Q))
		{
			Q.BendTech = null;
		}
		if (bmc != null)
		{
			if (Q.BendTech == null)
			{
				Check(Flux.BendTech.Make(Q, bmc.Q2, Flux.EDoFlags.None));
				if (doTooling)
				{
					BendTooler.Process(Q.BendTech, Flux.EDoFlags.Default);
				}
			}
			// After building, a drawing is unfolded from the model only when none exists yet.
			if (Dwg == null)
			{
				UnfoldTo2D();
			}
		}
	}

	public void MakeCutTech(CutMachine? cmc, LaserDBPage? page = null)
	{
		if (Q.CutTech != null && (cmc == null || Q.CutTech.Config.Machine != cmc.Q))
		{
			Q.CutTech = null;
		}
		if (cmc != null)
		{
			// Runs on every call with a machine, even when the existing cut technology was kept
			// for that same machine.
			Check(Q.DoSwitchToCutting(Flux.EDoFlags.None, cmc.Q2, page?.Q));
		}
	}

	public void MakeFoldTech(FoldMachine? fmc)
	{
		if (Q.FoldTech != null && (fmc == null || Q.FoldTech.FMachine != fmc.Q))
		{
			Q.FoldTech = null;
		}
		if (fmc != null)
		{
			Check(Q.DoSwitchToFolding(Flux.EDoFlags.None, (Flux.FoldMachine?)fmc.Q));
		}
	}

	public void SheetMetalize(bool overwrite = false)
	{
		if (overwrite || Q.Model == null)
		{
			Check(Q.DoSheetMetalize(Flux.EDoFlags.Default));
		}
	}

	public void UnfoldTo2D(bool overwrite = false)
	{
		if (overwrite || Q.Dwg == null)
		{
			Check(Q.DoUnfold(Flux.EDoFlags.None));
		}
	}

	public void GetInfo(out Dictionary<string, object> keys)
	{
		Q.GetInfo(out keys);
	}

	public void LoadBoostMeshes(string file)
	{
		// The meshes loaded from the file, read with the part's thickness, replace the current
		// boost meshes as an array.
		Q.BoostMeshes = Flux.FBoost.LoadBoostMeshes(file, Q.Thickness).Values.ToArray();
	}

	private static void Check(Flux.EResult res)
	{
		if (res != 0)
		{
			throw new APIException((EResult)res);
		}
	}
}
