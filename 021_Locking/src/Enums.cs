namespace Locking
{
	/// <summary>
	/// The service sends these codes as ints, so the declaration order fixes the values and must
	/// match the service.
	/// </summary>
	enum ERR
	{
		OK,
		False,
		AuthorizationError,
		InvalidArgs, // Possible versioning error
		InvalidSerialNo, // The given serial number is not registered for anything.
		UsedSerialNo, // The given serial number has been used earlier.
		ActivateLimitReached, // This serial number has been activated on N machines; no more activation is allowed.
		ServerBusy,
		Internal, // An unexpected error has occured on the server
		IncorrectProduct, // The product/version is not licensed to this user.
		IncorrectToolVersion, // The version(-tag) is not the version licences to this user.
		InvalidSignature, // The signature of the request packe is invalid
		DBMissing,
		Fail,
		Communication, // Communication error
		InvalidSession,
		SessionExpired,
		SessionDenied, // Some session limit was exceeded
		UnsupportedOp,
		IncorrectSystemtime, // System date and time is stange 
		RequestExpired,
		InvalidLeaseToken, // Problems with leasing tokens
		SerialReleasedOrDeactivated
	}

	/// <summary>
	/// Sent as the operation number, so these values must match the service.
	/// </summary>
	enum OP
	{
		GetVersion = 0,
		TSNow = 1,
		TSLastSchemaUpdate = 2,

		Activate = 1001,
		Release = 1002,
		Renew = 1003,
		UpdateProduct = 1004,
		GetSerialTimestamp = 1005,

		CheckProduct = 10001,
		CheckFeature = 10002,
		TakeFeature = 10003,
		ReleaseFeature = 10004,
		BeginSession = 10005,
		QuerySession = 10006,
		EndSession = 10007,
		GetData = 10008,
		ResetSession = 10009
	}

}
