/*
 * Exception carrying an ELockError code; the code-only constructor takes its message from
 * Lib.ToS(status), the other takes a caller message and optional inner exception.
 */
using System;

namespace Locking.API
{
    /// <summary> License error exceptions </summary>
    public class LockException : ApplicationException
    {
        private ELockError mErr;
        public LockException(ELockError status) : base(Lib.ToS(status)) => Error = status;
        public LockException(ELockError status, string msg, Exception inner = null) : base(msg, inner) => Error = status;

        public ELockError Error { get => mErr; private set => mErr = value; }

    }
}
