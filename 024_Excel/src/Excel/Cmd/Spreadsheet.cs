/*
 * Presents a static front over a single OLE DB connection that uses the ACE provider. The first
 * TestConnection or GetDB call opens the connection for the given file, and later calls reuse it
 * whatever file they name. CloseConnection disposes the connection and clears the flag, so the
 * next GetDB opens it again. A CSV is opened through the text driver, with its folder as the data
 * source and its file name as the table.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.IO.Packaging;
using System.Windows.Media.Media3D;
using System.Xml.XPath;

namespace Excel.Cmd {
    public static class Spreadsheet {
        /// <summary>
        /// One instance serves the whole process.
        /// </summary>
        static ExcelDB sDB = new JetDB();
        static bool sDBInitialized = false;

        public static bool IsDriverInstalled(string file) {
            string strError;
            // Besides testing, this leaves the connection open, and GetDB's later test reuses it.
            return sDB.TestConnection(file, out strError);
        }

        public static DataTable GetSchema(string strFile) {
            return GetDB(strFile).GetSchema();
        }

        public static DataTable LoadSheet(string strFile, string strSheet, bool iHasHeader = true) {
            return GetDB(strFile).LoadSheet(strFile, strSheet, iHasHeader);
        }

        internal static void CloseConnection() {
            sDB.Dispose();
            sDBInitialized = false;
        }

        static ExcelDB GetDB(string file) {
            if(sDBInitialized) {
                return sDB;
            }

            string str;
            // If the test fails, the provider's error text is thrown as a plain Exception.
            sDBInitialized = sDB.TestConnection(file, out str);
            if(!sDBInitialized) {
                throw new Exception(str);
            }

            return sDB;
        }

        abstract class ExcelDB : IDisposable {
            public abstract bool TestConnection(String strFile, out String strError);
            public abstract DataTable GetSchema();
            public abstract DataTable LoadSheet(String strFile, String sheetName, bool iHasHeader);
            public abstract void Dispose();
        }

        class JetDB : ExcelDB {
            static OleDbConnection sOleDBConn;

            public static OleDbConnection GetConnection(String file, bool iHasHeader) {
                // The cached connection is returned even when file names a different workbook.
                if(sOleDBConn != null) {
                    return sOleDBConn;
                }

                var dataSource = "Excel 12.0";
                // For example, C:\in\a.csv opens folder C:\in, and LoadSheet then queries table
                // [a.csv].
                if(file.IsCSV()) {
                    file = Path.GetDirectoryName(file);
                    dataSource = "text";
                }

                sOleDBConn = new OleDbConnection() {
                    ConnectionString = $"Provider = Microsoft.ACE.OLEDB.12.0; Data Source = {file}; Extended Properties = '{dataSource}; HDR=YES;IMEX=1;FMT=Delimited'"
                };

                try {
                    sOleDBConn.Open();
                }
                catch {
                    // After a failed open the field is cleared, so the next call tries again
                    // instead of returning a broken connection.
                    sOleDBConn.Dispose();
                    sOleDBConn = null;
                    throw;
                }

                return sOleDBConn;
            }

            public override DataTable GetSchema() {
                // This uses the stored connection directly, so a connection must already have been
                // opened; the result lists the tables, which are the sheets of a workbook.
                return sOleDBConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, null);
            }

            public override bool TestConnection(string file, out string error) {
                try {
                    OleDbConnection conn = GetConnection(file, false);
                    error = "";
                    // The method reports success only when the connection is actually in the Open
                    // state.
                    return conn.State == System.Data.ConnectionState.Open;
                }
                catch(Exception ex) {
                    Console.WriteLine(error = ex.Message);
                    return false;
                }
            }

            public override DataTable LoadSheet(string file, string sheetname, bool iHeader) {
                OleDbConnection conn = GetConnection(file, iHeader);
                DataTable dt = new DataTable();

                if(file.IsCSV()) {
                    sheetname = Path.GetFileName(file);
                }

                // Doubling any ']' keeps a name such as Q1] inside one bracketed identifier.
                OleDbCommand cmd = new OleDbCommand("SELECT * FROM [" + sheetname?.Replace("]", "]]") + "]", conn);
                new OleDbDataAdapter(cmd).Fill(dt);

                return dt;
            }

            public override void Dispose() {
                sOleDBConn?.Close();
                sOleDBConn?.Dispose();
                sOleDBConn = null;

                // The pooled OLE DB objects are released and finalizers are run before this method
                // returns.
                OleDbConnection.ReleaseObjectPool();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}
