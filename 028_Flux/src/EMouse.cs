/*
 * Mouse event flags whose values are distinct single bits; the 2D and Op names alias existing
 * bits.
 */
using System;

namespace Flux {

   [Flags]
   public enum EMouse { None=0, AutoRelease=1, Wheel=2, Move=4,AutoReleaseM=128, LDown=16,LClick=32,LDrag=64, MDown=256, RDown=4096, Up=65536, MDblClick=131072, Op_Left=LClick,
      Click2D=LClick, LDown2D=LDown, MDown2D=MDown, RDown2D=RDown, Move2D=Move, Up2D=Up
      }//enum

   }//namespace
