using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux
{
    public static class DictionaryExtensions
    {
        /**<summary>Create a copy of the specified dictionary.</summary>*/
        public static Dictionary<T, U> Clone<T, U>(this Dictionary<T, U> dict)
        {
            // A null source gives null back rather than an empty dictionary.
            if (dict == null) return null;

            // The clone uses the source's key comparer, so keys are matched the same way as in
            // the source.
            var clone = new Dictionary<T, U>(dict.Comparer);
            foreach (var kvp in dict)
            {
                // Values are copied by reference, so a mutable value stays shared between the
                // source and the clone.
                clone[kvp.Key] = kvp.Value;
            }

            return clone;
        }

        /**<summary>Check whether the two dictionaries are equivalent in keys and values.
        If one of the dictionaries is null we just treat it as empty.</summary>*/
        public static bool EQ<T, U>(this Dictionary<T, U> dict, Dictionary<T, U> other)
        {
            if (dict == null) dict = new Dictionary<T, U>();
            if (other == null) other = new Dictionary<T, U>();
            // Equal counts plus every key of dict found in other with an equal value means the key
            // sets match too.
            if (dict.Count != other.Count) return false;

            foreach (var k in dict.Keys)
            {
                U v2;
                if (!other.TryGetValue(k, out v2)) return false;
                // Object.Equals treats two null values as equal and compares other values through
                // their own Equals.
                if (!Object.Equals(v2, dict[k])) return false;
            }

            return true;
        }

        /**<summary>Returns a new dictionary with the same items inverted.</summary>*/
        public static Dictionary<U, T> Inverse<T, U>(this Dictionary<T, U> dict)
        {
            var other = new Dictionary<U, T>();
            // Duplicate values collapse to one key, and the last key enumerated wins; a null value
            // throws.
            foreach (var kvp in dict)
                other[kvp.Value] = kvp.Key;
            return other;
        }

        /**<summary>If the text is found in the dictionary, this method returns the value.
        Otherwise it returns the text.  This allows for easy determination of whether the
         text was translated or not.</summary>*/
        public static string Xlate(this Dictionary<string, string> dict, string text)
        {
            string redo;
            if (dict.TryGetValue(text, out redo))
                return redo;

            return text;
        }

        public static T Get<T>(this Dictionary<string, object> dict, string key)
        {
            object val;
            // A missing key or a null dict gives default(T); a stored value of another type throws
            // on the cast.
            if (dict == null || !dict.TryGetValue(key, out val)) return default(T);
            return (T)val;
        }

        public static bool Has<T, U>(this Dictionary<T, U> dict, T key)
        {
            return dict != null && dict.ContainsKey(key);
        }

        public static U GetCached<T, U>(this Dictionary<T, U> dict, T key, Func<U> computer)
        {
            U u;
            // The computer runs only on a miss, and its result is stored even when it is null or
            // default.
            if (!dict.TryGetValue(key, out u)) dict[key] = u = computer();
            return u;
        }

        /**<summary>Returns the specified value from the dictionary if found.
        Otherwise, or if dict itself is null, it returns the default value.</summary>*/
        public static U SafeGet<T, U>(this Dictionary<T, U> dict, T key)
        {
            U val;
            if (dict == null || !dict.TryGetValue(key, out val)) return default(U);
            return val;
        }

        /**<summary>Returns the specified value from the dictionary if found.
        Otherwise it returns the fallback value.</summary>*/
        public static U SafeGet<T, U>(this Dictionary<T, U> dict, T key, U fallback)
        {
            U val;
            // A key present with a null or default value returns that value, not the fallback.
            if (dict == null || !dict.TryGetValue(key, out val)) return fallback;
            return val;
        }
    }
}
