/*
 * Pushes the sheet forward or pulls it back in two halves. Going forward, the hub and gripper move
 * by -mShift.Y first, then the jaw rises. Going back, the jaw moves to the shift height first,
 * then the hub and gripper move by +mShift.Y.
 */
#nullable enable


namespace Flux.Internal
{
	/// <summary>
	/// 판을 뒤 혹은 앞으로 밀어내기 단계 객체
	/// </summary>
	internal class FSPullback : FoldStep
	{
		Point3		mShift;							// 이동거리
		bool		mForward;						// 밀어내기 방향: 뒤로 or 앞으로
		CoordSystem	mHubPos0	= CoordSystem.Nil;  // 시작시 hub 좌표계

		public FSPullback ( FoldOp op, EFPhase phase, Point3 shift ) : base(op, phase)
		{
			mShift				= shift;
			mForward			= phase == EFPhase.ForwardAfterZBWEngage || phase == EFPhase.ForwardAfterZBWDisengage;
			GripperTracksHub	= true;
		}

		public override double JawPos(double lie)
		{
			if ( mForward )
			{
				// If the next op retracts with the ZBW engaged, the jaw stays at the shift height
				// and does not close.
				if ( !mOp.IsSectionEnd && Phase == EFPhase.ForwardAfterZBWDisengage && mOp.NextOp.PartRetractZBWEngage )
				{
					return mShift.Z + mOp.ENWHeight;
				}
				return ((lie * 2 - 1).Clamp()).Along(mShift.Z + mOp.ENWHeight, mOp.Thickness + mOp.ENWHeight + 5); // 살짝 줘서 접촉 확실하게
			}
			else
			{
				return ((lie * 2).Clamp()).Along(mJawPos, mShift.Z + mOp.ENWHeight);
			}
		}

		public override CoordSystem HubPosition (double lie)
		{
			// On the first call, the start hub is cached from the previous step's end. Later calls
			// reuse it.
			if ( mHubPos0.IsNil )
				mHubPos0 = mPrev.HubPosition(1);
			if ( mForward )
			{
				return mHubPos0 + ((lie * 2).Clamp()).Along(Vector3.Zero, Geo.V3(0, -mShift.Y, 0));
			}
			else
			{
				// Going back at lie 0.75, the value is 0.75*2-1 = 0.5, so the hub has moved half
				// of mShift.Y.
				return mHubPos0 + ((lie * 2 - 1).Clamp()).Along(Vector3.Zero, Geo.V3(0, mShift.Y, 0));
			}
		}

		public override Point3 GripperPos (double lie)
		{
			if ( mForward )
			{
				return mGripperPos + ((lie * 2).Clamp()).Along(Vector3.Zero, Geo.V3(0, -mShift.Y, 0));
			}
			else
			{
				return mGripperPos + ((lie * 2 - 1).Clamp()).Along(Vector3.Zero, Geo.V3(0, mShift.Y, 0));
			}
		}
	}
}
