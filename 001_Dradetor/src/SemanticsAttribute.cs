/*
 * Attribute tagging an enum, property or field with an ESemantics value that says what kind of
 * quantity it holds, plus sealed shorthand subclasses that each fix one value through a
 * parameterless constructor. Code that asks for SemanticsAttribute through reflection also finds
 * every subclass, since each derives from it. DatabaseAttribute additionally stores an
 * EFactoryData kind, and FilePathAttribute adds a folder flag and a Str title.
 */
namespace Dradetor
{
    [AttributeUsage(AttributeTargets.Enum | AttributeTargets.Property | AttributeTargets.Field)]
    public class SemanticsAttribute : Attribute
    {
        /// <summary>
        /// Value is fixed at construction; the private setter keeps it read-only outside the class.
        /// </summary>
        public SemanticsAttribute(ESemantics des) => Value = des;
        public ESemantics Value { get; private set; }
        /// <summary>
        /// Gives the enum member name, for example Angle for AngleAttribute.
        /// </summary>
        public override string ToString() => Value.ToString();
    }
    /// <summary>
    /// The subclasses declare no AttributeUsage, so they inherit the base's enum, property and
    /// field targets.
    /// </summary>
    public sealed class AngleAttribute : SemanticsAttribute
    {
        public AngleAttribute() : base(ESemantics.Angle) { }
    }
    public sealed class AreaAttribute : SemanticsAttribute
    {
        public AreaAttribute() : base(ESemantics.Area) { }
    }
    public sealed class CountAttribute : SemanticsAttribute
    {
        public CountAttribute() : base(ESemantics.Count) { }
    }
    public sealed class CustomerAttribute : SemanticsAttribute
    {
        public CustomerAttribute() : base(ESemantics.Customer) { }
    }
    public sealed class DatabaseAttribute : SemanticsAttribute
    {
        /// <summary>
        /// Kind is passed to the constructor but also has a public setter, so it can be changed
        /// after creation.
        /// </summary>
        public DatabaseAttribute(EFactoryData kind) : base(ESemantics.Database) { Kind = kind; }
        public EFactoryData Kind { get; set; }
    }
    public sealed class FileSizeAttribute : SemanticsAttribute
    {
        public FileSizeAttribute() : base(ESemantics.FileSize) { }
    }
    public sealed class FlatSizeAttribute : SemanticsAttribute
    {
        public FlatSizeAttribute() : base(ESemantics.FlatSize) { }
    }
    public sealed class ModelSizeAttribute : SemanticsAttribute
    {
        public ModelSizeAttribute() : base(ESemantics.ModelSize) { }
    }
    public sealed class LengthAttribute : SemanticsAttribute
    {
        public LengthAttribute() : base(ESemantics.Length) { }
    }
    public sealed class PointsAttribute : SemanticsAttribute
    {
        public PointsAttribute() : base(ESemantics.Points) { }
    }
    public sealed class MachineAttribute : SemanticsAttribute
    {
        public MachineAttribute() : base(ESemantics.Machine) { }
    }
    public sealed class PositionAttribute : SemanticsAttribute
    {
        public PositionAttribute() : base(ESemantics.Position) { }
    }
    public sealed class PercentAttribute : SemanticsAttribute
    {
        /// <summary>
        /// Maps to ESemantics.Percentage, whose name differs from the attribute name.
        /// </summary>
        public PercentAttribute() : base(ESemantics.Percentage) { }
    }
    public sealed class SpeedAttribute : SemanticsAttribute
    {
        public SpeedAttribute() : base(ESemantics.Speed) { }
    }
    public sealed class MarginAttribute : SemanticsAttribute
    {
        public MarginAttribute() : base(ESemantics.Margin) { }
    }
    public sealed class ClampsAttribute : SemanticsAttribute
    {
        public ClampsAttribute() : base(ESemantics.Clamps) { }
    }
    public sealed class DurationAttribute : SemanticsAttribute
    {
        public DurationAttribute() : base(ESemantics.Duration) { }
    }
    public sealed class DStampAttribute : SemanticsAttribute
    {
        public DStampAttribute() : base(ESemantics.DStamp) { }
    }
    public sealed class DueDateAttribute : SemanticsAttribute
    {
        public DueDateAttribute() : base(ESemantics.DueDate) { }
    }
    public sealed class FactoryAttribute : SemanticsAttribute
    {
        public FactoryAttribute() : base(ESemantics.Factory) { }
    }

    public sealed class ProfileAttribute : SemanticsAttribute
    {
        public ProfileAttribute() : base(ESemantics.Profile) { }
    }
    public sealed class PriorityAttribute : SemanticsAttribute
    {
        public PriorityAttribute() : base(ESemantics.Priority) { }
    }
    public sealed class TStampAttribute : SemanticsAttribute
    {
        public TStampAttribute() : base(ESemantics.TStamp) { }
    }
    public sealed class ToolingStatusAttribute : SemanticsAttribute
    {
        public ToolingStatusAttribute() : base(ESemantics.ToolingStatus) { }
    }
    public sealed class YesNoAttribute : SemanticsAttribute
    {
        public YesNoAttribute() : base(ESemantics.YesNo) { }
    }
    public sealed class UserAttribute : SemanticsAttribute
    {
        public UserAttribute() : base(ESemantics.User) { }
    }
    public sealed class WeightAttribute : SemanticsAttribute
    {
        public WeightAttribute() : base(ESemantics.Weight) { }
    }
    public sealed class FilePathAttribute : SemanticsAttribute
    {
        public FilePathAttribute() : base(ESemantics.FilePath) { }
        /// <summary>
        /// IsFolder and Title are not constructor parameters; they are set as named arguments, for
        /// example [FilePath(IsFolder = true)].
        /// </summary>
        public bool IsFolder { get; set; }
        public Str Title { get; set; }
    }
}
