using System.IO;

namespace Flux;

public static class Except
{
    /// <summary>Report illegal argument to method.</summary>
    public static void Argument(string name) => throw new ArgumentException(name);

    /// <summary>Arrange that argument <paramref name="obj"/> not be null</summary>
    public static void NullCheck(object obj, string name)
    {
        if (obj == null)
            throw new ArgumentNullException(name);
    }

    /// <summary>Indexing error operation.</summary>
    public static void ArgOutOfRange() => throw new ArgumentOutOfRangeException("index");
    /// <summary>
    /// Only developer builds throw; in other builds this call does nothing and execution continues.
    /// </summary>
    public static void CodingError(int n, params object[] args) { if (BA.DeveloperMC) throw new CodingError(n, args); }

    /// <summary>Throw IO exception with custom message.</summary>
    public static void IOException(string msg, params object[] args) => throw new IOException(string.Format(msg, args));

    /// <summary>Throw incompleteness exception, possibly with a message, if this is a developer build.</summary>
    public static void Incomplete(string msg, params object[] args) { if (BA.DeveloperMC) throw new IncompleteException(msg, args); }
    /// <summary>
    /// As with the other developer-only helpers, callers must not rely on this throwing.
    /// </summary>
    public static void Incomplete() { if (BA.DeveloperMC) throw new IncompleteException("Incomplete code"); }

    /// <summary>Report illegal operation.</summary>
    public static void InvalidOp(string message) => throw new InvalidOperationException(message);

    /// <summary>Throw unexpected exception if this is a developer build.</summary>
    public static void Unexpected() { if (BA.DeveloperMC) throw new UnexpectedException("Unexpected"); }
}
