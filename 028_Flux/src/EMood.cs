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
      /// Marks the last real mood and shares its value with Grayscale.
      /// </summary>
      _Last_=Grayscale
      }//enum

   }//namespace
