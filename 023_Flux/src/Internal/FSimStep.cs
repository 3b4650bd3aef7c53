/*
 * FoldStep is the base for fold simulation steps, and FHemData is a rounded bundle of hem values.
 * Steps link through Next and Prev. Assigning Prev copies the predecessor's end state, each value
 * read at lie 1, into protected fields. The virtual queries return that state unless a subclass
 * overrides them, so a step starts where the last one stopped. The constructor takes op, section,
 * tech and machine from the stage. Prev has to be set before queries that read mPrev or the copied
 * fields.
 */
using System;
using System.Linq;
using static Flux.FoldUtil7K;

namespace Flux.Internal
{
	class FHemData
	{
		public readonly int GripYIn;
		public readonly int JawZOpen;
		public readonly int BladeZ;
		public readonly int GripZ;
        public readonly float GripDYHem;
		public readonly float JawZHem;
		public readonly DRange JawZHemRange;

        public FHemData(double gripIn, double jawOpen, double gripLift, double gripDYHem, double bladeZ, double jawZHem)
		{
            GripYIn = gripIn.RoundN();
            JawZOpen = jawOpen.RoundN();
            GripZ = gripLift.RoundN();
            GripDYHem = (float)gripDYHem.Round(1);
            // BladeZ is bladeZ plus lift, but never below jawOpen; for example, 10+5 against 20
            // gives 20.
            BladeZ = Math.Max(bladeZ + gripLift, jawOpen).RoundN();
            JawZHem = (float)jawZHem.Round(3);
            // The range runs from 0.5 below to 1.0 above JawZHem.
            JawZHemRange = new DRange(JawZHem - 0.5, JawZHem + 1.0f);
        }
	}



public class FoldStep:IFSimStep, DorlaNiaStep
{
	public enum EMover
	{
		Unknown		= 0,
	    Gripper,
	    Rotor,
	    Auto,
	    Independent
	}

	#region Data

	public	bool				GripperFixed;
	public	bool				GripperTracksHub;

    protected FoldStep			mNext;
    protected readonly FSimStage mStage;
	protected readonly FoldOp	mOp;
    protected FoldStep			mPrev;
    protected EFPhase			mPhase;

	protected Point3			mBladePos;
	protected Point3			mENWPos;
	protected double			mFoldLie;
	protected Point2 []			mBGaugePos;
	protected Point3			mGripperPos;
	protected Point3			mGripperPosEx;
	protected double			mJawPos;
	protected int[]				mJawSplit1;
	protected int[]				mJawSplit2;
	protected (float,float)		mHornPos;
	protected CoordSystem		mHubPosition0;
	protected EMover			mMover;
	protected Point3			mRotor;
	protected double			mPlierJaw;
    private int                 mZBWVisible;

   	protected readonly FoldSection mSect;
	protected readonly FoldMachine mMC;
	protected readonly FoldTech	mTech;

	/// <summary>
	/// Static default horn position, shared by all steps that have no predecessor.
	/// </summary>
	protected static (float,float) sZHorn  = (0,0);
	#endregion

    protected FoldStep( FSimStage stage, EFPhase phase )
    {
        mStage	= stage;
        mPhase	= phase;
		mOp		= stage.Op;
		mMC		= ( mTech = ( mSect	= Op.Section ).FTech ).FMachine;
	}

	public virtual		float		Duration		=> 1;
	public virtual		double	[]	DumpPhases		=> new[] { 1.0 };
	public virtual		string		DumpExtra		=> "";

	public				FoldStep	Next
	{ 
		get			=> mNext;
		set			=> mNext = value; 
	}

	public FSimStage Stage => mStage;

	public FoldOp Op => mOp;

	public Bound3 GetPartBound( double lie )
	{
		// Builds a fold sheet and copies each entry's transform and mesh from the op's pose at
		// this step's fold lie. It then maps the sheet from that pose's own hub frame onto this
		// step's hub at lie. Entries pair by index, so hubSheet needs at least as many entries.
		PoseSheet	partSheet	= new PoseSheet( mTech.Model, PoseSheet.ETech.Fold, false );
		PoseSheet	hubSheet	= Op.GetPoseSheet( FoldLie( lie ) );

		for( int i = 0; i < partSheet.Entries.Count; i++ )
		{
			var xp				= partSheet.Entries[ i ];
			var xh				= hubSheet.Entries[ i ];
			xp.Xfm				= xh.Xfm;
			xp.Mesh				= xh.Mesh;
		}

		CoordSystem	hub0		= mTech.HubAtPose( partSheet );
		CoordSystem	hub1		= HubPosition( lie );

		partSheet.XfmToMC		= Matrix3.Between( hub0, hub1 );

		return partSheet.Bound;
	}

	public virtual		FoldStep	Prev
	{
		get	=> mPrev;
		set
		{
			mPrev			= value;
			mBladePos		= mPrev.BladePos( 1 );
			mGripperPos		= mPrev.GripperPos( 1 );
			mGripperPosEx	= mPrev.GripperPosEx( 1 );
			mENWPos			= mPrev.ENWPos( 1 );
			mJawPos			= mPrev.JawPos( 1 );
			mPrev .JawSplit2( out mJawSplit1, out mJawSplit2 );
			mJawSplit1		= mJawSplit2;
			// Fold progress carries over only within the same op; a new op restarts at 0.
			mFoldLie		= (mPrev.Op == Op) ? mPrev.FoldLie( 1 ) : 0;
			mHornPos		= mPrev.HornPos( 1 );
			mZBWVisible		= mPrev.ZBWVisible( 1 );
			mBGaugePos		= mPrev.BGaugePos( 1 );
			mRotor			= mPrev.Rotor( 1 );
			mPlierJaw		= mPrev.PlierJaw( 1 );
			mHubPosition0	= mPrev.HubPosition( 1 );
		}
	}

	public EFPhase Phase
	{
		get		=> mPhase;
		set		=> mPhase = value;
	}

	public string Describe( double lie )
	{
        // Developer machines show the raw phase name unless the TranslatePhases debug flag is set,
        // and they append lie and type name. Fold phases add the current angle in degrees, rounded
        // to 0.1.
        string result = BA.DeveloperMC && !Debug.GetBool(EDbg.TranslatePhases)
                      ? Phase.ToString()
					  : Phase.XL();

		if( BA.DeveloperMC )
			result += $" {lie.ToS(2)} ({GetType().Name})";

		if( Phase == EFPhase.Fold )
		{
			FoldOp	op	= Op;
			double ang	= ( FoldLie( lie ) * Math.Abs( op.Angle ) ).R2D().Round( 1 );
			result += $" {ang}°";
		}

		return result;
	}


    public virtual Point3 BladePos(double lie = 1) => mBladePos;

	public virtual (float,float) BGJaw							=> (0,0);


	public virtual Point3 ENWPos( double lie )					=> mENWPos;

	public virtual double FoldLie( double lie )					=> mFoldLie;

	public virtual Point2 [] BGaugePos( double lie )			=> mBGaugePos;

	public virtual Point2 [] FGaugePos( double lie )			=> null;

	public virtual Point3 GripperPos( double lie = 1 )				=> mGripperPos;

	public virtual Point3 GripperPosEx( double lie )
    {
        // While gripper-held, the gripper follows the hub's translation since the step began;
        // rotor-held or non-holding steps keep it fixed.
        return Holding && !Op.HoldWithRotor 
            ? mGripperPosEx + (HubPosition(lie).Org - mHubPosition0.Org)
            : mGripperPosEx;
    }


	public virtual double JawPos( double lie = 1 )					=> mJawPos;

	public virtual void JawSplit2( out int [] split1, out int [] split2 )
	{
		if( Op.NewCore )				 split1 = split2 = Op.JawComposition;
		else						{ split1 = mJawSplit1; split2 = mJawSplit2; }
	}

	public virtual (float,float) HornPos( double lie )			=> mHornPos;

	public virtual CoordSystem HubPosition( double lie = 1 )		=> mHubPosition0;

	public virtual	EMover	Mover							=> mMover;

	public virtual	bool	Holding							=> true;

    public virtual	Matrix3 PartShift(double lie)
    {
	    Point3 grip	= GripperPos(lie);
		Vector3	dl = grip - Op.GripperPos;
						// Only upward Z offsets count and X is dropped; a grip delta of (3,5,-2)
						// gives the translation (0,5,0).
						dl.Z = Math.Max( dl.Z, 0 );

		return Matrix3.Translation( 0, dl.Y,dl.Z );
	}

	public Matrix3 PartShiftEx( double lie = 1 )				{ return Matrix3.Between( Op.HubAt1, HubPosition(lie) ); }


	public virtual Point3		Rotor( double lie = 1 )
	{
		if( Op.HoldWithRotor )
		{
			CoordSystem hub	= HubPosition( lie );
			// Rotor-held ops put the rotor at hub Y plus the section's centre shift, at sheet
			// thickness in Z.
			return	new Point3( 0, hub.Org.Y + Op.Section.CenterShift.Y, mTech.Thickness );
		}

		return mRotor;
	}


	public virtual double		PlierJaw( double lie )			=> mPlierJaw;


    public virtual int			ZBWVisible(double lie)          => mZBWVisible;

    public virtual double       Z3AxisPos( double lie )         => double.NaN;


    public virtual bool         ACBVisible                      => false; 
    public EXferFn              XferFn                          => EXferFn.Linear;


   	protected CoordSystem		HubPrevToThisShift( double yShift, double lie )
	{
		// Interpolates the origin from the previous step's final hub to HubAt1 shifted by yShift
		// in Y, keeping HubAt1's axes.
		return Op.HubAt1.WithOrg( lie.Along( mPrev.HubPosition( 1 ).Org, (Op.HubAt1+Geo.V3( 0, yShift, 0 )).Org ) );
	}

	protected	(int,double)	SubPhase( double fLie, int nPhases )
	{
		// The 1e-06 keeps lie 1 in the last sub-phase. For example, 0.5 with 4 phases gives index
		// 1 and a fraction just under 1.
		double	pLie	= fLie * nPhases - 1e-06;
		int		idx		= (int)pLie;
		return	( idx, pLie-idx );
	}
}
}
