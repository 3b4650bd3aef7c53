namespace Dradetor.Internal;

/// <summary>
/// What DBHelper.SetDefault did to a column: set a default, kept the value, and whether the column
/// is to be saved.
/// </summary>
[Flags]
public enum SetDefaultResult
{
    Unset = 0,
    Set = 1,
    Keep = 2,
    Save = 4,
}
