/*
 * Class-only marker attribute with no data or behaviour of its own.
 */
namespace Dradetor
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NoGangEditAttribute : Attribute
    {
        public NoGangEditAttribute()
        {
        }
    }
}
