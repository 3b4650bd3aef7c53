namespace Atom {
	using System;

	/// <summary>
	/// Converts a stored primitive value to the primitive type a field has now (e.g. an int saved
	/// earlier into a field that became a long).
	/// </summary>
	public static class PrimitiveConverter {
		public delegate object Converter(object value);

		/// <summary>
		/// Null when either type is not a primitive (or string/decimal), so the value is skipped.
		/// </summary>
		public static Converter GetConverter(Type from, Type to) {
			if( from == null || to == null || !IsPrim(from) || !IsPrim(to) )
				return null;
			return v => v == null ? null : System.Convert.ChangeType(v, to, System.Globalization.CultureInfo.InvariantCulture);
		}

		static bool IsPrim(Type t) {
			return t.IsPrimitive || t == typeof(string) || t == typeof(decimal);
		}
	}
}
