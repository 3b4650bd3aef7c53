/*
 * An exception that carries a CmdCode, which Program.Main prints and returns as the process exit
 * code.
 */
using System;

namespace Dradetor.Tools;

class CmdException : Exception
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
