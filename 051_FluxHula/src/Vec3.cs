namespace Flux.Hula;

/// <summary>
///   A simple structure for x/y/z values
/// </summary>
public struct Vec3
{
    /// <summary>
    /// Plain mutable value type, so copies are independent and fields may be set directly.
    /// </summary>
    public double X;
    public double Y;
    public double Z;

    /// <summary>
    /// Internal constructor, so outside code fills the fields through the public setters or the
    /// default zero value.
    /// </summary>
    internal Vec3(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }
}
