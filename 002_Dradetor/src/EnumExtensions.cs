/*
 * Helpers on the program's enums: nil tests for Id, boxing enum values to their underlying
 * integers for database parameters, range checks that sort S and E values into groups by their
 * bounding members, and a key builder for translation lookups.
 */
using System;

namespace Dradetor;

public static partial class EnumExtensions // There are many more, plus System.Enum.TryParse<T>
{
	public static bool IsNil(this Id id)
	{
		return id == Id.Nil;
	}

	/// <summary>
	/// The Id value is not used, and only extn shapes the result: blank gives "_", ".png" gives
	/// "_.png", and "png" also gives "_.png".
	/// </summary>
	public static string ToUrl(this Id a, string extn = "") => extn.IsBlank() ? "_" : extn[0] == '.' ? "_" + extn : "_." + extn;

	public static object Box(this Id id) { return (int)id; }

	/// <summary> Box enums for SqlParameters, as in SqlParameters.AddWithValue(_, id.Box())</summary>
	public static object Box<T>(this T val)
	{
		object obj = val;
		if (obj != null && val.GetType() is Type ty) {
			// An enum is converted to its underlying integer type, so a value of an int-based enum
			// boxes as an int.
			if (ty.IsEnum) { obj = Convert.ChangeType(obj, Enum.GetUnderlyingType(ty)); }
			if (obj == DBNull.Value) { obj = null; } // AddWithValue(null) assumes you meant DBNull.Value
		}
		return obj;
	}

	public static bool IsCurrentApp(this EApp app) { return app == BA.AppID; }

	/// <summary>
	/// The S ranges are half-open: _Error_Min is included and _Error_Max is not.
	/// </summary>
	public static bool IsError(this S state) { return state >= S._Error_Min && state < S._Error_Max; }

	public static bool IsOK(this S state) { return state >= S._OK_Min && state < S._OK_Max; }

	public static bool IsMQueue(this S state) { return state >= S._MQueue_Min && state < S._MQueue_Max; }

	public static bool IsUQueue(this S state) { return state >= S._UQueue_Min && state < S._UQueue_Max; }

	public static bool IsWorking(this S state) { return state >= S._Working_Min && state < S._Working_Max; }

	/// <summary>
	/// The E ranges include both bounds, and codes that IsOK accepts are excluded even when they
	/// fall inside a range.
	/// </summary>
	public static bool IsBendError(this E err) { return err >= E._Bending_Min && err <= E._Bending_Max && !err.IsOK(); }

	public static bool IsCutError(this E err) { return err >= E._Cutting_Min && err <= E._Cutting_Max && !err.IsOK(); }
	public static bool IsImportError(this E err) { return err >= E._Import_Min && err <= E._Import_Max && !err.IsOK(); }

	public static bool IsNestError(this E err) { return err >= E._Nesting_Min && err <= E._Nesting_Max && !err.IsOK(); }

	public static bool IsOK(this E err) { return err == E.None || err == E.ToolingOK; }

	public static string XLKey(this Enum e)
	{
		// For example Dradetor.UI.X.Y becomes X.Y, and Dradetor.Net.X.Y becomes X.Y.
		string s = $"{e.GetType().FullName}.{e.ToString()}";
		if (s.StartsWith("Dradetor.UI.")) {
			// The number of characters removed here matches the length of the prefix that was
			// checked.
			s = s.Substring(12);
		}
		else if (s.StartsWith("Dradetor.")) {
			s = s.Substring(9);
			// Net. and Controls. are stripped in turn, so Dradetor.Net.Controls.X.Y also becomes
			// X.Y.
			if (s.StartsWith("Net.")) {
				s = s.Substring(4);
			}
			if (s.StartsWith("Controls.")) {
				s = s.Substring(9);
			}
		}
		return s;
	}
}
