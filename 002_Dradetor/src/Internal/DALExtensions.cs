/*
 * Extension helpers that build parameterized DbCommands and run them. Argument values are added as
 * parameters named @p0, @p1 and so on in argument order, and the statement text passes through Fmt
 * with those names. Query, QueryRow, Exec, ExecAsync and ExecInsert all build their command
 * through the params-array CreateCommand. Database nulls are read back as null.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading.Tasks;

#pragma warning disable 436

namespace Dradetor.Internal
{
    internal static class DALExtensions
    {
        internal static DbParameter AddParameter(this DbCommand cmd, string name, object value)
        {
            DbParameter param = cmd.CreateParameter();
            param.ParameterName = name;
            param.Value = value;
            cmd.Parameters.Add(param);
            return param;
        }

        /// <summary>
        /// Binds the command to the transaction and leaves its text unset.
        /// </summary>
        internal static DbCommand CreateCommand(this DbConnection C, DbTransaction T)
        {
            var rc = C.CreateCommand();
            rc.Transaction = T;
            return rc;
        }
        /// <summary>
        /// Adds one parameter per pair, named by its key; the text is used as given, without Fmt. A
        /// null list adds no parameters.
        /// </summary>
        internal static DbCommand CreateCommand(this DbConnection C, string s, List<KeyValuePair<string, object>> args)
        {
            var cmd = C.CreateCommand();
            cmd.CommandText = s;
            args?.ForEach(x => cmd.AddParameter(x.Key, x.Value));
            return cmd;
        }


        internal static DbCommand CreateCommand(this DbConnection C, string s)
        {
            var rc = C.CreateCommand();
            rc.CommandText = s;
            return rc;
        }

        internal static DbCommand CreateCommand(this DbConnection C, string s, object arg1)
        {
            var rc = C.CreateCommand();
            rc.AddParameter("@p0", arg1);
            rc.CommandText = s.Fmt("@p0");

            return rc;
        }

        internal static DbCommand CreateCommand(this DbConnection C, string s, object arg1, object arg2)
        {
            var rc = C.CreateCommand();
            rc.AddParameter("@p0", arg1);
            rc.AddParameter("@p1", arg2);
            rc.CommandText = s.Fmt("@p0", "@p1");

            return rc;
        }

        internal static DbCommand CreateCommand(this DbConnection C, string s, object arg1, object arg2, object arg3)
        {
            var rc = C.CreateCommand();
            rc.AddParameter("@p0", arg1);
            rc.AddParameter("@p1", arg2);
            rc.AddParameter("@p2", arg3);
            rc.CommandText = s.Fmt("@p0", "@p1", "@p2");

            return rc;
        }

        /// <summary>
        /// Reads only the first column of the first row. No row, or a database null, gives
        /// default(T); otherwise the boxed value is cast straight to T, so T must match the
        /// column's runtime type exactly, and an int column read as long throws
        /// InvalidCastException.
        /// </summary>
        internal static T Query<T>(this DbConnection C, string s, params object[] args)
        {
            object rc = null;
            using (var reader = C.CreateCommand(s, args).ExecuteReader(CommandBehavior.SingleRow))
            {
                if (reader.Read())
                {
                    rc = reader[0];
                    if (rc == DBNull.Value)
                        rc = null;
                }
            }

            return rc == null ? default : (T)rc;
        }

        /// <summary>
        /// Returns every column of the first row, or an empty list when there is no row.
        /// </summary>
        internal static List<object> QueryRow(this DbConnection C, string s, params object[] args)
        {
            var rc = new List<object>();

            using (var reader = C.CreateCommand(s, args).ExecuteReader())
            {
                reader.ReadList(rc, true);
                return rc;
            }
        }

        /// <summary>
        /// Returns the count of affected rows reported by ExecuteNonQuery.
        /// </summary>
        internal static int Exec(this DbConnection C, string s, params object[] args)
        {
            var cmd = C.CreateCommand(s, args);
            return cmd.ExecuteNonQuery();
        }

        internal static Task<int> ExecAsync(this DbConnection C, string s, params object[] args)
        {
            return C.CreateCommand(s, args).ExecuteNonQueryAsync();
        }

        internal static Id ExecInsert(this DbConnection C, string s, params object[] args)
        {
            DbCommand cmd = C.CreateCommand(s, args);
            if (cmd.ExecuteNonQuery() > 0)
            {
                cmd.CommandText = "SELECT @@IDENTITY";
                return (Id)(int)(decimal)cmd.ExecuteScalar();
            }
            return Id.Nil;
        }

        /// <summary>
        /// Calling with no extra arguments passes an empty array, not null, so
        /// CreateCommandWithArgs still runs and calls Fmt with no names. Only an explicit null
        /// array skips Fmt.
        /// </summary>
        internal static DbCommand CreateCommand(this DbConnection C, string s, params object[] args)
        {
            if (args != null)
                return CreateCommandWithArgs(C, s, args);
            return CreateCommand(C, s);
        }
        /// <summary>
        /// With row set, it reads all columns of the first row and stops. Otherwise it reads the
        /// first column of every row.
        /// </summary>
        internal static void ReadList(this IDataReader reader, List<object> list, bool row)
        {
            if (row)
            {
                while (reader.Read())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        object val = reader[i];
                        if (val == DBNull.Value)
                            val = null;
                        list.Add(val);
                    }
                    break;
                }
            }
            else
            {
                while (reader.Read())
                {
                    object val = reader[0];
                    if (val == DBNull.Value)
                        val = null;
                    list.Add(val);
                }
            }
        }

        /// <summary>
        /// A null transaction is ignored, and rollback errors are swallowed.
        /// </summary>
        internal static void SafeRollback(this DbTransaction T)
        {
            try
            {
                T?.Rollback();
            }
            catch
            {
            }
        }

        internal static DbCommand CreateCommandWithArgs(DbConnection C, string s, System.Collections.IList args)
        {
            var rc = C.CreateCommand();
            if (args != null)
            {
                List<string> list = new List<string>();
                foreach (var o in args)
                {
                    string name = "@p" + list.Count;
                    rc.AddParameter(name, o);
                    list.Add(name);
                }

                s = s.Fmt(list.ToArray());
            }
            rc.CommandText = s;
            return rc;
        }
    }
}
