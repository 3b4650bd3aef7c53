/*
 * Marker attribute carrying no data; without AttributeUsage it fits any target.
 */
namespace Dradetor
{
    public sealed class SkipAttribute : Attribute
    {
        public SkipAttribute()
      {
      }
    }
}
