/*
 * Runs the database on a local SQL Server Compact file named after DbInfo.DBName inside
 * DbInfo.Location. Init must be called first, since it builds the connection string every other
 * member uses. Connections go through the nested Connection class, which keeps one SqlCeConnection
 * per thread and a shared, locked table of reference counts, so a thread reopening a connection
 * reuses its idle open one instead of creating another. Errors are mapped to EDbError from the
 * engine's native error numbers.
 */
namespace Dradetor.Internal;

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Threading;

internal class SQLCe : DALBase
{
	string ConnectionString;
	String mDBPath;

	#region Interface

	public override void Init(DbInfo info)
	{
		// Drops the calling thread's cached connection, which may point at a previous file, before
		// the path changes.
		try { Connection.CloseConnection( true ); }
		catch { }
		mDBPath = Path.Combine( info.Location, info.DBName + ".sdf" );
		ConnectionString = StringExtensions.Fmt( "Data Source={0};Max Database size=4091", mDBPath );
	}

	public override DbDataAdapter CreateAdapter(string query, DbConnection C )
	{
		// C must be a Connection from OpenConnection; the adapter is bound to the calling thread's
		// underlying connection.
		return ((Connection) C).CreateAdapter( query );
	}

	public override bool CreateDatabase()
	{
		try
		{
			using( SqlCeEngine engine = new( ConnectionString ) )
				engine.CreateDatabase();
			return IsOK;
		}
		catch( Exception ex )
		{
            BA.Out(EOut.Error, ex.Message);
			return false;
		}
	}

	public static void CompactDB( String indb, String outdb )
	{
		using ( SqlCeEngine engine = new( StringExtensions.Fmt("Data Source={0};Max Database size=4091", indb) ) )
		{
			var connectionString = StringExtensions.Fmt( "Data Source={0};Max Database size=4091", outdb );
			engine.Compact( connectionString );
		}
	}

	public override bool CheckDataServerConnection()
	{
		try
		{
			using( SqlCeEngine engine = new( ConnectionString ) )
			{
				var c = engine.LocalConnectionString;
				return !c.IsBlank();
			}
		} catch { }
		return false;
	}

	public override bool DropDatabase()
	{
		try
		{
			if( mDBPath.IsFile() )
			{ 
				// When the file exists, a connection is opened only to reach CloseAll, which
				// closes every pooled connection, this one included, so the file can be deleted; a
				// missing file also returns true.
				var c = (Connection) OpenConnection();
				c.CloseAll();
				File.Delete( mDBPath );
			}
			return true;
		}
		catch { }
		return false;
	}

	internal bool RestoreDBFile( string filepath )
	{
		// Only allowed while BA.Testing is set; otherwise the file is left untouched.
		if( !BA.Testing )
			return false;
		
		// Care was needed to avoid getting
		// System.Data.SqlServerCe.SqlCeException (0x80004005):
		// There was a sharing violation. A potential cause is the file
		// or directory is already opened by another process.. System.Data.SqlCEEn35.dll

		try
		{
			if( mDBPath.IsFile() )
			{
				{ 
					var c = (Connection) OpenConnection();
					c.CloseAll();
				}
				// Collecting and waiting for finalizers makes unreferenced connection objects
				// finalize before the delete.
				GC.Collect();
				GC.WaitForPendingFinalizers();
				File.Delete( mDBPath );
			}
			File.Copy( filepath, mDBPath, true );
			return true;
		}
		catch( Exception ex )
		{
			BA.Out(EOut.Error, ex.Message);
		}
		return false;
	}

	public override DbConnection OpenConnection()
	{
		// Constructing Connection only claims or registers the thread's cached SqlCeConnection; a
		// new or closed one is opened here.
		var C = new Connection( ConnectionString );
		if( C.State == ConnectionState.Closed )
			C.Open();

		return C;
	}

	protected override EDbError GetErrorCode( Exception ex, out int number )
	{
		if( !( ex is SqlCeException dex ) )
		{
			number = 0;
			return EDbError.Unknown;
		}
		number = dex.NativeError;
		int err = dex.NativeError;
		EDbError errcode = EDbError.Unknown;
		switch( err )
		{
			case 25016: //The index cannot contain duplicate entries for a unique index
				errcode = EDbError.UniqueKeyViolation;
				break;
			case 25090:
			case 25091:
                errcode = EDbError.RowLockTimedOut;
				break;
		}
		return errcode;
	}

	#endregion

	#region CONNECTION
	/// <summary>
	/// Thin DbConnection whose members forward to the calling thread's sConn rather than to a
	/// connection of its own.
	/// </summary>
	class Connection : DbConnection
	{
		public Connection( string connstr )
		{
			OpenConnection( connstr );
		}

		private class Data 
		{
			public int Ref = 1;
			public int ThID = Thread.CurrentThread.ManagedThreadId;
		}

		[ThreadStatic]
		private static SqlCeConnection sConn = null;
		/// <summary>
		/// Shared across threads and guarded by locking the dictionary itself; entries with Ref 0
		/// stay open for reuse.
		/// </summary>
		private static readonly Dictionary<SqlCeConnection, Data> sConnections = new Dictionary<SqlCeConnection, Data>();

		#region OVERRIDES

		public override string ConnectionString
		{
			get { return sConn.ConnectionString; }
			set { sConn.ConnectionString = value; }
		}

		public override string Database
		{
			get { return sConn.Database; }
		}

		public override string DataSource
		{
			get { return sConn.DataSource; }
		}

		public override string ServerVersion
		{
			get { return sConn.ServerVersion; }	
		}

		public override ConnectionState State
		{
			get { return sConn.State; }
		}

		public override void ChangeDatabase( string databaseName )
		{
			sConn.ChangeDatabase( databaseName );
		}

		public override void Close()
		{
			CloseConnection( false );
		}

		public override void Open()
		{
			sConn.Open();
		}

		protected override DbTransaction BeginDbTransaction( IsolationLevel isolationLevel )
		{
			return sConn.BeginTransaction();
		}

		protected override DbCommand CreateDbCommand()
		{
			return sConn.CreateCommand();
		}
		#endregion

		public DbDataAdapter CreateAdapter( string query)
		{
			return new SqlCeDataAdapter( query, sConn );
		}

		protected override void Dispose( bool disposing )
		{
			Close();
		}

		private static void OnAppExit( Object sender, EventArgs e )
		{
			CloseConnection( true );
		}

		/// <summary>
		/// If the thread's connection is open, its count rises, or a new entry is made. If it is
		/// null or closed, an open Ref 0 entry created by this thread is taken over. If it is still
		/// null, a new closed connection is registered with Ref 1. A closed one with no idle match
		/// is kept and opened by the caller.
		/// </summary>
		private static void OpenConnection( string connstr )
		{
			if( (sConn != null) && (sConn.State == ConnectionState.Open) )
			{
				lock( sConnections )
					if( sConnections.TryGetValue( sConn, out var data ) )
						data.Ref++;
					else
						sConnections[sConn] = new Data();
				return;
			}
			if( ((sConn == null) || (sConn.State == ConnectionState.Closed)) )
			{
				lock( sConnections )
				{
					var kv = sConnections.FirstOrDefault( x => x.Value.Ref == 0 && x.Value.ThID == Thread.CurrentThread.ManagedThreadId && x.Key.State == ConnectionState.Open );
					if( kv.Key != null )
					{
						sConn = kv.Key;
						kv.Value.Ref++;
						return;
					}
				}
			}
			if (sConn == null)
			{
				// Removing before adding keeps at most one ProcessExit handler however many
				// connections are created.
				AppDomain.CurrentDomain.ProcessExit -= OnAppExit; 
				sConn = new SqlCeConnection(connstr);
				AppDomain.CurrentDomain.ProcessExit += OnAppExit; 
				lock( sConnections )
					sConnections[sConn] = new Data();
			}
		}

		/// <summary>
		/// With doclose the thread's connection is closed and dropped from the pool; without it, as
		/// Close and Dispose do, only its count is lowered and it stays open.
		/// </summary>
		internal static void CloseConnection( bool doclose = true)
		{
			if( sConn == null )
				return;
			if( doclose )
			{
				try
				{
					sConn.Close();
				} catch {}
				lock( sConnections )
					sConnections.Remove( sConn );
				sConn = null;
			}
			else
			{
				lock( sConnections )
				{
					if( sConnections.TryGetValue( sConn, out var data ) )
						data.Ref--;
					// Once more than 50 entries exist, every entry with no holders is closed and
					// removed, whichever thread owns it.
					if( sConnections.Count > 50 )
					{
						foreach( var kv in sConnections.ToArray() )
						{
							if( kv.Value.Ref <= 0 )
							{
								kv.Key.Close();
								sConnections.Remove( kv.Key );
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Closes and forgets every pooled connection of all threads, but clears only the calling
		/// thread's sConn.
		/// </summary>
		internal void CloseAll()
		{
			lock( sConnections )
			{
				sConnections.ForEach( pair => {
					try
					{
						pair.Key.Close();
					} catch { }
				});
				sConnections.Clear();
				sConn = null;
			}
		}
	}
}
#endregion
