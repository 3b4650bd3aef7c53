/*
 * Shows a dimension by exposing its block as a single child, offset to the dimension's insertion
 * point. The child block view model is created lazily and replaced on every draw, so it reflects
 * the current block. Outside the drawing skin it is ghosted.
 */
namespace Flux
{
   class E2DimensionVM : Entity2VM
   {
      private readonly E2Dimension mDim;
      private Block2VM mBlock;

      public E2DimensionVM(E2Dimension dim)
         : base(dim)
      {
         mDim = dim;
      }

      public override VModel GetChildVM(int n)
      {
         if (mBlock == null)
            mBlock = new Block2VM(mDim.Block);
         return n == 0 ? mBlock : null;
      }

      public override void Draw()
      {
         if (mBlock != null)
         {
            // Flags the view model so the fresh block view model is picked up as a child, after
            // the old one is told it was removed.
            State |= EVMState.GatherChild;
            mBlock.Removed(this);
            mBlock = new Block2VM(mDim.Block);
         }
      }

      public override Matrix3 GetXFM()
      {
         var p = mDim.InsPt;
         // No transform is returned when the insertion point is at the origin.
         return p.EQ(Point2.Zero) ? null : Matrix3.Translation(p.X, p.Y, 0);
      }

      public override EMood Mood
      {
         get { return Skin == EPartView.Drawing ? base.Mood : EMood.Ghosted3; }
      }

      protected override void SkinChanged()
      {
         MoodChanged();
      }
   }
}
