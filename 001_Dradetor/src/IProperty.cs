/*
 * Abstracts a member by name and Type, with read and write capability flags and value access on a
 * given target object.
 */
using System;

namespace Dradetor
{
    [SkipAttribute]
    public interface IProperty
    {
        string Name { get; }
        bool CanRead { get; }
        bool CanWrite { get; }
        bool IsProperty { get; }
        Type Type { get; }

        object GetValue(object target);
        void SetValue(object target, object value);
    }
}
