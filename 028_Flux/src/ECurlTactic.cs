/*
 * Lists the tactics for curling a field; Unset is zero, so a default-initialized field is unset.
 */
namespace Flux {
   public enum ECurlTactic {
      Unset,
      Curl,
      Skip,
      SkipIfZero,
      ByName,
      ById,
      ByUid,
      Uplink,
      WriteOnly,
      Rung,
      ByGuid,
      BySId,
      }//enum

   }//namespace
