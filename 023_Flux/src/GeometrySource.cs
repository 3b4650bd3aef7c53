/*
 * Defines the sources that produce collision/display meshes for a mechanism: a box, a flat floor
 * rectangle, a mesh file, a profile file extruded over spans, and a group of sources. GetMeshes
 * resolves a relative file name against rootdir and, where the file format holds both, returns the
 * crash or non-crash variant. MakeCrashGeometry returns a separate source for crash meshes, or
 * null when there is none. MultiGeometry combines the others and passes both calls on to each
 * item.
 */
namespace Flux
{
	#region GeometrySource

	public abstract class GeometrySource
	{
		protected GeometrySource() { }
		public abstract CMesh[] GetMeshes(string rootdir = null, bool crash = false);
		public virtual GeometrySource MakeCrashGeometry(string rootdir) => null;
	}

	public class CuboidGeometry : GeometrySource
	{
		readonly Point3 mCenter;
		readonly Size3 mSize;

		[Used]
		CuboidGeometry() { }
		public CuboidGeometry(Bound3 b)
		{
			mCenter = b.Midpoint;
			mSize = new Size3(b);
		}
		public override CMesh[] GetMeshes(string rootdir, bool crash)
		{
			var cx = mCenter.X;
			var cy = mCenter.Y;
			var cz = mCenter.Z;
			var hx = mSize.X/2;
			var hy = mSize.Y/2;
			var hz = mSize.Z/2;
			// The rectangle is extruded 2*hz from z=0, so the translation drops it by hz to center
			// it on cz.
			var m1 = Mesh3.MakeExtrusion(new[] {Pline.MakeRectangle(-hx, -hy, hx, hy)}, 2*hz, true, true);
			m1.Xform(Matrix3.Translation(cx, cy, cz-hz));
			return new[] {m1.ToCMesh()};
		}
	}
	public class FileGeometry : GeometrySource
	{
		string mFile;
		readonly Quaternion4 mRotate;         // applied before shift
		Vector3 mShift;

		[Used]
		FileGeometry() { }
		public FileGeometry(string file)                                       : this(file, Vector3.Zero) { }
		public FileGeometry(string file, Vector3 shift)                        : this(file, shift, Quaternion4.Identity) { }
		public FileGeometry(string file, Vector3 shift, Quaternion4 rotate) {
			mFile = file;
			mShift = shift;
			mRotate = rotate;
		}

		public override CMesh[] GetMeshes(string rootdir, bool crash)
		{
			// A name containing ':' is taken as a full path; otherwise it is joined to rootdir.
			var rfile = mFile.Contains(':') ? mFile : Path.Combine(rootdir, mFile);
			CMesh[] res;
			if(rfile.EndsWithIC(".mesh2")) {
				var models = MeshReader.LoadMesh2(rfile);
				// A .mesh2 file holds both a crash and a non-crash model, chosen by the crash
				// flag.
				var model = crash ? models.crash : models.nocrash;
				var cmb = new CMesh.Builder();
				model.EnumMeshes().ForEach(a => cmb.AddMesh(a));
				res = new[] {cmb.Build()};
			}
			else {
				res = FX.LoadCMeshes(rfile);
			}
			// Rotation comes first in the product, so it is applied before the shift; the
			// transform is skipped when both are identity.
			var mat = mRotate.IsIdentity ? Matrix3.Identity : Matrix3.Rotation(mRotate);
			mat *= Matrix3.Translation(mShift);
			if(!mat.IsIdentity)
				res = res.Select(a => a*mat).ToArray();
			return res;
		}
		public override GeometrySource MakeCrashGeometry(string rootdir)
		{
			// A .mesh2 file already carries its own crash model, so the same source serves.
			if(mFile.EndsWithIC(".mesh2"))
				return this;
			// Every ".mesh" in the name is replaced, e.g. "arm.mesh" becomes "arm.crash.mesh"; the
			// source is returned only if that file can be read under rootdir.
			var cf = mFile.Replace(".mesh", ".crash.mesh");
			return rootdir is not null && BA.ExistsRead(Path.Combine(rootdir, cf))
				? new FileGeometry(cf, Shift, Rotate)
				: null;
		}
		public string File
		{
			get => mFile;
			set => mFile = value;
		}
		public Quaternion4 Rotate => mRotate;
		public Vector3 Shift
		{
			get => mShift;
			set => mShift = value;
		}
	}
	public class FloorGeometry : GeometrySource
	{
		readonly Point3 mCenter;
		readonly double mWidth;
		readonly double mLength;

		[Used]
		FloorGeometry() { }
		public FloorGeometry(Point3 center, Size2 size)
		{
			mCenter = center;
			mWidth = size.X;
			mLength = size.Y;
		}
		public override CMesh[] GetMeshes(string rootdir, bool crash)
		{
			var cx = mCenter.X;
			var cy = mCenter.Y;
			var cz = mCenter.Z;
			var w2 = mWidth/2;
			var l2 = mLength/2;
			// The floor is a single flat rectangle at height cz with an upward normal.
			var outline = new Polygon3(Geo.P3(cx-w2, cy-l2, cz, cx+w2, cy-l2, cz, cx+w2, cy+l2, cz, cx-w2, cy+l2, cz), Vector3.ZAxis);
			return new[] {outline.Mesh3.ToCMesh()};
		}
	}
	public class MultiGeometry : GeometrySource
	{
		public readonly GeometrySource[] Items;

		[Used]
		MultiGeometry() { }
		public MultiGeometry(params GeometrySource[] items)
		{
			Items = items.ToArray();
		}
		/// <summary>
		/// Drops null items and avoids wrapping: none gives null, one gives that item itself.
		/// </summary>
		public static GeometrySource Create(params GeometrySource[] items)
		{
			var nonNulls = items.NonNull().ToArray();
			return nonNulls.Length switch {
				0 => null,
				1 => nonNulls[0],
				_ => new MultiGeometry(nonNulls),
			};
		}
		public override CMesh[] GetMeshes(string rootdir, bool crash) => Items.SelectMany(a => a.GetMeshes(rootdir, crash)).ToArray();
		public override GeometrySource MakeCrashGeometry(string rootdir)
		{
			// Items without a crash variant are left out; if none has one, the result is null.
			var a = Items.Select(a => a.MakeCrashGeometry(rootdir)).NonNull().ToArray();
			return a.Length is 0 ? null : new MultiGeometry(a);
		}
	}
	public class XExtrudedGeometry : GeometrySource
	{
		string mFile;
		DRange[] mSpans;
		Vector3 mShift;

		[Used]
		XExtrudedGeometry() { }
		public XExtrudedGeometry(string file, IEnumerable<DRange> spans, Vector3 shift)
		{
			mFile = file;
			mSpans = spans.ToArray();
			mShift = shift;
		}
		public XExtrudedGeometry(string file, DRange span, Vector3 shift)
		{
			mFile = file;
			mSpans = new[] {span};
			mShift = shift;
		}
		public string File
		{
			get => mFile;
			set => mFile = value;
		}
		public DRange[] Spans
		{
			get => mSpans;
			set => mSpans = value;
		}
		public Vector3 Shift
		{
			get => mShift;
			set => mShift = value;
		}
		public override CMesh[] GetMeshes(string rootdir, bool crash)
		{
			var res = new List<CMesh>();
			var rfile = mFile.Contains(':') ? mFile : Path.Combine(rootdir, mFile);
			Pline[] shape;
			if(rfile.EndsWithIC(".geo2")) {
				var (nocrash, crashed) = GEOReader.LoadGEO2(rfile);
				var rd = crash ? crashed : nocrash;
				shape = FX.LoadPlines(rd);
			}
			else {
				shape = FX.LoadPlines(rfile);
			}
			// Counter-clockwise profiles are reversed so all outlines share one winding before
			// extrusion.
			shape.ForEach(a => {
				if(a.Winding is EWinding.CCW)
					a.Reverse();
			});
			var rot = Matrix3.Rotation(EAxis.Y, Math.PI / 2)*Matrix3.Rotation(EAxis.X, Math.PI / 2);
			foreach(var span in mSpans) {
				// Each span is extruded span.Length from span.Min, then turned by the two
				// quarter-turns and shifted; e.g. span 100..400 starts at 100 and extrudes 300.
				var m = Matrix3.Translation(0, 0, span.Min);
				m *= rot;
				m *= Matrix3.Translation(mShift);
				res.Add(Mesh3.MakeExtrusion(shape, span.Length, true, true, m).ToCMesh());
			}
			return res.ToArray();
		}
		public override GeometrySource MakeCrashGeometry(string rootdir)
		{
			// A .geo2 file holds both profiles, so the same source serves for crash.
			if(mFile.EndsWithIC(".geo2"))
				return this;
			var cf = mFile.Replace(".geo", ".crash.geo");
			return BA.ExistsRead(Path.Combine(rootdir, cf)) ? new XExtrudedGeometry(cf, Spans, Shift) : null;
		}
	}

	#endregion
}
