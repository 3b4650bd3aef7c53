namespace Flux;

/// <summary>Reports an error in a data file.</summary>
[Serializable]
public sealed class FileParseException : Exception
{
    public readonly string Filename;
    public readonly int    Line;
    public readonly int    Column;
    public readonly string Error;

    /// <summary>
    /// Line is stored zero-based; the message shows it one-based, so line 0 reads "At line 1".
    /// </summary>
    public FileParseException(string file, int line, int col, string error) : base($"At line {line + 1}, column {col} of '{file}': {error}")
    {
        Filename = file;
        Line     = line;
        Column   = col;
        Error    = error;
    }

    /// <summary>
    /// The arguments are formatted once, and the finished text goes to the main constructor.
    /// </summary>
    public FileParseException(string file, int line, int col, string fmt, params object[] args) : this(file, line, col, string.Format(fmt, args)) {}
}

[Serializable]
public class FluxException : Exception{
    public FluxException(string message) : base(message) { }

    /// <summary>Exception with a formatted message.</summary>
    public FluxException(string fmt, params object[] args) : base(string.Format(fmt, args)) { }
}

/// <summary>A switch statement on an expression of unexpected value</summary>
[Serializable]
public class BadCaseException : Exception
{
    public BadCaseException(object value) : base($"Unhandled case: {value}") { }
}

/// <summary>Some code could never be executed</summary>
[Serializable]
public class DeadCodeException : Exception
{
    /// <summary>Code thought never to be executed was nevertheless executed</summary>
    public DeadCodeException() { }
}

/// <summary>An attempt to do a test but the data isn't there to do it.</summary>
[Serializable]
public class TestPendingException : Exception
{
    public TestPendingException() { }
}

// An OpenGL error
[Serializable]
public class GLException : FluxException
{
    public GLException(string msg, params object[] args) : base(msg, args) { }
}

[Serializable]
public class IncompleteException : FluxException
{
    public IncompleteException(string text, params object[] args) : base(text, args) { }
}

[Serializable]
public sealed class TypeConvertException : FluxException
{
    string mSrcType;
    string mDestType;

    /// <summary>
    /// Type names are kept as strings so the exception carries no live Type references.
    /// </summary>
    public TypeConvertException(Type srcType, Type targetType) : base("Don't know how to convert {0} to {1}", srcType.FullName, targetType.FullName)
    {
        mSrcType = srcType.FullName;
        mDestType = targetType.FullName;
    }
    public string SrcType => mSrcType;

    public string DestType => mDestType;
}

[Serializable]
public class UnexpectedException : FluxException
{
    public UnexpectedException(string txt, params object[] args) : base(txt, args) { }
}
