namespace Flux;

/// <summary>Deep copy through the curl serializer, called as an extension (see BA.SafeClone).</summary>
public static class CloneExtensions
{
	public static T SafeClone<T>(this T obj, params object[] context) where T : class => BA.SafeClone(obj, context);
}
