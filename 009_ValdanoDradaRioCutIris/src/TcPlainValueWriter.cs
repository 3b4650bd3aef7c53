/*
 * Turns analysis results into flat JSON, where each data set becomes an object mapping column
 * labels to values. ToJsonArray emits one array of such objects, each tagged with its table's name
 * under "_table". ToJsonObject groups them under a property per table name.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Valdano.DradaRio.Cut.Iris
{
    public static class TcPlainValueWriter
    {
        public static JArray ToJsonArray(IEnumerable<TcTableValues> tableValues)
        {
            var json = new JArray();

            foreach (var values in tableValues)
            {
                AddToJsonArray(values, json);
            }

            return json;
        }

        public static JObject ToJsonObject(IEnumerable<TcTableValues> tableValues)
        {
            var json = new JObject();

            foreach (var values in tableValues)
            {
                AddToJsonObject(values, json);
            }

            return json;
        }

        private static void AddToJsonArray(TcTableValues table, JArray json)
        {
            foreach (var dataSet in table.DataSets)
            {
                var dsJson = ToJson(dataSet);
                // This is set after the values, so a column labelled "_table" is overwritten by
                // the table name.
                dsJson["_table"] = table.Name;
                json.Add(dsJson);
            }
        }

        private static void AddToJsonObject(TcTableValues table, JObject json)
        {
            // Reusing an existing field merges the results of tables that share a name, such as
            // one table matched by two selectors, into one array.
            var tableArray = GetOrCreateArrayField(json, table.Name);

            foreach (var dataSet in table.DataSets)
            {
                var dsJson = ToJson(dataSet);
                tableArray.Add(dsJson);
            }
        }

        private static JObject ToJson(TcDataSetValues dataSet)
        {
            var result = new JObject();

            foreach (var dataValue in dataSet.Values)
            {
                // If two values have the same label, only the later one remains in the object.
                result[dataValue.Name] = dataValue.hashedValue;
            }

            return result;
        }

        private static JArray GetOrCreateArrayField(JObject json, string name)
        {
            var token = json[name];

            if (token != null)
            {
                return (JArray)token;
            }

            var newArray = new JArray();
            json[name] = newArray;
            return newArray;
        }
    }
}
