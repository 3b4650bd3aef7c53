using Flux.API;
using System;
using System.Collections.Generic;

namespace Dradetor.ICode
{
   /// <summary>
   /// This is the base record of the intermediate code stream; each one holds a code and a sequence
   /// Id.
   /// </summary>
   public class ICRec
   {
      public enum ECode : short
      {
         IC_ICVERSION = 1001,
         IC_END,
         IC_HEADEROVER,
         IC_TOOLLISTOVER,
         IC_NULL,

         IC_SHEETSIZE = 2001,
         IC_SHEETTHICK,
         IC_MATERIAL,
         IC_WHPOS,
         IC_PARTNAME,
         IC_PROGRAMMER,
         IC_ASSEMBLY,
         IC_PROGRAMNUM,
         IC_COMMENTS,
         IC_MCID,
         IC_ICCREATOR = 2013,
         IC_TRAVERSE,
         IC_ICCREATORBUILD,
         IC_BENDRAD,
         IC_JOBTYPE,
         IC_REPOSITION,
         IC_CALLPARTSUBROUTINE,
         IC_BEGINSUB = 2022,
         IC_ENDSUB,
         IC_ARRAYCALLSUB,
         IC_SHEETFLIP,
         IC_PLACEMENT,
         IC_PARTSIZE,
         IC_PARTDATE,
         IC_CODEDATE,
         IC_PDLVARSHORT,
         IC_PDLVARDOUBLE,
         IC_PARTBOUNDING,
         IC_TOOLBOUNDING,
         IC_NCORIGIN,
         IC_PARTSTARTANDEND,
         IC_PUSHMATRIX,
         IC_POPMATRIX,
         IC_ORIGINALSHEETSIZE,
         IC_RIGHTOFFSET,
         IC_UNIT,
         IC_TIMING,
         IC_USINGREVERSEREPOSITION,
         IC_PRELOADPART,
         IC_PARTLISTOVER,
         IC_LAYOUTINFO,
         IC_SPECIALFUNCTION,
         IC_INKJETMARKING,
         IC_FIXSHEETSIZE,
         IC_MARGINS,
         IC_LAYOUTELEM,
         IC_DONTSIMULATENEXTREPO,
         IC_TOOL_TEMP,
         IC_ARRAYCALLSUBROT,
         IC_TRAVERSE_ABS,
         IC_PARTINSHEET_POS,
         IC_MOVECLAMPS,
         IC_CODETIME,
         IC_ICCREATORBUILD_2,
         IC_DFIELDER2,
         IC_SHEETSHELF,
         IC_SHAPEBOUNDING,
         IC_PDLVARSTRING,

         IC_TOOLSYSTEM = 3001,
         IC_TOOL_NATIVE,
         IC_SPUNCH,
         IC_LINEMACRO,
         IC_ARCMACRO,
         IC_RECTMACRO,
         /// <summary>
         /// This value is set out of order so that it comes after the two entries that follow it;
         /// the implicit values go on from 3007.
         /// </summary>
         IC_HOLEMACRO = 3009,
         /// <summary>
         /// IC_TOOLMOUNT and IC_TOOLCHANGE take 3007 and 3008, so IC_HOLEMACRO's explicit 3009 does
         /// not clash with them.
         /// </summary>
         IC_TOOLMOUNT = 3007,
         IC_TOOLCHANGE,
         IC_USEDTOOL = 3011,
         IC_WIREJOINTPOS,
         IC_REGULAR_TOOL,
         IC_CUSTOM_TOOL,
         IC_G67RECTMACRO,

         IC_CONDITIONDEF = 4001,
         IC_USECONDITION,
         IC_CCPRELOADOVER,
         IC_PCPRELOADOVER,
         IC_SPECIALSHAPE,
         IC_PIERCE,
         IC_CUTTO,
         IC_CORNER,
         IC_NOSEUP,
         IC_CANCELOFFSET,
         IC_MATLPAGENAME,
         IC_HEADNUMBER = 4022,
         IC_ENDOFPLINECUT,
         IC_3DMOVE,
         IC_MATLPAGEID,
         IC_TORCHDATA,
         IC_INDEXCONDITION,
         IC_CLOCKWISECUT,
         IC_TUBEMEASURE,
         IC_SUPPORTPOSITION,
         ARRAYCALL = IC_ARRAYCALLSUB, ARRAYCALLROT = IC_ARRAYCALLSUBROT, BEGINSUB = IC_BEGINSUB,
         CUTEND = IC_ENDOFPLINECUT, CUTTO = IC_CUTTO, Circle = 4031, DIE = 4032, ENDTRF = 4033, Line = IC_LINEMACRO,
         MAPTRF = 4034, NIBBLE = 4035, PIERCE = IC_PIERCE, PONCH = 4036, PUNCH = 4037, Path = 4038, ROLL = 4039,
         Rect = IC_RECTMACRO, SETVAR = 4040, SHole = 4041, Spot = 4042, TOOLX = IC_TOOLCHANGE, ZHole = 4043,
      }

      /// <summary>
      /// The counter is static and not thread-safe, so Ids count up across every record made in the
      /// process until ResetKey is called.
      /// </summary>
      private static int snKey = 0;
      /// <summary>
      /// Access to the record ID allocated at constructor.
      /// </summary>
      public int Id = snKey++;

      /// <summary>
      /// Required for all records (short)
      /// </summary>
      public ECode Code;

      public ICRec(ECode code)
      {
         Code = code;
      }

      /// <summary>
      /// All records override
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString()
      {
         return ToS();
      }

      /// <summary>
      /// ToS is kept apart from ToString so subclasses can build on the base text without the text
      /// added by an override in between.
      /// </summary>
      protected string ToS()
      {
         return Id.ToString() + "." + Code.ToString();
      }

      /// <summary>
      /// Resetting makes the next record Id 0, so Ids made before and after a reset can repeat.
      /// </summary>
      internal static void ResetKey() => snKey = 0;
   }

   /// <summary>
   /// This holds one typed value under a record code that the caller picks.
   /// </summary>
   public class CodeVar<T> : ICRec
   {
      public CodeVar(ECode id, T val) : base(id)
      {
         Value = val;
      }
      public T Value;

      /// <summary>
      /// The <see cref="CodeVar{T}"/> writes the identification and the value.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Value : {typeof(T)} : {Value})";
   }

   /// <summary>
   /// This pairs a variable id with its value, shown as Var = Value.
   /// </summary>
   public class PDLVar<U, V> : CodeVar<V>
   {
      public readonly U Var;

      internal PDLVar(ECode code, U varid, V val)
          : base(code, val)
      {
         Var = varid;
      }

      /// <summary>
      /// ToS is used so the output does not hold the CodeVar value text twice.
      /// </summary>
      public override string ToString() => ToS() + $" ({Var} = {Value})";
   }

   public class Mapping : ICRec
   {
      public Point2 Translate;
      public double Rotate;
      public double Scale;

      /// <summary>
      /// A Mapping is always coded as a push-matrix record.
      /// </summary>
      public Mapping() : base(ECode.IC_PUSHMATRIX)
      {
      }
   };

   public class SpecialShape
   {
      public short ShapeType;
      /// <summary>
      /// Both parameter arrays always have 8 entries, whatever the shape or repeat type.
      /// </summary>
      public double[] ShapeParam = new double[8];
      public short RepeatType;
      public double[] RepeatParam = new double[8];
      public bool FirstInArray;
      public double Approach;
      public double Joint;
      public bool RotateWhileCut;
   };

   /// <summary>
   /// This keeps a record of unknown code as raw bytes, with its length in Bytes.
   /// </summary>
   public class UnknownRecord : ICRec
   {
      public int Bytes;
      public byte[] Data;

      public UnknownRecord(ECode id) : base(id)
      {
      }
   }

   public class Pierce : ICRec
   {
      public Pierce() : base(ECode.IC_PIERCE)
      {
      }
      public Point2 Pt;
      public short Type;
      public short ToLeft;
      public short CoolDwell;
      public int Elem;//LC layout element ID

      /// <summary>
      /// The <see cref="Pierce"/> writes its point.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Pierce Point : {Pt})";
   }

   public class CornerType : ICRec
   {
      public CornerType() : base(ECode.IC_CORNER)
      {
      }

      public Point2 Pt;
      public short Type;
      public short DwellTime;

      /// <summary>
      /// The <see cref="CornerType"/> writes its point.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Corner: {Pt}, Type: {Type})";
   }

   public class CutTo : ICRec
   {
      public CutTo() : base(ECode.IC_CUTTO)
      {
      }

      /// <summary>
      /// These edge-control values run from 0 to 8, with 0 meaning none.
      /// </summary>
      public short EdgeCtrlCut; // 0-None 1-gas Only 2-medium 3-low 4-gentle, 5-HighFast, 6-edgefoil, 7 - attsink, 8-edgeposition
      public double SegLen;
      public bool CCW;
      public bool FullCircle;
      public Point2 Pt2;
      public Point2 Cen; // valid for an arc, else it is a line
      public string PartName;
      /// <summary>
      /// A line has no arc centre, so a CutTo is an arc only when Cen holds a valid point.
      /// </summary>
      public bool IsArc => Cen.IsValid();

      /// <summary>
      /// The <see cref="CutTo"/> writes its end point
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString()
      {
         string extra = "";
         if (FullCircle)
            extra = $" (Circle: {Pt2}, Dia: {SegLen}";
         else if (IsArc)
            extra = $" (Arc: {Pt2}, Len: {SegLen}";
         else
            extra = $" (Pt2: {Pt2}, Len: {SegLen}";
         extra += $", Part: {PartName})";
         return base.ToString() + extra;
      }
   }

   public class NoseUp : ICRec
   {
      public NoseUp() : base(ECode.IC_NOSEUP)
      {
      }

      public short PartRemoval;
      public bool LastCut;
      public double DistToNext;
      public int DwellTime;
      public bool LowTraverse;
      public string PartName;

      /// <summary>
      /// The <see cref="NoseUp"/> writes its LastCut state.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Last: {LastCut})";
   }

   public class Condition : ICRec
   {
      public Condition() : base(ECode.IC_CONDITIONDEF)
      {
      }
      /// <summary>
      /// The <see cref="Condition"/> writes its ID
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (ID: {ID})";

      public int ID;
      public short Type;  // 0-slow 
      public short PageId;
      public ushort Geom; // contour type		
      public float Length;
      public string Layer;
      /// <summary>
      /// Fields always has 256 entries.
      /// </summary>
      public float[] Fields = new float[256];
   };

   public class UseCondition : ICRec
   {
      public UseCondition() : base(ECode.IC_USECONDITION)
      {
      }
      /// <summary>
      /// The <see cref="UseCondition"/> writes its ID
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (ID: {ID})";

      public short ID;
      public short Type;  // 0-slow
   };

   public class Punch : ICRec
   {
      public enum EFlags
      {
         NIBBLING = 1,
         ROTATETOOL = 2,
         GRD = 4,
         YFIRST = 8,
         CAXIS = 16,
         OUTERBOUND = 32,
         _TKUNLOADPUNCH = 64,
         OUTERPLINE = 128,
      }

      public Punch(ECode code) : base(code)
      {
         // Every punch record starts with a count of 1; only macros with more hits change it.
         PunchCount = 1;
      }

      public short Tool;
      public Point2 Pt;
      public double Angle;
      /// <summary>
      /// Flags holds a mix of EFlags bits stored in a short.
      /// </summary>
      public short Flags;
      public short PartRemoval;
      public int PunchCount;
   }

   public class SinglePunch : Punch
   {
      public SinglePunch() : base(ECode.IC_SPUNCH)
      {
      }
      public string PartName;

      /// <summary>
      /// The <see cref="SinglePunch"/> writes its Pt and Angle.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Pt: {Pt}, Angle:{Angle}, Tool:{Tool})";
   }

   public class LineMacro : Punch
   {
      public LineMacro() : base(ECode.IC_LINEMACRO)
      {
      }

      public double DX;
      public double DY;
      public byte IsPunchToLeft;
      public bool IsShearProof;
      public bool IsSingleHole;
      public double NibblePitch;
      public string PartName;

      /// <summary>
      /// The <see cref="LineMacro"/> writes its Pt, DX and DY.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Pt: {Pt}, DX:{DX}, DY:{DY}, Cnt:{PunchCount})";
   }

   public class ArcMacro : Punch
   {
      public ArcMacro() : base(ECode.IC_ARCMACRO)
      {
      }

      public Point2 PtCenter;
      public double AngStep;
      public bool IsPunchInside;
      public Point2 Pt2;
      public bool IsSingleHole;
      public double NibblePitch;
      public string PartName;

      /// <summary>
      /// The <see cref="ArcMacro"/> writes its PtCenter.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Cen: {PtCenter}, PtEnd:{Pt2}, AngStep:{AngStep}, Cnt:{PunchCount})";
   }

   public class RectMacro : Punch
   {
      public RectMacro() : base(ECode.IC_RECTMACRO)
      {
      }

      public short Rows;
      public short Cols;
      public double RowPitch;
      public double ColPitch;
      public double PatAngle;
      public double FirstLineAngle;
      public bool IsSingleHole;
      public string PartName;

      /// <summary>
      /// The <see cref="RectMacro"/> writes its Rows and Cols, RowPitch and ColPitch.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Rows: {Rows}, Cols:{Cols}, RPitch:{RowPitch}, CPitch:{ColPitch})";
   }

   public class HoleMacro : Punch
   {
      /// <summary>
      /// The hit list starts empty and is never null.
      /// </summary>
      public HoleMacro() : base(ECode.IC_HOLEMACRO) { }

      public List<Point2> Hits = new List<Point2>();
      public Point2 PtCenter;
      public double Radius;
      public double ToolRad; // used on table side of waterborn

      public double NibblePitch; //for contour hole macro
      public string PartName;

      /// <summary>
      /// The <see cref="HoleMacro"/> writes its PtCenter, Radius and ToolRad.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Cen: {PtCenter}, Rad:{Radius}, ToolRad:{ToolRad})";
   }

   public class RegularTool
   {
      public short Shape;
      public short Range;
      public int Flags;
      public double[] Params = new double[8];
   }

   public class CustomTool
   {
      public string ShapeFile;
      public short Range;
      public int Flags;
   }

   public class ToolMount : ICRec
   {
      public ToolMount() : base(ECode.IC_TOOLMOUNT)
      {
      }

      public short StnNo;
      public int NCCode;
      public short Tool;
      public double Angle;
      public short TurStn;
      public short DieNumber;
      public short Relief;
      public int ATBC; //for flip tools
      public short Range;
      public bool IsIndexing;
      public int Angular;
      public bool IsMultiTool;
      public int MTGroup;

      /// <summary>
      /// The <see cref="ToolMount"/> writes its Stn, Tool, Range and Angle.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Stn: {StnNo}, Tool-Range:{Tool}-{Range}, Angle:{Angle})";
   }

   public class Reposition : ICRec
   {
      public Reposition() : base(ECode.IC_REPOSITION)
      {
      }

      public Point2 PtRepoPad;
      public double DX;

      /// <summary>
      /// The <see cref="Reposition"/> writes its PtRepoPad and DX.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Pt: {PtRepoPad}, DX:{DX})";
   }

   public class SheetFlip
   {
      public int Type;
   }

   public class PartInfo : ICRec
   {
      public PartInfo() : base(ECode.IC_PRELOADPART)
      {
      }

      public string Name;
      public string Assembly;
      public double DX;
      public double DY;//part size
      public double Weight;
      public double HoleArea;
      public double Area;
      public int Qty;
      public Point2 PtBotLeft;
      public string Filename;

      /// <summary>
      /// The <see cref="PartInfo"/> writes its Name.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Part: {Name})";
   }

   public class LayoutInfo : ICRec
   {
      public LayoutInfo() : base(ECode.IC_LAYOUTINFO)
      {
      }

      public string Name;
      public string JobName;
      public int Pattern;
      public int Copies;
      public double Packing;
      public double Weight;
      public int Elements;
      public int Patterns;

      /// <summary>
      /// The <see cref="LayoutInfo"/> writes its Name.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (Layout: {Name})";
   }

   public class BeginSub : ICRec
   {
      public BeginSub() : base(ECode.IC_BEGINSUB)
      {
      }

      public int ID;// ID of the part being sub'd
      public string Part;
      public double Angle;

      /// <summary>
      /// The <see cref="BeginSub"/> writes its ID, Part and Angle.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (ID: {ID}, Part: {Part}, Ang: {Angle})";
   }

   public class ArrayCallSub : ICRec
   {
      public ArrayCallSub() : base(ECode.IC_ARRAYCALLSUB)
      {
      }

      public int ID;
      public Point2 PtOrg;
      public int Cols;
      public int Rows;
      /// <summary>
      /// The sign gives the step direction: DC is positive to the right and DR positive upward.
      /// </summary>
      public double DC; // +ve = right, -ve = left
      public double DR; // +ve = up, -ve = down
      public bool IsXFirst;
      public bool IsLAA;

      /// <summary>
      /// The <see cref="ArrayCallSub"/> writes its ID, Org, Dims, Steps , XFirst and LAA.
      /// </summary>
      /// <returns>Short description of the record.</returns>
      public override string ToString() => base.ToString() + $" (ID: {ID}, Org: {PtOrg}, (C,R):({Cols},{Rows}), (DC,DR):({DC},{DR}), XFirst:{IsXFirst}, LAA:{IsLAA})";
   }

   public class ArrayCallSubRot : ArrayCallSub
   {
      /// <summary>
      /// The base constructor first sets IC_ARRAYCALLSUB, and the code is then changed here.
      /// </summary>
      public ArrayCallSubRot()
      {
         Code = ECode.IC_ARRAYCALLSUBROT;
      }

      public double RotAngle;
   }
}
