/*
 * Reflection helpers that classify types: finding a shared base class, spotting arrays, lists,
 * dictionaries, Nullable wrappers and numeric types, and reading their element or key and value
 * types. The numeric checks unwrap Nullable<> first, so int? counts as numeric just as int does.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Dradetor
{
    public static class ReflectionExtensions
    {
        /// <summary>
        /// Walks up type's base chain until a type is reached that tother can be assigned to. For
        /// ArgumentNullException and InvalidOperationException it steps through ArgumentException
        /// and returns SystemException.
        /// </summary>
        public static Type CommonBase(this Type type, Type tother)
        {
            while (true)
            {
                if (type.IsAssignableFrom(tother))
                    return type;
                type = type.BaseType;
            }
        }

        // Why isn't there an easier way to do this?
        public static bool HasAttribute<T>(this MemberInfo mi, bool inherit = true) => mi.GetCustomAttributes(typeof(T), inherit).Length > 0;  // empty==no affribute found
  
        /// <summary>
        /// For a generic type it returns the first type argument, so Dictionary&lt;K,V&gt; gives K.
        /// Multi-dimensional arrays give null.
        /// </summary>
        public static Type GetVectorElementType(this Type tColl)
        {
            if (tColl.IsArray && (tColl.GetArrayRank() == 1))
                return tColl.GetElementType();
            else if (tColl.IsGenericType)
              return tColl.GetGenericArguments().FirstOrDefault(); // returns null if there are none
            else 
                return null;
        }

        /// <summary>
        /// Finds IList&lt;T&gt; by its metadata name, so List&lt;T&gt; and one-dimensional arrays
        /// both report their element type.
        /// </summary>
        public static bool IsVector(this Type t, out Type elem)
        {
            var tint = t.GetInterface("IList`1");
            if (tint != null)
            {
                elem = tint.GetGenericArguments()[0];
                return true;
            }
            else if (t.IsArray && (t.GetArrayRank() == 1))
            {
                elem = t.GetElementType();
                return true;
            }
            else
            {
                elem = null;
                return false;
            }
        }

        /// <summary>
        /// key and val come from the IDictionary&lt;K,V&gt; interface the type implements; both are
        /// null when there is none.
        /// </summary>
        public static bool IsDictionary(this Type t, out Type key, out Type val)
        { 
            var tint = t.GetInterface("IDictionary`2");
            if (tint != null)
            {
                key = tint.GetGenericArguments()[0];
                val = tint.GetGenericArguments()[1];
                return true;
            }
            else
            {
                key = val = null;
                return false;
            }
        }

        // Get whether this is the generic Nullable<>.  
        public static bool IsNullable(this Type type) 
        {
            if (type is null)
                return false;
            return (type.IsGenericType && (type.GetGenericTypeDefinition() == typeof(Nullable<>)));
        }

        // True if this is a floating point number (including Nullable<float>)
        public static bool IsReal(this Type type)
        {
            // Decimal counts as real here, as well as float and double.
            if (type is null)
                return false;
            if (type.IsNullable())
                type = type.GetGenericArguments().FirstOrDefault(); // IsNullable ensures this won't return null
            var tc = Type.GetTypeCode(type);
            if (tc is TypeCode.Single or TypeCode.Double or TypeCode.Decimal)
                return true; 
            return false;
        }

        public static bool IsNumeric(this Type type, bool iIncludeBoolean=true)
        {
            if (type is null)
                return false;
            if (type.IsNullable())
                type = type.GetGenericArguments().FirstOrDefault(); // IsNullable ensures this won't return null
            // Type.GetTypeCode returns the underlying integer code for an enum, so enums count as
            // numeric. Char is not in the list and gives false.
            var tc = Type.GetTypeCode(type);
            return tc switch
            {
                TypeCode.Boolean => iIncludeBoolean,
                TypeCode.Single or TypeCode.Double or TypeCode.Decimal or
					TypeCode.Byte or TypeCode.SByte or TypeCode.Int16 or TypeCode.UInt16 or 
                    TypeCode.Int32 or TypeCode.UInt32 or TypeCode.Int64 or TypeCode.UInt64 => true,
                _ => false,
            };
        }
    }
}
