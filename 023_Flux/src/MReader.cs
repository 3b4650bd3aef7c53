/*
 * A base binary reader over a read-only file stream: each typed property consumes the next bytes
 * on every access, so the order in which a reader evaluates them is the file layout. The constants
 * name the record kinds and header values, Throw reports format errors as IOException, and Dispose
 * releases the stream once.
 */
using System.Diagnostics;
using System.Text;

namespace Flux;

public class MReader : IDisposable
{
	private Stream mStm;
	protected string mFileName;
	protected const uint FX_SIGN = 0xC3A019F3;
	protected const int FX_VERSION = 3;
	protected const int FX_EOF = 2;
	protected const int FX_LAYER = 3;
	protected const int FX_PLINE = 4;
	protected const int FX_POINT = 5;
	protected const int FX_BENDLINE = 42;
	protected const int FX_PART = 6;
	protected const int FX_MODEL = 7;
	protected const int FX_LAYER3 = 8;
	protected const int FX_PLANE = 9;
	protected const int FX_PATCH = 10;
	protected const int FX_NCYLINDER = 43;
	protected const int FX_SORLINENURB = 11;
	protected const int FX_LINEBOUNDARY = 12;
	protected const int FX_ARCBOUNDARY = 13;
	protected const int FX_PWLBOUNDARY = 14;
	protected const int FX_SPLINEBOUNDARY = 15;
	protected const int FX_POLYARCBOUNDARY = 16;
	protected const int FX_CONICBOUNDARY = 17;
	protected const int FX_SORARCNURB = 18;
	protected const int FX_SORSPLINENURB = 19;
	protected const int FX_NURBSURFACE = 20;
	protected const int FX_SINGLEPUNCH = 21;
	protected const int FX_LINEPUNCH = 22;
	protected const int FX_ARCPUNCH = 23;
	protected const int FX_GRIDPUNCH = 24;
	protected const int FX_PLINECUT = 25;
	protected const int FX_SPACECUT = 26;
	protected const int FX_BENDINFO = 27;
	protected const int FX_BENDSETUP = 28;
	protected const int FX_TURRET = 29;
	protected const int FX_TSTATION = 30;
	protected const int FX_SHEETDATA = 31;
	protected const int FX_ENDRECORD = 32;
	protected const int FX_PARTINFO = 33;
	protected const int FX_PARTORGINFO = 34;
	protected const int FX_TIMESTUDY = 35;
	protected const int FX_NOVERLAP = 36;
	protected const int FX_BENDOPSIMPLE = 37;
	protected const int FX_GAUGEPOS = 38;
	protected const int FX_BENDOPDUMMY = 39;
	protected const int FX_MESHSURFACE = 40;
	protected const int FX_PPOVERLAP = 41;

	protected MReader(string file)
	{
		mFileName = file;
		mStm = new FileStream(file, FileMode.Open, FileAccess.Read);
	}
	/// <summary>
	/// Formats the message with the args and always throws, so a call ends the read on bad data.
	/// </summary>
	protected static void Throw(string fmt, params object[] args) { throw new IOException("MetaIn error: " + string.Format(fmt, args)); }

	protected virtual void Dispose(bool disposing)
	{
		if (disposing && mStm is not null)
		{
			mStm.Dispose();
			mStm = null;
		}
	}

	public void Dispose() { Dispose(true); }
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected bool B => mStm.ReadByte() != 0;
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected double D => mStm.ReadDouble();
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected int N => mStm.ReadInt32();
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected float F => mStm.ReadSingle();
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected short N16 => mStm.ReadInt16();
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected byte N8 => (byte)mStm.ReadByte();
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected uint UN => mStm.ReadUInt32();
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected Color32 Clr => BA.Clr(mStm.ReadUInt32() | 0xFF000000u);
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected Point3 Pt3 { get { var p = Geo.P3(D, D, D); var _ = N;
			return p; } }
	protected VTuple<Point3, int> Pt3N => VTuple.Create(Geo.P3(D, D, D), N);

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected Point3f Pt3f => new (F, F, F);
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected Vector3f Vec3f => new Vector3f(F, F, F);
	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected Point2 Pt2 => new (D, D);

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected Vector3 Vec3 { get { var v = Geo.V3(D, D, D); var _ = N;
			return v; } }

	[DebuggerBrowsable(DebuggerBrowsableState.Never)]
	protected string SW { get { var n = N;
			if (n < 0 || n >= mStm.Length - mStm.Position)
				Throw("Invalid string length {0}", n);
			var t = new byte[n + 1]; mStm.Read(t, 0, t.Length); return Encoding.Unicode.GetString(t, 0, t.Length - 2); } }

}
