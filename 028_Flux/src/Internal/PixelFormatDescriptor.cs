/*
 * Mirrors the native Win32 pixel format descriptor byte for byte through explicit field offsets,
 * so it can be passed by reference to the pixel format calls made when a drawing surface is
 * created. Default fills in the size, version, flags, 32 colour bits and 32 depth bits, and leaves
 * every other field zero.
 */
using System.Runtime.InteropServices;

namespace Flux.Internal {
   [StructLayout(LayoutKind.Explicit)]
   public struct PixelFormatDescriptor {
      [FieldOffset(0)] ushort nSize;
      [FieldOffset(2)] ushort nVersion;
      [FieldOffset(4)] uint dwFlags;
      [FieldOffset(8)] byte iPixelType;
      [FieldOffset(9)] byte cColorBits;
      [FieldOffset(10)] byte cRedBits;
      [FieldOffset(11)] byte cRedShift;
      [FieldOffset(12)] byte cGreenBits;
      [FieldOffset(13)] byte cGreenShift;
      [FieldOffset(14)] byte cBlueBits;
      [FieldOffset(15)] byte cBlueShift;
      [FieldOffset(16)] byte cAlphaBits;
      [FieldOffset(17)] byte cAlphaShift;
      [FieldOffset(18)] byte cAccumBits;
      [FieldOffset(19)] byte cAccumRedBits;
      [FieldOffset(20)] byte cAccumGreenBits;
      [FieldOffset(21)] byte cAccumBlueBits;
      [FieldOffset(22)] byte cAccumAlphaBits;
      [FieldOffset(23)] byte cDepthBits;
      [FieldOffset(24)] byte cStencilBits;
      [FieldOffset(25)] byte cAuxBuffers;
      [FieldOffset(26)] sbyte iLayerType;
      [FieldOffset(27)] byte bReserved;
      [FieldOffset(28)] uint dwLayerMask;
      [FieldOffset(32)] uint dwVisibleMask;
      [FieldOffset(36)] uint dwDamageMask;

      public static PixelFormatDescriptor Default {
         get {
            // nSize=40 matches the layout: the last field starts at offset 36 and is 4 bytes wide.
            return new PixelFormatDescriptor() { nSize=40, nVersion=1, dwFlags=0x25, cColorBits=32, cDepthBits=32 };
            }
         }
      }//struct
   }//namespace
