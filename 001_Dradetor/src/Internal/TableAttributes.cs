namespace Dradetor
{
    /// <summary>
    /// Column flags of the ORM: how a field is stored in its table. Default (0) means no flag.
    /// </summary>
    [Flags]
    public enum ECol
    {
        Default = 0,
        ID = 0x0001,
        PK = 0x0002,
        FK = 0x0004,
        Name = 0x0008,
        Required = 0x0010,
        RowVersion = 0x0020,
        SetOnCreate = 0x0040,
        SetOnUpdate = 0x0080,
        Skip = 0x0100,
        UID = 0x0200,
        Unique = 0x0400,
        Composite = 0x0800,
        Collection = 0x1000,
        Descendant = 0x2000,
        Counter = 0x4000,
    }
}

namespace Dradetor.Internal
{
    /// <summary>
    /// Marks a class as stored in a table of the given profile.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TableAttribute : Attribute
    {
        public TableAttribute(P profile, string name = null)
        {
            Profile = profile;
            // Without a name the table is named after its profile (AuTable adds the plural "s").
            Name = name ?? profile.ToString();
        }

        public P Profile { get; }
        public string Name { get; set; }
        public string Unique { get; set; }
        public bool TableEvent { get; set; }
        public ETableKind Kind { get; set; }
    }

    /// <summary>
    /// Marks a field or property as a column, with its flags, length and the table it links to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public ColumnAttribute() { }
        public ColumnAttribute(ECol flags) { Flags = flags; }

        public ECol? Flags { get; private set; }
        public int MaxLen { get; set; }
        public Type Link { get; set; }
        public ERelation LinkType { get; set; }
    }
}
