/*
 * Executes SQL for WCF callers against the back end GetDbInfo picked: a server database when
 * DBServer is configured, otherwise a local Compact file. The static constructor loads that
 * configuration once, so static members see a ready DAL. Writes go through TryExec, which opens a
 * fresh connection per attempt and retries some failures within a service call. Reads open one
 * connection, log the query and turn errors into a FaultException with the converted message.
 * Content methods keep per-document blobs, compressed, with size and version in Contents.
 */
namespace Dradetor.Net;

using Dradetor.Internal;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.ServiceModel;
using System.Threading;
using Id = System.Int32;

internal class PServer : Server
{
	static PServer()
	{
		Init();
	}

	#region Private
	/// <summary>
	/// Counts retried calls that finally succeeded; it also feeds the retry delay.
	/// </summary>
	static int sFixID = 0;
	private static readonly object _syncConn = new object();
	private const int TRIALS = 10;
	private Id mUserID;
	/// <summary>
	/// Stamped into Contents.Version on each write; GetContent only decompresses rows with Version
	/// 2 or higher.
	/// </summary>
	private const int ContentVersion = 3;

	internal string DBLocation => Info.Location;
	internal string DBName => Info.DBName;
	internal static bool IsStd => DAL is SQLStd;
	internal static IDAL DAL => Info.DAL;

	private static DbInfo Info;

	internal Id UserID
	{
		get => mUserID;
		set { mUserID = value; }
	}

	/// <summary>
	/// Opening is serialized across threads; the connection itself is used outside the lock.
	/// </summary>
	private static DbConnection GetConnection()
	{
		lock (_syncConn)
			return DAL.OpenConnection();
	}
	#endregion

	#region Queries

	public int Exec( QueryData Q )
	{
		if (Q.S.IsBlank())
			return 0;
		return TryExec( C =>
		{
			OutExec( Q );
			// A text ending in ';' is split only on the Compact back end; the server back end runs
			// it as one command.
			if (IsStd || !Q.S.EndsWith( ";" )) 
				return C.CreateCommand( Q.S, Q.Args ).ExecuteNonQuery();
			// SQL CE does not support multiple queries in one string!
			var arr = Q.S.Split( ';' );
			// Example: "DELETE A; DELETE B;" becomes two commands plus a blank tail that is
			// skipped; each gets the same Args and their affected row counts are added.
			var tot = 0;
			for( int i = 0; i < arr.Length; i++ )
			{
				if( !arr[i].IsBlank() )
					tot += C.CreateCommand( arr[i], Q.Args ).ExecuteNonQuery();
			}
			return tot;
		}, Q );
	}

	public int BatchExec( BatchQuery batch )
	{
		// T is shared with the error handler, which rolls back and disposes it before the next
		// attempt reruns the whole batch on a new connection.
		DbTransaction T = null;
		return TryExec( C =>
		{
			var n = 0;
			T = C.BeginTransaction();
			var cmd = C.CreateCommand( T );
			var first = true;
			foreach( var q in batch.Qs )
			{
				OutExec( q, first );
				first = false;
				cmd.Parameters.Clear();
				cmd.CommandText = q.S;
				if( q.Args != null )
					q.Args.ForEach( pair => cmd.AddParameter( pair.Key, pair.Value ) );
				n += cmd.ExecuteNonQuery();
			}
			T.Commit();
			T.Dispose();
			return n;
		}, batch.Qs.FirstOrDefault(), ( ex, iter ) =>
			{
				if( T != null )
				{
					T.SafeRollback();
					T.Dispose();
				}
			} );
	}

	public int ExecInsert( QueryData Q )
	{
		return TryExec<int>( C =>
		{
			var id = 0;
			OutExec( Q );
			var query = Q.S;
			var args = Q.Args;
			if (IsStd)
			{
				query += "; SELECT SCOPE_IDENTITY();";
				// The identity is read in the same batch; SCOPE_IDENTITY comes back as decimal,
				// hence the double cast.
				id = (int) (decimal) C.CreateCommand( query, args ).ExecuteScalar();
			}
			else
			{
				DbCommand cmd = C.CreateCommand( query, args );
				// On Compact the identity is fetched by a second statement on the same command,
				// only when a row was inserted; otherwise 0 is returned.
				if( 0 < cmd.ExecuteNonQuery() )
				{
					cmd.CommandText = "SELECT @@IDENTITY";
					id = (int) (decimal) cmd.ExecuteScalar();
				}
			}
			return id;
		}, Q );
	}

	public int BatchExecInsert( BatchQuery batch )
	{
		DbTransaction T = null;
		return TryExec( C =>
		{
			var id = 0;
			T = C.BeginTransaction();
			var cmd = C.CreateCommand( T );
			var first = true;
			foreach( var q in batch.Qs )
			{
				OutExec( q, first );
				first = false;
				cmd.Parameters.Clear();
				cmd.CommandText = q.S;
				if( q.Args != null )
					q.Args.ForEach( pair => cmd.AddParameter( pair.Key, pair.Value ) );
				// The first query that yields an identity fixes id; each later query gets it as
				// parameter @id, e.g. a header insert returning 42 followed by detail inserts
				// using @id = 42.
				if( id == 0 )
				{
					if (IsStd)
					{
						cmd.CommandText += "; SELECT SCOPE_IDENTITY();";
						id = cmd.ExecuteScalar() is decimal d ? (int) d : 0;
					} else if( 0 < cmd.ExecuteNonQuery() )
					{
						cmd.CommandText = "SELECT @@IDENTITY";
						id = (int) (decimal) cmd.ExecuteScalar();
					}
				}
				else
				{
					cmd.AddParameter( "@id", id );
					cmd.ExecuteNonQuery();
				}
			}
			T.Commit();
			T.Dispose();
			return id;
		}, batch.Qs.FirstOrDefault(), ( ex, iter ) =>
		{
			if( T != null )
			{
				T.SafeRollback();
				T.Dispose();
			}
		} );
	}

	/// <summary>
	/// Runs fnDo up to TRIALS times, each on a new connection disposed afterwards, calling fnErr
	/// after every failure. Outside a service call the converted DBException is thrown at once.
	/// Inside one, a FaultException is thrown on the last trial or when the error code lies outside
	/// 1000 to 2000; otherwise the thread sleeps and retries.
	/// </summary>
	private T TryExec<T>( Func<DbConnection, T> fnDo, QueryData query, Action<DBException, int> fnErr = null )
	{
		var fixID = sFixID;
		for( int i = 0; i < TRIALS; i++ )
		{
			DbConnection conn = null;
			try
			{
				conn = PServer.GetConnection();
				var ret = fnDo( conn );
				if( i > 0 )
				{
					// Only a success after at least one retry takes a new sequence number.
					fixID = System.Threading.Interlocked.Increment( ref sFixID );
					if (BA.DeveloperMC)
					{
						var S = query.S.Substring( 0, Math.Min( query.S.Length, 32 ) );
						Console.WriteLine( $"{fixID}: {BConverters.DTToTS( DateTime.Now )} - {Thread.CurrentThread.ManagedThreadId}. Successeded on retrial {i}. {S}" );
					}
				}
				return ret;
			}
			catch( Exception ex )
			{
				var _ex = DAL.ConvertError( ex );
				fnErr?.Invoke( _ex, i );
				if( OperationContext.Current != null ) 
				{
					if (i == TRIALS - 1 || (int) _ex.ErrorCode < 1000 || (int) _ex.ErrorCode > 2000)
					{
						// Unique-key violations are reported to the caller without being logged.
						if( _ex.ErrorCode != EDbError.UniqueKeyViolation)
							Out( ex, query );
						throw new FaultException( _ex.Message );
					}
					// The delay grows with the trial: thread 7, fixID 3, i = 2 gives (7 + 3 + 1) *
					// 4 = 44 ms.
					Thread.Sleep( ((Thread.CurrentThread.ManagedThreadId%15) + (fixID % TRIALS) + 1 ) * (i+i) );
				}
				else
					throw _ex;
			}
			finally
			{
				conn?.Dispose();
			}
		}
		return default( T );
	}

	public PXTableData Query( QueryMsg query )
	{
		try
		{
			return new PXTableData( QueryTable( query.Q ) );
		}
		catch( Exception ex )
		{
			Out( ex, query.Q );
			ex = DAL.ConvertError( ex );
			throw new FaultException( ex.Message );
		}

	}
	public List<object> QueryList( QueryData query )
	{
		var res = new List<object>();
		var q = query.S;
		var args = query.Args;
		try
		{
			OutQuery( query );
			if( q.IsBlank() )
				return res;

			using( var C = GetConnection() )
				using( var R = C.CreateCommand( q, args ).ExecuteReader() )
					R.ReadList( res, query.Flags==0 );
		}
		catch( Exception ex )
		{
			Out( ex, query );
			ex = DAL.ConvertError( ex );
			throw new FaultException( ex.Message );
		}
		return res;
	}

	public (Id, ulong) SetContent( Id docid, short revision, string url, int bytes, string hash, byte[] data )
	{
		// The QueryData passed to TryExec only names the operation in retry and error logs.
		return TryExec( C =>
		{
			url ??= "_";
			hash ??= "";
			var isnew = false;
			// Contents rows are keyed by document, revision and Url (null Url becomes "_"); a
			// missing row is inserted with a new Guid, an existing one has its user, time, size
			// and version overwritten.
			var id = C.Query<Id>( "SELECT ID FROM Contents WHERE DocID={0} AND Revision={1} AND Url={2}", docid, revision, url );
			if( id.IsNil() )
			{
				isnew = true;
				id = C.ExecInsert( "INSERT INTO Contents (DocID, Revision, Url, UserID, TStamp, UID, Bytes, Version) Values ({0},{1},{2},{3},{4},{5},{6},{7})", docid, revision, url, UserID, DateTime.Now.DTToTS(), Guid.NewGuid(), bytes, ContentVersion);
			} else
				C.Exec( "UPDATE Contents SET UserID={1}, TStamp={2}, Bytes={3}, Version={4} WHERE ID={0}", id, UserID, DateTime.Now.DTToTS(), bytes, ContentVersion);
			// RV is read back after the write, cast to bigint so it can be returned as an unsigned
			// 64-bit value.
			var rv = (ulong) C.Query<long>( "SELECT CAST (RV AS bigint) AS RV FROM Contents WHERE ID={0}", id );

			// A blank hash leaves ContentHashes untouched; otherwise it is inserted or updated
			// under the same ID.
			if (!hash.IsBlank())
			{
				if (isnew || C.Query<Id>( "SELECT ID FROM ContentHashes WHERE ID={0}", id ).IsNil())
					C.Exec( "INSERT INTO ContentHashes (ID, Hash) VALUES ({0}, {1})", id, hash );
				else
					C.Exec( "UPDATE ContentHashes SET Hash={1} WHERE ID={0}", id, hash );
			}

			// Null data leaves Blobs untouched; an empty array is stored as is, anything else
			// compressed.
			if( data != null )
			{
				if( data.Length != 0 )
					data = data.Compressed();
				if( isnew || C.Query<Id>( "SELECT ID FROM Blobs WHERE ID={0}", id ).IsNil() )
					C.Exec( "INSERT INTO Blobs (ID, Data) VALUES ({0}, {1})", id, data );
				else
					C.Exec( "UPDATE Blobs SET Data={1} WHERE ID={0}", id, data );
			}
			return (id, rv);
		}, new QueryData{ S="SET CONTENT..."} );
	}

	public Byte[] GetContent( Id docid, short revision, string url )
	{
		// The leading Int32 of the inflated stream is compared with bytes; on a mismatch whatever
		// follows it is returned instead of a buffer of that length.
		byte[] Decompressed( byte[] data, int bytes )
		{
			using( DeflateStream stream = new DeflateStream( new MemoryStream( data ), CompressionMode.Decompress ) )
			{
				var len = stream.ReadInt32();
				if (len != bytes)
				{
					if (BA.DeveloperMC)
						BA.Out( EOut.Warning, $"Decompress: size mismatch {bytes} != {len}." );
					var rest = new MemoryStream();
					stream.CopyTo( rest );
					return rest.ToArray();
				}
				var bytearray = new byte[len];
				stream.FullRead( bytearray );
				return bytearray;
			}
		}

		try
		{
			url ??= "_";
			using( DbConnection C = GetConnection() )
			{
				var ret = C.QueryRow( "SELECT ID, Version, Bytes FROM Contents WHERE DocID={0} AND Revision={1} AND Url={2}", docid, revision, url );
				if( ret.IsBlank() )
					return null;
				var bytes = (int)ret[2];
				var data = C.Query<byte[]>( "SELECT Data from Blobs WHERE ID={0}", ret[0] );
				var ver = (short)ret[1];
				// Blobs with Version below 2, and empty ones, are returned exactly as stored.
				if( data != null && data.Length != 0 && 2 <= ver )
				{
					if( ver == 2 && url == "_.pxt" )
						bytes += 22;
					data = Decompressed( data, bytes );
				}
				return data;
			}
		}
		catch( Exception ex )
		{
			Out( ex, (QueryData) null );
			ex = DAL.ConvertError( ex );
			throw new FaultException( ex.Message );
		}
	}

	public ulong GetContentRV(Id docid, short revision, string url )
	{
		try
		{
			url ??= "_";
			using (DbConnection C = GetConnection())
				return GetContentRV( C, docid, revision, url );
		}
		catch (Exception ex)
		{
			Out( ex, (QueryData) null );
			ex = DAL.ConvertError( ex );
			throw new FaultException( ex.Message );
		}
	}

	private ulong GetContentRV(DbConnection C, Id docid, short revision, string url )
	{
		url ??= "_";
		return (ulong) C.Query<long>( "SELECT CAST (RV AS bigint) AS RV FROM Contents WHERE DocID={0} AND Revision={1} AND Url={2}", docid, revision, url );
	}

	/// <summary>
	/// Returns the first column of the first row, or default(T) when there is no row or the value
	/// is NULL.
	/// </summary>
	public T Query<T>( string query, params object[] args )
	{
		object ret = null;
		try
		{
			using( DbConnection C = GetConnection() )
			using( DbDataReader R = C.CreateCommand( query, args ).ExecuteReader( CommandBehavior.SingleRow ) )
			if( R.Read() )
			{
				ret = R[0];
				if( ret == DBNull.Value )
					ret = null;
			}
		}
		catch( Exception ex )
		{
			Out( ex, query.PrintQ( args ) );
			ex = DAL.ConvertError( ex );
			throw new FaultException( ex.Message );
		}
		// This unboxing cast is outside the try, so a type mismatch, such as a bigint column read
		// as Query<int>, surfaces as InvalidCastException rather than a FaultException.
		return ret == null ? default( T ) : (T) ret;
	}

	/// <summary>
	/// Same lookup as Query&lt;T&gt;, but it logs the query first and returns the raw object.
	/// </summary>
	public object QueryOne( QueryData query )
	{
		object ret = null;
		try
		{
			OutQuery( query );
			using( DbConnection C = GetConnection() )
			using( DbDataReader R = C.CreateCommand( query.S, query.Args ).ExecuteReader( CommandBehavior.SingleRow ) )
			if( R.Read() )
			{
				ret = R[0];
				if( ret == DBNull.Value )
					ret = null;
			}
		}
		catch( Exception ex )
		{
			Out( ex, query );
			ex = DAL.ConvertError( ex );
			throw new FaultException( ex.Message );
		}
		return ret;
	}

	public PXTableData QueryBatch( BatchQueryMsg query )
	{
		try
		{
			using( var C = PServer.GetConnection() )
			{
				// All queries fill one table, so their rows are appended in batch order.
				var dt = new DataTable { TableName = "Data" };
				var first = true;
				foreach( QueryData Q in query.Batch.Qs )
				{
					OutQuery( Q, first );
					first = false;
					using( var adapt = DAL.CreateAdapter( Q.S, C ) )
					{
						if( Q.Args != null && adapt.SelectCommand != null )
							Q.Args.ForEach( pair => adapt.SelectCommand.AddParameter( pair.Key, pair.Value ) );

						adapt.Fill( dt );
					}
				}
				return new PXTableData( dt );
			}
		}
		catch( Exception ex )
		{
			Out( ex, query.Batch.Qs.FirstOrDefault() );
			ex = DAL.ConvertError( ex );
			throw new FaultException( ex.Message );
		}
	}

    internal static DataTable QueryTable(QueryData query)
	{
		var args = query.Args;
        try
        {
            OutQuery(query);
            using (var C = GetConnection())
            {
                var dt = new DataTable { TableName = "Data" };
                using (var adapt = DAL.CreateAdapter(query.S, C))
                {
                    if (args != null && adapt.SelectCommand != null)
                        args.ForEach(pair => adapt.SelectCommand.AddParameter(pair.Key, pair.Value));

                    adapt.Fill(dt);
                    return dt;
                }
            }
        }
        catch (Exception ex)
        {
            Out(ex, query);
            ex = DAL.ConvertError(ex);
            throw new FaultException(ex.Message);
        }
    }
	#endregion

	public bool UsingSQLBackup => true;

	/// <summary>
	/// Reads the Database ini section; a configured DBServer selects the server back end, an empty
	/// one the Compact file in BA.DBLocation. DBName gets a default when blank, and a non-blank
	/// password is decrypted.
	/// </summary>
	internal static DbInfo GetDbInfo()
	{
		BA.Ini.SetSection("Database");
		var dbloc = BA.DBLocation;
		var info = new DbInfo {
			Location = Path.GetFullPath( dbloc ),
			DBServer = BA.Ini.GetS("DBServer"),
			DBName = BA.Ini.GetS("DBName"),
			SQLLogin = BA.Ini.GetN("SQLLogin",0) > 0,
			UserName = BA.Ini.GetS("DBUser"),
			Password = BA.Ini.GetS("Password")
		};

		if (info.DBName.IsBlank())
			info.DBName = "DradetorDB";
		if (!info.Password.IsBlank())
			info.Password = info.Password.Decrypt();

		info.DAL = !info.DBServer.IsBlank() ? new SQLStd() : new SQLCe();

		// The DAL builds its connection settings from info, so no connection can be made before
		// this call.
		info.DAL.Init( info ); // don't remove this!
		return info;
	}

	private static void Init() {
		Info = GetDbInfo();
	}
}
