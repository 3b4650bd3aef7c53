/*
 * Draws text through its prepared outline polylines. It is ghosted unless the skin is the drawing
 * view or the text sits on an Info layer; a skin change only updates the mood.
 */
namespace Flux
{
   class E2TextVM : Entity2VM
   {
      private readonly E2Text mText;

      public E2TextVM(E2Text txt) : base(txt)
      {
         mText = txt;
      }

      public override void Draw()
      {
         base.Draw();
         foreach (var plc in mText.Plines)
            Lux.DrawPline(plc);
      }

      public override EMood Mood
      {
         get { return Skin == EPartView.Drawing || mText.Layer.Use == Layer2.EUse.Info ? base.Mood : EMood.Ghosted3; }
      }

      protected override void SkinChanged()
      {
         MoodChanged();
      }
   }
}
