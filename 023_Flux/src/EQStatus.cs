/*
 * Check status; Pending and Done are aliases of Unknown and OK.
 */
namespace Flux
{
    public enum EQStatus
    {
        Unknown, Pending = Unknown,
        OK, Done = OK,
        Warning,
        Error
    }
}
