/*
 * Implements a command-line tool whose first argument selects an operation. PreImport loads an
 * Excel or CSV file into a DataTable and looks in mapping.json for a saved map whose columns fit
 * the file; if none fits, it shows a mapping window. It then writes the mapped columns, in schema
 * order, to an output CSV. Static fields carry state between steps: MapKVPairs and ESchema hold
 * the chosen mapping and AppCmdCode holds the failure reason. Main turns that state into the
 * process exit code, and its finally block closes the shared spreadsheet connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Text.Json;

using Dradetor.Tools;
using Dradetor.API;

namespace Excel.Cmd {
    /// <summary>
    /// In a map, each KVPairs key is a schema field name and each value is the name of the
    /// spreadsheet column that supplies it.
    /// </summary>
    public abstract class SpreadSheetMap {
        public abstract string Name { get; set; }
        public abstract EImportType ImportType { get; set; }
        public abstract Dictionary<string, string> KVPairs { get; set; }
    }
    
    public class JobSpreadSheetMap : SpreadSheetMap {
        public override string Name { get; set; }
        public override EImportType ImportType { get; set; }
        public ESchemaFlag SchemaFlag { get; set; }
        public override Dictionary<string, string> KVPairs { get; set; }
    }
    
    /// <summary>
    /// This is the shape that mapping.json is deserialized into; property names must match the JSON
    /// keys under the serializer's default, case-sensitive rules.
    /// </summary>
    public class Mapping {
        public int FileVersion { get; set; }
        public List<JobSpreadSheetMap> Maps { get; set; }
    }

    class Program {
        /// <summary>
        /// The order of these names, followed by CustomFields, sets the column order of the output
        /// CSV header.
        /// </summary>
        static readonly string[] SchemaCollection = new[] {
            "PartName",
            "Qty",
            "DueDate",
            "Priority",
            "Material",
            "Thickness"
        };
        static readonly string[] CustomFields = new[]  {
            "Customer",
            "PartOrder"
        };
        internal static IEnumerable<string> MappedCustomFields = Enumerable.Empty<string>();

        /// <summary>
        /// These fields are added automatically when a source column has the same name, ignoring
        /// case, even if no map lists them.
        /// </summary>
        static readonly string[] SchemaOptionals = new[] {
            "DueDate",
            "Priority"
        };

        public static readonly int MapVersion = 1;
        /// <summary>
        /// DoMapping sets this on failure, and Main reads it to choose which error to print and
        /// which code to return.
        /// </summary>
        public static CmdCode AppCmdCode = CmdCode._;
        static bool IsSilent = false;

        static IEnumerable<string> sSchemas;
        /// <summary>
        /// The value is cached on first use: the six schema names followed by the two custom ones,
        /// eight names in total.
        /// </summary>
        public static IEnumerable<string> Schemas => sSchemas ?? (sSchemas = SchemaCollection.Concat(CustomFields));

        static string[] sCustoms;
        public static string[] Customs => sCustoms ?? (sCustoms = CustomFields);

        static string[] sOptionals;
        public static string[] SchemaOptionFields => sOptionals ?? (sOptionals = SchemaOptionals);

        public static ESchemaFlag ESchema { get; set; }

        public static Dictionary<string, string> MapKVPairs;
        public static Config Config;
        public static Mapping MapData { get; private set; }
        /// <summary>
        /// When true, saved maps are not extended with detected optional fields, and the matched
        /// map is shown in the mapping window.
        /// </summary>
        public static bool ConfigReadMode { get; set; }

        static string spreadsheetPath;
        static string csvPath;

        [STAThread]
        static int Main(string[] args)
        {
            // With no arguments the process exits with 0 and does nothing.
            if(args.Length == 0) {
                return 0;
            }
            CmdOp op;
            // Enum.TryParse is case-sensitive here, so "ping" is rejected while "Ping" is
            // accepted.
            if(!Enum.TryParse<CmdOp>(args[0], out op)) {
                return CmdCode.UnsupportedCommand.ToInt();
            }

            try {
                switch(op) {
                    case CmdOp.Version:
                        PrintVersion();
                        break;
                    case CmdOp.Ping:
                        return Ping().ToInt();
                    // The arguments after the operation are the source file, the output CSV path,
                    // and optionally the read-mode flag and the silent flag.
                    case CmdOp.PreImport:
                        InitFennozaAPI();
                        if(!DoMapping(args.Skip(1).ToList())) {
                            if(AppCmdCode == CmdCode.ApplicationExited) {
                                return AppCmdCode.ToInt();
                            } else if(AppCmdCode == CmdCode.InvalidOrDamagedData) {
                                Console.WriteLine(XLator.XL("Err.InvalidOrDamagedData"));
                                return AppCmdCode.ToInt();
                            } else {
                                Console.WriteLine(XLator.XL("Err.MappingUnresolved"));
                                return CmdCode.FailedWithUnknownError.ToInt();
                            }
                        }
                        break;
                }
            }
            catch(Exception ex) {
                Console.WriteLine(ex.Message);
                return CmdCode.FailedWithUnknownError.ToInt();
            }
            finally {
                // The connection is closed on every exit path, including early returns and
                // exceptions.
                Spreadsheet.CloseConnection();
            }

            return CmdCode.Success.ToInt();
        }

        static void PrintVersion() {
            var ver = typeof(Program).Assembly.GetName().Version;
            // Only the Build and Revision parts of the assembly version are printed, followed by
            // the supported extensions and import types.
            Console.WriteLine($"{ver.Build}.{ver.Revision}");
            Console.WriteLine($"{CmdOp.PreImport}=xls,xlsx,csv");
            Console.WriteLine($"{CmdOp.ImportTypes}=job");
            return;
        }

        static void InitFennozaAPI() {
            Dradetor.API.Lib.Init();
            Config = Dradetor.API.Config.Get("ExcelCmd");
        }

        static CmdCode Ping() {
            return CmdCode.Success;
        }

        static bool DoMapping(List<string> args) {
            // Fewer than two arguments makes indexing throw; Main catches that and returns
            // FailedWithUnknownError.
            spreadsheetPath = args[0];
            csvPath = args[1];

            if(args.Count >= 3) {
                // Convert.ToBoolean accepts "true" or "false" in any case and throws on any other
                // text.
                ConfigReadMode = Convert.ToBoolean(args[2].Trim());
            }

            if(args.Count >= 4) {
                IsSilent = Convert.ToBoolean(args[3]);
            }

            DataTable dt;

            // CSV input is parsed directly; any other file is read through the OLE DB provider,
            // which must first open a connection.
            if(spreadsheetPath.IsCSV()) {
                dt = CSVParser.Load(spreadsheetPath);
            } else {
                if(!Spreadsheet.IsDriverInstalled(spreadsheetPath)) {
                    AppCmdCode = CmdCode.DriverConnectionFailure;
                    return false;
                }

                var sheetName = Spreadsheet.GetSchema(spreadsheetPath).GetSheetName();
                dt = Spreadsheet.LoadSheet(spreadsheetPath, sheetName);
            }

            // A missing table or one without data rows is reported as InvalidOrDamagedData.
            if (dt == null || dt.Rows.Count == 0) {
                AppCmdCode = CmdCode.InvalidOrDamagedData;
                return false;
            }

            // Any old output is deleted first, so the check after mapping reports success only if
            // this run wrote the CSV.
            if(File.Exists(csvPath)) {
                File.Delete(csvPath);
            }
            DoMapping(dt);

            return File.Exists(csvPath);
        }

        static void DoMapping(DataTable data) {
            Config.Sync(true);

            // When the file is created empty, deserializing "" throws. The throw is swallowed,
            // MapData stays null, and the mapping window opens on the original data.
            var mapFile = Path.Combine(Config.Roaming, "mapping.json");
            if(!File.Exists(mapFile)) {
                using(new StreamWriter(mapFile)) { }
            }

            var contents = File.ReadAllText(mapFile);
            try {
                MapData = JsonSerializer.Deserialize<Mapping>(contents);
            }
            catch {
                // ignored
            }

            var matched = false;
            if(MapData != null) {
                // The row count was checked above, so CopyToDataTable has rows to copy. The clone
                // keeps the original column order for the window, because data is reordered below.
                var clone = data.AsEnumerable().CopyToDataTable();

                var tempList = new Dictionary<string, string>();
                // Maps are tried in file order, and the first one whose reordering succeeds is
                // taken.
                foreach(var map in MapData.Maps) {
                    if(map.KVPairs == null || map.KVPairs.Count == 0) {
                        continue;
                    }
                    var dtNew = new List<string>();
                    tempList.Clear();
                    foreach(var kv in map.KVPairs) {
                        dtNew.Add(kv.Value);
                    }

                    try {
                        var order = data.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
                        // For example, a source column named "duedate" matches "DueDate". Its pair
                        // is remembered, and the column is appended if the map does not already
                        // use it.
                        foreach(var optional in SchemaOptionFields) {
                            var foundIdx = order.FindIndex((x) => x.Equals(optional, StringComparison.OrdinalIgnoreCase));
                            if(foundIdx != -1) {
                                tempList.Add(optional, order[foundIdx]);
                                if(!dtNew.Contains(order[foundIdx])) {
                                    dtNew.Add(order[foundIdx]);
                                    if(!ConfigReadMode) {
                                        // If the map already has this key with a different column,
                                        // Add throws, and the catch below skips the map.
                                        map.KVPairs.Add(optional, order[foundIdx]);
                                    }
                                }
                            }
                        }
                        // Any exception in this block marks the map as not matching, and the loop
                        // moves on to the next map.
                        data.SetColumnsOrder(dtNew.ToArray());
                    }
                    catch {
                        continue;
                    }

                    // In read mode the window gets the unreordered clone, data is rebuilt from it,
                    // and the detected optional pairs are added only where the map lacks them.
                    if(ConfigReadMode) {
                        LaunchNewMappingUI(clone, map);
                        data = clone.AsEnumerable().CopyToDataTable();
                        foreach(var kv in tempList) {
                            if(!map.KVPairs.ContainsKey(kv.Key)) {
                                map.KVPairs.Add(kv.Key, kv.Value);
                            }
                        }
                    }
                    // These statics are what GetOrderedResult and the output step read.
                    ESchema = map.SchemaFlag;
                    MapKVPairs = map.KVPairs;
                    matched = true;
                    break;
                }

                if(!matched) {
                    LaunchNewMappingUI(clone);
                }
            } else {
                LaunchNewMappingUI(data);
            }

            // With nothing mapped, no CSV is written, so the caller's file check reports failure.
            if(MapKVPairs == null || MapKVPairs.Count == 0) {
                return;
            }

            // A mapping that did not come from a saved map still gains any optional field found by
            // column name and not yet mapped.
            if(!matched) {
                var order = data.Columns.Cast<DataColumn>().Select(x => x.ColumnName).ToList();
                foreach(var optional in SchemaOptionFields) {
                    var foundIdx = order.FindIndex((x) => x.Equals(optional, StringComparison.OrdinalIgnoreCase));
                    if(foundIdx != -1 && !MapKVPairs.ContainsKey(optional)) {
                        MapKVPairs.Add(optional, order[foundIdx]);
                    }
                }
            }

            var result = GetOrderedResult();
            data.SetColumnsOrder(result.Item2.ToArray());

            // After reordering, the mapped columns come first, so Take keeps only them. Values
            // containing a comma, quote or line break are quoted.
            var outputData = data.Rows.Cast<DataRow>().Select(x => x.ItemArray.Take(result.Item2.Count)).ToList();
            StringBuilder builder = new StringBuilder();
            // The first line of the CSV is the schema header, not the source column names.
            builder.AppendLine(result.Item1);
            foreach(var row in outputData) {
                builder.AppendLine(string.Join(",", row.Select(v => CsvField(v))));
            }

            if(File.Exists(csvPath)) {
                File.Delete(csvPath);
            }

            File.WriteAllText(csvPath, builder.ToString());
        }

        /// <summary>
        /// For example, a,b becomes "a,b" and say "hi" becomes "say ""hi""" with the inner quotes
        /// doubled; null and DBNull give an empty field.
        /// </summary>
        private static string CsvField(object value) {
            var s = Convert.ToString(value) ?? string.Empty;
            if(s.IndexOfAny(new[] { ',', '"', '\r', '\n' }) == -1) {
                return s;
            }
            return "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        static void LaunchNewMappingUI(DataTable data, JobSpreadSheetMap map = null) {
            // Silent mode ends the process with -1 instead of prompting. The connection is closed
            // here because Environment.Exit does not run Main's finally block.
            if(IsSilent) {
                Console.WriteLine(XLator.XL("Err.MappingUnresolved"));
                Spreadsheet.CloseConnection();
                Environment.Exit(-1);
            }

            var win = new DradetorToolWindow(data, spreadsheetPath, map);
            // ShowDialog blocks until the window is closed.
            win.ShowDialog();
        }

        /// <summary>
        /// Keys are visited in schema order and skipped when unmapped or null. Qty is written as
        /// Quantity, and JobSchema1 renames Material to RawMaterial. For example, {PartName:"Part",
        /// Qty:"Count"} gives ("PartName,Quantity", [Part, Count]). MapKVPairs must not be null.
        /// </summary>
        public static (string, List<string>) GetOrderedResult() {
            var ordered = new List<string>();
            var keyOrders = new List<string>();
            foreach(var key in Schemas) {
                if(MapKVPairs.TryGetValue(key, out var val) && val != null) {
                    ordered.Add(val);
                    if(key == "Qty") {
                        keyOrders.Add("Quantity");
                    } else {
                        keyOrders.Add(key);
                    }
                }
            }
            var buildLine = string.Join(",", keyOrders);
            if(ESchema == ESchemaFlag.JobSchema1) {
                buildLine = buildLine.Replace("Material", "RawMaterial");
            }
            return (buildLine, ordered);
        }
    }
}
