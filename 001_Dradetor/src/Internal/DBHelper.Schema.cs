/*
 * Builds a SQL Server install script from reflected type metadata. WriteSchema first runs
 * GenerateTables, which attaches a new AuTable to every type marked with TableAttribute and fills
 * it with columns taken from the type's fields. It then passes those tables, ordered by Profile,
 * to SaveInstallSQL. SaveInstallSQL writes one create table statement per table, followed by that
 * table's unique constraints and indexes, and ends each statement with a "--x----x--" separator
 * line. WriteColumn renders one column definition and SQLType maps .NET type names to SQL type
 * names, so the call order matters: SaveInstallSQL only sees types whose Table was set by
 * GenerateTables.
 */
using System.Reflection;
using System.Security;

namespace Dradetor.Internal;

public static partial class DBHelper {

    public static void WriteSchema(List<AuType> types, string file) {
        GenerateTables(types);
        // Only types that received a table in GenerateTables reach the script, so GenerateTables
        // must run first.
        SaveInstallSQL(types.Where(t => t.Table != null).Select(x => x.Table).OrderBy(x => x.Profile).ToList(), file);
    }
    private static void GenerateTables(List<AuType> types) {
        // The parameter is reassigned to a new filtered list, so the caller's list keeps its
        // members and order.
        types = types.Where(type => type.Type.HasAttribute<TableAttribute>()).OrderBy(x => x.Type.GetCustomAttribute<TableAttribute>().Profile).ToList();
        if (types.IsBlank()) return;

        for (int ix = 0; ix < types.Count; ix++) {
            var type = types[ix];
            var tab_attr = type.Type.GetCustomAttribute<TableAttribute>(false);

            // The table is stored on the type as well as kept locally, because WriteSchema later
            // collects it from type.Table.
            var table = type.Table = new AuTable(tab_attr) { Owner = type };

            for (int k = 0; k < type.AllFields.Length; k++) {
                var field = type.AllFields[k];
                // AltName wins over Name; the result also prefixes composite sub-column names.
                var colName = field.AltName ?? field.Name;
                var fty = field.MType;
                if (field.MI.HasAttribute<SkipAttribute>(true)) continue;

                var fcol = field.GetCustomAttribute<ColumnAttribute>();
                // Without a ColumnAttribute a field still becomes a column, unless the table kind
                // is Done, where only attributed fields count.
                if (fcol == null) {
                    if (table.Kind == ETableKind.Done) continue;
                }
                else if (fcol.Flags == ECol.Skip) continue;
                // Fields declared on another type are dropped unless they are the ID; IsID on a
                // null attribute is false, so unattributed inherited fields are dropped too.
                if (field.Owner != type && !fcol.IsID()) continue;

                bool isvec = false;
                // On success IsVector replaces fty with the element type, and only non-byte
                // elements count as collections; otherwise fty is reset to the member type, since
                // the out argument may have overwritten it (byte[] would leave byte).
                if (fty.IsVector(out fty) && fty != typeof(byte)) {
                    // byte[] doesn't go here, but as a normal column
                    isvec = true;
                }
                else fty = field.MType;



                AuColumn col = null;

                // A composite field expands into one sub-column per instance field of its type,
                // named colName_subfield with default "0", so a field Pos with fields X and Y
                // yields Pos_X and Pos_Y.
                if (fcol != null && fcol.Flags == ECol.Composite) {
                    AuCompositeColumn extra;
                    table.Columns.Add(col =
                    extra = new AuCompositeColumn(field, fcol));
                    foreach (var subfld in field.MType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)) {
                        var subname = SQLType(XLator.NiceName(subfld.FieldType), fcol);
                        extra.Columns.Add( new AuColumn($"{colName}_{subfld.Name}", subname, table) { Default = "0" });
                    }
                } else {
                    var typestr = XLator.NiceName(field.FieldAuType.Type);
                    // Enums are typed by their underlying integral type, so an int-based enum maps
                    // to integer.
                    if (field.FieldAuType.Type.IsEnum) typestr = XLator.NiceName(Enum.GetUnderlyingType(field.FieldAuType.Type));
                    // Vector columns keep the element's plain name instead of an SQL type; they
                    // are marked as descendants below and never written as table columns.
                    var stype = isvec ? XLator.NiceName(fty) : SQLType(typestr, fcol);
                    table.Columns.Add(col = new AuColumn(field, stype, fcol));
                    if (isvec) col.Flags = ECol.Descendant | ECol.Collection;
                    // This runs after the vector flags, so an attribute with Descendant replaces
                    // Descendant|Collection with plain Descendant.
                    if (fcol?.Flags?.HasFlag(ECol.Descendant) == true) col.Flags = ECol.Descendant;
                }

                var def = field.Default;
                if (def != null) {
                    var defstr = def?.ToString() ?? "";
                    // Enum defaults are stored as their underlying number; string fields keep any
                    // default, even a blank one, while other types need non-blank text.
                    if (fty.IsEnum)
                        col.Default = Converter.Convert(def, Enum.GetUnderlyingType(fty))?.ToString() ?? "";
                    else if (fty == typeof(string) || !defstr.IsBlank())
                        col.Default = defstr;
                }
            }
        }
    }

    private static void SaveInstallSQL(List<AuTable> tables, string file) {
        if (tables.IsBlank()) return;

        var S = new AuSaveState();
        var miscSQL = new List<string>();

        for (var ix = 0; ix < tables.Count; ix++) {
            var table = tables[ix];
            // The list is cleared per table so each table's constraints follow its own create
            // statement.
            miscSQL.Clear();

            S.Write($"create table [{table.Name}]");
            S.Indent(" (");
            var anyWritten = false;
            for (int jx = 0; jx < table.Columns.Count; jx++) {
                AuColumn col = table.Columns[jx];
                // Descendant columns are not physical columns; a one-to-one child must still have
                // a companion column named after it plus "ID".
                if (col.IsDescendant()) {
                    if (col.IsDescendingChild()) {
                        var refColName = col.Name + "ID";
                        var col_ref = table.Columns.FirstOrDefault(x => x.Name == refColName);
                        Debug.Assert(col_ref != null);
                    }
                    continue;
                }
                // A comma goes before every written column except the first one written.
                if (anyWritten) S.Writeln(",");
                WriteColumn(col, table, S);
                anyWritten = true;
                if (col.HasFlags(ECol.Unique)) {
                    miscSQL.Add($"ALTER TABLE [{table.Name}] ADD CONSTRAINT [UNQ_{table.Name}_{col.Name}] UNIQUE ([{col.Name}])");
                }
                if (col.IsUID()) miscSQL.Add($"CREATE INDEX idx_{table.Name}_{col.Name} ON {table.Name} ([{col.Name}])");
            }
            // The table-level Unique text is a comma list; the constraint name joins the trimmed
            // parts, so Unique "A, B" on table T gives UNQ_T_A_B while the column list is used as
            // written.
            if (table.Unique.HasSome()) {
                S.Writeln();
                var uniques = table.Unique.Split(',');
                var uniqName = "UNQ_" + table.Name;
                foreach (var u in uniques) uniqName += "_" + u.Trim();
                miscSQL.Add($"ALTER TABLE [{table.Name}] ADD CONSTRAINT [{uniqName}] UNIQUE ({table.Unique})");
            }
            S.Outdent(")");
            S.Writeln("--x----x--");

            if (miscSQL.Count > 0) {
                miscSQL.ForEach(str => { S.Writeln(str); S.Writeln("--x----x--"); });
            }
        }
        File.WriteAllLines(file, S.Text);
    }
    private static void WriteColumn(AuColumn column, AuTable table, AuSaveState S) {
        if (column is AuCompositeColumn cc) {
            // Sub-columns are separated by commas with none after the last, because the caller
            // writes the comma before the next column.
            for (int zx = cc.Columns.Count - 1, ix = 0; ix <= zx; ix++) {
                WriteColumn(cc.Columns[ix], table, S);
                if (ix != zx) S.Writeln(",");
            }
            return;
        }

        S.Write("[{0}] {1}", column.Name, column.SQLType);
        if (column.IsRequired()) S.Write(" not null");
        if (column.IsPrimaryKey()) S.Write(" primary key");
        AuTable reftab = null;
        if (column.IsOwnedBy(out reftab)) {
            S.Write(" references {0} on delete cascade".Fmt(reftab.Name));
        }
        // Only a table without Base gets an identity key; a derived table's ID instead references
        // the root table's key with cascading delete.
        if (column.IsID()) {
            if (table.Base == null)
                S.Write(" identity");
            else
                S.Write(" references {0} on delete cascade".Fmt(table.Root.Name));
        }
        // Defaults are always written quoted, whatever the column type.
        if (column.Default != null) S.Write(" default '{0}'", column.Default);
    }
    private static string SQLType(string type, ColumnAttribute ca = null) {
        // The name is trimmed of spaces and '?' and lowercased before matching, so "Int32?"
        // becomes "int32" and maps to integer.
        type = type.Trim(' ', '?').ToLower();

        switch (type) {
            case "text": type = "nvarchar(256)"; break;
            case "bool" or "bit" or "boolean" or "yesno": type = "bit"; break;
            case "char": type = "nchar"; break;
            case "byte[]": type = "varbinary(max)"; break;
            case "byte" or "int8" or "tinyint": type = "tinyint"; break;
            case "short" or "int16" or "smallint": type = "smallint"; break;
            case "int" or "integer" or "int32": type = "integer"; break;
            case "long" or "ulong" or "int64" or "uint64" or "bigint": {
                type = "bigint";
                // A 64-bit field flagged RowVersion becomes a ROWVERSION column instead of bigint.
                if (HasFlags(ca, ECol.RowVersion)) type = "ROWVERSION";
                break;
            }
            case "guid": type = "uniqueidentifier"; break;
            case "float" or "double" or "single": type = "float"; break;
            case "real" or "number": type = "real"; break;
            case "uint16":
            case "uint32":
                throw new PXDebugError("Unsupported SQL type: '" + type + "'.");
            default:
            // Names starting with "string" become nvarchar sized by MaxLen, falling back to 64
            // when MaxLen is 0 or less or there is no attribute.
            if (type.StartsWith("string")) {
                type = "nvarchar";
                int maxlen = 64;
                if (ca != null && ca.MaxLen > 0) maxlen = ca.MaxLen;
                type += "({0})".Fmt(maxlen);
            }
            // Descendant columns get a null type; any other unmatched name is returned as the
            // lowercased input.
            if (ca != null && HasFlags(ca, ECol.Descendant)) type = null;
            break;
        }
        return type;
    }
    /// <summary>
    /// Appends "s" unless the name already ends in one: "User" gives "Users", "Status" stays
    /// "Status".
    /// </summary>
    internal static string Tablename(string name) => name.EndsWith("s") ? name : $"{name}s";

}
