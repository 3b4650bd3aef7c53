/*
 * Runs a selector over a parsed file. Each table of the file is tested against every table
 * selector's name pattern, and each match goes to a fresh TcLstTableAnalyzer, whose results are
 * stored as one TcTableValues entry. Infos is null until Analyze runs and is replaced on each
 * call.
 */
using System.Collections.Generic;
using Lst.Model;

namespace Valdano.DradaRio.Cut.Iris
{
    public class TcLstAnalyzer
    {
        public TcLstAnalyzer(TcLstSelector selector)
        {
            mSelector = selector;
        }

        public IEnumerable<TcTableValues> Infos => mInfos;

        public void Analyze(TcFile lstFile)
        {
            mInfos = new List<TcTableValues>();

            foreach (var table in lstFile.Tables)
            {
                AnalyzeTable(table);
            }
        }

        private void AnalyzeTable(TcTable table)
        {
            foreach (var lstTableSelector in mSelector.TableSelectors)
            {
                // A table matched by two selectors gives two entries with the same name, one per
                // selector, in selector order.
                if (lstTableSelector.NamePattern.IsMatch(table.Name))
                {
                    AnalyzeTableWithSelector(table, lstTableSelector);
                }
            }
        }

        private void AnalyzeTableWithSelector(TcTable table, TcLstTableSelector selector)
        {
            var tableAnalyzer = new TcLstTableAnalyzer(selector);
            tableAnalyzer.Analyze(table);

            mInfos.Add(new TcTableValues
            {
                Name = table.Name,
                DataSets = tableAnalyzer.Infos,
            });
        }

        private TcLstSelector mSelector;

        private IList<TcTableValues> mInfos;
    }
}
