using System.Collections.Immutable;

namespace Flux;

/// <summary>
/// Defines a specialized <see cref="BStepComputer"/> for computing 
/// the execution and motion steps of a bending operation.
/// </summary>
internal class BendOpStepComputer : BStepComputer
{
	/// <summary>
	/// The set of <see cref="BWaypoint"/> defined for this step computer.
	/// </summary>
	private Dictionary<EBPhase, BWaypoint> mWaypoints;

	/// <summary>
	/// The initial robot pose for this step computer.
	/// </summary>
	private BRobotPose RPZero;

	/// <summary>
	/// The final robot pose for this step computer.
	/// </summary>
	private BRobotPose RPOne;

	/// <summary>
	/// The robot pose for this step computer that represents
	/// the finished position of the bend, including any addition
	/// needed to account for springback.
	/// </summary>
	private BRobotPose RPOverBend;

	/// <summary>
	/// The <see cref="BCellTech"/> cell in which the bending operation runs.
	/// </summary>
	private readonly BCellTech mCell;

	/// <summary>
	/// The <see cref="!:Owner"/> <see cref="BendOp"/> whose steps
	/// this computer will create.
	/// </summary>
	private readonly BendOp mOp;

	/// <summary>
	/// The <see cref="BRouting"/> for the <see cref="!:Owner"/> <see cref="BendOp"/>.
	/// </summary>
	private readonly BRouting mRoute;

	/// <summary>
	/// The <see cref="MountCS"/> for the <see cref="!:Op"/>Owner<see cref="BendOp"/>.
	/// </summary>
	private readonly int mCSMount;

	/// <summary>
	/// The <see cref="BCRegrip"/> operation whose steps this
	/// <see cref="BendOp"/> is including, if any.
	/// </summary>
	private BCRegrip mForRegrip;

	/// <summary>
	/// Creates a new <see cref="BendOpStepComputer"/> to work for the specified
	/// <see cref="BendOp"/> operation.
	/// </summary>
	/// <param name="o">The bending operation for which to compute steps.</param>
	public BendOpStepComputer(BendOp o)
	{
		// RPZero, RPOne and RPOverBend are computed without a regrip here. StartToPinch and
		// BendToFinish recompute them when a regrip is supplied.
		mCell = (mOp = o).Tech.Cell;
		mCSMount = mOp.GetMountCS(mCell);
		RPZero = mOp.GetRobotPoseAtLie(0, null);
		RPOne = mOp.GetRobotPoseAtLie(1, null);
		RPOverBend = mOp.GetRobotPoseAtLie(mOp.SimSpringbackLie, null);
		mRoute = mOp.Routing;
		mWaypoints = mOp.Waypoints;
	}

	public List<IBSimStep> Compute()
	{
		/**********************************
		 * Carry out the appropriate "StartToPinch" steps unless
		 * the operation regrips at clamping.
		 **********************************/
		if(!mOp.RegripAtClamp)StartToPinch();

		/**********************************
		 * Determine and extract the door needed to complete the
		 * initial "PinchToBend" steps prior to the "Bend" stage.
		 **********************************/
		PinchToBend();

		/*****************************************
		 * If the NEXT bending operation is scheduled to include a "PreBendRegrip",
		 * or there will occur a regrip post-bend, or if I am describing a
		 * post-bend regrip, OR if I this op ends with a panel deposit,
		 * then we do not carry out the appropriate bending operation steps
		 * yet.  We finish off embedding the INITIAL pinch and the BG steps
		 * in the intermediate explicit regrip launched by this op itself,
		 * or that launched by the next op, depending upon what the following
		 * bending operation does.
		 *****************************************/

		if(!((!mOp.IsLastOp&&mOp.NextOp.RegripPostBend) ||
			mOp.RegripDuringBend ||
			(mOp.NextStage is BCRegrip bg && bg.Flavor==BCRegrip.EFlavor.DepositPostBend)))
			// Otherwise we carry out the appropriate "BendToFinish" steps
			BendToFinish();

		return mSteps;
	}

	/// <summary>
	/// Generates the appropriate sequence of steps to unload the part either
	/// so that it can be deposited, repositioned, or actually moved into place.
	/// </summary>
	/// <returns>The sequence of steps from the starting point to a point just
	/// above the die appropriate for the end of this bending operation.</returns>
	public List<IBSimStep> StartToPinch(BCRegrip forRegrip=null)
	{
		/**********************************
		 * Use the robot position just prior to clamp in the desired
		 * starting position for the first robot motion.  The 
		 * intermediate Z value is used to prevent post bending
		 * strains being carried through the tooling after gauging.
		 * The sheet thickness value is used to make the x motion 
		 * backup for the part sufficient that for a top clamping
		 * machine, the part does not interfere with tooling above
		 * prior to lifting it.
		 **********************************/

		if(forRegrip!=null)
		{
			mForRegrip=forRegrip;
			// A regrip supplies its own zero pose, gripper arguments and waypoints. These replace
			// the fields for all later Add calls.
			RPZero=mOp.GetRobotPoseAtLie(0,forRegrip);

			if(forRegrip.AtClamping)
			{
				if(mCell.Gripper is BJawGrip jawGripper)
				{
					RPZero.GripperArgs=jawGripper.GetArgsForClamp(mOp);
				}

				if(mCell.Gripper is BGripperS)
					BCellUtil.AdjustGripperArgs(RPZero,mCell.Gripper,!forRegrip.AltGripper);
			}

			if(mCell.Gripper is BProfileGrip pg)
				RPZero.GripperArgs=[pg.GetSlide(RPZero.WristXfm).Item1];

			mWaypoints=forRegrip.Waypoints;
		}

		BRobotPose RPZBG=RPZero;

		double springStroke=mRoute.BGSpringLoadMove;

		// Backs the part off the gauges by the spring-load stroke. A hem gets 5 mm more so it
		// clears the die it will stay on.
		BRobotPose RPClampBG=RPZBG.Moved(0,-springStroke,0);

		double dZLiftBG=mRoute.PartInsertLift;

		if(mOp.IsHem)RPClampBG=RPClampBG.Moved(0,-5,0);

		BRobotPose RPCBLift=RPClampBG.ZMoved(dZLiftBG);

		// Humanizing.  If we're making a "normal" out (not a bump)
		// after a bump forward, then position the robot as if we're
		// over the die.
		BRouting.EOut? prevOut0=mOp.IsFirstOp?null:mOp.PrevOp.Routing.Out;

		if(!mOp.IsFirstOp&&prevOut0==BRouting.EOut.BumpForward)
		{
			BRobotPose prevRP=mOp.PrevOp[EBPhase.Bending].RobotPose(0);	
			Point3 pt=new Point3(prevRP.WristPt.X,0,mOp.DieHeight);
			// After a bump-forward, starts the insert from over the die at the previous bend's X,
			// rounded to whole units.
			RPCBLift.TCP=(pt*RPCBLift.WristXfm.GetInverse()).Round(0);
		}

		// Now get the x-shift appropriate for this In route.
		// Notice that the Z value must correspond to the position that the top of the
		// tooling would be if we weren't using the distance height in calculating the
		// movement to the center.

		double dXShift=0;

		BRobotPose RPCBLift0=RPCBLift;
		BRobotPose RPCBLift1=RPCBLift;
		BRouting.EIn in0=mRoute.In;

		if(in0==BRouting.EIn.Outside||in0==BRouting.EIn.Inside)
		{
			// For lateral routes the part comes in at half the open stroke, shifts by
			// DXPartInsert, then returns to the lift height. dXShift becomes non-zero only on
			// these routes, which later adds the lateral steps.
			RPCBLift=RPCBLift.ZMoved(-dZLiftBG+mOp.OpenStroke/2f);
			RPCBLift0=RPCBLift.Moved(dXShift=mRoute.DXPartInsert,0,0);
			RPCBLift1=RPCBLift0.ZMoved(dZLiftBG-mOp.OpenStroke/2f);
		}

		// Position the back gauges far enough back that they won't
		// move into the tooling later.

		double dZBGRetract=mOp.Bound.YMax+(mOp.IsHem?30:100);

		BRobotPose RPCBZeroInsert_grip=RPCBLift1.Moved(0,-dZBGRetract,0);

		// Humanizing.  If there's a jaw gripper, then see if we can
		// move the part insert a little further back.  
		//
		// NOTE: The defaults used here for "humanizing" movement backs
		// are a little arbitrarily chosen.
		//
		if(mCell.Gripper is BJawGrip)
		{
			// With a jaw gripper the insert pose is pushed back until the wrist sits at Y=-400
			// when it would otherwise be in front of that.
			double extra=RPCBZeroInsert_grip.WristPt.Y+400;

			if(extra>0)
			{
				RPCBZeroInsert_grip=RPCBZeroInsert_grip.Moved(0,-extra,0);
			}
		}

		// Note that for a single height position for both the PinchToBend
		// and the BendToFinish steps, the assumption is that there are no
		// extra W axis motions required prior to the bend on finish.

		if(mOp.IsHem)
		{
			// Special case: The part and gaugers stay in this position
			// until after the bend.  We'll need to retract them before
			// we use them again.

			RPCBLift=RPClampBG;
		}

		/*************************************
		 * One problem is that if the original RPClamp is different from RP
		 * in such a way that we operate on a different station side, the
		 * station sensor might not know the part is loaded for that side.
		 * My temporary hack is to make RP "slam" over to the part insert
		 * position, and then look at the W axis to see how far back we
		 * should slow down for inserting the part on the other side of
		 * the gauger.  Since the a.RPBGRippedZero rotation stays the same, 
		 * we adjust angles here using the otherwise unused X and Y axis values,
		 * extracting them from the slammed over position for RP (RPRipZero.Y).
		 * One hack on top of another is that in many cases with GripperS the
		 * X axis would be the same on the clamp for the initial part load as
		 * it is for the final load, so that we go for the second largest order
		 * angle as the x shift, and use it AFTER we lift the part off the
		 * back gauge.
		 *************************************/

		// Default is that there will be an adjustment in the other axis.

		ImmutableArray<double> axisArgs0=mOp.IsFirstOp?mOp.GripperArgs:mOp.PrevOp.GripperArgs;
		BRobotPose insertPreviousRPose=null;
		BRobotPose RPCBInsert;

		if(mOp.SeqNo==0)
		{
			// The first op will always have a position that can be the -A
			// position so long as there's no problem with part collision.

			RPCBInsert=RPZBG.AtHome(false);
		}
		else
		{
			IBSimStage stg0=!mOp.RegripAtClamp?mOp.PrevStage:mOp.PrevOp;
			var so=stg0.Steps.Final().RobotPose(1);
			insertPreviousRPose=so;

			if(stg0 is BCRegrip&&mCell.UsingJawGripper)
			{
				axisArgs0=so.GripperArgs.ToIArray<double>();
			}

			// Axes 0 and 4 come from the laterally shifted lift pose, and the rest come from the
			// previous stage's final pose. The result is solved by inverse kinematics.
			double[] axes=so.Axes.ToArray();
			axes[4]=RPCBLift0.Axes[4];
			axes[0]=RPCBLift0.Axes[0];

			RPCBInsert=new BRobotPose(mOp,EGripStage.Insert,0)
			{
				Axes=axes,
				Kinematic=EKinematic.Inverse
			};

			// The hope is that the overtravel issue will also be not a problem
			// for the other grip option when jaw gripper is installed.
			BCellTech.FixOvertravel(ref RPCBInsert,RPCBZeroInsert_grip);
		}

		RPCBInsert.GripperArgs=axisArgs0;

		// Also notice that the jaw gripper is unfortunately too wide to allow
		// turning over the robot's Y axis when picking the part off of the
		// back gauger.  To prevent the W axis being 0 at release we want to reorient
		// the bot on the is W axis after picking off the part.  In this case, though,
		// we don't build this move in as with "Half" he numeric X displacements,
		// because there's another numeric turn stop for the robot which could
		// be affected by rapid X changes.
		// 
		// The general problem with handling this is that we can't always gurantee
		// that the 3-D position for the PinchToBend start won't need
		// to be exactly in the place we want for starting the BendToFinish, but
		// mathematically it appears the robot transitions will always allow
		// the change.  It is a bit surprising that we need to do it a couple of extra
		// times, but that's how it appears to be.

		// This move is affected by "humanizing" as established by
		// FairXSpan.  What would happen on a grip change would be that
		// RPZBG would have to be recalculated here in such a way that
		// the "clamp sensor" could find the part.  Otherwise, it wouldn't
		// get into the machine.  The change to the gripper position and
		// orientation carries from the original position figured into
		// RPZero, but is not "calculated" explicitly here.

		BRobotPose jawOrientationPose=null;

		if(mCell.UsingJawGripper&&insertPreviousRPose!=null)
		{
			// Ok.  It's possible (and indeed likely) that the A angle may force
			// a change of sign in the WY vector on the robot, in which case
			// we use the angle out deal.  Also note that this keeps the TCP
			// right where it was, unlike XRotated on the TCP and the part.

			CoordSystem wcs0=insertPreviousRPose.WristCS;
			CoordSystem wcs1=RPCBInsert.WristCS;
			// A product below -0.8 means the wrist Y axis has nearly reversed in X, so the move
			// goes through a slerped midpoint. That midpoint is flipped to face -Y and offset 175
			// mm along its Y axis.
			double dot=wcs0.VecY.X*wcs1.VecY.X;

			if(dot<-0.8)
			{
				// This is intended to be a better annotation for the
				// composite move, giving it a TCP that should be reasonable.

				CoordSystem intermediate=insertPreviousRPose.WristCS.SlerpCS(RPCBInsert.WristCS,0.5);

				if(intermediate.VecY.Y>0)
				{
					intermediate=new CoordSystem(intermediate.Org,-intermediate.VecX,-intermediate.VecY);
				}

				intermediate+=(intermediate.VecY*175);
				jawOrientationPose=RPCBInsert.WithWCS(intermediate);
				jawOrientationPose.GripperArgs=mOp.PrevOp.GripperArgs;
				jawOrientationPose.Kinematic=EKinematic.Forward;
				RPCBInsert.Kinematic=EKinematic.Forward;
			}
			else
			{
				// Otherwise, we have a "Swing" opportunity.

				double axisA1=insertPreviousRPose.DAxis;
				double axisA2=RPCBInsert.DAxis;

				// Angles are brought into 0 to 360 first, so a swing is triggered only by a real
				// gap larger than 135 degrees and not by a sign change.
				if(axisA1<0)axisA1+=360;
				if(axisA2<0)axisA2+=360;

				if(System.Math.Min(System.Math.Abs(axisA1-axisA2),360-System.Math.Abs(axisA1-axisA2))>135)
				{
					Vector3 wVec1=insertPreviousRPose.WristVec;

					// Rolls both poses about X until the wrist vector lies in the Y axis
					// direction, so the swing happens at a neutral roll.
					jawOrientationPose=insertPreviousRPose.XRotated(-System.Math.Atan2(wVec1.Z,wVec1.Y).R2D());

					jawOrientationPose.GripperArgs=mOp.PrevOp.GripperArgs;
					jawOrientationPose.Kinematic=EKinematic.Forward;

					Vector3 wVec2=RPCBInsert.WristVec;

					RPCBInsert=RPCBInsert.XRotated(-System.Math.Atan2(wVec2.Z,wVec2.Y).R2D());
					RPCBInsert.Kinematic=EKinematic.Forward;
				}
			}
		}

		// Another movement anomaly comes in when the new op's initial clamp
		// comes on a back gauge that requires a regrip dump from the back, while
		// the stage that is being transitioned away from regripped from the back.

		if(!mOp.IsFirstOp&&mOp.PrevOp.Routing.Out==BRouting.EOut.BumpBackward)
		{
			var baseplane=mOp.Tech.Model.Baseplane;
			Point3 pt0=baseplane.CenterPoint*mOp.PrevOp.ZeroPoseSheet[baseplane].XfmToMC;
			Point3 pt1=baseplane.CenterPoint*mOp.ZeroPoseSheet[baseplane].XfmToMC;

			// If the baseplane centre moves by more than 1 mm in X between the two ops, the part
			// is shifted to match before insert. This replaces any jaw reorientation pose chosen
			// above.
			if(!pt0.X.EQ(pt1.X,1))
			{
				jawOrientationPose=RPCBLift.Moved(new Vector3(pt0.X-pt1.X,0,0));
			}
		}

		/*****
		 * For six or seven axis robots the punch heights are a better reference
		 * for safe sideways bending without interference, so we'll use the
		 * RPSideysPressStation to pick the best punch sides for a six or seven axis robot.
		 *****/
		bool sixOrSevenRobot=mCell.NAxes==7;

		/*************************************
		 * It is a bit of a hack to do this here, but when backing away from a
		 * jaw gripper regrip, the robot ends up moving up and for some reason
		 * causing some anomalous motions.  Here we add a forced safety extraction
		 * that seems to get around the bad behavior.
		 *************************************/
		if(jawOrientationPose!=null)
		{
			Add(EBPhase.PreBendSafe0,jawOrientationPose.AvoidD180Rotate(insertPreviousRPose,mOp.ZeroPoseSheet),speed: 5);
		}

		/*************************************
		 * Set a flag that describes whether we will eventually add a
		 * PreBendSafe station move that prepares the station for movement to
		 * the outside sensors, if this op is a normal out.
		 *************************************/

		bool preSafeValue=!mOp.RegripAtStn&&(mOp.IsFirstOp||!mOp.PrevOp.Routing.IsBumping());

		if(mOp.IsFirstOp&&sixOrSevenRobot)preSafeValue=false;

		// But also, if we have a jaw gripper and we're slamming the start 
		// position from the back (which must have just been a regrip, not
		// an op start), we should override the above since the post-grip
		// motions are going to get us off the backgauge, and slam a jaw
		// gripper hold might break something!
		if(mOp.PrevStage is BCRegrip bg0&&bg0.PostPickup)preSafeValue=false;

		// But if we are told we don't need to insert the post safe, don't!
		if(mOp.SkipPreSafe&&forRegrip==null)preSafeValue=false;

		if(preSafeValue)
		{
			if(mCell.UsingJawGripper)
			{
				// Just always do this.  In an fairly low cost way it will prevent
				// the solver from trying to work toward a solution that won't actually
				// work well with this hold!
				RPCBInsert.Kinematic=EKinematic.Forward;
			}

			// Also, there appear to be some errors that creep in with wide parts and the
			// bubble sizes and jaw grippers.  This hack is to eliminate the error
			// by resetting the part insert relative to the back gauger

			double shift0=RPCBZeroInsert_grip.GetPartBound(mOp.ZeroPoseSheet).YMax;
			double shift1=shift0-BCellTech.GetPartBound(RPCBInsert,RPCBZeroInsert_grip,mOp.ZeroPoseSheet).YMax;

			// The insert pose follows only when the part bound would overshoot by more than 5 mm.
			// The front-of-station pose is always corrected.
			if(shift1<-5)
			{
				// Ok this might mean that we'll have to shift RPCBInsert positive too!
				RPCBInsert=RPCBInsert.Moved(0,shift1,0);
			}

			RPCBZeroInsert_grip=RPCBZeroInsert_grip.Moved(0,shift1,0);

			RPCBZeroInsert_grip=TiltForInsert(mOp,RPCBZeroInsert_grip);

			// Also!  For IGM style grippers, we should make sure that the A axis does
			// not disconnect from the orientation on the same side as the .NET's
			// core code "pauses"

			if(mCell.Gripper is BGripperS)
			{
				if(mOp.PrevStage is BendOp bo&&(bo.GripperSTurn!=mOp.GripperSTurn))
				{
					Vector3 cV=RPCBInsert.WristVec;
					double a1=System.Math.Atan2(cV.Z,cV.Y);
					// When the gripper turn changes between bends, the wrist is rolled to straight
					// up or straight down so the A axis stays on one side.
					double a0=System.Math.PI/2*(RPCBInsert.WristUp?1:-1);
					RPCBInsert=RPCBInsert.XRotated((a0-a1).R2D());
				}
			}

			BCellTech.AdjustSquat(ref RPCBInsert,RPCBZeroInsert_grip);

			// Now find the reference RP (guesser station) to use when adding
			// the "PreBendSafe" station avoidance.

			// The default subject is the sideways slam over
			BRobotPose RPPre=jawOrientationPose??insertPreviousRPose;

			// Falls back to the previous stage's last pose only for the first op when nothing else
			// is available to avoid a 180-degree turn against.
			if(RPPre==null&&mOp.SeqNo==0&&mOp.PrevStage!=null)
				RPPre=mOp.PrevStage.Steps.Final().RobotPose(1);

			RPCBInsert=RPCBInsert.AvoidD180Rotate(RPPre,mOp.ZeroPoseSheet);

			Add(EBPhase.PreBendSafe,RPCBInsert,speed: 5);

			// Take care of any other d180 motions

			if(RPCBZeroInsert_grip.WristVec.CosineTo(RPCBInsert.WristVec).EQ(-1,1e-5))
				RPCBZeroInsert_grip=RPCBZeroInsert_grip.XRotated(RPCBZeroInsert_grip.WristDown?1:-1);

			// Determine whether we need to make a separate move to allow the gripper
			// slide to be adjusted seperately.  If the pinch length isn't LONGER
			// There will always be an adjustment, but there's no need to do it when
			// we are actually bending or subsequent to a bending operation, since for those
			// cases the part is already gripped well for the bend.

			BRobotPose RPZBGSlide=RPCBZeroInsert_grip.Clone();
			RPZBGSlide.Kinematic=EKinematic.Forward;

			bool needsGSlide=mOp.NeedsGripperSlide;

			if(mCell.Gripper is BProfileGrip)
			{
				// A profile gripper needs a slide step whenever the regrip slide value differs
				// from the op's own.
				if(!RPZero.GripperArgs[0].EQ(mOp.GripperArgs[0]))needsGSlide=true;
			}

			if(needsGSlide)
			{
				// Make insertion pose the back gauger pose with the sideways
				// rotation slide of the part.  Adjust args to work well for
				// insert as well.  The assumption here is that the GBZero pose
				// is against the rear stop while the RPBGZero insertion
				// pose has moved toward the front stop a bit to eliminate
				// twist on the part.

				RPCBZeroInsert_grip.GripperArgs=axisArgs0;

				Add(EBPhase.FrontOfStation,RPCBZeroInsert_grip,speed: 5);
				Add(EBPhase.GripperSlide,RPZBGSlide,speed: 5);
			}
			else
			{
				Add(EBPhase.FrontOfStation,RPCBZeroInsert_grip,speed: 5);
			}
		}

		// Position the robot tip a little further than the
		// standard Z position to make sure the part tiop
		// is clear of the dies after passing through the
		// standard Z position, then move the robot to that position in x
		// last.

		if(!dXShift.IsZero())
		{
			Add(EBPhase.PartInsertLateral,TiltForInsert(mOp,RPCBLift1),speed: 5);
			Add(EBPhase.PartZCenterLateral,TiltForInsert(mOp,RPCBLift0),speed: 5);
		}

		// Fix-up potential Post Bend Gripper Rotation Problem.
		//
		// If there are no previous steps (being bundled into a regrip
		// operation, or into a grip change operation, or an
		// embedded top clamp down operation) then the re-established
		// travel up and down to the part needs to take into account
		// the last position in the preceding step list rather
		// than in the ZeroPoseSheet in the operation being prepared.

		if(mSteps.Count==0)
		{
			if(mOp.PrevStage is BendOp opForAxes)
				RPCBLift=RPCBLift.AvoidD180Rotate(opForAxes.Steps.Final().RobotPose(1),mOp.ZeroPoseSheet);
		}


		// For normal clamp down parts, then the part will be using the
		// "loaded" BGClampSpan, but one limitation of the current annotation
		// is that it won't allow the distance height coordinate in the machine's
		// position data to affect the vertical part position at initial part
		// insert, which necessitated a hack here.  The hack we provide should be
		// OK in the cases where we can lift the part off of the back gauges and
		// down to an open top die.  When we move to the top of the dies, we should
		// be coming from the clamp down position as marked by translation of the part
		// to RPCBInsert, and the sensor feeback for flange support under a top pinch
		// is only checked at registration.
		// the case of a low gripper part with
		// an offset gripper where we're coming down to insert at the point of
		// support where the sensing falls exactly on the gripping position, then
		// we just put in a false check on the sensing for the gripper part when
		// the tooling side is a top pinch!  People will need to be trained not
		// to tap a side that they want to protect as open first.

		if(mOp.IsFirstOp||!mOp.PrevOp.IsHem||mOp.PrevOp.Routing.Out!=BRouting.EOut.BumpForward)
			Add(EBPhase.PartInsert,TiltForInsert(mOp,RPCBLift),5);

		if(mOp.InsertBeforeBG)
			Add(EBPhase.LowerToDie,RPClampBG.Clone());

		if(!mOp.IsHem)
			Add(EBPhase.DownMute,RPClampBG,speed: 5,tolerance: 21);

		// Pinch is the slowest step, with tolerance 0.
		Add(EBPhase.DownPinch,RPZero,1,0);

		LinqExtensions.ForEach(mSteps.OfType<BendOpStep>(),(BendOpStep a) =>
		{
			a.Owner=forRegrip;
		});

		return mSteps;
	}

	/// <summary>
	/// Adds the specified step to the end of the sequence,
	/// passing the supplied parameters.
	/// </summary>
	/// <param name="phase">The phase for the new step.</param>
	/// <param name="pose">The robot pose for the new step.</param>
	/// <param name="speed">The speed for the new step.</param>
	/// <param name="tolerance">The tolerance for the new step.</param>
	private void Add(EBPhase phase,BRobotPose pose,int speed=5,int tolerance=25)
	{
		pose.Speed=speed;
		pose.Tolerance=tolerance;

		// Steps belong to the regrip when there is one, otherwise to this op.
		mSteps.Add(BendOpStep.Make((IBSimStage)mForRegrip??mOp,mOp,phase,mWaypoints,pose,mCSMount));
	}

	/// <summary>
	/// Carries out the requsite steps to extract slide-out bend parts.
	/// </summary>
	/// <param name="P001">The reference position.</param>
	private BRobotPose AddOutLower(BRobotPose P001)
	{
		if(mOp.Routing.TravelWithRam)
		{
			P001=P001.ZMoved(-mOp.Routing.OutLower);
			Add(EBPhase.OutLower,P001);
		}

		return P001;
	}

	/// <summary>
	/// Extracts a bump-forward part by moving safely away from the part
	/// and then out to the outside gauger positioned lower in the station.
	/// </summary>
	/// <param name="P001">The reference position.</param>
	private BRobotPose AddHemSafety(BRobotPose P001)
	{
		if(mOp.IsHem)
		{
			P001=P001.ZMoved(10);
			Add(EBPhase.PostBendSafe,P001);
		}

		return P001;
	}

	/// <summary>
	/// Carries out the requsite steps to extract bump-forward bend parts.
	/// </summary>
	/// <param name="P001">The reference position.</param>
	private void ExtractBumpForward(BRobotPose P001)
	{
		AddOutLower(AddHemSafety(P001));
	}

	/// <summary>
	/// Carries out the requsite steps to extract bump-backward bend parts.
	/// </summary>
	/// <param name="P001">The reference position.</param>
	private void ExtractBumpBackward(BRobotPose P001)
	{
		AddOutLower(P001);
	}

	/// <summary>
	/// Extracts a normal bend part by carrying out a safety first path, followed by
	/// movement out to the outside gauger and smalle positioning motions to assure
	/// support and retain flange squareness, etc.
	/// </summary>
	/// <param name="P001">The reference position.</param>
	private void ExtractNormal(BRobotPose P001)
	{
		AddSafety(AddOutLower(P001));
	}

	/// <summary>
	/// Extracts a sideways bend part by moving back to a safe sideways position, 
	/// then sliding sideways to the outside gauger position and smalle positioning
	/// motions to assure support and retain flange squareness, etc.
	/// </summary>
	/// <param name="P001">The reference position.</param>
	private void ExtractSideways(BRobotPose P001)
	{
		P001=AddOutLower(P001);
		BRobotPose XP002=P001.XMoved(mRoute.OutXShift);
		XP002.Kinematic=EKinematic.Inverse;
		Add(EBPhase.SideSlide,XP002);

		AddSafety(XP002);
	}

	/// <summary>
	/// Begins the extraction of a <see cref="BRouting.EOut.Slide"/> part.
	/// </summary>
	/// <param name="P001">The starting reference position</param>
	private void ExtractSlide(BRobotPose P001)
	{
		Vector3 slideMove=Geo.V3(0,mRoute.OutSlide,0)*Matrix3.Rotation(EAxis.X,mRoute.BumpTurnAngle);

		BRobotPose P013;
		Add(EBPhase.OutSlide,P013=P001.Moved(slideMove));

		BRobotPose P014;
		Add(EBPhase.OutLower,P014=P013.Moved(0,0,-mRoute.OutLower));

		AddSafety(P014);
	}

	private void ExtractHugBump(BRobotPose P001)
	{
		// Pivot at the top of the open stroke above the die, at the current wrist X.
		Point3 ptMappingOthogonal=Geo.P3(P001.WristPt.X,0,mOp.OpenStroke+mOp.DieHeight);

		BRobotPose postLower;

		// Position in z and do the swing.  We use the GETop to calculate
		// the distance height "baseplane" for this operation...

		if(mRoute.TravelWithRam)
		{
			postLower=AddOutLower(P001);
			ptMappingOthogonal.Z=mOp.OpenStroke+mOp.DieHeight-mRoute.OutLower;

			if(mOp.IsHemPrebend)
			{
				if(mOp.NextOp?.IsHem??false)
				{
					// A hem prebend followed by a hem pivots just 10 mm above the die.
					ptMappingOthogonal.Z=mOp.DieHeight+10;
				}
			}
		}
		else
		{
			postLower=P001.ZMoved(-mOp.OpenStroke*0.5);
			Add(EBPhase.PostBendSafe0,postLower);
		}

		BRobotPose swivelPos=postLower.Clone();
		swivelPos.WristCS*=Matrix3.Rotation(ptMappingOthogonal,Vector3.XAxis,mOp.EndTurnAngle/2);

		int extra=10;
		BSensorPair pair=mOp.PunchMounts.Select(a => a.SensorPair).NonNull().FirstOrDefault();

		// Only names with L or R at positions 0 and 4 give offsets, read from the two characters
		// after each. The Y nudge is half the larger offset plus 1, and never less than 10. For
		// example, offsets 30 and 14 give 16.
		if(pair!=null&&pair.Name.Length>=7)
		{
			string s=pair.Name;
			bool partsOfName=("LR".Contains(s[0])&&"LR".Contains(s[4]));

			if(partsOfName)
			{
				int left=s.Substring(1,2).ToInt();
				int right=s.Substring(5,2).ToInt();
				extra=System.Math.Max(System.Math.Max(left,right)/2+1,10);
			}
		}

		swivelPos=swivelPos.Moved(0,extra,0);

		swivelPos.TCP=ptMappingOthogonal*Matrix3.From(swivelPos.WristCS);

		Add(EBPhase.PostBendSafe,swivelPos);
	}

	/// <summary>
	/// Begins the extraction of a <see cref="BRouting.EOut.Swivel"/> part.
	/// </summary>
	/// <param name="P001">The starting reference position</param>
	private void ExtractSwivel(BRobotPose P001)
	{
		Vector3 outSlideMove=Geo.V3(0,mRoute.OutSlide,0)*Matrix3.Rotation(EAxis.X,mRoute.BumpTurnAngle);
		BRobotPose P01=P001.Moved(outSlideMove).Moved(0,0,-3);

		Point3 ptMappingOthogonal=Geo.P3(mOp.XFullSpan.Mid+mOp.MappingPt.X,0,mOp.OpenStroke+mOp.DieHeight);

		// Position in z and do the swing.  We use the GETop to calculate
		// the distance height "baseplane" for the Swivel operation...

		BRobotPose P02=P01.Moved(0,0,0);
		P02.WristCS*=Matrix3.Rotation(ptMappingOthogonal,Vector3.XAxis,mRoute.OutPitch.D2R());
		P02.TCP=ptMappingOthogonal*Matrix3.From(P02.WristCS);

		BRobotPose P03=P02.Moved(0,0,0);
		P03.WristCS*=Matrix3.Rotation(ptMappingOthogonal,P02.WristVec,mRoute.OutSwivel);

		// Lower to the outside gauger for support at the pinch end
		BRobotPose P04=P03.ZMoved(-mRoute.OutLower);

		// Wank the backwards rotation to align definitively with the wells
		BRobotPose P05=P04.LocalZRotated(-mRoute.OutSwivel);

		// Backs the part to 100 mm in front of Y=0, compensating Z along the tilted wrist
		// direction.
		double deltaA=-100-mOp.GetPartBound(P05,1).YMax;
		double tanRotZ=System.Math.Atan2(P05.WristVec.Y,P05.WristVec.Z);

		P05=P05.Moved(0,deltaA,-deltaA*System.Math.Tan(tanRotZ));

		Add(EBPhase.OutSlide,P01);
		Add(EBPhase.OutRotateToFlat,P02);
		Add(EBPhase.OutRotateInPlane,P03);
		Add(EBPhase.OutLower,P04);

		// Stage the gauges back over the end of the part after swiveling
		Bound3 stageLineBound=P04.GetPartBound(mOp.OnePoseSheet);
		// The gauges are moved to 25 mm past the part after swiveling, rounded.
		mOp.RetractGaugesTo((stageLineBound.YMax+25).RoundN());

		Add(EBPhase.PostBendSafe0,P05);
		AddSafety(P05);
	}

	/// <summary>
	/// Brings the specified position inward to a safe station position.
	/// </summary>
	/// <param name="pose">The reference position.</param>
	private BRobotPose StationSafe(BRobotPose pose)
	{
		// A wrist-down pose, or one where the station does not move, needs no station adjustment.
		if(pose.WristDown||BA.EQ(mOp.RegripStnPos,mOp.RegripStnNextPos,BA.FloatEqual))
			return pose;

		return StationSafe(mCell,pose,mOp.RegripStnPos,mOp.RegripStnNextPos);
	}

	private void ExtractTallFlange(BRobotPose P001)
	{
		Vector3 outSlideMove=Geo.V3(0,-mRoute.OutSlide,0)*Matrix3.Rotation(EAxis.X,-mRoute.BumpTurnAngle);
		BRobotPose P013=AddOutLower(P001).Moved(outSlideMove);
		Add(EBPhase.OutSlide,P013);

		AddSafety(P013);
	}

	/// <summary>
	/// Gets the z-range obtained for the pose of the part in the machine
	/// relative to the reference frame for the machine.
	/// </summary>
	/// <param name="rpose">The robot pose.</param>
	/// <param name="pose">The pose sheet.</param>
	private static DRange ZSpanInMachine(BRobotPose rpose,PoseSheet pose)
	{
		Matrix3 xf=rpose.PartXfm;
		DRange zSpan=DRange.Empty;

		foreach(PoseSheet.Entry ety in pose.Entries)
		{
			E3Plane ip=ety.Ent as E3Plane;
			if(ip==null)continue;

			Matrix3 XT=ety.Xfm*xf;

			// Only points in front of Y=0, that is behind the tooling line, count toward the
			// height. The range is empty when no plane has such points.
			LinqExtensions.ForEach(ip.OuterPoints.Select(a => a*XT).Where(b => b.Y>0),
				(System.Action<Point3f>)((Point3f c) => { zSpan+=c.Z; }));
		}

		return zSpan;
	}

	private void ExtractHugSlide(BRobotPose P001)
	{
		// Slides out diagonally by the part height above the ram opening plus 25 mm.
		double slide=ZSpanInMachine(P001,mOp.OnePoseSheet).Max-(mRoute.RamOpening+mOp.DieHeight)+25;
		slide=slide.RoundN();
		BRobotPose P013=P001.Moved(0,-slide,-slide);

		Add(EBPhase.OutSlide,P013);

		AddSafety(P013);
	}

	/// <summary>
	/// Carries out an outward HugSlide extraction with a turn of the flange
	/// to reorient the axis for the wrist.
	/// </summary>
	/// <param name="P001">The reference position.</param>
	private void ExtractHugPitchSlide(BRobotPose P001)
	{
		Point3 ptMappingOthogonal=Geo.P3(mOp.XFullSpan.Mid+mOp.MappingPt.X,0,mOp.OpenStroke+mOp.DieHeight);
		// Turns by half the amount the punch angle falls short of 90 degrees. For example, an
		// 88-degree punch gives 1 degree.
		double angle=((90f-mOp.UsedPunch.Angle)/2);

		// Position in z and do the swing.  We use the GETop to calculate
		// the distance height "baseplane" for the HugPitchSlide operation...

		BRobotPose XP2=P001.Clone();
		XP2.WristCS*=Matrix3.Rotation(ptMappingOthogonal,Vector3.XAxis,angle.D2R());
		XP2.TCP=ptMappingOthogonal*Matrix3.From(XP2.WristCS);
		Add(EBPhase.OutRotateToFlat,XP2);

		// Calculate the proper slide...
		double diff=ZSpanInMachine(XP2,mOp.OnePoseSheet).Max-(mRoute.RamOpening+mOp.DieHeight);
		Vector3 release=XP2.WristVec;
		double ang=Math.Atan2(release.Y,release.Z);
		double slide=(diff/Math.Cos(ang)+25).RoundN();

		// Account for the fact that the slide distance would
		// consider the outward move in the further rotated state...
		BRobotPose ee=XP2.Moved(XP2.WristVec*-slide);
		Add(EBPhase.OutSlide,ee);
		AddSafety(ee);
	}

	/// <summary>
	/// Generates the appropriate sequence of steps to move the part from the bend
	/// station to the appropriate position.
	/// </summary>
	/// <param name="forRegrip">The regrip operation whose steps are being included, if any.</param>
	/// <param name="retake">The robot pose to use at the end of the bend, if any.</param>
	/// <returns>The list of computed robot poses.</returns>
	public List<IBSimStep> BendToFinish(BCRegrip? forRegrip=null,BRobotPose? retake=null)
	{
		/********************************
		 * Update the robot pose "action slots" to fit the requirements for
		 * this bend finish operation.
		 ********************************/
		if(forRegrip!=null)
		{
			mForRegrip=forRegrip;
			// A supplied retake pose replaces the computed end-of-bend pose for regrip-embedded
			// finishes.
			RPOne=retake??mOp.GetRobotPoseAtLie(1,forRegrip);
			RPOverBend=mOp.GetRobotPoseAtLie(mOp.SimSpringbackLie,forRegrip);
			mWaypoints=forRegrip.Waypoints;

			if(mOp.NeedsOverbending)
			{
				if(forRegrip.AtPostBend)
				{
					// The decompress step keeps the retake wrist but takes the part transform
					// computed for the regrip, so the part relaxes to its springback position.
					BRobotPose RPAdjDecompTL=RPOne.Clone();
					RPAdjDecompTL.PartXfm=mOp.GetRobotPoseAtLie(1,forRegrip).PartXfm;
					Add(EBPhase.Decompress,RPAdjDecompTL);
				}
			}
		}

		BRobotPose RPLift=RPOne.Moved(0,0,mRoute.OutLift);

		// Only wrist-down lifts are fixed. The first tilt of 1 to 14 degrees that clears
		// overtravel is used with 2 extra degrees as margin. If none clears, the lift keeps its
		// overtravel.
		if(RPLift.WristDown&&RPLift.AnyOvertravel)
		{
			for(int nLiftC=1;nLiftC<15;++nLiftC)
			{
				if(!RPLift.XRotated(nLiftC).AnyOvertravel)
				{
					RPLift=RPLift.XRotated(nLiftC+2);
					break;
				}
			}
		}

		Add(EBPhase.UpOpen,RPLift.Clone(),5,23);

		switch(mRoute.Out)
		{
			case BRouting.EOut.Normal:
				ExtractNormal(RPLift);
				break;

			case BRouting.EOut.BumpForward:
				ExtractBumpForward(RPLift);
				break;

			case BRouting.EOut.BumpBackward:
				ExtractBumpBackward(RPLift);
				// Each case appends its extraction steps after the UpOpen step; an Out value not
				// listed here throws rather than leaving the part in the die.
				break;

			case BRouting.EOut.Slide:
				ExtractSlide(RPLift);
				break;

			case BRouting.EOut.Swivel:
				ExtractSwivel(RPLift);
				break;

			case BRouting.EOut.TallFlange:
				ExtractTallFlange(RPLift);
				break;

			case BRouting.EOut.HugSlide:
				ExtractHugSlide(RPLift);
				break;

			case BRouting.EOut.HugPitchSlide:
				ExtractHugPitchSlide(RPLift);
				break;

			case BRouting.EOut.HugBump:
				ExtractHugBump(RPLift);
				break;

			case BRouting.EOut.OutLeft:
			case BRouting.EOut.OutRight:
				ExtractSideways(RPLift);
				break;

			default:
				throw new BadCaseException(mRoute.Out);
		}

		// Potentially move backgauger position with X axis due to
		// opposite sided regrip.
		if(!BA.EQ(mOp.RegripStnPos,mOp.RegripStnNextPos,BA.FloatEqual))
		{
			BRobotPose strpse=mSteps.Last().RobotPose(1).Clone();
			Add(EBPhase.RegripStnMove,strpse);
		}

		// Re-stamps the owner on every step so far, including steps from earlier calls. With
		// forRegrip null this clears the owner.
		LinqExtensions.ForEach(mSteps.OfType<BendOpStep>(),(BendOpStep a) =>
		{
			a.Owner=forRegrip;
		});

		return mSteps;
	}

	/// <summary>
	/// This method adds two "safety first" steps to the step computer
	/// to extract the part in this bending op from the point indicated.
	/// </summary>
	/// <param name="PRef">The reference position.</param>
	private void AddSafety(BRobotPose PRef)
	{
		var lstPostSafeSteps=mCell.RPathPlanner.AddPostSafe(mOp,PRef);

		// When the path planner supplies post-safe poses they replace the local back-off, and the
		// next bend op is told to skip its pre-safe move. The indices 0 and 1 are used, so a
		// non-blank result is expected to hold at least two poses.
		if(!lstPostSafeSteps.IsBlank())
		{
			Add(EBPhase.PostBendSafe,lstPostSafeSteps[0],speed: 5);
			Add(EBPhase.PostBendSafe2,lstPostSafeSteps[1],speed: 5);

			if(mOp.NextStage is BendOp postSafeBendOp)
				postSafeBendOp.SkipPreSafe=true;

			return;
		}
		else
		{
			// Start by stepping back in a position-relative behind the robot
			// sending the next op (if any).

			if(mOp.NextStage is BendOp nxt)
				nxt.SkipPreSafe=false;
		}

		double backingMove;
		bool lastOp=mOp.IsLastOp||mOp.NextOp.RegripAtStn;

		// For example, with a part bound YMax of 40 the back-off is -140, which leaves the part
		// 100 mm in front of Y=0.
		if(lastOp)backingMove=-100-mOp.GetPartBound(PRef,1).YMax;
		else backingMove=-100-mOp.GetBubbleRadius(PRef)-PRef.WristPt.Y;

		// Allow humanizing sliding squeeze to take affect.
		if(backingMove>0&&mCell.UsingJawGripper)return;

		BRobotPose P0S1=PRef.Moved(0,backingMove,0);

		// Clamps the backed-off wrist so it stays at least 50 mm in front of the cell origin in Y.
		double diff2=mCell.CellOrigin.Y+50-P0S1.WristPt.Y;

		if(diff2>0)P0S1=P0S1.Moved(0,diff2,0);

		// Make sure to fix overtraveled axes ASAP...
		if(P0S1.AnyOvertravel)
		{
			// Tries lifts of 0, 50, ... 450 mm. The first lift free of overtravel is used with an
			// extra 25 mm margin, and the ram opening is raised to match. If none works, P0S1
			// keeps its overtravel.
			for(int i=0;i<10;++i)
			{
				BRobotPose P0S1X=P0S1.ZMoved(i*50);
				if(!P0S1X.AnyOvertravel)
				{
					P0S1=P0S1.ZMoved(i*50+25);
					IncreaseRamOpening(PRef,P0S1);
					break;
				}
			}
		}

		// A pose still in overtravel is posted as the plain safety step only when this is the last
		// op or the next op regrips at the station. Otherwise the over-the-top approach below is
		// used.
		bool lift0=!P0S1.AnyOvertravel||lastOp;

		if(!mOp.IsLastOp&&P0S1.WristDown)
		{
			// A long part held wrist down cannot simply lift away when the next op grips it in a
			// differently oriented gripper frame; such parts take the over-the-top path instead.
			if(P0S1.GetLocalPartBound(mOp.OnePoseSheet).Size.Y>500)
			{
				CoordSystem nxt0=mOp.GripperCS0;
				CoordSystem nxt1=mOp.NextOp.GripperCS0;

				if(!nxt0.VecX.EQ(nxt1.VecX)||!nxt0.VecY.EQ(nxt1.VecY))
				{
					lift0=false;
				}
			}
		}

		if(lift0)
		{
			Add(EBPhase.PostBendSafe,StationSafe(P0S1),speed: 5);

			// If this is a hem, it's really important to lift
			// away the gripper from the die work

			if(mOp.IsHem&&mOp.NextStage is BCRegrip nfin)
			{
				if(nfin.AtClamping)
				{
					var fin=new BRobotPose(mOp,EGripStage.Bending,1)
					{
						PartXfm=nfin.PartXfmAtRelease
					};

					if(P0S1.WristUp&&fin.WristDown)
					{
						if(mCell.Gripper is BCupGrip lift)
						{
							double lift1=lift.ZCup+lift.DZCup;
							var rp2=P0S1.MovedXRotated(0,-lift1,lift1,-90);
							var rp3=rp2.MovedXRotated(0,lift1,lift1,-90);

							Add(EBPhase.PostBendSafe2,rp2,speed: 5);
							Add(EBPhase.PostBendSafe3,rp3,speed: 5);
						}
					}
				}
			}

			return;
		}

		backingMove=-100-mOp.GetPartBound(PRef,1).YMax;
		P0S1=PRef.Moved(0,backingMove,0);

		// Go over top of the next stage
		CoordSystem wcs=P0S1.WristCS;
		// Rotates about X so the wrist Z axis has no world Y component, then backs off 500 mm past
		// the part and rises to Z=700 to pass over the next stage.
		BRobotPose safeApproach=P0S1.XRotated(-System.Math.Atan2(wcs.VecZ.Z,wcs.VecZ.Y).R2D());

		Bound3 bound0=mOp.GetPartBound(safeApproach,1);
		safeApproach=safeApproach.Moved(0,-500-bound0.YMax,700-wcs.Org.Z);
		Add(EBPhase.PostBendSafe0,P0S1,speed: 5);
		Add(EBPhase.PostBendSafe,StationSafe(safeApproach),speed: 5);
	}

	/// <summary>
	/// When there's an overtravel, the machine's ram opening may
	/// be modified upwardly to prevent the overtravel initiated
	/// hesitation on the small gripper S style used sometimes for hemming.
	/// Overtravels are harmless when the machine is
	/// not in the midst of the bending cycle, and so this strategy for
	/// holding the gripper away from the part retains the work well in the
	/// die.
	/// </summary>
	/// <param name="p0">The base position to check for overtravel.</param>
	/// <param name="p1">The updated responding position.</param>
	private void IncreaseRamOpening(BRobotPose p0,BRobotPose p1)
	{
		Vector3 vektor=p1.TipPt-p0.TipPt;

		double openMax=mOp.DieHeight;

		foreach(PoseSheet.Entry entry in mOp.OnePoseSheet.Entries)
		{
			if(entry.Ent is not E3Plane ip)continue;

			Matrix3 XF=entry.Xfm*p0.PartXfm;
			foreach(Point3f P in ip.OuterPoints)
			{
				Point3 P0=(Point3)(P*XF);
				Point3 P1=P0+vektor;

				// Only edge points that start at or in front of Y=0 and end behind it under the
				// move cross the plane Y=0; the Z at that crossing is what the opening must clear.
				if(P0.Y<0||P1.Y>0)continue;

				double lie0=DoubleExtensions.LieOn(0,P0.Y,P1.Y);

				double z1=DoubleExtensions.Along(lie0,P0.Z,P1.Z);

				openMax=System.Math.Max(openMax,z1);
			}
		}

		// Full stop ram opening.
		openMax-=mOp.DieHeight;
		openMax+=25;

		// Make sure the Ram opening isn't raised up into collision!!!
		double ramOpening1=mOp.Owner.BMachine.OpenHeight-(mOp.PunchHeight+mOp.DieHeight+mOp.Owner.Thickness+10);
		openMax=System.Math.Min(openMax,ramOpening1);

		// The ram opening is only ever raised here, never lowered: it is rewritten only when the
		// open stroke or the current routing opening is below the computed need.
		if(mOp.OpenStroke<openMax||mOp.Routing.RamOpening<openMax)
		{
			mOp.Routing.RamOpening=System.Math.Max(mOp.Routing.RamOpening,openMax.RoundN());
		}
	}

	/// <summary>
	/// Adds the necessary steps to set the part for movement at
	/// the next stage of the bending operation, either additional
	/// stages if necessary.
	/// </summary>
	private void PinchToBend()
	{
		BRobotPose gaugevar=RPZero;

		// Hems skip the gauge retract because their gauges stay in place through the bend.
		if(!mOp.IsHem) Add(EBPhase.GaugeRetract,RPZero.Clone());

		if(mRoute.Bend!=BRouting.EBend.NoSupport)
		{
			Add(EBPhase.Bending,RPOne,3,23);

			// if we need to allow springback before release.
			if(mOp.NeedsOverbending)
			{
				Add(EBPhase.OverBending,RPOverBend);

				//Decompress: This must be entered in order for the Press Hold
				//to work if LaserAngleControl is being used here.

				// Need to add the press hold for overbends.

				if(mOp.UsingACBLaser&&mOp.ACBMode==EACBMode.Identify)
				{
					Add(EBPhase.PressHold,RPOverBend.Clone());
				}

				// Decompress is left to the following regrip when the next op regrips after the
				// bend.
				if(mOp.IsLastOp||!mOp.NextOp.RegripPostBend)
				{
					Add(EBPhase.Decompress,RPOne.Clone());
				}
			}

			// Overbending takes care of instances where RIGHT is meant.

			// Some predecessor bending operations simply have to release.

			else if(mOp.IsHem&&(mOp.IsLastOp||
				(!mOp.NextOp.RegripPostBend)))
			{
				// Lifts by half the out-lift to release the hem.
				Add(EBPhase.UpRelease,RPOne.Moved(0,0,mRoute.OutLift/2));
			}
			else if(!mOp.IsHem)
			{
				Add(EBPhase.PressHold,RPOne.Clone());
			}

			return;
		}

		// Embed a regrip

		BCRegrip? preBendRegrip=mOp.EmbedRegrip;

		if(preBendRegrip!=null)
		{
			// NoSupport bends with an embedded regrip take their steps from the path planner.
			mSteps.AddRange(mCell.RPathPlanner.GetRegripDuringBendSteps(preBendRegrip));
			return;
		}

		// Or stick with the "from down" plan.

		BRobotPose stump=RPOne.Clone();
		// The part is bent unheld: the wrist stays at the gauging position while the part moves,
		// and the robot catches it afterward.
		stump.Holding=false;
		stump.WristXfm=gaugevar.WristXfm;
		stump.PartXfm=RPOne.PartXfm;

		Add(EBPhase.Bending,stump);

		BRobotPose ump=RPOne.Clone();
		ump.Holding=false;
		ump.PartXfm=RPOne.PartXfm;

		Add(EBPhase.CatchAfterBend,ump,3,23);
	}
}
