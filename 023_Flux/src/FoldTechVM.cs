/*
 * View model of the fold simulation. Children (mechanism, the transformed part group, the ACB
 * laser line and, in debug, the crash model) are built on the first GetChildVM call, which must
 * come before Update since Update uses them. Update runs on scene changes and Modified: it reads
 * the current sim frame, switches the watched stage and section, picks a pose sheet for the fold
 * lie, poses the mechanism, moves the part from the red to the blue coordinate system, paints
 * collisions and refreshes visibility and the laser.
 */
using Flux.Internal;

namespace Flux
{
	public class FoldTechVM : VModel, IModifySink
	{
		FACBLaserVM		mACBLaserVM;
		FoldSection		mSection;
		FSimStage		mStage;						// Don't touch this directly, use the property
		FoldTech		mTech;

		List<VModel>	mChildren;
		XfmVModel		mPartSim;
		Entity3VM[]		mEntVMs;
		PoseSheet		mPoseSheet;

		double			mFoldLie = double.NaN;

		Matrix3			mPartXfm = Matrix3.Identity;

//	-----	Construction.
	public				FoldTechVM( FoldTech ft ) : base(ft) { mTech = ft; }

	/// <summary>
	/// Returns null for indices past the child list rather than throwing.
	/// </summary>
	public override VModel	GetChildVM( int n )
	{
		if( mChildren == null )
			GatherChildren();

		if( n >= mChildren.Count )
			return null;

		return mChildren[n];
	}

	protected override void OnShow()
	{
		Hub.Watch(this, mTech.RepaintFlag);
		mTech.SimMechanism.Active = true;

		Scene.PWatch(OnPropChanged);
	}

	protected override void OnHide()
	{
		Hub.Unwatch(this);
		SimStage = null;

		mTech.SimMechanism.Active = false;
		Scene.PUnwatch(OnPropChanged);
	}

	protected override void OnPropChanged( object obj, EProp prop )
	{
		base.OnPropChanged(obj,prop);

		switch( prop )
		{
			case EProp.Scene:
				Update();
				break;

			case EProp.Quat:
				var	mat	= Matrix3.Rotation(Scene.Viewpoint.Quaternion);
				var	vec = Vector3.XAxis * mat;

				// The C-frame shows only when the view maps the X axis to a vector with near-zero
				// X and Y, and the upper jaw only when the Z axis does not map to Z equal to 1;
				// both stay hidden for skipped ops.
				mTech.SimMechanism.CFrameVisible = !mTech.SimFrame.IsSkippedOp
												&& vec.X.IsZero(0.001) && vec.Y.IsZero(0.001);

				vec = Vector3.ZAxis * mat;
				mTech.SimMechanism.UpperJawVisible = !mTech.SimFrame.IsSkippedOp
												&& !vec.Z.EQ(1);
				break;

			case EProp.Stage:
			case EProp.Tech:
				// NaN clears the stored lie, so the next Update reapplies the pose sheet even for
				// an unchanged value.
				mFoldLie = double.NaN;
				break;
		}
	}

	public void	Modified( object obj )
	{
		Update();
	}

	void	GatherChildren()
	{
		mPoseSheet	= new PoseSheet(mTech.Model, PoseSheet.ETech.Fold, false);

		mEntVMs		= mPoseSheet.Entries.Select(Entity3VM.Make).ToArray();

		var	gVM		= new GroupVModel("Model+Ops", mEntVMs);

		mPartSim	= new XfmVModel("PartSim", Matrix3.Identity, gVM);
		mACBLaserVM = new FACBLaserVM(mTech);

		mChildren	= new List<VModel>
		{
			MechanismVM.Make(mTech.SimMechanism),
			mPartSim,
			mACBLaserVM,
		};

		if( Debug.ShowBendCrash )
		{
			mChildren.Add(new ModelVM(mTech.Crasher.RenderDebugModel(), false));
		}

		Update();
	}

	void	Update()
	{
		FSimFrame	frame = mTech.SimFrame;
		FoldStep	step = frame.Step;

		// SimStage must be set first: its setter clears mFoldLie, and FoldLie reads the op from
		// mStage.
		SimStage = frame.Stage;
		FoldLie  = step.FoldLie(frame.Lie);

		mTech.SimMechanism.SetPose(step, frame.Lie);

		// Move the part transform
		CoordSystem	red = mTech.Center * mPoseSheet[(E3Thick)mTech.Model.Baseplane].Xfm;
		CoordSystem	blue = step.HubPosition(frame.Lie);

		// Matrix between the model's red center frame and the hub position at the current lie.
		PartXfm = Matrix3.Between(red,blue);
		if( !mTech.Thumbnailing )
		{
			// Collision painting is skipped while thumbnailing.
			mStage.SetCollisionColors(step.Phase, frame.Lie);
		}

		OnPropChanged(null,EProp.Quat);
		mACBLaserVM.Update();

		if( Debug.ShowBendCrash )
		{
			mTech.Crasher.RenderDebugModel();
		}
	}

	double		FoldLie {
		set {
			if( value.EQ(mFoldLie) )
				return;
			mFoldLie = value;
			FoldOp	stage = mStage.Op;
			// Lies equal to 0 or 1 reuse the op's stored zero and one pose sheets; other values
			// build a new sheet.
			if( value.EQ(0) )
				PoseSheet = stage.ZeroPoseSheet;
			else if( value.EQ(1) )
				PoseSheet = stage.OnePoseSheet;
			else
				PoseSheet = mStage.Tech.CreatePoseSheet(stage.SeqNo, value);
		}
	}

	Matrix3		PartXfm {
		set {
			if( mPartXfm != value )
			{
				mPartSim.Xfm = mPartXfm = value;
			}
		}
	}

	PoseSheet	PoseSheet {
		set {
			// mPoseSheet itself is kept and only its entries' Xfm and Mesh are overwritten, which
			// requires both sheets to list entries in the same order.
			for( int i=0; i<value.Entries.Count; i++ )
			{
				mPoseSheet.Entries[i].Xfm  = value.Entries[i].Xfm;
				mPoseSheet.Entries[i].Mesh = value.Entries[i].Mesh;
			}
		}
	}

	FoldSection		Section {
		set {
			if( mSection == value )
				return;

			if( mSection != null )
				mSection.PUnwatch(OnPropChanged);
			if( (mSection = value) != null )
				value.PWatch(OnPropChanged);
		}
	}

	/// <summary>
	/// Swapping the stage moves the property watch to the new stage and its op's section; null, as
	/// set in OnHide, drops both watches.
	/// </summary>
	FSimStage		SimStage {
		set {
			if( mStage == value )
				return;

			if( mStage != null )
				mStage.PUnwatch(OnPropChanged);

			Section = null;

			if( (mStage = value) != null )
			{
				value.PWatch(OnPropChanged);
				Section = mStage.Op.Section;
			}

			mFoldLie = double.NaN;
		}
	}
	}
}
