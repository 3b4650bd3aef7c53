namespace Dradetor.Internal {
    /// <summary>
    /// Remote access to stored document content
    /// </summary>
    public interface IVFSCallback {
        /// <summary>
        /// When true, content comes through this callback instead of the local database.
        /// </summary>
        bool UsingSQLBackup { get; }
        byte[] GetContent(Id docid, short revision, string url);
        /// <summary>
        /// Returns the version stamp of the content rather than its bytes.
        /// </summary>
        ulong GetContentRV(Id docid, short revision, string url);
        (Id, ulong) SetContent(Id docid, short revision, string url, int bytes, string hash, byte[] data);
    }
}
