/*
 * Base for the database back ends: subclasses supply connection, creation and error-code mapping,
 * while the shared members turn these into a health check and uniform exceptions.
 */
namespace Dradetor.Internal;

using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

internal abstract class DALBase : IDAL
{
	public abstract bool CreateDatabase();
	public abstract bool DropDatabase();
	public abstract void Init( DbInfo info );
	public abstract DbDataAdapter CreateAdapter(string query, DbConnection C );
	public abstract bool CheckDataServerConnection();
	public abstract DbConnection OpenConnection();
	protected abstract EDbError GetErrorCode( Exception ex, out int number );

	/// <summary>
	/// True only when a connection opens; it is closed again, and any exception yields false.
	/// </summary>
	public bool IsOK 
	{
		get
		{
			try
			{
				var conn = OpenConnection();
				var ret = conn != null && conn.State == ConnectionState.Open;
				if (ret)
					conn.Close();
				return ret;
			} catch { }
			return false;
		}
	}

	/// <summary>
	/// Keeps the original message but takes the code and native number from the subclass's
	/// GetErrorCode.
	/// </summary>
	public DBException ConvertError( Exception ex)
	{
		var message = ex.Message;
		var err = GetErrorCode( ex, out var number );
		return new DBException( err, number, message );
	}
}
