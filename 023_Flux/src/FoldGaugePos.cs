using Flux.Internal;

namespace Flux;

public partial class FoldGaugePos
{
	/// <summary>
	/// Every field but Stage is fixed at construction; use WithPos to get a copy at new gauge
	/// points rather than changing these.
	/// </summary>
	public readonly FSimStage Stage;
	public readonly double    Theta;
	public readonly bool      Front;
	public readonly Point3    Left;
	public readonly Point3    Right;
	public readonly EKind     Kind;
	public readonly float     Retract;
	public readonly float     Slack;

	Point3 _gripperAtGauging  = Point3.Nil;

	CoordSystem _hubAtGauging = CoordSystem.Nil,
				_hubAtInsert;

	double  _bg0y,
			_bg1y;

	Point3 _ncLeft	= Point3.Nil,
		   _ncRight;

//	-----	Constructors.
	[Used]		FoldGaugePos()	{ }
	public		FoldGaugePos( FSimStage stage, double theta, bool front, Point3 left, Point3 right, EKind kind, float retract, float slack )
	{
		Stage   = stage;
		Theta   = theta;
		Front   = front;
		Left    = left;
		Right   = right;
		Kind    = kind;
		Retract = retract;
		Slack   = slack;
	}
	/// <summary>
	/// Load-stage gauging is always front gauging at Z 0 with no retract, and takes its slack from
	/// the tech's default operation settings.
	/// </summary>
	public		FoldGaugePos( FLoadStage load, double theta, Point2 left, Point2 right, bool notch ) : this(load, theta, true, Geo.P3(left.X, left.Y, 0), Geo.P3(right.X, right.Y, 0), notch ? EKind.Notch : EKind.Corner, 0, load.Tech.Settings.OpDefault.FGXSlack ) { }
	public		FoldGaugePos WithPos( Point3 left, Point3 right )		 => new(Stage,Theta,Front,left,right,Kind,Retract,Slack);

	/// <summary>
	/// Clears the gripper, hub and NC caches so they are recomputed on next read; _hubAtInsert and
	/// the gauge offsets follow _hubAtGauging, since ComputeHubs rebuilds them all together.
	/// </summary>
	public		void	Reset()
	{
		_gripperAtGauging	= _ncLeft = Point3.Nil;
		_hubAtGauging		= CoordSystem.Nil;
	}

	public Point3 GripperAtGauging => FX.Cached(ref _gripperAtGauging, ComputeGripper);

	Point3 ComputeGripper()
	{
		FoldTech    tech = Stage.Tech;
		FoldSection sect = Stage is FoldOp op ? op.Section : tech.FirstSide;
		double      y;
		double      z = 0;

		if( Front )
		{
			var     cent = tech.Centering;
			var	mach = (FoldMachine7K)tech.FMachine;
			var     load = tech.Loading;

			//	Rear pliers gauging position for front fold
			if( cent.UseRearPliers )
			{
				// Stop against tail of pliers, back at ruler.
				y = HubAtGauging.Org.Y + load.RearPlierEdge + mach.RearPliersPosY
					+ sect.SuctionGripperFrontEnd;
			}

			else if( cent.SkipInitialRotate )
			{
				y = HubAtGauging.Org.Y + FoldUtil7K.GripperYRelativeToHub(sect);
			}

			//	Rotate-Offset.
			else
			{
				// Position part so its YMax is 25mm from back of gripper.
				y = HubAtGauging.Org.Y + cent.GaugingOutline.Bound.YMax - 25;
			}
		}
		
		else
		{
			// Back gauging: the gripper sits at the section's standard offset from the gauging
			// hub.
			y  = HubAtGauging.Org.Y + FoldUtil7K.GripperYRelativeToHub(sect);

			if( sect.GripType.NonStd() )
			{
				y -= sect.GripRetractBeforeLift;
			}

			// Holding with the rotor caps the gripper at Y -200 at most and drops it to Z -10.
			if( sect.Ops[0].HoldWithRotor )
			{
				y = Math.Min(y, -200);
				z = -10;
			}
		}

		return new Point3(0,y,z);
	}

	// These are computed together
	public CoordSystem	HubAtGauging
	{
		get
		{
			ComputeHubs();
			return _hubAtGauging;
		}
	}

	public CoordSystem	HubAtInsert
	{
		get
		{
			ComputeHubs();
			return _hubAtInsert;
		}
	}

	/// <summary>
	/// _hubAtGauging being Nil is the only recompute trigger, so _hubAtInsert, _bg0y and _bg1y are
	/// valid only after this has run.
	/// </summary>
	void	ComputeHubs()
	{
		if( !_hubAtGauging.IsNil )
			return;

		FoldTech tech = Stage.Tech;
		FoldMachine     mach = Stage.Tech.FMachine;
		FPartCentering  cent = Stage.Tech.Centering;

		double  top = tech.Ops[0].HubAt0.Org.Z;
		CoordSystem xfm;

		// For front gauging, the part becomes independent of the hub for the remainder of the cycle
		if( Front )
		{
				// Front gauging rotates by Theta about Z and sets the origin from the centering
				// offset and the hub Y for centering, at the first op's hub height.
				xfm = CoordSystem.World * Matrix3.ZRotation(Theta);
				xfm = xfm.WithOrg(new Point3(-cent.ROffset.X,FoldUtil7K.HubYForCentering(tech), top));

			_hubAtInsert = _hubAtGauging = xfm;
			_bg0y = _bg1y = 0;
			return;
		}

		// Back gauging
		double  ymax,
				ymin;

		if( Stage is FLoadStage  )
		{
			var	bound = cent.GaugingOutline.Bound;

			// For loading, the outline is placed with its top edge at Y 0, so its bottom is at
			// minus its height.
			ymax = 0;
			ymin = -bound.Height;
			
			xfm = CoordSystem.World * Matrix3.ZRotation(Theta);
			xfm = xfm + new Vector3(0,-bound.YMax,top);
		}

		else
		{
			FoldOp		op = (FoldOp)Stage;

			var			fb = op.FlatBoundNearMC;
			
			(ymax, ymin) = (fb.YMax, fb.YMin);

			xfm = op.HubAt0;
			// Radius bends shift the hub by the flat width in Y.
			if( op.IsRadiusBend )
				xfm += Geo.V3(0, op.FlatWidth,0);
		}

		var bgd = mach.BGData;
		double	gap = tech.StdAirGap + mach.BGBladeDist;		// Always std air gap, since we only use this for one gauge

		// Part gets measured with blades on fingers, or just after first bump up.
		_bg0y = ymax - Left .Y + (IsCorner ? -mach.BGNotchDepthY : bgd.YNotch) - gap + 0.4;
		_bg1y = ymax - Right.Y + (IsCorner ? -mach.BGNotchDepthY : bgd.YNotch) - gap + 0.4;

		// Clamp low
		double fudge = 0;
		// If either gauge would be below 0, both move up by the same amount so their difference is
		// kept; that shift is carried into the hub as fudge. With gauges at -3 and 5, both gain 3
		// to give 0 and 8.
		double adj = 0 - Math.Min(_bg0y, _bg1y);
		if( adj > 0 )
		{
			_bg0y += adj;
			_bg1y += adj;
			fudge += adj;
		}

		// Clamp high
		adj = mach.BGMaxOffsetY - Math.Max(_bg0y, _bg1y);
		if( adj < 0 )
		{
			_bg0y += adj;
			_bg1y += adj;
			fudge += adj;
		}

		_hubAtGauging	= xfm + new Vector3(0,fudge,0);
		ymin		   += fudge;

		// Effectively maximum upper jaw upturn in fudging case
		double	maxUp = Math.Min(mach.TableFrontY - ymin, -50);

		_hubAtInsert	= _hubAtGauging + new Vector3(0,maxUp,0);
	}

	public bool	IsCorner=> Kind == EKind.Corner;
	public bool	IsFinger=> Kind == EKind.Finger;
	public bool	IsNotch	=> Kind == EKind.Notch;

	public (double,double)	BGSimY
	{
		get
		{
			ComputeHubs();
			return (_bg0y, _bg1y);
		}
	}

	/// <summary>
	/// Computes both NC points once, using Nil in _ncLeft as the unset marker.
	/// </summary>
	public (Point3, Point3)	NCPos	=> _ncLeft.IsNil ? ((_ncLeft,_ncRight) = ComputeNCPos(), (_ncLeft,_ncRight)).Item2 : (_ncLeft,_ncRight);

	/// <summary>
	/// The gauge points as the NC takes them: finger gauges get the machine's finger shift (Y moves,
	/// and the two fingers spread apart in X by the same amount), as FoldSection.BGPosNC does.
	/// </summary>
	(Point3, Point3) ComputeNCPos()
	{
		Point3 left = Left, right = Right;
		if( IsFinger && Stage.Tech.FMachine.FingerBG is { } finger )
		{
			left.Y  += finger.NCYShift;
			right.Y += finger.NCYShift;
			left.X  -= finger.NCXShift;
			right.X += finger.NCXShift;
		}
		return (left, right);
	}

	public enum EKind
	{
		Corner,		// Notcher moves back to corner inset
		Notch,		// Notcher moves back to notch
		Finger,
		SideEdge,
		Missing = 99,
		// Other names of the kinds above
		Default = Corner, BGFingerB = Finger,
	}
}
