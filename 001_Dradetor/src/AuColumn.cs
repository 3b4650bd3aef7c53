/*
 * Describes one database column of an AuTable. It is built either from a name and SQL type, or
 * from a reflected AuField plus its ColumnAttribute. Each column made by the public or internal
 * constructor registers itself in a static map keyed by "Table.Name", where Get finds it. Setting
 * Field also points that field back at this column, keeping the pair linked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Dradetor.Internal;

namespace Dradetor;

public class AuColumn : IField
{
    private string mName;

    public string SQLType; //i.e. nvarchar(max) instead of varchar(1000)
    public int? MaxLen;
    public AuTable Table;

    AuField mField;
    public ECol? Flags;
    public AuTableRef References;

    public string Default;

    protected AuColumn() { }
    public AuColumn(string name, string sqltype, AuTable owner, Str? fname = default, ESemantics sem = ESemantics.None)
    {
        Name = name;
        SQLType = sqltype;
        Table = owner;

        // FullName is built from Table.Name and Name, so both must be set first. A later column
        // with the same full name replaces this entry.
        sAll[FullName] = this;

        mFName = fname;
        Semantics = sem;
    }

    /// <summary>
    /// The field's AltName is used as the column name when present, and the owning type's table
    /// becomes the column's table.
    /// </summary>
    internal AuColumn(AuField field, string sqltype, ColumnAttribute col) : this(field.AltName ?? field.Name, sqltype, field.Owner.Table)
    {
        Field = field;

        var s = DBHelper.GetCustomAttribute<SemanticsAttribute>(field);
        if (s != null)
            Semantics = s.Value;

        if (col != null)
        {
            Flags = col.Flags;

            MaxLen = col.MaxLen;
            // A MaxLen of zero or less means no limit and is stored as null.
            if (MaxLen <= 0)
                MaxLen = null;

            // Flags equal to ECol.Default are stored as null, so null means no explicit flags.
            if (Flags == ECol.Default)
                Flags = null;

            if (col.Link != null)
            {
                // If the linked type has no TableAttribute, References stays null.
                var ta = col.Link.GetCustomAttribute<TableAttribute>();
                if (ta != null)
                    References = new AuTableRef { Profile = ta.Profile, Kind = col.LinkType };
            }
        }
    }

    public string Name
    {
        get { return mName; }
        set { mName = value; }
    }

    public AuField Field
    {
        get => mField;
        internal set
        {
            mField = value;
            mField.Column = this;
        }
    }

    ESemantics? mSemantics;
    public ESemantics Semantics
    {
        get { return mSemantics ?? ESemantics.None; }
        // None is stored as null, and the getter maps null back to None.
        private set { if (value == ESemantics.None) mSemantics = null; else mSemantics = value; }
    }

    string mFullName;
    /// <summary>
    /// Cached on first read, so later changes to Name or Table do not change it or the registry
    /// key.
    /// </summary>
    public string FullName { get { return mFullName ??= $"{Table.Name}.{Name}"; } }

    Str? mFName;
    /// <summary>
    /// An fname passed to the constructor wins, then the field's FName, else Str.Nil. The result is
    /// cached on first read.
    /// </summary>
    public Str FName { get { return mFName ??= Field?.FName ?? Str.Nil; } }

    public override string ToString() { return FullName; }

    static Dictionary<string, AuColumn> sAll = new Dictionary<string, AuColumn>();
    public static AuColumn Get(string fullname)
    {
        // Returns null for an unknown full name.
        sAll.TryGetValue(fullname, out var ret);
        return ret;
    }

    /// <summary>
    /// The parameterless constructor does not register the column, so this adds it to the map.
    /// </summary>
    internal void PostLoad() => sAll[FullName] = this;
}
