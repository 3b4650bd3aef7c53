/*
 * Flag and mode enums named after COM structured-storage constants.
 */
using System;

namespace Flux.Internal {
  public enum STATFLAG {
    NONAME = 1,
  } // STATFLAG

  public enum STGC {
    DEFAULT = 0,
  } // STGC

  [Flags]
  public enum STGM {
    /// <summary>
    /// DIRECT and READ are both zero, so they add no bits and HasFlag on them is always true.
    /// </summary>
    DIRECT = 0, READ = 0, READWRITE = 2, SHARE_DENY_WRITE = 32, SHARE_EXCLUSIVE = 16, CREATE = 4096,
  } // STGM

  public enum STREAM_SEEK {
    SET = 0, CUR = 1, END = 2,
  } // STREAM_SEEK
}
