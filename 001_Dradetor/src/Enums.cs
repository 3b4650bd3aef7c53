using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dradetor
{
    /// <summary>
    /// None is zero, so a default-initialized field reads as None rather than CanEdit or ReadOnly.
    /// </summary>
    public enum EditOption : int { None = 0, CanEdit, ReadOnly,
    View, };

    /// <summary>
    /// Members are single bits combined by OR. 0x0002 and 0x0008 are unused, so new single-bit
    /// members can take them without overlapping.
    /// </summary>
    [Flags]
    public enum ERender : int
    {
        Image = 0x0001,
        Figure = 0x0004,
        Animation = 0x0010,
        LastFrame = 0x0020,
        SmallerSize = 0x0040,

        /// <summary>
        /// Addition equals OR here only because the bits are disjoint: Animation + Image = 0x0011.
        /// Adding overlapping members would carry into another bit.
        /// </summary>
        AnimationImage = Animation + Image,
        AnimationFigure = Animation + Figure,
    }


    public enum ES { Error, Warning, Note };

    /// <summary>
    /// OneOne is zero, so it cannot be tested with HasFlag. HasFlag(OneOne) is true for every
    /// value. Test for it by comparing to zero.
    /// </summary>
    [Flags]
    public enum ERelation : int
    {
        OneOne = 0,
        OneMany = 0x0001,
        ManyOne = 0x0002,
        ManyMany = 0x0004,
        Owner = 0x0008,
    }

    /// <summary>
    /// These numbers are explicit and non-contiguous, so they are compared against stored or
    /// external values. Renumbering a member changes what it matches.
    /// </summary>
    public enum ESelectFile : int
    {
        Parts = 37,
        Jobs = 27,
        Assemblies = 38,
        Orders = 26,
        FlatParts = 99999,
        Turrets = 100000,
    }

    /// <summary>
    /// Numbering is implicit from None = 0. Inserting or reordering a member shifts the numeric
    /// value of every later one, so new members go at the end.
    /// </summary>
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
    }

    /// <summary>
    /// This is not a [Flags] enum. CutSheet = 9 is not a single bit, so values are compared whole
    /// rather than masked.
    /// </summary>
    public enum ESheetFlag : short
    {
        Normal = 0,
        Remnant = 1,
        Irregular = 2,
        Layout = 4,
        CutSheet = 9,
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

    /// <summary>
    /// The values are powers of two, but the enum is not marked [Flags]. Hybrid = 3 equals Laser |
    /// Punch numerically.
    /// </summary>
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
        Cuts = Laser | Punch | Waterjet | Plasma,
        Bends = Fold | Bend,
        NC3 = Bend,
    }

    /// <summary>
    /// The underlying type is long, so there is room for up to 64 bits.
    /// </summary>
    [Flags]
    public enum ETmpFlag : long
    {
        None = 0,
        OutputsDeleted = 0x0001,
        NoDeleteToolingOutputs = 0x0002,
        PartnameResolved = 0x0004,
        NoDBSave = 0x0008,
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

    /// <summary>
    /// CW is zero, so an uninitialized EWinding reads as CW, not Unknown.
    /// </summary>
    public enum EWinding : int
    {
        CCW = 1,
        CW = 0,
        Unknown = 2,
    }
}
