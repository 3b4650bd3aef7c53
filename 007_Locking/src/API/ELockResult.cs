namespace Locking.API
{
	/// <summary>
	/// Results the local licence service sends back as the reply code, so each one is the ERR code that the
	/// clients read (an unknown or expired session makes them begin a new session).
	/// </summary>
	internal enum ELockResult
	{
		OK = ERR.OK,
		SchemaMismatch = ERR.InvalidArgs,
		NOT_ACTIVATED = ERR.InvalidSession,
		SESSION_EXPIRED = ERR.SessionExpired,
		MissingLicFile = ERR.DBMissing,
	}
}
