// Stands in for Microsoft SQL Server as the installer reaches it (a connection to "server\instance",
// switched between databases, running statements). There is no SQL Server here: an instance is the
// folder <server>\<instance> in the folder named by the environment variable SQLSERVER_STANDIN_DIR
// (else a folder in the temp directory), and each of its databases is the SQLite file <database>.db
// there, kept by Microsoft.Data.Sqlite. An instance or database that does not exist cannot be reached,
// as on a server; statements are passed to SQLite as they are.
using System;
using System.Data.SqlClient;
using System.IO;
using Microsoft.Data.Sqlite;
using Valdano.Installation.Component.Wrappers;

namespace SqlServer
{
	public class TcSqlServer : TiSqlWrapper
	{
		/// <summary>Binds the stand-in for the connections to SQL Server.</summary>
		public static void Bind(Valdano.Installation.Application.TcContainer container)
		{
			container.BindInstance<TiSqlWrapper>(new TcSqlServer());
		}

		private static string Folder => Environment.GetEnvironmentVariable("SQLSERVER_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "sqlserver-stand-in");

		/// <summary>The folder of the instance the connection string names (Data Source=server\instance).</summary>
		public static string InstanceFolder(string dataSource) => Path.Combine(Folder, dataSource.Replace('\\', Path.DirectorySeparatorChar));

		public TiSqlConnection OpenConnection(string connectionString) => new TcConnection(new SqlConnectionStringBuilder(connectionString));

		private sealed class TcConnection : TiSqlConnection
		{
			private readonly string instance;
			private readonly string initialCatalog;
			private SqliteConnection connection;

			public TcConnection(SqlConnectionStringBuilder settings)
			{
				instance = InstanceFolder(settings.DataSource);
				initialCatalog = string.IsNullOrEmpty(settings.InitialCatalog) ? "master" : settings.InitialCatalog;
			}

			public void Open()
			{
				if (!Directory.Exists(instance))
					throw new InvalidOperationException("The server was not found or was not accessible: " + instance);
				Connect(initialCatalog, SqliteOpenMode.ReadWriteCreate);
			}

			public void ChangeDatabase(string database)
			{
				if (connection == null)
					throw new InvalidOperationException("The connection is not open");
				Connect(database, SqliteOpenMode.ReadWrite);
			}

			private void Connect(string database, SqliteOpenMode mode)
			{
				var next = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.Combine(instance, database + ".db"), Mode = mode, Pooling = false }.ToString());
				next.Open();
				connection?.Dispose();
				connection = next;
			}

			public TiSqlCommand CreateCommand() => new TcCommand(connection.CreateCommand());

			public void Dispose()
			{
				connection?.Dispose();
				connection = null;
			}
		}

		private sealed class TcCommand : TiSqlCommand
		{
			private readonly SqliteCommand command;

			public TcCommand(SqliteCommand command)
			{
				this.command = command;
			}

			public int CommandTimeout { get => command.CommandTimeout; set => command.CommandTimeout = value; }
			public string CommandText { get => command.CommandText; set => command.CommandText = value; }
			public int ExecuteNonQuery() => command.ExecuteNonQuery();
			public void Dispose() => command.Dispose();
		}
	}
}
