/*
 * Exception carrying a CmdCode, optionally with a message, so handlers can recover the command's
 * result code.
 */
using System;

namespace Dradetor.Tools;

internal class CmdException : Exception
{
    public CmdException(CmdCode code)
    {
        Code = code;
    }

    public CmdException(CmdCode code, string message) : base(message)
    {
        Code = code;
    }

    public CmdCode Code { get; private set; }
}
