/*
 * Holds a traversal block for display. SetCmdSeq replaces it and then posts the CmdSeq property
 * notification through BA.UIPost instead of firing it directly.
 */
namespace Flux
{
   /// <summary>
   /// Manages presentation of computed simple trajectory based on incoming data
   /// </summary>
   internal class   TraversalCmdSeqPresenter  : SelectableObjBase {
      public TraversalCmdSeqPresenter(TraversalCmdSeqBlock cmdSeq) => CmdSeq = cmdSeq;

      /* -------------------------------------------------------------------------------- */

      public TraversalCmdSeqBlock CmdSeq { get; private set; }

      /* -------------------------------------------------------------------------------- */

      public void SetCmdSeq(TraversalCmdSeqBlock cmdSeq)
      {
         CmdSeq = cmdSeq;
         BA.UIPost(() => PFire(EProp.CmdSeq));
      }
   }
}
