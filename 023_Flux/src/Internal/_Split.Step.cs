#nullable enable


namespace Flux.Internal
{
	/// <summary>
	/// PackJaw 운전 단계 객체
	/// </summary>
	internal class FSSplitPack : FoldStep
	{
		public bool		BeforeGrip;

		public FSSplitPack ( FoldOp op, EFPhase phase ) : base(op, phase)
		{
			// Only the first operation, outside CCLL technique, merges the pack step into
			// FullPack.
			if ( op.SeqNo == 0 && phase == EFPhase.PackJaw && !op.Tech.IsCCLL )		// 첫 운전 Pack 위치는 Jaw 조절하고 이어서 Fold 해야
				mPhase = EFPhase.FullPack;							// 합쳐서 한 Phase 로 처리한다.
			GripperFixed = true;
		}

		public override void JawSplit2(out int[] split1, out int[] split2)
		{
			if ( mPhase == EFPhase.PackForHem )
			{
				split1 = mOp.JawComposition;			// 법표 최종 조임 분할
				split2 = mOp.JawCompositionForHem;
			}
			else if ( mPhase == EFPhase.UnpackAfterHem )
			{
				split1 = mOp.JawCompositionForHem;		// 법표한 후 닫히는 부분 분할
				split2 = mOp.JawComposition;
			}
			else
			{
				split1 = mOp.ValidPrevOp.JawComposition;
				split2 = mOp.JawComposition;
			}
			// For NewCore operations the jaw split does not change across the step.
			if ( mOp.NewCore )		// Ml 주름 OP
				split1 = split2;
		}

		public override Matrix3	PartShift(double lie)
		{
			// Before gripping, the part stays where the previous step ended.
			if ( BeforeGrip )		// SplitPack1 인 경우
				return mPrev.PartShift(1);
			return	base.PartShift(lie);
		}
	}
}
