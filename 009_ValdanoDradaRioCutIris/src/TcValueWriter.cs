/*
 * Serializes analysis results into a nested JSON tree: a root object with a "tables" array, each
 * table an object with "name" and "dataSets", and each data set an object with a "values" array of
 * id/value pairs. The private ToJson overloads each handle one level and are chosen by argument
 * type. Unlike the plain writer, this output merges and overwrites nothing, so repeated table
 * names or labels stay as separate entries.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Valdano.DradaRio.Cut.Iris
{
    public static class TcValueWriter
    {
        public static string ToJsonString(IEnumerable<TcTableValues> tableValues)
        {
            return ToJsonObject(tableValues).ToString();
        }

        public static JObject ToJsonObject(IEnumerable<TcTableValues> tableValues)
        {
            return new JObject
            {
                ["tables"] = ToJson(tableValues),
            };
        }

        private static JToken ToJson(IEnumerable<TcTableValues> tableValues)
        {
            var json = new JArray();

            foreach (var tableValue in tableValues)
            {
                json.Add(ToJson(tableValue));
            }

            return json;
        }

        private static JToken ToJson(TcTableValues table)
        {
            return new JObject
            {
                ["name"] = table.Name,
                ["dataSets"] = ToJson(table.DataSets),
            };
        }

        private static JToken ToJson(IEnumerable<TcDataSetValues> dataSets)
        {
            var json = new JArray();

            foreach (var dataSet in dataSets)
            {
                json.Add(ToJson(dataSet));
            }

            return json;
        }

        private static JToken ToJson(TcDataSetValues dataSet)
        {
            return new JObject
            {
                ["values"] = ToJson(dataSet.Values),
            };
        }

        private static JToken ToJson(IEnumerable<TcDataValue> values)
        {
            var json = new JArray();

            foreach (var value in values)
            {
                json.Add(ToJson(value));
            }

            return json;
        }

        private static JToken ToJson(TcDataValue value)
        {
            // The column label is written under "id", not the numeric column ID from the selector.
            return new JObject
            {
                ["id"] = value.Name,
                ["value"] = value.hashedValue,
            };
        }
    }
}
