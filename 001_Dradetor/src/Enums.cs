/*
 * Collects value enums for edit modes, render options, severity, relations, file-picker kinds,
 * field semantics, sheet kinds, stream tactics, surfaces, technologies, temporary flags,
 * treatments, type kinds, update modes and winding. Several enums carry aliases that share a value
 * with another name. ERender, ERelation and ETmpFlag are the only ones marked as flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dradetor
{
    public enum EditOption : int { None = 0, CanEdit, ReadOnly,
    View, FromDocVM, NewVersion, };

    [Flags]
    public enum ERender : int
    {
        Image = 0x0001,
        Figure = 0x0004,
        Animation = 0x0010,
        LastFrame = 0x0020,
        SmallerSize = 0x0040,

        /// <summary>
        /// Sums act as bit unions because the parts are disjoint: Animation 0x10 + Image 0x1 gives
        /// 0x11.
        /// </summary>
        AnimationImage = Animation + Image,
        AnimationFigure = Animation + Figure,
        Animate = Animation, Final = LastFrame, Thumb = SmallerSize,
    }


    public enum ES { Error, Warning, Note };

    [Flags]
    public enum ERelation : int
    {
        /// <summary>
        /// OneOne is zero, so HasFlag(OneOne) is true for every value and only an equality test can
        /// pick it out.
        /// </summary>
        OneOne = 0,
        OneMany = 0x0001,
        ManyOne = 0x0002,
        ManyMany = 0x0004,
        Owner = 0x0008,
    }

    public enum ESelectFile : int
    {
        Parts = 37,
        Jobs = 27,
        Assemblies = 38,
        Orders = 26,
        FlatParts = 99999,
        Turrets = 100000,
        /// <summary>
        /// AssignCAD and LaserShapes follow Turret implicitly and take 100001 and 100002. TXT and
        /// CSV are bits 21 and 22, above every other value.
        /// </summary>
        DesignFiles = 0, Job = Jobs, JobFiles = Jobs, FlatFile = FlatParts, Turret = Turrets, AssignCAD, LaserShapes, TXT = 0x200000, CSV = 0x400000,
    }

    public enum ESemantics : int
    {
        None = 0,
        Angle,
        Area,
        Bound2,
        Bound3,
        Count,
        Error,
        Degree,
        FileSize,
        FlatSize,
        Length,
        Margin,
        ModelSize,
        Machine,
        LinearForce,
        Percentage,
        Position,
        Profile,
        Speed,
        Duration,
        State,
        Status,
        Time,
        TStamp,
        User,
        YesNo,
        Weight,
        MiscPartField,
        ToolingStatus,
        DStamp,
        Database,
        Clamps,
        Factory,
        DueDate,
        FilePath,
        Material,
        Priority,
        Customer,
        PartOrder,
        Points,
        Unknown,
        NCOut,
        RepOut,
        JobItemStatus,
        NestPartRotation,
        HeatNumber,
        CSVOut,
        ErrorCode,
        /// <summary>
        /// The implicit run ends with ErrorCode at 47, so AnyString continues at 48. Highlight and
        /// Highlighted are bits 16 and 17, clear of the sequential values, which stop at 92.
        /// </summary>
        AnyString = 48, Auto = 49, Bound = 50, Checkmark = 51, Clamp = 52, DateTime = 53, Dropdown = 54, Due = 55,
        EditableAC = 56, EditableDate = 57, EditableText = 58, ExeFile = 59, Fault = 60, Highlight = 0x10000,
        Highlighted = 0x20000, InputFile = 63, Integer = 64, Level = 65, Margin2 = 66, Misc = 67, MiscField = 68,
        Model = 69, Name = 70, NestDur = 71, Nip_Speed = 72, Number = 73, NumberList = 74, OutputFile = 75,
        Panel = 76, Pick = 77, Picklist = 78, PrinterItemW = 79, Quantity = 80, RunTime = 81, Scope = 82, Size = 83,
        Slope = 84, StockItem = 85, String = 86, Toggle = 87, Tool = 88, Unassigned = 89, W_per_m = 90, flat = 91,
        obj = 92,
    }

    public enum ESheetFlag : short
    {
        Normal = 0,
        Remnant = 1,
        Irregular = 2,
        Layout = 4,
        /// <summary>
        /// CutSheet (9) is not a single bit: it holds Remnant's bit 0 plus bit 3, so a bitwise test
        /// for Remnant also matches it.
        /// </summary>
        CutSheet = 9,
        Wizard = 16,
    }

    public enum EStreamTactic : int
    {
        Unset = 0,
        Stream,
        Skip,
        Uplink,
        Rung,
        ById,
        ByGuid,
        Ambient,
        Undef = Unset,
    }

    public enum ESurface : int
    {
        Std = 0,
        Matte,
        Ground,
        FineGround,
        Polished,
        HotRolled,
        ColdRolled,
        Annealed,
        Hardened,
        Anodized,
    }

    public enum ETech : int
    {
        None = 0,
        Laser = 1,
        Punch = 2,
        Hybrid = 3,
        Waterjet = 4,
        Fold = 8,
        Bend = 16,
        Plasma = 32,
        Custom = 256,
        /// <summary>
        /// Cuts is 1|2|4|32 = 39 and Bends is 8|16 = 24. Hybrid (3) equals Laser|Punch.
        /// </summary>
        Cuts = Laser | Punch | Waterjet | Plasma,
        Bends = Fold | Bend,
        NC3 = Bend,
        Abw = Bend, Bending = Bend, Folding = Fold, Hydraulic = Bend, SST = 512, _Undefined = None,
    }

    [Flags]
    public enum ETmpFlag : long
    {
        None = 0,
        OutputsDeleted = 0x0001,
        NoDeleteToolingOutputs = 0x0002,
        PartnameResolved = 0x0004,
        NoDBSave = 0x0008,
        CutPartOnScrap = 0x0010,
    }

    public enum ETreatment : int
    {
        None = 0,
        ElectroGalv,
        HotDipGalv,
        Galv,
        Primered,
        Scaled,
    }

    public enum ETypeKind : int
    {
        Unknown = 0,
        Class,
        Struct,
        Primitive,
        List,
        Dict,
        Enum,
        ByteArray,
        Nullable,
        Zero = Unknown,
        /// <summary>
        /// Void restarts the numbering at 100, so Type, Interface, IntPtr and Func take 101 to 104.
        /// </summary>
        Void = 100,
        Type,
        Interface,
        IntPtr,
        Func,
    }

    public enum EUpdate : int
    {
        Default = 0,
        UpdateWorking,
        NotSame,
        Delete,
    }

    public enum EWinding : int
    {
        CCW = 1,
        /// <summary>
        /// CW is zero, so an unset EWinding reads as CW rather than Unknown.
        /// </summary>
        CW = 0,
        Unknown = 2,
    }
}
