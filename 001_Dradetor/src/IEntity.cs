/*
 * Layers three entity contracts: IEntity carries the identifier and profile, ISyncable adds a Guid
 * and RV, and IWorkItem adds state, error code, checkout, flags and guarded state changes.
 */
using System;
using System.Linq;

namespace Dradetor
{
    public interface IEntity
    {
        Id ID { get; }
        P ProfileID { get; }
    }

    public interface ISyncable : IEntity
    {
        Guid UID { get; }
        ulong RV { get; }
    }

    public interface IWorkItem : IEntity
    {
        S StateID { get; }
        E ErrorCode { get; }
        bool CheckedOut { get; }
        bool CanApplyTransition(TArgs args);
        void SetFlag(EFlag flags, bool value);
        /// <summary>
        /// When from is omitted, its value is S cast from -1.
        /// </summary>
        bool SetState(S to, E error, S from = (S)(-1));
    }
}
