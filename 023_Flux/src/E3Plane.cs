/*
 * Represents a flat plate as 2D contours: entry 0 is the outer boundary and later entries are
 * holes. The matrix mXfm places the contours in 3D, and the plate is extruded along mNormal by
 * Thickness. The constructor normalizes the contours into mShape, and MakeTrueShape aliases
 * mTrueShape to that same array, which the geometry builders read. Colliders, meshes, areas, hull
 * points and STL faces are built lazily on first access; RegenMeshes clears most of these caches
 * whenever shape, thickness or placement changes. Attached flexes are held in mFlexes (windward)
 * and mLeeward, and Attach, Detach and PrepareToRemove update both ends of each link.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Flux
{

	public class E3Plane: E3Thick
	{
		/// <summary>
		/// Walks the filtered list backwards over its starting range. Circles appended during the
		/// walk lie past the starting index, so they are never visited: they are not reoriented and
		/// not frozen here.
		/// </summary>
		public E3Plane(IEnumerable<Pline> plines, Matrix3 xfm, bool iFlipped = false): base()
		{
			// Contours with no segments are dropped before any processing.
			List<Pline> shape = plines.Where(a => a.Count >= 1).ToList();
			for (int i = shape.Count - 1; i >= 0; --i)
			{
				var pline = shape[i];
				// A closed, non-circle contour may carry full-circle segments. Each one is split
				// out as its own circle contour. The remaining segments replace the contour only
				// if at least two of them are left to close; otherwise the contour keeps its
				// circles.
				if (!pline.IsCircle && pline.IsClosed)
				{
					bool found = false;
					foreach (var seg in pline.Segs.Where(a => a.IsCircle))
					{	
						found = true;
						// The radius is shrunk by 0.0001, so a circle segment of radius 5 becomes
						// a circle contour of radius 4.9999.
						shape.Add(Pline.MakeCircle(seg.Center, seg.Radius - 0.0001));
					}
					if (found)
					{
						var segs = pline.Segs.Where(a => !a.IsCircle).ToArray();
						if (segs.Length >= 2)
						{
							pline = shape[i] = new Pline(segs).Close();
						}
					}
				}
				// By convention every closed contour is stored counter-clockwise, outer and holes
				// alike (EnumEdges and the back-gauge placer take the left side as inside).
				// Consumers pick hole orientation by index, not by winding.
				if (pline.IsClosed && pline.Winding == EWinding.CW)
				{
					pline.Reverse();
				}
				// Marks the contour as frozen once its final orientation is set.
				pline.IsFrozen = true;
			}
			mShape = shape.ToArray();
			mXfm = xfm;
			if (iFlipped) mFlags |= E3Flags.Flipped;
			// The local normal is +Z, or -Z for a flipped plate, carried into placement by xfm.
			// ThickVector scales this direction by Thickness.
			mNormal = Geo.V3(0, 0, iFlipped ? -1 : 1) * xfm;

		}

		[Used]
		private E3Plane() { }

		double _area;
		/// <summary>
		/// Net area: the discretized area of the outer contour minus the area of every closed hole.
		/// For example, a 100x50 outer with a radius-5 circular hole gives about 5000 - 78.5. A
		/// cached value of 0 means "not computed", so a genuinely zero area is recomputed on every
		/// read.
		/// </summary>
		public double Area
		{
			get
			{
				if (_area == 0)
				{
					for(int i = 0; i < TrueShape.Length; i ++)
					{
						var pline = TrueShape[i];
						if (!pline.IsOpen)
							_area += Math.Abs(pline.DiscretizeP(1).Area) * (i == 0 ? 1 : -1);

					}
				}
				return _area;
			}
		}
		private Point3 _centroid;
		/// <summary>
		/// Reading OuterArea fills _centroid as a side effect, so the centroid is only valid after
		/// that getter has run; this property forces it.
		/// </summary>
		public Point3 Centroid
		{
			get
			{
				var v = OuterArea;
				return _centroid;
			}
		}
		
		Pline[] _convexParts;
		/// <summary>
		/// Contours are moved into the handle frame, discretized, closed and made CCW. Holes are
		/// simplified and split into convex pieces. The outer contour is passed together with a
		/// rectangle that enlarges its bound by 1000 to the Convexifier. The result is cached and
		/// RegenMeshes does not reset it.
		/// </summary>
		public Pline[] ConvexParts
		{
			get
			{
				if (_convexParts == null)
				{
					var xfm = Xfm * Matrix3.From(HandleCS);
					var pp0 = TrueShape.Select(a => (a.DiscretizeP(1) * xfm).Close().EnsureCCW()).ToList();
					var pp = pp0.Skip(1).Select(a => PlineSimplifier.Simplify(a, true)).SelectMany(Convexifier.Convexify).ToList();
					IList<Pline> support = Convexifier.Convexify(new[] { pp0[0], Pline.MakeRectangle(pp0[0].Bound.InflatedL(1000)) });
					_convexParts = pp.Concat(support).ToArray();
				}
				return _convexParts;
			}
		}

        List<E3Flex> mFlexes;
		/// <summary>
		/// Yields the windward flexes straight from the live list, or nothing when mFlexes is null.
		/// </summary>
		public IEnumerable<E3Flex> Flexes
		{
			get
			{
				if (mFlexes != null)
				{
					foreach (var flex in mFlexes)
					{
						yield return flex;
					}
				}
			}
		}


		double mLeewardAttachLie = 1.0;
		public double LeewardAttachLie { get => mLeewardAttachLie; set => mLeewardAttachLie = value; }

		/// <summary>
		/// The setter keeps only E3Flex items and stores null instead of an empty list. Other
		/// members test mFlexes for null to mean "no flexes".
		/// </summary>
		public override IEnumerable<E3Thick> Windward 
		{ 
			get
			{
				return Flexes;
			}
			set
			{
				mFlexes = value.OfType<E3Flex>().ToList();
				if (mFlexes.Count == 0) mFlexes = null;
			}
		}
  
        /// <summary>
        /// The midpoint of the outer contour's 2D bounding box, mapped to 3D at local Z = 0, which
        /// is the bottom face of the plate.
        /// </summary>
        public Point3 CenterPoint { get => (Point2)mShape[0].Bound.Midpoint * mXfm; }

		Collider _collider;
		public Collider Collider
        {
			get => _collider ?? (_collider = MakeCollider());
        }

		/// <summary>
		/// Set reports whether the flag changed. Only then is the collider dropped, because
		/// ShouldSkip reads this flag while building it.
		/// </summary>
		public bool DontSkipHoles
        {
			get => Get(E3Flags.DontSkipHoles);
			set
			{
				if (Set(E3Flags.DontSkipHoles, value))
					_collider = null;
			}
        }
		List<Forming> mFormings;
		/// <summary>
		/// Creates an empty list on first read, so simply reading Formings leaves mFormings
		/// non-null.
		/// </summary>
		public List<Forming> Formings => mFormings ?? (mFormings = new List<Forming>());

		CoordSystem? _handleCS;
		/// <summary>
		/// The frame sits at CenterPoint projected onto local Z = 0, with the local X and Y axes
		/// mapped by Xfm. VecY is negated when the frame's Z opposes ThickVector. The frame is
		/// cached, and neither RegenMeshes nor XformImp resets it.
		/// </summary>
		public CoordSystem HandleCS
		{
			get
			{
				if (_handleCS == null)
				{
                    Point3 pt = CenterPoint * InvXfm;
					pt.Z = 0;
					var cs = new CoordSystem(pt, Vector3.XAxis, Vector3.YAxis) * Xfm;
					if (this.ThickVector.Opposing(cs.VecZ))
						cs.VecY = -cs.VecY;
					_handleCS = cs;
				}
				return _handleCS.Value;
			}
		}

		Matrix3 _fromHandleCS;
		public Matrix3 FromHandleCS => _fromHandleCS ?? (_fromHandleCS = Matrix3.From(HandleCS));
		Matrix3 _toHandleCS;
		public Matrix3 ToHandleCS => _toHandleCS ?? (_toHandleCS = Matrix3.To(HandleCS));

		public Mesh3[] Bumps { get => mBumps; set => mBumps = value; }
		Mesh3[] mBumps;

        List<BendForming> mBendFormings;
		public List<BendForming> BendFormings { get => mBendFormings; set => mBendFormings = value; }

        /// <summary>
        /// Touching Collider first forces MakeCollider to run, and MakeCollider is what sets or
        /// clears the HolesSkipped flag.
        /// </summary>
        public bool HolesSkipped
        {
			get
			{
				_ = Collider;
				return Get(E3Flags.HolesSkipped);
			}
        }

		Matrix3 _invXfm;
        /// <summary>
        /// Cached inverse of Xfm; XformImp resets it whenever the placement changes.
        /// </summary>
        public Matrix3 InvXfm { get => _invXfm ?? (_invXfm = Xfm.GetInverse()); }
        E3Thick mLeeward;
		public override E3Thick Leeward { get => mLeeward; set => mLeeward = value; }
		double _outerArea;
		/// <summary>
		/// Signed shoelace area of the discretized outer contour, computed as a fan of triangles
		/// from the local origin. Each edge (a,b) contributes (a×b)/2, with its centroid at
		/// (a+b)/3. For the square (0,0),(2,0),(2,2),(0,2) this gives area 4 and centroid (1,1).
		/// The centroid is then lifted by half of ThickVector to mid-thickness.
		/// </summary>
		public double OuterArea
		{
			get
			{
				if (_outerArea == 0)
				{
					double xSum = 0, ySum = 0, areaSum = 0;
					TrueShape[0].Discretize(1, 0).ForEachPairCircular((a, b) =>
					{
						double area = (a.X * b.Y - a.Y * b.X) / 2;
						double cx = (a.X + b.X) / 3, cy = (a.Y + b.Y) / 3;
						xSum += cx * area;
						ySum += cy * area;
						areaSum += area;
					});
					_outerArea = areaSum;
					_centroid = Geo.P3(xSum / areaSum, ySum / areaSum, 0) * mXfm + ThickVector / 2;
				}
				return _outerArea;
			}
		}

		Collider _shrunken;
		/// <summary>
		/// The base collider is built once from ShrunkenMesh, and each call wraps it with xfm.
		/// RegenMeshes does not reset _shrunken.
		/// </summary>
		public Collider GetShrunkenCollider(Matrix3 xfm)
		{
			if (_shrunken == null)
			{
				var verts = ShrunkenMesh;
				var indices = verts.Count.Generate().ToList();
				_shrunken = new Collider(verts, indices);
			}
			return new Collider(_shrunken, xfm);
		}
		
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		public List<Point3f> ShrunkenMesh
		{
			get
			{
				if (mTrueShape.IsBlank())
					MakeTrueShape();
				var on = mTrueShape[0].DiscretizeP(1).QuickOffset(-0.2).Nodes.ToList();
				Vector3 norm = ThickVector.Normalized(), vecb = norm * 0.25, vect = norm * (Thickness - 0.25);
				
				var botpts = on.Select(a => (Point3f)(a * mXfm + vecb)).ToList();
				var toppts = on.Select(a => (Point3f)(a * mXfm + vect)).ToList();

				int n = botpts.Count;
				List<Point3f> points = new();
				for(int i=0; i< n; ++i)
				{
					// j wraps to 0 after the last point, so the side strip closes.
					int j = (i+1)%n;
					points.Add(botpts[i]);
					points.Add(botpts[j]);
					points.Add(toppts[i]);
					points.Add(botpts[j]);
					points.Add(toppts[j]);
					points.Add(toppts[i]);
				}

				var tess = new Tess3D(botpts);
				tess.NeedEdgeFlags = false;
				var tris = tess.Tesselate(mNormal);
				// The bottom cap adds its triangles in reverse order, giving the opposite winding
				// to the top cap added below.
				for(int i = tris.Count - 1; i>=0; i--)
					points.Add(botpts[tris[i]]);
                // The top cap reuses the tessellation indices on the bottom points moved by vect -
                // vecb, so its points match toppts.
                toppts = botpts.Select(a => (Point3f)((Point3)a + vect - vecb)).ToList();
				foreach (var idx in tris)
					points.Add(toppts[idx]);
				return points;
			}
		}
		public override Mesh3 ThickMesh { get => _thickMesh ?? (_thickMesh = MakeMesh(false)); }
		Mesh3 _thickMeshNoHoles;
		/// <summary>
		/// When the plate has only its outer contour, this returns the same mesh object as
		/// ThickMesh. RegenMeshes does not reset this cache.
		/// </summary>
		public Mesh3 ThickMeshNoHoles { get => _thickMeshNoHoles ?? (_thickMeshNoHoles = mTrueShape.Length == 1 ? ThickMesh : (MakeMesh(true))); }


		Pline[] mTrueShape;
		/// <summary>
		/// Every read calls MakeTrueShape, which re-aliases mTrueShape to mShape. Changes therefore
		/// persist only if mShape is updated too, as SetTrueShape does through FreezeTrueShape.
		/// </summary>
		public Pline[] TrueShape
		{
			get
			{
				MakeTrueShape();
				return mTrueShape;
			}
		}

		Vector3 mNormal;
		Matrix3 mXfm;
		/// <summary>
		/// Points from the bottom face to the top face, with a length of Thickness.
		/// </summary>
		public Vector3 ThickVector => mNormal * Thickness;
		public Matrix3 Xfm => mXfm;

		Pline[] mShape;
		public Pline[] Contours => mShape;

		/// <summary>
		/// The attach is refused, with Debug.Suspicious and no change, when the flex already has a
		/// leeward plate, when this plate is among its windward descendants (which would form a
		/// cycle), or when the flex is already attached. Otherwise both sides of the link are set
		/// and the socket frame is stored.
		/// </summary>
		public void Attach(E3Flex flex, CoordSystem cs)
		{
			if (flex.Leeward != null || flex.WindwardDescendants.Contains(this) || (mFlexes ?? (mFlexes = new())).Contains(flex))
			{
				Debug.Suspicious(1);
				return;
			}
			mFlexes.Add(flex);
			flex.Leeward = this;
			flex.Socket = cs;
		}

		/// <summary>
		/// Cuts or moves notches in this plate's contours where a flex's socket edges lie on them,
		/// shifting each covered span by shift along the socket Y axis. It returns 1 and
		/// regenerates meshes when the shape changed, and 0 otherwise, including when the flex is
		/// not touching.
		/// </summary>
		public int AdjustLateral(E3Flex flex, double shift)
		{
			bool touching = flex.Leeward == this || flex.Windward.Contains(this); 
			if (!touching)
			{
				// A flex that is not linked to this plate still counts as touching when the two
				// bounds, each inflated by 0.01, overlap.
				var bigBnd = Bound.InflatedL(0.01);
				var flexBound = flex.Bound.InflatedL(0.01);
				if (bigBnd.Intersects(flexBound)) touching = true;
			}
			if (!touching) return 0;

			var socketBound = new Bound2(flex.Trims);
			var invXfm = Xfm.GetInverse();
			var pp = TrueShape.ToArray();

			for (int isBot = 0; isBot < 2; ++isBot)
			{
				var bot = isBot == 0;
				// The socket edges are trim segments lying entirely on the lowest Y of the trim
				// bound (the socket end) or the highest Y (the tail end), within 0.001.
				var y = bot ? socketBound.YMin : socketBound.YMax;
				List<Point2> finds = new List<Point2>();
				var cs = bot ? flex.Socket : flex.GetTailCS();
				var yvec = cs.VecY * invXfm;
				if (!bot) yvec = -yvec;
				var offset = (Vector2)yvec * shift;
				foreach (var seg in flex.Trims.SelectMany(a => a.Segs))
				{
					if (seg.A.Y.EQ(y, 0.001) && seg.B.Y.EQ(y, 0.001))
					{
						var a = (cs.Org + cs.VecX * seg.A.X) * invXfm;
						// Edges whose 3D start lies more than Thickness + 0.001 from this plate's
						// local Z = 0 belong elsewhere and are ignored.
						if (a.Z < -Thickness - 0.001 || a.Z > Thickness + 0.001) continue;
						// The points are added in pairs, start and end, and are projected to the
						// plate's 2D contour space by dropping Z.
						finds.Add((Point2)((cs.Org + cs.VecX * seg.A.X) * invXfm));
						finds.Add((Point2)((cs.Org + cs.VecX * seg.B.X) * invXfm));
					}
				}
				for (int i = 0; i < finds.Count; i += 2)
				{
					var pt0 = finds[i];
					var pt1 = finds[i + 1];
					// found starts at -1 and is incremented for each replaced segment, so found >=
					// 0 means this contour changed. Only the first matching contour is edited for
					// each pair.
					int found = -1;
					for (int j = 0; j < pp.Length; ++j)
					{
						var pl = pp[j];
						var npl = new Pline();
						foreach (var seg in pl.Segs)
						{
							// Both points must lie within 0.01 (squared distance 0.0001) of the
							// same straight segment.
							if (!seg.IsCurved && pt0.DistToLineSq(seg.A, seg.B) < 0.0001 && pt1.DistToLineSq(seg.A, seg.B) < 0.0001)
							{
								var mu0 = pt0.LieOn(seg.A, seg.B).Clamp();
								var mu1 = pt1.LieOn(seg.A, seg.B).Clamp();
								BA.Sort(ref mu0, ref mu1);
								// Parameters are clamped and sorted. A span shorter than 0.001 in
								// parameter leaves the segment as it is.
								if (mu1 <= mu0 + 0.001)
								{
									npl.Add(seg);
								}
								else
								{
									var pt2 = seg.GetPointAt(mu0);
									var pt3 = seg.GetPointAt(mu1);
									// Replaces the span with a detour. For example, segment
									// (0,0)-(10,0) with points at x = 3 and 7 and offset (0,2)
									// gives nodes (0,0),(3,0),(3,2),(7,2),(7,0); the next segment
									// continues from (10,0).
									npl.AddM(seg.A, pt2, pt2 + offset, pt3 + offset, pt3);
									found ++;
								}
							}
							else
							{
								npl.Add(seg);
							}
						}
						if (found >= 0)
						{
							// After closing and removing slits, a contour without curves is split
							// at self-crossings, and only the loop with the largest perimeter is
							// kept.
							npl.Close().Cleanup(true, 0).RemoveSlits();
							npl.Cleanup(true, 0);
							if (!npl.HasCurves)
								npl = npl.CleanupLoops().MaxBy(a => a.Perimeter);
							pp[j] = npl;
							break;
						}
					}
				}
			}

			if (!TrueShape.EQ(pp))
			{
				SetTrueShape(pp, true);
				return 1;
			}
			return 0;
		}

		public override void Detach(E3Thick other)
		{
			// The cast to object makes this a reference comparison.
			if ((object)other == Leeward) Leeward = null;
			if (mFlexes != null)
			{
				// If other is not an E3Flex, Remove is passed null and the list is left unchanged.
				mFlexes.Remove(other as E3Flex);
				if (mFlexes.Count == 0) mFlexes = null;
			}
		}

		/// <summary>
		/// The largest-area footprint contour of the forming is added to the true shape as a hole.
		/// The owning drawing is then cleared and marked dirty, and a Geometry change is fired.
		/// </summary>
		public void ConvertToHole(Forming form)
		{
			if (mFormings.Remove(form))
			{
				var hole = form.Footprint.MaxBy(a => a.Area);
				SetTrueShape(TrueShape.Concat(hole), true);
				_formCollider = null;
				form.Owner.Model.Owner.Dwg = null;
				form.Owner.Model.Owner.IsDirty = true;
				PFire(EProp.Geometry);
			}
		}

		public void DeleteForming(Forming form)
		{
			if (mFormings.Remove(form))
			{
				RegenMeshes();
				_formCollider = null;
				PFire(EProp.Formings);
				PFire(EProp.Geometry);
			}
		}

		/// <summary>
		/// Appends boundary surfaces for export: a top and a bottom Plane face built from all
		/// contours, a Polygon3 side quad for each straight segment, and a Cylinder for each arc.
		/// Forming footprints are added as extra holes, reversed to clockwise.
		/// </summary>
		public void ExportSurfaces(List<Surface> surfaces, Matrix3 xfm, BendTech tech)
		{
            List<Contour3> ctrs0 = new List<Contour3>(), ctrs1 = new List<Contour3>();
			double HalfThick = Thickness;
			Matrix3 xf0 = mXfm * xfm;
			// ZVec spans the full Thickness, pointing along -Z when flipped. xf1 places contours
			// on the opposite face from xf0.
			Vector3 ZVec = Geo.V3(0, 0, IsFlipped ? -HalfThick : HalfThick) * xf0;
			Matrix3 xf1 = xf0 * Matrix3.Translation(ZVec);
			List<Pline> pp = TrueShape.ToList();
			bool exportHoles = true;
			// exportHoles becomes false only when a tech is given and its BendNCPictureNoHoles
			// setting is off.
			if (tech != null)
            {
				if (!tech.Settings.Outputs.BendNCPictureNoHoles)
					exportHoles = false;
            }
			if (!mFormings.IsBlank())
			{
				foreach (var form in mFormings)
				{
					Pline hole = form.Footprint.MaxBy(a => a.Area).Clone();
					if (hole.Winding == EWinding.CCW) hole.Reverse();
					pp.Add(hole);
				}
			}
			for (int i=0; i< pp.Count; i++)
			{
				var pline = pp[i];
				// The outer contour is always tested with CanIgnoreForNC. Holes are tested only
				// when exportHoles is false.
				if ((i == 0 || !exportHoles) && pline.CanIgnoreForNC(Thickness) ) continue;
				pline = pline.Clone();
				// A full circle is rebuilt as two three-point arcs (0 to 0.5 and 0.5 to 1), so
				// each arc has distinct endpoints for Arc3.
				if (pline.IsCircle)
				{
					var seg = pline[0];
					pline = new Pline();
					pline.Add(seg.A, seg.GetPointAt(0.25), seg.GetPointAt(0.5));
					pline.Add(seg.GetPointAt(0.5), seg.GetPointAt(0.75), seg.A);
					pline.Close();
				}
				// unflip is true for the outer contour of an unflipped plate and for holes of a
				// flipped one. It sets contour direction, side quad order and cylinder facing.
				var unflip = i == 0 ^ IsFlipped;
				var ctr0 = pline.Clone();
				if (unflip) ctr0.Reverse();
				ctrs0.Add(new Contour3(ctr0, xf1));
				foreach (var seg in pline.Segs)
				{
					// Segments shorter than 0.1 and overlap segments get no side face.
					if (seg.Length < 0.1 || seg.IsOverlap) continue;

					Point2 p2A = seg.A;
					Point2 p2B = seg.B;
					Point3 bp0 = p2A * xf0, bp1 = p2B * xf0;
					Point3 tp0 = bp0 + ZVec, tp1 = bp1 + ZVec;
					if (seg.IsCurved)
					{
						Point3 bp2 = seg.Midpoint * xf0, tp2 = bp2 + ZVec;
						Point3 bp3 = seg.GetPointAt(0.75) * xf0, tp3 = bp3 + ZVec;
						try
						{
							Arc3 botArc = new Arc3(bp0, bp2, bp3, bp1);
							Arc3 topArc = new Arc3(tp0, tp2, tp3, tp1);
							var cyl = new Cylinder(botArc, topArc);
							cyl.IsFlipped = seg.IsCCW == unflip;
							surfaces.Add(cyl);
							continue;
						}
						catch
						{
							continue;
						}
					}
					else
					{
						if (unflip) (bp0, bp1) = (bp1, bp0);
						if (unflip) (tp0, tp1) = (tp1, tp0);
						var normal = Geo.GetNormal(bp0, bp1, tp1);
						surfaces.Add(new Polygon3(new[] { bp0, bp1, tp1, tp0 }, normal));
					}
				}
				// The contour is reversed again for the other face, so the two faces hold it in
				// opposite directions.
				ctr0.Reverse();
				ctrs1.Add(new Contour3(ctr0, xf0));
			}
			if (ctrs0.Count > 0)
				surfaces.Add(new Plane(ctrs0, ZVec.Normalized()));
			if (ctrs1.Count > 0)
				surfaces.Add(new Plane(ctrs1, -ZVec.Normalized()));
		}

		/// <summary>
		/// Makes mShape and mTrueShape the same array, preferring mTrueShape when it exists.
		/// </summary>
		public void FreezeTrueShape()
		{
			if (mTrueShape != null)
				mShape = mTrueShape;
			else
				mTrueShape = mShape;
		}

		public PlaneDef GetMidPlaneDef(Matrix3 xfm)
		{
			// The origin is the bottom-face CenterPoint lifted by half the thickness, with the
			// thickness direction as the normal, both mapped by xfm.
			var org = (this.CenterPoint + ThickVector * 0.5) * xfm;
			return new PlaneDef(org, this.ThickVector.Normalized() * xfm);
		}

		public Pline GetContour(int n)
		{
			// A clone is returned so the caller cannot change the stored contour.
			return mShape[n].Clone();
		}

        /// <summary>
        /// Mirrors the frame across X and negates its Y axis. The 2D contours are mirrored and
        /// reversed so their orientation is restored. UID, color and flags are copied, minus
        /// RemoveMirrored and BoundValid. Flexes and formings are not carried over.
        /// </summary>
        public override E3Thick Mirrored()
        {
            var x = Matrix3.XMirror;
            var m = Matrix2.VMirror;
            var cs = mXfm.ToCS();
            cs = new CoordSystem(cs.Org * x, cs.VecX * x, -cs.VecY * x);
            var pp = TrueShape.Select(p => p.Clone().Xform(m).Reverse()).ToArray();
            var plane = new E3Plane(pp, Matrix3.To(cs), IsFlipped) {
                mUID = mUID, mColor = mColor, mFlags = mFlags & ~(E3Flags.RemoveMirrored | E3Flags.BoundValid)
            };
            return plane;
        }

		public override void PrepareToRemove()
		{
			Leeward?.Detach(this);
			Leeward = null;
			foreach (var other in Windward)
				other.Detach(this);
			mFlexes = null;
		}

		/// <summary>
		/// Among holes only (index 1 and up) whose bounds intersect the given contour's bound,
		/// removes the one with the smallest AlignDist. If none intersect, nothing changes.
		/// </summary>
		public void RemoveClosestHole(Pline pline)
		{
			var pp = TrueShape.ToList();
			double closest = double.MaxValue;
			int closestN = -1;
			Bound2 their = pline.Bound;
			for (int i = 1; i < pp.Count; ++i)
			{
				Bound2 us = pp[i].Bound;
				if (us.Intersects(their))
				{
					var d = us.AlignDist(their);
					if (d < closest)
					{
						closestN = i; closest = d;
					}
				}
			}
			if (closestN != -1)
			{
				pp.RemoveAt(closestN);
				mShape = mTrueShape = pp.ToArray();
				RegenMeshes();
			}
		}

		public void SetTrueShape(IEnumerable<Pline> shape, bool iRegenMeshes)
		{
			mTrueShape = shape.ToArray();
			FreezeTrueShape();
			if (iRegenMeshes)
				RegenMeshes();
		}
		/// <summary>
		/// The Thickness flag selects mTrueShape (building it if needed); otherwise mShape is used.
		/// Open contours are skipped, and curved segments are skipped unless Curved is set. Only
		/// contour 0 is emitted unless Holes is set. MidThickness lifts every point to
		/// mid-thickness.
		/// </summary>
		public IEnumerable<Edge> EnumEdges(EEdges edges)
		{
			bool nominal = (edges & EEdges.Thickness) != 0;
			bool iCurved = (edges & EEdges.Curved) != 0;
			Vector3 halfThick = Vector3.Zero;
			if ((edges & EEdges.MidThickness) != 0)
				halfThick = ThickVector / 2;
			if (nominal && mTrueShape == null)
				MakeTrueShape();
			Pline[] plines = nominal ? mTrueShape : mShape;
			if (plines == null) yield break;
			for (int i = 0; i < plines.Length; ++i)
			{
				Pline p = plines[i];
				if (p.IsOpen) continue;
				for (int j = 0; j < p.Count; ++j)
				{
					Segment seg = p[j];
					if (!iCurved && seg.IsCurved) continue;
					// Contours are CCW, so turning the mid tangent +90° on the outer, or -90° on a
					// hole, points into the plate material. For example, an outer edge running
					// along +X has InVec along +Y.
					double inAngle = seg.GetSlopeAt(0.5) + (i == 0 ? Math.PI / 2 : -Math.PI / 2);
					yield return new Edge
					{
						NContour = i,
						NEdge = j,
						A = seg.A * mXfm + halfThick,
						B = seg.B * mXfm + halfThick,
						Mid = seg.IsCurved ? seg.Midpoint * mXfm + halfThick : Point3.Nil,
						InVec = Vector2.UnitVec(inAngle) * mXfm
					};
				}
				if ((edges & EEdges.Holes) == 0) break;
			}
		}

		/// <summary>
		/// The next TrueShape read re-aliases mShape.
		/// </summary>
		public override void FlushTrueShape()
		{
			mTrueShape = null;
			RegenMeshes();
		}

        public void GetEdgeEndpoints(EdgeId edge, out Point3 pa, out Point3 pb)
		{
			Pline contour = mShape[edge.NContour];
			// The modulo lets negative indices wrap, so NEdge -1 on a 4-segment contour selects
			// segment 3. This works only down to -Count.
			int n = (edge.NEdge + contour.Count) % contour.Count;
			Segment seg = contour[n];
			pa = seg.A * mXfm;
			pb = seg.B * mXfm;
		}

		/// <summary>
		/// True when one plate's leeward flex has the other plate as its own leeward.
		/// </summary>
		public bool SeparatedByOneFlexFrom(E3Plane other)
		{
			if (Leeward?.Leeward == other) return true;
			if (other.Leeward?.Leeward == this) return true;
			return false;
		}

        Point3f[] _outerPoints;
        /// <summary>
        /// Takes the convex hull of the outer contour and stores each hull node twice, at the
        /// bottom face and then at the top face, giving 2n interleaved points.
        /// </summary>
        public override Point3f[] OuterPoints
        {
            get
            {
                if (_outerPoints == null)
                {
                    var pp = mShape[0].GetConvexHull().Nodes.ToList();
                    int n = pp.Count;
                    _outerPoints = new Point3f[n * 2];
                    var vec = ThickVector;
                    for (int i = 0; i < n; ++i)
                    {
                        var pos = (Point3)pp[i] * mXfm;
                        _outerPoints[i * 2] = (Point3f)pos;
                        _outerPoints[i * 2 + 1] = (Point3f)(pos + vec);
                    }
                }
                return _outerPoints;
            }
        }

        /// <summary>
        /// A mirroring transform swaps the new frame's X and Y axes. It also mirrors the contours
        /// and forming footprints across the line y = x and reverses them, keeping the frame usable
        /// and the contours CCW. This branch requires mTrueShape to be set. Both branches then
        /// update the normal, drop the cached inverse, regenerate meshes and move bumps and
        /// formings.
        /// </summary>
        protected override void XformImp(Matrix3 xfm)
        {
            if (xfm.HasMirror)
            {
                var cs = (CoordSystem.World * mXfm);
                var org2 = cs.Org * xfm;
                var vecx = (cs.Org + cs.VecX) * xfm;
                var vecy = (cs.Org + cs.VecY) * xfm;
                var m2 = Matrix2.Mirror(Point2.Zero, new Point2(1, 1));
                mXfm = Matrix3.To(new CoordSystem(org2, vecy, vecx));
                for (int i = 0; i < mTrueShape.Length; ++i)
                {
                    var newpl = mTrueShape[i];
                    newpl = newpl.Clone().Xform(m2).Reverse();
                    mTrueShape[i] = newpl;
                }
                if (mFormings != null)
                {
                    foreach (var form in mFormings)
                    {
                        for (int i = 0; i < form.Footprint.Length; ++i)
                        {
                            var newpl = form.Footprint[i];
                            form.Footprint[i] = newpl.Clone().Xform(m2).Reverse();
                        }
                    }
                }
            }
            else
            {
                mXfm *= xfm;
            }
            mNormal *= xfm;
            _invXfm = null;

            RegenMeshes();
            mBumps?.ForEach(a => a.Xform(xfm));
            mFormings?.ForEach(a => a.Xform(xfm));
            mBendFormings?.ForEach(a => a.Xform(xfm));

        }


        /// <summary>
        /// Returns an empty collider for a shim plane. Otherwise each kept contour is discretized
        /// at 0.1 and offset by -0.05 (outer) or +0.05 (holes), then triangulated in 2D as one
        /// region. The triangles are copied at 0.05 above the bottom face and 0.05 below the top,
        /// plus mid-thickness when Thickness &gt; 4.9. Forming triangles are appended last.
        /// </summary>
        Collider MakeCollider()
        {
            if (IsShimPlane)
                return Collider.Empty;
            if (mTrueShape == null)
                MakeTrueShape();
            // breaks records where each contour ends. For example, an outer of 40 points and a
            // hole of 16 gives {0, 40, 56}.
            List<int> breaks = new List<int> { 0 };
            List<Point2> pts = new List<Point2>();
            // HolesSkipped is cleared first, then set again if any hole is skipped below.
            mFlags &= ~E3Flags.HolesSkipped;
            for (int i=0; i< mTrueShape.Length; ++i)
            {
                var pline = mTrueShape[i];
                if (pline.IsConForming || pline.IsConMarking)
                    continue;
                if (i > 0) // hole
                {
                    if (pline.IsConForming || pline.IsConMarking)
                        continue;
                    bool skip = ShouldSkip(pline);
                    if (skip)
                    {
                        mFlags |= E3Flags.HolesSkipped;
                        continue;
                    }
                }
                pline = pline.HasCurves ? pline.DiscretizeP(0.1) : pline;
                if (pline.IsOpen)
                    pline = pline.Clone().Close();
                pline = pline.QuickOffset(i == 0 ? -0.05 : 0.05);
                pts.AddRange(pline.Nodes);
                breaks.Add(pts.Count);
            }
            var indices = new Tess2D(pts, breaks).Process();
            int n = pts.Count;
            List<Point3f> vertices = new List<Point3f>(n * 2);
            var botShift = mNormal * (0.05);
            var topShift = mNormal * (Thickness - 0.05);
            vertices.AddRange(pts.Select(a => (Point3f)(a * mXfm + botShift)));
            vertices.AddRange(pts.Select(a => (Point3f)(a * mXfm + topShift)));
            var renderIndices = new List<int>(indices);
            // Each layer reuses the same triangles, with indices shifted by n per layer.
            renderIndices.AddRange(indices.Select(a => a + n));
            if (Thickness > 4.9)
            {
                var midShift = (botShift + topShift) / 2;
                vertices.AddRange(pts.Select(a =>  (Point3f)(a * mXfm + midShift)));
                renderIndices.AddRange(indices.Select(a => a + 2 * n));
            }
            // Forming collider deal
            
            if (!Debug.GetBool(EDbg.ForceNoFormingCollider))
            {
                int n2 = vertices.Count;
                var fcoll = FormingCollider;
                vertices.AddRange(fcoll.Verts);
                renderIndices.AddRange(fcoll.Indices.Select(a => a + n2));
            }
            return new Collider(vertices, renderIndices);

            // Order matters. Countersinks and extrusions are always skipped. DontSkipHoles keeps
            // the rest. An 8-segment hole with exactly two arcs is kept before any size test
            // applies. After that, circles narrower than 100 and holes under 12x12 without overlap
            // segments are skipped. With Thickness 6, an obround whose Args[1] is below 12 is
            // skipped.
            bool ShouldSkip(Pline hole)
            {
                var id = hole.ShapeDesc.Id;
                if (id == ShapeId.Countersink || id == ShapeId.Extrusion)
                    return true;
                if (DontSkipHoles)
                    return false;
                if (hole.Count == 8 && hole.Segs.Count(a => a.IsCurved) == 2)
                    return false;
                var bound = hole.Bound;
                if (hole.IsCircle && bound.Width < 100)
                    return true;
                if (bound.Width < 12 && bound.Height < 12 && !hole.HasOverlapSegs)
                    return true;
                if (hole.ShapeDesc.Id == ShapeId.Obround && hole.ShapeDesc.Args[1] < Math.Max(10, Thickness * 2))
                    return true;
                return !hole.HasCurves && hole.Count <= 4 && hole.Area < 1;
            }
        }

        Collider _formCollider;
        /// <summary>
        /// Merges the bump meshes and the surfaces of protruding formings into one collider. Each
        /// mesh's indices are offset by the vertex count before it. HMesh (16- or 32-bit indices,
        /// first TriIndices entries) is used when present, otherwise Mesh3. If no vertices result,
        /// the collider is empty.
        /// </summary>
        public Collider FormingCollider
        {
            get
            {

                if (_formCollider == null)
                {
                    if (mBumps != null || (mFormings != null && !Debug.GetBool(EDbg.ForceNoFormingCollider)))
                    {
                        var verts0 = new List<Point3f>();
                        var indices0 = new List<int>();
                        if (mBumps != null)
                        {
                            foreach (var mesh in mBumps)
                            {
                                var i = verts0.Count;
                                verts0.AddRange(mesh.Nodes.Select(a => a.Pos));
                                indices0.AddRange(mesh.Indices.Select(a => a + i));
                            }
                        }
                        if (mFormings != null)
                        {
                            foreach (var surf in mFormings.Where(a => a.IsProtruding).SelectMany(a => a.Surfaces))
                            {
                                var i = verts0.Count;
                                var hmesh = surf.HMesh;
                                if (hmesh != null)
                                {
                                    var indexSize16 = hmesh.Index16 != null;
                                    verts0.AddRange(hmesh.Nodes.Select(a => a.Pos));
                                    if (indexSize16)
                                        for (int j = 0; j < hmesh.TriIndices; ++j)
                                            indices0.Add(hmesh.Index16[j] + i);
                                    else
                                        for (int j = 0; j < hmesh.TriIndices; ++j)
                                            indices0.Add((int)hmesh.Index32[j] + i);
                                }
                                else
                                {
                                    var mesh = surf.Mesh3;
                                    if (mesh != null)
                                    {
                                        verts0.AddRange(mesh.Nodes.Select(a => a.Pos));
                                        mesh.Indices.ForEach(a => indices0.Add(a + i));
                                    }
                                }
                            }
                        }
                        if (verts0.Count == 0)
                            _formCollider = Collider.Empty;
                        else
                            _formCollider = new Collider(verts0, indices0);
                    }
                    else
                        _formCollider = Collider.Empty;
                }
                return _formCollider;
            }

        }

        Collider _wallCollider;
        /// <summary>
        /// Covers only the side wall of the outer contour, with no caps and no holes. The first
        /// point is repeated to close the ring, index i+n is the top partner of point i, and each
        /// of the n-1 quads becomes two triangles.
        /// </summary>
        public Collider WallCollider
        {
            get
            {
                if (_wallCollider == null)
                {
                    var pline1 = TrueShape[0];
                    var bpt = pline1.Discretize(Geo.TessErr).Select(a => (Point3f)(a * mXfm)).ToList();
                    bpt.Add(bpt[0]);
                    var n = bpt.Count;
                    var vec = ThickVector;
                    for (int i = 0; i < n; ++i)
                        bpt.Add((Point3f)((Point3)bpt[i] + vec));
                    var indices = new List<int>();
					for (int i = 0; i < n - 1; ++i)
					{
						indices.AddM(i, i + 1, i + n + 1, i, i + n + 1, i + n);
					}
                    _wallCollider = new Collider(bpt, indices);
                }
                return _wallCollider;
            }
        }


		Point3[] _stlFaces;
        /// <summary>
        /// The faces are passed through STLHealer, and the solid is labelled with this object's
        /// UID.
        /// </summary>
        public STLModel GetSTLModel()
        {
            var tris0 = GetSTLFaces(simplifyGraphics: true);
            var tri = new STLHealer(tris0).Output($"Flex #{UID}");
            return new STLModel(tri);
        }
        /// <summary>
        /// Returns a flat list where each three points form one triangle: a side quad for each
        /// contour segment, plus bottom and top caps from Mesh2d. The result is cached, so later
        /// calls return it whatever simplifyGraphics is, until RegenMeshes clears it.
        /// </summary>
        public IReadOnlyList<Point3> GetSTLFaces(bool simplifyGraphics)
        {
            if (_stlFaces != null)
                return _stlFaces;
            if (mTrueShape == null)
                MakeTrueShape();
            var pp = new List<Pline>();
            var plane = this;
            var bm = plane.mXfm;
            var bn = plane.ThickVector;
            var vertices = new List<Point3>();
            var b = bm;
            var c = bn;
            var d = vertices;
            double tol = 0.1;
            for (int i = 0; i < mTrueShape.Length; ++i)
            {
                var npline = mTrueShape[i];
                if (npline.IsConMarking || npline.IsConForming)
                    continue;
                if (simplifyGraphics && npline.CanIgnoreForNC(Thickness))
                    continue;
                // A full circle is rebuilt as two half arcs about its centre.
                if (npline.IsCircle)
                {
                    var seg = npline[0];
                    npline = new Pline();
                    npline.Add(seg.A, seg.Center, true);
                    npline.Add(seg.Midpoint, seg.Center, true);
                    npline.Close();
                }

                bool hole = i > 0;
                // A straight outer contour goes to the cap mesher unchanged. Curved contours and
                // all holes are discretized at 0.1, and holes are reversed.
                if (!hole && !npline.HasCurves)
                {
                    pp.Add(npline);
                }
                else
                {
                    var p1 = npline.Clone().DiscretizeP(tol);
                    if (hole)
                        p1 = p1.Reverse();
                    pp.Add(p1);
                }
                foreach (var seg in npline.Segs)
                {
                    if (seg.IsOverlap) continue;

                    // tesselate lol
                    Segment[] segs = new[] { seg };
                    if (seg.IsCurved)
                        segs = seg.ToPline().DiscretizeP(tol).Segs.ToArray();
                    foreach (var seg2 in segs)
                    {
                        var a = seg2.A * b;
                        var c1 = seg2.B * b;
                        // Hole walls swap their endpoints so they face the opposite way to the
                        // outer wall.
                        if (hole) (a, c1) = (c1, a);
                        var d1 = c1 + c;
                        var e = a + c;
                        // 1 square extruded to 2 tris, idk
                        d.AddM(a, c1, d1, a, d1, e);
                    }
                }
            }
            var data = new Mesh2d(pp, true, 0);
            for (int i = 0; i < data.Indices.Count; i += 3)
            {
                // The top 8 bits of each index are masked off before it is used to index Pts.
                int an = data.Indices[i] & 0x00FFFFFF;
                int bIdx = data.Indices[i + 1] & 0x00FFFFFF;
                int cn = data.Indices[i + 2] & 0x00FFFFFF;
                var apos = data.Pts[an];
                var bpos = data.Pts[bIdx];
                var cpos = data.Pts[cn];
                var ap = apos * b;
                var bp = bpos * b;
                var cp = cpos * b;
                var cpy = ap + c;
                var dp = bp + c;
                var ep = cp + c;
                // The bottom triangle is added as a, c, b and the top one as a, b, c, so the two
                // caps face opposite ways.
                d.AddM(ap, cp, bp, cpy, dp, ep);
            }
            // Reversing a list made of triples reverses every triangle's vertex order, so all
            // normals flip for a flipped plate.
            if (IsFlipped)
                d.Reverse();
            return _stlFaces = d.ToArray();
        }

        /// <summary>
        /// Builds the render mesh: side walls from tangent-based normals, then caps from Tess3D.
        /// For every contour point, the bottom position is stored at 2k and the top position at
        /// 2k+1, and the caps rely on that. With iNoHoles, small holes are dropped and the
        /// remaining holes stay open in the caps but get no walls.
        /// </summary>
        Mesh3 MakeMesh(bool iNoHoles)
		{
			if (mTrueShape == null)
				MakeTrueShape();

			var tm = new Mesh3();

			List<int> breakpoints = new List<int> { 0 };
			List<Point3f> nodes = new List<Point3f>();
			Vector3f vecshift = (Vector3f)(mNormal * Thickness);
			Vector3f lastvec = Vector3f.Zero;
			List<Pline> plines = new();
			for (int i = 0; i < mTrueShape.Length; ++i)
			{
				var pline = mTrueShape[i];
				if (pline.IsConForming || pline.IsConMarking)
                    continue;
				if (i == 0 || !iNoHoles || pline.HasOverlapSegs)
					plines.Add(pline);
				else
				{
					var b = pline.Bound;
					// In no-holes mode, holes within 25x25 are dropped, as are circles narrower
					// and shorter than 100.
					if (b.Width < 25 && b.Height < 25) continue;
                    if (!pline.IsCircle || b.Width >= 100 || b.Height >= 100)
                        plines.Add(pline.HasCurves ? pline.DiscretizeP(0.1) : pline);
				}
			}
			bool outer = true;
			foreach (var pline in plines)
			{
				lastvec = Vector3f.Zero;
				var pts = pline.DiscretizeWithTangent(Geo.TessErr).ToArray();
				nodes.AddRange(pts.Select(a => (Point3f)(a.Pt * mXfm)));
				breakpoints.Add(nodes.Count);
				int nidx = 0;
				var an = new List<int>();
				var ap = new List<int>();
				// Rotating the tangent by -90° on the outer contour, or by +90° on holes, gives a
				// normal pointing out of the material.
				var angdelta = outer ? -Math.PI / 2 : Math.PI / 2;
				pts.ForEachPairCircular((p, q) =>
				{
					var pos = (Point3f)(p.Pt * mXfm);
					ap.Add(tm.AddPos(pos));
					ap.Add(tm.AddPos(pos + vecshift));
					
					var v = (Vector3f)(Vector2.UnitVec(p.SlopeOut + angdelta) * mXfm);
					// Each point gets two normals, one from its outgoing tangent and one from the
					// next point's incoming tangent. A new normal is stored only when it differs
					// from the last one, so straight runs share a normal and kinks split it.
					if (!lastvec.EQ(v))
						nidx = tm.AddNormal(lastvec = v);
					an.Add(nidx);
					v = (Vector3f)(Vector2.UnitVec(q.SlopeIn + angdelta) * mXfm);
					if (!lastvec.EQ(v))
                        nidx = tm.AddNormal(lastvec = v);
                        an.Add(nidx);
				});
				bool flip = IsFlipped ^ outer;
				for (int i = 0; i < pts.Length; ++i)
				{
					// The vertical seam at point i is flagged as an outline edge only when the
					// point is not inside an arc's discretization, so curved walls show no seams.
					bool nonOverlap = !pts[i].ArcInterior;
					int j = (i + 1) % pts.Length;
					int i2 = i * 2, j2 = j * 2;
					bool use = !iNoHoles;
					if (pline == plines[0]) use = true;
					if (use)
					{
						if (flip)
						{
							tm.AddVertex(ap[i2], an[i2]).AddVertex(ap[j2], an[i2 + 1]).AddVertex(ap[i2 + 1], an[i2]);
							tm.AddVertex(ap[i2 + 1], an[i2]).AddVertex(ap[j2], an[i2 + 1]).AddVertex(ap[j2 + 1], an[i2 + 1]);
							tm.Edge.AddM(true, false, nonOverlap, false, false, true);
						}
						else
						{
							tm.AddVertex(ap[i2], an[i2]).AddVertex(ap[i2 + 1], an[i2]).AddVertex(ap[j2], an[i2 + 1]);
							tm.AddVertex(ap[i2 + 1], an[i2]).AddVertex(ap[j2 + 1], an[i2 + 1]).AddVertex(ap[j2], an[i2 + 1]);
							tm.Edge.AddM(nonOverlap, false, true, true, false, false);
						}
					}
				}
				outer = false;
			}
			// Both cap normals face the same way, and FlipColor negates them.
			var normS = (Vector3f)(mNormal * (FlipColor ? -1 : 1));
			var fNIdx = tm.AddNormal(normS);
			var fNIdx2 = tm.AddNormal(normS);

			if (mFormings == null || mFormings.Count == 0)
			{
				int startIdx = nodes.Count;
				List<int> tris0 = new Tess3D(nodes, breakpoints).Tesselate(mNormal);
				for (int i = startIdx; i < nodes.Count; ++i)
				{
                    tm.AddPos(nodes[i]);
                    tm.AddPos(nodes[i] + vecshift);
				}

				for (int i = tris0.Count - 1; i >= 0; --i)
				{
					tm.AddVertex(tm.AddPIdx(tris0[i] * 2)); 
					tm.AddNIdx(fNIdx, 1);
				}

				for (int i = 0; i < tris0.Count; ++i)
				{
					tm.AddVertex(tm.AddPIdx(tris0[i] * 2 + 1));
					tm.AddNIdx(fNIdx2, 1);
				}
			}
			else
			{
				// formings
				List<Point3f> verts = nodes.ToList();
				var vn = verts.Count;
				var breaks = breakpoints.ToList();
				foreach (var form in mFormings)
				{
					if (form.Footprint == null) continue;
					foreach (var pline in form.Footprint.Where(a => !a.IsOnBackFace))
                    {
                        verts.AddRange(pline.Discretize(Geo.TessErr).Select(a => (Point3f)(a * mXfm)));
						breaks.Add(verts.Count);
                    }
				}
				// front tesselation with potential holes
				var tris = new Tess3D(verts, breaks).Tesselate(mNormal);
				// this part is just for the top
				int be = tm.Position.Count;
				for (int i = vn; i < verts.Count; ++i)
				{
                    tm.AddPos(verts[i]);
                }
                for (int i=tris.Count - 1; i>=0; --i)
				{
					var t = tris[i];
					if (t < vn)
					{
                        tm.AddVertex(tm.AddPIdx(t * 2));
                        tm.AddNIdx(fNIdx, 1);
					}
					else
					{
						tm.AddVertex(tm.AddPIdx(be + t - vn));
                        tm.AddNIdx(fNIdx, 1);
                    }
				}
				// Back-face footprints become holes in the cap shifted by vecshift, indexed in the
				// same way with odd positions 2t+1.
				var verts2 = nodes.ToList();
				var vn2 = verts2.Count;
				var breaks2 = breakpoints.ToList();
				foreach (var form in mFormings)
				{
					if (form.Footprint == null) continue;
					foreach (var pline in form.Footprint.Where(a => a.IsOnBackFace))
					{
						verts2.AddRange(pline.Discretize(Geo.TessErr).Select(a => (Point3f)(a * mXfm)));
						breaks2.Add(verts2.Count);
					}
				}
                tris = new Tess3D(verts2, breaks2).Tesselate(mNormal);
                // this part is just for the top
                be = tm.Position.Count;
                for (int i = vn2; i < verts2.Count; ++i)
				{
					var v = verts2[i] + vecshift;
                    tm.AddPos(v);
                }
                foreach (var t in tris)
                {
                    if (t < vn)
                    {
                        tm.AddVertex(tm.AddPIdx(t * 2 + 1));
                        tm.AddNIdx(fNIdx2, 1);
                    }
                    else
                    {
                        tm.AddVertex(tm.AddPIdx(be + t - vn2));
                        tm.AddNIdx(fNIdx2, 1);
                    }
                }
            }


			return tm;
		}

		public override void MakeTrueShape()
		{
			// The true shape is simply the stored contours array itself, not a copy.
			mTrueShape = mShape;
		}

		/// <summary>
		/// For an inner update, the plate moves along its normal by half the thickness change, so
		/// the mid-plane stays put. For example, going from thickness 2 to 3 shifts it by -0.5 and
		/// keeps the mid-plane at 1.
		/// </summary>
		public override void UpdateThickness(double oldT, double newT, bool outer)
		{
			if (!outer)
			{
                var xfm = Matrix3.Translation(mNormal * ((oldT - newT) / 2));
                Xform(xfm);
			}
			RegenMeshes();
		}

		/// <summary>
		/// Clears the collider, mesh, hull, area and STL caches, clears the RemoveMirrored flag,
		/// and fires a Shape change and a redraw. The handle frame, convex parts, shrunken collider
		/// and no-holes mesh are not cleared here.
		/// </summary>
		private void RegenMeshes()
		{
			_collider = null;
			_thickMesh = null;
			_outerPoints = null;
			_formCollider = null;
			mFlags &= ~E3Flags.RemoveMirrored;
			_wallCollider = null;
			_outerArea = 0;
			_area = 0;
			_stlFaces = null;
			PFire(EProp.Shape);
			Redraw();
		}
	}

}
