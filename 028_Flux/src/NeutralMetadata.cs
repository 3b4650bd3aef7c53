/*
 * Declares attributes that annotate fields, properties, classes, structs and enums with defaults,
 * display names, numeric ranges, decimal places, units and marker flags. Each class only stores
 * its constructor arguments in readonly fields or carries no data at all. Their values are read
 * back through reflection on the annotated member. The unit attributes are fixed-value subclasses
 * of one semantics attribute, so finding that base type also finds them.
 */
#region

using System;

#endregion

namespace Flux
{
    /// <summary>
    /// Default value attribute for fields
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class AuDefaultAttribute : System.Attribute
    {
        /// <summary>
        /// C# only allows constants, typeof expressions, enum values and one-dimensional arrays of
        /// these as attribute arguments, so this holds one of those or null, boxed as object.
        /// </summary>
        public readonly object Default;

        public AuDefaultAttribute(object def)
        {
            Default = def;
        }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class AuPrimitiveAttribute : System.Attribute
    {
    }

    /// <summary>
    /// MeansImplicitUse tells JetBrains code analysis that annotated properties count as used even
    /// when no code references them directly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    [JetBrains.Annotations.MeansImplicitUse]
    public sealed class AuIncludeAttribute : System.Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field)]
    public class DecimalAttribute : System.Attribute
    {
        public readonly int Decimals;

        // positional arguments
        public DecimalAttribute(int d)
        {
            Decimals = d;
        }
    }

    /// <summary>
    /// Without AttributeUsage the defaults apply: any target, at most one instance per member,
    /// inherited by derived members.
    /// </summary>
    public sealed class EccentricAttribute : System.Attribute
    {
    }

    public sealed class GroupNomAttribute : System.Attribute
    {
        public readonly int StrID;

        public GroupNomAttribute(int n)
        {
            StrID = n;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubModifyAttribute : System.Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class ImmutableAttribute : System.Attribute
    {
    }

    /// <summary>
    /// Each constructor sets one field and leaves the other at its default, null for ImageFilename
    /// or 0 for StrID.
    /// </summary>
    public sealed class InfoAttribute : System.Attribute
    {
        // positional arguments
        public readonly string ImageFilename;
        public readonly int StrID;

        public InfoAttribute(string imageFilename)
        {
            ImageFilename = imageFilename;
        }

        public InfoAttribute(int strID)
        {
            StrID = strID;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InvertUIAttribute : System.Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class MultiLineAttribute : System.Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Field)]
    public sealed class NoGangAttribute : System.Attribute
    {
    }

    /// <summary>
    /// As with InfoAttribute, only one of StrID and Str is set per instance, and the other stays 0
    /// or null.
    /// </summary>
    public sealed class NomAttribute : System.Attribute
    {
        // positional arguments
        public readonly int StrID;
        public readonly string Str;

        // if the str val is meant to be interpreted as a string id (for localization)
        public NomAttribute(int n)
        {
            StrID = n;
        }

        // if the str val is meant to be interpreted as raw text
        public NomAttribute(string s)
        {
            Str = s;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class OrderedAttribute : System.Attribute
    {
    }

    /// <summary>
    /// AllowMultiple lets one member carry several ranges, so a reader must expect more than one
    /// instance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class RangeAttribute : System.Attribute
    {
        public readonly double Max;
        public readonly double Min;
        public readonly double Step;

        /// <summary>
        /// The constructor only stores the values: min greater than max is kept as given, and step
        /// defaults to 0.
        /// </summary>
        public RangeAttribute(double min, double max, double step = 0)
        {
            // store values
            Min = min;
            Max = max;
            Step = step;
        }
    }

    public sealed class SalientAttribute : System.Attribute
    {
    }

    /// <summary>
    /// Not sealed, so each unit attribute below is a subclass with a fixed Value: [Length] carries
    /// the same Value as [Semantics(ESemantics.Length)].
    /// </summary>
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field)]
    public class SemanticsAttribute : System.Attribute
    {
        public readonly ESemantics Value;

        public SemanticsAttribute(ESemantics des)
        {
            Value = des;
        }
    }

    /// <summary>
    /// AttributeUsage is itself marked inherited, so these subclasses keep the base's allowed
    /// targets of enum, property and field.
    /// </summary>
    public sealed class AngleAttribute : SemanticsAttribute
    {
        public AngleAttribute() : base(ESemantics.Angle)
        {
        }
    }

    public sealed class DegreeAttribute : SemanticsAttribute
    {
        public DegreeAttribute() : base(ESemantics.Degree)
        {
        }
    }

    public sealed class AreaAttribute : SemanticsAttribute
    {
        public AreaAttribute() : base(ESemantics.Area)
        {
        }
    }

    public sealed class ForceAttribute : SemanticsAttribute
    {
        public ForceAttribute() : base(ESemantics.Force)
        {
        }
    }

    public sealed class LengthAttribute : SemanticsAttribute
    {
        public LengthAttribute() : base(ESemantics.Length)
        {
        }
    }

    public sealed class WeightAttribute : SemanticsAttribute
    {
        public WeightAttribute() : base(ESemantics.Weight)
        {
        }
    }

    public sealed class LinearForceAttribute : SemanticsAttribute
    {
        public LinearForceAttribute() : base(ESemantics.LinearForce)
        {
        }
    }

    public sealed class PositionAttribute : SemanticsAttribute
    {
        public PositionAttribute() : base(ESemantics.Position)
        {
        }
    }

    /// <summary>
    /// Maps to ESemantics.Percentage; the enum member's name differs from the attribute's.
    /// </summary>
    public sealed class PercentAttribute : SemanticsAttribute
    {
        public PercentAttribute() : base(ESemantics.Percentage)
        {
        }
    }

    public sealed class SpeedAttribute : SemanticsAttribute
    {
        public SpeedAttribute() : base(ESemantics.Speed)
        {
        }
    }

    public sealed class TimeAttribute : SemanticsAttribute
    {
        public TimeAttribute() : base(ESemantics.Time)
        {
        }
    }

    public sealed class AngularSpeedAttribute : SemanticsAttribute
    {
        public AngularSpeedAttribute() : base(ESemantics.AngularSpeed)
        {
        }
    }

    /// <summary>
    /// Pure marker with no AttributeUsage, so it is accepted on any target.
    /// </summary>
    public sealed class SkipAttribute : System.Attribute
    {
    }

    public sealed class SkipValdanoAttribute : System.Attribute
    {
    }

    public sealed class NeverInvisibleAttribute : System.Attribute
    {
    }

    /// <summary>
    /// In these files it marks private parameterless deserializing constructors, which JetBrains
    /// analysis would otherwise report as unused.
    /// </summary>
    [JetBrains.Annotations.MeansImplicitUse]
    public sealed class UsedAttribute : System.Attribute
    {
    }
}
