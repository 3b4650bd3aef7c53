/*
 * Extension helpers that read and write an AuColumn's backing property on an entity object, work
 * out default values and test column flags. SetDefault ties them together: it fills automatic
 * columns (timestamp, user, profile, unique id) or falls back to DefaultValue for empty columns on
 * creation, and reports through SetDefaultResult flags whether a value was set, kept or should be
 * saved. Every flag test goes through HasFlags, which treats a null column or null flags as having
 * none. GetCustomAttribute looks for an attribute on the member and then on the property named by
 * AltName.
 */
using System.Reflection;

namespace Dradetor.Internal
{
    public static partial class DBHelper {
        public static SetDefaultResult SetDefault(this AuColumn col, object obj, bool updating = true) {
            SetDefaultResult rslt = SetDefaultResult.Unset;
            object cval;

            if (col.IsAutoset()) {
                // On update, automatic columns without SetOnUpdate are left alone and Unset is
                // returned.
                if (updating && !col.HasFlags(ECol.SetOnUpdate)) return rslt;
                switch (col.Semantics) {
                    case ESemantics.TStamp:
                        col.SetValue(obj, DB.TSNow);
                        break;
                    case ESemantics.User:
                        // Integer user columns get the current user's ID, or 0 when there is no
                        // user.
                        if (col.SQLType == "integer") col.SetValue(obj, (DB.User?.ID).GetValueOrDefault());
                        else {
                            // On creation, or when the current user is an engine, a text user
                            // column that already holds a value is kept and Keep is returned.
                            if (!updating || Vault.IsEngine(DB.User)) {
                                if (col.GetValue(obj) != null) return rslt |= SetDefaultResult.Keep;
                            }
                            col.SetValue(obj, DB.UserName);
                        }
                        break;
                    case ESemantics.Profile:
                        // The profile comes from the table of the object's runtime type, falling
                        // back to the column's own table.
                        var tab = AuType.Get(obj.GetType())?.Table ?? col.Table;
                        col.SetValue(obj, tab.Profile);
                        break;
                    default: {
                        if (!updating && col.IsUID() && col.GetValue<Guid>(obj).IsEmpty()) col.SetValue(obj, Guid.NewGuid());
                        break;
                    }
                }
                // Automatic columns report Set|Save even when the branch above assigned nothing,
                // such as a non-empty UID.
                return rslt | SetDefaultResult.Set | SetDefaultResult.Save;
            }
            cval = col.GetValue(obj);
            if (cval != null) {
                rslt |= SetDefaultResult.Save;
            }
            // On update a non-automatic column is never defaulted; the result is Save when it
            // holds a value, otherwise Unset.
            if (updating) return rslt;

            bool iscolEmpty = cval == null;
            var final_res = SetDefaultResult.Set;
            // On creation a UID counts as empty when it holds the empty Guid; filling it then
            // returns plain Save, while filling a null column returns plain Set.
            if (!iscolEmpty && col.IsUID()) {
                iscolEmpty = ((Guid)cval).IsEmpty();
                final_res = SetDefaultResult.Save;
            }
            if (iscolEmpty) {
                var defval = col.DefaultValue();
                if (defval != null) {
                    col.SetValue(obj, defval);
                    rslt = final_res;
                }
            }
            return rslt;
        }
        public static object DefaultValue(this AuColumn col) {
            if (col == null) return null;
            // Precedence is automatic semantics, then a new Guid for UIDs, then the column
            // Default, then the field's own default when Default is blank.
            if (col.IsAutoset())
                switch (col.Semantics) {
                    case ESemantics.TStamp: return DB.TSNow;
                    case ESemantics.User: return DB.UserName;
                    case ESemantics.Profile: return (short)(int)col.Table.Profile;
                }
            if (col.IsUID())
                return Guid.NewGuid();
            if (col.Default.IsBlank())
                return col.Field?.Default;

            return col.Default;
        }
        public static object GetValue(this AuColumn col, object obj, string field = null) {
            // A null column or Field yields null; with a field name, the result is read one level
            // deeper through GetField.
            var res = col?.Field?.Prop.GetValue(obj);
            if (res != null && field != null) res = res.GetField(field);
            return res;
        }
        public static T GetValue<T>(this AuColumn col, object obj, string field = null) {
            var res = col.GetValue(obj, field);
            if (res == null) return default;
            return (T)res;
        }
        public static bool SetValue(this AuColumn col, object obj, object value) {
            var prop = col?.Field?.Prop;
            if (prop == null || !prop.CanWrite) return false;
            // DBNull is mapped to null so database reads can be assigned to nullable properties.
            if (value == DBNull.Value) value = null;
            try {
                prop.SetValue(obj, value);
            }
            catch { return false; }
            return true;
        }
        public static bool IsAutoset(this AuColumn col) => col.HasFlags(ECol.SetOnCreate | ECol.SetOnUpdate);
        public static bool IsID(this AuColumn col) => col.HasFlags(ECol.ID);
        internal static bool IsID(this ColumnAttribute col) => col.HasFlags(ECol.ID);
        public static bool IsUID(this AuColumn col) => col.HasFlags(ECol.UID);
        public static bool IsName(this AuColumn col) => col.HasFlags(ECol.Name);
        /// <summary>
        /// HasFlags checks the overlap with the mask, so either ID or PK makes a primary key.
        /// </summary>
        public static bool IsPrimaryKey(this AuColumn col) => col.HasFlags(ECol.ID | ECol.PK);
        public static bool IsForeignKey(this AuColumn col) => col.HasFlags(ECol.FK);
        public static bool IsOwnedBy(this AuColumn col, out AuTable owner) {
            owner = null;
            if (!col.IsForeignKey()) return false;
            // An owning reference resolves its table through the referenced profile; the result is
            // still true if that lookup gives null.
            if (col.References != null && col.References.Kind.HasFlag(ERelation.Owner)) {
                owner = AuType.Get(col.References.Profile)?.Table;
                return true;
            }
            return false;
        }
        public static bool IsDescendant(this AuColumn col) => col.HasFlags(ECol.Descendant);
        public static bool IsDescendingChildren(this AuColumn col) => col.HasFlags(ECol.Descendant) && col.HasFlags(ECol.Collection);
        public static bool IsDescendingChild(this AuColumn col) => col.HasFlags(ECol.Descendant) && col.References?.Kind == ERelation.OneOne;
        public static bool IsRequired(this AuColumn col) {
            return col != null &&
            (col.IsPrimaryKey() || col.IsForeignKey() || col.IsName() || col.HasFlags(ECol.Required | ECol.SetOnCreate));
        }
        public static bool IsRowVersion(this AuColumn col) => col.HasFlags(ECol.RowVersion);
        /// <summary>
        /// The column's flags are ANDed with the mask and must exceed ECol.Default; a multi-flag
        /// mask tests the overlap, not that every bit is set.
        /// </summary>
        public static bool HasFlags(this AuColumn col, ECol flags) => col != null && ((int?)col.Flags & (int)flags) > (int)ECol.Default;
        internal static bool HasFlags(this ColumnAttribute col, ECol flags) => col != null && ((int?)col.Flags & (int)flags) > (int)ECol.Default;
        public static T GetCustomAttribute<T>(this AuField field) where T : Attribute {
            var attr = field.MI.GetCustomAttribute<T>(true);
            // When the member has no such attribute, the owner's property named by AltName is
            // checked as well.
            if (attr == null && !field.AltName.IsBlank()) {
                var prop = field.Owner.Type.GetProperty(field.AltName);
                attr = prop?.GetCustomAttribute<T>(true);
            }
            return attr;
        }
    }
}
