/*
 * Keeps a view's title, path, sort fields and filters, creating both lists on first access. Adding
 * a sort field or filter replaces any entry for the same column name in place, and removal also
 * matches by column name. Sort fields are built from column strings where a leading '-' marks
 * descending order.
 */
using System.Collections.Generic;
using Thread = System.Threading.Thread;

namespace Dradetor {

    public class ViewSet {

        public string Title;
        public string[] Path;
        List<SortField> mSortBy;
        List<Filter> mFilterBy;

        public Filter LastFilter;

        public  List<SortField> SortBy {
            get => mSortBy ?? (mSortBy = new List<SortField>());
        }
        public  List<Filter> FilterBy {
            get => mFilterBy ?? (mFilterBy = new List<Filter>());
        }

        public void Add(Filter filter) {

            var i = FilterBy.IndexOf(x => x.ColumnName == filter.ColumnName);
            if (i >= 0) {
                FilterBy[i] = filter;
            }
            else {
                FilterBy.Add(filter);
            }
            // Adding the filter currently held in LastFilter clears LastFilter.
            if (filter == LastFilter) LastFilter = null;
        }
        public void Add(SortField field) {
            var i = SortBy.IndexOf(x => x.ColumnName == field.ColumnName);
            if (i >= 0) {
                SortBy[i] = field;
            }
            else {
                SortBy.Add(field);
            }
        }
        public void Clear() {
            SortBy.Clear();
            FilterBy.Clear();
            LastFilter = null;
        }
        public void Remove(Filter filter) {
            // Matches by column name, so any filter on that column is dropped; no match does
            // nothing.
            var i = FilterBy.IndexOf(x => x.ColumnName == filter.ColumnName);
            if (i >= 0) {
                FilterBy.RemoveAt(i);
            }
        }
        public void Remove(SortField field) {
            var i = SortBy.IndexOf(x => x.ColumnName == field.ColumnName);
            if (i >= 0) {
                SortBy.RemoveAt(i);
            }
        }
    }

    public class SortField {
        public SortField() { }
        public SortField(string column) {
            // Needs a non-empty string; "-Price" gives Desc true and ColumnName "Price", and
            // TrimStart strips every leading dash.
            if (column[0] == '-') {
                Desc = true;
                column = column.TrimStart('-');
            }
            ColumnName = column;
        }

        public string ColumnName;
        public bool Desc;
        AuColumn _Col;
        public AuColumn Column {
            // Resolved once and cached, so later changes to ColumnName do not update it.
            get => _Col ?? (_Col = AuColumn.Get(ColumnName));
        }
    }
} 
