using System;

namespace Flux.Internal;

/// <summary>
/// A punch tool that can be used for a contour: the tool, the angles it is mounted at (any angle
/// when its station indexes), and whether the autotooler has used it yet.
/// </summary>
public class PToolUsable
{
	public PTool Tool;
	public double[] Angles;
	public bool Indexing;
	public bool Used;

	/// <summary>Rotational symmetry of the tool in radians; 0 when any rotation maps it onto itself.</summary>
	double SymmetryRad => Tool.Symmetry == 0 ? 0 : Tool.Symmetry * Math.PI / 180;

	/// <summary>The mount angle the tool punches at for a hit at angle ang, or NaN when none fits.</summary>
	double MountFor(double ang)
	{
		if (Indexing || SymmetryRad == 0) return ang;
		foreach (var a in Angles ?? Array.Empty<double>()) {
			double k = (ang - a) / SymmetryRad;
			if (Math.Abs(k - Math.Round(k)) * SymmetryRad < 1e-6) return a;
		}
		return double.NaN;
	}

	/// <summary>The tool can hit at angle ang (radians): its station indexes, or a mount angle matches up to the tool's symmetry.</summary>
	public bool AngleOK(double ang) => !double.IsNaN(MountFor(ang));

	/// <summary>The angle the tool is programmed at for a hit at angle ang.</summary>
	public double GetToolAngle(double ang) { double a = MountFor(ang); return double.IsNaN(a) ? ang : a; }

	/// <summary>A square tool that can hit at 45 degrees.</summary>
	public bool IsSquare45 => Tool.Shape == ShapeId.Square && AngleOK(Math.PI / 4);

	/// <summary>A round tool allowed to nibble.</summary>
	public bool IsCircleNibbling => Tool.Shape == ShapeId.Circle && Tool.Nibbling;
}
