/*
 * Reads a CSV file into a DataTable. The first non-blank line supplies the column names and each
 * later non-blank line becomes a row. When a row has more fields than there are columns, unnamed
 * columns are added so that Rows.Add accepts the row. Clean trims each header cell and drops an
 * unmatched trailing quote.
 */
using System.Data;
using System.IO;

namespace Excel.Cmd {
    public static class CSVParser {
        public static DataTable Load(string file) {
            var dt = new DataTable();

            using(StreamReader reader = new StreamReader(file)) {
                int headerCount = 0;
                while(true) {
                    var line = reader.ReadLine();
                    if(line == null) {
                        break;
                    }
                    // Whitespace-only lines are skipped, so the header is the first line that has
                    // content.
                    if(line.Trim() == string.Empty) {
                        continue;
                    }

                    var split = line.SplitCSV();

                    if(headerCount == 0) {
                        foreach(var item in split) {
                            dt.Columns.Add(item.Clean());
                        }

                        headerCount = split.Length;
                        continue;
                    }

                    {
                        // For example, with a 3-field header a 5-field row adds two default-named
                        // columns, and later rows are then checked against 5.
                        if(split.Length > headerCount) {
                            for(var i  =0; i < split.Length - headerCount; ++i) {
                                dt.Columns.Add();
                            }
                            headerCount = split.Length;
                        }
                        // A row with fewer fields than there are columns leaves the remaining
                        // columns at their default values.
                        dt.Rows.Add(split);
                    }
                }
            }

            return dt;
        }

        public static string Clean(this string s) {
            s = s.Trim();
            // A trailing quote is dropped only when the text does not also start with one, so
            // `Name"` becomes `Name` and `"Name"` is left as it is.
            if(s.EndsWith('\"') && !s.StartsWith('"')) {
                s = s[0..^1];
            }

            if(s.EndsWith('\'') && !s.StartsWith('\'')) {
                s = s[0..^1];
            }

            return s;
        }
    }
}
