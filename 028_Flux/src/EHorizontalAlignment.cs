/*
 * Horizontal alignments stored in one byte; Center is zero and therefore the default.
 */
namespace Flux {

   public enum EHorizontalAlignment : byte {
      Center,Left,Right
      }//enum

   }//namespace
