/*
 * Extracts the selected column values from every data set of one table. Analyze first maps each
 * column selector to the position of the column with the matching ID. For each data set it then
 * reads those positions, hashes each value as its selector asks, and keeps the data set if any
 * value was found. Infos is null before Analyze and is rebuilt on each call. The SHA512 and MD5
 * instances are created once per analyzer and reused for every value.
 */
using Lst.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Valdano.DradaRio.Cut.Iris
{
    public class TcLstTableAnalyzer
    {
        public TcLstTableAnalyzer(TcLstTableSelector selector)
        {
            mSelector = selector;
            mSHA512 = SHA512.Create();
            mMD5 = MD5.Create();
        }

        public IEnumerable<TcDataSetValues> Infos => mInfos;

        public void Analyze(TcTable table)
        {
            mInfos = new List<TcDataSetValues>();

            var columns = SelectColumns(table);
            foreach (var dataSet in table.DataSets)
            {
                AnalyzeDataSet(dataSet, columns);
            }
        }

        private Dictionary<TcLstColumnSelector, int> SelectColumns(TcTable table)
        {
            var columns = new Dictionary<TcLstColumnSelector, int>();

            foreach (var columnSelector in mSelector.ColumnSelectors)
            {
                var index = GetColumnIndexById(columnSelector.ColumnId, table);
                // Selectors whose column ID is absent from the table are dropped here, so they
                // never appear in the output.
                if (index != -1)
                {
                    columns.Add(columnSelector, index);
                }
            }

            return columns;
        }

        private int GetColumnIndexById(int id, TcTable table)
        {
            // Returns the first position whose ID matches, so with repeated IDs the earlier column
            // wins. -1 means no match.
            for (int i = 0; i < table.ColumDescriptions.Count; i++)
            {
                if (table.ColumDescriptions[i].ID == id)
                {
                    return i;
                }
            }

            return -1;
        }

        private void AnalyzeDataSet(TcDataSet dataSet, Dictionary<TcLstColumnSelector, int> columns)
        {
            var values = new List<TcDataValue>();

            foreach (var entry in columns)
            {
                // A data set with fewer values than the column position skips that column instead
                // of failing: position 4 in a row of 3 values is left out.
                if (entry.Value < dataSet.Values.Count)
                {
                    var value = dataSet.Values[entry.Value];
                    value = HashValue(value, entry.Key.HashMethod);

                    values.Add(new TcDataValue
                    {
                        Name = entry.Key.Name,
                        hashedValue = value,
                    });
                }
            }

            // Data sets that yield no value at all are left out, so the output can hold fewer data
            // sets than the table.
            if (values.Count > 0)
            {
                mInfos.Add(new TcDataSetValues
                {
                    Values = values,
                });
            }
        }

        private string HashValue(string value, TeHashMethod hashMethod)
        {
            switch (hashMethod)
            {
                case TeHashMethod.PLAIN:
                    return value;

                case TeHashMethod.SHA512:
                    // The hash is taken over the UTF-8 bytes and Base64 encoded. SHA512's 64 bytes
                    // give an 88-character string, and MD5's 16 bytes give 24 characters.
                    return Convert.ToBase64String(mSHA512.ComputeHash(Encoding.UTF8.GetBytes(value)));

                case TeHashMethod.MD5:
                    return Convert.ToBase64String(mMD5.ComputeHash(Encoding.UTF8.GetBytes(value)));

                default:
                    throw new ArgumentException("Unknown hash method" + hashMethod);
            }
        }

        private TcLstTableSelector mSelector;

        private IList<TcDataSetValues> mInfos;

        private SHA512 mSHA512;

        private MD5 mMD5;
    }
}
