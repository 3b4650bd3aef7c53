/*
 * Marker attribute applicable only to classes; it carries no data.
 */
namespace Dradetor
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HubModifyAttribute : Attribute
    {
        public HubModifyAttribute()
        {
        }
    }
}
