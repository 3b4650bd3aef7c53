/*
 * Reflection helpers for attribute checks, for finding a shared base type, for listing the types
 * an assembly can load, for telling list, array and dictionary types apart, and for building
 * readable C#-style type names. NiceName ties the rest together: it recurses through generic
 * arguments and element types using IsVector and IsDictionary. It uses BA's tables to shorten
 * primitive names and strip default namespaces.
 */
using System.Reflection;

namespace Flux;

public static class ReflectionExtensions
{
    public static bool HasAttribute<T>(this MemberInfo mi) =>
        mi.GetCustomAttributes(typeof(T), true).Length > 0;

    /// <summary>
    /// Walks up type's base chain until a type can accept tother. For example, MemoryStream with
    /// FileStream gives Stream.
    /// </summary>
    public static Type CommonBase(this Type type, Type tother)
    {
        while (true)
        {
            if (type.IsAssignableFrom(tother)) return type;
            type = type.BaseType;
        }
    }

    public static T Get<T>(this PropertyInfo pi, object target) =>
        (T)pi.GetValue(target);

    public static IEnumerable<Type> GetLoadableTypes(this Assembly asm)
    {
        try
        {
            return asm.GetTypes();
        }
        catch (ReflectionTypeLoadException e)
        {
            // When some types fail to load, only those that did load are returned; null entries in
            // e.Types are dropped.
            return e.Types.Where(t => t != null);
        }
    }

    public static bool IsVector(this Type t, out Type elem)
    {
        var iface = t.GetInterface("IList`1");
        if (iface != null)
        {
            elem = iface.GetGenericArguments()[0];
            return true;
        }
        if (t.IsArray && t.GetArrayRank() == 1)
        {
            elem = t.GetElementType();
            return true;
        }
        elem = null;
        return false;
    }

    public static bool IsDictionary(this Type t, out Type key, out Type val)
    {
        var iface = t.GetInterface("IDictionary`2");
        if (iface != null)
        {
            key = iface.GetGenericArguments()[0];
            val = iface.GetGenericArguments()[1];
            return true;
        }
        key = val = null;
        return false;
    }


    public static string NiceName(this Type t)
    {
        if (t == null) return "void";
        if (t == typeof(string)) return "string";
        if (t == typeof(object)) return "object";
        string name;
        // Primitives are looked up by full name in BA.NiceTypeNames; a miss falls through to the
        // checks below.
        if (t.IsPrimitive && BA.NiceTypeNames.TryGetValue(t.FullName, out name)) return name;
        if (t.IsGenericType && !t.IsArray)
        {
            name = t.FullName;
            // Cuts the full name at the backtick, so List`1[...] becomes List< followed by the
            // NiceName of each argument and >. Then the first matching default namespace, with its
            // trailing dot, is removed.
            name = name.Substring(0, name.IndexOf('`')) + "<";
            name += string.Join(",", t.GetGenericArguments().Select(NiceName)) + ">";
            foreach (var ns in BA.DefaultNamespaces)
            {
                if (name.StartsWith(ns))
                {
                    name = name[(ns.Length + 1)..];
                    break;
                }
            }
            return name;
        }
        Type key, val;
        // Generic types have already returned above, so this branch sees arrays and non-generic
        // types implementing IList<T>; those print as T[].
        if (t.IsVector(out key))
        {
            return NiceName(key) + "[]";
        }
        else if (t.IsArray)
        {
            name = NiceName(t.GetElementType());
            // The rank adds commas, so a two-dimensional int array prints as int[,].
            return name + "[" + new string(',', t.GetArrayRank() - 1) + "]";
        }
        else if (t.IsDictionary(out key, out val))
        {
            return "Dict<" + NiceName(key) + "," + NiceName(val) + ">";
        }
        if (t.FullName.Contains('+'))
        {
            name = t.FullName;
            var n = t.FullName.LastIndexOf('.') + 1;
            return name[n..];
        }
        return t.Name;
    }
}
