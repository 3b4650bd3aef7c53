/*
 * Describes an AuType's database table: its own columns, settings from the TableAttribute, and its
 * inheritance chain through Owner.Base. Root builds the chain and caches it in mHierarchy, which
 * the Hierarchy getter relies on. AllColumns walks the chain root first, and GetColumn searches
 * this table and then its bases.
 */
using Dradetor.Internal;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor;

public sealed class AuTable
{
    public List<AuColumn> Columns = new List<AuColumn>();

    AuColumn mIDColumn;
    AuTable[] mHierarchy;

    public P Profile;
    public string Name;
    public AuType Owner;
    public string Unique;
    public bool? TableEvent;
    public ETableKind? Kind;

    AuTable() { }
    internal AuTable(TableAttribute ta)
    {
        Profile = ta.Profile;
        Name = DBHelper.Tablename(ta.Name);
        Unique = ta.Unique;
        TableEvent = ta.TableEvent;

        // A default Kind leaves the field null.
        if (ta.Kind != default)
            Kind = ta.Kind;
    }

    public AuTable Base { get { return Owner?.Base?.Table; } }

    /// <summary>
    /// Cached once found. If no ID column exists it stays null and is searched again on the next
    /// read.
    /// </summary>
    public AuColumn IDColumn { get { return mIDColumn ??= Columns.FirstOrDefault(c => c.IsID()); } }

    public AuTable[] Hierarchy
    {
        get
        {
            if (mHierarchy != null)
                return mHierarchy;
            // Reading Root fills mHierarchy as a side effect.
            Except.NullCheck(Root, "Root");

            return mHierarchy;
        }
    }

    internal void PostLoad() => Columns.ForEach(x => x.PostLoad());

    public AuTable Root
    {
        get
        {
            // For C deriving from B, which derives from A, the chain is [C, B, A] and the root is
            // A. The array is cached, so later changes to bases are not seen.
            if (mHierarchy != null)
                return mHierarchy[mHierarchy.Length - 1];

            var root = new List<AuTable>() { this };

            for (var t = Base; t != null; t = t.Base)
                root.Add(t);

            mHierarchy = root.ToArray();
            return mHierarchy[mHierarchy.Length - 1];
        }
    }

    public IEnumerable<AuColumn> AllColumns
    {
        get
        {
            return Hierarchy.Reversed().SelectMany(x => x.Columns);
        }
    }

    string[] mUniqueFields;
    public IEnumerable<AuColumn> UniqueColumns
    {
        get
        {
            // A non-blank Unique list, split as CSV and cached, takes priority over per-column
            // Unique flags.
            if (!Unique.IsBlank())
                return AllColumns.Where(x => (mUniqueFields ??= Unique.SplitCSV()).Contains(x.Name));
            else
                return AllColumns.Where(x => x.HasFlags(ECol.Unique));
        }
    }

    public AuColumn GetColumn(string name)
    {
        if (Columns != null)
            foreach (var i in Columns)
                if (i.Name == name)
                    return i;

        if (Base != null)
            return Base.GetColumn(name);

        return null;
    }

    public override string ToString() { return Name; }

    /// <summary>
    /// Each column is matched to its owner's field by column name.
    /// </summary>
    internal void SetupColumnFields() => Columns.ForEach(x => x.Field = Owner.GetField(x.Name));
}
