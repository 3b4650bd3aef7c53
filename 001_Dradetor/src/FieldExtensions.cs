using System.Reflection;

namespace Dradetor;

public static class FieldExtensions
{
    const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>The value of the object's property or field of that name (null when it has none).</summary>
    public static object GetField(this object obj, string name)
    {
        if (obj == null || string.IsNullOrEmpty(name))
            return null;
        var t = obj.GetType();
        var p = t.GetProperty(name, Flags);
        if (p != null && p.GetIndexParameters().Length == 0)
            return p.GetValue(obj);
        return t.GetField(name, Flags)?.GetValue(obj);
    }

    public static T GetField<T>(this object obj, string name)
        => obj.GetField(name) is { } v ? (v is T t ? t : (T)Converter.Convert(v, typeof(T))) : default;
}
