/*
 * Implements the data layer over a SQL Server Compact file. Init turns a location and name into an
 * .sdf path and connection string. Every connection comes from the nested Connection wrapper. It
 * keeps one SqlCeConnection per thread plus a shared reference count, so nested opens on a thread
 * reuse one connection and Close only lowers the count. Connections really close through
 * CloseConnection with its default argument, through CloseAll before the file is deleted or
 * replaced, at process exit, or when over 50 are tracked and unreferenced ones are pruned.
 */
using System;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.Data;
using System.StringEx;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Dradetor.Internal;

/// <summary>
/// An SQL wrapper around local SQLCe Data
/// </summary>
internal class SQLCe : DALBase
{

   private string ConnectionString;

   private string mDBPath;

   /// <summary>
   /// The calling thread's connection is closed first. With Location C:\data and DBName app the
   /// file is C:\data\app.sdf; Max Database size is in megabytes.
   /// </summary>
   public override void Init(DbInfo info)
   {
      try
      {
         Connection.CloseConnection(); // don't leave any potential zombies around
      }
      catch
      {
      }

      mDBPath = System.IO.Path.Combine(info.Location, info.DBName + ".sdf");
      ConnectionString = $"Data Source={mDBPath};Max Database size=4091";
   }

   /// <summary>
   /// C must be a wrapper returned by OpenConnection, since it is cast to that type.
   /// </summary>
   public override DbDataAdapter CreateAdapter(string query, DbConnection C)
   {
      return ((Connection)C).CreateAdapter(query);
   }

   /// <summary>
   /// The engine creates the file, then IsOK confirms it opens; any exception is logged and gives
   /// false.
   /// </summary>
   public override bool CreateDatabase()
   {
      try
      {
         using (var engine = new SqlCeEngine(ConnectionString))
         {
            engine.CreateDatabase();
         }

         return IsOK;
      }
      catch (Exception x)
      {
         BA.Out(EOut.Error, x.Message);
         return false;
      }
   }

   /// <summary>
   /// Copy and compact a database to given location.  your job to make sure output doesn't exist ...
   /// </summary>
   /// <param name="indb"></param>
   /// <param name="outdb"></param>
   public static void CompactDB(string indb, string outdb)
   {
      using (var engine = new SqlCeEngine($"Data Source={indb};Max Database size=4091"))
      {
         var output = $"Data Source={outdb};Max Database size=4091";
         engine.Compact(output);
      }
   }

   /// <summary>
   /// Only builds an engine and checks its connection string is non-blank; the file is not opened.
   /// </summary>
   public override bool CheckDataServerConnection()
   {
      try
      {
         using (var engine = new SqlCeEngine(ConnectionString))
         {
            var cs = engine.LocalConnectionString;

            return !cs.IsBlank();
         }
      }
      catch
      {
      }

      return false;
   }

   /// <summary>
   /// CloseAll closes every tracked connection on every thread so none holds the file when it is
   /// deleted. A missing file still counts as success.
   /// </summary>
   public override bool DropDatabase()
   {
      try
      {
         if (mDBPath.IsFile())
         {
            ((Connection)OpenConnection()).CloseAll();
            File.Delete(mDBPath);
         }

         return true;
      }
      catch { }

      return false;
   }

   /// <summary>
   /// Only used internally by the testing DAL ...
   /// </summary>
   /// <param name="filepath"></param>
   internal bool RestoreDBFile(string filepath)
   {
      // After closing all connections, a full collection with pending finalizers runs so
      // connections awaiting finalization release the file before it is deleted; the copy then
      // overwrites the path.
      if (!BA.Testing)
      {
         return false;
      }

      try
      {
         if (mDBPath.IsFile())
         {
            ((Connection)OpenConnection()).CloseAll();

            GC.Collect();
            GC.WaitForPendingFinalizers();

            File.Delete(mDBPath);
         }

         File.Copy(filepath, mDBPath, true);

         return true;
      }
      catch (Exception x)
      {
         BA.Out(EOut.Error, x.Message);
      }

      return false;
   }

   /// <summary>
   /// The wrapper constructor binds or reuses the thread's connection; Open runs only if it is
   /// still closed.
   /// </summary>
   public override DbConnection OpenConnection()
   {
      var cxn = new Connection(ConnectionString);

      if (cxn.State == ConnectionState.Closed)
      {
         cxn.Open();
      }

      return cxn;
   }

   protected override EDbError GetErrorCode(Exception ex, out int number)
   {
      var cxe = ex as SqlCeException;
      var result = EDbError.Unknown;

      if (cxe is null)
      {
         number = 0;

         return result;
      }

      number = cxe.NativeError;

      switch (number)
      {
         case 25016:
            result = EDbError.UniqueKeyViolation;
            break;
         case 25090:
         case 25091:
            result = EDbError.RowLockTimedOut;
            break;

      }
      return result;
   }

   /// <summary>
   /// Wraps a SqlCeConnection, overridning (some of) its functions, to ensure every thread has one connection
   /// </summary>
   private class Connection : DbConnection
   {
      /// <summary>
      /// Each thread has its own current connection here, and every wrapper member forwards to the
      /// calling thread's field rather than holding a connection of its own.
      /// </summary>
      [ThreadStatic]
      private static SqlCeConnection sConn;

      public Connection(string connstr)
      {
         OpenConnection(connstr);
      }

      public override string ConnectionString
      {
         get => sConn.ConnectionString;
         set => sConn.ConnectionString = value;
      }

      public override string Database => sConn.Database;

      public override string DataSource => sConn.DataSource;

      public override string ServerVersion => sConn.ServerVersion;

      public override ConnectionState State => sConn.State;

      public override void ChangeDatabase(string databaseName)
      {
         sConn.ChangeDatabase(databaseName);
      }

      /// <summary>
      /// Only drops one reference and leaves the connection open for reuse; Dispose calls this, so
      /// a using block releases exactly one reference.
      /// </summary>
      public override void Close()
      {
         CloseConnection(false); // close the reference
      }

      public override void Open()
      {
         sConn.Open();
      }

      protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
      {
         return sConn.BeginTransaction();
      }

      protected override DbCommand CreateDbCommand()
      {
         return sConn.CreateCommand();
      }

      public DbDataAdapter CreateAdapter(string query)
      {
         return new SqlCeDataAdapter(query, sConn);
      }

      protected override void Dispose(bool disposing)
      {
         Close(); // the main point of overriding Dispose is to close off all the connections
      }

      /// <summary>
      /// Shared by all threads and always accessed under a lock on itself; maps each connection to
      /// its count and creating thread.
      /// </summary>
      private static readonly Dictionary<SqlCeConnection, Data> sConnections = new();

      private static void OnAppExit(object sender, EventArgs e)
      {
         CloseConnection();
      }

      /// <summary>
      /// An open thread connection gets its count raised, or is re-registered at 1 if untracked. A
      /// missing or closed one is swapped for an open, unreferenced connection created on this
      /// thread, if one exists. A new connection is made only when none exists, registered at 1,
      /// with the exit handler removed then added so it is subscribed once. A closed one with no
      /// swap is kept and reopened by the caller. Example: first open creates A at 1, a nested open
      /// raises it to 2, and two Close calls return it to 0.
      /// </summary>
      private static void OpenConnection(string connstr)
      {
         if (sConn != null && sConn.State == ConnectionState.Open)
         {
            lock (sConnections)
            {
               if (sConnections.TryGetValue(sConn, out var data))
               {
                  ++data.Ref; // keep it open for longer ...
               }
               else
               {
                  sConnections[sConn] = new Data();
               }
            }
            return;
         }

         if (sConn is null || sConn.State == ConnectionState.Closed)
         {
            lock (sConnections)
            {
               var open = Enumerable.FirstOrDefault(sConnections,
                                                    x => x.Value.Ref == 0 &&
                                                         x.Value.ThID == Thread.CurrentThread.ManagedThreadId &&
                                                         x.Key.State == ConnectionState.Open);
               if (open.Key is not null)
               {
                  sConn = open.Key;
                  ++open.Value.Ref;
                  return;
               }
            }
         }

         if (sConn is null)
         {
            AppDomain.CurrentDomain.ProcessExit -= OnAppExit;
            sConn = new SqlCeConnection(connstr);
            AppDomain.CurrentDomain.ProcessExit += OnAppExit;
            lock (sConnections)
            {
               sConnections[sConn] = new Data();
            }
         }
      }

      /// <summary>
      /// With doclose true, closes and forgets the thread's connection. Otherwise only lowers its
      /// count; once over 50 are tracked, every connection at zero or below, from any thread, is
      /// closed and removed.
      /// </summary>
      internal static void CloseConnection(bool doclose = true)
      {
         if (sConn is null)
         {
            return;
         }

         if (doclose)
         {
            try { sConn.Close(); } catch { }

            lock (sConnections)
            {
               sConnections.Remove(sConn);
            }

            sConn = null;
            return;
         }

         lock (sConnections)
         {
            if (sConnections.TryGetValue(sConn, out var data))
            {
               --data.Ref;
            }

            if (sConnections.Count > 50)
            {
               foreach (var pair in sConnections.ToArray())
               {
                  if (pair.Value.Ref <= 0)
                  {
                     pair.Key.Close();
                     sConnections.Remove(pair.Key);
                  }
               }
            }
         }
      }

      /// <summary>
      /// Closes and forgets every tracked connection, but clears only the calling thread's current
      /// field.
      /// </summary>
      internal void CloseAll()
      {
         lock (sConnections)
         {
            sConnections.ForEach(pair => { try { pair.Key.Close(); } catch { } });
            sConnections.Clear();
            sConn = null;
         }
      }

      private class Data
      {
         public int Ref = 1;
         /// <summary>
         /// Records the creating thread so reuse in OpenConnection stays on it; Ref starts at 1 for
         /// the opener.
         /// </summary>
         public int ThID = Thread.CurrentThread.ManagedThreadId; // may be in the process of opening or we end up in transaction hell

      }
   }
}
