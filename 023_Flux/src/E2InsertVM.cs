/*
 * Shows a block insertion by exposing the block as a single lazily built child and placing it with
 * a cached transform built from the insert's base, scale, rotation and position. When the insert's
 * core name changes, the cached transform is discarded and the child is rebuilt if it refers to a
 * different block.
 */
namespace Flux
{
   class E2InsertVM : Entity2VM
   {
      private readonly E2Insert mIns;
      private Matrix3 mXfm;
      private Block2VM mBlock;

      public E2InsertVM(E2Insert ins)
         : base(ins)
      {
         mIns = ins;
      }

      public override Matrix3 GetXFM()
      {
         // The factors apply in the order written: the block base moves to the origin, then
         // scaling, rotation by Angle, and finally translation to the insertion point. Example:
         // base (10,0), scale 2, angle 0, point (100,50) maps block point (11,0) to (102,50).
         return mXfm ??
            (mXfm = (Matrix3.Translation(-mIns.Block.Base.X, -mIns.Block.Base.Y, 0)*
               Matrix3.Scaling(mIns.XScale, mIns.YScale, 1)*
               Matrix3.Rotation(Vector3.ZAxis, mIns.Angle)*
               Matrix3.Translation(mIns.Pt.X, mIns.Pt.Y, 0)));
      }

      public override VModel GetChildVM(int n)
      {
         if (mBlock == null)
            mBlock = new Block2VM(mIns.Block);
         return n == 0 ? mBlock : null;
      }

      public override EMood Mood
      {
         get
         {
            switch (Skin)
            {
               case EPartView.Layout: return EMood.Ghosted3;
               case EPartView.CutCAM: return EMood.Ghosted3;
               default: return base.Mood;
            }
         }
      }

      protected override void OnPropChanged(object ent, EProp prop)
      {
         base.OnPropChanged(ent, prop);
         switch (prop)
         {
            case EProp.CoreName:
               // Clearing the cache makes the next GetXFM rebuild the transform from the current
               // insert values.
               mXfm = null;
               XfmChanged();
               if (mBlock != null && mBlock.Block.Name != mIns.BlockName)
               {
                  mBlock.Removed(Id);
                  mBlock = null;
                  ChildAdded();
               }
               break;
         }
      }
   }
}
