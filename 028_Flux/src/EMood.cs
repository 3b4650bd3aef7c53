/*
 * Names the moods an object can be drawn in, stored in one byte, with many aliases folding onto
 * ten base values from Nil to Grayscale.
 */
namespace Flux {

   public enum EMood:byte {
      Nil,
      Normal,
      Selected,
      Error,
      ErrorSelected,
      Highlighted,
      Invisible,
      FromObject,
      Disabled,
      Grayscale,
      /// <summary>
      /// _Last_ aliases Grayscale rather than adding a value, so it equals the highest mood, 9.
      /// </summary>
      _Last_=Grayscale,
      // Other names of the moods above
      No=Nil, Default=Normal, Enabled=Normal, Present=Normal,
      Sel=Selected, HSelect=Selected, LSelect2=Selected,
      Err=Error, Warning=Error, GrainMismatch=Error, Collid=Error, Collide=Error, Colliding=Error,
      SelColl=ErrorSelected, CollidingSel=ErrorSelected, SelectedColliding=ErrorSelected,
      Hilited=Highlighted, Hint=Highlighted, Hover=Highlighted, Active=Highlighted,
      Hidden=Invisible, Locked=Disabled, Unselectable=Disabled, Ghosted3=Grayscale
      }//enum

   }//namespace
