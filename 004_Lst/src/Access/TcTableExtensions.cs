/*
 * Extension methods that locate and insert columns in a TcTable while keeping ColumDescriptions
 * sorted by ascending ID and every data set's Values list aligned with it. InsertColumnIfMissing
 * first looks the ID up, and only when it is absent does InsertColumn place the description and
 * put the default value into each data set at the same index.
 */
using Lst.Model;

namespace Lst.Access
{
    public static class TcTableExtensions
    {
        public static int TryGetColumnIndexById(this TcTable table, int id)
        {
            for (int c = 0; c < table.ColumDescriptions.Count; c++)
            {
                if (table.ColumDescriptions[c].ID == id)
                {
                    return c;
                }
            }
            return -1;
        }

        public static int InsertColumn(this TcTable table, TcColumnDescription columnDescription, string defaultValue)
        {
            // For example, with column IDs 1, 3, 5 a new ID 4 goes to index 2, and an ID equal to
            // existing ones lands after them.
            int idx = TryGetColumnIndexOfNextId(table, columnDescription.ID);
            table.ColumDescriptions.Insert(idx, columnDescription);
            foreach (TcDataSet dataSet in table.DataSets)
            {
                dataSet.Values.Insert(idx, defaultValue);
            }
            return idx;
        }

        public static int InsertColumnIfMissing(this TcTable table, TcColumnDescription columnDescription, string defaultValue)
        {
            int idx = TryGetColumnIndexById(table, columnDescription.ID);
            if (idx < 0)
            {
                idx = InsertColumn(table, columnDescription, defaultValue);
            }
            return idx;
        }

        private static int TryGetColumnIndexOfNextId(this TcTable table, int id)
        {
            int i = 0;
            while(i < table.ColumDescriptions.Count && table.ColumDescriptions[i].ID <= id)
                ++i;
            return i;
        }
    }
}
