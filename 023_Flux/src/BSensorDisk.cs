/*
 * Represents a sensor disk with a name, order number and outline. It builds its display mesh (1 mm
 * thick) and collider mesh on first use. Disks sort by name, then by order number. GetLift
 * measures how far a tangent line sits above the disk's contact arc.
 */
using System;
using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Flux
{
	public class BSensorDisk : IComparable<BSensorDisk>
	{
		public string Name;
		public Pline Shape;
		public string OrderNo;
		[AuIgnoreDefault] Mesh3 _mesh;
		[AuIgnoreDefault] Collider _collider;
		[AuIgnoreDefault] Point2 _center;
		[AuIgnoreDefault] double _radius;
		public const double Thick = 1; // mm
		public Mesh3 Mesh => _mesh ??= Mesh3.MakeXTube(Shape, Thick, true);
		public Collider Collider => _collider ??= new Collider(Mesh3.MakeXTube(Shape, 0, true));
		public int CompareTo(BSensorDisk other)
		{
			int compTo = Name.CompareTo(other.Name);
			if (compTo != 0)
				return compTo;
			return OrderNo.CompareTo(other.OrderNo);
		}
		/// <summary>
		/// The first call rotates the outline by -15° and takes the arc whose lowest point is
		/// lowest and lies on the arc. It caches that arc's radius and its centre, rotated back.
		/// When no such arc exists the radius stays 0 and the search repeats.
		/// </summary>
		public double GetLift(Point2 tang1, Point2 tang2)
		{
			if (_radius == 0)
			{
				double max = double.MaxValue;
				var rotPline = Shape.Clone().Rotate(-15.0.D2R());
				foreach (var seg2 in rotPline.Segs.Where(a => a.IsCurved))
				{
					var seg = seg2;
					var poi = seg.Center.MoveY(-seg.Radius);
					if (poi.Y > max)
						continue;
					var lie = seg.GetLie(poi);
					if (lie < 0 || lie > 1)
						continue;
					_center = seg.Center;
					_radius = seg.Radius;
					max = poi.Y;
				}
				_center = _center.Rotate(15.0.D2R());
			}
			var radAngle = tang1.AngleTo(tang2);
			var circle_cen = _center.RadialMove(_radius, radAngle - 90.0.D2R());
			// The offset centre's vertical is cut against the tangent line. The lift is the height
			// of that crossing above the point, floored at 0, and is 0 when the lines do not
			// cross.
			if (!Geo.LineXLine(tang1, tang2, circle_cen, circle_cen.MoveY(1e2), out Point2 poi2))
				return 0;
			return Math.Max(poi2.Y - circle_cen.Y, 0);
		}
		[PostLoad] void PostLoad()
		{
			Name = BTool.TrimOrderNo(Name);
		}
	}
}
