/*
 * Converts a value to a requested type and caches the chosen conversion delegate for each (runtime
 * source type, target type) pair, so selection by reflection runs once per pair. Convert tries its
 * rules in order: targets of type string, assignable types, primitive pairs, string sources, and
 * array or list sources converted to ImmutableArray. Each rule stores its delegate before using
 * it. Register presets or overrides an entry, and TryConvert turns any exception into a false
 * result.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Flux
   {
   public static class Converter
      {
      #region Private Members

      /// <summary>
      /// Conversion function lookup table
      /// </summary>
      private static readonly ConcurrentDictionary<Tuple<Type, Type>, Func<object, Type, object>> sConvFuncs = new ConcurrentDictionary<Tuple<Type, Type>, Func<object, Type, object>>();

      private class TypeConverterWrap
         {
         private readonly TypeConverter mConv;

         internal TypeConverterWrap(TypeConverter conv) => mConv = conv;

         /// <summary>
         /// Casts v to string, so this direction is only used when the source value is a string.
         /// </summary>
         internal object Convert(object v, Type a) => mConv.ConvertFromString(null, BA.InvariantCulture, (string)v);

         internal object ConvertBack(object v, Type a)
            {
            try
               {
               return mConv.ConvertToString(null, BA.InvariantCulture, v);
               }
            catch (Exception)
               {
               // Falls back to ToString when the converter cannot produce a string.
               return v.ToString();
               }
            }
         }

      /// <summary>Wraps a MethodInfo to make conversion delegate</summary>
      private class MethodWrap
         {
         MethodInfo mMethod;
         public MethodWrap(MethodInfo method) => mMethod = method;

         /// <summary>
         /// Invokes a static method with the value as its single argument; the target type is
         /// ignored.
         /// </summary>
         internal object Convert(object v, Type a) => mMethod.Invoke(null, new object[] { v });
         }

      /// <summary>Wraps a constructor to make conversion delegate</summary>
      private class ConstructorWrap
         {
         readonly ConstructorInfo mCons;

         public ConstructorWrap(ConstructorInfo cons) => mCons = cons;

         internal object Convert(object v, Type a) => mCons.Invoke(new object[] { v });
         }
      #endregion

      /// <summary>
      /// Convert the value to the target type
      /// </summary>
      /// <param name="value"></param>
      /// <param name="targetType"></param>
      /// <returns></returns>
      public static object Convert(object value, Type targetType)
         {
         // Null has no runtime type to key on, so it is returned without caching.
         if (value == null)
            return null;

         // Look up based on the input/output type pair
         Tuple<Type, Type> key = new Tuple<Type, Type>(value.GetType(), targetType);
         if (sConvFuncs.TryGetValue(key, out Func<object, Type, object> func))
            return func(value, targetType);

         Type ttype = value.GetType();
         if (targetType == typeof(string))
            {
            if (ttype == typeof(DateTime))
               {
               // The "s" format gives a sortable yyyy-MM-ddTHH:mm:ss string.
               sConvFuncs[key] = func = (a, b) => ((DateTime)a).ToString("s");
               return func(value, targetType);
               }

            if (ttype.HasAttribute<AuPrimitiveAttribute>())
               {
               // AuPrimitive types write themselves through ToCurl, called through a compiled
               // delegate.
               sConvFuncs[key] = func = WriteToCurlWrap(ttype);
               return func(value, targetType);
               }

            // One of the predefined types?
            TypeConverter tc = TypeDescriptor.GetConverter(ttype);
            if (tc != null)
               {
               TypeConverterWrap tcw = new TypeConverterWrap(tc);
               sConvFuncs[key] = func = tcw.ConvertBack;
               return func(value, targetType);
               }
            else
               {
               // Reached only when no TypeDescriptor converter exists.
               sConvFuncs[key] = func = Stringer;
               return func(value, targetType);
               }
            }
         else if (ttype == targetType || targetType.IsAssignableFrom(ttype)) // Trivial assignments
            {
            // For example, a string passed for target object is returned unchanged.
            sConvFuncs[key] = func = Identity;
            return func(value, targetType);
            }
         else if (ttype.IsPrimitive && targetType.IsPrimitive)
            {
            // For example, int 5 with target double becomes 5.0 through Convert.ChangeType.
            sConvFuncs[key] = func = UseConverter;
            return func(value, targetType);
            }

         if (ttype == typeof(string))
            {
            ConstructorInfo cons = targetType.GetConstructor(new Type[] { typeof(string) });
            // The string-constructor path needs both the constructor and the AuPrimitive
            // attribute; otherwise the TypeDescriptor converter is used.
            if (cons != null && targetType.HasAttribute<AuPrimitiveAttribute>())
               {
               ConstructorWrap cw = new ConstructorWrap(cons);
               sConvFuncs[key] = func = cw.Convert;
               return func(value, targetType);
               }
            else
               {
               TypeConverter tc = TypeDescriptor.GetConverter(targetType);
               if (tc != null)
                  {
                  TypeConverterWrap tcw = new TypeConverterWrap(tc);
                  sConvFuncs[key] = func = tcw.Convert;
                  try
                     {
                     return func(value, targetType);
                     }
                  catch (Exception)
                     {
                     // Reports the type that lacks string parsing.
                     Except.Incomplete("Missing: {0}.{0}(string)", targetType.Name);
                     }
                  }
               }
            }

         // Matches the target by its generic type name, for example ImmutableArray<int>.
         if (targetType.Name.Contains("ImmutableArray`1"))
            {
            if (ttype.IsArray)
               {
               // Single() requires exactly one ImmutableArray method whose one parameter is an
               // array; it is then closed over the element type, for example int for int[].
               MethodInfo mi = typeof(ImmutableArray).GetMethods()
                  .Where(a => a.GetParameters().Length == 1 && a.GetParameters()[0].ParameterType.IsArray)
                  .Single()
                  .MakeGenericMethod(ttype.GetElementType());

               MethodWrap mw = new MethodWrap(mi);
               sConvFuncs[key] = func = mw.Convert;
               return func(value, targetType);
               }
            else if (ttype.GetInterfaces().Contains(typeof(IList)) && ttype.GenericTypeArguments.Length == 1)
               {
               MethodInfo mi = typeof(ImmutableArray).GetMethods()
                  .Where(a => a.GetParameters().Length == 1 && a.Name.StartsWith("CreateRange") && a.GetParameters()[0].ParameterType.Name.StartsWith("IEnumerable"))
                  .Single()
                  .MakeGenericMethod(ttype.GenericTypeArguments[0]);

               MethodWrap mw = new MethodWrap(mi);
               sConvFuncs[key] = func = mw.Convert;
               return func(value, targetType);
               }
            }

         // No rule matched; null results only if Except.Incomplete returns.
         Except.Incomplete("TypeConvertor {0} to {1}", ttype, targetType);
         return null;
         }

      /// <summary>
      /// Build a dynamic method to effecitvely call ToCurl() for primitive types
      /// </summary>
      /// <param name="type"></param>
      /// <returns></returns>
      /// <exception cref="CodingError"></exception>
      private static Func<object, Type, object> WriteToCurlWrap(Type type)
         {
         // Looks up an instance ToCurl, public or not, by name.
         MethodInfo mi = type.GetMethod("ToCurl", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
         if (mi == null)
            throw new CodingError(17, type.FullName);

         Type tobj = typeof(object);
         Type ttyp = typeof(Type);
         // The arguments "obj" and "type" match the Func<object, Type, object> signature that is
         // compiled below.
         ILWriter w = new ILWriter(tobj, new Type[] { tobj, ttyp }, new string[] { "obj", "type" }, true);

         // Value types need a local so that its address can serve as "this" for the instance call.
         if (type.IsValueType)
            w.Declare("var", type);

         // Cast unboxes value types and uses castclass for reference types.
         w.Load("obj")
            .Cast(type);

         if (type.IsValueType)
            w.Store("var")
             .LoadAddr("var");

         // The result of ToCurl is returned directly as the delegate's result.
         w.Call(mi)
            .Return()
            .Finish();

         return (Func<object, Type, object>)w.Compile(typeof(Func<object, Type, object>));
         }

      /// <summary>
      /// Convert the object to the target type
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="value"></param>
      /// <returns></returns>
      public static T Convert<T>(object value)
         {
         // A null result cast to a non-nullable value type T throws.
         return (T)Convert(value, typeof(T));
         }

      /// <summary>
      /// Explicitly registration of conversions
      /// </summary>
      /// <param name="src"></param>
      /// <param name="dst"></param>
      /// <param name="converter"></param>
      public static void Register(Type src, Type dst, Func<object, Type, object> converter) => sConvFuncs[new Tuple<Type, Type>(src, dst)] = converter;
      /// <summary>
      /// Try to convert the object to the target type
      /// </summary>
      /// <typeparam name="T"></typeparam>
      /// <param name="value"></param>
      /// <param name="result"></param>
      /// <returns></returns>
      public static bool TryConvert<T>(object value, out T result)
         {
         try
            {
            // Any exception from the lookup, the conversion or the final cast is caught, so the
            // result is false with default(T).
            result = Convert<T>(value);
            return true;
            }
         catch { }

         result = default(T);
         return false;
         }

      private static object Stringer(object value, Type target) => value.ToString();
      private static object Identity(object value, Type target) => value;
      private static object UseConverter(object value, Type target) => System.Convert.ChangeType(value, target);
      }
   }
