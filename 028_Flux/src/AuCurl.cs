/*
 * Reads and writes object graphs as AU text. Loading reads the whole text into an AuLoadState and
 * rebuilds objects by their AuType kind: classes and structs use braces, lists use square
 * brackets, dictionaries use angle brackets, byte arrays are base64, and primitives are single
 * tokens. Saving walks the object into an AuSaveState, writing a parenthesized class name wherever
 * the runtime type differs from the declared one. While loading, L.Objects holds the chain of
 * objects being filled and L.Fields the field read at each level. This lets uplink fields and
 * existing collections be found in the parent. Namespaces gathered on save become a header that
 * load reads first.
 */
using System.Collections;
using JetBrains.Annotations;
using static Flux.Internal.AuToken.EKind;

namespace Flux;
using Internal;

public static class AuCurl
{	public static bool IsSpl( char ch )
	{	return ch<128 && sSpl[ch];
	}
	//
	static readonly bool[] sSpl;
	/// <summary>
	/// Builds the lookup table once, marking each character of the string below, so IsSpl is a
	/// single array test; characters at or above 128 are never special because the table has 128
	/// entries.
	/// </summary>
	static AuCurl()
	{	NoExtra = new Dictionary<string,object>();
		//
		sSpl = new bool[ 128 ];
		string sx = "\"{}()<>[ ]=:;#@$%&\\~\r\n\t\0";
		for( int i=0; i<sx.Length; ++i )
		{	char ch = sx[i];
			sSpl[ch] = true;
		}
	}
	//
	public static readonly IReadOnlyDictionary<string,object> NoExtra;
	//
	public static object Load( string filename )
	{	try{
			// Any exception from opening or parsing is logged (unless BA.Testing) and becomes a
			// null result, so null means either an empty document or a failure.
			using var stm = BA.OpenRead( filename );
			return Load( stm );
		}catch( Exception e ) {
			if( !BA.Testing ) Log.OutL( e.Message );
			return null;
		}
	}
	public static object Load( Stream stm )
	{	if( stm == null ) return null;
		try{
			// Disposing the StreamReader also closes the underlying stream.
			using var sr = new StreamReader( stm );
			return Load( sr );
			}catch( Exception e ){
				if( !BA.Testing ) Log.OutL( e.Message );
				return null;
			}
	}
	/// <summary>Load AU data from a TextReader</summary>
	public static object Load( TextReader sr )
	{	string fn = sr.GetFilename();
		// The whole text is read before tokenizing; the reader's filename, if any, is kept for
		// error locations.
		var L = new AuLoadState( sr.ReadToEnd(), fn );

		var token = L.Next();
		// An optional leading keyword holds a comma-separated namespace list, e.g. "Flux, Game"
		// adds two trimmed entries to L.Namespaces before the root class name is read.
		if( token.Kind == Keyword )
		{	L.Namespaces.AddRange( ((string)token.Data).Split(',').Select(a=>a.Trim()) );
			token = L.Next();
		}
		// An empty document yields null; otherwise the root must begin with a class name, whose
		// type decides how the rest is parsed.
		if( token.Kind == AuToken.EKind.EndOfFile ) return null;
		if( token.Kind != AuToken.EKind.Classname ) L.Error( "Expecting class-name" );
		return Load( L, AuType.Get( (Type)token.Data ) );
	}
	/// <summary>Save object to file in AU format</summary>
	/// <param name="obj">Object to save</param>
	/// <param name="filename">Where to write to</param>
	public static void Save( object obj, string filename, string comment=null )
	{	// Make sure folder exists
		// Only paths with a drive letter (colon at index 1, as in C:\data\a.au) get their folder
		// created first.
		int cp = filename.IndexOf(':');
		if( cp==1 ) Directory.CreateDirectory( Path.GetDirectoryName(filename) );
		//
		using var stm = BA.OpenWrite( filename );
		using var sw = new StreamWriter( stm );
		if( comment!=null ) sw.WriteLine( "; " + comment );
		Save( obj, sw );
	}
	/// <summary>Save object to stream in AU format</summary>
	/// <param name="obj">Object to save</param>
	/// <param name="stm">Where to write to</param>
	public static void Save( object obj, Stream stm )
	{	using var sw = new StreamWriter( stm );
		Save( obj, sw );
	}
	/// <summary>Save object to a TextWriter in AU format</summary>
	/// <param name="obj">Object to save</param>
	/// <param name="tw">Where to write to</param>
	public static void Save( object obj, TextWriter tw )
	{	var S = new AuSaveState();
		// With no nominal type, WriteObjType always writes the root class name, which
		// Load(TextReader) requires as its first token.
		Save( obj, S, null, null );
		S.Writeln();
		// The header is inserted only when more namespaces were collected than the defaults;
		// inserting at index 0 puts it above the data, and trailing spaces are trimmed from every
		// line.
		if( S.Namespaces.Count>BA.DefaultNamespaces.Length )
			S.Text.Insert( 0, $"<{string.Join(", ",S.Namespaces)}>" );
		foreach( string line in S.Text ) tw.WriteLine( line.TrimEnd() );
	}
	//
	static void Assert( AuLoadState L, AuToken t, AuToken.EKind kind )
	{	if( t.Kind!=kind )
		{	L.GetLocation( out int line, out int pos );
			// Throws instead of returning, so any structural mismatch aborts the whole load with
			// file, line and position.
			throw new FileParseException( L.Filename, line, pos, "Expecting {0}", kind );
		}
	}

////////////////////////////////////////////////////////////////////////
//  Load
////////////////////////////////////////////////////////////////////////

	public static object Load( AuLoadState L, AuType au )
	{	switch( au.Kind )
		{
		case ETypeKind.Class:
		case ETypeKind.Struct:
		{// {key=value ... key=value}
			// An explicit class name before the brace overrides the nominal type, so a field
			// declared as a base type can hold a derived object; if the name is not a class or
			// struct, the value is parsed by that kind instead.
			var token = L.Next();
			// Catering to both system and polymorphic use
			if( token.Kind == Classname )
			{	Type atype = (Type)token.Data;
				au = AuType.Get( atype );
				if( au.Kind != ETypeKind.Class && au.Kind != ETypeKind.Struct )
				{	// Not a class or struct
					return Load( L, au );
				}
				token = L.Next();
			}
			Assert( L, token, OpenCurly );

			// Create object
			object obj = au.New();

			// Uplink
			if( L.Objects.Count>0 )
				foreach( AuField af in au.AllFields.Where(a=>a.CurlTactic==ECurlTactic.Uplink) )
				{	// Catering to AuDef.Part being both IFormDef and IDictionary
					// Only one is up the tree, which one is indicated by the nominal type
					var up = L.Objects.LastOrDefault( o => af.MType.IsAssignableFrom(o.GetType()) );
					// Each uplink gets the innermost enclosing object assignable to its type; a
					// field typed object falls back to the direct parent, and at the root uplinks
					// stay unset.
					if( up==null && af.MType==typeof(object) ) up = L.Objects.LastOrDefault();
					af.SetValue( obj, up );
				}

			// Default values
			foreach( var af in au.AllFields.Where(a=>a.Default!=null) ) af.SetValue( obj, af.Default );

			// Save current object
			L.Objects.Add( obj );
			// Defaults were applied before any key is read, so keys in the text override them and
			// absent keys keep them; extra stays null until SetValue fills it and is then passed
			// to PostLoad.
			Dictionary<string,object> extra = null;

			// For fields
			for( ;; )
			{	// Closing curly
				token = L.Next();
				if( token.Kind==AuToken.EKind.CloseCurly ) break;

				// Should be a key
				Assert( L, token, Key );
				var af = au.GetField( (string)token.Data );
				// The field is pushed so a nested list or dictionary can Peek it and reuse the
				// collection already in the parent; every branch must leave the stack for the Pop
				// below.
				L.Fields.Push( af );
				switch( af.CurlTactic )
				{
				case ECurlTactic.ByName:
					// Read name
					token = L.Next();
					// Reference tactics read one scalar token and let the field resolve it,
					// passing the chain of enclosing objects for the lookup.
					af.SetByName( obj, token.Data.ToString(), L.Objects );
					break;
				case ECurlTactic.BySId:
					// Read value as string id
					token = L.Next();
					af.SetBySId( obj, token.Data.ToString() );
					break;
				case ECurlTactic.ById:
				case ECurlTactic.ByUid:
					// Read value and convert to int
					token = L.Next();
					af.SetById( obj, BA.Convert<int>(token.Data), L.Objects );
					break;
				case ECurlTactic.ByGuid:
					// Read value and convert to Guid
					token = L.Next();
					af.SetByGuid( obj, BA.Convert<Guid>(token.Data), L.Objects );
					break;
				case ECurlTactic.WriteOnly:
					// Ignore value
					Load( L, af.FieldAuType );
					break;
				default:
					// Read value
					af.SetValue( obj, Load(L,af.FieldAuType), ref extra );
					break;
				}
				L.Fields.Pop();
			}

			// The object leaves the chain before PostLoad runs.
			L.Objects.RemoveLast();
			if( au.PostLoad!=null ) au.InvokePostLoad( obj, extra );
			return obj;
		}
		//
		case ETypeKind.Primitive:
		case ETypeKind.Enum:
		{	// Convert value to type
			AuToken token = L.Next();
			// A single token whose data is converted to the target type; no brackets are involved.
			return Converter.Convert( token.Data, au.Type );
		}

		//
		case ETypeKind.List:
		{	var list = new List<object>();

			// Expect open square
			AuToken token = L.Next();
			Assert( L, token, AuToken.EKind.OpenSquare );
			AuType subau = au.ElemType[0];

			// For elements
			L.Fields.Push( null );
			for( ;; )
			{	token = L.Next();
				if( token.Kind==AuToken.EKind.CloseSquare ) break;
				// The closing check consumed the first token of the next element, so it is pushed
				// back first.
				L.Unget( token );
				list.Add( Load(L,subau) );
			}
			L.Fields.Pop();

			// Convert to List<> or just array
			if( au.Type.BaseType==typeof(Array) )
			{	var arr = Array.CreateInstance( au.ElemType[0].Type, list.Count );
				// Arrays are built only after parsing, because the length is known once the
				// closing bracket is seen; three elements give a length-3 array.
				for( int i=0; i<list.Count; ++i ) arr.SetValue( list[i], i );
				return arr;
			}
			// AList`1 is matched by generic type name and filled through AddRaw via dynamic
			// dispatch.
			if( au.Type.Name=="AList`1" )
			{	dynamic result = Activator.CreateInstance( au.Type );
				foreach( object el in list ) result.AddRaw( el );
				return result;
			}

			IList dummy = null;
			// Inside an object, the list already held by the current field is cleared and refilled
			// so the parent keeps its own instance; otherwise a new one is created.
			if( L.Objects.Count>0 ) dummy = (IList)L.Fields.Peek()?.GetValue( L.Objects.Last() );
			if( dummy==null ) dummy = (IList) Activator.CreateInstance( au.Type );
			else dummy.Clear();
			foreach( object el in list ) dummy.Add( el );
			return dummy;
		}

		//  This has to be handled specially to avoid encapsulation
		//  since it needs to be named like a class
		//
		case ETypeKind.ByteArray:
		{	AuToken token = L.Next();
			Assert( L, token, AuToken.EKind.B64String );
			// Byte arrays are one base64 token, decoded and then decompressed, mirroring
			// Compressed() in Save.
			return Convert.FromBase64String( (string)token.Data ).Decompressed();
		}

		//
		case ETypeKind.Dict:
		{	IDictionary dict = null;
			// Same reuse as for lists: an existing dictionary in the parent's field is cleared and
			// refilled.
			if( L.Objects.Count>0 ) dict = (IDictionary)L.Fields.Peek()?.GetValue( L.Objects.Last() );
			if( dict==null ) dict = (IDictionary) Activator.CreateInstance( au.Type );
			else dict.Clear();

			// Open angle
			AuToken token = L.Next();
			Assert( L, token, AuToken.EKind.OpenAngle );
			AuType keyau = au.ElemType[0], valau = au.ElemType[1];

			// Elements
			L.Fields.Push( null );
			for( ;; )
			{	token = L.Next();
				if( token.Kind==AuToken.EKind.CloseAngle ) break;
				// Un-get token
				L.Unget( token );

				// Key
				object key = Load( L, keyau );

				// Equals
				token = L.Next();
				// Each entry is key, equals sign, value; any other token after a key ends the loop
				// with the entries read so far.
				if( token.Kind!=AuToken.EKind.Equals ) break;

				// Value
				object val = Load( L, valau );

				// Indexer assignment means a repeated key keeps its last value.
				dict[key] = val;
			}
			L.Fields.Pop();
			return dict;
		}

		default:
			Except.Incomplete( "Can't load AuType.Kind {0}", au.Kind );
			return null;
		}
	}

////////////////////////////////////////////////////////////////////////
//  Save
////////////////////////////////////////////////////////////////////////

	// nominal is the area of relevance. fields are declared as nominal types (including obj),
	// but obj may be an instance of something derived from nominal type
	public static void Save( object obj, AuSaveState S, Type nominalType, AuType au )
	{
		// Null pointer check
		if( obj==null ) { S.Write( "null" ); return; }

		// If no nominal type, just pick obj type
		if( au==null ) au = AuType.Get( obj.GetType() );

		// Separators are added lazily: every member after the first appends spaces to the previous
		// output before writing.
		bool firstMember=true;

		switch( au.Kind )
		{
		case ETypeKind.Class:
		case ETypeKind.Struct:
		{
			// When a class name was written, fields come from the runtime type so derived members
			// are saved too.
			if( WriteObjType( obj, S, nominalType ) ) au = AuType.Get( obj.GetType() );
			S.Indent("{{");
			foreach( AuField af in au.AllFields )
			{	// Check for null objects
				object val = af.GetValue( obj );
				// Null fields are omitted, so on load they keep their default or constructed
				// value.
				if( val==null ) continue;
				switch( af.CurlTactic )
				{
				case ECurlTactic.Skip:
				// Uplinks are never written; load rebuilds them from the enclosing objects.
				case ECurlTactic.Uplink:
				case ECurlTactic.Rung:
					continue;

				case ECurlTactic.Curl:
				case ECurlTactic.SkipIfZero:
				case ECurlTactic.WriteOnly:
				{	bool skip = false;
					// Zero tests are type-specific; floats and doubles use EQ only without a
					// declared default, otherwise they fall to the string comparison below.
					if( af.CurlTactic==ECurlTactic.SkipIfZero )
					{	// Skip any empty/zero entries
						if( af.MType.IsEnum )
						{	if( (int)Convert.ChangeType(val,typeof(int))==0 ) skip = true;
						}
						else
						if( af.MType==typeof(bool) )
						{	if( (bool)val==false ) skip = true;
						}
						else
						if( af.MType==typeof(Color32) )
						{	if( ((Color32)val).IsNil ) skip = true;
						}
						else
						if( af.MType==typeof(Vector3) )
						{	if( ((Vector3)val).IsZero2(1E-5) ) skip = true;
						}
						else
						if( af.MType==typeof(Point3) )
						{	if( ((Point3)val).EQ(Point3.Zero) ) skip = true;
						}
						else
						if( af.MType==typeof(float) && af.Default==null )
						{	if( ((float)val).EQ(0) ) skip = true;
						}
						else
						if( af.MType==typeof(double) && af.Default==null )
						{	if( ((double)val).EQ(0) ) skip = true;
						}
						else
						{	string sdef = "0";
							// E.g. an int field with default 5 and value 5 compares "5" with "5"
							// and is skipped; with no default, value 0 matches "0".
							var def = af.Default;
							if( def!=null ) sdef = def.ToString();
							if( val.ToString()==sdef ) skip = true;
						}
					}
					//	String comparison doesn't work for floating point values
					//	String comparison doesn't work for enums with multiple names
					if( skip ) continue;
					if( !firstMember ) S.AppendLast( "  " );
					else firstMember=false;
					S.Write( "{0}:", af.AltName ?? af.Name );
					// The declared type is passed as nominal, so a class name appears only when
					// the value's runtime type differs.
					Save( val, S, af.MType, af.FieldAuType );
					S.CBreak();
					break;
				}

				case ECurlTactic.ByName:
				case ECurlTactic.ById:
				case ECurlTactic.ByUid:
				case ECurlTactic.ByGuid:
				case ECurlTactic.BySId:
					if( !firstMember ) S.AppendLast( "  " );
					else firstMember=false;
					S.Write( "{0}:", af.AltName ?? af.Name );
					switch( af.CurlTactic )
					{
					case ECurlTactic.ById:
					case ECurlTactic.BySId:
						// Only the target's identifier is written, read by member name: Id, UID,
						// or quoted Name or Guid.
						S.Write( "{0}", BA.GetField(val,"Id") ); break;
					case ECurlTactic.ByUid:
						S.Write( "{0}", BA.GetField(val,"UID") ); break;
					case ECurlTactic.ByName:
						S.WriteQ( BA.GetField(val,"Name").ToString() ); break;
					case ECurlTactic.ByGuid:
						S.WriteQ( BA.GetField(val,"Guid").ToString() ); break;
					}
					S.CBreak();
					break;

				default:
					Except.Incomplete( "Can't save CurlTactic.{0}", af.CurlTactic );
					break;
				}
			}
			S.Outdent("}}");
			break;
		}

		//
		case ETypeKind.Primitive:
		case ETypeKind.Enum:
		{
			WriteObjType( obj, S, nominalType );
			string str = null;
			// In test mode doubles and floats are formatted with ToS(6) and ToS(5) so output is
			// stable; everything else goes through Converter.
			if( BA.Testing )
			{	if( obj is double dob ) str = dob.ToS(6);
				if( obj is float fob ) str = fob.ToS(5);
			}
			str ??= Converter.Convert<string>( obj );
			// Spaces are removed, so a flags string like "A, B" is written as "A,B".
			if( au.Kind==ETypeKind.Enum ) str = str.Replace( " ", "" );
			S.WriteQ( str );
			break;
		}

		case ETypeKind.ByteArray:
		{	WriteObjType( obj, S, nominalType );
			var bytes = ((byte[])obj).Compressed();
			// Bytes are compressed and base64-encoded, then written after "[=" one character at a
			// time with a CBreak after each, ending with "]".
			string text = Convert.ToBase64String( bytes ) + "]";
			S.Write( @"[=" );
			foreach( char ch in text ) { S.Write( "{0}", ch ); S.CBreak(); }
			break;
		}

		case ETypeKind.List:
			WriteObjType( obj, S, nominalType );
			S.Indent("[");
			foreach( object el in (ICollection)obj )
			{	if( !firstMember ) S.AppendLast( " " );
				else firstMember=false;
				// Elements are saved with their element type as nominal and a null AuType, so each
				// element's kind comes from its runtime type.
				Save( el, S, au.ElemType[0].Type, null );
				S.CBreak();
			}
			S.Outdent("]");
			break;

		case ETypeKind.Dict:
		{	WriteObjType( obj, S, nominalType );
			S.Indent("<");
			IDictionary dict = (IDictionary)obj;
			foreach( object key in dict.Keys )
			{	if( !firstMember ) S.AppendLast( " " );
				else firstMember=false;
				// Keys and values follow the same rule as list elements, written as key=value.
				Save( key, S, au.ElemType[0].Type, null );
				S.Write( "=" );
				Save( dict[key], S, au.ElemType[1].Type, null );
				S.CBreak();
			}
			S.Outdent(">");
			break;
		}

		default:
			Except.Incomplete( "Unknown strategy {0} for {1}", au.Kind, au.Name );
			break;
		}
	}

	// If type of obj is different, prepend classname
	static bool WriteObjType( object obj, AuSaveState S, Type nominalType )
	{	var objType = obj.GetType();
		// Any mismatch, including a null nominal at the root, writes the runtime type in
		// parentheses and records its namespace for the header.
		if( objType!=nominalType )
		{	S.Namespaces.Add( objType.Namespace );
			string sObjType = objType.FullName;
			// Generic names lose a leading default namespace plus its dot; non-generic nested
			// types (with '+') keep the full name, other non-generic types use the short Name.
			if( objType.IsGenericType )
			{	sObjType = objType.NiceName();
				foreach( var ns in BA.DefaultNamespaces )
				{	if( sObjType.StartsWith(ns) )
					{	sObjType = sObjType[(ns.Length+1)..];
						break;
					}
				}
			}
			else
			if( !sObjType.Contains('+') ) sObjType = objType.Name;
			S.Write( "({0})", sObjType );
			return true;
		}
		return false;
	}
}
