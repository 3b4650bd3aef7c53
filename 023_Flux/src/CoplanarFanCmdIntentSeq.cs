/*
 * Splits a stream of fan command intents into runs whose characteristic path points fit one plane
 * and whose fan attitude vectors lie near that plane's parallel through the origin. Each run is
 * kept as a plane normal plus the offset range spanning its intents. Callers later use that range
 * to pick the intents again from a full list, transform the plane, check every run for tangential
 * paths, or flatten a run into 2D polylines in the plane's own basis.
 */
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	/// <summary>
	/// Minimal accumulator used to record runs of coplanar <see cref="FanCmdIntentBase" /> instances and
	/// their fence offset domains.
	/// </summary>
	internal class CoplanarFanCmdIntentSeq
	{
		/// <summary>
		/// Upper bound on how far any attitude vector, read as a point, may sit from the origin
		/// plane that shares the path plane's normal.
		/// </summary>
		private static readonly double AttitudePlaneSnapThreshold = 0.0890117918517108;

		public static IEnumerable<CoplanarFanCmdIntentSeq> GetCoplanarFanCmdIntents(IEnumerable<FanCmdIntentBase> cmdIntents)
		{
			List<Point3> pathPts = new();
			List<Vector3> fanAttitudes = new();
			List<FanCmdIntentBase> testCoplanarIntents = new();
			PlaneDef? lastPathPlane = null;

			foreach(FanCmdIntentBase intent in cmdIntents) {
				testCoplanarIntents.Add(intent);
				pathPts.AddRange(intent.CharacteristicPathPoints);
				fanAttitudes.AddRange(intent.CharacteristicFanAttitudes);

				// A plane is tested only once two or more intents are buffered. Example: if A,B
				// fit but C breaks, {A,B} is yielded and C starts the next run. If the very first
				// pair fails, nothing is yielded and the older intent belongs to no run.
				if(testCoplanarIntents.Count >= 2) {
					PlaneDef? optPlane = CreateContainingPathPlane(pathPts, fanAttitudes);

					if(optPlane == null) {
						if(lastPathPlane != null) {
							// The breaking intent is dropped so the yielded offset range covers
							// only intents that fit lastPathPlane.
							testCoplanarIntents.RemoveLast();

							DRange sampleRange =
								new(testCoplanarIntents.Select(a => a.Offsets));

							yield return new CoplanarFanCmdIntentSeq(lastPathPlane.Value, sampleRange);
						}

						// The buffers restart from the breaking intent alone, so it can open the
						// next run.
						testCoplanarIntents.Clear();
						pathPts.Clear();
						fanAttitudes.Clear();
						lastPathPlane = null;
						testCoplanarIntents.Add(intent);
						pathPts.AddRange(intent.CharacteristicPathPoints);
						fanAttitudes.AddRange(intent.CharacteristicFanAttitudes);
					} else {
						lastPathPlane = optPlane;
					}
				}
			}

			// Flushes the final run. An empty input, or a trailing lone intent, yields nothing
			// here.
			if(lastPathPlane != null) {
				DRange sampleRange = new(testCoplanarIntents.Select(a => a.Offsets));
				yield return new CoplanarFanCmdIntentSeq(lastPathPlane.Value, sampleRange);
			}
		}

		private CoplanarFanCmdIntentSeq(PlaneDef pathPlane, DRange offsets)
		{
			// Only the normal is kept and the plane is rebuilt through the origin, so PathPlane
			// carries orientation, not position.
			PathPlane = new PlaneDef(Point3.Zero, pathPlane.Normal);
			Offsets = offsets;

			Debug.Assert(PathPlane.Dist(Point3.Zero) < 1e-6, "Dev check: CoplanarFanCmdIntentSeq");
		}

		public PlaneDef PathPlane { get; }
		public DRange Offsets { get; }

		public IEnumerable<FanCmdIntentBase> GetRangedCmdIntents(IReadOnlyList<FanCmdIntentBase> cmdIntents) =>
			FanCmdIntentBase.GetRangedIntents(cmdIntents, Offsets);

		public CoplanarFanCmdIntentSeq Transformed(Matrix3 xfm) =>
			new(FanGeo.TransformedAttitudePlane(PathPlane, xfm), Offsets);

		/// <summary>
		/// Returns true only when every run's ranged intents pass the tangential test, and true
		/// when there are no runs.
		/// </summary>
		public static bool HasCoplanarTangentialPathsCheck(IReadOnlyList<CoplanarFanCmdIntentSeq> coplanarSeqs,
			IReadOnlyList<FanCmdIntentBase> cmdIntents, double threshold) =>
			coplanarSeqs.All(a =>
				PlanarFanSeqCurvature.HasCoplanarTangentialPaths(FanCmdIntentBase.GetRangedIntents(cmdIntents, a.Offsets), threshold));

		public IEnumerable<Pline> ToPlines(IReadOnlyList<FanCmdIntentBase> cmdIntents)
		{
			Vector3 pathX = default, pathY = default;
			Geo.GetBasisVectors(PathPlane.Normal, out pathX, out pathY);
			CoordSystem pathCs = new(PathPlane.Snap(Point3.Zero), pathX, pathY);
			Matrix3 xfm = pathCs.SlerpMatrix(CoordSystem.World, 1);

			// The run's path polyline comes first, followed by two segments per intent that draw
			// its lie attitude at parameters 0 and 1.
			cmdIntents = GetRangedCmdIntents(cmdIntents).ToList();
			yield return ToPline(PathPlane, cmdIntents);

			foreach(FanCmdIntentBase a in cmdIntents) {
				Stance lieStance = a.GetLieStance(0);
				Stance end = a.GetLieStance(1);
				Point2 p0 = (lieStance.Position * xfm).ToPoint2();
				Point2 p1 = ((lieStance.Position + lieStance.Attitude) * xfm).ToPoint2();
				yield return Pline.MakeLine(p0, p1);

				Point2 q0 = (end.Position * xfm).ToPoint2();
				Point2 q1 = ((end.Position + end.Attitude) * xfm).ToPoint2();
				yield return Pline.MakeLine(q0, q1);
			}
		}

		private static PlaneDef? CreateContainingPathPlane(IReadOnlyList<Point3> seqPts, IList<Vector3> seqVecs)
		{
			PlaneDef? pathPlane = PathPlanarityInfo.GetPlane(seqPts);

			if(pathPlane == null) {
				return null;
			}

			PlaneDef attitudePlane = new(Point3.Zero, pathPlane.Value.Normal);

			// Path points only need to yield a plane from GetPlane, while attitudes must stay
			// within the snap threshold of its origin-parallel copy.
			if(seqVecs.Select(a => Geo.P3(a.X, a.Y, a.Z))
				.All(a => attitudePlane.Dist(a) < AttitudePlaneSnapThreshold)) {
				return pathPlane;
			}

			return null;
		}

		private static Pline ToPline(PlaneDef fromPlane, IEnumerable<FanCmdIntentBase> cmdIntents)
		{
			Vector3 pathX = default, pathY = default;
			Geo.GetBasisVectors(fromPlane.Normal, out pathX, out pathY);
			CoordSystem pathCs = new(fromPlane.Snap(Point3.Zero), pathX, pathY);
			Matrix3 xfm = pathCs.SlerpMatrix(CoordSystem.World, 1);

			Pline p = new();

			foreach(FanCmdIntentBase intent in cmdIntents) {
				// An arc becomes one arc segment built from its three characteristic points, so it
				// adds its start with a center and direction. Other intents add each
				// characteristic point as a vertex.
				if(intent is FanArcCmdIntent arc) {
					Point2 start = (arc.CharacteristicPathPoints[0] * xfm).ToPoint2();
					Point2 mid = (arc.CharacteristicPathPoints[1] * xfm).ToPoint2();
					Point2 end = (arc.CharacteristicPathPoints[2] * xfm).ToPoint2();
					Segment seg = new(start, mid, end);
					p.Add(seg.A, seg.Center, seg.IsCCW);
				} else {
					intent.CharacteristicPathPoints.ForEach(a => {
						Point2 pt = (a * xfm).ToPoint2();
						p.Add(pt);
					});
				}
			}

			return p;
		}
	}
}
