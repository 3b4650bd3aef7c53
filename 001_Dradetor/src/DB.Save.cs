using System.IO;
using Dradetor.Net;

namespace Dradetor
{
    public static partial class DB
    {
        /// <summary>
        /// Writes the item into its tables, from the root table down (a new item is inserted into
        /// the root table first, which gives its ID). Columns set by the database (row version,
        /// descendants) are left out; autoset columns get their values first. keylookup holds the
        /// IDs of items saved in the same run by profile; parent is the item this one belongs to.
        /// </summary>
        static T Save<T>(T item, Dictionary<P, Id> keylookup, IEntity parent, int depth) where T : IEntity
        {
            if (item == null)
                return item;
            var aut = AuType.Get(item.GetType());
            var table = aut?.Table;
            if (table == null)
                return item;

            bool isNew = item.ID == 0;
            // Owner keys left empty are filled from the parent, or from an item of the owning
            // profile saved earlier in this run.
            foreach (var col in table.AllColumns)
            {
                if (col.IsOwnedBy(out var owner) && col.GetValue<Id>(col.Field == null ? null : (object)item) == 0)
                {
                    if (parent != null && owner.Profile == parent.ProfileID)
                        col.SetValue(item, parent.ID);
                    else if (keylookup.TryGetValue(owner.Profile, out var key))
                        col.SetValue(item, key);
                }
            }

            var tables = table.Hierarchy.Reverse().ToArray();
            foreach (var tab in tables)
            {
                var cols = new List<AuColumn>();
                var vals = new List<object>();
                foreach (var col in tab.Columns)
                {
                    if (col.Field == null || col.IsDescendant() || col.IsRowVersion())
                        continue;
                    if (col.IsID() && tab == tables[0])
                        continue; // the root table numbers the rows
                    col.SetDefault(item, !isNew);
                    if (col is AuCompositeColumn comp)
                    {
                        var v = col.GetValue(item);
                        var fields = col.Field.MType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                        for (int i = 0; i < comp.Columns.Count && i < fields.Length; i++)
                        {
                            cols.Add(comp.Columns[i]);
                            vals.Add(v == null ? null : fields[i].GetValue(v));
                        }
                        continue;
                    }
                    cols.Add(col);
                    vals.Add(col.IsID() ? (object)(int)item.ID : col.GetValue(item));
                }

                var args = vals.Select(v => v switch { Enum e => Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType())), _ => v }).ToArray();
                // An empty value is written as NULL: a parameter needs a value.
                string Mark(int i) => args[i] == null ? "NULL" : $"{{{i}}}";
                if (isNew)
                {
                    var names = string.Join(",", cols.Select(c => $"[{c.Name}]"));
                    var marks = string.Join(",", cols.Select((c, i) => Mark(i)));
                    var sql = $"INSERT INTO [{tab.Name}] ({names}) VALUES ({marks})";
                    if (tab == tables[0])
                    {
                        var id = ExecInsert(sql, args);
                        table.Root.IDColumn?.SetValue(item, id);
                    }
                    else
                        Exec(sql, args);
                }
                else if (cols.Count > 0)
                {
                    var sets = string.Join(",", cols.Select((c, i) => $"[{c.Name}]={Mark(i)}"));
                    Exec($"UPDATE [{tab.Name}] SET {sets} WHERE [ID]={{{cols.Count}}}", args.Concat(new object[] { (int)item.ID }).ToArray());
                }
            }

            keylookup[table.Profile] = item.ID;
            if (!BatchItemSaver.Add(new EventData { ItemType = table.Profile, ItemID = item.ID, Op = isNew ? EventOp.Created : EventOp.Updated }))
                FireEvent(new EventData { ItemType = table.Profile, ItemID = item.ID, Op = isNew ? EventOp.Created : EventOp.Updated });
            QCache.Flush();
            return item;
        }

        /// <summary>The content of a document revision (url names the file in it), or null.</summary>
        internal static Stream Load(Id id, short revision, string url) => Server.Load((int)id, revision, url);

        /// <summary>Stores the content of a document revision; hash names the content when known.</summary>
        internal static void Save(Stream stm, Id id, short revision, string url, string hash)
            => Server.Save(new ContentMsg(stm, (int)id, revision, url) { Hash = hash });
    }
}
