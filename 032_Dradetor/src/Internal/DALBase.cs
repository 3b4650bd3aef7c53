using System;
using System.Data.Common;
using System.Linq;
using Microsoft.SqlServer.Management.Smo;
using System.Data;
using System.Data.SqlClient;
using System.Data.Sql;
using System.ServiceProcess;
using System.Data.SqlServerCe;

#pragma warning disable CA1063

namespace Dradetor.Internal;

internal abstract class DALBase : IDAL
{

   /// <summary>
   /// Probes by opening and closing a connection; any exception, including from opening or
   /// creating, reads as false.
   /// </summary>
   public bool IsOK
   {
      get
      {
         try
         {
            var cxn = OpenConnection(); // can also throw exception

            var result = cxn != null && cxn.State == ConnectionState.Open;
            if (result) { cxn.Close(); }
            return result;
         }
         // can be thrown by open, Create().
         catch
         {
         }

         return false;
      }
   }

   public abstract bool CheckDataServerConnection();
   public abstract bool CreateDatabase();

   /// <summary>
   /// Create a new table adapter, the equivalent of ADO.Net's SQLDataAdapter or SQLCeDataAdapter
   /// </summary>
   /// <param name="query"></param>
   /// <param name="C"></param>
   /// <returns></returns>
   public abstract DbDataAdapter CreateAdapter(string query, DbConnection C);

   /// <summary>
   /// Wraps any exception as a DBException; exceptions that are not from the provider get the
   /// Unknown code and number 0.
   /// </summary>
   public DBException ConvertError(Exception ex)
   {
      var code = GetErrorCode(ex, out int number);

      return new DBException(code, number, ex.Message);
   }

   public abstract bool DropDatabase();

   public abstract void Init(DbInfo info);

   public abstract DbConnection OpenConnection();

   /// <summary>
   /// Converts unique error codes from various databases to unique error codes for application use
   /// </summary>
   /// <param name="ex">the exception to convert</param>
   /// <param name="number">The unique code for the error, if it has one</param>
   /// <returns></returns>
   protected abstract EDbError GetErrorCode(Exception ex, out int number);
}
