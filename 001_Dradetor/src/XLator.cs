/*
 * Translates program terms into display text through a string table loaded on demand from language
 * files, and builds readable names for types, members, fields and columns. The first lookup reads
 * five text files from the current language folder, falling back to the base folder, parses
 * "key,text" lines into the shared dictionary, checks a build number stored in it, and registers a
 * handler that drops the table on language change so that the next lookup reloads it. With the
 * string-table debug flag on, found and missing terms get visible markers.
 */
namespace Dradetor; 

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Aegis.API;

using static StringExtensions;

public static partial class XLator {

	#region Xlat string
	
	/// <summary>
	/// Null until the first lookup and again after each language change; maps keys to translated
	/// text.
	/// </summary>
	private static Dictionary<string,string> sEnglishNames = null!;
	/// <summary>
	/// Keeps the language-change handler from being added more than once, since the table itself
	/// can be rebuilt many times.
	/// </summary>
	private static bool siRegistred = false;

	public static string EnglishName( this string progTerm) {
		if ( sEnglishNames == null) {
			sEnglishNames = new Dictionary<string, string>();

			string fn, path; 
			var el = PX.Env.Language;
			fn = el.ToString()+"/";
			// English and unknown languages read straight from the base folder, since fn becomes
			// empty.
			if (fn == "EN/" || fn == "Unk/")
				fn = "";

			string[] pathes = new[]{ "general", "stringtable", "settings", "workflow", "api"};

			foreach( string p in pathes) { 
				path = "wad:lang/" + fn + p + ".txt";
				var s = PX.OpenRead(path);
				// A file missing from the language folder is read from the base folder instead; if
				// both are missing it is skipped.
				if (s==null) { path = "wad:lang/" + p + ".txt"; s = PX.OpenRead(path); }
				if (s != null) {
					using ( s) {
						var lines = s.ReadAllLines();
						AddLinesToStringtable( lines);
						}
					}
				}

			// An empty table skips the check; otherwise the "DradetorResBuild" entry must equal
			// PX.BuildNo as text. The table is already assigned at this point, so this nested
			// lookup does not reload it.
			if (sEnglishNames.Count > 0) {
				var ch = "DradetorResBuild".EnglishName() ?? "";
				int tmp = PX.BuildNo;
				if (ch != tmp.ToString())
					throw new Exception( "Dradetor.wad version is incorrect. Dradetor cannot continue");
				}

			// Register this translation mechanism for language change events.
			if (!siRegistred) {
				siRegistred = true;
				PX.LanguageChanged += (s1,ev) => {
					//Clear the in-memory translation dictionary.
					sEnglishNames = null!;
					};
				}
			}
		// Unknown terms give null, which the callers below turn into their own fallbacks.
		return sEnglishNames.TryGetValue(progTerm, out var val) ? val : null;
		}

	/// <summary>
	/// Ints and enums are translated in place, so an array passed by the caller is changed.
	/// </summary>
	public static string FmtXL(this string s, params object[] args) {
		for ( int i=0; i< args.Length; i++) {
			switch (args[i]) {
				case int n: args[i] = n.XL();   break;
				case Enum e: args[i] = e.XL();	break;
				}
			}
		return s.Fmt( args);
		}

	public static string XL(this string s) 
		=> s;

	public static string XL(this Str strid) 
		=> ((Enum)strid).XL();

	// Uses the singular term when a counting Str is given a count of 0 or 1
	public static string XL(this Str strid, params object[] args) {
		// A counting Str whose first argument is 0 or 1 looks up the singular key made by dropping
		// a trailing "s" from its name. If no singular text exists, the plural text is formatted
		// with the arguments untranslated.
		if ( ! args.IsBlank()) { 
			if ( args.Length<= 2 && strid.Semantic() == ESemantics.Count) {
				switch (args[0]) {
				case int n when n <= 1:
					string baseterm = strid.ToString();
					if (baseterm.EndsWith("s")) {
						string en = ("Str."+baseterm.Substring(0, baseterm.Length-1)).EnglishName();
						if ( ! en.IsBlank())
							return args.Length==1
								? en.Fmt( args[0])
								: en.Fmt( args[0], args[1]);
						return string.Format( strid.XL(), args);
						}
					break;
					}
				}
			// Enum arguments are translated before formatting; all other arguments reach
			// string.Format unchanged.
			for ( int i=0; i< args.Length; i++) {
				if (args[i].GetType().IsEnum)
						args[i] = args[i].XL();
				}
			}
		return string.Format( strid.XL(), args);
		}

	public static string XL(this Enum e, params object[] args) 
		=> string.Format( e.XL(), args);

	public static string XL(this EUnit unit, bool symbol = true)	
		=> unit==EUnit.Imperial ? (symbol ? "\"" : "in") : "mm";

	public static string XL(this int n) {
		string s = n.ToString().EnglishName();
		// In debug mode a missing key shows as ↓ plus the number and a found one as ∆ plus its
		// text, so untranslated items stand out.
		if ( Debug.GetBool(EDbg.StringTable))
			return s == null ? "↓"+n.ToString() : "∆"+s;
		return s ?? n.ToString();
		}

	public static string XL(this object? obj) {
		if (obj==null) return null!;
		if (obj is int n) return n.XL();
		if (obj is Enum e) return e.XL();
		return obj.ToString()!;
		}

	public static string XL(this int n, params object[] args) {
		string s = n.XL();
		return string.Format( s, args);
		}

	public static string XL(this AuField? field) {
		if (field==null) return "";
		// Without an FName the result is the owner and field names joined by a dot, or the bare
		// name when there is no owner; the string overload of XL returns its input, so only FName
		// goes through the string table.
		if (field.FName == Str.Nil) {
			if (field.Owner != null)
				return (field.Owner.Name+"."+field.Name).XL();
			return field.Name;
			}
		return field.FName.XL();
		}

	public static string XL(this AuColumn col) {
		Str key = col.FName;
		// Without an FName the full column name is returned, because the string overload of XL
		// leaves text unchanged.
		if (key.IsNull())
			return col.FullName.XL();
		return key.XL();
		}

	/// <summary>
	/// Splits the translated text of n at each "|" into its parts.
	/// </summary>
	public static string[] XLSplit(this int n) 
		=> n.XL().Split('|');

	/// <summary>
	/// Builds a C#-style name: generic types are cut at the backtick, get their argument types
	/// named recursively and lose the first default namespace that prefixes them. Vectors, arrays
	/// and dictionaries are named from their element types, and nested types (a "+" in the full
	/// name) keep only the part after the last dot, such as Outer+Inner.
	/// </summary>
	public static string NiceName( this Type t) {
		if (t == null)				return "void";
		if (t == typeof(string))	return "string";
		if (t == typeof(object))	return "object";

		// A primitive without an entry in PX.NiceTypeNames falls through to its plain type name at
		// the end.
		if (t.IsPrimitive && PX.NiceTypeNames.TryGetValue( t.FullName!, out var namex))  
			return namex;

		Type kType = null!, vType = null!;
		if (t.IsGenericType && ! t.IsArray) {
			namex = t.FullName!;
			namex = namex.Substring( 0, namex.IndexOf('`', StringComparison.Ordinal))
				+"<"+ string.Join(",", t.GetGenericArguments().Select(NiceName)) + ">";
			foreach ( string ns in PX.DefaultNamespaces) {
				if ( namex.StartsWith(ns)) {
					namex = namex.Substring( ns.Length+1);
					break;
					}
				}
			return namex;
			}

		if (t.IsVector(out var elType))				return NiceName(elType) + "[]";
		if (t.IsArray)								return NiceName(t.GetElementType()!) + "["+new string( ',', t.GetArrayRank()-1)+"]";
		if (t.IsDictionary(out kType, out vType))	return "Dict<"+NiceName(kType)+","+NiceName(vType)+">";
		if (t.FullName!.Contains('+')) 				return t.FullName.Substring(t.FullName.LastIndexOf('.')+1);

		return t.Name;
		}

	public static string XL(this Type t) {
		string s = t.Name.EnglishName();
		if (Debug.GetBool(EDbg.StringTable))
			return s == null ? "↓"+t.Name : "∆"+s;
		return s ?? t.Name;
		}

	/// <summary>
	/// A member without a NomAttribute shows its name split out of camel case; with one, the
	/// attribute's own translation is used.
	/// </summary>
	public static string XL(this System.Reflection.MemberInfo mi) {
		var attr = mi.GetCustomAttribute<NomAttribute>();
		if (Debug.GetBool(EDbg.StringTable))
			return attr == null ? "↓"+mi.Name.UnCamel() : attr.XL();
		return attr == null ? mi.Name.UnCamel() : attr.XL();
		}

	/// <summary>
	/// Each non-comment line is "key,text", split at the first comma only so the text may contain
	/// commas. Leading spaces of the text are trimmed, and a later duplicate key overwrites an
	/// earlier one.
	/// </summary>
	private static void AddLinesToStringtable( IList<string> lines) {
		var delimiters = new[]{ ',', };
		bool isXLTBUILD = Debug.GetBool(EDbg.StringTable);
		bool markmissing = false;

		for (var i=0; i < lines.Count; i++) {
			var ln = lines[i].TrimEnd();

			// In string-table debug mode every entry after a "// STOP" line gets a "#" prefix,
			// which marks it as missing.
			if (isXLTBUILD && ln.StartsWith("// STOP"))
				markmissing = true;

			if (ln.Length != 0 && ! ln.StartsWith("//")) {

				// REGION: Parse multi-lines
				int end = ln.Length;
				// A trailing "+" joins the next line with a newline and "++" joins it with a blank
				// line, repeating while the joined line still ends in "+"; e.g. "a,one+" followed
				// by "two" gives the text "one\ntwo".
				while (ln[end - 1]=='+') {
					if (end>1 && ln[end - 2] == '+') {
						ln = ln.Substring( 0, end - 2) + "\n\n" + lines[++i];
						}
					else {
						ln = ln.Substring( 0, end - 1) + '\n' + lines[++i];
						}
					end = ln.Length;
					}
				// ENDREGION

				var kvp = ln.Split( delimiters, 2);
				if (kvp.Length == 2) {
					sEnglishNames[kvp[0]] = markmissing ? '#'+kvp[1].TrimStart() : kvp[1].TrimStart();
					}
				}
			}
		}

	#endregion
	}
