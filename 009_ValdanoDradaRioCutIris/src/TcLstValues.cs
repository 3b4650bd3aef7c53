/*
 * Holds analysis results: a table name with its data sets, each data set a list of named values
 * that are already hashed, or copied unchanged for PLAIN columns.
 */
using System.Collections.Generic;

namespace Valdano.DradaRio.Cut.Iris
{
    public class TcDataSetValues
    {
        public IEnumerable<TcDataValue> Values { get; set; }
    }

    public class TcDataValue
    {
        public string Name { get; set; }
        public string hashedValue { get; set; }
    }

    public class TcTableValues
    {
        public string Name { get; set; }
        public IEnumerable<TcDataSetValues> DataSets { get; set; }
    }
}
