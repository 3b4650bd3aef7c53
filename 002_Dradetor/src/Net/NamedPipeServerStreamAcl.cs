using System.IO.Pipes;

namespace Dradetor.Net;

/// <summary>
/// Creates a named pipe server with an access control list (the .NET Framework constructor that
/// newer .NET moved here).
/// </summary>
internal static class NamedPipeServerStreamAcl {
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode,
        PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
        => new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize, pipeSecurity);
}
