using System;

namespace Flux.Internal {

   /// <summary> port of u3d code </summary>
   internal class U3DContext {

      public const uint
         Context8=0x00000000, //This is a context to code bytes which follow a likelihood curve
         StaticFull=0x00000400, //We can use contexts from 0x00000400 up to but not including MaxRange
         MaxRange=StaticFull+16384-1, //Maximum value in the acceptable dynamic range (context-StaticFull must be less than 2^14
                                      // while codecs may default to ranges that exceed this based on their local context value, this representation allows one to encode values
                                      // outside this range without resorting to specifying options, or changing the codec locally.
         HalfMask=0x00008000,
         QuarterMask=0x00004000;

   /// <summary>
   /// Per-context tables are made on first use. Slot 0 of the cumulative table holds the total
   /// count.
   /// </summary>
   readonly uint[][] mSymbolCount,mCumulativeCount;

      public U3DContext() {
         mSymbolCount=new uint[StaticFull][];
         mCumulativeCount=new uint[StaticFull][];
         }

      const uint Elephant=0x00001FFF;
      const uint MaximumSymbolInHistogram=0x0000FFFF;
      const uint ArraySizeIncr=32;
      /// <summary>
      /// Only dynamic contexts from 1 up to StaticFull adapt. Context 0 and static contexts keep
      /// fixed frequencies.
      /// </summary>
      public void AddSymbol(uint context,uint symbol) {
         if(context<StaticFull && context!=0 && symbol<MaximumSymbolInHistogram) {
            // with the current context, do not let the symbol count exceed 13 bits
            var cumCount=mCumulativeCount[context]; //prefixed with total
            var symCount=mSymbolCount[context];
            // Tables grow with 32 spare slots. A fresh table starts with the escape count at 1.
            if(cumCount==null || cumCount.Length<=symbol) { //NOT ENOUGH SYMBOL
               cumCount=new uint[symbol+ArraySizeIncr]; //include the event, for better or worse each cumulative count is for symbol less-than
               symCount=new uint[symbol+ArraySizeIncr];
               var oldCount=mCumulativeCount[context];
               if(oldCount==null) {
                  mCumulativeCount[context]=cumCount;
                  cumCount[0]=1;
                  mSymbolCount[context]=symCount;
                  mSymbolCount[context][0]=1;
                  }
               else {
                  Array.Copy(oldCount, 0, cumCount, 0, oldCount.Length); //preserve
                  Array.Copy(mSymbolCount[context], 0, symCount, 0, mSymbolCount[context].Length); //copy existing over new array
                  }
               mCumulativeCount[context]=cumCount;
               mSymbolCount[context]=symCount;
               }
            // Once the total reaches 0x1FFF, every count is halved and cumulative sums are rebuilt
            // from the top. The escape keeps at least 1.
            if(cumCount[0]>=Elephant) { //ELEPHANT OVERFLOW--downshift counts by 1
               var size=cumCount.Length;
               uint temp=0;
               for(int idx=size-1;idx>=0;idx--) {
                  symCount[idx]/=2;
                  temp+=symCount[idx];
                  cumCount[idx]=temp;
                  }
               symCount[0]+=1;
               cumCount[0]+=1; //include escape symbol when recomputing
               }
            symCount[symbol]+=1;
            // Each cumulative slot counts symbols at or above its index, so every slot up to this
            // symbol goes up.
            for(var i=0;i<=symbol;i++)
               cumCount[i]+=1;
            }
         }//AddSymbol

      public uint GetSymbolFrequency(uint context,uint symbol) {
         // Static contexts treat every symbol as equally likely, with frequency 1.
         uint frequency=1; //StaticFull values are not affected by calls to AddSymbol
         if(context<StaticFull && context!=0) {
            frequency=0;
            if(mSymbolCount[context]!=null && symbol<mSymbolCount[context].Length)
               frequency=mSymbolCount[context][symbol];
            else if(symbol==0)
               frequency=1; //we understand escape exists per context
            //this is the case where we haven't added the symbol yet--just for decompression
            }
         return frequency;
         }//GetSymbolFrequency

      public uint GetCumulativeSymbolFrequency(uint context,uint symbol) {
         // In a static context the symbols before this one each weigh 1, so the cumulative
         // frequency is symbol-1.
         var cumFreq=symbol-1;
         if(context<StaticFull && context!=0) {
            cumFreq=0;
            var cumCount=mCumulativeCount[context];
            if(cumCount!=null) {
               if(symbol<cumCount.Length)
                  cumFreq=cumCount[0]-cumCount[symbol];
               else
                  cumFreq=cumCount[0];
               }
            }
         return cumFreq;
         }//GetCumulativeSymbolFrequency

      public uint GetTotalSymbolFrequency(uint context) {
         if(context<StaticFull && context!=0) {
            uint totFreq=1;
            var cumCount=mCumulativeCount[context];
            if(cumCount!=null)
               totFreq=cumCount[0];
            return totFreq;
            }
         // Context 0 spreads over 256 byte values. A static context's alphabet size is its offset
         // from StaticFull.
         return context!=0 ? context-StaticFull : 256;
         }//GetTotalSymbolFrequency

      /// <summary>
      /// Maps each 4-bit value to its bit-reversed form.
      /// </summary>
      public static readonly byte[] Swap8=new byte[] { 0, 8, 4, 12,
                                                        2, 10, 6, 14,
                                                        1, 9, 5, 13,
                                                        3, 11, 7, 15 };
      }//class

   }//namespace
