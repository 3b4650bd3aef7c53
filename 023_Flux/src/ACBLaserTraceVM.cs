/*
 * Draws yellow ACB laser trace lines for the simulated step. SetFrame turns the step's progress
 * into a measurement index, the Index setter redraws only when that index changes, and Draw skips
 * drawing while the index is -1.
 */
using System;

namespace Flux
{
	class ACBLaserTraceVM : VModel
	{
		BendOp mOp;
		int mIndex = -1;
		int Index
		{
			set
			{
				if(mIndex != value)
				{
					mIndex = value;
					Redraw();
				}
			}
		}
		public ACBLaserTraceVM() : base(null)
		{
		}
		public void SetFrame(IBSimStep step, double lie)
		{
			mOp = step.Op;
			if (step.Phase == EBPhase.PressHold && mOp.ACB is ACBSettings acb && acb.IsLaserActive)
			{
				// Example: with 4 measurements and lie .65, lie becomes about 2.6, so n is 2. The
				// fraction .6 exceeds .5, so Index becomes 3. A fraction of .5 or less gives -1.
				lie *= .999999 * mOp.ACB.Measurements;
				int n = (int) lie;
				lie -= n;
				Index = lie > .5f ? n + 1 : -1;
			}
			else
				Index = -1;
		}
		public override void Draw()
		{
			if (mIndex == -1) return;
			using( new LuxNoHLR(ELayer.HelperYellow))
			{
				var acb = mOp.ACB;
				void DrawImp(ELCBWhich which)
				{
					Lux.Draw(EDraw.Lines, acb.GetLaserTrace(mIndex, which));
				}
				if(acb.IsFrontOn)
				{
					if (acb.IsLeftLaserUsed)
						DrawImp(ELCBWhich.Front);
					if (acb.IsRightLaserUsed)
						DrawImp(ELCBWhich.Front2);
				}
				if (acb.IsRearOn)
				{
					if (acb.IsLeftLaserUsed)
						DrawImp(ELCBWhich.Rear);
					if (acb.IsRightLaserUsed)
						DrawImp(ELCBWhich.Rear2);
				}
			}
		}
	}
}
