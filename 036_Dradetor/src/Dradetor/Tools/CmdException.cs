/*
 * Exception carrying a CmdCode with an optional message; Code is fixed at construction.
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
