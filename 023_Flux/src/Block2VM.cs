/*
 * Wraps a block as a view model whose children are built only on first request, from the block's
 * entities on visible layers, and then cached.
 */
using System.Linq;

namespace Flux
{
    class Block2VM : VModel
   {
      private Entity2VM[] mEnts;

      public readonly Block2 Block;

      public Block2VM(Block2 block)
         : base(block)
      {
         Block = block;
      }

      public override VModel GetChildVM(int n)
      {
         if (mEnts == null)
            mEnts = Block.Entities.Where(a => a.Layer.Visible).Select(Entity2VM.Make).ToArray();
         return n < mEnts.Length ? mEnts[n] : null;
      }
   }
}
