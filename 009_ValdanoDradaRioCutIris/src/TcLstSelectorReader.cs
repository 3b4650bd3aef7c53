/*
 * Parses a selector JSON document into a TcLstSelector. Read walks the "tables" array, turning
 * each entry's "name" into a Regex and each item of its "columns" array into a column selector.
 * ReadFromFile opens a file and delegates to Read. Selector stays null until a read succeeds and
 * is replaced on each read.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Valdano.DradaRio.Cut.Iris.Selector.Persistency;

namespace Valdano.DradaRio.Cut.Iris
{
    public class TcLstSelectorReader
    {
        private TcLstSelector mSelector;

        public TcLstSelectorReader()
        {
        }

        public TcLstSelector Selector => mSelector;

        public void Read(TextReader input)
        {
            using (var reader = new JsonTextReader(input))
            {
                // The cast requires the document's root to be a JSON object, and ReadLstSelector
                // then expects a "tables" array on it.
                var json = (JObject)JToken.ReadFrom(reader);
                mSelector = ReadLstSelector(json);
            }
        }

        public void ReadFromFile(string filename)
        {
            using (var fileStream = File.OpenRead(filename))
            {
                using (var reader = new StreamReader(fileStream))
                {
                    Read(reader);
                }
            }
        }

        private TcLstSelector ReadLstSelector(JObject json)
        {
            var tables = new List<TcLstTableSelector>();

            foreach (var t in (JArray)json[TnConstants.JSON_TABLES])
            {
                var table = ReadTableSelector((JObject)t);
                tables.Add(table);
            }

            return new TcLstSelector
            {
                TableSelectors = tables,
            };
        }

        private TcLstTableSelector ReadTableSelector(JObject json)
        {
            // The table name is used as a regular expression, not a literal, so characters such as
            // '.' or '(' keep their regex meaning. An invalid pattern fails in the Regex
            // constructor below.
            var pattern = json[TnConstants.JSON_NAME].ToString();

            var columns = new List<TcLstColumnSelector>();

            foreach (var c in (JArray)json[TnConstants.JSON_COLUMNS])
            {
                var column = ReadColumnSelector(c);
                columns.Add(column);
            }

            return new TcLstTableSelector
            {
                NamePattern = new Regex(pattern),
                ColumnSelectors = columns,
            };
        }

        private TcLstColumnSelector ReadColumnSelector(JToken json)
        {
            var id = json[TnConstants.JSON_COLUMN_ID].ToObject<int>();

            var name = json[TnConstants.JSON_COLUMN_NAME];

            var hashMethodToken = json[TnConstants.JSON_HASH_METHOD];
            // A missing hashMethod key means the value is copied unchanged. A present key must
            // name a known method.
            var hashMethod = (hashMethodToken == null) ? TeHashMethod.PLAIN : ToHashMethod(hashMethodToken.ToObject<string>());

            // Without a name key the column is labelled by its ID, so id 7 gives the label "7".
            return new TcLstColumnSelector
            {
                ColumnId = id,
                Name = (name != null) ? name.ToObject<string>() : id.ToString(),
                HashMethod = hashMethod,
            };
        }

        private TeHashMethod ToHashMethod(string hashMethodString)
        {
            TeHashMethod result;

            // Matching ignores case, so "md5", "Md5" and "MD5" all give TeHashMethod.MD5.
            if (string.Equals(hashMethodString, TnConstants.HASH_METHOD_PLAIN, StringComparison.InvariantCultureIgnoreCase))
            {
                result = TeHashMethod.PLAIN;
            }
            else if (string.Equals(hashMethodString, TnConstants.HASH_METHOD_MD5, StringComparison.InvariantCultureIgnoreCase))
            {
                result = TeHashMethod.MD5;
            }
            else if (string.Equals(hashMethodString, TnConstants.HASH_METHOD_SHA512, StringComparison.InvariantCultureIgnoreCase))
            {
                result = TeHashMethod.SHA512;
            }
            else
            {
                // Any other spelling stops the whole read with an exception instead of falling
                // back to PLAIN.
                throw new ArgumentException("Unknown hash method '" + hashMethodString + "'.");
            }

            return result;
        }
    }
}
