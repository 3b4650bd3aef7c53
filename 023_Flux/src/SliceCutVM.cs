/*
 * Drawing is handed to the slice cut itself; a click with no modifiers selects the cut's owner
 * instead of the step.
 */
namespace Flux;

internal class SliceCutVM(SliceCut sc) : CutStepVM(sc) {

   private readonly SliceCut      mCut = sc;

   public SliceCut Cut => mCut;

   public override void Draw() {
      mCut.Draw();
   }

   public override void OnClick(PickData pdata) {
      if (pdata.Modifiers==0) {
         BHub.SelectionContainer = pdata.XfmSrc;
         BHub.SetSelection(mCut.Owner, pdata.Modifiers);
         return;
      } 
      base.OnClick(pdata);
   } 
}
