/*
 * Merges key/value pairs into a dictionary, compares two dictionaries entry by entry, copies a
 * string-keyed property bag onto an object's fields, and offers typed lookups that convert stored
 * values through Converter or parse stored strings through BA.
 */
namespace  Dradetor; 

using System.Collections;

public static class IDictionaryExtensions {
	public static IDictionary<K,V> Add<K,V>( this IDictionary<K,V> dict, IEnumerable<KeyValuePair<K,V>> other) {  
		if (dict == null || other==null) return dict;
		// Uses the indexer, so a key that is already present takes the later value instead of
		// throwing.
		other.ForEach(x => dict[x.Key] = x.Value );
		return dict;
		}

	public static bool EQ<T,U>(this Dictionary<T,U> dict, Dictionary<T,U> other) 
		where T : notnull 
		{ 
		// Equal counts plus every key of dict being found in other with an equal value (by
		// object.Equals) means both hold the same keys.
		if (dict.Count != other.Count)
			return false;
		foreach (var kv in dict) {
			if (!other.TryGetValue(kv.Key, out var ov)) 
				return false;
			if (!object.Equals(ov, kv.Value)) 
				return false;
			}
		return true;
		}

	public static T CopyTo<T>( this IDictionary<string,object> bag, T target, params string[] props) {
		var items = bag.AsEnumerable();
		// When props has entries, only bag keys listed there are copied; otherwise every entry is
		// copied.
		if ( ! props.IsBlank())
			items = items.Where( p => props.IndexOf(p.Key) >=0);
		foreach (var kv in items) 
			PX.SetField( target!, kv.Key, kv.Value);
		return target;
		}

	public static object? Get( this IDictionary<string,object> bag, string prop) 
		{ bag.TryGet<object>(prop, out var val); return val; }

	public static T? Get<T>( this IDictionary<string,object> bag, string prop) 
		{ bag.TryGet<T>(prop, out var val); return val; }

	public static double GetF( this IDictionary<string,object> bag, string prop) 
		=> bag.Get<double>(prop);

	public static int GetN( this IDictionary<string,object> bag, string prop) 
		=> bag.Get<int>(prop);

	public static string? GetS( this IDictionary<string,object> bag, string prop)
		=> bag.Get<string>(prop);

	/// <summary>
	/// val stays default whenever false is returned; a found value is converted to T before true is
	/// returned.
	/// </summary>
	public static bool TryGet<T>( this IDictionary<string,object> bag, string prop, out T val) {
		val = default(T);
		if (bag is null) return false;
		if (bag.TryGetValue( prop, out var v)) {
			val = Converter.Convert<T>(v);
			return true;
			}
		return false;
		}

	public static bool TryGet<U,V>( this Dictionary<U,object> bag, U prop, out V val) {
		val = default(V);
		if (bag.TryGetValue( prop, out var v)) {
			val = Converter.Convert<V>(v);
			return true;
			}
		return false;
		}

	#pragma warning disable 8601
	public static bool TryGet<T>( this IDictionary<string,T> bag, IEnumerable<string> props, out string key, out T val) {
		val=default(T); 
		key=null;
		if (props==null) return false;
		foreach (string p in props) {
			// Returns the first key, in the order of props, that exists in bag, together with its
			// value.
			if (bag.TryGetValue(p, out val)) {
				key = p;
				return true;
				}
			}
		key=null;
		return false;
		}

	/// <summary>
	/// A missing key gives false; for a present key the result is whatever BA.TryParse reports for
	/// its string.
	/// </summary>
	public static bool TryGet<T>( this IDictionary<string,string> bag, string key, out T val) {
		val = default(T);
		if (!bag.TryGetValue(key, out var s)) 
			return false;
		return BA.TryParse(s, out val);
		}

	}
