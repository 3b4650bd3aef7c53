/*
 * Parses a binary record file into an ordered list of typed records that can be enumerated. Load
 * reads the whole file into memory and walks it as a chain of records. Each record is a 16-bit
 * code, a 16-bit payload length and the payload, and the code picks a decoder from ICInternals, a
 * set of BinaryReader extension methods for fixed-layout fields. The loop seeks to the computed
 * end of each record, so a decoder that reads more or fewer bytes never shifts the next header.
 * ICInternals also keeps static state across calls: the last cut or pierce point, used to place
 * corners, and three PDL short values.
 */
using Flux.API;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using static Dradetor.ICode.ICInternals;

namespace Dradetor.ICode
{
    /// <summary>
    /// Code Blocks are collections of machine code records.
    /// These are loaded from machine code files.
    /// </summary>
    public class CodeBlock : IEnumerable<ICRec>
    {
        public IEnumerator<ICRec> GetEnumerator()
        {
            // List<ICRec>.GetEnumerator returns a struct that implements IEnumerator<ICRec>, so
            // the 'as' cast boxes it and never yields null.
            return mRecords.GetEnumerator() as IEnumerator<ICRec>;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return mRecords.GetEnumerator();
        }

        /// <summary>
        /// The whole file is read into memory first; File.ReadAllBytes throws if the file cannot be
        /// opened, and no partial block is returned.
        /// </summary>
        public static CodeBlock Load(string file)
        {
            ICRec.ResetKey();
            var cbRes = new CodeBlock();
            var recs = cbRes.mRecords;
            // addr is the stream offset of the next record header; the first record starts at 0.
            var addr = 0L;

            using (var ms = new MemoryStream(File.ReadAllBytes(file)))
            {
                // An empty file gives an empty block rather than an EndOfStreamException from the
                // first ReadInt16.
                if (ms.Length == 0) return cbRes;

                var rdr = new BinaryReader(ms);

                while (true)
                {
                    // Seeking here each pass makes the payload length, not the decoder, decide
                    // where the next header is, so unknown or partly read records are skipped
                    // exactly.
                    ms.Position = addr;
                    ICRec rec = null;
                    var code = (ICRec.ECode)rdr.ReadInt16();

                    // A file has to end with an IC_END or a non-positive code; running out of
                    // bytes before that makes ReadInt16 throw EndOfStreamException.
                    if (code == ICRec.ECode.IC_END) break;

                    if ((short)code <= 0) break;

                    var len = rdr.ReadInt16();
                    // The position is just past the 4-byte header here, so a record at offset 0
                    // with len 8 puts the next header at 4 + 8 = 12.
                    addr = ms.Position + len;

                    // A record with an empty payload adds nothing; addr already points past its
                    // header, so the loop reads the next one.
                    if (len == 0) continue;

                    switch (code)
                    {
                        case ICRec.ECode.IC_ICVERSION:
                        case ICRec.ECode.IC_MATERIAL:
                        case ICRec.ECode.IC_MCID:
                        case ICRec.ECode.IC_ICCREATORBUILD:
                        case ICRec.ECode.IC_JOBTYPE:
                        case ICRec.ECode.IC_UNIT:
                        case ICRec.ECode.IC_FIXSHEETSIZE:
                        case ICRec.ECode.IC_TOOLSYSTEM:
                            // Each of these codes carries one 2-byte unsigned value; any extra
                            // payload bytes are skipped by the seek.
                            rec = Var(code, rdr.ReadUInt16());
                            break;

                        case ICRec.ECode.IC_PDLVARSHORT:
                            rec = rdr.ReadPDLInt16();
                            break;

                        case ICRec.ECode.IC_PDLVARDOUBLE:
                            rec = rdr.ReadPDLDouble();
                            break;

                        case ICRec.ECode.IC_PDLVARSTRING:
                            rec = rdr.ReadPDLString(len);
                            break;

                        case ICRec.ECode.IC_PROGRAMNUM:
                        case ICRec.ECode.IC_MATLPAGEID:
                            rec = Var(code, rdr.ReadUInt32());
                            break;

                        case ICRec.ECode.IC_SHEETTHICK:
                            rec = Var(code, rdr.ReadSingle());
                            break;

                        case ICRec.ECode.IC_PARTNAME:
                        case ICRec.ECode.IC_PROGRAMMER:
                        case ICRec.ECode.IC_ASSEMBLY:
                        case ICRec.ECode.IC_COMMENTS:
                        case ICRec.ECode.IC_ICCREATOR:
                        case ICRec.ECode.IC_MATLPAGENAME:
                            // This resolves to the ICInternals extension that reads exactly len
                            // raw bytes, not BinaryReader's own length-prefixed ReadString(),
                            // which takes no argument.
                            rec = Var(code, rdr.ReadString(len));
                            break;

                        case ICRec.ECode.IC_SHEETSIZE:
                            rec = Var(code, rdr.ReadSize());
                            break;

                        case ICRec.ECode.IC_NCORIGIN:
                            rec = Var(code, rdr.ReadPoint());
                            break;

                        case ICRec.ECode.IC_PARTBOUNDING:
                        case ICRec.ECode.IC_TOOLBOUNDING:
                        case ICRec.ECode.IC_MARGINS:
                        case ICRec.ECode.IC_SHAPEBOUNDING:
                            rec = Var(code, rdr.ReadBound());
                            break;


                        case ICRec.ECode.IC_PUSHMATRIX:
                            // A mapping payload is a translation point, then rotation, then scale:
                            // 32 bytes.
                            rec = rdr.ReadMapping();
                            break;

                        case ICRec.ECode.IC_CONDITIONDEF:
                            rec = rdr.ReadCondition();
                            break;

                        case ICRec.ECode.IC_USECONDITION:
                            // The two 16-bit fields are read in place, in declaration order: ID,
                            // then Type.
                            rec = new UseCondition
                            {
                                ID = rdr.ReadInt16(),
                                Type = rdr.ReadInt16(),
                            };
                            break;

                        case ICRec.ECode.IC_PIERCE:
                            rec = rdr.ReadPierce();
                            break;

                        // Decoders given len read a fixed block and treat the rest of the payload
                        // as a trailing part name.
                        case ICRec.ECode.IC_CUTTO:
                            rec = rdr.ReadCutTo(len);
                            break;

                        case ICRec.ECode.IC_CORNER:
                            rec = rdr.ReadCorner();
                            break;

                        case ICRec.ECode.IC_NOSEUP:
                            rec = rdr.ReadNoseUp(len);
                            break;

                        case ICRec.ECode.IC_TOOL_NATIVE:
                            rec = Var(code, rdr.ReadGuid());
                            break;

                        case ICRec.ECode.IC_USEDTOOL:
                            rec = Var(code, rdr.ReadInt16());
                            break;

                        case ICRec.ECode.IC_TOOLMOUNT:
                            rec = rdr.ReadToolMount();
                            break;

                        case ICRec.ECode.IC_SPUNCH:
                            rec = rdr.ReadSinglePunch(len);
                            break;

                        case ICRec.ECode.IC_LINEMACRO:
                            rec = rdr.ReadLineMacro(len);
                            break;

                        case ICRec.ECode.IC_ARCMACRO:
                            rec = rdr.ReadArcMacro(len);
                            break;

                        case ICRec.ECode.IC_RECTMACRO:
                            rec = rdr.ReadRectMacro(len);
                            break;

                        case ICRec.ECode.IC_HOLEMACRO:
                            rec = rdr.ReadHoleMacro(len);
                            break;

                        case ICRec.ECode.IC_REPOSITION:
                            // The payload is a 16-byte pad point followed by an 8-byte DX.
                            rec = new Reposition
                            {
                                PtRepoPad = rdr.ReadPoint(),
                                DX = rdr.ReadDouble(),
                            };
                            break;

                        case ICRec.ECode.IC_PRELOADPART:
                            rec = rdr.ReadPartInfo();
                            break;

                        case ICRec.ECode.IC_LAYOUTINFO:
                            rec = rdr.ReadLayoutInfo();
                            break;

                        case ICRec.ECode.IC_BEGINSUB:
                            rec = rdr.ReadBeginSub();
                            break;

                        case ICRec.ECode.IC_ARRAYCALLSUB:
                        case ICRec.ECode.IC_ARRAYCALLSUBROT:
                            // The code is passed on because both array-call codes share a layout;
                            // the rotated one has an extra trailing angle.
                            rec = rdr.ReadArrayCall(code);
                            break;

                        default:
                            // An unrecognised code is kept as a placeholder holding its code and
                            // payload size; the payload itself is skipped by the seek.
                            rec = new UnknownRecord(code) { Bytes = len };
                            break;
                    }
                    if (rec != null)
                        recs.Add(rec);
                }
            }
            return cbRes;
        }
        /// <summary>
        /// Holds the records in file order; Load appends to it and the enumerators read it.
        /// </summary>
        private readonly List<ICRec> mRecords = new List<ICRec>();

        /// <summary>
        /// Lets callers build a CodeVar without naming the type argument, which is inferred from
        /// the value read, for example ushort, uint, float or string.
        /// </summary>
        private static CodeVar<T> Var<T>(ICRec.ECode id, T val)
        {
            return new CodeVar<T>(id, val);
        }
    }
    /// <summary>
    /// Extension decoders for record payloads. BinaryReader reads little-endian, so every
    /// multi-byte field here is little-endian. Field order in each initializer is the on-disk
    /// order, because C# evaluates object-initializer assignments top to bottom.
    /// </summary>
    public static class ICInternals
    {
        /// <summary>
        /// 16 bytes: X then Y as doubles.
        /// </summary>
        public static Point2 ReadPoint(this BinaryReader reader)
        {
            return new Point2(reader.ReadDouble(),
                              reader.ReadDouble());
        }

        /// <summary>
        /// 8 bytes: two floats widened to double, unlike ReadPoint's 16.
        /// </summary>
        public static Point2 ReadSize(this BinaryReader reader)
        {
            return new Point2(reader.ReadSingle(),
                              reader.ReadSingle());
        }

        /// <summary>
        /// Consumes exactly cb bytes and maps each byte to the char with the same code (0–255);
        /// padding NULs are kept. ReadBytes returns fewer bytes at end of stream and throws
        /// ArgumentOutOfRangeException for a negative cb.
        /// </summary>
        public static string ReadString(this BinaryReader reader, int cb)
        {
            return new string(reader.ReadBytes(cb).Select(b => (char)b).ToArray());
        }

        /// <summary>
        /// 32 bytes, stored as left, bottom, right, top but passed to Bound2 as left, top, bottom,
        /// right.
        /// </summary>
        public static Bound2 ReadBound(this BinaryReader reader)
        {
            var left = reader.ReadDouble();
            var bottom = reader.ReadDouble();
            var right = reader.ReadDouble();
            var top = reader.ReadDouble();
            return new Bound2(left, top, bottom, right);
        }

        /// <summary>
        /// 16 raw bytes, taken in the byte order that the Guid(byte[]) constructor uses.
        /// </summary>
        public static System.Guid ReadGuid(this BinaryReader reader)
        {
            return new System.Guid(reader.ReadBytes(16));
        }

        /// <summary>
        /// Returns "" for null or empty input and otherwise strips every character in sWhites,
        /// including interior ones: "A B\0\0" becomes "AB".
        /// </summary>
        internal static string Clean(this string str)
        {
            if (string.IsNullOrEmpty(str))
                return "";

            var sb = new System.Text.StringBuilder(str.Length);

            foreach (var c in str)
            {
                if (sWhites.Contains(c)) continue;

                sb.Append(c);
            }
            return sb.ToString();
        }

        private static readonly char[] sWhites = new char[]
        {
            ' ', '\r', '\n', '\0', '\t'
        };
        private static readonly Point2 PtInvalid = new Point2(1e100, 1e100);

        /// <summary>
        /// Fixed 224-byte layout: a 128-byte name, a 64-byte job name, two ints, two doubles, two
        /// ints.
        /// </summary>
        public static LayoutInfo ReadLayoutInfo(this BinaryReader reader)
        {
            return new LayoutInfo
            {
                Name = ReadString(reader, 128).Clean(),
                JobName = ReadString(reader, 64).Clean(),
                Pattern = reader.ReadInt32(),
                Copies = reader.ReadInt32(),
                Packing = reader.ReadDouble(),
                Weight = reader.ReadDouble(),
                Elements = reader.ReadInt32(),
                Patterns = reader.ReadInt32(),
            };
        }

        /// <summary>
        /// Fixed 420-byte layout: 64- and 40-byte strings, four doubles, an int, a 16-byte point, a
        /// 256-byte file name and a double.
        /// </summary>
        public static PartInfo ReadPartInfo(this BinaryReader reader)
        {
            return new PartInfo
            {
                Name = ReadString(reader, 64).Clean(),
                Assembly = ReadString(reader, 40).Clean(),
                DX = reader.ReadDouble(),
                DY = reader.ReadDouble(),
                Weight = reader.ReadDouble(),
                Area = reader.ReadDouble(),
                Qty = reader.ReadInt32(),
                PtBotLeft = reader.ReadPoint(),
                Filename = ReadString(reader, 256).Clean(),
                HoleArea = reader.ReadDouble()
            };
        }

        /// <summary>
        /// 92 bytes: an int ID, an 80-byte cleaned part name and a double angle.
        /// </summary>
        public static BeginSub ReadBeginSub(this BinaryReader reader)
        {
            return new BeginSub
            {
                ID = reader.ReadInt32(),
                Part = ReadString(reader, 80).Clean(),
                Angle = reader.ReadDouble()
            };
        }

        /// <summary>
        /// Only IC_ARRAYCALLSUB gives the 46-byte plain form; any other code gives the rotated
        /// form, which is 8 bytes longer for RotAngle.
        /// </summary>
        public static ArrayCallSub ReadArrayCall(this BinaryReader reader, ICRec.ECode code)
        {
            if (code == ICRec.ECode.IC_ARRAYCALLSUB)
                return new ArrayCallSub
                {
                    ID = reader.ReadInt32(),
                    PtOrg = reader.ReadPoint(),
                    Cols = reader.ReadInt32(),
                    Rows = reader.ReadInt32(),
                    DC = reader.ReadDouble(),
                    DR = reader.ReadDouble(),
                    IsXFirst = reader.ReadBoolean(),
                    IsLAA = reader.ReadBoolean()
                };

            return new ArrayCallSubRot
            {
                ID = reader.ReadInt32(),
                PtOrg = reader.ReadPoint(),
                Cols = reader.ReadInt32(),
                Rows = reader.ReadInt32(),
                DC = reader.ReadDouble(),
                DR = reader.ReadDouble(),
                IsXFirst = reader.ReadBoolean(),
                IsLAA = reader.ReadBoolean(),
                RotAngle = reader.ReadDouble()
            };
        }

        /// <summary>
        /// The prefix is 46 bytes, then one float per slot in Fields, so the payload size depends
        /// on the array length that Condition sets up.
        /// </summary>
        public static Condition ReadCondition(this BinaryReader reader)
        {
            var cond = new Condition();
            cond.ID = reader.ReadInt32();
            cond.Type = reader.ReadInt16();
            cond.PageId = reader.ReadInt16();
            cond.Geom = reader.ReadUInt16();
            cond.Length = reader.ReadSingle();
            // Unlike the other fixed-width strings, Layer is not passed through Clean, so any NUL
            // padding stays in the value.
            cond.Layer = ReadString(reader, 32);
            for (var i = 0; i < cond.Fields.Length; i++)
                cond.Fields[i] = reader.ReadSingle();

            return cond;
        }

        /// <summary>
        /// Only a 2-byte type is read. The position comes from PtLast, the end of the most recent
        /// cut or pierce decoded, which may come from an earlier Load because nothing here resets
        /// it.
        /// </summary>
        public static CornerType ReadCorner(this BinaryReader reader)
        {
            return new CornerType
            {
                Pt = PtLast,
                Type = reader.ReadInt16(),
            };
        }

        public static CutTo ReadCutTo(this BinaryReader reader, int cb)
        {
            var cut = new CutTo
            {
                EdgeCtrlCut = reader.ReadInt16(),
                SegLen = reader.ReadDouble(),
                CCW = reader.ReadBoolean(),
                FullCircle = reader.ReadBoolean(),
                Pt2 = reader.ReadPoint(),
                Cen = reader.ReadPoint(),
            };
            // Stores the end point so that a following corner record gets this position.
            PtLast = cut.Pt2;

            // The fixed part above is 2 + 8 + 1 + 1 + 16 + 16 = 44 bytes; for len 60, the last 16
            // bytes are the part name. If cb is 44 or less, PartName is not set.
            cb -= 44;

            if (cb > 0)
                cut.PartName = ReadString(reader, cb);
            return cut;
        }

        public static Mapping ReadMapping(this BinaryReader reader)
        {
            return new Mapping
            {
                Translate = reader.ReadPoint(),
                Rotate = reader.ReadDouble(),
                Scale=reader.ReadDouble(),
            };
        }

        /// <summary>
        /// The fixed part is 2 + 1 + 8 + 4 + 1 = 16 bytes, and any remainder is the part name.
        /// </summary>
        public static NoseUp ReadNoseUp(this BinaryReader reader, int cb)
        {
            var nup = new NoseUp
            {
                PartRemoval = reader.ReadInt16(),
                LastCut = reader.ReadBoolean(),
                DistToNext = reader.ReadDouble(),
                DwellTime = reader.ReadInt32(),
                LowTraverse = reader.ReadBoolean()
            };
            cb -= 16;
            if (cb > 0)
                nup.PartName = ReadString(reader, cb);
            return nup;
        }

        /// <summary>
        /// 26 bytes: a point, three shorts and an int.
        /// </summary>
        public static Pierce ReadPierce(this BinaryReader reader)
        {
            var pi = new Pierce
            {
                Pt = reader.ReadPoint(),
                Type = reader.ReadInt16(),
                ToLeft = reader.ReadInt16(),
                CoolDwell = reader.ReadInt16(),
                Elem = reader.ReadInt32()
            };
            // A pierce also sets the corner position, as ReadCutTo does.
            PtLast = pi.Pt;
            return pi;
        }

        /// <summary>
        /// Fixed 38-byte layout with mixed 2-, 4-, 8- and 1-byte fields; the order must match the
        /// file exactly.
        /// </summary>
        public static ToolMount ReadToolMount(this BinaryReader reader)
        {
            return new ToolMount
            {
                StnNo = reader.ReadInt16(),
                NCCode = reader.ReadInt32(),
                Tool = reader.ReadInt16(),
                Angle = reader.ReadDouble(),
                TurStn = reader.ReadInt16(),
                DieNumber = reader.ReadInt16(),
                Relief = reader.ReadInt16(),
                ATBC = reader.ReadInt32(),
                Range = reader.ReadInt16(),
                IsIndexing = reader.ReadBoolean(),
                Angular = reader.ReadInt32(),
                IsMultiTool = reader.ReadBoolean(),
                MTGroup = reader.ReadInt32(),
            };
        }

        /// <summary>
        /// Fills the 30-byte header shared by all punch records (2 + 16 + 8 + 2 + 2). The
        /// subtype-specific readers call it first and subtract 30 plus their own fields from cb.
        /// </summary>
        public static void ReadPunch(this BinaryReader reader, Punch punch)
        {
            punch.Tool = reader.ReadInt16();
            punch.Pt = reader.ReadPoint();
            punch.Angle = reader.ReadDouble();
            punch.Flags = reader.ReadInt16();
            punch.PartRemoval = reader.ReadInt16();
        }

        public static SinglePunch ReadSinglePunch(this BinaryReader reader, int cb)
        {
            var punch = new SinglePunch();
            ReadPunch(reader, punch);
            // After the 30-byte header, the rest of the payload is the name; a len below 30 makes
            // ReadBytes throw.
            punch.PartName = ReadString(reader, cb - 30);
            return punch;
        }

        public static LineMacro ReadLineMacro(this BinaryReader reader, int cb)
        {
            var macro = new LineMacro();
            ReadPunch(reader, macro);
            macro.DX = reader.ReadDouble();
            macro.DY = reader.ReadDouble();
            macro.PunchCount = reader.ReadInt16();
            macro.IsPunchToLeft = reader.ReadByte();
            macro.IsShearProof = reader.ReadBoolean();
            macro.IsSingleHole = reader.ReadBoolean();
            macro.NibblePitch = reader.ReadDouble();
            // 30 + 8 + 8 + 2 + 1 + 1 + 1 + 8 = 59 fixed bytes come before the name.
            macro.PartName = ReadString(reader, cb - 59);
            return macro;
        }

        public static ArcMacro ReadArcMacro(this BinaryReader reader, int cb)
        {
            var macro = new ArcMacro();
            ReadPunch(reader, macro);
            macro.PtCenter = reader.ReadPoint();
            macro.AngStep = reader.ReadDouble();
            macro.PunchCount = reader.ReadInt16();
            macro.IsPunchInside = reader.ReadBoolean();
            macro.Pt2 = reader.ReadPoint();
            macro.IsSingleHole = reader.ReadBoolean();
            macro.NibblePitch = reader.ReadDouble();
            // 30 + 16 + 8 + 2 + 1 + 16 + 1 + 8 = 82 fixed bytes come before the name.
            macro.PartName = ReadString(reader, cb - 82);
            return macro;
        }

        public static HoleMacro ReadHoleMacro(this BinaryReader reader, int cb)
        {
            var hole = new HoleMacro();
            ReadPunch(reader, hole);
            hole.PtCenter = reader.ReadPoint();
            hole.Radius = reader.ReadDouble();
            hole.ToolRad = reader.ReadDouble();
            hole.NibblePitch = reader.ReadDouble();
            // 30 + 16 + 8 + 8 + 8 = 70 fixed bytes come before the name.
            hole.PartName = ReadString(reader, cb - 70);
            return hole;
        }

        public static RectMacro ReadRectMacro(this BinaryReader reader, int cb)
        {
            var rect = new RectMacro();
            ReadPunch(reader, rect);
            rect.Rows = reader.ReadInt16();
            rect.Cols = reader.ReadInt16();
            rect.RowPitch = reader.ReadDouble();
            rect.ColPitch = reader.ReadDouble();
            rect.PatAngle = reader.ReadDouble();
            rect.FirstLineAngle = reader.ReadDouble();
            rect.IsSingleHole = reader.ReadBoolean();
            // 30 + 2 + 2 + 8 + 8 + 8 + 8 + 1 = 67 fixed bytes come before the name.
            rect.PartName = ReadString(reader, cb - 67);
            // The count is derived, not read: 3 rows by 4 columns gives 12.
            rect.PunchCount = rect.Rows * rect.Cols;
            return rect;
        }

        /// <summary>
        /// A 2-byte variable id, then a 2-byte value. Ids outside VarId still cast and are
        /// returned, and only the three ids below also update the static fields.
        /// </summary>
        public static ICRec ReadPDLInt16(this BinaryReader reader)
        {
            var id = (VarId)reader.ReadInt16();
            var val = reader.ReadInt16();
            switch (id)
            {
                case VarId.VPartRemoval:
                    snPartRemoval = val;
                    break;

                case VarId.VPierceType:
                    snPierceType = val;
                    break;

                case VarId.VDwellTime:
                    snDwellTime = val;
                    break;
            }
            return new PDLVar<VarId, short>(ICRec.ECode.IC_PDLVARSHORT, id, val);
        }

        public static ICRec ReadPDLDouble(this BinaryReader reader)
        {
            var id = (VarId)reader.ReadInt16();
            var val = reader.ReadDouble();
            return new PDLVar<VarId, double>(ICRec.ECode.IC_PDLVARDOUBLE, id, val);
        }

        /// <summary>
        /// The 2-byte id takes part of the payload, so the string is cb - 2 bytes and is not
        /// cleaned.
        /// </summary>
        public static ICRec ReadPDLString(this BinaryReader reader, int cb)
        {
            var id = (StrId)reader.ReadInt16();
            var val = reader.ReadString(cb - 2);
            return new PDLVar<StrId, string>(ICRec.ECode.IC_PDLVARSTRING, id, val);
        }

        /// <summary>
        /// Values run from 0 in declaration order; ids are read as 16-bit values and widened into
        /// this int-based enum.
        /// </summary>
        internal enum StrId : int
        {
            SMaterialName,
            SPartName,
            SAssembly,
            SComments,
            SProgrammer,
            SMaterial,
            SThickness,
            SVersion,
            SToolShape,
            SPartDate,
            SCodeDate,
            SMatlPageName,
            SToolRangeName,
            SNestJobName,
            SLayoutName,
            SMarkingCode,
            SToolName,
            SMachineName,
            SToolDesc,
            SToolDescMM,
            SToolLongDesc,
            SToolLongDescMM,
            SCodeTime,
            SPartFileWithPath,
            SSheetShelf,
            SCellName,
            SLastString
        }

        /// <summary>
        /// Values run from 0 in declaration order, so inserting or reordering a member renumbers
        /// every later id read from files; the trailing comments mark known positions.
        /// </summary>
        internal enum VarId : short
        {
            VProgNo,
            VMachineX,
            VMachineY,
            VXOffset,
            VYOffset,
            VSheetRefCorner,
            VXFinalOrg,
            VYFinalOrg,
            VOffsetToLeft,
            VPierceType,
            VXPierce,
            VYPierce,
            VX1,
            VY1,
            VX2,
            VY2,
            VXC,
            VYC,
            VGCode,
            VRad,
            VCutLength,
            VNoOptimize,
            VEdgeCtrlCut,
            VPartRemoval,
            VCornerType,
            VDwellTime,
            VJobType,
            VGasPressChangeTime,
            VLaserChangeTime,
            VPartSubProgNo,
            VXSubPart,
            VYSubPart,
            VPartSubProgNoStart,
            VSpecialShapeNo,
            VSpecialShapeApproach,
            VSpecialShapeAngle,
            VSParam0,
            VSParam1,
            VSParam2,
            VSParam3,
            VSParam4,
            VSParam5,
            VSParam6,
            VSParam7,
            VRepeatTypeNo,
            VRParam0,
            VRParam1,
            VRParam2,
            VRParam3,
            VRParam4,
            VRParam5,
            VRParam6,
            VRParam7,
            VRepositionDX,
            VRepositionPadX,
            VRepositionPadY,
            VPierceCoolDwell,
            VSpecialShapeMicrojoint,
            VFirstPierce,
            VLastNoseup,
            VSheetThickness,
            VSheetXSize,
            VSheetYSize,
            VClamp1,
            VClamp2,
            VClamp3,
            VClamp4,
            VSheetCopies,
            VOuterShape,
            VSpecificGravity,
            VPierceCondCount,
            VAppEscFlag,
            VCutType,
            VFirstCallToPartSub,
            VXPartPitch,
            VYPartPitch,
            VPartRows,
            VPartColumns,
            VToolNo,
            VToolAngle,
            VIndexingTool,
            VNibbling,
            VRotateWhileCut,
            VDXStep,
            VDYStep,
            VAngStep,
            VPunchCount,
            VRows,
            VColumns,
            VMacroAngle,
            VHoleRadius,
            VToolRadius,
            VRectMacroType,
            VDistToNextPierce,
            VTotalTime,
            VTotalCuttingTime,
            VPartWeight,
            VPartCutLength,
            VXMinPartTool,
            VXMaxPartTool,
            VYMinPartTool,
            VYMaxPartTool,
            VXMinTool,
            VXMaxTool,
            VYMinTool,
            VYMaxTool,
            VPunchZLevel,
            VMarkingSubroutine,
            VTraverseWaypoint,
            VEntityType,
            VStationRange,
            VStationIndex,
            VToolSize1,
            VToolSize2,
            VToolSize3,
            VToolSize4,
            VToolSize5,
            VToolSize6,
            VToolRange,
            VToolClearance,
            VPunchInsideArc,
            VPunchToLeftOfLine,
            VShearProof,
            VSheetFlipType,
            VDXPart,
            VDYPart,
            VStartMacroCalled,
            VMountAngle,
            VNibblePitch,
            VRectMacroXFirst,
            VLastPreloadTool,
            VFirstLineAngle,
            VPartSubFirstX,
            VPartSubFirstY,
            VPartSubLastX,
            VPartSubLastY,
            VOriginalSheetXSize,
            VOriginalSheetYSize,
            VRightOffset,
            VAtbcCode,
            VNextAtbcCode,
            VTotalPierceTime,
            VTotalTraverseTime,
            VTotalDwellTime,
            VTotalPierceCount,
            VTotalRepositionTime,
            VTotalPunchCount,
            VTotalPunchTime,
            VTotalToolChangeTime,
            VTotalToolIndexTime,
            VTimeStudy,
            VUnit,
            VWirejointCount,
            VPartDateD,
            VPartDateM,
            VPartDateY,
            VCodeDateD,
            VCodeDateM,
            VCodeDateY,
            VArrayYFirst,
            VArrayLAA,
            VClampPullback,
            VMaterialTypeID,
            VFirstPreloadTool,
            VPartArea,
            VQtyInSheet,
            VPatternNumber,
            VPatternPacking,
            VPatternCopies,
            VTotalPartsWeight,
            VOuterBoundTooling,
            VCAxisPosition,
            VActiveCAxis,
            VToolByToolMode,
            VLastSegment,
            VSFData0,
            VSFData1,
            VSFData2,
            VSFData3,
            VSFData4,
            VSFData5,
            VSFData6,
            VSFData7,
            VSFData8,
            VSFData9,
            VSFCode,
            VNextToolNo,
            VHeadNumber,
            VExternalProcess,
            VStationNumber,
            VDieNumber,
            VReliefTool,
            VMachineOrgX,
            VMachineOrgY,
            VSParamLastX,
            VSParamLastY,
            VZ1,
            VUAxis,
            VVAxis,
            VCode3D,
            VZ2,
            VArrayPunchFlag,
            VClamp5,
            VClamp6,
            VNibblingTool,
            VSlittingTool,
            VAirblowTool,
            VExternalProcessTool,
            VPierceProcessTool,
            VOVSProcessTool,
            VOnlyNibbleTool,
            VOnlySinglePunchTool,
            VFinalProcessTool,
            VPriorityTool,
            VJointTool,
            VFormUpTool,
            VFormDownTool,
            VPreliminaryTool,
            VRepoBackHome,
            VRepoingHome,
            VBeforeCut,
            VLowTraverse,
            VBreakingMacro,
            VOVSPositionX1,
            VOVSPositionX2,
            VOVSPositionY1,
            VOVSEnable,
            VPipeLen1,
            VPipeLen2,
            VPipeLen3,
            VPipeLen4,
            VPipeLen5,
            VPipeLen6,
            VPipeLen7,
            VPipeLen8,
            VPipeLen9,
            VPipeLen10,
            VPipeDia,
            VPipeCount,
            VCurrentPipeLen,
            VModelXMin,
            VModelXMax,
            VModelYMin,
            VModelYMax,
            VModelZMin,
            VModelZMax,
            VDisableMacros,
            VZOffset,
            VZoneCount,
            VTraverseType,
            VAAxis,
            VUsingAAxis,
            VUnloaderType,
            VTraverseLength,
            VRepositionCount,
            VXNCOrigin,
            VYNCOrigin,
            VZNCOrigin,
            VFOToolingType,
            VMachineOriginZ,
            VMachineStrokeZ,
            VChuteDragPoint,
            VToolMCode1,
            VToolMCode2,
            VXLayoutNCOrg,
            VYLayoutNCOrg,
            VTorchCount,
            VTorchSpacing,
            VNibbleControl,
            VInPriorityPierce,
            VPierceAfterTab,
            VPartRotateAngle,
            VOVSPositionY2,
            VNozzleStartCorner,
            VNCOriginCorner,
            VNCOriginXOffset,
            VNCOriginYOffset,
            VChainCutting,
            VSpl5AxisMove,
            VG53Z,
            VPrePiercing,
            VChuteSizeX,
            VChuteSizeY,
            VChuteLocationX,
            VChuteLocationY,
            VLoadPositionOffset,
            VMTSRunning,
            VMultiTool,
            VLSheetMargin,                      // 288
            VRSheetMargin,
            VTSheetMargin,
            VBSheetMargin,
            VPartHolesArea,
            VTubeCorner,                        // 293
            VToolTechType,
            VSFData10,
            VSFData11,
            VSFData12,
            VSFData13,
            VSFData14,
            VTotalPatterns,
            VSliceSheet,                        // 301
            VUnloaderFlavor,                    // 302
            VNextMainProgNo,                    // 303
            VSFData15,
            VSFData16,
            VSFData17,
            VSFData18,
            VMultiToolGroup,                    // 308
            VSFData19,
            VSFData20,
            VSFData21,
            VSFData22,
            VSFData23,
            VSFData24,
            VBendRadius,                        // 315
            VLayoutAutosliceX,
            VPDGVersion,                        // 317
            VXMinShape,                         // 318
            VXMaxShape,
            VYMinShape,
            VYMaxShape,
            VOVS3DEnabled,
            VOVS3DProcess,
            VShearTime,                          // 324
            VStandoffDist,
            VPreMarking,
            VEndOfArc,
            VBevel2DCut,
            VLastToolingInPart,
            VElemNo,                             // 330
            VStitchCut,
            VLastVariable,                           // 332
            /// <summary>
            /// Dx and Dy are set explicitly to follow VLastVariable (332).
            /// </summary>
            Dx = 333, Dy = 334,
        };

        /// <summary>
        /// Set by ReadCutTo and ReadPierce and read by ReadCorner; being static, it is shared by
        /// all loads in the process.
        /// </summary>
        private static Point2 PtLast;
        /// <summary>
        /// Latest values of the matching PDL short variables, written by ReadPDLInt16 and shared
        /// process-wide.
        /// </summary>
        private static short snDwellTime;
        private static short snPartRemoval;
        private static short snPierceType;
    }
}
