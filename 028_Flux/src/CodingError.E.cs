namespace Flux;

public partial class CodingError
{
    /// <summary>Numbers of the coding-error messages (wad:core/codingerror.txt).</summary>
    public static class E
    {
        public const int NotSupported = 1;
        public const int ModifyFrozen = 2;
        public const int LastSegmentIsNeeded = 3;
        public const int SliceNegParam = 4;
        public const int ObtuseSlice = 5;
        public const int ReverseSlice = 6;
    }
}

/// <summary>Numbers of the coding-error messages of the nesting code (wad:core/codingerror.txt).</summary>
public static class CodingErrors
{
    public const int NFP_Different_Binding_Conditions = 7;
}

/// <summary>Numbers of the coding-error messages of the viewer.</summary>
public static class Err
{
    public const int SceneDisposed = 100;
}
