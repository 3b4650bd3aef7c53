namespace Flux.Internal {

   public class SGNode {
      public enum EKind:int { Geometry, Xfm, Mood, Layer }
      public EKind Kind;
      /// <summary>
      /// The type of Data depends on Kind.
      /// </summary>
      public object Data; //context of type EnGL, VModel, byte or object
      public SGNode Next;
      }//class

   }//namespace
