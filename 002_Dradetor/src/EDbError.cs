/*
 * Lists database error kinds; RetryFirst (1000) and RetryLast (2000) bound a block holding
 * RowLockTimedOut (1001), with RetrialStart and RetrialEnd as aliases.
 */
namespace Dradetor
{
    public enum EDbError
    {
        Unknown = 0,
        UniqueKeyViolation,
        ValueTooBig,

        BackupDiffersDB,
        DifferntBackupNameOrDir,
        IncompatibleBackupVersion,
        LogNotBackedUp,

        RetryFirst = 1000,
        RowLockTimedOut,
        RetryLast = RowLockTimedOut + 999,
        RetrialStart = RetryFirst,
        RetrialEnd = RetryLast,
    }
}
