/*
 * Wraps a native bending-table library through P/Invoke: it declares the exported calls for
 * scenarios and for air-bend, coining and fold rows, plus the structs that carry their arguments.
 * ScenarioRow is marshalled as a struct with an inline material string. BendingRow and FoldingRow
 * instead point to unmanaged arrays of variable codes and double values, which the caller
 * allocates, the native side reads or fills, and the caller frees with Dispose. Each native call
 * returns an int status; on failure, OutputError fetches the library's error text and logs it.
 */
using System.Runtime.InteropServices;
using System.Text;
using static Flux.TBS;


namespace Flux
{
    public class TBS
    {
        /// <summary>
        /// GetErrorDescription() passes zero for the handle and 256 as the buffer capacity in
        /// characters.
        /// </summary>
        [DllImport("tbs_x64.dll", EntryPoint = "get_error_description", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetErrorDescription(nint handle, StringBuilder buffer, uint length);
        /// <summary>
        /// Logs the library's last error at error level. When no description can be read, the
        /// message is just the prefix, because concatenating a null string adds nothing.
        /// </summary>
        public static void OutputError()
        {
            FX.Out(EOut.Error, "TBS Error: " + GetErrorDescription());
        }

        /// <summary>
        /// Returns the error text when the native call reports status 0, otherwise null. The
        /// StringBuilder capacity and the length argument are both 256, so the length the native
        /// side is given matches the buffer it receives.
        /// </summary>
        public static string? GetErrorDescription()
        {
            var message = new StringBuilder(256);
            int result = GetErrorDescription(0, message, 256);
            if (result == 0)
            {
                return message.ToString();
            }
            return null;
        }

        /// <summary>
        /// The fields are laid out sequentially in the order the native side sees them, so
        /// reordering them changes what is marshalled.
        /// </summary>
        public struct ScenarioRow
        {
            public string Matl;

            /// <summary>
            /// Both factories set this to 256, matching the 256 spaces that CreateToRead puts in
            /// Matl. Neither factory sets Id, so it stays 0 unless a native call writes it.
            /// </summary>
            public uint MaterialNameLength;

            public double Thickness;

            public double PRadius;

            public double VWidth;

            public double DAngle;

            public double DRadius;

            public int Id;

            /// <summary>
            /// Builds an empty row for GetScenarioIterated to fill. Matl is pre-sized with 256
            /// spaces so it has room for the length advertised in MaterialNameLength.
            /// </summary>
            public static ScenarioRow CreateToRead()
            {
                return new ScenarioRow
                {
                    Matl = new string(' ', 256),
                    MaterialNameLength = 256,
                    Thickness = 0.0,
                    PRadius = 0.0,
                    VWidth = 0.0,
                    DAngle = 0.0,
                    DRadius = 0.0,
                };
            }

            /// <summary>
            /// Builds a row for insert or update. The name is lowercased, but if Material.Find
            /// locates the material (looked up with its original casing) and it is marked Standard,
            /// that material's TechName is sent in lowercase instead. An unknown name is sent as
            /// given, lowercased. The numeric fields are copied unchanged.
            /// </summary>
            public static ScenarioRow CreateToWrite(TBSScenario scenario)
            {
                string matl = scenario.Matl.ToLower();
                Material? material = Material.Find(scenario.Matl, true);
                if (material != null)
                {
                    if(material.Standard == true)
                    {
                        matl = material.TechName.ToLower();
                    }
                }

                return new ScenarioRow
                {
                    Matl = matl,
                    Thickness = scenario.Thickness,
                    PRadius = scenario.PRadius,
                    VWidth = scenario.VWidth,
                    DAngle = scenario.DAngle,
                    DRadius = scenario.DRadius,
                    MaterialNameLength = 256
                };
            }
        }

        /// <summary>
        /// The implicit values 0, 1 and 2 are the first key in TBSDatum.CompareTo, and TBSDatum
        /// uses this value to choose the native table for each operation.
        /// </summary>
        public enum Kind
        {
            Bend,
            Hem,
            Coin,
        }

        /// <summary>Return codes of the native calls: 0 is success, NOT_EXISTING ends an iteration.</summary>
        public enum EError
        {
            SUCCESS = 0,
            NOT_EXISTING = 1,
        }

        /// <summary>
        /// The explicit values are what crosses the native boundary inside FoldingRow, so they must
        /// keep their numbers.
        /// </summary>
        public enum EHemMethod
        {
            WithGap = 0,
            WithoutGap = 1,
            Tear = 2,
            Open = 3,
        }

        /// <summary>
        /// Points to parallel unmanaged arrays: vars holds ETBSVar codes as 4-byte ints and vals
        /// the matching 8-byte doubles, each with length entries. Because this is a value type,
        /// every copy shares the same pointers, and Dispose frees them for all copies at once.
        /// </summary>
        public struct BendingRow : IDisposable
        {
            private nint vars;

            private nint vals;

            private uint length;

            /// <summary>
            /// Allocates slots for the requested variables and zeroes the values, so a read call
            /// can fill vals in the same order as vars. Example: three variables take 12 bytes of
            /// codes and 24 bytes of values.
            /// </summary>
            public static BendingRow CreateToRead(ETBSVar[] vars)
            {
                BendingRow row = new BendingRow();
                ETBSVar[] onEntries = vars;
                double[] onValues = new double[onEntries.Length];
                row.vars = Marshal.AllocHGlobal(onEntries.Length * 4);
                row.vals = Marshal.AllocHGlobal(onEntries.Length * 8);
                Marshal.Copy(onEntries.Cast<int>().ToArray(), 0, row.vars, onEntries.Length);
                Marshal.Copy(onValues, 0, row.vals, onValues.Length);
                row.length = (uint)onEntries.Length;
                return row;
            }

            /// <summary>
            /// Bend rows send four variables: the unloaded inside angle, both deductions and the
            /// inner radius rounded to 4 places. Coining rows send the same set without the angle.
            /// Deductions go through DeductionTS and DeductionES, so they are sent negated and
            /// parsed back from text. Any other kind, including Hem, gets a default row with zero
            /// pointers and length 0.
            /// </summary>
            public static BendingRow CreateToWrite(TBSDatum data)
            {
                Dictionary<ETBSVar, double> onEntries = new Dictionary<ETBSVar, double>();
                switch (data.Kind)
                {
                    case TBS.Kind.Bend:
                        onEntries.Add(ETBSVar.IInsideBendAngleUnloaded, data.BAngle);
                        onEntries.Add(ETBSVar.BendDeduction, Convert.ToDouble(data.DeductionTS));
                        onEntries.Add(ETBSVar.BendDeductionEdge, Convert.ToDouble(data.DeductionES));
                        onEntries.Add(ETBSVar.InnerRadius, data.IRadius.Round(4));
                        break;
                    case TBS.Kind.Coin:
                        onEntries.Add(ETBSVar.BendDeduction, Convert.ToDouble(data.DeductionTS));
                        onEntries.Add(ETBSVar.BendDeductionEdge, Convert.ToDouble(data.DeductionES));
                        onEntries.Add(ETBSVar.InnerRadius, data.IRadius.Round(4));
                        break;
                    default:
                        return new BendingRow();
                }

                BendingRow row = new BendingRow();
                // Keys and Values of one dictionary enumerate in matching order, so the i-th code
                // pairs with the i-th value.
                ETBSVar[] onEntries2 = onEntries.Keys.ToArray();
                double[] onValues = onEntries.Values.ToArray();
                row.vars = Marshal.AllocHGlobal(onEntries2.Length * 4);
                row.vals = Marshal.AllocHGlobal(onEntries2.Length * 8);
                Marshal.Copy(onEntries2.Cast<int>().ToArray(), 0, row.vars, onEntries2.Length);
                Marshal.Copy(onValues, 0, row.vals, onValues.Length);
                row.length = (uint)onEntries2.Length;
                return row;
            }

            /// <summary>
            /// Meaningful only after a read call has filled vals.
            /// </summary>
            public double[] GetValues()
            {
                double[] result = new double[length];
                Marshal.Copy(vals, result, 0, (int)length);
                return result;
            }

            public void Dispose()
            {
                Dispose(disposing: true);
            }

            /// <summary>
            /// FreeHGlobal does nothing for a zero pointer, so disposing a default row does not
            /// fail.
            /// </summary>
            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Marshal.FreeHGlobal(vars);
                    Marshal.FreeHGlobal(vals);
                }
            }
        }

        public struct FoldingRow : IDisposable
        {
            private nint vars;

            private nint vals;

            private uint length;

            /// <summary>
            /// Read through GetMethod after GetFoldRow, which takes the row by ref. CreateToRead
            /// leaves it at WithGap (0).
            /// </summary>
            private EHemMethod method;

            public static FoldingRow CreateToRead(ETBSVar[] vars)
            {
                FoldingRow row = new FoldingRow();
                ETBSVar[] onEntries = vars;
                double[] onValues = new double[onEntries.Length];
                row.vars = Marshal.AllocHGlobal(onEntries.Length * 4);
                row.vals = Marshal.AllocHGlobal(onEntries.Length * 8);
                Marshal.Copy(onEntries.Cast<int>().ToArray(), 0, row.vars, onEntries.Length);
                Marshal.Copy(onValues, 0, row.vals, onValues.Length);
                row.length = (uint)onEntries.Length;
                return row;
            }

            /// <summary>
            /// Only Hem datums get a populated row. The edge deduction is negated directly, without
            /// the rounding that DeductionES would apply, and the radius is unrounded. Every other
            /// kind returns a default row with length 0.
            /// </summary>
            public static FoldingRow CreateToWrite(TBSDatum data)
            {
                Dictionary<ETBSVar, double> onEntries = new Dictionary<ETBSVar, double>();
                switch (data.Kind)
                {
                    case TBS.Kind.Hem:
                        onEntries.Add(ETBSVar.BendDeductionEdge, data.DeductionE * -1.0);
                        onEntries.Add(ETBSVar.InnerRadius, data.IRadius);
                        break;
                    default:
                        return new FoldingRow();
                }

                FoldingRow row = new FoldingRow();
                ETBSVar[] onEntries2 = onEntries.Keys.ToArray();
                double[] onValues = onEntries.Values.ToArray();
                row.vars = Marshal.AllocHGlobal(onEntries2.Length * 4);
                row.vals = Marshal.AllocHGlobal(onEntries2.Length * 8);
                Marshal.Copy(onEntries2.Cast<int>().ToArray(), 0, row.vars, onEntries2.Length);
                Marshal.Copy(onValues, 0, row.vals, onValues.Length);
                row.method = data.HemMethod;
                row.length = (uint)onEntries2.Length;
                return row;
            }

            public double[] GetValues()
            {
                double[] result = new double[length];
                Marshal.Copy(vals, result, 0, (int)length);
                return result;
            }

            public EHemMethod GetMethod()
            {
                return method;
            }

            public void Dispose()
            {
                Dispose(disposing: true);
            }

            private void Dispose(bool disposing)
            {
                if (disposing)
                {
                    Marshal.FreeHGlobal(vars);
                    Marshal.FreeHGlobal(vals);
                }
            }
        }

        #region FD
        /// <summary>
        /// id is a by-ref cursor that each call can advance. The row to fill should come from
        /// ScenarioRow.CreateToRead so that Matl has room.
        /// </summary>
        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_customdb_scenario_iter", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetScenarioIterated(ref int id, ref ScenarioRow scenario);

        /// <summary>
        /// Only advances the row id; values are then read one variable at a time through
        /// GetAirbendValue.
        /// </summary>
        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_free_customdb_data_iter", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetAirbendRowsIterated(int scenarioId, ref int rowId);

        /// <summary>
        /// Rows are passed by value here but carry pointers, so the native side can write results
        /// into their vals buffer.
        /// </summary>
        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_coining_customdb_data_iter", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCoiningRowsIterated(int scenarioId, ref int rowId, [In][Out] BendingRow row);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_fold_customdb_data_iter", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFoldRowsIterated(int scenarioId, ref int rowId, ref FoldingRow row);

        /// <summary>
        /// result_buffer needs at least one element; TBSDatum passes a one-element array for each
        /// variable.
        /// </summary>
        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_free_customdb_data_read", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetAirbendValue(int rowId, ETBSVar desiredOutputs, double[] result_buffer);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_coining_customdb_data_read", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetCoiningRow(int rowId, [In][Out] BendingRow row);

        /// <summary>
        /// Passed by ref so the call can also set the row's method.
        /// </summary>
        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_fold_customdb_data_read", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetFoldRow(int rowId, ref FoldingRow row);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_customdb_scenario_delete", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteScenarioRow(int scenarioId);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_free_customdb_data_delete", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteAirbendRow(int rowId);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_coining_customdb_data_delete", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteCoiningRow(int rowId);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_fold_customdb_data_delete", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int DeleteFoldRow(int rowId);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_customdb_scenario_insert", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddScenarioRow(ref int id, ScenarioRow scenario);

        /// <summary>
        /// On success rowId receives the new row's id, which TBSDatum.Insert stores as RowId.
        /// </summary>
        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_free_customdb_data_insert", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddAirbendRow(int scenario, ref int rowId, BendingRow row);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_coining_customdb_data_insert", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddCoiningRow(int scenario, ref int rowId, BendingRow row);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_fold_customdb_data_insert", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AddFoldRow(int scenario, ref int rowId, FoldingRow row);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_customdb_scenario_update", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int UpdateScenario(int id, ScenarioRow scenario);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_free_customdb_data_update", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int UpdateAirbendRow(int rowId, BendingRow row);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_coining_customdb_data_update", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int UpdateCoiningRow(int rowId, BendingRow row);

        [DllImport("tbs_x64.dll", EntryPoint = "die_bending_fold_customdb_data_update", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int UpdateFoldRow(int rowId, FoldingRow row);
        #endregion
    }
}
