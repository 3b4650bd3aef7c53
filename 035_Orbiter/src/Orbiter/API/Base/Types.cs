namespace Orbiter.API.Base;

/// <summary>
/// Enumeration representing the operations supported by Orbiter client.
/// </summary>
public enum OrbiterOperations
{
    _NONE_,
    VERSION,
    PING,
    CHECK,
    DOWNLOAD,
    APIKEY_LOGIN,
    AUTH_PING,
    UPLOAD,
    UPDATE,
    DELETE,
    SELF_UPDATE,
    KILL_ALL,
    // The same operations under the names Orbiter.Lite uses ('kill' closes its other copies).
    Version = VERSION,
    Ping = PING,
    Check = CHECK,
    Download = DOWNLOAD,
    ApiKeyLogin = APIKEY_LOGIN,
    AuthPing = AUTH_PING,
    Upload = UPLOAD,
    Update = UPDATE,
    Delete = DELETE,
    SelfUpdate = SELF_UPDATE,
    Kill = KILL_ALL,
}

/// <summary>
/// Enumeration representing the status codes for Orbiter client operations.
/// </summary>
public enum OrbiterStatusCodes
{
    /// <summary>
    /// _NONE_ is -1 so that SUCCESS takes the value 0.
    /// </summary>
    _NONE_ = -1,
    SUCCESS,
    SELF_UPDATED,
    UNAUTHORIZED,
    APP_ALREADY_RUNNING,
    UNKNOWN_ERROR,
    NETWORK_ERROR,
    INSUFFICIENT_ARGUMENT,
    INVALID_ARGUMENT,
    INVALID_PRODUCT,
    INVALID_OPERATION,
    IO_EXCEPTION
}

public enum OrbiterProducts
{
    /// <summary>
    /// Each _NONE_ member sits at 0, so a default or unset value never names a real option.
    /// </summary>
    _NONE_,
    FENNOZA,
    FLUX,
    FLUXSDK,
    RIGHTANGLE,
    VULCAN,
    ORBITER,
    TESTAPP,
}

public enum OrbiterBuildType
{
    _NONE_,
    EXE,
    WINEXE,
}
