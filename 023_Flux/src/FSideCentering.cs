/*
 * Holds one fold section's centring data: centre shift, intermediate centre, angle Theta, and a
 * cached rotor Y with the bound spans found alongside it. The two rotation methods turn the
 * previous side's and this side's centre shifts into signed move distances and rotation angles.
 * GetBaseOutline collects the model's flat contours around the centring origin, and
 * GetRotorFraction rasterises them once to measure material coverage of a disc. Changing
 * CenterShift or InterCenter clears the rotor Y and marks the rotate centre dirty.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
	public class FSideCentering
	{
		private double mRotorY = double.NaN;

		private DRange mRotateXSpan = DRange.Empty;
		private DRange mRotateYSpan = DRange.Empty;

		public FoldSection Owner;
		private Vector2 mCenterShift;
		private Vector2 mInterCenter = Geo.V2(-100.0, 0.0);
		private double mTheta = double.NaN;
		public int Speed = 100;
		private Pline[] _baseOutline;
		private Pline[] _baseOutlineNoHoles;
		private Figure _figure;
		private Bound2 _figbound;

		[Used] private FSideCentering()
		{
		}

		internal FSideCentering(FoldSection owner)
		{
			this.Owner = owner;
		}
		public double RotorY{
			get {
				// A NaN mRotorY triggers the computation, which also stores the bound spans.
				return FX.Cached(ref this.mRotorY, () =>
				{
					var y = Owner.ComputeRotorY(out var bound);
					var rx = bound.XSpan;
					var ry = bound.YSpan;

					mRotateXSpan = rx;
					mRotateYSpan = ry;

					return y;
				});
			}
			set
			{
				// A value set here is used as given, and the spans stay empty because only the
				// cached computation fills them.
				mRotorY = value;
				mRotateXSpan = DRange.Empty; 
				mRotateYSpan = DRange.Empty;
			}
		}
		public DRange RotateXSpan{
			get {
				var d = RotorY; // make sure value accessed
				return mRotateXSpan;
			}
		}
		public DRange RotateYSpan{
			get {
				var d = RotorY; // make sure value accessed
				return mRotateYSpan;
			}
		}
		
		/// <summary>
		/// 3 Stage gauging. 
		/// 
		/// center2inter - distance to the intermediate center position
		/// 
		/// inter2final - distance between intermediate center and final position.
		/// 
		/// angle1 - from center point to position.
		/// 
		/// angle2 - from intermediate center point to final position.
		/// 
		/// </summary>
		public void Compute3StageRotation(out double center2Inter, out double inter2Final,
			out double angle1, out double angle2)
		{
			// Works with this side's centre at the origin, and PrevSide must be set. angle1 turns
			// the intermediate centre onto +Y if it lies above, else onto -Y with center2Inter
			// negated. For example, an intermediate centre at (0, 100) gives angle1 0 and
			// center2Inter 100. The rotated start position then gives inter2Final and angle2, with
			// the signs mirrored.
			var s = this.Owner;
			var ps = s.PrevSide;

			var theta = this.Theta;
			var ptheta = ps.Centering.Theta;


			var center = Point2.Zero;

			var prevCenter = center -ps.CenterShift;


			var intercenter = prevCenter + s.Centering.InterCenter.Rotated(ptheta - theta);

			var startPos = prevCenter + s.CenterShift.Rotated(ptheta - theta);

			center2Inter = center.DistTo(intercenter);
			if (intercenter.Y > center.Y)
			{
				angle1 = Geo.NormalizeAngle((Math.PI / 2) - center.AngleTo(intercenter));
			}
			else
			{
				angle1 = Geo.NormalizeAngle((-Math.PI / 2) - center.AngleTo(intercenter));
				center2Inter = -center2Inter;
			}

			var p = center.MoveY(center2Inter);

			startPos = startPos.Rotate(angle1);

			inter2Final = (p).DistTo(startPos);
			if (intercenter.Y > center.Y)
			{
				angle2 = Geo.NormalizeAngle((-Math.PI / 2) - p.AngleTo(startPos));
				inter2Final = -inter2Final;
			}
			else
			{
				angle2 = Geo.NormalizeAngle((Math.PI / 2) - p.AngleTo(startPos));
			}
		}

		public void Compute2StageRotation(out double centerToCenter, out double rotAngle1, FoldSection prevSide = null)
		{
			var tech = Owner.FTech;
			var s = this.Owner;
			var ps = prevSide ?? s.PrevSide;

			var theta = this.Theta;
			// Without a previous side, the gauging angle and rotor offset take the place of its
			// angle and shift.
			var ptheta = ps?.Centering.Theta ?? tech.Centering.GaugingTheta;


			var center = Point2.Zero;

			var prevCenter = center;

			if (ps != null) prevCenter -= ps.CenterShift;
			else prevCenter -= (Vector2)tech.Centering.ROffset;

			var startPos = prevCenter + s.CenterShift.Rotated(ptheta - theta);

			centerToCenter = center.DistTo(startPos);

			// ang1 turns the start onto +Y and ang2 onto -Y, and each total adds the remaining
			// turn to theta. ang1 wins unless it costs more than 0.1 extra. For example, with
			// equal angles and a start at (0, 200), ang1 is 0 with total 0, so centerToCenter
			// stays 200.
			var ang1 = Geo.NormalizeAngle((Math.PI / 2) - center.AngleTo(startPos));
			var ang1cost = Geo.NormalizeAngle(theta - (ptheta + ang1));
			var ang1Total = Math.Abs(ang1) + Math.Abs(ang1cost);

			var ang2 = Geo.NormalizeAngle((-Math.PI / 2) - center.AngleTo(startPos));
			var ang2cost = Geo.NormalizeAngle(theta - (ptheta + ang2));
			var ang2Total = Math.Abs(ang2) + Math.Abs(ang2cost);

			var pick1 = ang1Total < ang2Total + 0.1;

			var c = ps?.CenterShift ?? (Vector2)tech.Centering.ROffset;
			var d = s.CenterShift;

			// A shift over 500 long and 1.5 times the other overrides the choice by its Y sign
			// beyond ±500. A large previous shift upward picks ang2; a large current shift upward
			// picks ang1.
			if (c.Length > 500 && c.Length > d.Length * 1.5)
			{
				if (c.Y > 500) pick1 = false;
				else if (c.Y < -500) pick1 = true;
			} 
			else if (d.Length > 500 && d.Length > c.Length * 1.5)
			{
				if (d.Y > 500) pick1 = true;
				else if (d.Y < - 500) pick1 = false;
			}

			if (pick1)
			{
				rotAngle1 = ang1;
			}
			else
			{
				// Choosing ang2 negates the distance. An angle of -π is reported as +π.
				centerToCenter = -centerToCenter;
				rotAngle1 = ang2;
			}

			if (rotAngle1.EQ(-Math.PI, 0.001)) rotAngle1 += Math.PI * 2;
		}

		public Vector2 CenterShift{
			get {
				return mCenterShift;
			}
			set {
				if (mCenterShift.EQ(value)) return;

				// ShiftX needs the old shift, so it must run before the field is overwritten.
				Owner.ShiftX(mCenterShift.X - value.X);

				mCenterShift = value;
				mRotorY = Double.NaN;
				Owner.Dirty(FoldSection.ED.RotateCenter);
				Owner.FTech.DoNudge();
			}
		}

		public Vector2 InterCenter{
			get {
				return mInterCenter;
			}
			set {
				if (mInterCenter.EQ(value)) return;
				mInterCenter = value;
				mRotorY = Double.NaN;
				Owner.Dirty(FoldSection.ED.RotateCenter);
			}
		}

		public double Theta{
			get {
				// Angle of the centring X axis mapped through this section's first-op zero pose.
				// For non-rotary work with mixed flipped sections, it is instead the angle between
				// this section's and the reference side's Y axes, negated when the reference
				// centre's Z axis points down.
				return FX.Cached(ref this.mTheta, () =>
				{
					var tech = Owner.FTech;
					var model = tech.Model;
					var plane = model.Baseplane;

					var cent = tech.Centering;

					var zeroPoseSheet = Owner.Ops[0].ZeroPoseSheet;

					var vecX = cent.Center.VecX * zeroPoseSheet[plane].XfmToMC;
					var theta = Math.Atan2(vecX.Y, vecX.X); 

					if (!tech.Rotary)
					{
						if (!tech.UnskippedSections.Select(a => a.IsFlipped).AllSame())
						{
							var refdiry = Vector3.YAxis * tech.MGRefSide.Ops[0].ZeroPoseSheet[plane].XfmToMC.GetInverse();
							var sdiry = Vector3.YAxis * Owner.Ops[0].ZeroPoseSheet[plane].XfmToMC.GetInverse();
							var rtheta = Math.Atan2(refdiry.Y, refdiry.X);
							var stheta = Math.Atan2(sdiry.Y, sdiry.X);
							var refRtp = cent.Center * tech.MGRefSide.Ops[0].ZeroPoseSheet[plane].XfmToMC;
							theta = Geo.NormalizeAngle(stheta - rtheta);
							if (refRtp.VecZ.Z < 0) theta = -theta;
					}
				}
					return theta;
				});
			}
			set {
				mTheta = value;
			}
		}

		public Pline[] BaseOutlineNoHoles => _baseOutlineNoHoles ?? (_baseOutlineNoHoles = GetBaseOutline(true));

		private Pline[] GetBaseOutline(bool noHoles = false)
		{
			bool Include(Pline pline)
			{
				// Leaves out contours with a bound area under 360 and circles with a radius under
				// 15.
				if (pline.Bound.Area < 360) return false;
				if (pline.IsCircle)
				{
					if (pline[0].Radius < 15) return false;
				}

				return true;
			}
			var model = Owner.FTech.Model;
			var plane = model.Baseplane;

			var zeroPoseSheet = Owner.Ops[0].ZeroPoseSheet;
			var nullPoseSheet = new PoseSheet(model,PoseSheet.ETech.Model,true);
			// Contours are translated so the centring origin from a neutral pose becomes (0, 0),
			// then turned about Y by π when flip-flat.
			var org = Owner.FTech.Centering.Center.Org * nullPoseSheet[plane].XfmToMC;

			List<Pline> plines = new List<Pline>();

			var orgThickness = Owner.FTech.Thickness;
			var orgFlipFlat = Owner.FTech.Centering.FlipFlat;

			foreach (var e3P in model.Entities)
			{
				if (e3P is E3Plane p)
				{

					var xfm = zeroPoseSheet[p].XfmToMC;
					var spt = p.CenterPoint*xfm;
					var tVec = (p.ThickVector.Normalized()*xfm);

					// Only planes inside the sheet count: centre within -0.1 to thickness + 0.1,
					// and thickness direction within about 8° of Z.
					if (spt.Z.Between(-0.1, orgThickness + 0.1) &&
					     Math.Abs(tVec.Z) > 0.99)
					{
						var xfm0 = p.Xfm * zeroPoseSheet[p].XfmToMC * Matrix3.Translation(-org.X, -org.Y, 0);
						if (orgFlipFlat)
						{
							xfm0 *= Matrix3.Rotation(EAxis.Y, Math.PI);
						}

						if (noHoles)
						{
							plines.Add(p.Contours[0] * xfm0);
						}
						else
							plines.AddRange(p.Contours.Where(Include).Select(a => a * xfm0));
					}
				}
				else if (e3P is E3Flex e3F)
				{
					var xfm = zeroPoseSheet[e3F].XfmToMC;
					var spt = e3F.Socket.Org * xfm;
					var tVec = (e3F.Socket.VecZ * xfm);
					// Flex regions count only when FlexLie is zero, and all their trims are added
					// without Include or noHoles.
					if (zeroPoseSheet[e3F].FlexLie.IsZero() &&
					    spt.Z.Between(-0.1, orgThickness + 0.1) &&
					     Math.Abs(tVec.Z) > 0.99)
					{
						var xfm0 = e3F.Socket * zeroPoseSheet[e3F].XfmToMC * Matrix3.Translation(-org.X, -org.Y, 0);
						if (orgFlipFlat)
						{
							xfm0 *= Matrix3.Rotation(EAxis.Y, Math.PI);
						}
						plines.AddRange(e3F.Trims.Select(a => a * xfm0));
					}
				}
			}

			return plines.ToArray();
		}

		public Pline[] BaseOutline => _baseOutline ?? (_baseOutline = GetBaseOutline());

		public double GetRotorFraction(Point2 offset, bool dump = false)
		{
			if (!BA.DeveloperMC) dump = false;

			// Fills the outline white on black at one pixel per 4 units and renders it once for
			// reuse.
			if (_figure == null || dump)
			{
				var mesh = new Mesh2(BaseOutline);

				SimpleVM vmod = new SimpleVM(() =>
				{
					Lux.Color = Color32.White;
					Lux.FillMesh(mesh);
				});

				_figbound = new Bound2(BaseOutline);

				Scene scene = new Scene(vmod, _figbound)
				{
					Antialias = true,
					BgrdColor = Color32.Black
				};

				int w = (int) ((_figbound.Width / 4) + 0.5);
				int h = (int) ((_figbound.Height / 4) + 0.5);
				_figure = Lux.RenderToFigure(scene, Geo.P2N(w, h));
			}

			var fc = _figbound.Midpoint;

			var xc = (int) (((offset.X - fc.X) / 4 + _figure.Width / 2));
			// Y is flipped because image rows run downward.
			var yc = (int) (((fc.Y - offset.Y) / 4 + _figure.Height / 2));
			
			int rad = 13;
			// Samples a disc of radius 13 pixels (about 52 units); radSq truncates 13.5² to 182.
			// Pixels whose byte at bits 8–15 exceeds 127 count as material, and the result is the
			// covered share, from 0 to 1.
			int radSq = (int) ((rad+0.5)*(rad+0.5));
			int r = 0;
			int within = 0;

			for (int y = -rad; y <= rad; y++)
			{
				for (int x = -rad; x <= rad; x++)
				{
					if (x * x + y * y <= radSq)
					{
						var b = (_figure.GetPixel((x + xc), (y + yc)) >> 8) & 0xff;

						if (b > 127)
						{
							r++;
						}

						if(dump) _figure.SetPixel(x + xc, y + yc, Color32.Green);
						within++;
					}
				}
			}
			
			// Dumping happens only with BA.DeveloperMC. It paints the disc green, saves the image
			// and drops the figure so the next call renders it again.
			if (dump)
			{
				_figure.Save("c:/etc/" + Owner.Name+ ".png");
				_figure = null;
			}

			return ((double) r / within);
		}
	}
}
