/*
 * Holds the in-memory form of a selector file: a list of table selectors, each a name regex with
 * column selectors that pick a column by ID, label it and choose how its value is hashed.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Valdano.DradaRio.Cut.Iris
{
    public class TcLstColumnSelector
    {
        public string Name { get; set; }
        public int ColumnId { get; set; }
        public TeHashMethod HashMethod { get; set; }
    }

    public class TcLstSelector
    {
        public IList<TcLstTableSelector> TableSelectors { get; set; }
    }

    public class TcLstTableSelector
    {
        public Regex NamePattern { get; set; }
        public IList<TcLstColumnSelector> ColumnSelectors { get; set; }
    }
}
