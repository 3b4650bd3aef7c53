/*
 * Describes fold grippers loaded from "GRP-<KIND>" tool packages, falling back to the GRP-LONGTBF
 * package when the named one cannot be opened. The constructor reads the grip mask, front offset,
 * grip point and overlaps from data.ini, and ByKind caches one instance per kind. Suction
 * outlines, the collider and display meshes are loaded lazily: each reopens the package on first
 * use and then keeps its result. The Has*, IsMagnet and IsVacuum flags come from fixed kind lists,
 * not from the mask.
 */
#region Using directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Text.Json;
using static System.Math;
using System.IO;
#endregion
namespace Flux;

public class FGripper
{
	static Dictionary<EFGripper, FGripper> mGrippers;
	public readonly EFGripper Kind;
	public readonly EMask Mask;
	public readonly float FrontY;
	public readonly Point2 GripPoint;
	public readonly string File;
	public readonly float MinOverlap, IdealOverlap;
	Pline[] _suctionT, _suctionB;
	Collider _collider;
	Mesh3[] _meshes;

	[Flags]
	public enum EMask {
		Upper = 0x01, Front = 0x02, Lower = 0x04, Horizontal = 0x08, Vertical = 0x10
	}

	public FGripper(EFGripper kind)
	{
		File = "GRP-" + kind.ToString().ToUpper();
		using (var zip = OpenZip())
		{
			var ini = zip.GetIni("data.ini");
			if (ini != null && ini.GetS("Class") == "Fold-GRIP") {
				// Kind is parsed case-insensitively from the Name entry, not copied from the
				// constructor argument.
				Kind = (EFGripper)Enum.Parse(typeof(EFGripper), ini.GetS("Name"), true);
				Mask = (EMask)ini.GetN("GripMask");
				FrontY = ini.GetF("FrontY");
				GripPoint = ini.GetP2("GripPoint");
				MinOverlap = ini.GetF("MinOverlap");
				IdealOverlap = ini.GetF("IdealOverlap");
			}
		}
	}

	private ZipArchive OpenZip()
	{
		var stream = BA.OpenRead("ftool:" + File + ".tdata") ?? BA.OpenRead($"ftool:GRP-LONGTBF.tdata");
		return new ZipArchive(stream, ZipArchiveMode.Read);
	}

	public bool HasTop => Kind is EFGripper.LongTBF or EFGripper.VacuumTBF or EFGripper.VacuumT or
		EFGripper.MagnetT or EFGripper.MagnetTF or EFGripper.VacuumTBF_2573651 or EFGripper.VacuumTF_2688528;

	public bool HasFront => Kind is EFGripper.LongTBF or EFGripper.VacuumTBF or EFGripper.MagnetTF or
		EFGripper.MagnetBF or EFGripper.VacuumTBF_2573651 or EFGripper.VacuumTF_2688528;

	public bool HasBottom => Kind is EFGripper.LongTBF or EFGripper.VacuumTBF or EFGripper.MagnetBF or
		EFGripper.MagnetFRH or EFGripper.VacuumTBF_2573651;

	public bool IsMagnet => Kind is EFGripper.MagnetT or EFGripper.MagnetTF or EFGripper.MagnetBF or EFGripper.MagnetFRH;

	public bool IsVacuum => Kind is EFGripper.LongTBF or EFGripper.VacuumTBF or EFGripper.VacuumT or EFGripper.VacuumTBF_2573651 or EFGripper.VacuumTF_2688528;

	/// <summary>
	/// Grip value n tests mask bit 1&lt;&lt;n, so Std, Front, Bottom, Horizontal and Vertical map
	/// to Upper, Front, Lower, Horizontal and Vertical; Rotor and later values test bits EMask does
	/// not define.
	/// </summary>
	public bool Supports(FZCode.EGrip grip) => (Mask & (EMask)(1 << (int)grip)) != 0;
	public FZCode.EGrip[] AllGripTypes {
		get {
			var list = new List<FZCode.EGrip>();
			for (int i = 0; i <= 4; i++)
				if ((Mask & (EMask)(1 << i)) != 0)
					list.Add((FZCode.EGrip)i);
			return list.ToArray();
		}
	}
	/// <summary>
	/// Takes the lowest set bit among the five, e.g. Mask 0x06 gives Front; an empty list throws.
	/// </summary>
	public FZCode.EGrip SuggestedGripType => AllGripTypes[0];

	public static FGripper ByKind(EFGripper kind)
	{
		var dict = mGrippers ?? (mGrippers = new());
		if (!dict.TryGetValue(kind, out var grip))
		{
			grip = new FGripper(kind);
			// A kind whose data yields a zero mask is stored as null, so later calls return null
			// without reloading.
			if (grip.Mask == 0) grip = null;
			dict[kind] = grip;
		}
		return grip;
	}

	public Pline[] SuctionT {
		get {
			if (_suctionT is null)
			{
				using var zip = OpenZip();
				_suctionT = zip.GetPlines("suction-t.dxf");
			}
			return _suctionT;
		}
	}

	public Pline[] SuctionB {
		get {
			if (_suctionB is null)
			{
				using var zip = OpenZip();
				_suctionB = zip.GetPlines("suction-b.dxf");
			}
			return _suctionB;
		}
	}

	public Collider Collider {
		get {
			if (_collider is null)
			{
				using var zip = OpenZip();
				// The crash outline is shifted by -FrontY along X before being extruded into a
				// tube of length 96.
				var prof = zip.GetPline("crash.dxf").Unfreeze().Move(-FrontY, 0);
				_collider = new Collider(Mesh3.MakeXTube(prof, 96, true));
			}
			return _collider;
		}
	}

	public Mesh3[] Meshes {
		get {
			if (_meshes is null)
			{
				using var zip = OpenZip();
				var reader = new MeshReader(zip.Open("model.mesh"));
				_meshes = reader.Meshes.Select(a => a.ToMesh3()).ToArray();
			}
			return _meshes;
		}
	}
}
