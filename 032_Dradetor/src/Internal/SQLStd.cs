/*
 * Implements the data layer for a full SQL Server instance. Init builds a server-level connection
 * string and keeps the database name separately. OpenConnection opens a new SqlConnection and then
 * switches into that database, so blanking the stored name for a moment yields a server-only
 * connection; CreateDatabase and CheckDataServerConnection rely on this. Init must run first,
 * since every other member uses the values it sets.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;

namespace Dradetor.Internal;

internal class SQLStd : DALBase
{
   private string ConnectionString;
   private string Database;

   /// <summary>
   /// Pools are cleared first so connections opened under earlier settings are not handed out
   /// again. SQLLogin false selects Windows integrated security; otherwise null server, user or
   /// password parts become empty strings.
   /// </summary>
   public override void Init(DbInfo info)
   {
      try
      {
         SqlConnection.ClearAllPools();
      }
      catch
      {
      }

      if (info.SQLLogin == false)
      {
         ConnectionString = $"Data Source={info.DBServer}; Integrated Security=true;";
      }
      else
      {
         ConnectionString = new SqlConnectionStringBuilder
         {
            DataSource = info.DBServer ?? "",
            UserID = info.UserName ?? "",
            Password = info.Password ?? ""
         }.ConnectionString;
      }

      Database = info.DBName;
   }

   public override DbDataAdapter CreateAdapter(string query, DbConnection C)
   {
      return new SqlDataAdapter(query, (SqlConnection)C);
   }

   /// <summary>
   /// The stored name is blanked around OpenConnection and restored in finally, even though an
   /// exception from opening propagates. CREATE DATABASE runs only if switching into the database
   /// did not make it current; closing brackets are doubled, so a]b becomes [a]]b]. IsOK is then
   /// tried once, then up to 15 more times one second apart, about 15 seconds at most.
   /// </summary>
   public override bool CreateDatabase()
   {
      // open a new connection and turn off the Database.
      var database = Database;

      DbConnection conn;

      try
      {
         Database = "";
         conn = OpenConnection();
      }
      finally
      {
         Database = database;
      }

      if (conn is null)
      {
         return false;
      }

      // change to the database, if it already exists ...

      try
      {
         conn.ChangeDatabase(Database);
      }
      catch { /* don't care */ }

      if (!conn.Database.Equals(Database, StringComparison.OrdinalIgnoreCase))
      {
         // CREATE DATABASE

         conn.CreateCommand($"CREATE DATABASE [{Database.Replace("]", "]]")}]").ExecuteNonQuery();
      }

      conn?.Close();

      if (IsOK)
      {
         return true;
      }

      // allow up to 15 seconds for the DB to come online

      Console.Write("Waiting for DB to come online");

      for (int i = 0; i < 15; i++)
      {
         Console.Write(".");
         Thread.Sleep(1000);

         if (IsOK)
         {
            return true;
         }
      }

      return false;
   }

   /// <summary>
   /// True when a server-level connection could be opened; the database itself is not checked, and
   /// any exception gives false.
   /// </summary>
   public override bool CheckDataServerConnection()
   {
      try
      {
         var db = Database;
         DbConnection cxn = null;

         try
         {
            Database = "";

            cxn = OpenConnection();
         }
         finally
         {
            Database = db;
            cxn?.Close();
         }

         return cxn != null;
      }
      catch
      {

      }

      return false;
   }

   /// <summary>
   /// Pools are cleared so idle pooled connections do not hold the database. The connection moves
   /// to master because a database cannot be dropped while this connection is using it. Any failure
   /// returns false, including a missing database.
   /// </summary>
   public override bool DropDatabase()
   {
      try
      {
         try
         {
            SqlConnection.ClearAllPools();
         }
         catch
         {
         }

         using (var cxn = OpenConnection())
         {
            cxn.ChangeDatabase("master"); // don't need to wait ages

            var cmd = (SqlCommand)cxn.CreateCommand();

            cmd.CommandText = $"DROP DATABASE [{Database.Replace("]", "]]")}]";

            cmd.ExecuteNonQuery();

            cxn.Close();

            return true;
         }
      }
      catch { }

      return false;
   }

   /// <summary>
   /// Each call returns a new open SqlConnection that the caller owns and must close.
   /// </summary>
   public override DbConnection OpenConnection()
   {
      var cxn = new SqlConnection(ConnectionString);

      if (cxn.State == System.Data.ConnectionState.Closed)
      {
         cxn.Open();
      }

      if (Database.NotBlank())
      {
         cxn.ChangeDatabase(Database);
      }

      return cxn;
   }

   /// <summary>
   /// Input that is not a SqlException gives Unknown and 0; an unlisted SQL Server error keeps its
   /// number but maps to Unknown.
   /// </summary>
   protected override EDbError GetErrorCode(Exception ex, out int number)
   {
      var result = EDbError.Unknown;

      if (ex is not SqlException cxe)
      {
         number = 0;
         return result;
      }

      number = cxe.Number;

      switch (number)
      {
         // RowLockTimedOut
         case 1222:
            result = EDbError.RowLockTimedOut;
            break;

         // UniqueKeyViolation
         case 2601: // cannot insert duplicate row in object 'dbo.exception' with unique index 'exception_idx2' 
         case 2627:
            result = EDbError.UniqueKeyViolation;
            break;

         // BackupDiffersDB
         case 3154:
            result = EDbError.BackupDiffersDB;
            break;

         // LogNotBackedUp
         case 3159:
            result = EDbError.LogNotBackedUp;
            break;

         // IncompatibleBackupVersion
         case 3169:
            result = EDbError.IncompatibleBackupVersion;
            break;

         // DifferntBackupNameOrDir
         case 5133:
            result = EDbError.DifferntBackupNameOrDir;
            break;
      }
      return result;
   }
}
