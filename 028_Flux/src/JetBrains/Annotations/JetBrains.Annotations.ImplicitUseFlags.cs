using System;

namespace JetBrains.Annotations;

/// <summary>
/// Gives a hint to ReSharper that some classes are instantiated implicitly.
/// </summary>
[Flags]
public enum ImplicitUseKindFlags
{
    /// <summary>
    /// Default already combines three flags, so testing for it needs HasFlag on every bit.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

    /// <summary>
    /// Accessed or assigned from code somehow (reading, writing field, etc.).
    /// </summary>
    Access = 1 << 0,

    /// <summary>
    /// Accessed or assigned from code somehow (reading or writing)
    /// </summary>
    Assign = 1 << 1,

    /// <summary>
    /// Instantiated with fixed constructor signature (i.e. with parameterless constructor).
    /// </summary>
    InstantiatedWithFixedConstructorSignature = 1 << 2,

    /// <summary>
    /// Instantiated by DI container. Any constructor with any signature can be used.
    /// </summary>
    InstantiatedNoFixedConstructorSignature = 1 << 3
}

/// <summary>
/// Gives a hint to ReSharper that this symbol might be used dynamically from the usage context.
/// </summary>
[Flags]
public enum ImplicitUseTargetFlags
{
    /// <summary>
    /// Itself is declared after Default, which C# permits in enum initializers.
    /// </summary>
    Default = Itself,
    Itself = 1 << 0,

    /// <summary>
    /// Member of marked type needs to be marked with the attribute too.
    /// Ex: A method inside of a marked type is not also marked, and will be considered not-used
    /// </summary>
    Members = 1 << 1,
    WithInheritors = 1 << 2,
    /// <summary>
    /// WithMembers equals 3; WithInheritors is not part of it.
    /// </summary>
    WithMembers = Itself | Members
}
