/*
 * Converts a value to a requested type and builds small dynamic methods in IL to support that.
 * Convert first returns the value unchanged when it already fits, then tries a fixed IConvertible
 * table, and otherwise picks a converter delegate once per (source type, target type) pair and
 * keeps it in a shared concurrent cache, so later calls for that pair skip the search. One of
 * those converters is a dynamic method made by ILWriter that calls a type's ToCurl method.
 * ILWriter wraps a DynamicMethod's IL generator behind chained emit calls, and can also keep a
 * readable listing by tracking a symbolic copy of the evaluation stack. Locals must be declared
 * before they are loaded or stored, and Return, Finish and then Compile end the sequence.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using static System.FormattableString;
namespace Dradetor;

public static class Converter
{
    /// <summary>
    /// Convert objects to a target type, either idenity or Convert.ChangeType or via TypeConverters
    /// </summary>
    public static object Convert( object value, Type targetType )
    {
        // A null value returns null whatever the target, and it is never cached.
        if( value == null ) return null;
        var stype = value.GetType();
        if( stype == targetType || targetType.IsAssignableFrom( stype ) )
            return value;

        var tcode = Type.GetTypeCode( targetType );
        // Standard conversions are tried before the cache, on every call, for any non-enum target
        // whose TypeCode lies from Boolean to String and whose source implements IConvertible,
        // except DateTime to string, which takes the sortable form below.
        // Enums are excluded because their TypeCode is that of the underlying integer.
        if( !targetType.IsEnum && tcode >= TypeCode.Boolean && tcode <= TypeCode.String && value is IConvertible
            && !( value is DateTime && tcode == TypeCode.String ) )
        {
            try
            {
                // The table starts at Boolean, so the index is the TypeCode minus 3. For example,
                // an Int32 target has code 9, which gives index 6 and ToInt32. A failing
                // conversion is swallowed here, and the value then goes on to the cached and
                // searched converters below.
                var cf = Std[ tcode - TypeCode.Boolean ];
                if( cf != null ) return cf( (IConvertible)value );
            }
            catch { }
        }

        var key = (stype, targetType); 
        // The cached delegate receives the target type, but most of the delegates stored below
        // ignore it.
        if( sConvFuncs.TryGetValue( key, out var f ) )
            return f( value, targetType );

        if( targetType == typeof( string ) )
        {
            // This is computed before the DateTime test, so DateTime takes the sortable form
            // whether or not it carries the attribute.
            bool isP = stype.HasAttribute<AuPrimitiveAttribute>( true );
            if( stype == typeof( DateTime ) )
            {
                f = sConvFuncs[ key ] = ( a, b ) => ((DateTime)a).ToString( "s" );
                return f( value, targetType );
            }
            else if( isP )
            {
                // Types marked primitive are written through their own ToCurl method, called by a
                // dynamic method that is compiled once per type.
                f = sConvFuncs[ key ] = WriteToCurlWrap( stype );
                return f( value, targetType );
            }
            else if( TypeDescriptor.GetConverter( stype ) is { } tc )
            {
                // A converter that throws falls back to the value's ToString inside ConvertBack.
                f = sConvFuncs[ key ] = ( new TypeConverterWrap( tc ) ).ConvertBack;
                return f( value, targetType );
            }
            else
                return (sConvFuncs[ key ] = Stringer)( value, targetType );
        }

        if( stype == targetType || targetType.IsAssignableFrom( stype ) )
            return (sConvFuncs[ key ] = Identity)( value, targetType );

        // This covers primitive pairs that are not handled by the Std table, and uses
        // Convert.ChangeType with the current culture.
        if( stype.IsPrimitive && targetType.IsPrimitive )
            return (sConvFuncs[ key ] = UseConverter)( value, targetType );

        if( stype == typeof( string ) )
        {
            // From String, does TargetType have a constructor with string parameter
            ConstructorInfo c = targetType.GetConstructor( [ typeof( string ) ] );
            // A string constructor is used only when the target carries AuPrimitiveAttribute.
            // Otherwise the TypeDescriptor path below handles it.
            if( c != null && targetType.HasAttribute<AuPrimitiveAttribute>( true ) )
                return (sConvFuncs[ key ] = ( new ConstructorWrap( c ) ).Convert)( value, targetType );

            // see if there's a registered converter for this type
            TypeConverter conv = TypeDescriptor.GetConverter( targetType );
            if( conv != null )
            {
                // if Nullable type has a Primitive constructor
                if( conv is NullableConverter nc && nc.UnderlyingType.HasAttribute<AuPrimitiveAttribute>( true ) )
                {
                    c = nc.UnderlyingType.GetConstructor( [ typeof( string ) ] );
                    if( c != null )
                        return (sConvFuncs[ key ] = ( new ConstructorWrap( c ) ).Convert)( value, nc.UnderlyingType );
                }

                var cwrap = new TypeConverterWrap( conv );
                // The wrapper is cached before the first attempt. A later call with the same pair
                // therefore goes straight to it from the cache lookup above, and this catch does
                // not apply to that call.
                sConvFuncs[ key ] = cwrap.Convert;
                try
                {
                    return cwrap.Convert( value, targetType );
                }
                catch( Exception )
                {
                    Except.Incomplete( "Missing: {0}.{0}(string)", targetType.Name );
                }
            }
        }

        Except.Incomplete( "TypeConvertor {0} to {1}", stype, targetType );
        return null;
    }

    /// <summary>
    /// Builds the equivalent of (obj, type) =&gt; ((T)obj).ToCurl(). For a value type, the unboxed
    /// copy is stored in a local, and its address is passed as the instance because Call on a
    /// struct method needs a managed pointer.
    /// </summary>
    private static Func<object,Type,object> WriteToCurlWrap( Type type )
    {
        var curl = type.GetMethod( "ToCurl", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
        if( curl == null )
            throw new CodingError( 17, type.FullName );

        var obj = typeof( object );
        var typ = typeof( Type );
        var il = new ILWriter( obj, [obj, typ], [ "obj", "type" ], iMakeTxt:true );
        if( type.IsValueType )
            il.Declare( "var", type );
        il.Load( "obj" ).Cast( type );
        if( type.IsValueType )
            il.Store( "var" ).LoadAddr("var");
        il.Call( curl ).Return().Finish();
        return (Func<object,Type,object>)il.Compile( typeof( Func<object,Type,object> ) );
    }

    /// <summary>
    /// For a non-nullable value type T, a null result makes the unboxing cast throw, which
    /// TryConvert turns into false.
    /// </summary>
    public static T Convert<T>( object value ) => (T)Convert( value, typeof( T ) );
    /// <summary>
    /// Returns false only when Convert or the cast throws. A null from Convert for a reference type
    /// T counts as success.
    /// </summary>
    public static bool TryConvert<T>( object value, out T result )
    {
        try
        {
            result = Convert<T>( value );
            return true;
        }
        catch( Exception )
        {
            result = default;
            return false;
        }
    }

    class TypeConverterWrap
    {
        private TypeConverter mConv;

        internal TypeConverterWrap( TypeConverter conv ) => mConv = conv;

        internal object Convert( object v, Type t )
        {
            // The value must be a string, and it is parsed with the invariant culture. The type
            // argument is not used.
            return mConv.ConvertFromString( null, BA.InvariantCulture, (string)v );
        }
        internal object ConvertBack( object v, Type t )
        {
            try
            {
                return mConv.ConvertToString( v );
            } catch( Exception )
            {
                return v.ToString();
            }
        }
    }

    class ConstructorWrap
    {
        ConstructorInfo mCons;

        public ConstructorWrap( ConstructorInfo cons ) => mCons = cons;

        /// <summary>
        /// Invokes the one-string constructor with the value itself as its only argument.
        /// </summary>
        internal object Convert( object v, Type t ) => mCons.Invoke( [ v ] );
    }

    private static object Stringer( object value, Type target ) => value.ToString();
    private static object Identity( object value, Type target ) => value;
    private static object UseConverter( object value, Type target ) => System.Convert.ChangeType( value, target );

    /// <summary>
    /// Std Primitives to their converters via IConvertible
    /// </summary>
    private static Func<IConvertible, object>[] Std =
    [
        // Boolean = 3,  Char = 4,  SByte = 5, Byte = 6, Int16 = 7,  UInt16 = 8, Int32 = 9, UInt32 = 10, Int64 = 11, UInt64 = 12, Single = 13, Double = 14, Decimal = 15, DateTime = 16, (17 unused), String = 18
        x=>x.ToBoolean(BA.InvariantCulture), x=>x.ToChar(BA.InvariantCulture), x=>x.ToSByte(BA.InvariantCulture), x=>x.ToByte(BA.InvariantCulture), x=>x.ToInt16(BA.InvariantCulture), x=>x.ToUInt16(BA.InvariantCulture), x=>x.ToInt32(BA.InvariantCulture), x=>x.ToUInt32(BA.InvariantCulture), 
            x=>x.ToInt64(BA.InvariantCulture), x=>x.ToUInt64(BA.InvariantCulture), x=>x.ToSingle(BA.InvariantCulture), x=>x.ToDouble(BA.InvariantCulture), x=>x.ToDecimal(BA.InvariantCulture), x=>x.ToDateTime(BA.InvariantCulture), null, x=>x.ToString(BA.InvariantCulture)
    ];

    /// <summary>
    /// Shared by all threads, and holds one delegate per (source, target) pair. Concurrent writes
    /// to the same key simply replace each other.
    /// </summary>
    static IDictionary<(Type,Type),Func<object,Type,object>> sConvFuncs = 
        new ConcurrentDictionary<(Type,Type),Func<object,Type,object>>();
};

public class ILWriter
{
    /// <summary>
    /// Argument names are matched by position against argTypes, and only the first four can be
    /// loaded by value. Under BA.Testing the method counter is not advanced, and the text listing
    /// is always made.
    /// </summary>
    public ILWriter( Type returnType, Type[] argTypes, string[] argNames, bool iMakeTxt = false )
    {
        if( !BA.Testing )
        {
            sMethodCount++;
        } else {
            iMakeTxt = true;        // always dump IL code for unit tests
        }
        // The final true asks the runtime to skip visibility checks, which lets the emitted code
        // call non-public members such as a private ToCurl.
        mDynMethod = new DynamicMethod( "IL"+sMethodCount, returnType, argTypes, true );
        mArgs = argNames;
        mTxt = iMakeTxt;
        G = mDynMethod.GetILGenerator();
        if( mTxt )
        {
            ATxt( "{0} IL{1} (", XLator.NiceName( returnType ), sMethodCount );
            for( int i = 0; i < argTypes.Length; i++ )
            {
                if( i>0 ) ATxt( ", " );
                ATxt( "{0} {1}", XLator.NiceName( argTypes[i] ), argNames[i] );
            }
            // The doubled brace is an escape for AppendFormat and writes a single opening brace.
            ATxt( ") {{" );
            mIndent = true;
        }
    }

    /// <summary>
    /// A symbolic copy of the evaluation stack, used only to annotate the listing. It has no effect
    /// on the emitted IL.
    /// </summary>
    List<string> mStack = new List<string>();
    static int sMethodCount;
    bool mTxt;
    bool mIndent;
    StringBuilder S = new StringBuilder();
    int mnTmp;

    /// <summary>
    /// Each line starts on a new line. The first '|' found within 30 characters is padded out to
    /// column 30; for example, in "Load [obj] |  obj" the '|' sits at index 11, so 19 spaces are
    /// inserted before it.
    /// </summary>
    void Txt( string fmt, params object[] args )
    {
        if( !mTxt ) return;

        S.AppendLine();
        if( mIndent ) S.Append( "   " );
        var s = string.Format( fmt, args );
        int pos = s.IndexOf('|');
        if( pos > -1 && pos < 30 )
            s = s.Replace( "|", new string(' ',30-pos)+"|" );
        S.Append( s );
    }

    void ATxt( string fmt, params object[] args )
    {
        if( !mTxt ) return;
        S.AppendFormat( fmt, args );
    }

    public string AsmText => S.ToString();
    /// <summary>
    /// Box a value of the given type
    /// </summary>
    public void Box( Type type )
    {
        // Reference types need no boxing, so nothing is emitted for them, although the listing
        // still records a Box line.
        if( type.IsValueType )
            G.Emit( OpCodes.Box, type );
        if( mTxt ) Txt( "Box {0}", XLator.NiceName( type ) );
    }
    public void Brnull( string name )
    {
        // This is the short branch form, so the label must lie within a signed byte's distance of
        // this branch. The jump is taken when the top of the stack is null, zero or false.
        G.Emit( OpCodes.Brfalse_S, GetLabel( name ) );
        if( mTxt )
        {
            TPop();
            Txt( "Brfalse {0} {1}", name, TStack );
        }
    }
    /// <summary>
    /// Emits only the conversion opcode and leaves the listing unchanged. Any name other than I4,
    /// U4, I8 or U8 throws.
    /// </summary>
    public void Convert( string target )
    {
        switch( target )
        {
            case "I4": G.Emit( OpCodes.Conv_I4 ); break;
            case "U4": G.Emit( OpCodes.Conv_U4 ); break;
            case "I8": G.Emit( OpCodes.Conv_I8 ); break;
            case "U8": G.Emit( OpCodes.Conv_U8 ); break;
            default: throw new NotImplementedException();
        }
    }
    /// <summary>
    /// Cast an array element or return type to the given type
    /// </summary>
    public ILWriter Cast( Type t )
    {
        TPush( "(" + XLator.NiceName(t) + ")" + TPop() );
        if( t.IsValueType )
        {
            // Value types are unboxed into a copy of the value, and reference types get a checked
            // cast that throws on a mismatch.
            G.Emit( OpCodes.Unbox_Any, t );
            if( mTxt ) Txt( "Unbox {0} {1}", XLator.NiceName( t ), TStack );
        }
        else
        {
            G.Emit( OpCodes.Castclass, t );
            if( mTxt ) Txt( "Cast {0} {1}", XLator.NiceName( t ), TStack );
        }
        return this;
    }
    public Delegate Compile( Type t ) => mDynMethod.CreateDelegate( t );
    public ILWriter Call( MethodInfo mi )
    {
        // Struct methods and static methods take a direct call. Other instance methods use
        // callvirt, which also checks the instance for null.
        G.Emit( (mi.IsStatic || mi.DeclaringType.IsValueType) ? OpCodes.Call : OpCodes.Callvirt, mi );
        if( mTxt )
        {
            // In the listing, each parameter and the instance are popped, and a non-void result is
            // pushed as a fresh vN name.
            for( int i = 0; i < mi.GetParameters().Length; i++ ) TPop();
            if( !mi.IsStatic ) TPop();
            if( mi.ReturnType.FullName != "System.Void" ) TPush( $"v{++mnTmp}" );
            Txt( "Call {0}.{1} {2}", mi.DeclaringType == null ? "_internal_" : mi.DeclaringType.Name, mi.Name, TStack );
        }
        return this;
    }

    public ILWriter Call( Type type, string name, params Type[] args )
    {
        MethodInfo mi = FindMethod( type, name, args );
        if( mi == null )
            Except.Incomplete( "Method {0}.{1} not found", type.Name, name );
        return Call( mi );
    }
    public ILWriter Declare( string name, Type t )
    {
        // Adding the same name twice throws from the dictionary.
        mLocals.Add( name, G.DeclareLocal( t ) );
        if( mTxt )
        {
            mIndent = false;
            Txt( "var {0}:{1}", name, XLator.NiceName( t ) );
            mIndent = true;
        }
        return this;
    }
    public ILWriter Dup()
    {
        G.Emit( OpCodes.Dup );
        if( mTxt )
        {
            string v = TPop();
            TPush( v ); TPush( v );
            Txt( "Dup {0}", TStack );
        }
        return this;
    }
    public void Finish()
    {
        mIndent =false;
        Txt( "}}" );
    }
    /// <summary>
    /// Recursively search base class types
    /// </summary>
    public static MethodInfo FindMethod( Type type, string name, params Type[] args )
    {
        MethodInfo mi;
        // Searches the given type first, then each base type, but stops before searching
        // System.Object. The argument types must match exactly, and null is returned when nothing
        // is found.
        do
        {
            mi = type.GetMethod( name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, args, null );
            if( mi != null )
                break;
            type = type.BaseType;
        } while( type != typeof( object ) && type != null );
        return mi;
    }

    public ILWriter Is( Type t )
    {
        G.Emit( OpCodes.Isinst, t );
        return this;
    }
    /// <summary>
    /// A label is created on first mention, so a branch can name a label that is marked later.
    /// </summary>
    private Label GetLabel( string name )
    {
        if( !mLabels.TryGetValue( name, out Label label ) )
            mLabels[ name ] = label = G.DefineLabel();
        return label;
    }

    public ILWriter Load( string name )
    {
        // A local with the same name hides an argument.
        if( mLocals.TryGetValue( name, out LocalBuilder lb ) )
        {
            G.Emit( OpCodes.Ldloc, lb );
        }
        else
        {
            int i = mArgs.IndexOf( name );
            if( i == -1 )
                throw new ArgumentException( "Unknown variable {0}", name );
            // Only indices 0 to 3 have entries in sLoadArg.
            if( i > 3 ) throw new NotImplementedException( "Only 4 local args supported" );
            G.Emit( sLoadArg[ i ] );
        }
        if( mTxt )
        {
            TPush( name );
            Txt( "Load [{0}] {1}", name, TStack );
        }

        return this;
    }
    public void LoadAddr( string name )
    {
        if( mLocals.TryGetValue( name, out LocalBuilder lb ) )
        {
            G.Emit( OpCodes.Ldloca_S, lb );
        }
        else
        {
            int i = mArgs.IndexOf( name );
            if( i == -1 )
                throw new ArgumentException( "Unknown variable {0}", name );
            // Arguments are addressed by a byte index here, so this path is not bounded to four
            // arguments the way Load is.
            G.Emit( OpCodes.Ldarga_S, (byte)i );
        }
        if( mTxt )
        {
            TPush( name );
            Txt( "LoadA [{0}] {1}", name, TStack );
        }
    }
    static OpCode[] sLoadArg = [ OpCodes.Ldarg_0, OpCodes.Ldarg_1, OpCodes.Ldarg_2, OpCodes.Ldarg_3 ];
    static OpCode[] sLoadInts = [ OpCodes.Ldc_I4_M1, OpCodes.Ldc_I4_0, OpCodes.Ldc_I4_1, OpCodes.Ldc_I4_2, OpCodes.Ldc_I4_3, OpCodes.Ldc_I4_4, OpCodes.Ldc_I4_5, 
        OpCodes.Ldc_I4_6, OpCodes.Ldc_I4_7, OpCodes.Ldc_I4_8 ];
    public ILWriter Load( int val )
    {
        // Values from -1 to 8 use the one-byte constant opcodes, which are indexed by val + 1; for
        // example, 5 maps to Ldc_I4_5. Other values use Ldc_I4 with a four-byte operand.
        if( val >= -1 && val <= 8 )
            G.Emit( sLoadInts[ val + 1 ] );
        else
            G.Emit( OpCodes.Ldc_I4, val );
        if( mTxt )
        {
            TPush( val );
            Txt( "Load {0} {1}", val, TStack );
        }
        return this;
    }

    public ILWriter LoadField( string name, FieldInfo fi )
    {
        Load( name );
        return LoadField( fi );
    }

    public ILWriter LoadField( FieldInfo fi )
    {
        G.Emit( OpCodes.Ldfld, fi );
        if( mTxt )
        {
            TPush( TPop() + "." + fi.Name );
            Txt( "Ldfld {0} {1}", fi.Name, TStack );
        }
        return this;
    }

    private void TPush( object val )
    {
        mStack.Add( val.ToString() );
    }
    private string TPop()
    {
        // Popping an empty symbolic stack yields an empty string rather than throwing, so the
        // listing stays usable even when it is unbalanced.
        if( mStack.Count <= 0 ) return "";
        return mStack.RemoveLast();
    }
    private string TStack
    {
        get
        {
            // The leading '|' is the column marker that Txt aligns.
            string s = "|";
            for( int i = 0; i < mStack.Count; i++ )
                s += "  " + mStack[i];
            return s;
        }
    }

    public ILWriter LoadLen()
    {
        G.Emit( OpCodes.Ldlen );
        // Ldlen pushes a native unsigned length, and Conv_I4 narrows it to int32.
        G.Emit( OpCodes.Conv_I4 );
        if( mTxt )
        {
            TPush( TPop() + ".Len" );
            Txt( "Ldlen {0}", TStack );
        }
        return this;
    }

    private void TxtBinaryOp( string op, string opcode )
    {
        string s1 = TPop();
        // The right operand is on top, so it is popped first and the left-to-right order is
        // restored in the listing.
        string s0 = TPop();
        TPush( s0 + op + s1 );
        Txt( "{0} {1}", opcode, TStack );
    }

    public void Mul()
    {
        G.Emit( OpCodes.Mul );
        if( mTxt ) TxtBinaryOp( "*", "Mul" );
    }
    public void Add()
    {
        G.Emit( OpCodes.Add );
        if( mTxt ) TxtBinaryOp( "+", "Add" );
    }

    public void MarkLabel( string name )
    {
        G.MarkLabel( GetLabel( name ) );
        if( mTxt )
        {
            mIndent = false;
            Txt( "{0}:", name );
            mIndent = true;
        }
    }
    public ILWriter New( Type type, ConstructorInfo ci )
    {
        // Value types run their constructor through Call, while reference types are allocated with
        // Newobj.
        G.Emit( type.IsValueType ? OpCodes.Call : OpCodes.Newobj, ci );
        if( mTxt )
        {
            for( int i = 0; i < ci.GetParameters().Length; i++ ) TPop();
            TPush( $"v{++mnTmp}" );
            Txt( "new {0} {1}", XLator.NiceName( type ), TStack );
        }
        return this;
    }
    public ILWriter New( Type type, params Type[] args )
    {
        // A one-dimensional array uses Newarr, which expects the length already on the stack. That
        // length is popped from the listing and replaced by an aN name.
        if( type.IsArray && type.GetArrayRank() == 1 )  // use IL newarr table if possible
        {
            if( mTxt )
            {
                TPop();
                TPush( $"a{++mnTmp}" );
                Txt( "Newarr {0}[] {1}", XLator.NiceName( type.GetElementType() ), TStack );
            }
            G.Emit( OpCodes.Newarr, type.GetElementType() );
            return this;
        }
        ConstructorInfo ci = type.GetConstructor( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null );
        if( ci == null )
            throw new Exception( $"Constructor not found on type {type.FullName}" );

        return New( type, ci );
    }

    public void Pop()
    {
        G.Emit( OpCodes.Pop );
        if( mTxt )
        {
            TPop();
            Txt( "pop {0}", TStack );
        }
    }
    /// <summary>
    /// Return instance variable
    /// </summary>
    public ILWriter Return( string var = null )
    {
        // When a local is named it is loaded first. When none is named, the listing assumes the
        // value to return is already on the stack and pops it.
        if( var != null )
            G.Emit( OpCodes.Ldloc, mLocals[ var ] );
        if( mTxt )
        {
            if( var == null ) TPop();
            Txt( "Ret {0} {1}", var, TStack );
        }
        G.Emit( OpCodes.Ret );
        return this;
    }
    /// <summary>
    /// Load an array element. On entry the stack must contain the array and index.
    /// elemtype can be a built in primitive type, but if it's a struct it must be the exact type
    /// </summary>
    public void Ldelem( Type elemtype )
    {
        // Byte arrays use the unsigned byte opcode. Every other element type, matched by its
        // simple name, uses the general typed form.
        if( elemtype.Name == "Byte" )
            G.Emit( OpCodes.Ldelem_U1 );
        else
            G.Emit( OpCodes.Ldelem, elemtype );
        if( mTxt )
        {
            TPop(); TPop();
            TPush( $"v{++mnTmp}" );
            Txt( "Ldelem {0}", TStack );
        }
    }
    /// <summary>
    /// Store an element into an array. On entry the stack must contain the array, index and new value
    /// elemtype can be a built in primitive type, but if it's a struct it must be the exact type
    /// </summary>
    public void Stelem( Type elemtype )
    {
        if( elemtype.Name == "Byte" )
            G.Emit( OpCodes.Stelem_I1 );
        else
            G.Emit( OpCodes.Stelem, elemtype );
        if( mTxt )
        {
            TPop(); TPop(); TPop();
            Txt( "Stelem {0}", TStack );
        }
    }
    public ILWriter Store( string var )
    {
        // The name must already be declared, or the dictionary lookup throws.
        G.Emit( OpCodes.Stloc, mLocals[ var ] );
        if( mTxt )
        {
            TPop();
            Txt( "Stloc [{0}] {1}", var, TStack );
        }

        return this;
    }

    public void StoreField( FieldInfo fi )
    {
        G.Emit( OpCodes.Stfld, fi );
        if( mTxt )
        {
            // Stfld consumes the object and the value, so two entries are popped from the listing.
            TPop(); TPop();
            Txt( "Stfld {0} {1}", fi.Name, TStack );
        }
    }

    public ILWriter UnboxAny( Type type )
    {
        // Unlike Cast, this always emits Unbox_Any, even for reference types.
        G.Emit( OpCodes.Unbox_Any, type );
        if( mTxt )
        {
            TPush( "({0}){1}".Fmt( XLator.NiceName( type ), TPop() ) );
            Txt( "Unbox.Any {0} {1}", XLator.NiceName( type ), TStack );
        }
        return this;
    }
    string[] mArgs;

    DynamicMethod mDynMethod;
    ILGenerator G;
    Dictionary<string,LocalBuilder> mLocals = new();
    Dictionary<string,Label> mLabels = new();
}
