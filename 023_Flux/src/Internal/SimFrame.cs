/*
 * Wraps a mechanism with its fold tech, and optionally a simulation frame, so machine parts can be
 * selected. Selection state passes straight through to the mechanism. Subclasses add only a gauge
 * side and number or an ENW flag. The setup and jaw-split proxies instead pair a fold op with an
 * arbitrary back object and do not derive from FoldMCProxy.
 */
namespace Flux.Internal
{
public class FoldMCProxy
{
	public		FSimFrame		SimFrame		{ get; set; }
	/// <summary>
	/// Without a mechanism, reading gives false and setting is ignored.
	/// </summary>
	public		bool			IsSelected		{ get => mMech?.IsSelected ?? false;
												  set { if( mMech != null ) mMech.IsSelected = value; } }

	public FoldMCProxy( Mechanism mech, FoldTech tech )
	{
		mMech = mech;
		mTech = tech;
	}

	public FoldMCProxy( Mechanism mech, FoldTech tech, FSimFrame frame ) : this( mech, tech )
	{
		SimFrame = frame;
	}

	public		Mechanism			Mech		=> mMech;
    public		FoldTech			Tech		=> mTech;

	Mechanism	mMech;
	FoldTech	mTech;
}


[NoGang]
class FoldBGSelectProxy : FoldMCProxy
{
    /// <summary>
    /// Gauge number and side are fixed at construction, with or without a frame.
    /// </summary>
    public readonly int 			NBG;
    public readonly bool			Front;

	public FoldBGSelectProxy( Mechanism mech, FoldTech tech, bool front, int nBG ) : base( mech, tech )
	{
		NBG		= nBG;
		Front	= front;
	}

	public FoldBGSelectProxy( Mechanism mech, FoldTech tech, bool front, int nBG, FSimFrame frame ) : base( mech, tech, frame )
	{
		NBG		= nBG;
		Front	= front;
	}
}



[NoGang]
class FoldGripperSelectProxy : FoldMCProxy
{
	public FoldGripperSelectProxy( Mechanism mech, FoldTech tech ) : base( mech, tech )
	{
	}
}


[NoGang]
public class UpperJawSelectProxy : FoldMCProxy
{
	/// <summary>
	/// Plain public flag; nothing here reads or sets it.
	/// </summary>
	public	bool ENW;

	public UpperJawSelectProxy( Mechanism mech, FoldTech tech ) : base( mech, tech )
	{
	}

	public UpperJawSelectProxy( Mechanism mech, FoldTech tech, FSimFrame frame ) : base( mech, tech,frame)
	{
	}
}


[NoGang]
class FoldSetupProxy
{
	public	readonly FoldOp		Op;
	/// <summary>
	/// BackObj is typed object, so any value, including null, is accepted unchanged.
	/// </summary>
	public	readonly object		BackObj;

	public FoldSetupProxy( FoldOp op, object obj )
	{
		Op		= op;
		BackObj	= obj;
	}
}


[NoGang]
class FoldBladeSelectProxy : FoldMCProxy
{
	public FoldBladeSelectProxy( Mechanism mech, FoldTech tech ) : base( mech, tech )
	{
	}


	public FoldBladeSelectProxy( Mechanism mech, FoldTech tech, FSimFrame frame ) : base( mech, tech, frame )
	{
	}
}


[NoGang]
class FoldRotorSelectProxy : FoldMCProxy
{
	public FoldRotorSelectProxy( Mechanism mech, FoldTech tech ) : base( mech, tech )
	{
	}
}


[NoGang]
public class FoldJawSplitProxy
{
	public	readonly FoldOp		Op;
	/// <summary>
	/// Held as object, the same as in FoldSetupProxy; the op and the object are stored as given,
	/// without checks.
	/// </summary>
	public	readonly object		BackObj;

	public FoldJawSplitProxy( FoldOp op, object obj )
	{
		Op		= op;
		BackObj	= obj;
	}
}
}
