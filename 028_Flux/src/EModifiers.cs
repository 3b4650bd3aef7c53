/*
 * Flags for held modifier keys; Shift and Ctrl combine bitwise, and None is zero.
 */
using System;

namespace Flux {

   [Flags]
   public enum EModifiers { None=0, Shift=1, Ctrl=2 }//enum

   }//namespace
