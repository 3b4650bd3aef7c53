using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dradetor
{
	/// <summary>
	/// Small helpers the dialogs call on strings, string keys and objects.
	/// </summary>
	public static class UIHelpers
	{
		/// <summary>The text with its first letter in upper case ("smith" gives "Smith").</summary>
		public static string Capitalize(this string s) =>
			string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0], CultureInfo.CurrentCulture) + s.Substring(1);

		/// <summary>The trimmed text, or null when it is blank, so an empty box stores no value.</summary>
		public static string ValueOrDefault(this string s) => s.IsBlank() ? null : s.Trim();

		/// <summary>At most max characters of the text; trim also drops the white space left at the cut.</summary>
		public static string Limit(this string s, int max, bool trim = false)
		{
			if (s == null || s.Length <= max) return s;
			var r = s.Substring(0, max);
			return trim ? r.TrimEnd() : r;
		}

		static readonly Regex sEmail = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

		/// <summary>Whether the text has the form name@domain.tld.</summary>
		public static bool IsValidEmail(this string s) => s != null && sEmail.IsMatch(s.Trim());

		/// <summary>The translated text of a literal (XLator's text for it, else the literal).</summary>
		public static string X(this string s) => XLator.XL(s);

		/// <summary>The keys trimmed, without blanks and repeats (first spelling kept, case ignored).</summary>
		public static List<string> CleanupKeys(this IEnumerable<string> keys) =>
			keys == null ? new List<string>() : keys.Select(x => x?.Trim()).Where(x => !x.IsBlank()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

		/// <summary>The text shown as markdown.</summary>
		public static FrameworkElement Render(this string s) => Markdown.Render(s);
		public static FrameworkElement Render(this Enum id) => Markdown.Render(id);
		public static FrameworkElement Render(this int id) => Markdown.Render(id);

		/// <summary>The tooltip of a string key: the text of its "_tp" key when there is one, else its own text.</summary>
		public static string XLTip(this Str s) =>
			Enum.TryParse(s + "_tp", out Str tip) ? XLator.XL(tip) : XLator.XL(s);

		public static string XLTip(this int id) => Enum.IsDefined(typeof(Str), id) ? ((Str)id).XLTip() : XLator.XL(id);

		public static T Convert<T>(this object value) => Converter.Convert<T>(value);

		public static bool TryConvert<T>(this object value, out T result) => Converter.TryConvert(value, out result);

		public static T As<T>(this object obj) => (T)obj;

		/// <summary>Sets the object's property or field of that name.</summary>
		public static void SetField(this object obj, string name, object value)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			if (obj == null || name.IsBlank()) return;
			var t = obj.GetType();
			var p = t.GetProperty(name, flags);
			if (p != null && p.CanWrite)
				p.SetValue(obj, Converter.Convert(value, p.PropertyType));
			else if (t.GetField(name, flags) is FieldInfo f)
				f.SetValue(obj, Converter.Convert(value, f.FieldType));
		}

		/// <summary>Runs the action on the object and returns it, for chained initialisation.</summary>
		public static T With<T>(this T obj, Action<T> action)
		{
			if (obj != null) action(obj);
			return obj;
		}

		public static T Self<T>(this T obj, Action<T> action) => obj.With(action);

		public static Image Icon(this string name) => UI.Icon(name);

		public static TextBlock MakeTextBlock(this string text, Theme.EFont font) => UI.MakeTextBlock(text, font);

		public static Size Size(this FormattedText ft) => new Size(ft.WidthIncludingTrailingWhitespace, ft.Height);

		public static T SetColumnSpan<T>(this T elem, int span) where T : UIElement
		{
			Grid.SetColumnSpan(elem, span);
			return elem;
		}
	}
}

namespace Dradetor
{
	/// <summary>The technologies that have tools (each has a row of tool icons).</summary>
	public static class ETechExt
	{
		public static readonly ETech[] ToolEnums = { ETech.Laser, ETech.Punch, ETech.Waterjet, ETech.Plasma, ETech.Fold, ETech.Bend };
	}

	public static class Dict
	{
		/// <summary>A dictionary of the keys, each mapped to the value made from its position.</summary>
		public static Dictionary<K, V> Create<K, V>(IEnumerable<K> keys, Func<int, V> value) =>
			keys.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => value(x.i));
	}
}
