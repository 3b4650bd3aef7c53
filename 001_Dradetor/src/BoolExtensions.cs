namespace Dradetor;

public static class BoolExtensions
{
    public static bool IsTrue(this bool b) => b;
    public static bool IsTrue(this bool? b) => b == true;

    /// <summary>Sets the flag and returns its previous value.</summary>
    public static bool Set(ref this bool b, bool value)
    {
        var old = b;
        b = value;
        return old;
    }
}
