/*
 * Models a bending punch: its profile, optional left or right ear pieces from its catalog set, and
 * the sensor pairs used for angle gauging. EarPline builds ear outlines from catalog piece shapes
 * and caches them per length and custom counter; EarWidth and the per-side ear colliders read from
 * it. SensorPairs gathers matching pairs from the tool libraries, and RecommendGaugingArt picks
 * gauging kinds from settings, machine and inventory. RecommendSensor combines both to score pairs
 * against the bends in a list of operations.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;

namespace Flux
{
	public class BPunch : BTool
	{
		public float Angle;
		public float VWidth;
		[AuIgnoreDefault] Dictionary<string, Pline> _earPlines;
        [AuIgnoreDefault] public float Radius;
        [AuIgnoreDefault] BSensorPair[] _sensorPairs;
        [AuIgnoreDefault] public float YShift;
        [AuIgnoreDefault] Collider[] _earCollider = null;

        [AuIgnoreDefault] float _earNotchWidth = float.NaN;
        public float EarNotchWidth
        {
			get
			{
				// The width is the ear piece length minus its insert length, for the left ear if
				// one exists and otherwise the right. It stays 0 when the piece has no shapes.
				if (_earNotchWidth.IsNaN())
				{
					_earNotchWidth = 0;
					var piece = CatalogSet.FirstOrDefault(a => a.Kind == (HasLeftEar ? EPiece.LeftEar : EPiece.RightEar));
					if (piece.Shapes != null)
						_earNotchWidth = (piece.Length - piece.InsertLength);
				}
				return _earNotchWidth;
			}
		}
		public Pline EarPline(float length, int customCounter)
		{
			var kind = (HasLeftEar ? EPiece.LeftEar : EPiece.RightEar);
			// A zero length selects the longest ear piece for this custom counter.
			if (length == 0)
				length = CatalogSet.Where(a => a.Kind == kind && a.CustomCounter == customCounter).Max(a => a.Length);
			// The cache key is the rounded length and the counter. On a miss the whole dictionary
			// is replaced, so only the most recent key stays cached.
			if (_earPlines?.SafeGet($"{length.RoundN()}|{customCounter}") == null)
			{
				_earPlines = new Dictionary<string, Pline>();
				foreach (var piece in CatalogSet.Where(a => a.Kind == kind && a.CustomCounter == customCounter && a.Length.EQ(length)))
				{
					Pline earPline = null;
					if (piece.Shapes != null)
                    {
                        // Right ears are mirrored and every outline is made counter-clockwise. The
                        // outline is then shifted so its left edge sits at X = 0 and its bottom at
                        // -Height.
                        Pline shape = piece.Shapes[0].Clone();
                        if (kind == EPiece.RightEar)
							shape = shape.Xform(Matrix2.HMirror);
						if (shape.Winding == EWinding.CW)
							shape.Reverse();
						var bound = shape.ExactBound;
						shape.Move(-bound.XMin, -Height - bound.YMin);
						bound = shape.ExactBound;
						var bodyBound = new Bound2(Shape);
						// The ear top is capped at the punch body top, so the outline never rises
						// above the body.
						bound.YMax = Math.Min(bound.YMax, bodyBound.YMax);

						earPline = new();
						earPline.Add(Geo.P2(piece.Length, -Height));
						// The walk starts at the lowest node and copies segments, clamping
						// straight ones to the body top. It stops once a segment starts at the ear
						// top.
						var j = shape.LowestNode;
						for (int i = 0; i < shape.Count; i++)
						{
							var seg1 = shape[(i + j) % shape.Count];
                            if (!seg1.IsCurved)
                                seg1 = new Segment(
									Geo.P2(seg1.A.X, Math.Min(seg1.A.Y, bodyBound.YMax)),
									Geo.P2(seg1.B.X, Math.Min(seg1.B.Y, bodyBound.YMax)));

							earPline.Add(seg1);
							if (seg1.A.Y.EQ(bound.YMax)) // Must be nearly horizontal
								break;
						}
						// The walk is closed upward to the body top if needed, then back across to
						// X = piece.Length. The finished outline is reversed.
						if (earPline.P2.Y < bodyBound.YMax)
							earPline.Add(new Point2(earPline.P2.X, bodyBound.YMax));
						earPline.Add(Geo.P2(piece.Length, bodyBound.YMax));
						earPline.Cleanup(true, 0);
						earPline.Reverse();
					}
					_earPlines[$"{length.RoundN()}|{customCounter}"] = earPline;
				}
			}
			return _earPlines.SafeGet($"{length.RoundN()}|{customCounter}");
		}
		public float EarWidth
		{
			get
			{
				// EarPline(0, 0) uses the longest ear for counter 0; a missing outline gives 0.
				var shape = EarPline(0, 0);
				return shape == null ? 0 : shape.Bound.Width;
			}
		}
		public bool HasLeftEar => CatalogSet.Any(x => x.Kind == EPiece.LeftEar);
		public bool HasRightEar => CatalogSet.Any(x => x.Kind == EPiece.RightEar);
		[Pure] public override EKind Kind => EKind.Punch;
		/// <summary>
		/// Hem punches with at least four special parameters take the fourth; all other punches use
		/// 16.
		/// </summary>
		public float MinHemMutePoint => (SplFlavor == ESplFlavor.I0HemPunch || SplFlavor == ESplFlavor.HemPunch) && SplParams.Length >= 4 ? SplParams[3] : 16;
		public BSensorPair[] SensorPairs
		{
			get
			{
				if (_sensorPairs == null)
				{
					var set = new List<BSensorPair>();
					// Both tool libraries, index 0 and 1, are searched; a missing one is skipped.
					for (int i = 0; i <= 1; i++)
					{
						var lib = BToolLibrary.Get(i);
						if (lib == null)
							continue;
						if (TopValency == EBValency.H391K || TopValency == EBValency.H391K)
                        {
							var key = Name.Contains("OW391") ? "OW391" : "OW390";
							set.AddRange(lib.SensorPairs.Where(a =>
								a.Ranges.Any(b => b.Punch == "OW/K 80" || b.Punch == "OW/K 130") &&
								a.Disk1.Contains(key)));
						}
						else if (TopValency == EBValency.H209S)
                        {
							set.AddRange(lib.SensorPairs.Where(a =>
								a.Ranges.Any(b => b.Punch.StartsWith("OW209/S"))));
						}
                        else
                        {
							var name = NameWithoutOrderNo;
							// Only this branch skips pairs equal by CompareTo to one already
							// collected.
							foreach (var pair in lib.SensorPairs.Where(a =>
								a.Ranges.Any(b => b.PunchNo.ToString() == AltOrderNo || b.PunchNo.ToString() == OrderNo)))
                            {
                                if (set.None(a => a.CompareTo(pair) == 0))
                                    set.Add(pair);
                            }
						}
                    }	
                    // Drops pairs whose WzgArt matches no piece in the catalog set, then sorts by
                    // SortCode. Names containing "DB" come first within equal codes.
                    set.RemoveIf(a => CatalogSet.None(b => b.WZGArt == a.WzgArt));

					_sensorPairs = set.OrderBy(a => a.SortCode).ThenBy(a => a.Name.Contains("DB") ? 0 : 1).ToArray();
				}	
				return _sensorPairs;
			}
		}
		public bool CanReplace(BPunch punch, bool usedForHem)
		{
			// Punch is redundant for hemming if force hemming is not promoted
			if (usedForHem && punch.SplFlavor == ESplFlavor.HemPunch && SplFlavor != ESplFlavor.HemPunch)
				return false;
            // Radius must agree within 0.5 and angle within 1. Both profiles' X extents must also
            // agree within 1.
            if (Radius.EQ(punch.Radius, 0.5) && Angle.EQ(punch.Angle, 1))
            {
                var tShape = new Bound2(Shape);
                var pShape = new Bound2(punch.Shape);
                return tShape.XMin.EQ(pShape.XMin, 1) && tShape.XMax.EQ(pShape.XMax, 1);
            }
            return false;
        }
        public Collider GetEarCollider(int n)
        {
            // Ear part of the shape, mirrored is right ear
            // Horizontal of the part is the same as the punch
            if (_earCollider == null)
                _earCollider = new Collider[2];
            // Index 0 is the left ear and 1 its mirrored copy. The ear outline is closed down to Y
            // = 0 below its end and start points before meshing with the collider shape.
            if (_earCollider[n] == null)
            {
                var ear = EarPline(0, 0).Clone();
                ear.AddM(Geo.P2(ear.P2.X, 0, ear.P1.X, 0)).IsClosed = true;
                if (n == 1)
                {
                    ear.Xform(Matrix2.HMirror);
                    ear.EnsureCCW();
                }
                _earCollider[n] = new Collider(
                    new CMeshTwoViews(ColliderShape, 0.25, new[] { ear }, 0.25).Mesh);
            }
            return _earCollider[n];
        }
        // The side outline for colliders: the convex hull of the first profile line.
        Pline[] ColliderShape => new[] { Shape[0].GetConvexHull(0.1) };
        public List<short> RecommendGaugingArt(BendTech tech, Piece[] pieces = null)
        {
            var machine = tech.BMachine;
            var list = new List<short>();
            if (pieces == null)
                pieces = tech.Inventory[this];
            // Classic gauging adds the first gauging piece other than kind 26, but only when that
            // piece has a nonzero length.
            if (tech.Settings.ACBSystems.Contains(EACBSystem.Classic) && machine.HasACBClassic)
            {
                var piece = pieces.FirstOrDefault(a => a.Kind == EPiece.Gauging && a.WZGArt != 26);
                if (piece.Length != 0)
                    list.Add(piece.WZGArt);
            }
            if (tech.Settings.ACBSystems.Contains(EACBSystem.Wireless) && machine.HasACBWireless)
                if (pieces.Any(a => a.WZGArt == 26))
                    list.Add(26);
            // IndexOf returns -1 for an absent system. If Wireless is listed before Classic, 26 is
            // moved to the front, but only when it is already present.
            if (tech.Settings.ACBSystems.IndexOf(EACBSystem.Wireless) < tech.Settings.ACBSystems.IndexOf(EACBSystem.Classic))
                if (list.Remove(26)) 
                    list.Insert(0, 26);
            // When nothing qualifies, all of 19, 21 and 26 are offered. Kind 19 always brings 21
            // with it. For example, with Wireless before Classic and pieces of kinds 19 and 26,
            // the list goes [19, 26] → [26, 19] → [26, 19, 21].
            if (list.Count == 0)
            {
                list.Add(19);
                list.Add(21);
                list.Add(26);
            }
            if (list.Contains(19) && !list.Contains(21))
                list.Add(21);
            return list;
        }
        public BSensorPair RecommendSensor(BendTech tech, List<BendOp> ops)
        {
            var sensorPairs = SensorPairs;
            if (sensorPairs.Length == 0)
                return null;

            var systems = tech.Settings.ACBSystems.Where(s => s != EACBSystem.Laser).ToList();
            // With more than one non-laser system, pairs are regrouped by the first system: 19/21,
            // then 26, then 24 for Classic; otherwise 26, then 19/21, then 24. Pairs of any other
            // kind are dropped.
            if (systems.Count > 1)
            {
                var first = sensorPairs.Where(p => p.WzgArt == 24);
                var second = sensorPairs.Where(p => p.WzgArt == 19 || p.WzgArt == 21);
                var last = sensorPairs.Where(p => p.WzgArt == 26);
                if (systems[0] == EACBSystem.Classic)
                    sensorPairs = second.Concat(last).Concat(first).ToArray();
                else
                    sensorPairs = last.Concat(second).Concat(first).ToArray();
            }

            BSensorPair best = null;
            double high = 0;
            var thick = tech.Thickness;
            var matl = tech.Owner.Info.Material;
            double GetScore(BSensorPair pair)
            {
                var range = pair.GetRange(matl);
                if (thick < range.Thickness.Min - 0.01 || thick > range.Thickness.Max + 0.01)
                    return 0;
                var count = ops.Count(t => range.Angle.Contains(Math.Round(t.IntAngle.R2D())));
                if (count == 0)
                    return 0;
                // A pair scores 0 when the thickness is outside its range (±0.01) or no operation
                // angle fits. Otherwise the score is 1000 per matching bend minus the flange at
                // 90. For example, 3 bends and a flange of 40 give 2960.
                return count * 1000 - pair.GetFlange(90);
            }
            var productPunches = RecommendGaugingArt(tech); // Make sure the sensor pair we recommend matches all punches in catalog
            foreach (var pair in sensorPairs)
            {
                if (productPunches.Contains(pair.WzgArt))
                {
                    var score = GetScore(pair);
                    // Only a strictly higher score replaces the best, so ties go to the earlier
                    // pair, and a pair scoring 0 is never chosen.
                    if (score > high)
                    {
                        high = score;
                        best = pair;
                    }
                }
            }
            return best;
        }
        /// <summary>
        /// Unset marker for SafetyHalfWidth. Unlike the die version, the punch version takes the
        /// largest absolute X among points in the lower half of the punch.
        /// </summary>
        [AuIgnoreDefault] double _safetyHalfWidth = -1;
        /// <summary>
        /// Return the maximum corner point from Y and below
        /// </summary>
        [Pure] public double SafetyHalfWidth => _safetyHalfWidth.EQ(-1) ? _safetyHalfWidth =
            Shape.SelectMany(a => a.Segs).Select(a => a.A).Where(a => a.Y < Height / 2).MaxOrDefault(pt => Math.Abs(pt.X)) : _safetyHalfWidth;

		public override string ToString() => "Punch:" + Name;
	}
}
