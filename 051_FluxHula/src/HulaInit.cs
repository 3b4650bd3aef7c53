using System;
using System.Collections;
using System.Reflection;

namespace Flux.Hula;

/// <summary>
/// Fills the containers from the toolkit's entities: each container's public fields are set from
/// the entity's values of the same names.
/// </summary>
public static class HulaInit
{
    /// <summary>Reads the entity at p, which must be of the container's own kind.</summary>
    public static int Init<T>(this T container, nint p) where T : class => Fill(container, p, typeof(T).Name);

    /// <summary>
    /// Reads a NURBS curve; with asNurb set, a curve of another kind is to be converted within
    /// tolerance, which the toolkit refuses when it cannot.
    /// </summary>
    public static int Init(this NurbCurve curve, nint p, bool asNurb, double tolerance) => InitNurb(curve, p, asNurb, nameof(NurbCurve));

    public static int Init(this NurbSurface surface, nint p, bool asNurb, double tolerance) => InitNurb(surface, p, asNurb, nameof(NurbSurface));

    static int InitNurb(object container, nint p, bool asNurb, string kind)
    {
        var res = CoBRepApi.Get(p, null, out var e);
        if (res < 0)
            return res;
        if (e.Kind != kind)
            return asNurb ? CoBRepApi.NotSupported : CoBRepApi.InvalidEntityType;
        return Copy(e, container);
    }

    internal static int Fill(object container, nint p, string kind)
    {
        var res = CoBRepApi.Get(p, kind, out var e);
        return res < 0 ? res : Copy(e, container);
    }

    static int Copy(CoBRepApi.Entity e, object container)
    {
        foreach (var fi in container.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!e.Data.TryGetValue(fi.Name, out var value) || value == null)
                continue;
            fi.SetValue(container, Coerce(value, fi.FieldType));
        }
        return CoBRepApi.Success;
    }

    static object Coerce(object value, Type type)
    {
        if (type.IsInstanceOfType(value))
            return value;
        if (type == typeof(nint))
            return (nint)Convert.ToInt64(value);
        if (type.IsEnum)
            return Enum.ToObject(type, value);
        if (type.IsArray && value is IList list)
        {
            var et = type.GetElementType();
            var arr = Array.CreateInstance(et, list.Count);
            for (int i = 0; i < list.Count; i++)
                arr.SetValue(Coerce(list[i], et), i);
            return arr;
        }
        return Convert.ChangeType(value, type);
    }
}
