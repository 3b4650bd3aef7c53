namespace Flux {

   public enum EAuConsTag {
      /// <summary>
      /// A single tag value.
      /// </summary>
      Tag
      }//enum

   }//namespace
