/*
 * Turns a binary 3D model file into a Part, first converting a .3D file into a temporary file with
 * an external tool. LoadModel checks the header, then reads typed records in a loop until an end
 * or bend-info record. Layers go into the model, entity loaders register each plane, patch or
 * cylinder flex in mIDThick by uid, and overlap records queue plane-flex links in mConnect and
 * mPPOvers. Afterwards, patches that convert are swapped for flexes, DoConnections attaches the
 * linked entities into a tree and prunes what stayed unattached, and half-turn bends are
 * reoriented. Layer records must come before the entities that index them, and a bend-overlap
 * record must follow the two entities it names.
 */
using System.Linq;

namespace Flux;

public class M3DReader : MReader
{
	private readonly string mOriginalFile;
	/// <summary>
	/// Maps a record uid to its thick entity; overlap handling and DoConnections look entities up
	/// here, and ConvertPatchesToFlexes rewrites entries so later lookups see the flex.
	/// </summary>
	private readonly Dictionary<int, E3Thick> mIDThick = new();
	/// <summary>
	/// Uid pairs and a flip flag from PP overlap records; they are resolved only in DoConnections,
	/// so the uids may name entities read later.
	/// </summary>
	private readonly List<Tuple<int, int, bool>> mPPOvers = new();
	/// <summary>
	/// Plane, flex and flip flag: when the plane is reached first, flip true reverses the flex
	/// before the plane attaches it; when the flex is reached first, flip false reverses it.
	/// </summary>
	private readonly List<Tuple<E3Plane, E3Flex, bool>> mConnect = new();
	private readonly CancellationToken mCancel;
	private static int sTempFileCount;
	private Part mPart;
	private Model3 mModel;
	/// <summary>
	/// File length in bytes, the upper bound ReadCount accepts.
	/// </summary>
	private readonly long mSize;
	private M3DReader(string file, string originalFile, CancellationToken cancel) : base(file)
	{
		mOriginalFile = originalFile;
		mCancel = cancel;
		mSize = new FileInfo(file).Length;
	}
	/// <summary>
	/// Rejects a count below zero or above the file length, so a damaged count fails before arrays
	/// are sized from it; with a 1000-byte file, a count of 5000 throws.
	/// </summary>
	private int ReadCount()
	{
		var n = N;
		if (n < 0 || n > mSize)
			Throw("Invalid count {0}", n);
		return n;
	}
	/// <summary>
	/// Keys are copied so the map can be updated inside the loop; patches whose ToFlex gives null
	/// stay, and the others are replaced in both the model and mIDThick.
	/// </summary>
	private void ConvertPatchesToFlexes()
	{
		List<Entity3> rpl = new(), add = new();
		foreach (var id in mIDThick.Keys.ToList())
		{
			if (mIDThick[id] is not E3Patch p) continue;
			if (p.ToFlex() is not { } f) continue;
			rpl.Add(f);
			add.Add(p);
			mIDThick[id] = f;
		}
		foreach (var ent in add)
			mModel.Entities.Remove(ent);
		foreach (var ent in rpl)
			mModel.Entities.Add(ent);
	}
	/// <summary>
	/// Flood fill from each plane, largest OuterArea first: each pass over both link lists attaches
	/// a member not yet done to one that is, and passes repeat until one adds nothing. The done set
	/// attaches each entity once, and the flipped set reverses each flex at most once.
	/// </summary>
	private void DoConnections()
	{
		var done = new HashSet<E3Thick>();
		var each = mModel.Entities.OfType<E3Plane>().OrderByDescending(a => a.OuterArea).ToList();
		var flipped = new HashSet<E3Flex>();
		foreach (var rt in each)
		{
			if (!done.Add(rt)) continue;
			bool found;
			do
			{
				found = true;
				foreach (var (plane, flex, flip) in mConnect)
				{
					if (done.Contains(plane) && !done.Contains(flex))
					{
						if (flip)
						{
							if (flipped.Add(flex))
								flex.FlipHeadAndTail();
						}
						
						plane.Attach(flex, flex.Socket);
						done.Add(flex);
						found = false;
					}
					if (done.Contains(flex) && !done.Contains(plane))
					{
						if (!flip)
						{
							if (flipped.Add(flex))
								flex.FlipHeadAndTail();
						}
						flex.Attach(plane, 1);
						done.Add(plane);
						found = false;
					}
				}
				// Either uid may be the plane, so plane and flex are picked by type; pairs of two
				// planes or two flexes link nothing.
				foreach (var (d, e, flip) in mPPOvers)
				{
					var a = mIDThick[d];
					var b = mIDThick[e];
					var plane = a as E3Plane ?? b as E3Plane;
					var flex = a as E3Flex ?? b as E3Flex;
					if (plane != null && flex != null)
					{
						if (done.Contains(plane) && !done.Contains(flex))
						{
							if (flip)
							{
								if (flipped.Add(flex))
									flex.FlipHeadAndTail();
							}
							plane.Attach(flex, flex.Socket);
							done.Add(flex);
							found = false;
						}
						if (done.Contains(flex) && !done.Contains(plane))
						{
							if (!flip)
							{
								if (flipped.Add(flex))
									flex.FlipHeadAndTail();
							}
							flex.Attach(plane, 1);
							done.Add(plane);
							found = false;
						}
					}
				}
			}
			while (!found);
		}
		// Baseplane is set only when exactly one plane has no Leeward; with none or several, it is
		// left as it was.
		var noLv = mModel.Entities.OfType<E3Plane>().Where(a => a.Leeward == null).ToList();
		if (noLv.Count == 1)
			mModel.Baseplane = noLv[0];
		// Flexes that no plane attached keep a null Leeward and are dropped, then shim planes go
		// too.
		mModel.Entities.RemoveIf(a => a is E3Flex f&& f.Leeward == null);
		mModel.Entities.RemoveIf(a => a.IsShimPlane);
		mModel.IsFromMetaCAM = true;
		mModel.AlignFaces();
	}
	/// <summary>
	/// Layout: name, color, a second color read only to keep the stream aligned, a material index
	/// looked up in the metals table, then thickness.
	/// </summary>
	private Layer3 LoadLayer3()
	{
		Layer3 layer = new(SW, Clr);
		var _ = Clr;
		var mcam = N;
		layer.Thickness = D;
		layer.MatlName = FX.GetMCAMMetals().SafeGet(mcam);
		return layer;
	}
	/// <summary>
	/// Reads uid, normal, shim and flip flags and origin, and derives the plane's coordinate
	/// systems. It then reads each boundary as an open flag and flagged points, flattened into
	/// plane-local 2D through ics.
	/// </summary>
	private Entity3 LoadE3Plane(Layer3 layer)
	{
		var uid = N;
		var dir = Vec3.Normalized();
		var isShim = B;
		var flip = B;
		dir.GetXYFromZ(out var xdir, out var ydir);
		var org = Pt3;
		Matrix3.ToAndFrom(org, xdir, ydir, out var cs, out var ics);
		var bnd = new Pline[ReadCount()];
		List<Point3> points = new();
		List<int> bits = new();
		for (int oo = 0; oo < bnd.Length; oo++)
		{
			var pl = new Pline();
			bnd[oo] = pl;
			var open = B;
			for (int i = ReadCount(), j = 0; j < i; j++)
			{
				var pt = Pt3N;
				points.Add(pt.Item1);
				bits.Add(pt.Item2);
			}
			for (int i = 0; i < bits.Count; i++)
			{
				// Bit 1 starts an arc that runs to the next point with bit 2; the arc is added
				// through its start, the point at the middle index, and its end. With bits 1,0,0,2
				// at i = 0, j is 3, the middle index is 1, and i jumps so point 3 is handled next.
				if ((bits[i] & 1) != 0)
				{
					var j = i + 1;
					for (; j < bits.Count; j++)
					{
						if ((bits[j] & 2) != 0)
							break;
					}
					pl.Add(ics.Flatten(points[i]), ics.Flatten(points[(i + j) / 2]), ics.Flatten(points[j]));
					i = j - 1;
					continue;
				}
				pl.Add(ics.Flatten(points[i]));
			}
			if (!open)
				pl.IsClosed = true;
			pl.Cleanup(true);
			// The point and bit lists are shared by all boundaries and cleared after each one.
			points.Clear();
			bits.Clear();
		}
		var ret = new E3Plane(bnd, cs)
		{
			Layer = layer,
			IsShimPlane = isShim,
			FlipMetaCAM = flip,
		};
		mIDThick[uid] = ret;
		return ret;
	}
	/// <summary>
	/// Only stores the uids; lookup waits for DoConnections, so the entities may come later in the
	/// file.
	/// </summary>
	private void LoadPFOverlap()
	{
		int uidp = N, uidf = N;
		bool inner = B;
		mPPOvers.Add(Tuple.Create(uidp, uidf, inner));
	}
	/// <summary>
	/// Builds an air-bend flex joining two planes from their edge points, directions, thicknesses
	/// and gap, then queues links from each plane to it.
	/// </summary>
	private void LoadNOverlap()
	{
		var uid0 = N;
		var uid1 = N;
		var p0 = Pt3;
		var p1 = Pt3;
		var q0 = Pt3;
		var q1 = Pt3;
		var pdir = Vec3;
		var qdir = Vec3;
		var pthi = D;
		var qthi = D;
		var mp = p0.Midpoint(p1);
		var pe = mp + (p1 - p0).Normalized();
		var org = mp + pdir * ((pthi + qthi) / 2);
		// The reads follow the record layout: the vector negated into zp and the gap come after
		// both thicknesses, so these lines must keep their order.
		var zp = -Vec3;
		var ax = zp * -pdir;
		// pe starts one unit from the edge midpoint toward p1, and is moved to the p0 side when
		// that direction opposes ax.
		if (ax.Opposing(pe - mp))
			pe = mp + (p0 - p1).Normalized();
		var gap = D;
		var ang = pdir.AngleTo(qdir);
		var fu = 2 * qthi * System.Math.Tan(ang / 2) - gap;
		// frac places the bend between the two thicknesses: pthi 1, qthi 2, a right angle and gap
		// 2 give fu = 2, fu/ang ≈ 1.27 and frac ≈ 0.27; the result is kept within -0.5 to 1.5.
		var frac = (fu / ang - pthi) / (qthi - pthi);
		frac = frac.Clamp(-0.5, 1.5);
		var spine = new AirBendSpine(qthi - pthi, pdir.AngleTo(qdir), pthi, frac);
		var width = spine.FlatWidth;
		if ((p0.LieOn(mp, pe)).IsNaN())
			Log.Out($"{(p0.LieOn(mp, pe))}");
		// Each edge point is mapped by LieOn onto the line through mp and pe, and paired with 0
		// for p points or the flat width for q points, giving a closed four-point outline.
		var pl = new Pline(Geo.P2(p0.LieOn(mp, pe), 0, p1.LieOn(mp, pe), 0, q1.LieOn(mp, pe), width, q0.LieOn(mp, pe), width)).Close();
		var f = new E3Flex(spine, new []{ pl },
			0, 0)
		{
			Socket = new CoordSystem(org, ax, zp)
		};
		var p = mIDThick[uid0] as E3Plane;
		var q = mIDThick[uid1] as E3Plane;
		// When either uid is not a plane, the other plane is linked to the existing flex under
		// that uid (flip true when the plane came from uid1), and f is discarded.
		if (p == null || q == null)
		{
			if (q == null)
				mConnect.Add(Tuple.Create(p, (E3Flex)mIDThick[uid1], false));
			if (p == null)
				mConnect.Add(Tuple.Create(q, (E3Flex)mIDThick[uid0], true));
		}
		else
		{
			mConnect.Add(Tuple.Create(p, f, false));
			mConnect.Add(Tuple.Create(q, f, true));
			mModel.Entities.Add(f);
			// When f's thickness differs from the spine's, the first model layer with the spine's
			// thickness is used; with none, f.Layer is unchanged.
			if (!f.Thickness.EQ(spine.Thickness))
			{
				var l = mPart.Model.Layers.FirstOrDefault(a => a.Thickness.EQ(spine.Thickness));
				if (l != null)
					f.Layer = l;
			}
		}
	}
	/// <summary>
	/// Vertices are stored as triples read in the order po, pu, vu, while the constructor takes pu
	/// first. Each hole is a pline, then sixteen doubles filling the matrix in read order, then
	/// three ints.
	/// </summary>
	private E3Patch LoadE3Patch(Layer3 layer)
	{
		var puid = N;
		var nverts = ReadCount();
		List<Point3> po = new();
		List<Point3> pu = new();
		List<Vector3> vu = new();
		for (int i = 0; i < nverts; i++)
		{
			po.Add(Pt3);
			pu.Add(Pt3);
			vu.Add(Vec3);
		}

		bool blank = B;
		double xTol = D;
		double r = D;
		double fw = D;
		double kf = D;
		var ret = new E3Patch(pu, po, vu)
		{
			Layer = layer
		};
		mIDThick[puid] = ret;
		ret.FlatWidth = fw;
		ret.Radius = r;
		ret.KFactor = kf;
		var nholes = ReadCount();
		var holes = new List<E3Patch.Hole>();
		for (int i = 0; i < nholes; i++)
		{
			E3Patch.Hole hh = new();
			double[] mat = new double[16];
			hh.Shape = LoadPline();
			for (int j = 0; j < 4 * 4; j++)
				mat[j] = D;
			hh.Xfm = new Matrix3(mat[0], mat[1], mat[2], mat[3], mat[4], mat[5], mat[6], mat[7], mat[8], mat[9], mat[10], mat[11], mat[12], mat[13], mat[14], mat[15]);
			hh.From = N;
			hh.To = N;
			hh.Side = N;
			holes.Add(hh);
		}
		ret.Holes = holes.ToArray();
		return ret;
	}
	/// <summary>
	/// Each vertex is two points and a bit set. Bit 0b10 replaces everything so far with a circle
	/// around r through p. Bit 0b01 adds p with r and a bool that is true when bit 0b10000 is
	/// clear. Other vertices are plain points.
	/// </summary>
	private Pline LoadPline()
	{
		Pline zz = new();
		var lay = N;
		var vertices = N;
		var open = B;
		var nv = ReadCount();
		nv.Times(() =>
		{
			var p = Pt2;
			var r = Pt2;
			var bits = N;
			if ((bits & 0b10) is not 0)
			{
				zz = Pline.MakeCircle(r, r.DistTo(p));
			}
			else if ((bits & 0b01) is not 0)
			{
				zz.Add(p, r, (bits & (0b10000)) == 0);
			}
			else
			{
				zz.Add(p);
			}
		});
		if (!open)
			zz.IsClosed = true;
		return zz;
	}

	/// <summary>
	/// Reads uid, cross sections, two flags, a layer index, two axis points, a point, thi, rc and
	/// ri. nfw is the sections' x extent divided by rc: an extent of 30 with rc 10 gives 3. With
	/// tooFat, rc grows by thi first, so the rc - thi passed to the spine equals the value read.
	/// </summary>
	private E3Flex LoadNCylinder()
	{
		var uid = N;
		var cs1 = ReadCount().Generate(_ => LoadPline().Cleanup(true)).ToArray();
		var tooFat = B;
		var revDir = B;
		var lay = N;
		var ocFrom = Pt3;
		var ocTo = Pt3;
		var ocFrom1 = Pt3;
		var thi = D;
		var rc = D;
		var ri = D;
		var mc = new Bound2(cs1);
		var nfw = (mc.XMax - mc.XMin) / rc;
		var ocWToL = Matrix3.Rotation(ocFrom, ocTo, mc.XMin / rc);
		if (tooFat)
			rc += thi;
		var spine = new AirBendSpine(thi, nfw, rc - thi, 1 - 0.5);
		var scale1 = (spine.FlatWidth / (mc.XMax - mc.XMin));
		// col maps the section outlines into the flex's frame, scaled so they span the spine's
		// flat width.
		var col = Matrix2.Rotation(-System.Math.PI / 2) * Matrix2.Translation(0, mc.XMax) * Matrix2.Scaling(1, scale1);
		var flc = new E3Flex(spine, cs1.Select(a => a.Xform(col)), 0, 0);
		var wp1 = ocFrom1 * ocWToL;
		var wp2 = wp1.SnapToLine(ocFrom, ocTo);
		// The socket point is ocFrom1 rotated by ocWToL, then moved half a thickness toward its
		// foot on the axis, or away from it with tooFat.
		wp1 += (wp2 - wp1).Normalized() * thi / 2 * (tooFat ? -1 : 1);
		var wd = ((wp2 - wp1) * (ocTo - ocFrom)).Normalized();
		flc.Socket = new CoordSystem(wp1, (ocTo - ocFrom).Normalized(), wd);
		mIDThick[uid] = flc;
		return flc;
	}
	/// <summary>
	/// Positions and normals come in pairs, then vertex indices; face point lists are read only to
	/// move past them.
	/// </summary>
	private E3Mesh LoadMesh(Layer3 layer)
	{
		Mesh3 mm = new();
		ReadCount().Times(() =>
		{
			mm.Position.Add(Pt3f);
			mm.Normal.Add(Vec3f);
		});
		ReadCount().Times(() => mm.AddVertex(N));
		var nf = ReadCount();
		
		for (int i = nf, j = 0; j < i; j++)
		{
			var nn = ReadCount();
			for (int k = nn, l = 0; l < k; l++)
			{
				_ = Pt3f;
			}
		}
		return new(mm) { Layer = layer };
	}
	/// <summary>
	/// Every entity record starts with a layer index into the layers read so far, and a color read
	/// only to advance; cylinders do not get that layer.
	/// </summary>
	private Entity3 LoadEntity(int type)
	{
		var layer = mModel.Layers[N];
		var cc = Clr;
		return type switch
		{
			FX_PLANE => LoadE3Plane(layer),
			FX_MESHSURFACE => LoadMesh(layer),
			FX_PATCH => LoadE3Patch(layer),
			FX_NCYLINDER => LoadNCylinder(),
			// NURB and surface-of-revolution records have no reader, so their data cannot be stepped
			// over; the file is refused as an unknown record is.
			_ => throw new IOException($"MetaIn error: Unsupported record {type}"),
		};
	}
	private Part LoadModel()
	{
		// Header: signature, version, then the model record kind; any mismatch throws.
		if (UN != FX_SIGN || N != FX_VERSION)
			Throw("Damaged file");
		if (N != FX_MODEL)
			Throw("Not a 3D model");
		var done = false;
		mPart = new() { MatlName = SW };
		mModel = new();
		mModel.Layers.Clear();
		mPart.Info.Name = Path.GetFileNameWithoutExtension(mOriginalFile);
		mPart.Info.SrcFilename = mOriginalFile;
		mPart.Info.SrcTimestamp = FX.GetFileTime(mOriginalFile);
		mPart.Model = mModel;
		while (!done)
		{
			var type = N;
			// Cancellation is checked once per record and returns null, discarding the partial
			// part.
			if (mCancel.IsCancellationRequested)
				return null;
			switch (type)
			{
			case FX_EOF:
				done = true;
				break;
			case FX_LAYER3:
				mModel.Layers.Add(LoadLayer3());
				break;
			// A bend-info record ends reading like the end record, so nothing after it is read.
			case FX_BENDINFO:
				done = true;
				break;
			case FX_NOVERLAP:
				LoadNOverlap();
				break;
			case FX_PPOVERLAP:
				LoadPFOverlap();
				break;
			case FX_PLANE:
			case FX_PATCH:
			case FX_SORLINENURB:
			case FX_SORARCNURB:
			case FX_SORSPLINENURB:
			case FX_NURBSURFACE:
			case FX_MESHSURFACE:
			case FX_NCYLINDER:
				mModel.Entities.Add(LoadEntity(type));
				break;
			case FX_BENDOPDUMMY:
				break;
			default:
				Throw("Unknown record {0}", type);
				break;
			}
		}
		mPart.Info.IsSrc3D = true;
		// Part thickness and material come from the first thick entity; with none, they keep their
		// defaults.
		var th = mModel.Entities.OfType<E3Thick>().FirstOrDefault();
		if (th != null)
		{
			var layer = th.Layer;
			mPart.Thickness = th.Thickness;
			if (layer.MatlName != null)
				mPart.Info.MatlName = layer.MatlName;
		}
		if (mCancel.IsCancellationRequested)
			return null;
		ConvertPatchesToFlexes();
		DoConnections();
		// Half-turn bends (angle within 0.001 of π) are flipped when head near pB and tail near
		// pA, measured to the planes' midplanes, is closer by more than one unit: dA 5 and dB 3
		// flip, dA 3.5 and dB 3 do not.
		foreach (var flex in mModel.Flexes)
		{
			if (flex.Spine is not AirBendSpine ab) continue;
			if (!ab.Angle.EQ(System.Math.PI, 0.001)) continue;
			if (flex.Leeward is not E3Plane pA) continue;
			if (flex.Windward.FirstOrDefault() is not E3Plane pB) continue;
			var cA = pA.GetMidPlaneDef(Matrix3.Identity);
			var cB = pB.GetMidPlaneDef(Matrix3.Identity);
			var dA = cA.Dist(flex.Socket.Org) + cB.Dist(flex.GetTailCS(1).Org);
			var dB = cB.Dist(flex.Socket.Org) + cA.Dist(flex.GetTailCS(1).Org);
			if (dA > dB + 1)
			{
				flex.FlipHeadAndTail();
			}
		}
		return mPart;
	}
	public static Part LoadFrom(string file, CancellationToken cancel)
	{
		string tempFile = null;
		if (file == null) return null;
		M3DReader rd;
		// A .3D file, in any letter case, is first converted by an external run into a temp file
		// named from a per-process counter; the part's name and source info still come from the
		// given path.
		if (Path.GetExtension(file).ToUpper() is ".3D")
		{
			tempFile = Path.GetTempPath() + (++sTempFileCount) + ".3dfx";
			FX.RunTrek("3DtoFX", file, tempFile);
			if (cancel.IsCancellationRequested) return null;
			if (!tempFile.IsFile())
				Throw("MetaCAM could not save 3dfx file");
			rd = new M3DReader(tempFile, file, cancel);
		}
		else
		{
			rd = new M3DReader(file, file, cancel);
		}
		var part = rd.LoadModel();
		// The file name is used only when the loaded part has no name.
		if (part is { Info.Name: null })
			part.Info.Name = Path.GetFileNameWithoutExtension(file);
		rd.Dispose();
		BA.DeleteFile(tempFile);
		return part;
	}
	/// <summary>
	/// Runs LoadFrom on a task-pool thread; the token is honored only at the checks inside the
	/// load.
	/// </summary>
	public static Task<Part> LoadAsync(string file, CancellationToken cancel)
		=> Task.Factory.StartNew(() => LoadFrom(file, cancel));
}
