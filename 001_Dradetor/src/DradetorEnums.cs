/*
 * Declares selector and option enums: rotation steps in degrees, a 64-bit flag selector for
 * grouping and filtering, a sort direction and user-account operations. Several ESelect names are
 * aliases of other members, so more than one name can test as the same flag.
 */
using System;

namespace Dradetor
{
    /// <summary>
    /// Each step's value is its angle in degrees. The Offset members add one, so D180Offset (181)
    /// and D360Offset (361) stay distinct from D180 and D360, and Any equals Free (0).
    /// </summary>
    public enum ERotationConstraint : int
    {
        Free = 0,
        D90 = 90,
        D180 = 180,         // mirrorable
        D180Offset = 181,   // not mirrorable
        D360 = 360,
        D360Offset = 361,
        Any = Free,
    }

    /// <summary>
    /// Function selector. Group flags together in the same enum to allow list split.
    /// </summary>
    [Flags]
    public enum ESelect : long
    {
        Nil = 0,

        /// <summary>
        /// Every member from here through SameJobItemRM is a single bit, 0x1 up to 0x20000000, so
        /// they combine with | and test with HasFlag.
        /// </summary>
        SameState = 0x00000001,
        SameMachine = 0x00000002,
        SameMaterial = 0x00000004,
        ThisPart = 0x00000008,
        /// <summary>
        /// Adding gives the same result as | here only because the bits are disjoint: SameState 0x1
        /// + SameMaterial 0x4 gives 0x5.
        /// </summary>
        SimilarParts = SameState + SameMaterial,

        SameCustomer = 0x00000010,

        SameLayoutMachine = 0x00000020,
        SameLayoutMaterial = 0x00000040,
        SameLayoutState = 0x00000080,
        SameLayoutPriority = 0x00000100,
        SameLayoutSheet = 0x00000200,
        SameBendCount = 0x00000400,
        SameErrorCode = 0x00000800,

        SameJobID = 0x00001000,
        SameJobItemRef = 0x00002000,
        SameJobItemCustomer = 0x00004000,
        SameJobItemDueDate = 0x00008000,
        SameJobItemPriority = 0x00010000,
        SameLayoutLTTPage = 0x00020000,
        SameJobPart = 0x00040000,
        SameLayoutPart = 0x00080000,

        SamePartGrain = 0x00100000,
        SameLayoutGrain = 0x00200000,
        OutOfDate = 0x00400000,
        TwinlineLayouts = 0x00800000,
        SamePartTwinlined = 0x01000000,
        SameRemnantState = 0x02000000,
        SamePartCustomer = 0x04000000,

        SameToolingUserEdited = 0x08000000,
        SamePartUserEdited = 0x10000000,
        SameJobItemRM = 0x20000000,

        /// <summary>
        /// 0x803 breaks down as SameErrorCode 0x800, SameMachine 0x2 and SameState 0x1.
        /// </summary>
        SimilarToolings = 0x00000803,  // machine, state, error code,
        None = Nil,
        /// <summary>
        /// From here on, a name set to an existing member is an alias that shares its bit. Only the
        /// 1L shifts add new bits, numbered 30 through 52.
        /// </summary>
        Bends = SameBendCount, BySameCustomer = SameCustomer, BySameJobItemCustomer = SameJobItemCustomer,
        /// <summary>
        /// The L suffix keeps each shift in 64 bits, which the long backing type needs: BySize,
        /// 1L&lt;&lt;32, is 0x100000000 and cannot fit in an int.
        /// </summary>
        BySameOrderID = 1L<<30, BySameState = SameState, BySideCount = 1L<<31, BySize = 1L<<32,
        Customer = SameCustomer, Doc = 1L<<33, DueDate = SameJobItemDueDate, Edited = 1L<<34,
        ErrorCode = SameErrorCode, Grain = SamePartGrain, HasFoil = 1L<<35, JobCustomer = SameJobItemCustomer,
        JobID = SameJobID, JobItemDueDate = SameJobItemDueDate, JobItemPriority = SameJobItemPriority,
        JobPart = SameJobPart, JobRef = SameJobItemRef, LTTPage = SameLayoutLTTPage, Layout = 1L<<36,
        LayoutDirty = 1L<<37, LayoutGrain = SameLayoutGrain, LayoutHasTwinline = 1L<<38,
        LayoutLTTPage = SameLayoutLTTPage, LayoutPart = SameLayoutPart, LayoutRemnantState = SameRemnantState,
        Machine = SameMachine, MachineNot = 1L<<39, ManualFix = 1L<<40, Material = SameMaterial,
        OutOfDateLayouts = OutOfDate, Part = 1L<<41, PartBendCount = SameBendCount, PartCanTwinline = 1L<<42,
        PartCustomer = SamePartCustomer, PartGrain = SamePartGrain, PartJob = SameJobPart,
        PartJobCustomer = SameJobItemCustomer, PartJobRef = SameJobItemRef, PartMaterial = SameMaterial,
        PartMaterial2 = 1L<<43, PartState = SameState, PartUserEdited = SamePartUserEdited, Phase = 1L<<44,
        Priority = SameLayoutPriority, RM = SameJobItemRM, RMNot = 1L<<45, RawMaterial = SameJobItemRM,
        Remnant = 1L<<46, SameDueDate = SameJobItemDueDate, SameJobRef = SameJobItemRef,
        SamePriority = SameJobItemPriority, Sheet = SameLayoutSheet, State = SameState, StateNot = 1L<<47,
        ThisParent = 1L<<48, Toggle = 1L<<49, ToolingError = SameErrorCode, ToolingStatus = 1L<<50,
        ToolingStatus2 = 1L<<51, ToolingUserEdited = SameToolingUserEdited, Twinline = TwinlineLayouts,
        Twinlined = SamePartTwinlined, WithGrain = 1L<<52,
    };

    /// <summary>
    /// The values are signs, so multiplying a comparison result by one keeps it (Asc), reverses it
    /// (Desc) or zeroes it (None).
    /// </summary>
    public enum SortOrder { Desc = -1, None = 0, Asc = +1 }

    /// <summary>
    /// The five base operations take 0 to 4. Every other name aliases one of them, so NEW, Add and
    /// NewUser all compare equal.
    /// </summary>
    public enum EUserOp { Login, NewUser, EditUser, ChangePassword, ShowInformation,
        LOGIN = Login, NEW = NewUser, EDIT = EditUser, CHPASSWD = ChangePassword, Add = NewUser, Modify = EditUser, Password = ChangePassword }
}
