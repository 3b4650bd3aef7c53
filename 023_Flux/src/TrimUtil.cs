/*
 * Geometry, plotting and debug helpers for the Flux program, all static and independent of each
 * other except for a few shared pieces. Collider chains are captured as coloured meshes into
 * Collider.CapturedCollisions, which is a short history that DumpColliders opens and
 * RemoveColliders empties. Small meshes such as the box, cone, octahedron and markers are built as
 * flat triangle lists and go through SimpleMeshBuilder. Other methods fit lines, arcs and planes
 * to point sets, split lengths into even stride offsets, read ini options and draw boxes,
 * rectangles and axes through Lux.
 */
using System.Collections.Immutable;
using System.Windows;
using System.Windows.Media;
using static Flux.Fixture;
using static Flux.FX;

namespace Flux {
	internal static class TrimUtil {
		/// <summary>
		/// Each argument is the head of a chain followed through Next, and every node becomes one
		/// mesh with red 255 and green and blue drawn from 0 to 127. The oldest models are trimmed
		/// down to 10 before the new one is added, so the list holds at most 11.
		/// </summary>
		public static void CaptureColliders(params Collider[] colliders) {
			var mm = new Model3();
			while (Collider.CapturedCollisions.Count > 10) {
				Collider.CapturedCollisions.RemoveAt(0);
			}
			Collider.CapturedCollisions.Add(mm);
			var rand = new Random();
			foreach (var start in colliders) {
				for (var cur = start; cur != null; cur = cur.Next) {
					mm.Entities.Add(new E3Mesh(cur.ToMesh()) { Color = BA.Clr(255, rand.Next(128), rand.Next(128)) });
				}
			}
		}

		/// <summary>
		/// Only the most recent capture is opened. Unlike the other two collider methods, this one
		/// tolerates a null list.
		/// </summary>
		public static void DumpColliders() {
			if (Collider.CapturedCollisions == null || Collider.CapturedCollisions.Count == 0) {
				Out(EOut.Chatter, "No collisions captured");
				return;
			}
			Hub.Edit(Collider.CapturedCollisions.Last());
		}

		public static void RemoveColliders() {
			Collider.CapturedCollisions.Clear();
		}

		/// <summary>
		/// Each sample becomes one point per graph, with x set to the length and y set to the angle
		/// in degrees. The plot gets horizontal guide lines at ±10, 20, 30, 45, 60 and 90 degrees.
		/// </summary>
		public static void DumpSwingSwivelPlot(IEnumerable<(WristPosture, double)> stanceSamples) {
			// angles in degrees
			var swivelPline = new Pline();
			var swingPline = new Pline();
			foreach (var (wp, len) in stanceSamples) {
				swingPline.Add(Geo.P2(len, wp.Pose.Swing.R2D()));
				swivelPline.Add(Geo.P2(len, wp.Pose.Swivel.R2D()));
			}
			var pp = new PlinePlotter(false);
			pp.AddPlineGraph("Swing", swingPline, Color32.Magenta);
			pp.AddPlineGraph("Swivel", swivelPline, Color32.Cyan);
			double[] angleLines = { 10, 20, 30, 45, 60, 90, -10, -20, -30, -45, -60, -90 };
			pp.EmitDwg(angleLines);
		}

		/// <summary>
		/// Builds a step plot over the pairs that ForEachPairCircular yields. Each pair adds two
		/// points with the same y value, one at the start and one at the end of its distance. For
		/// example, a change of 0.2 rad over a distance of 4 starting at 0 adds (0, 0.05) and (4,
		/// 0.05). Pairs whose positions coincide are skipped and do not advance the distance.
		/// </summary>
		public static List<Point2> ComputeAttitudeChangeRatePlot(IEnumerable<Stance> stances) {
			var pts = new List<Point2>();
			var distCovered = 0.0;
			stances.ForEachPairCircular((a, b) => {
				var attChg = ComputeStanceAngularSpan(a, b);
				var dist = a.Position.DistTo(b.Position);
				if (!dist.IsZero()) {
					var incline = attChg / dist;
					pts.Add(Geo.P2(distCovered, incline));
					distCovered += dist;
					pts.Add(Geo.P2(distCovered, incline));
				}
			});
			return pts;
		}

		/// <summary>
		/// The size of the result is the angle between the two attitudes. Its sign is positive only
		/// when the product of both attitudes and the step vector opposes a's attitude.
		/// </summary>
		public static double ComputeStanceAngularSpan(Stance a, Stance b) {
			var absAngle = a.Attitude.AngleTo(b.Attitude);
			var crossVec = a.Attitude * b.Attitude * (b.Position - a.Position);
			return crossVec.Opposing(a.Attitude) ? absAngle : -absAngle;
		}

		/// <summary>
		/// The bound is the union of the transformed meshes, so an empty input leaves it at
		/// Bound3.Empty.
		/// </summary>
		public static List<Mesh3> ToMeshes(IEnumerable<Surface> surfs, Matrix3 xfm, out Bound3 b) {
			var meshes = new List<Mesh3>();
			b = Bound3.Empty;
			foreach (var s in surfs) {
				var m = ToMesh(s);
				m = m.Xform(xfm);
				b.Union(m.Bound);
				meshes.Add(m);
			}
			return meshes;
		}

		/// <summary>
		/// The HMesh is preferred when one exists. Otherwise the surface's own Mesh3 is cloned,
		/// with a log line when BA.DeveloperMC is set.
		/// </summary>
		public static Mesh3 ToMesh(this Surface s) {
			if (s.HMesh != null) {
				return s.HMesh.ToMesh3();
			}
			if (BA.DeveloperMC) Out(EOut.Chatter, "Creating surface mesh on our own");
			return s.Mesh3.Clone();
		}

		/// <summary>
		/// The points are read in consecutive groups of three, and each group is one flat-shaded
		/// triangle whose normal comes from its own plane. The count must be a multiple of three,
		/// because a partial last group would index past the end.
		/// </summary>
		public static Mesh3 ToMesh(List<Point3> pts, bool edge = false) {
			var m = new Mesh3();
			var mb = new SimpleMeshBuilder(m, Matrix3.Identity);
			for (var i = 0; i < pts.Count; i += 3) {
				var p0 = pts[i];
				var p1 = pts[i + 1];
				var p2 = pts[i + 2];
				var n = new PlaneDef(p0, p1, p2).Normal;
				mb.AddVertex(p0, n, edge);
				mb.AddVertex(p1, n, edge);
				mb.AddVertex(p2, n, edge);
			}
			return m;
		}

		/// <summary>
		/// Builds a square tube along the local X axis from -1 to 1. The value named color is the
		/// half-width of its cross-section, so widthFactor 1 gives a 0.2 by 0.2 section. The ends
		/// are not capped.
		/// </summary>
		public static Mesh3 MakeBox(CoordSystem cs, double widthFactor = 1.0) {
			var mBox = new Mesh3();
			var mb = new SimpleMeshBuilder(mBox, Matrix3.To(ref cs));
			var size = 1;
			var color = 0.1 * widthFactor;
			var pts1 = new[] {
				new Point3( size, color,  color),
				new Point3( size, -color,  color),
				new Point3( size, -color,  -color),
				new Point3( size, color,  -color)
			};
			var pts2 = new[] {
				new Point3(-size, color,  color),
				new Point3(-size, -color,  color),
				new Point3(-size, -color,  -color),
				new Point3(-size, color,  -color)
			};
			var combined = Enumerable.Range(0, 4).Select(a => VTuple.Create(pts1[a], pts2[a]));
			// Each pair of adjacent corners gives one side face made of two triangles, and both
			// triangles use the first triangle's normal.
			combined.ForEachPairCircular((a, b) => {
				var n = new PlaneDef(a.Item1, a.Item2, b.Item1).Normal;
				mb.AddVertex(a.Item1, n);
				mb.AddVertex(a.Item2, n);
				mb.AddVertex(b.Item1, n);

				mb.AddVertex(b.Item1, n);
				mb.AddVertex(a.Item2, n);
				mb.AddVertex(b.Item2, n);
			});
			return mBox;
		}

		/// <summary>
		/// Builds a four-sided pyramid with its apex at local (1,0,0) and a square base of
		/// half-side 0.25 at x = -1. The base is left open.
		/// </summary>
		public static Mesh3 MakeCone(CoordSystem cs) {
			var mCone = new Mesh3();
			var mb = new SimpleMeshBuilder(mCone, Matrix3.To(ref cs));
			var size = 1;
			var radius = 0.25;
			var apex = new Point3(size, 0, 0);
			var ptsPlane1 = new[] {
				new Point3(-size, radius, radius),
				new Point3(-size, -radius, radius),
				new Point3(-size, -radius, -radius),
				new Point3(-size, radius, -radius)
			};
			ptsPlane1.ForEachPairCircular((a, b) => {
				var n = new PlaneDef(apex, a, b).Normal;
				mb.AddVertex(apex, n);
				mb.AddVertex(a, n);
				mb.AddVertex(b, n);
			});
			return mCone;
		}

		/// <summary>
		/// The offset is added to the height first so that the top point sits at offset + height
		/// along the attitude. For example, offset 2 and height 5 place the points at 2 and 7. Each
		/// stance yields its bottom point and then its top point.
		/// </summary>
		public static IEnumerable<Point3> GetLinePts(IEnumerable<Stance> stances, double height, double offset = 0) {
			height += offset;
			foreach (var s in stances) {
				yield return s.Position + s.Attitude * offset;
				yield return s.Position + s.Attitude * height;
			}
		}
		public static Mesh3 CreateMesh(IEnumerable<Stance> stances, double height, double offset) {
			var pts = GetLinePts(stances, height, offset).ToList();
			return Mesh3.MakeFenceWall(pts);
		}

		/// <summary>
		/// The model's longest span becomes the X axis of a, and the larger of its other two spans
		/// becomes the Y axis, flipped to -X when that span is X. For example, spans of X 10, Y 50
		/// and Z 20 give X = world Y and Y = world Z. The result is the SlerpMatrix from a toward
		/// world axes at the wrist reach midpoint, at fraction 1.0.
		/// </summary>
		public static Matrix3 QuickOrientation(Bound3 modelBound, Bound3 wristReachBound) {
			var a = new CoordSystem(modelBound.Midpoint, Vector3.XAxis, Vector3.YAxis);
			if (modelBound.YSpan.Length > Math.Max(modelBound.XSpan.Length, modelBound.ZSpan.Length)) {
				var flipper = modelBound.XSpan.Length > modelBound.ZSpan.Length ? -Vector3.XAxis : Vector3.ZAxis;
				a = new CoordSystem(modelBound.Midpoint, Vector3.YAxis, flipper);
			} else if (modelBound.ZSpan.Length > Math.Max(modelBound.XSpan.Length, modelBound.YSpan.Length)) {
				var flipper = modelBound.XSpan.Length > modelBound.YSpan.Length ? -Vector3.XAxis : Vector3.YAxis;
				a = new CoordSystem(modelBound.Midpoint, Vector3.ZAxis, flipper);
			} else if (modelBound.ZSpan.Length > modelBound.YSpan.Length) {
				a = new CoordSystem(modelBound.Midpoint, Vector3.XAxis, Vector3.ZAxis);
			}
			var b = new CoordSystem(wristReachBound.Midpoint, Vector3.XAxis, Vector3.YAxis);
			return a.SlerpMatrix(b, 1.0);
		}

		public static bool AreLinear2(IList<Point3> pts, double tolerance) {
			// Returns -1 for an empty list, and a tie keeps the earlier index.
			int GetFarthestPointIdx(Point3 pt, IList<Point3> pts) {
				double curLd = Double.MinValue;
				int curLdI = -1;
				for (int i = 0; i < pts.Count; i++) {
					double ld = pts[i].DistTo(pt);
					if (ld > curLd) {
						curLd = ld;
						curLdI = i;
					}
				}
				return curLdI;
			}
			// The point farthest from pts[0] and then the point farthest from it are taken as the
			// two extremes. They are moved to the front and back of a copy so that Geo.AreLinear
			// sees them as the end points. An empty list throws here.
			int longestDistI1 = GetFarthestPointIdx(pts[0], pts);
			int longestDistI2 = GetFarthestPointIdx(pts[longestDistI1], pts);
			var pts2 = pts.ToList();
			var lElement = pts2[longestDistI1];
			pts2.RemoveAt(longestDistI1);
			pts2.Insert(0, lElement);
			// longestDistI2 is an index into the original order, so it is shifted by one when it
			// lies below longestDistI1, to follow the remove and insert above.
			if (longestDistI2 < longestDistI1) longestDistI2++;
			lElement = pts2[longestDistI2]; pts2.RemoveAt(longestDistI2); pts2.Add(lElement);
			return Geo.AreLinear(pts2, tolerance);
		}

		public static double ComputeLength(IEnumerable<Point3> pts) {
			double l = 0;
			// Adds up the distance of every pair that ForEachPair yields.
			pts.ForEachPair((a, b) => l += a.DistTo(b));
			return l;
		}

		/// <summary>
		/// With fewer than four points the method returns the nil triple. With more than four, the
		/// third sample point is moved back to three quarters of the last index, and b is its
		/// midpoint. For example, 9 points use indices 0, 3 and 6, while 4 points use 0, 1 and 3.
		/// The radius is measured to pts[0], and the normal comes from the product of the two
		/// chords.
		/// </summary>
		public static (Point3, double, Vector3) GetArcParams(IList<Point3> pts) {
			var nil = (Point3.Nil, Double.NaN, Vector3.Zero);
			var a = 0;
			var c = (pts.Count - 1);
			var b = (a + c) / 2;
			if (c < 3) return nil;
			if (c > 3) {
				c = c * 3 / 4;
				b = (a + c) / 2;
			}
			var centr = Geo.Get3PCircleCenter(pts[a], pts[b], pts[c]);
			return centr.IsNil ? nil : (centr, centr.DistTo(pts[0]), ((pts[b] - pts[a]) * (pts[c] - pts[b])).Normalized());
		}

		/// <summary>
		/// Returns Nil only for an empty list.
		/// </summary>
		static Point3 FindFarthestPoint(Point3 pt, IList<Point3> pts) {
			var maxI = -1;
			var maxD = Double.MinValue;
			for (var i = 0; i < pts.Count; i++) {
				var d = pt.DistTo(pts[i]);
				if (d > maxD) {
					maxI = i;
					maxD = d;
				}
			}
			return maxI == -1 ? Point3.Nil : pts[maxI];
		}
		/// <summary>
		/// Squared distances order the points the same way as plain distances do, so the square
		/// root is not needed.
		/// </summary>
		static Point3 FindFarthestPointFromLine(Point3 p0, Point3 p1, IList<Point3> pts) {
			var maxI = -1;
			var maxD = Double.MinValue;
			for (var i = 0; i < pts.Count; i++) {
				var d = pts[i].DistToLineSq(p0, p1);
				if (d > maxD) {
					maxI = i;
					maxD = d;
				}
			}
			return maxI == -1 ? Point3.Nil : pts[maxI];
		}

		/// <summary>
		/// Choosing the point farthest from p0 and then the point farthest from that line spreads
		/// the three plane points apart. First throws on an empty list.
		/// </summary>
		public static PlaneDef? CreatePlaneDef(IList<Point3> planarPts) {
			var p0 = planarPts.First();
			var p1 = FindFarthestPoint(p0, planarPts);
			var p2 = FindFarthestPointFromLine(p0, p1, planarPts);
			if (p1.IsNil || p2.IsNil) return null;
			return new PlaneDef(p0, p1, p2);
		}

		/// <summary>
		/// v becomes the requested axis. In the default Z case the new Y axis is the product of v
		/// and the orthogonal vector.
		/// </summary>
		public static CoordSystem CreateArbitraryCS(Point3 pt, Vector3 v, EAxis vAxis = EAxis.Z) {
			Vector3 arbOrthogonal = ComputeArbitraryOrthogonalVector(v);
			switch (vAxis) {
			case EAxis.X: return new CoordSystem(pt, v, arbOrthogonal);
			case EAxis.Y: return new CoordSystem(pt, arbOrthogonal, v);
			default: return new CoordSystem(pt, arbOrthogonal, v * arbOrthogonal);
			}
		}

		static Vector3 ComputeArbitraryOrthogonalVector(Vector3 v) {
			var x = Math.Abs(v.X);
			var y = Math.Abs(v.Y);
			var z = Math.Abs(v.Z);
			// Crossing with the axis along which v has its smallest component keeps the result
			// well away from zero length. Ties go to the X axis, then to the Y axis.
			if (x <= y && x <= z) return v * Vector3.XAxis;
			if (y <= x && y <= z) return v * Vector3.YAxis;
			return v * Vector3.ZAxis;
		}

		/// <summary>
		/// cDiv equals floor(length / stride) + 1, so each division is shorter than stride, and
		/// cDiv + 1 offsets run from shift to shift + length. For example, length 10 and stride 3
		/// give 0, 2.5, 5, 7.5 and 10. A zero length yields shift twice.
		/// </summary>
		public static IEnumerable<double> GetStrideOffsets(double length, double stride, double shift = 0) {
			var cDiv = (int)((length + stride) / stride);
			var divLength = length / cDiv;
			double offset = 0;
			for (int i = 0; i <= cDiv; i++) {
				yield return shift + offset;
				offset += divLength;
			}
		}

		/// <summary>
		/// Each segment's last offset is dropped because it equals the next segment's start, and
		/// the total is yielded once at the end. For example, segments [10, 4] with stride 3 give
		/// 0, 2.5, 5, 7.5, 10, 12 and 14.
		/// </summary>
		public static IEnumerable<double> GetSegStrideOffsets(IReadOnlyList<double> segLengths, double stride) {
			double offset = 0;
			foreach (double segLen in segLengths) {
				foreach (var val in GetStrideOffsets(segLen, stride).SkipLast()) {
					yield return offset + val;
				}
				offset += segLen;
			}
			yield return offset;
		}
		/// <summary>
		/// The original Min comes first. Offsets are then kept only when they lie inside the range
		/// after InflatedL(-0.001), and the last value is that range's Max.
		/// </summary>
		public static IEnumerable<double> RangedValues(List<double> offsets, DRange valueRange) {
			yield return valueRange.Min;
			valueRange = valueRange.InflatedL(-0.001);
			foreach (var a in offsets.Where(a => valueRange.Contains(a))) yield return a;
			yield return valueRange.Max;
		}

		public static Bound3 ComputeBound(IEnumerable<Surface> s, Matrix3 xfm) {
			var b = Bound3.Empty;
			// The meshes are built only to obtain their bound and are then discarded.
			ToMeshes(s, xfm, out b);
			return b;
		}

		/// <summary>
		/// The two corners that are built take rectLo.Z. The strip repeats rectLo at the end so
		/// that the outline closes.
		/// </summary>
		public static void DrawRect(Point3 rectLo, Point3 rectHi, Matrix3 xfm = null) {
			var pts = new List<Point3>() {
				rectLo, Geo.P3(rectHi.X, rectLo.Y, rectLo.Z), rectHi, Geo.P3(rectLo.X, rectHi.Y, rectLo.Z), rectLo
			};
			if (xfm != null && !xfm.IsIdentity) {
				xfm.Transform(pts);
			}
			Lux.Draw(EDraw.LineStrip, pts);
		}

		public static void DrawBoundBox(Bound3 b, Matrix3 xfm = null) {
			// Twelve edges are given as 24 endpoints, which EDraw.Lines reads in pairs.
			var lines = new List<Point3>() {
					new Point3(b.XMin, b.YMin, b.ZMin), new Point3(b.XMax, b.YMin, b.ZMin),
					new Point3(b.XMin, b.YMax, b.ZMin), new Point3(b.XMax, b.YMax, b.ZMin),
					new Point3(b.XMin, b.YMax, b.ZMax), new Point3(b.XMax, b.YMax, b.ZMax),
					new Point3(b.XMin, b.YMin, b.ZMax), new Point3(b.XMax, b.YMin, b.ZMax),

					new Point3(b.XMin, b.YMin, b.ZMin), new Point3(b.XMin, b.YMax, b.ZMin),
					new Point3(b.XMax, b.YMin, b.ZMin), new Point3(b.XMax, b.YMax, b.ZMin),
					new Point3(b.XMax, b.YMin, b.ZMax), new Point3(b.XMax, b.YMax, b.ZMax),
					new Point3(b.XMin, b.YMin, b.ZMax), new Point3(b.XMin, b.YMax, b.ZMax),
					new Point3(b.XMin, b.YMin, b.ZMin), new Point3(b.XMin, b.YMin, b.ZMax),
					new Point3(b.XMax, b.YMin, b.ZMin), new Point3(b.XMax, b.YMin, b.ZMax),

					new Point3(b.XMax, b.YMax, b.ZMin), new Point3(b.XMax, b.YMax, b.ZMax),
					new Point3(b.XMin, b.YMax, b.ZMin), new Point3(b.XMin, b.YMax, b.ZMax),
				};
			if (xfm != null && !xfm.IsIdentity) {
				xfm.Transform(lines);
			}
			Lux.Draw(EDraw.Lines, lines);
		}

		public static void DrawNcOrigin(Point3 pt, double w = 6, double h = 12) {
			// Gouraud shading applies only to this draw and ends when the using block disposes its
			// object.
			using (new LuxShading(EShading.Gouraud)) {
				Lux.DrawMesh(GetNcOriginConicalMarkerMesh(pt, w, h));
			}
		}

		/// <summary>
		/// Draws only the X axis in red and the Y axis in green, both starting at the origin. No Z
		/// axis is drawn.
		/// </summary>
		public static void DrawCS(CoordSystem cs, double length) {
			Lux.Color = Color32.Red;
			Lux.Draw(EDraw.Lines, new[] { cs.Org, cs.Org + cs.VecX * length });
			Lux.Color = Color32.Green;
			Lux.Draw(EDraw.Lines, new[] { cs.Org, cs.Org + cs.VecY * length });
		}

		/// <summary>
		/// The square of side w around pt lies in pt's Z plane, with tips h above and below it.
		/// Each adjacent corner pair adds one upper and one lower triangle, which makes eight in
		/// total.
		/// </summary>
		public static Mesh3 CreateOctahedronMesh(Point3 pt, double w = 6, double h = 12) {
			var hw = w / 2;
			var lb = Geo.P3(pt.X - hw, pt.Y - hw, pt.Z);
			var ur = Geo.P3(pt.X + hw, pt.Y + hw, pt.Z);
			var midpts = new[] { lb, Geo.P3(ur.X, lb.Y, pt.Z), ur, Geo.P3(lb.X, ur.Y, pt.Z) };
			var top = Geo.P3(pt.X, pt.Y, pt.Z + h);
			var bot = Geo.P3(pt.X, pt.Y, pt.Z - h);
			var res = new List<Point3>();
			midpts.ForEachPairCircular((a, b) => {
				res.AddM(a, b, top);
				res.AddM(bot, a, b);
			});
			return ToMesh(res, true);
		}

		/// <summary>
		/// The apex sits at pt and a square of side width lies height above it. Four side triangles
		/// are built and the top is left open.
		/// </summary>
		static Mesh3 GetNcOriginConicalMarkerMesh(Point3 pt, double width, double height) {
			double w = width / 2;
			var pt2Vector = pt - Point3.Zero;
			var pts = new[] {
				Geo.P3(-w, -w, height) + pt2Vector,
				Geo.P3( w, -w, height) + pt2Vector,
				Geo.P3( w,  w, height) + pt2Vector,
				Geo.P3(-w,  w, height) + pt2Vector,
			};
			var meshPts = new List<Point3>();

			meshPts.AddM(pts[0], pts[1], pt);
			meshPts.AddM(pts[1], pts[2], pt);
			meshPts.AddM(pts[2], pts[3], pt);
			meshPts.AddM(pts[3], pts[0], pt);
			return ToMesh(meshPts, true);
		}

		public static Mesh3 CreateBeamMesh(double radius, double length) {
			var pl = Pline.MakeCircle(Point2.Zero, radius);
			return Mesh3.MakeExtrusion(new[] { pl }, length, true, true);
		}

		public static Matrix3 CreateArbitraryMatrix(Point3 pt, Vector3 vec) {
			var cs = CreateArbitraryCS(pt, vec, EAxis.Z);
			return Matrix3.To(ref cs);
		}

		/// <summary>
		/// Reads the Exp section, where any nonzero value means true. Any failure while opening or
		/// reading gives false.
		/// </summary>
		public static bool GetExp(string key) {
			try {
				using (var ini = new IniFile(BA.GetLocalFile("Flux5X.ini"), "Exp")) {
					return ini.GetN(key) != 0;
				}
			} catch {
				return false;
			}
		}

		/// <summary>
		/// Returns defValue both when the key is absent and when reading the file throws.
		/// </summary>
		public static int GetOptN(string key, int defValue = -1) {
			try {
				using (var ini = new IniFile(BA.GetLocalFile("Flux5X.ini"), "Options")) {
					return ini.GetN(key, defValue);
				}
			} catch {
				return defValue;
			}
		}

		/// <summary>
		/// Returns the sum of the squared triangle areas, which is not the square of the total
		/// area.
		/// </summary>
		public static double ComputeAreaSqrd(Mesh3 m) {
			return TriAreasSqrd(m).Sum();
		}
		/// <summary>
		/// TriFaces is consumed three indices at a time, and each group of three is one triangle.
		/// </summary>
		static IEnumerable<double> TriAreasSqrd(Mesh3 m) {
			var pos = m.Position;
			var faces = m.TriFaces.GetEnumerator();
			while (faces.MoveNext()) {
				var p0 = pos[faces.Current];
				faces.MoveNext();
				var p1 = pos[faces.Current];
				faces.MoveNext();
				var p2 = pos[faces.Current];
				yield return TriAreaSqrd((Point3)p0, (Point3)p1, (Point3)p2);
			}
		}
		/// <summary>
		/// Uses Heron's formula without the square root. For example, a 3-4-5 triangle gives s = 6
		/// and 6·3·2·1 = 36, which is 6 squared.
		/// </summary>
		static double TriAreaSqrd(Point3 a, Point3 b, Point3 c) {
			var ab = a.DistTo(b);
			var bc = b.DistTo(c);
			var ca = c.DistTo(a);
			var s = (ab + bc + ca) / 2;
			return s*(s-ab)*(s-bc)*(s-ca);
		}

		public static IEnumerable<double> ComputeStrideOffsets(double length, double stride) {
			if (length.IsZero()) Out(EOut.Chatter, "ComputeStrideOffsets length == 0");
			// This is close to ceil(length / stride), and the 1e-6 keeps exact multiples from
			// adding a stride. For example, length 10 and stride 2.5 give 4 strides and offsets 0
			// to 10. GetStrideOffsets, by contrast, would give 5 divisions of 2.
			var cStrides = (int)((length + stride - 0.000001) / stride);
			var actualStride = length / cStrides;
			return Enumerable.Range(0, cStrides + 1).Select(a => a * actualStride);
		}

		public static (double offset, int cOffsets) ComputeActualStride(double length, double stride) {
			// Uses the same count rule as ComputeStrideOffsets but returns the stride and the
			// count instead of the offsets.
			var cStrides = (int)((length + stride - 0.000001) / stride);
			return (length/cStrides, cStrides);
		}

		public static PlaneDef? GetPointsPlane(IReadOnlyList<Point3> pts, double threshold) {
			// The cast requires pts to actually implement IList. A plane is returned only if it is
			// valid and every point lies within threshold of it.
			Geo.GetBasisPoints((IList<Point3>)pts, out var idx0, out var idx1, out var idx2);
			var pd = new PlaneDef(pts[idx0], pts[idx1], pts[idx2]);
			if (pd.Valid && !pts.Any(pt => pd.Dist(pt) > threshold)) return pd;
			return null;
		}

		/// <summary>
		/// Each vector is treated as a point, and a plane through the origin is fitted. The search
		/// stops early at a chord longer than 1, which for unit vectors is more than 60°. At least
		/// two vectors are required, or maxDIdx stays -1.
		/// </summary>
		public static PlaneDef? GetVectorsAttitudePlane(IList<Vector3> vecs, double angularThreshold) {
			var ptsOnSphere = vecs.Select(a => Geo.P3(a.X, a.Y, a.Z)).ToList();
			var maxDIdx = -1;
			var maxD = Double.MinValue;
			for (int i = 1; i < ptsOnSphere.Count; i++) {
				var d = ptsOnSphere[0].DistTo(ptsOnSphere[i]);
				if (d > maxD) {
					maxDIdx = i;
					maxD = d;
					if (maxD > 1) break;
				}
			}
			var pd = new PlaneDef(Point3.Zero, ptsOnSphere[0], ptsOnSphere[maxDIdx]);
			if (pd.Valid && !ptsOnSphere.Any(pt => pd.Dist(pt) > angularThreshold)) {
				return pd;
			}
			return null;
		}

		public static double ApproxGCurveLength(Curve3 c) {
			double length = 0;
			// The curve is discretised with a 1e-6 tolerance, and the distances between
			// consecutive points are added up.
			c.Discretize(1e-6).ForEachPair((a, b) => length += a.DistTo(b));
			return length;
		}

		/// <summary>The distances between successive points.</summary>
		static List<double> Lengths(this IList<Point3> pts) {
			var lens = new List<double>();
			for (int i = 1; i < pts.Count; i++)
				lens.Add(pts[i - 1].DistTo(pts[i]));
			return lens;
		}

		/// <summary>
		/// Pairs each discretised point with its arc-length fraction from 0 to 1. A line yields
		/// only its two end points. lens has one entry fewer than pts, so the appended 0 pairs with
		/// the last point. For example, lengths [3, 1] give 0, 0.75 and 1.
		/// </summary>
		public static IEnumerable<(Point3, double)> GCurveDiscretizationInfos(Curve3 curve, double fTolerance) {
			if (curve.IsLine) {
				yield return (curve.Start, 0);
				yield return (curve.End, 1);
				yield break;
			}
			var pts = curve.Discretize(fTolerance);
			var lens = pts.Lengths();
			var totalLen = lens.Sum();
			double offset = 0;
			foreach (var val in pts.Zip(lens.Append(0))) {
				var (curPt, len) = val;
				yield return (curPt, offset / totalLen);
				offset += len;
			}
		}

		/// <summary>
		/// Maps the angle into (-π, π], and values equal to -π within EQ's tolerance become π. For
		/// example, 3π/2 becomes -π/2.
		/// </summary>
		public static double NormalizedSwivel(double swivel) {
			while (swivel <= -Math.PI) swivel += 2 * Math.PI;
			while (swivel > Math.PI) swivel -= 2 * Math.PI;
			if (swivel.EQ(-Math.PI)) return Math.PI;
			return swivel;
		}

		/// <summary>
		/// Rotates a about the product of a and b by lie times their angle, which keeps a's length.
		/// Anti-parallel vectors give no usable axis, so they snap to the nearer end after logging
		/// an error.
		/// </summary>
		public static Vector3 Slerp(Vector3 a, Vector3 b, double lie) {
			if (lie == 0) return a;
			if (lie == 1) return b;
			var angle = a.AngleTo(b);
			if (angle.IsZero()) return a;
			if (angle.EQ(Math.PI)) {
				Out(EOut.Error, "Slerp: Got anti-parallel vectors");
				if (lie < 0.5) return a;
				return b;
			}
			return a * Matrix3.Rotation(a * b, angle * lie);
		}
	}
}
