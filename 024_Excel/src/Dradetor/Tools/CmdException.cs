/*
 * Wraps a CmdCode in an exception, with an optional message, so a failure can carry its command
 * result code.
 */
using System;

namespace Dradetor.Tools {
    class CmdException : Exception {
        public CmdException(CmdCode code) {
            Code = code;
        }

        public CmdException(CmdCode code, string message)
            : base(message) {
            Code = code;
        }

        public CmdCode Code { get; private set; }
    }
}
