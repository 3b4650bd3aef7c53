using System;
using System.Collections.Generic;

namespace Flux;

/// <summary>
/// Inverse kinematics of a six-axis robot with a spherical wrist.
/// The arm is given by its link lengths and offsets: J1 turns about the base Z axis; the
/// shoulder J2 sits A12 out and H up from the base, S2 to the side; the upper arm A23 stands
/// upright at zero; the forearm reaches S4 along the J4 axis (horizontal at zero) with A34
/// offset above J3; the flange is S6 beyond the wrist centre. J2 and J3 turn about the
/// horizontal axis across the arm, J4 and J6 about the forearm/flange axis, J5 across it.
/// Stances are joint angles in radians, J1 to J6.
/// </summary>
public class IKSolver
{
	readonly double mA12, mH, mA23, mA34, mS2, mS4, mS6, mRot;
	readonly Point3 mOrigin;
	readonly double[] mMin = { double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity };
	readonly double[] mMax = { double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity };
	List<double[]> mStances = new();

	/// <param name="origin">Base of the robot (J1 axis at floor level).</param>
	/// <param name="rot">Turn of the J1 zero about the base Z axis, in radians.</param>
	public IKSolver(double a12, double h, double a23, double a34, double s2, double s4, double s6, Point3 origin, double rot)
	{
		mA12 = a12; mH = h; mA23 = a23; mA34 = a34; mS2 = s2; mS4 = s4; mS6 = s6;
		mOrigin = origin;
		mRot = rot;
	}

	/// <summary>Joint limits of axis n (1 = J1 ... 6 = J6; 0 is the rail and has none here), in degrees.</summary>
	public void SetLimits(int n, double min, double max)
	{
		if (n < 1 || n > 6) return;
		mMin[n - 1] = min;
		mMax[n - 1] = max;
	}

	/// <summary>Whether stance n of the last ComputeStances call lies within the joint limits.</summary>
	public bool IsValid(int n)
	{
		if (n < 0 || n >= mStances.Count) return false;
		var s = mStances[n];
		for (var i = 0; i < 6; i++)
		{
			var d = s[i] * 180 / Math.PI;
			if (d < mMin[i] - 1e-9 || d > mMax[i] + 1e-9) return false;
		}
		return true;
	}

	/// <summary>
	/// All stances (up to 8: front/back, elbow up/down, wrist flip) that put the flange at pt
	/// with its axis along approach and its X along xdir.
	/// </summary>
	public List<double[]> ComputeStances(Point3 pt, Vector3 approach, Vector3 xdir)
	{
		var res = new List<double[]>();
		var a = Norm(approach.X, approach.Y, approach.Z);
		// X direction made square to the approach
		var dot = xdir.X * a[0] + xdir.Y * a[1] + xdir.Z * a[2];
		var x = Norm(xdir.X - dot * a[0], xdir.Y - dot * a[1], xdir.Z - dot * a[2]);
		var y = Cross(x, a);
		// Target frame: column 0 the flange axis, column 1 and 2 across it
		double[,] r06 = { { a[0], y[0], x[0] }, { a[1], y[1], x[1] }, { a[2], y[2], x[2] } };
		double px = pt.X - mOrigin.X, py = pt.Y - mOrigin.Y, pz = pt.Z - mOrigin.Z;
		// Wrist centre
		double wx = px - mS6 * a[0], wy = py - mS6 * a[1], wz = pz - mS6 * a[2];
		var r = Math.Sqrt(wx * wx + wy * wy);
		if (r < Math.Abs(mS2) - 1e-9) { mStances = res; return res; }
		var phi = Math.Atan2(wy, wx);
		var off = r < 1e-12 ? 0 : Math.Asin(Clamp(mS2 / r));
		double l2 = Math.Sqrt(mA34 * mA34 + mS4 * mS4), beta = Math.Atan2(mS4, mA34);
		foreach (var q1 in new[] { phi - off, phi - (Math.PI - off) })
		{
			var xr = Math.Cos(q1) * wx + Math.Sin(q1) * wy - mA12;
			var zr = wz - mH;
			var d2 = xr * xr + zr * zr;
			var c = (d2 - mA23 * mA23 - l2 * l2) / (2 * mA23 * l2);
			if (c < -1 - 1e-9 || c > 1 + 1e-9) continue;
			var delta0 = Math.Acos(Clamp(c));
			foreach (var delta in new[] { delta0, -delta0 })
			{
				var q2 = Math.Atan2(xr, zr) - Math.Atan2(l2 * Math.Sin(delta), mA23 + l2 * Math.Cos(delta));
				var theta = q2 + delta - beta;
				var q3 = theta - q2;
				// R36 = R03^T * R06 with R03 = Rz(q1) * Ry(q2 + q3)
				var r03 = Mul(RotZ(q1), RotY(theta));
				var r36 = Mul(Transpose(r03), r06);
				var q5 = Math.Acos(Clamp(r36[0, 0]));
				double q4, q6;
				if (Math.Abs(Math.Sin(q5)) < 1e-9)
				{
					q4 = 0;
					q6 = Math.Atan2(r36[2, 1] * Math.Cos(q5), r36[1, 1]);
				}
				else
				{
					q4 = Math.Atan2(r36[1, 0], -r36[2, 0]);
					q6 = Math.Atan2(r36[0, 1], r36[0, 2]);
				}
				var j1 = Wrap(q1 - mRot);
				res.Add(new[] { j1, Wrap(q2), Wrap(q3), Wrap(q4), q5, Wrap(q6) });
				res.Add(new[] { j1, Wrap(q2), Wrap(q3), Wrap(q4 + Math.PI), -q5, Wrap(q6 + Math.PI) });
			}
		}
		mStances = res;
		return res;
	}

	static double Clamp(double v) => v < -1 ? -1 : v > 1 ? 1 : v;
	static double Wrap(double a)
	{
		while (a > Math.PI) a -= 2 * Math.PI;
		while (a < -Math.PI) a += 2 * Math.PI;
		return a;
	}
	static double[] Norm(double x, double y, double z)
	{
		var l = Math.Sqrt(x * x + y * y + z * z);
		return l < 1e-12 ? new[] { 0.0, 0, 0 } : new[] { x / l, y / l, z / l };
	}
	static double[] Cross(double[] u, double[] v) => new[] { u[1] * v[2] - u[2] * v[1], u[2] * v[0] - u[0] * v[2], u[0] * v[1] - u[1] * v[0] };
	static double[,] RotZ(double t) => new[,] { { Math.Cos(t), -Math.Sin(t), 0 }, { Math.Sin(t), Math.Cos(t), 0 }, { 0, 0, 1.0 } };
	static double[,] RotY(double t) => new[,] { { Math.Cos(t), 0, Math.Sin(t) }, { 0, 1.0, 0 }, { -Math.Sin(t), 0, Math.Cos(t) } };
	static double[,] Transpose(double[,] m)
	{
		var t = new double[3, 3];
		for (var i = 0; i < 3; i++) for (var j = 0; j < 3; j++) t[i, j] = m[j, i];
		return t;
	}
	static double[,] Mul(double[,] p, double[,] q)
	{
		var m = new double[3, 3];
		for (var i = 0; i < 3; i++) for (var j = 0; j < 3; j++) for (var k = 0; k < 3; k++) m[i, j] += p[i, k] * q[k, j];
		return m;
	}
}

/// <summary>Arm dimensions of a Fanuc cell robot as stored in its robot.curl (see IKSolver).</summary>
public class RobotRBR
{
	public double A12, H, A23, A34, S2, S4, S6;
	/// <summary>Distance from the flange to the tool point along the flange axis.</summary>
	public double Delta;
}
