/*
 * Supplies the shared state and positions for insert steps. The constructor picks a gauge set and
 * a side section. For a load stage that is its front or back gauge, with the section found by that
 * gauge's angle. For any other stage both come from the operation's section. mSide falls back to
 * the operation's section when nothing is found. The overrides give blade, ENW, jaw, horn,
 * jaw-split and gauge-visibility values, which the derived insert steps inherit.
 */
using System.Linq;
using System.Linq.Expressions;
using System.IO.Compression;

namespace Flux.Internal
{
    abstract class FSInsertBase : FoldStep
    {
        protected readonly FoldGaugePos mBG;
        protected readonly bool mErgoInsert;
        protected readonly FoldSection mSide;		//	section at side A

        public	bool	Dummy;
        public	bool	ENWEngaged;
        protected FSInsertBase( FSimStage stage, Flux.EFPhase phase ) : base(stage, phase)
        {
            FLoadStage fLoad = stage as FLoadStage;
            if( fLoad != null )
            {
                // AtFront selects FrontGauge, otherwise BackGauge. FindSection can yield null
                // here, which the check after the branch covers.
                mBG			= fLoad.AtFront ? fLoad.FrontGauge : fLoad.BackGauge;
                mErgoInsert	= mTech.ErgoCentering.Enabled;
                mSide		= mTech.FindSection( mBG.Theta );
            }
            else
                mBG = ( mSide = mOp.Section ).Gauges;

            if (mSide == null)
                mSide = mOp.Section;
        }


        public override Point3 BladePos(double lie)
        {
            // Y is always the standard air gap. With ergo insert Z is fixed at -13.9; otherwise it
            // is the left gauge Z less the machine's gauge Z offset.
            return new Point3( 0, mTech.StdAirGap, mErgoInsert ? -13.9 : -mMC.GaugeZOffset + mBG.Left.Z );
        }

        public override Point3 ENWPos( double lie )
        {
            if( ENWEngaged ) return Point3.Zero;
            bool enw = false;
            // A first op has no PrevOp and so parks the ENW tool. Zero is returned only when
            // engaged or when the previous op used the ENW tool.
            if( mOp.PrevOp != null ) enw = mOp.PrevOp.UsesENWTool;
            return enw ? Point3.Zero  : mMC.ENWParkPos;
        }

        public override double JawPos(double lie)
        {
            // While engaged, the jaw keeps the position copied from the previous step; otherwise
            // it goes to centering Z plus ENW height.
            if( ENWEngaged )
                return mJawPos;

            return mOp.Section.JawZCentering + mOp.ENWHeight;
        }

        public override (float,float) HornPos( double lie )		
		{ 
			// A step without a predecessor starts from the shared static sZHorn value.
			return mPrev == null ? FoldStep.sZHorn : mHornPos;
		}


        public override void JawSplit2( out int[] split1, out int[] split2 )
        {
            // Only the first op of a tech holding any new-core op uses its own jaw composition;
            // every other case reuses ValidPrevOp's.
            if( mOp.SeqNo == 0 && mOp.Tech.Ops.Any( a => a.NewCore) )
                split1 = split2 = mOp.JawComposition;
            else
                split1 = split2 = (mOp.ValidPrevOp).JawComposition;
        }


    	public override int ZBWVisible(double lie )
		{
			// Front gauges report 0, back gauges 3.
			return mBG.Front ? 0 : 3;
		}
	}
}
