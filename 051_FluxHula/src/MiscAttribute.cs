using System;

namespace Flux.Hula;

public class MiscAttribute
{
    /// <summary>
    ///   Name of the attribute
    /// </summary>
    public string Name;

    /// <summary>
    ///   String represenation of the attributes value. Coudl be a pdm number
    /// </summary>
    public string Value;

    /// <summary>
    /// Formats as Name=Value, for example "Mass=12".
    /// </summary>
    public override string ToString()
    {
        return $"{Name}={Value}";
    }
};
