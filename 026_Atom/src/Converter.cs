/*
 * Converts a value to a requested runtime type and caches the function picked on first use for
 * each pair of source and target type. The choice runs in a fixed order: string targets use the
 * source's component-model type converter, assignable types pass through, and primitive pairs use
 * System.Convert.ChangeType. String sources then use the target's converter, and anything else
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Atom
{
    public class Converter
    {
        static Dictionary<Type, bool> sStringConverterExists = new Dictionary<Type, bool>();
        /// <summary>
        /// Keyed by the value's runtime type and the target type; entries preset by Register win
        /// over the selection below.
        /// </summary>
        static Dictionary<KeyValuePair<Type, Type>, Func<object, Type, object>> sConvFuncs = new Dictionary<KeyValuePair<Type, Type>, Func<object, Type, object>>();

        public static object Convert(object value, Type targetType)
        {
            // Null has no runtime type to build the cache key from, so it is returned unchanged.
            if (value == null)
                return value;

            Func<object, Type, object> conversionFunc;
            KeyValuePair<Type, Type> conv = new KeyValuePair<Type, Type>(value.GetType(), targetType);
            if (sConvFuncs.TryGetValue(conv, out conversionFunc))
                return conversionFunc(value, targetType);

            Type sourceType = value.GetType();
            // String targets are checked before assignability, so even a string-to-string pair
            // goes through a type converter rather than Identity.
            if (targetType == typeof(String))
            {
                System.ComponentModel.TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(sourceType);
                if (tc != null)
                {
                    TypeConverterWrap tcw = new TypeConverterWrap(tc);
                    sConvFuncs.Add(conv, conversionFunc = tcw.ConvertBack);
                    return conversionFunc(value, targetType);
                }
                else
                {
                    sConvFuncs.Add(conv, conversionFunc = Stringer);
                    return conversionFunc(value, targetType);
                }
            }
            else if (sourceType == targetType || targetType.IsAssignableFrom(sourceType))
            {
                sConvFuncs.Add(conv, conversionFunc = Identity);
                return conversionFunc(value, targetType);
            }
            else if (sourceType.IsPrimitive && targetType.IsPrimitive)
            {
                // Example: int to double lands here, ChangeType turns 3 into 3.0, and the cached
                // pair skips these checks next time.
                sConvFuncs.Add(conv, conversionFunc = UseConverter);
                return conversionFunc(value, targetType);
            }
            else
            {
                if (sourceType == typeof(String))
                {
                    System.ComponentModel.TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(targetType);
                    if (tc != null)
                    {
                        TypeConverterWrap tcw = new TypeConverterWrap(tc);
                        sConvFuncs.Add(conv, conversionFunc = tcw.Convert);
                        return conversionFunc(value, targetType);
                    }
                }

                // Nothing is cached for a failing pair, so later calls repeat the checks before
                // throwing.
                throw new Exception(String.Format("Cannot convert {0} to {1}",
                    sourceType.Name, targetType.Name));
            }
        }

        static object Stringer(object value, Type target)
        {
            return value.ToString();
        }

        static object Identity(object value, Type target)
        {
            return value;
        }

        static object UseConverter(object value, Type target)
        {
            return System.Convert.ChangeType(value, target);
        }
        /// <summary>
        /// Adapts a TypeConverter to the cached function shape; the type argument is ignored
        /// because the converter already fixes it.
        /// </summary>
        class TypeConverterWrap
        {
            System.ComponentModel.TypeConverter mConv;
            internal TypeConverterWrap(System.ComponentModel.TypeConverter conv) { mConv = conv; }

            internal object Convert(object v, Type t)
            {
                return mConv.ConvertFromString((string)v);
            }

            internal object ConvertBack(object v, Type t)
            {
                return mConv.ConvertToString(v);
            }
        }
        /// <summary>
        /// Checks only attributes declared on the type itself, not inherited ones, and caches the
        /// answer per type.
        /// </summary>
        public static bool StringConverterExists(Type type)
        {
            bool castable = false;
            if (!sStringConverterExists.TryGetValue(type, out castable))
            {

                if (type.GetCustomAttributes(typeof(System.ComponentModel.TypeConverterAttribute), false).Length != 0)
                    castable = true;
                sStringConverterExists.Add(type, castable);
            }

            return castable;
        }

        public static T Convert<T>(object value)
        {
            // A null value passes through Convert unchanged, and casting it to a non-nullable
            // value type throws.
            return (T)Convert(value, typeof(T));
        }

        public static bool TryConvert<T>(object value, out T result)
        {
            // Any exception, including a failed cast, becomes false with default(T).
            try
            {
                result = Convert<T>(value);
                return true;
            }
            catch (Exception)
            {
                result = default(T);
                return false;
            }
        }

        public static void Register(Type input, Type output, Func<object, Type, object> func)
        {
            // Replaces any existing entry, including one that Convert cached earlier.
            sConvFuncs[new KeyValuePair<Type, Type>(input, output)] = func;
        }
    }
}
