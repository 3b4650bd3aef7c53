/*
 * Encodes values into a U3D bit stream through an adaptive arithmetic coder whose symbol
 * statistics live in a U3DContext. U8 codes a byte as a symbol in context 0, wider integers are
 * split into bytes low first, and U32Zip codes a value in a dynamic context, falling back to a
 * plain U32 after an escape. Bits collect in mDataLocal and spill into mData one 32-bit word at a
 * time. GetDataBlock ends the stream and returns the words behind a header of block type, byte
 * size and zero.
 */
using System;
using System.Text;

namespace Flux.Internal {

   internal class U3DBitStream {

      readonly U3DContext mU3DContext=new U3DContext();
      /// <summary>
      /// mLow and mHigh bound the coder's current interval in 16 bits, starting with the full range
      /// 0 to 0xffff.
      /// </summary>
      uint mHigh=0xffff;
      uint mLow;
      /// <summary>
      /// Counts opposite bits still owed after rescalings around the midpoint.
      /// </summary>
      uint mUnderflow;
      uint[] mData=new uint[0x1000];
      bool mCompressed=false;
      /// <summary>
      /// Word index, the word being filled, the word after it, and the next bit position inside the
      /// word being filled.
      /// </summary>
      uint mDataPosition, mDataLocal, mDataLocalNext, mDataBitOffset;

      public void AlignTo4Byte() {
         if(mDataBitOffset>0) {
            mDataBitOffset=0;
            IncrementPosition();
            }
         }//AlignTo4Byte

      public void Str(string s) {
         //SERIALIZER
         byte[] temp=Encoding.UTF8.GetBytes(s);
         U16((ushort)temp.Length);
         foreach(byte b in temp) U8(b);
         }//Str

      public void U8(byte b) {
         var swap=(byte)((U3DContext.Swap8[b&15]<<4)|(U3DContext.Swap8[(b>>4)&15]));
         WriteSymbol(0, swap);
         }//U8

      void U16(ushort u) {
         U8((byte)u);
         U8((byte)(u>>8));
         }//U16

      public void U32(uint u) {
         U16((ushort)u);
         U16((ushort)(u>>16));
         }//U32

      public void U64(ulong u) {
         U32((uint)u);
         U32((uint)(u>>32));
         }//U64

      public void F32(float f) {
         U32(BitConverter.ToUInt32(BitConverter.GetBytes(f), 0));
         }//F32

      public void U32Zip(uint context,uint uValue) {
         mCompressed=true;
         // Context 0 and contexts from MaxRange up are written as a plain U32, bypassing the
         // adaptive model.
         if(context!=0 && context<U3DContext.MaxRange) {
            uint uSym=uValue;
            var bSent=WriteSymbol(context, uSym);
            // An escape means the value was not yet in the histogram, so it is sent raw and then
            // added as value+1, matching the shift WriteSymbol applies.
            if(bSent) {
               U32(uValue);
               mU3DContext.AddSymbol(context, uSym+1);
               }
            }
         else U32(uValue);
         }//U32Zip

      public uint[] GetDataBlock(uint blockType) {
         //SERIALIZER
         if(mCompressed) U32(0); //terminate arithmetic data stream
         uint nBitCount=GetBitCount();
         // Pads to a whole byte: e.g. 45 bits gives (8-5)%8 = 3 extra bits, while 48 gives 0.
         nBitCount=(8-(nBitCount%8))%8;
         mDataBitOffset+=nBitCount;
         if(mDataBitOffset>=32) {
            mDataBitOffset-=32;
            IncrementPosition();
            }
         mData[mDataPosition]=mDataLocal; //flush last buffer
         mData[mDataPosition+1]=mDataLocalNext;
         // Data length in bytes, rounded up to words; e.g. position 2 and bit offset 16 give 10
         // bytes and 3 words.
         var nLastDWORD=(mDataPosition*4)+(mDataBitOffset>>3);
         var n32BitWords=(nLastDWORD+3)/4;
         var pDataBlock=new uint[n32BitWords+3];
         pDataBlock[0]=blockType;
         pDataBlock[1]=n32BitWords*4;
         pDataBlock[2]=0;
         Array.Copy(mData, 0, pDataBlock, 3, n32BitWords);
         return pDataBlock;
         }

      bool WriteSymbol(uint context,uint symbol) {
         // Symbols are shifted by one because slot 0 is the escape symbol.
         symbol++;
         var trueEscape=false;
         var nTotalSymbolFrequency=mU3DContext.GetTotalSymbolFrequency(context);
         var nCumulativeSymbolFrequency=mU3DContext.GetCumulativeSymbolFrequency(context, symbol);
         var nSymbolFrequency=mU3DContext.GetSymbolFrequency(context, symbol);
         if(nSymbolFrequency==0) { //Escape
            symbol=0x0;
            nCumulativeSymbolFrequency=mU3DContext.GetCumulativeSymbolFrequency(context, symbol);
            nSymbolFrequency=mU3DContext.GetSymbolFrequency(context, symbol);
            }
         if(symbol==0) trueEscape=true;
         var nRange=mHigh+1-mLow;
         // Narrows the interval to the symbol's share of the total; e.g. in context 0 (total 256)
         // with full range 65536 and coded byte 5, low becomes 1280 and high 1535.
         mHigh=mLow-1+((nRange*(nCumulativeSymbolFrequency+nSymbolFrequency))/nTotalSymbolFrequency);
         mLow+=(nRange*nCumulativeSymbolFrequency)/nTotalSymbolFrequency;
         mU3DContext.AddSymbol(context, symbol);
         var bit=mLow>>15;
         // While both ends share the top bit, that bit is settled: it is written, followed by any
         // owed underflow bits of the opposite value, and both ends shift left.
         while((mHigh&U3DContext.HalfMask)==(mLow&U3DContext.HalfMask)) {
            mHigh&=0xffff7fff;
            mHigh+=mHigh+1;
            WriteBit(bit);
            while(mUnderflow>0) {
               mUnderflow--;
               WriteBit(~bit&1);
               }
            mLow&=0xffff7fff;
            mLow+=mLow;
            bit=mLow>>15;
            }
         // When high lies in 0x8000 to 0xBFFF and low in 0x4000 to 0x7FFF, both ends are widened
         // and the undecided bit is counted in mUnderflow.
         while(((mHigh&U3DContext.QuarterMask)==0)&&(U3DContext.QuarterMask==(mLow&U3DContext.QuarterMask))) {
            mHigh&=0xffff7fff;
            mHigh<<=1;
            mHigh|=U3DContext.HalfMask;
            mHigh|=1;
            mLow<<=1;
            mLow&=0xffff7fff;
            mUnderflow++;
            }
         return trueEscape;
         }//WriteSymbol

      void WriteBit(uint bit) {
         bit&=1;
         mDataLocal&=~(1u<<(int)mDataBitOffset);
         mDataLocal|=(bit<<(int)mDataBitOffset);
         if(++mDataBitOffset>=32) {
            mDataBitOffset-=32;
            IncrementPosition();
            }
         }//WriteBit

      void IncrementPosition() {
         mDataPosition++;
         // The buffer doubles before mDataPosition+1 would fall outside it, keeping the next-word
         // read valid.
         if(mDataPosition+2>mData.Length)
            Array.Resize(ref mData, mData.Length*2);
         mData[mDataPosition-1]=mDataLocal;
         mDataLocal=mDataLocalNext;
         mDataLocalNext=mData[mDataPosition+1];
         }//IncrementPosition

      uint GetBitCount() {
         var nBitCount=mDataPosition*32;
         nBitCount+=mDataBitOffset;
         return nBitCount;
         }//GetBitCount

      }//class
   }//namespace
