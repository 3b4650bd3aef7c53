/*
 * Base for simulated fold stages, built on two bit sets: mStat holds computed status flags and
 * mValid marks which of them have been computed, so crash and rotor-slip checks run once and stay
 * cached until their valid bits are cleared. State is RawState minus the flags that MaskErrors
 * suppressed. Steps builds the step lists of every stage of the tech on demand and chains them
 * into one Prev/Next sequence. The crash helpers test sampled frames through the tech's shared
 * crasher and crash state, and OnClick uses them to move the sim to a crashing frame.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Flux.Internal;

namespace Flux;

public abstract class FSimStage : DorlaNiaStage, INotifyPropChanged
{
	public ImmutableArray<DorlaNiaStep> ISteps => Steps.Cast<DorlaNiaStep>().ToImmutableArray();

	// DorlaNiaStage defaults (moved here from the interface)
	public string LeftIcon => "";

	protected readonly FoldTech						mTech;
	public EFStatus                      			mSuppressed;
	protected readonly List<Internal.FoldStep>		_steps = new();
	protected ImmutableArray<DorlaNiaStep>              _isteps;

	static Dictionary<EFPhase,EFStatus>				sTestsByPhase;

	protected EFStatus	mStat,		// Unmasked status of each stage
						mValid;		// Which flags in the above are currently valid

	PropChangedHandler	mPCHandler;

//	-----	Construction.
	[Used]				protected FSimStage() { }
	protected			FSimStage( FoldTech tech )	{ mTech = tech; }

	/// <summary>
	/// Counts the set bits of State that fall inside a fixed mask; a skipped op always reports
	/// zero.
	/// </summary>
	public int		ErrorCount
	{
		get
		{
			if( this is FoldOp op && op.IsSkipped )
				return 0;

			var	state = (ulong)State & 0x0911_ABEE_9EFF_30FFul;

			return state.BitCount();
		}
	}

	public FoldTech	Tech	=> mTech;

	public abstract void ComputeSteps();

	public abstract string		Name		{ get; }
	public abstract string		NavTag		{ get; }

	public abstract EFStatus	RawState	{ get; }	// OR of all sim frames for this stage

	/// <summary>
	/// When this stage's list is stale or empty, recomputes every stale or empty stage of the tech,
	/// then links all stages' steps, in stage order, into one Prev/Next chain across stage
	/// boundaries; the chain is only rebuilt on this path.
	/// </summary>
	public IList<Internal.FoldStep>	Steps	{ get {
		if( !IsValid(EFStatus.StepList) || _steps.Count == 0 )
		{
			foreach( var tage in mTech.Stages )
			{
				if( !tage.IsValid(EFStatus.StepList) || tage._steps.Count == 0 )
				{
					tage._steps.Clear();
					tage._isteps = default;

					tage.mValid |= EFStatus.StepList;
					tage.ComputeSteps();
				}
			}
			var tmp = mTech.Stages.SelectMany( a => a._steps ).ToList();
			// Make the doubly-linked list
			for( int i=1; i<tmp.Count; i++ )
			{
				tmp[i].Prev = tmp[i-1];
				tmp[i-1].Next = tmp[i];
			}
		}

		return _steps;
	} }

	public abstract FoldOp		Op			{ get; }
	public abstract DorlaNiaCell[]	Cells		{ get; }

	/// <summary>
	/// First step with the given phase, or null if the stage has none.
	/// </summary>
	public Internal.FoldStep	this[EFPhase phase]		=> Steps.FirstOrDefault(a => a.Phase==phase);

	/// <summary>
	/// Computed on first read and cached in mStat until the RotorCrash bit in mValid is cleared.
	/// </summary>
	public bool		ErrRotorCrash	{ get{
		if( !IsValid(EFStatus.RotorCrash) )
			Set(EFStatus.RotorCrash, CheckRotorCrash().Item1);
		return Get(EFStatus.RotorCrash);
	}}
	public bool		ErrRFrameCrash	{ get{
		// A crash found by either the sampled rotation sweep or the gripper-out test counts as an
		// RFrame crash.
		if( !IsValid(EFStatus.RFrameCrash) )
		   Set(EFStatus.RFrameCrash, CheckRFrameCrash().Item1||CheckRFrameCrashNonRotate().Item1);
		return Get(EFStatus.RFrameCrash);
	}}

	public EFStatus	State		=> RawState & ~mSuppressed;		// What to present to the viewer
	public EFStatus	Suppressed	=> mSuppressed;					// What's suppressed
	public EFStatus	Valid		=> mValid;						// What's been computed

	// This flings a stage back and forth into ignoring or reporting errors.
	// When masking, computes which errors would have kicked in,
	// then makes those errors always go away.
	public void	MaskErrors( bool mask )
	{
		// Each round adds whatever errors are still visible in State to the suppressed set; the
		// loop ends when a round finds none, or after ten rounds, so errors that only show once
		// others are hidden get masked too.
		if( mask )
		{
			mSuppressed = EFStatus.OK;
			for( int i=0; i<10; i++ )
			{
				var		errs = State & EFStatus.AllErrors;

				if( errs==0 )
					break;
				mSuppressed |= errs;
			}
		}
		else
		{
			mSuppressed = EFStatus.OK;
		}
	}

	public void	UpdateCrashes( EFStatus crash, EFStatus mask )
	{
		// Only the bits in mask are replaced: with mask RotorCrash|RFrameCrash and crash
		// RotorCrash, RotorCrash is set, RFrameCrash is cleared, and both become valid.
		mStat &= ~mask;
		mStat |= crash & mask;
		mValid |= mask;
	}

	// Hub tree
	public object		Section		=> SectionColor;

	public void			OnClick()	=> BHub.Selection = this;
	public virtual string RightIcon	=> "";
	public void			OnClick( ESRow row )
	{
		// Rows other than part handling, and any FoldOp, just select the stage; otherwise the sim
		// jumps to the first rotor crash, else the first non-rotating RFrame crash, else a frame
		// built from this stage, and the rotor proxy is selected.
		if( row != ESRow.PartHandling || this is FoldOp )
		{
			OnClick();
			return;
		}

		bool crashes = false;
		FSimFrame frame;
		(crashes, frame) = CheckRotorCrash();

		if( !crashes )
			(crashes, frame) = CheckRFrameCrashNonRotate();

		if( crashes )
		{
			mTech.SimFrame = frame;
		}
		else
		{
			mTech.SimFrame  = new FSimFrame(this);
		}
		BHub.Selection = new FoldRotorSelectProxy( null, mTech );
	}
	public object					Tooltip	=> Hub.MakeTooltip(this as object);

	protected virtual Color32 SectionColor => BA.Clr(0xE0DF995A);

//	-----	Actions
	public virtual	void	SetCollisionColors( EFPhase phase, double lie )
	{
		NFoldCrash      crasher = mTech.Crasher;
		FCrashState     state = mTech.CrashState;

		// The phase-to-tests table is static, so it is read once and shared by every stage; each
		// line is a phase name followed by test names parsed with a Crash suffix, so tokens Rotor
		// RFrame give RotorCrash|RFrameCrash, and an unknown name makes Enum.Parse throw.
		if( sTestsByPhase == null )
		{
			sTestsByPhase = new();

			foreach( var line in BA.OpenRead("wad:core/fold/testsbyphase.txt").ReadAllLines() )
			{
				var		toks = line.Trim().Split(new[]{' ','\t'},StringSplitOptions.RemoveEmptyEntries);
				var		linePhase = Enum.Parse<EFPhase>(toks[0]);
				var		crash = EFStatus.OK;
				for( int i=1; i<toks.Length; i++ )
				{
					crash |= Enum.Parse<EFStatus>(toks[i]+"Crash");
				}
				sTestsByPhase[linePhase] = crash;
			}
		}

		if( sTestsByPhase.TryGetValue(phase, out var crashTests) )
		{
			crasher.TestFrame(mTech.SimFrame, state, crashTests, true);
		}
		else
		{
			// Resetting here keeps earlier test results from being painted for a phase with no
			// known tests.
			state.Reset();
			Debug.WarnOnce($"FSimStage.SetCollisionColors: Don't know the tests for EFPhase.{phase}");
		}

		state.PaintRed();
	}

	protected (bool, FSimFrame) CheckRotorCrash()
	{
		// Only the first FSRotateEx step is examined; the tech's shared crash state is reset, then
		// each crash lie is tested until one hits the rotor.
		if( Steps.OfType<FSRotateEx>().FirstOrDefault() is FSRotateEx rotEx )
		{
			var		crasher = mTech.Crasher;
			var		state = mTech.CrashState;
			state.Reset();

			foreach( float crashLie in rotEx.CrashLies )
			{
				var frame = new FSimFrame(rotEx, crashLie);
				crasher.TestFrame(frame, state, EFStatus.RotorCrash);

				if( state.Rotor )
					return (true, frame);
			}
		}

		return (false, default);
	}

	protected (bool, FSimFrame) CheckRFrameCrash()
	{
		if( Steps.OfType<FSRotateEx>().FirstOrDefault() is FSRotateEx rotEx )
		{
			var		  crasher = mTech.Crasher;
			var		state = mTech.CrashState;
			state.Reset();

			foreach( var rotRange in rotEx.RotateLies )
			{
				// Each rotate range is sampled at fractions 0.05 to 0.95 in steps of 0.05 passed
				// to Along, so the range ends themselves are not tested.
				for( int i=1; i<20; i++ )
				{
					var frame = new FSimFrame(rotEx, (i/20.0).Along(rotRange.Min, rotRange.Max));
					crasher.TestFrame(frame, state, EFStatus.RFrameCrash);
					if( state.RFrame )
						return (true, frame);
				}
			}
		}
		return (false, default);
	}

	protected (bool, FSimFrame) CheckRFrameCrashNonRotate()
	{
		// Needs a GripperOut step: the whole stage is tested, and the returned lie places the
		// reported frame on that step.
		if( Steps.FirstOrDefault( a => a.Phase == EFPhase.GripperOut ) is Internal.FoldStep gotOut )
		{
			var (status, stat, lie) = mTech.Crasher.TestStageImp(this, EFStatus.RFrameCrash, true);

			return ((status & EFStatus.RFrameCrash) != 0, new FSimFrame(gotOut,lie));
		}
		return (false, default);
	}

	protected void	UpdateRotorSlip( FoldRotatePlan plan )
	{
		if( !IsValid(EFStatus.RotorSlip) )
		{
			// Both flags are cleared and marked valid first, then set from the rotor fraction: 0.5
			// gives RotorSlip, 0.7 RotorWeak, 0.85 neither.
			Set(EFStatus.RotorWeak|EFStatus.RotorSlip, false);
			double	r = plan.RotorFraction;
			if( r < 0.6)
			{
				Set(EFStatus.RotorSlip, true);
			}
			else if( r < 0.8 )
			{
				Set(EFStatus.RotorWeak, true);
			}
		}
	}

	protected EFStatus	GetRotationStatus( FoldRotatePlan plan )
	{
		EFStatus	status = EFStatus.OK;

		// Triple is checked first, so this method never reports both rotation-count flags.
		if( plan.Triple )
			status |= EFStatus.Use3Rotations;
		else if( plan.Double )
			status |= EFStatus.Use2Rotations;

		// Reading these properties runs the crash sampling if its result is not yet cached.
		if( ErrRotorCrash )
			status |= EFStatus.RotorCrash;

		if( ErrRFrameCrash )
			status |= EFStatus.RFrameCrash;

		UpdateRotorSlip(plan);
		if( Get(EFStatus.RotorSlip) )
			status |= EFStatus.RotorSlip;
		if( Get(EFStatus.RotorWeak) )
			status |= EFStatus.RotorWeak;
		if( plan.Overflow )
			status |= EFStatus.RotateOverflow;

		return status;
	}

	protected EFStatus	GetNonRotationStatus( FoldRotatePlan plan )
	{
		EFStatus	status = EFStatus.OK;

		if( ErrRFrameCrash )
			status |= EFStatus.RFrameCrash;

		return status;
	}

	public bool		CrashTest( EFStatus tests )
	{
		mTech.Crasher.TestStage(this, tests);
		// True if any requested bit is set in mStat after the crasher has run.
		return (mStat & tests) != 0;
	}

	protected bool	Get( EFStatus flag )					=> (mStat & flag) != 0;
	protected void	Set( EFStatus flag, bool value )
	{
		// A flag becomes valid whether it is being set or cleared.
		mValid |= flag;
		if( value )
			mStat |= flag;
		else
			mStat &= ~flag;
	}

	/// <summary>
	/// True only when every bit of flag has been computed.
	/// </summary>
	protected bool	IsValid( EFStatus flag )				=> (mValid & flag) == flag;

//	-----	INotifyPropChanged
	public void	PWatch( PropChangedHandler handler, [CallerFilePath] string file="", [CallerLineNumber] int line=0 )
	{
		BA.PWatch(ref mPCHandler, handler, file, line);
	}
	public void	PUnwatch( PropChangedHandler handler )
	{
		BA.PUnwatch(ref mPCHandler, handler);
	}
	public void PFire(EProp prop) => mPCHandler.Fire(this,prop);
}
