using Dradetor.Net;

namespace Dradetor;

/// <summary>
/// An error the application reports to its user. CanReport tells whether it may be sent in an
/// error report.
/// </summary>
public class DradetorException : Exception {
    public DradetorException() { }
    public DradetorException(string message) : base(message) { }
    public DradetorException(string message, Exception inner) : base(message, inner) { }

    public bool CanReport { get; set; }
}

/// <summary>
/// A database error, with its error class and the provider's error number.
/// </summary>
public class DBException : DradetorException {
    public DBException(EDbError code, int number, string message) : base(message) {
        ErrorCode = code;
        Number = number;
    }

    public EDbError ErrorCode { get; }
    public int Number { get; }
}

/// <summary>
/// The licence (server session, seat or feature) does not allow the operation.
/// </summary>
public class LicenseException : DradetorException {
    public LicenseException(ERes status) : base(BA.Xlate("ERes." + status)) {
        Status = status;
    }

    public LicenseException(string message) : base(message) { }

    public ERes Status { get; }
}

/// <summary>
/// A feature of the application is not licensed.
/// </summary>
public class NoLicenseException : LicenseException {
    public NoLicenseException(string message, EFeature feature) : base(message) {
        Feature = feature;
    }

    public EFeature Feature { get; }
}

/// <summary>
/// The current user lacks the permit the operation needs.
/// </summary>
public class InsufficientPermissionException : DradetorException {
    public InsufficientPermissionException(EPermit permit, string message) : base(message) {
        Permit = permit;
    }

    public EPermit Permit { get; }
}

/// <summary>
/// An inconsistency of the program itself (a type or member missing what the code needs), with
/// a numeric code telling which.
/// </summary>
public class CodingError : Exception {
    public CodingError(int code, params object[] args)
        : base($"Coding error {code}" + (args.Length > 0 ? ": " + string.Join(", ", args) : "")) {
        Code = code;
    }

    public int Code { get; }
}

/// <summary>
/// A program that needs a signed-in user was started without one.
/// </summary>
public class AuthenticationError : DradetorException {
    public AuthenticationError(string message) : base(message) { }
}

/// <summary>
/// An internal error with a formatted message.
/// </summary>
public class PXDebugError : Exception {
    public PXDebugError(string message) : base(message) { }
    public PXDebugError(string fmt, params object[] args) : base(args.Length == 0 ? fmt : string.Format(fmt, args)) { }
}

/// <summary>
/// A security violation (licence or permission); retry loops let it pass at once.
/// </summary>
public class PXSecurityException : DradetorException {
    public PXSecurityException(string message) : base(message) { }
}
