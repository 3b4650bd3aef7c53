/*
 * Type tests that treat DBNull like null and never count a string as a collection, plus a
 * conversion to text that can pass a value through a converter chosen by its semantics first.
 */
namespace Dradetor;

using System.Collections;

public static class ObjectExtenstions {

	// true for null or DBNull
	public static bool IsNull( this object obj) {
		return obj == null || obj.GetType() == typeof(DBNull);
		}


    public static bool IsEnumerable(this object? obj) 
        => IsEnumerable<IEnumerable>(obj, out _);
    
    /// <summary>
    /// For a string, coll is still set to it even though false is returned.
    /// </summary>
    public static bool IsEnumerable<T>(this object? obj, out T? coll) where T : class, IEnumerable {
        coll = default(T);
        if (IsNull(obj)) return false;
        coll = obj! as T;
        if (coll == null) return false;
        return coll is not string;
        }

    public static bool IsEnumerableOf<T>(this object? obj) 
        => IsEnumerableOf<T>(obj, out _);
    
    /// <summary>
    /// A string also matches IEnumerable&lt;char&gt; here, so it is excluded afterwards while coll
    /// keeps the string.
    /// </summary>
    public static bool IsEnumerableOf<T>(this object? obj, out IEnumerable<T>? coll) {
        coll = null;
        if (IsNull(obj)) return false;
        coll = obj! as IEnumerable<T>;
        if (coll == null) return false;
        return coll is not string;
        }

    public static bool IsListOf<T>(this object? obj, out IList<T>? coll) {
        coll = null;
        if (IsNull(obj)) return false;
        coll = obj! as IList<T>;
        return coll != null && coll is not string;
        }

	/// <summary>
	/// When sem is None or Hub has no converter for it, obj is printed as it is; a null value or
	/// null converter result gives an empty string.
	/// </summary>
	public static string ToS(this object? obj, ESemantics sem) {
		if ( sem != ESemantics.None) {
			var conv = Hub.GetConverter(sem);
			if ( conv != null)
				obj = conv.Convert( obj, typeof(string), null, BA.InvariantCulture);
			}

		return obj?.ToString() ?? "";
		}

	}
