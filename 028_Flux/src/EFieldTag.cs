namespace Flux {
   /// <summary>What AC.ALI.MScrubEntry[key]= does depends on the setting of its KVP.Value</summary>
   public enum EFieldTag {
      Std, //RB1.QTY defer to RB1.[kActn]. 99% of these
      Undef, //No default action. Get-action will throw, set action will create the slot
      StdOrDefault, //This can be a slot replacement (phase 2 setes up) OR a defaulted curl which is not ready
      Uplink, //Like computed, but hole propagates to all dependants. Now means always specialized, but no uprefs. ITome SRec/SRoot. Also position vector--use self-xfm or parent-to-local
      Computed, //RP.ObjCnt. Background sparing should work in phase 3. PenStk. Set has no meaning. Cannot set operationally
      Costly, //Won't curl unless something else has to. AC.ADoc protocol "Exports". Initialization guarantees only a single target
      /// <summary>
      /// ByName, ById and CurlByUid take 6, 7 and 8. WriteOnly, BinaryOnly and Rung set 9, 10 and
      /// 12 explicitly, and 11 is left unused.
      /// </summary>
      ByName,
      ById,
      CurlByUid,
      /// <summary>
      /// Values are set by hand from here on. Implicit ones continue from the last explicit value,
      /// so Missing through BySId take 17 to 21.
      /// </summary>
      ByIdOrName=14,
      ByGuid=13,
      ByGuidOrName=15,
      WriteOnly=9, //This is intended to be used by fields not specified in the file. Usefull for some data interchange schemas.
      BinaryOnly=10,
      Rung=12,
      SkipForNow=16, //Hole now, never curl occurs but to curl at a later time/other tactic
      Missing,  //set not null
      Ambient,  //Eat up or send down when dealing with hierarchies
      ByUID,
      CurlOnly,  //Let it come from the file, but do not save
      BySId,

      }//enum

   }//namespace
