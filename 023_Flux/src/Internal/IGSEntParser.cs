using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Flux.Internal
{
	/// <summary>
	/// Builds one IGES entity from its directory entry (the two 72-column directory lines joined:
	/// all the 8-column fields but the two sequence numbers) and its parameter data (the parameter
	/// lines joined: the entity type, then the parameters separated by ',' and ended by ';').
	/// Pointers are directory sequence numbers, which IGESReader uses as indices into its entity
	/// table.
	/// </summary>
	internal class IGSEntParser
	{
		readonly IGESReader mReader;
		readonly string mDir;
		readonly List<string> mParams;
		int mNext;

		public IGSEntParser(IGESReader reader, string dir, string par)
		{
			mReader = reader;
			mDir = dir;
			mParams = Split(par);
		}

		/// <summary>
		/// The integer in field n (1-20, as IGES numbers them) of a directory entry; a blank field is
		/// 0. Fields 10 and 20 are the sequence numbers in columns 73-80, which the joined lines do
		/// not hold, so fields 11-19 start the second line.
		/// </summary>
		public static int Col(string dir, int n)
		{
			var start = (n <= 9 ? n - 1 : n - 2) * 8;
			if (start >= dir.Length) return 0;
			return dir.Substring(start, Math.Min(8, dir.Length - start)).Trim().ToInt(0);
		}

		/// <summary>
		/// The entity, with the directory's type, form, colour, matrix pointer and subordinate
		/// switch; null for entity types the reader does not use.
		/// </summary>
		public IGSEnt Parse()
		{
			var type = Col(mDir, 1);
			var form = Col(mDir, 15);
			mNext = 1;	// mParams[0] repeats the entity type
			var ent = Make(type, form);
			if (ent == null) return null;
			ent.Kind = (IGS)type;
			ent.Form = form;
			ent.XfmID = Col(mDir, 7);
			ent.Color = Col(mDir, 13);
			// Status digits 3-4 are the subordinate switch; 00 is an independent entity.
			var status = mDir.Length >= 72 ? mDir.Substring(64, 8).Trim().PadLeft(8, '0') : "00000000";
			ent.IsIndependent = status.Substring(2, 2) == "00";
			return ent;
		}

		IGSEnt Make(int type, int form)
		{
			switch (type)
			{
			case 100:	// circular arc: ZT, centre, start, end (counterclockwise)
				{
					var z = R;
					var c = Geo.P3(R, R, z);
					var s = Geo.P3(R, R, z);
					var e = Geo.P3(R, R, z);
					var a0 = Math.Atan2(s.Y - c.Y, s.X - c.X);
					var span = Math.Atan2(e.Y - c.Y, e.X - c.X) - a0;
					while (span <= 1e-12) span += 2 * Math.PI;
					var xfm = Matrix3.ZRotation(a0) * Matrix3.Translation(c.X, c.Y, c.Z);
					return new IGSArc(new Arc3(xfm, c.DistTo(s), span));
				}
			case 102:	// composite curve
				return new IGSCompositeCurve(Ints(I));
			case 104:	// conic arc: A, B, C, D, E, F, ZT, start, end
				return new IGSConicArc(new ConicCurve3(Reals(11), form));
			case 106:	// copious data: points joined by straight lines
				{
					var ip = I;
					var n = I;
					var z = ip == 1 ? R : 0;
					var pts = new Point3[n];
					for (int i = 0; i < n; i++)
					{
						pts[i] = ip == 1 ? Geo.P3(R, R, z) : Geo.P3(R, R, R);
						if (ip == 3) Reals(3);	// the vector of each point is not used
					}
					var knots = new double[n + 2];
					for (int i = 0; i < n; i++) knots[i + 1] = i;
					knots[n + 1] = n - 1;
					return new IGSCopiousData(new NurbCurve3(pts, knots));
				}
			case 108:	// plane: A, B, C, D, bounding curve, display symbol
				{
					var normal = Geo.V3(R, R, R);
					var d = R;
					return new IGSPlane(normal, d, I);
				}
			case 110:
				return new IGSLine(new Line3(Geo.P3(R, R, R), Geo.P3(R, R, R)));
			case 112:	// parametric spline curve: CTYPE, H, NDIM, N, N+1 breakpoints, 12 coefficients a span
				{
					Skip(3);
					var n = I;
					var knots = Reals(n + 1);
					return new IGSPolynomial(new PiecewiseCubic3(knots, Reals(12 * n)));
				}
			case 116:
				return new IGSPoint { Pt = Geo.P3(R, R, R) };
			case 118:	// ruled surface: curve 1, curve 2, direction flag
				return new IGSRuledSurface(I, I, I == 1);
			case 120:	// surface of revolution: axis line, generatrix, start and end angle
				return new IGSSor(I, I, R, R);
			case 122:	// tabulated cylinder: directrix, end point of the generatrix
				return new IGSTabulatedCylinder(I, Geo.P3(R, R, R));
			case 123:	// direction
				return new IGSVector { Vec = Geo.V3(R, R, R) };
			case 124:	// transformation matrix: R11 R12 R13 T1 R21 R22 R23 T2 R31 R32 R33 T3, x' = R x + T
				{
					var m = Reals(12);
					return new IGSMatrix(new Matrix3(m[0], m[4], m[8], 0, m[1], m[5], m[9], 0, m[2], m[6], m[10], 0, m[3], m[7], m[11], 1));
				}
			case 126:	// rational B-spline curve: K, M, PROP1-4, knots, weights, control points
				{
					var k = I;
					var m = I;
					Skip(4);
					var knots = Reals(k + m + 2);
					var weights = Reals(k + 1);
					var ctrl = Points(k + 1);
					return new IGSSplineCurve(new NurbCurve3(ctrl, knots, weights));
				}
			case 128:	// rational B-spline surface: K1, K2, M1, M2, PROP1-5, knots, weights, control points
				{
					int k1 = I, k2 = I, m1 = I, m2 = I;
					Skip(5);
					var uknots = Reals(k1 + m1 + 2);
					var vknots = Reals(k2 + m2 + 2);
					int nu = k1 + 1, nv = k2 + 1;
					var w = Reals(nu * nv);
					var p = Points(nu * nv);
					// IGES runs U fastest; NurbSurface wants index u * rows + v.
					var ctrl = new Point3[nu * nv];
					var weights = new double[nu * nv];
					for (int v = 0; v < nv; v++)
						for (int u = 0; u < nu; u++)
						{
							ctrl[u * nv + v] = p[v * nu + u];
							weights[u * nv + v] = w[v * nu + u];
						}
					return new IGSSplineSurface(new NurbSurface(ctrl, nu, uknots, vknots, weights));
				}
			case 140:	// offset surface: offset direction, distance, surface
				return new IGSOffsetSurface(Geo.V3(R, R, R), R, I);
			case 141:	// boundary: type, preference, surface, N, then per curve: curve, sense, K, K parameter-space curves
				{
					Skip(1);
					var pref = I;
					var surf = I;
					var n = I;
					var b = new IGSBoundary(pref, surf, n);
					for (int i = 0; i < n; i++)
					{
						b.Curve3D[i] = I;
						b.Sense[i] = I == 1;
						b.CurveUV.AddRange(Ints(I));
					}
					return b;
				}
			case 142:	// curve on a parametric surface: creation, surface, UV curve, 3D curve, preference
				{
					Skip(1);
					return new IGSCurveOnSurf(I, I, I, I);
				}
			case 143:	// bounded surface: type, surface, N boundaries
				{
					var uv = I == 1;
					var surf = I;
					return new IGSBoundedSurface(uv, surf, Ints(I));
				}
			case 144:	// trimmed surface: surface, N1, N2, outer boundary, N2 inner boundaries
				{
					var surf = I;
					var n1 = I;
					var n2 = I;
					var outer = I;
					var inner = Ints(n2);
					return new IGSTrimSurf(surf, outer != 0 ? [outer, .. inner] : inner) { Untrimmed = n1 == 0 };
				}
			case 186:	// manifold solid: shell, orientation, N void shells with orientations
				{
					var m = new IGSManifold();
					m.Shells.Add(I);
					m.Agrees.Add(I == 1);
					var n = I;
					for (int i = 0; i < n; i++)
					{
						m.Shells.Add(I);
						m.Agrees.Add(I == 1);
					}
					return m;
				}
			case 190:	// plane surface: location, normal, reference direction (form 1)
				return new IGSPlaneSurface(I, I, form == 1 ? I : 0);
			case 192:	// right circular cylindrical surface: location, axis, radius, reference direction (form 1)
				return new IGSCylinder(I, I, R) { RefDir = form == 1 ? I : 0 };
			case 194:	// right circular conical surface: location, axis, radius, semi-angle, reference direction (form 1)
				return new IGSCone(I, I, R, R) { RefDir = form == 1 ? I : 0 };
			case 196:	// spherical surface: location, radius, axis and reference direction (form 1)
				{
					var s = new IGSSphere(I, R);
					if (form == 1)
					{
						s.AxisDir = I;
						s.RefDir = I;
					}
					return s;
				}
			case 198:	// toroidal surface: major radius, minor radius, location, axis, reference direction (form 1)
				{
					var major = R;
					var minor = R;
					return new IGSToroid(I, I, major, minor) { RefDir = form == 1 ? I : 0 };
				}
			case 212:	// general note: N strings, each with its box, font, slant, angle, mirror, rotation, start point and text
				{
					var note = new IGSGeneralNote();
					var n = I;
					for (int i = 0; i < n; i++)
					{
						Skip(2);	// characters, box width
						var height = R;
						Skip(2);	// font, slant
						var angle = R;
						Skip(2);	// mirror, rotation flag
						var pt = new Point2(R, R);
						Skip(1);	// Z
						note.Lines.Add(new IGSGeneralNote.Line { Text = S, Pt = pt, Size = height, Angle = angle });
					}
					return note;
				}
			case 308:	// subfigure definition: depth, name, N entities
				{
					var depth = I;
					var def = new IGSSubFigureDef(depth, S);
					def.Ents.AddRange(Ints(I));
					return def;
				}
			case 314:	// colour definition: red, green and blue in percent
				return new IGSColorDef { Value = new Color32(Pct(R), Pct(R), Pct(R)) };
			case 408:	// subfigure instance: definition, translation, scale
				{
					var def = I;
					var node = Geo.P3(R, R, R);
					var scale = mNext < mParams.Count && mParams[mNext].Trim().Length > 0 ? R : 1;
					return new IGSSubFigureInstance(def, node, scale);
				}
			case 502:	// vertex list
				return new IGSVertexList(Points(I));
			case 504:	// edge list: per edge the curve, start vertex list and index, end vertex list and index
				{
					var n = I;
					var edges = new IGSEdge[n];
					for (int i = 0; i < n; i++)
						edges[i] = new IGSEdge(I, I, I, I, I);
					return new IGSEdgeList(edges);
				}
			case 508:	// loop: per edge its type, edge list, 1-based index, orientation and K parameter-space curves
				{
					var loop = new IGSLoop();
					var n = I;
					for (int i = 0; i < n; i++)
					{
						var kind = I;
						var list = I;
						var index = I;
						var agrees = I == 1;
						var k = I;
						for (int j = 0; j < k; j++)
						{
							Skip(1);	// isoparametric flag
							loop.CurveUV.Add(I);
						}
						// Only edges (type 0) are kept; a vertex (type 1) adds no curve.
						if (kind == 0)
							loop.Edges.Add(Tuple.Create(list, index - 1, agrees));
					}
					return loop;
				}
			case 510:	// face: surface, N loops, outer-loop flag, loops
				{
					var surf = I;
					var n = I;
					var outer = I == 1;
					return new IGSFace(surf, Ints(n), outer);
				}
			case 514:	// shell: N faces, each with its orientation flag
				{
					var shell = new IGSShell();
					var n = I;
					for (int i = 0; i < n; i++)
					{
						shell.Faces.Add(I);
						shell.Agrees.Add(I == 1);
					}
					return shell;
				}
			}
			return null;
		}

		static int Pct(double percent) => (int)Math.Round(Math.Max(0, Math.Min(100, percent)) * 2.55);

		/// <summary>The next parameter as a real; a blank or missing one is 0.</summary>
		double R
		{
			get
			{
				var s = Next().Trim().Replace('D', 'E').Replace('d', 'E');
				if (s.Length == 0) return 0;
				if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
					mReader.Throw("Bad real number '{0}' in IGES parameter data", s);
				return v;
			}
		}

		/// <summary>The next parameter as an integer (a pointer or a count); a blank or missing one is 0.</summary>
		int I
		{
			get
			{
				var s = Next().Trim();
				if (s.Length == 0) return 0;
				if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
				// Some writers give integers in real notation.
				return (int)Math.Round(double.Parse(s.Replace('D', 'E'), CultureInfo.InvariantCulture));
			}
		}

		/// <summary>The next parameter as a string (Split has already taken the Hollerith count off).</summary>
		string S => Next();

		void Skip(int n) => mNext += n;

		string Next() => mNext < mParams.Count ? mParams[mNext++] : "";

		int[] Ints(int n)
		{
			var a = new int[Math.Max(0, n)];
			for (int i = 0; i < a.Length; i++) a[i] = I;
			return a;
		}

		double[] Reals(int n)
		{
			var a = new double[Math.Max(0, n)];
			for (int i = 0; i < a.Length; i++) a[i] = R;
			return a;
		}

		Point3[] Points(int n)
		{
			var a = new Point3[Math.Max(0, n)];
			for (int i = 0; i < a.Length; i++) a[i] = Geo.P3(R, R, R);
			return a;
		}

		/// <summary>
		/// Splits parameter data at ',' up to the ending ';'. A Hollerith string "nH..." is taken
		/// whole, so the delimiters inside its n characters stay part of the text.
		/// </summary>
		static List<string> Split(string s)
		{
			var list = new List<string>();
			int i = 0;
			while (i < s.Length)
			{
				int start = i;
				while (i < s.Length && s[i] == ' ') i++;
				int digits = i;
				while (i < s.Length && char.IsDigit(s[i])) i++;
				if (i > digits && i < s.Length && s[i] == 'H')
				{
					int n = int.Parse(s.Substring(digits, i - digits), CultureInfo.InvariantCulture);
					i++;
					var len = Math.Min(n, s.Length - i);
					list.Add(s.Substring(i, len));
					i += len;
					while (i < s.Length && s[i] != ',' && s[i] != ';') i++;
				}
				else
				{
					i = start;
					while (i < s.Length && s[i] != ',' && s[i] != ';') i++;
					list.Add(s.Substring(start, i - start));
				}
				if (i >= s.Length || s[i] == ';') break;
				i++;
			}
			return list;
		}
	}
}
