using System;
using System.Data.Common;

namespace Dradetor.Internal
{
    /// <summary>
    /// Connection details of a database server.
    /// </summary>
    internal struct DbInfo
    {
        /// <summary>
        /// The location sent on success. else "".
        /// </summary>
        public string Location; // Full qualified file path or ""

        /// <summary>
        /// SQL DB server name - success only
        /// </summary>
        public string DBServer;  // success only

        /// <summary>
        /// SQL DB server database name - success only
        /// </summary>
        public string DBName;    // success only

        /// <summary>
        /// SQL Login authentication used.  If not, server is using integrated auth.
        /// </summary>
        public bool SQLLogin;

        /// <summary>
        /// Credentials for SQL Login authentication, which SQLLogin marks as in use.
        /// </summary>
        public string UserName;

        public string Password;

        internal IDAL DAL;
    }

    /// <summary>
    /// Uses only System.Data.Common base types, so no provider-specific type appears in the
    /// contract.
    /// </summary>
    internal interface IDAL
    {
        void Init(DbInfo info);

        bool IsOK { get; }

        DbDataAdapter CreateAdapter(string query, DbConnection C);

        bool CheckDataServerConnection();

        bool CreateDatabase();

        bool DropDatabase();

        DbConnection OpenConnection();

        /// <summary>
        /// Maps a provider exception to a DBException.
        /// </summary>
        DBException ConvertError(Exception ex);
    }

    /// <summary>
    /// Content is addressed by document id, revision and url together.
    /// </summary>
    public interface IVFSCallback
    {
        bool UsingSQLBackup { get; }

        byte[] GetContent(Id docid, short revision, string url);

        ulong GetContentRV(Id docid, short revision, string url);

        (Id, ulong) SetContent(Id docid, short revision, string url, int bytes, string hash, byte[] data);
    }
}
