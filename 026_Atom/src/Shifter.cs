/*
 * Serializes object graphs to and from a stream with one Shift call per field, and the Reading
 * flag decides whether each call reads into the ref argument or writes from it, so one Shift
 * method on an object serves both directions. IShiftable objects are written once and referred to
 * by number after that. Each new type is written once as a negative id followed by a token and a
 * version, and readers map tokens back to types registered from scanned assemblies. Reading must
 * call the same Shift methods in the same order as writing, because nothing in the stream names
 * the fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Atom
{
  [AttributeUsage( AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
  public sealed class ShiftableAttribute : Attribute
  {
    public ShiftableAttribute(string token, int version)
    {
      Token   = token;
      Version = version;
    }

    /// <summary>
    /// Written to the stream in place of the type's full name, and Register maps it back to the
    /// class, so a token must be unique across registered assemblies because Dictionary.Add throws
    /// on a duplicate key.
    /// </summary>
    public string  Token   { get; private set; }
    /// <summary>
    /// Written after the token; while the object's own Shift runs, Shifter.Version holds this
    /// number when writing and holds the number found in the stream when reading.
    /// </summary>
    public int     Version { get; private set; }
  }

  public sealed class ShifterException : Exception
  {
    public ShifterException(string kind, string fmt, params object[] objs)
      : base(string.Format(fmt,objs))
    {
      // The kind string, such as WrongVersion, is kept in Exception.Data under TestTag so callers
      // can tell failures apart without parsing the message.
      Data.Add("TestTag",kind);
    }
  }

  public sealed class Shifter : IDisposable
  {
    public bool Reading = false;
    /// <summary>
    /// Saves the caller's Version while a nested object's Shift runs, so each object sees its own
    /// type version and the outer value comes back afterwards.
    /// </summary>
    Stack<int> mVersions = new Stack<int>();

    /// <summary>
    /// Expected as the first int of every file; the reading constructor and IsShifterFile both
    /// compare against it.
    /// </summary>
    const int ShifterSignature = 825247827;
    /// <summary>
    /// Maps each type to its version; WriteTypeID fills it when writing and GetTypeFromID fills it
    /// when reading.
    /// </summary>
    private Dictionary<Type, int> mTypeVersion = new Dictionary<Type,int>();

    /// <summary>
    /// Version number from the file header when reading.
    /// </summary>
    public int FileVersion { get; set; }
    public int Version { get; set; }

    /// <summary>
    /// Header layout is the signature int, format version 1, the signature string, then the file
    /// version; the write branch emits exactly what the read branch checks.
    /// </summary>
    public Shifter(Stream stm, ShiftMode mode, string signature, int fileversion)
    {
      // always register ourselves:
      Register(Assembly.GetCallingAssembly());

      mStm = stm;
      Reading = mode == ShiftMode.Read;
      Version = 0;
      if (Reading)
      {
        Register(Assembly.GetCallingAssembly());
        int sign = stm.ReadInt();
        int fver = stm.ReadInt();
        if ( sign != ShifterSignature || fver != 1 )
          throw new ShifterException("NotShifterFile","Not a data file");
        string s = stm.ReadString();
        int fv = stm.ReadInt();
        if (s != signature)
          throw new ShifterException("WrongSignature","Expected file of type {0}, found {1}",signature,s);
        // Older files are accepted so that Shift methods can branch on FileVersion, and only newer
        // files are rejected; e.g. a reader built for version 3 opens versions 1 to 3.
        if ( fv > fileversion )
          throw new ShifterException("WrongVersion","Expected file of version {0}, found version {1}",fileversion,fv);
        FileVersion = fv;
        // Index 0 holds null because id 0 in the stream means a null reference, so the first real
        // object and the first type land at index 1.
        mIDObj = new List<IShiftable>();
        mIDObj.Add(null);
        mIDType = new List<Type>();
        mIDType.Add(null);
        mConstructors = new Dictionary<Type, ConstructorInfo>();
      }
      else
      {
        stm.Write(ShifterSignature).Write(1);
        stm.Write(signature).Write(fileversion);
        // Writing keeps maps from object and type to id, and reading keeps the inverse lists, so
        // each mode allocates only its own pair.
        mObjID = new Dictionary<IShiftable, int>();
        mTypeID = new Dictionary<Type, int>();
      }
    }

    /// <summary>
    /// Write mode creates or truncates the file, while read mode requires the file to exist.
    /// </summary>
    public Shifter(string file, ShiftMode mode, string signature, int fileversion)
      : this(File.Open(file, mode == ShiftMode.Write ? FileMode.Create : FileMode.Open), mode, signature, fileversion)
    {
      Register(Assembly.GetCallingAssembly());
    }
    
    /// <summary>
    /// Closes the current stream. After SetCompression that is the GZip wrapper, and closing it
    /// also closes the stream underneath.
    /// </summary>
    public void Dispose()
    {
      if(mStm!=null)
        mStm.Close();
    }

    /// <summary>
    /// Set on both shifters that Clone uses; nothing in Shifter itself reads it.
    /// </summary>
    public bool Cloning;

    private Dictionary<IShiftable, int> mObjID;
    private Dictionary<Type, int> mTypeID;
    private Dictionary<Type, ConstructorInfo> mConstructors;
    private List<IShiftable> mIDObj;
    private List<Type> mIDType;

    public Stream Stm { get { return mStm; } }

    public Shifter Shift( ref string v )
    {
      if ( Reading ) v = mStm.ReadString();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref byte v )
    {
      if ( Reading ) v = (byte) mStm.ReadByte();
      else           mStm.WriteByte(v);
      return this;
    }

    Stream mStm;
    private bool miCompressed = false;
    /// <summary>
    /// Wraps the stream in GZip only once. Everything shifted afterwards is compressed, while the
    /// header written by the constructor stays uncompressed, so reader and writer must call this at
    /// the same point in their call sequence.
    /// </summary>
    public void SetCompression()
    {
      if (miCompressed == false)
      {
        if (Reading == true)
        {
          mStm = new GZipStream(mStm, CompressionMode.Decompress);
        }
        else
        {
          mStm = new GZipStream(mStm, CompressionMode.Compress);
        }

        miCompressed = true;
      }
    }

    //
    // Primitive types:
    //
    public Shifter Shift(ref sbyte v)
    {
      if (Reading) v = (sbyte)mStm.ReadByte();
      else mStm.WriteByte((byte)v);
      return this;
    }

    public Shifter Shift( ref bool v )
    {
      if ( Reading ) v = mStm.ReadBool();
      else         mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref char v )
    {
      if ( Reading ) v = mStm.ReadChar();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref double v )
    {
      if ( Reading ) v = mStm.ReadDouble();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref float v )
    {
      if ( Reading ) v = mStm.ReadFloat();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref int v )
    {
      if ( Reading ) v = mStm.ReadInt();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref long v )
    {
      if ( Reading ) v = mStm.ReadLong();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref short v )
    {
      if ( Reading ) v = mStm.ReadShort();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref uint v )
    {
      if ( Reading ) v = mStm.ReadUInt();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref ulong v )
    {
      if ( Reading ) v = mStm.ReadULong();
      else           mStm.Write(v);
      return this;
    }

    public Shifter Shift( ref ushort v )
    {
      if ( Reading ) v = mStm.ReadUShort();
      else           mStm.Write(v);
      return this;
    }
       
    //
    // Arrays of primitives:
    //

    public Shifter Shift( ref byte[] array )
    {
      // The format is an int length followed by the raw bytes. The loop repeats because
      // Stream.Read may return fewer bytes than asked for, and it stops at end of stream, leaving
      // the remaining bytes zero.
      if ( Reading )
      {
        int len = mStm.ReadInt();
        array = new byte[len];
        int read = 0;
        while ( read < len )
        {
          int n = mStm.Read(array,read,len-read);
          if ( n <= 0 )
            break;
          read += n;
        }
      }
      else
      {
        if ( array == null )
          throw new ShifterException("CantBeNull","Input to this function cannot be null");
        int len = array.Length;
        mStm.Write(len);
        mStm.Write(array,0,array.Length);
      }
      return this;
    }

    /// <summary>
    /// Holds the assemblies already scanned, so repeated Register calls from constructors and Clone
    /// do nothing.
    /// </summary>
    private static HashSet<Assembly> sAssemblies = new HashSet<Assembly>();

    /// <summary>
    /// Maps each class that implements IShiftable to its ShiftableAttribute token, or to its full
    /// name when it has no attribute, in the static mTokenType table that GetTypeFromID reads.
    /// </summary>
    public static void Register(Assembly assy)
    {
      if (sAssemblies.Contains(assy))
        return;

      foreach ( Type t in assy.GetTypes() )
      {
        if ( t.GetInterface("IShiftable") == null )
        {
          continue;
        }

        Object[] o = t.GetCustomAttributes(typeof(ShiftableAttribute),false);
        if ( o.Length == 0 )
          o = t.GetCustomAttributes(typeof(ShiftableAttribute),true);

        if ( o.Length == 1 )
        {
          ShiftableAttribute sa = (ShiftableAttribute)o[0];
          mTokenType.Add(sa.Token,t);
        }
        else
          mTokenType.Add(t.FullName,t);
      }
      sAssemblies.Add(assy);
    }

    /// <summary>
    /// Reads the first int and restores the position, so the stream is left where it was; a stream
    /// that cannot seek throws because the peek could not be undone.
    /// </summary>
    public static bool IsShifterFile(Stream stm)
    {
      if ( stm.CanSeek )
      {
        long pos = stm.Position;
        int val = stm.ReadInt();
        stm.Position = pos;
        return val == ShifterSignature;
      }
      else
        throw new IOException("Cannot read shifter signature, as seeking is not possible");
    }

    /// <summary>
    /// Writes item into a memory stream and reads it back, building a new object graph through each
    /// object's own Shift method; objects shared within the graph stay shared in the copy because
    /// of the id table.
    /// </summary>
    public static IShiftable Clone(IShiftable item)
    {
      Register(Assembly.GetCallingAssembly());

      MemoryStream mstm = new MemoryStream();
      Shifter s = new Shifter(mstm,ShiftMode.Write,"Sign",1)
      { Cloning = true };
      s.Shift(ref item);
      mstm.Position = 0;
      s = new Shifter(mstm, ShiftMode.Read, "Sign", 1)
      { Cloning = true };
      s.Shift(ref item);
      return item;
    }
  
    //
    // Arrays of IShiftable-derived types
    //
    public Shifter Shift<T>(ICollection<T> collection) where T : IShiftable
    {
      IShiftable e = null;
      if ( Reading )
      {
        collection.Clear();
        int count = Stm.ReadInt();
        for ( int i = 0 ; i < count ; ++i )
        {
          e = null;
          Shift(ref e);
          collection.Add((T)e);
        }
      }
      else
      {
        int count = collection.Count;
        Stm.Write(count);
        // foreach doesn't work because T is not IShiftable so can't be passed by ref
        foreach ( T t in collection )
        {
          e = t;
          Shift(ref e);
        }
      }
      return this;
    }

    //
    // Generic arrays and IShiftables
    //

    public Shifter Shift<T>( ref List<T> list )
    {
      return this.Shift(ref list,(ShifterCB<Shifter,T>)null);
    }

    /// <summary>
    /// Each element goes through the callback if one is given, otherwise as a primitive when T has
    /// a PrimKind, otherwise as an IShiftable reference. Any other T throws before anything is read
    /// or written.
    /// </summary>
    public Shifter Shift<T>( ref List<T> list, ShifterCB<Shifter,T> shifterCB )
    {
      bool bShiftable = false;
      Type type = typeof(T);
      PrimKind pk = type.GetPrimKind();
      if ( shifterCB == null && pk == PrimKind.Unknown )
      {
        if ( type.GetInterface("IShiftable") == null )
          throw new ShifterException("UnknownType","Don't know how to shift List<{0}>",type.Name);
        bShiftable = true;
      }
      if ( Reading )
      {
        // A count of 0 leaves a null list as null, so writing null and reading it back gives null,
        // while an existing list is only emptied.
        if ( list != null )
          list.Clear();
        int i = Stm.ReadInt();
        if ( i > 0 )
        {
          if ( list == null )
            list = new List<T>();
          for ( int j = 0 ; j < i ; ++j )
          {
            if (bShiftable)
            {
              IShiftable o = null;
              Shift(ref o);
              list.Add((T)o);
            }
            else if ( shifterCB != null )
            {
              T o = default(T);
              shifterCB(this,ref o);
              list.Add(o);
            }
            else
              list.Add((T)Stm.ReadPrim(pk));
          }
        }
      }
      else
      {
        // A null list is written as count 0.
        int j = list == null ? 0 : list.Count;
        Stm.Write(j);
        for ( int k = 0 ; k < j ; ++k )
        {
          if (bShiftable)
          {
            IShiftable o = (IShiftable)list[k];
            Shift(ref o);
          }
          else if ( shifterCB != null )
          {
            T o = list[k];
            shifterCB(this,ref o);
          }
          else
            Stm.WritePrim(pk,list[k]);
        }
      }
      return this;
    }

    /// <summary>
    /// Registers a per-type serializer for ShiftRaw. When writing, it is called with the value and
    /// its result is ignored; when reading, it is called with null and its return value becomes the
    /// object.
    /// </summary>
    public static void RegisterCB(Type type, ShifterCB2 cb)
    {
      mCallbacks[type] = cb;
    }

    private static Dictionary<Type,ShifterCB2> mCallbacks = new Dictionary<Type,ShifterCB2>();

    public delegate void ShifterCB<Shifter,T>(Shifter s, ref T obj);
    public delegate object ShifterCB2(Shifter s, object obj);

    /// <summary>
    /// Keys and values must each be a primitive or an IShiftable. Both are checked before the
    /// stream is touched, so a bad type throws without consuming data, and each pair is stored key
    /// first, then value.
    /// </summary>
    public Shifter Shift<T,U>( ref Dictionary<T,U> dict )
    {
      bool bShiftable = false;
      bool bShiftable1 = false;
      bool bError = false;
      Type type0 = typeof(T);
      Type type1 = typeof(U);
      PrimKind pk0 = type0.GetPrimKind();
      PrimKind pk1 = type1.GetPrimKind();

      if ( pk0 == PrimKind.Unknown )
      {
        if ( type0.GetInterface("IShiftable") == null )
          bError = true; else
          bShiftable = true;
      }
      if ( pk1 == PrimKind.Unknown )
      {
        if ( type1.GetInterface("IShiftable") == null )
          bError = true; else
          bShiftable1 = true;
      }

      if ( bError )
        throw new ShifterException("UnknownDictType","Don't know how to shift Dictionary<{0},{1}>",type0.Name,type1.Name);

      IShiftable shiftable = null;
      if ( Reading )
      {
        if ( dict != null )
          dict.Clear();
        int i = Stm.ReadInt();
        if ( i > 0)
        {
          if ( dict == null )
            dict = new Dictionary<T,U>();
          for ( int j = 0 ; j < i ; ++j )
          {
            T t = default(T);
            U t1 = default(U);
            if ( bShiftable )
            {
              Shift(ref shiftable);
              t = (T)shiftable;
            }
            else
              t = (T)Stm.ReadPrim(pk0);
            if ( bShiftable1 )
            {
              Shift(ref shiftable);
              t1 = (U)shiftable;
            }
            else
              t1 = (U)Stm.ReadPrim(pk1);
            dict.Add(t,t1);
          }
        }
      }
      else
      {
        if ( dict == null )
          Stm.Write(0);
        else
        {
          int i = dict.Count;
          Stm.Write(i);
          foreach ( KeyValuePair<T,U> kvp in dict )
          {
            if ( bShiftable )
            {
              shiftable = (IShiftable)kvp.Key;
              Shift(ref shiftable);
            }
            else
              Stm.WritePrim(pk0,kvp.Key);

            if ( bShiftable1 )
            {
              shiftable = (IShiftable)kvp.Value;
              Shift(ref shiftable);
            }
            else
              Stm.WritePrim(pk1,kvp.Value);
          }
        }
      }
      return this;
    }

    /// <summary>
    /// Cache of names resolved by FindType, shared by all shifters.
    /// </summary>
    private static Dictionary<string,Type> sTypeNames = new Dictionary<string,Type>();

    /// <summary>
    /// Tries Type.GetType first and then every assembly loaded in the AppDomain; a name that
    /// resolves nowhere returns null and is not cached.
    /// </summary>
    private static Type FindType(string name)
    {
      Type t;
      if ( sTypeNames.TryGetValue(name,out t) )
        return t;
      t = Type.GetType(name);
      if ( t != null )
      {
        sTypeNames.Add(name,t);
        return t;
      }
      foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
      {
        t = a.GetType(name);
        if ( t != null )
        {
          sTypeNames.Add(name,t);
          return t;
        }
      }
      return null;
    }

    private static Dictionary<string,Type> mTokenType = new Dictionary<string,Type>();

    /// <summary>
    /// Negates the ids written by WriteTypeID to get indexes into mIDType; e.g. the first type
    /// written is -1, which becomes index 1 after the null at index 0. An index not known yet means
    /// the type's description follows inline: the token, then generic arguments for an open generic
    /// type, then the version.
    /// </summary>
    private Type GetTypeFromID(int id, bool iPickConstructor)
    {
      id = -id;
      Type typeerror = null;
      if ( id < mIDType.Count )
        typeerror  = mIDType[id];
      else
      {
        String token = null;
        int version = 0;
        Shift(ref token);

        if ( !mTokenType.TryGetValue(token,out typeerror) )
          typeerror = FindType(token);
        {
          if ( typeerror != null && typeerror.ContainsGenericParameters )
          {
            int count = Stm.ReadInt();
            Type[] args = new Type[count];
            for ( int j = 0 ; j < count ; ++j )
            {
              string s = null;
              Shift(ref s);
              args[j] = FindType(s);
            }
            typeerror = typeerror.MakeGenericType(args);
          }
          if ( typeerror == null )
            throw new ShifterException("UnknownToken","Token {0} found in stream, no corresponding type found",token);
        }

        Shift(ref version);

        mIDType.Add(typeerror);
        mTypeVersion.Add(typeerror,version);

        // Accepts only parameterless constructors, public or not, and caches them so
        // MakeObjectFromTypeID can invoke them; arrays skip this step because ShiftRaw builds them
        // with Array.CreateInstance.
        if ( iPickConstructor && !typeerror.IsArray )
        {
          ConstructorInfo ci = null;
          BindingFlags f = BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.Instance;
          foreach ( ConstructorInfo cc in typeerror.GetConstructors(f) )
            if ( cc.GetParameters().Length == 0 )
              { ci = cc; break; }
          if ( ci == null )
            throw new ShifterException("NoDefConstructor","IShiftable type {0} has no default constructor",
              typeerror.FullName);
          mConstructors.Add(typeerror,ci);
        }
      }
      return typeerror;
    }

    /// <summary>
    /// Only IShiftable, IList and IDictionary types may be instantiated from the stream, which
    /// limits the types a file can make the reader construct.
    /// </summary>
    private object MakeObjectFromTypeID(int id, out Type type)
    {
      type = GetTypeFromID(id,true);
      if ( !typeof(IShiftable).IsAssignableFrom(type)
        && !typeof(IList).IsAssignableFrom(type)
        && !typeof(IDictionary).IsAssignableFrom(type) )
        throw new ShifterException("UnexpectedType","Type {0} found in stream cannot be created here",type.FullName);
      var c = mConstructors[type];
      return c.Invoke(null);
    }

    /// <summary>
    /// The first use of a type writes a new negative id plus its description, and later uses write
    /// only the id; e.g. types A, B, A give -1 with A's token, then -2 with B's token, then -1
    /// alone.
    /// </summary>
    private void WriteTypeID(System.Type type)
    {
      int id;
      if (mTypeID.TryGetValue(type, out id))
      {
        Shift(ref id);
      }
      else
      {
        id = -(mTypeID.Count + 1);
        mTypeID.Add(type, id);
        Shift(ref id);
        Object[] attrs = type.GetCustomAttributes(typeof(ShiftableAttribute), false);
        bool bFound = false;
        if (attrs.Length == 1)
        {
          ShiftableAttribute sa = (ShiftableAttribute)attrs[0];
          mStm.Write(sa.Token);
          mStm.Write(sa.Version);
          mTypeVersion.Add(type, sa.Version);
          bFound = true;
        }
        // allow types without an attribute (eg. List<int>)
        if (!bFound)
        {
          // A generic type is written as its namespace plus its generic name, which carries the
          // arity suffix, then the argument count and each argument's full name, matching what
          // GetTypeFromID reads for a type with open generic parameters.
          if (type.IsGenericType)
          {
            mStm.Write(type.Namespace+"."+type.Name);
            Type[] gargs = type.GetGenericArguments();
            mStm.Write(gargs.Length);
            foreach ( Type t in gargs )
              mStm.Write(t.FullName);
          }
          else
            mStm.Write(type.FullName);
          // Types without an attribute always get version 0.
          mStm.Write(0);
          mTypeVersion.Add(type,0);
        }
      }
    }
    
    /// <summary>
    /// Writes a tag byte and then a payload for a value of any supported kind. On writing, the
    /// order of checks matters: a primitive wins over every other kind, and an IShiftable that is
    /// also a list is written as an object, not as a list.
    /// </summary>
    public Shifter ShiftRaw(ref object obj)
    {
      byte ptype = 0;
      // special cases
      // primitive
      // IShiftableBase
      // array
      // map
      // enum
      // IShiftableBase types

      if ( Reading )
      {
        Shift(ref ptype);
        // Tags are 255 for null, 254 for an IShiftable, 253 for a list, 252 for a dictionary, 251
        // for an enum, 250 for a registered callback, 249 for a string converter, and 0 to 11 for
        // a PrimKind value followed by the primitive.
        switch ( ptype )
        {
        case 255: // nothing to "read"
          obj    = null;
          break;
        case 254: // IShiftableBase
          {
            IShiftable shiftable = null;
            Shift(ref shiftable);
            obj    = shiftable;
          }
          break;
        case 253: // IList
          {
            // GetTypeFromID reads the type description if this id is new, so the later
            // MakeObjectFromTypeID call finds the id already known and reads nothing more.
            int id = Stm.ReadInt();
            Type type = GetTypeFromID(id,true);
            IList list = type.IsArray ? null : (IList)MakeObjectFromTypeID(id,out type);
            int count = Stm.ReadInt();
            // Arrays are created at their final size and filled by index, while other lists are
            // constructed empty and appended to.
            if ( list == null )
              list = Array.CreateInstance(type.GetElementType(),count);
            for ( int i = 0 ; i < count ; ++i )
            {
              object o = null;
              ShiftRaw(ref o);
              if ( type.IsArray ) list[i] = o;
              else list.Add(o);
            }
            obj    = list;
          }
          break;
        case 252: // IDictionary
          {
            Type type;
            IDictionary dict = (IDictionary)MakeObjectFromTypeID(Stm.ReadInt(),out type);
            int count = Stm.ReadInt();
            for ( int i = 0 ; i < count ; ++i )
            {
              object k = null, v = null;
              ShiftRaw(ref  k);
              ShiftRaw(ref  v);
              dict.Add(k,v);
            }
            obj    = dict;
          }
          break;
        case 251: // enum
          {
            Type type = GetTypeFromID(Stm.ReadInt(),false);
            // An enum is stored as its Int32 value, which the write side produces with
            // Convert.ToInt32.
            obj    = Enum.ToObject(type,Stm.ReadInt());
          }
          break;
        case 250: // Shifter.ShiftRaw callback serializer
          {
            Type type = GetTypeFromID(Stm.ReadInt(),false);
            var cb = mCallbacks[type];
            obj    = cb(this,null);
          }
          break;
        case 249: // Stringified serializer
          {
            Type type = GetTypeFromID(Stm.ReadInt(),false);
            if ( !Converter.StringConverterExists(type) )
              throw new ShifterException("UnexpectedType","Type {0} found in stream cannot be converted here",type.FullName);
            obj    = Converter.Convert(Stm.ReadString(),type);
          }
          break;
        default:
          if ( ptype >= 0 && ptype <= 11 )
          {
            // primitive
            obj    = Stm.ReadPrim((PrimKind)ptype);
          }
          else
            throw new ShifterException("DamagedFile","Invalid token {0} found in ShiftRaw",ptype);
          break;
        }
      }
      else
      {
        if ( obj == null )
        {
          // Null is written as the 255 tag alone, with no payload.
          mStm.WriteByte(255);
          return this;
        }
        Type type = obj.GetType();
        // IShiftable?
        PrimKind pk = type.GetPrimKind();
        if ( pk != PrimKind.Unknown )
        {
          mStm.WriteByte((byte)pk);
          mStm.WritePrim(pk,obj);
        }
        else if ( type.GetInterface("IShiftable") != null )
        {
          mStm.WriteByte(254);
          IShiftable shiftable = (IShiftable)obj;
          Shift(ref shiftable);        
        }
        else if ( obj is IList )
        {
          mStm.WriteByte(253);
          IList list = (IList)obj;
          WriteTypeID(type);
          int count = list.Count;
          mStm.Write(count);
          for ( int i = 0 ; i < count ; ++i )
          {
            object o = list[i];
            ShiftRaw(ref o);
          }
        }
        else if ( obj is IDictionary )
        {
          mStm.WriteByte(252);
          IDictionary dict = (IDictionary)obj;
          WriteTypeID(type);
          int count = dict.Count;
          mStm.Write(count);
          foreach ( object key in dict.Keys )
          {
            object k = key;
            object v = dict[key];
            ShiftRaw(ref k);
            ShiftRaw(ref v);
          }
        }
        else if ( type.IsEnum )
        {
          mStm.WriteByte(251);
          WriteTypeID(type);
          mStm.Write(Convert.ToInt32(obj));
        }
        else if ( mCallbacks.ContainsKey(type) )
        {
          mStm.WriteByte(250);
          WriteTypeID(type);
          ShifterCB2 cb = mCallbacks[type];
          cb(this,obj);
          // assume the callback shifts it out
        }
        else if ( Converter.StringConverterExists(type) )
        {
          mStm.WriteByte(249);
          WriteTypeID(type);
          mStm.Write(Converter.Convert<string>(obj));
        }
        else
          throw new ShifterException("UnknownType","Don't know how to shift {0}",type.Name);
      }
      return this;
    }

    /// <summary>
    /// Writes an object reference as 0 for null, as a positive id for an object already written, or
    /// for a new object as its negative type id followed by its own fields. Ids are never written
    /// for new objects; both sides number them by order of first appearance, so the writer's mObjID
    /// Count+1 matches the reader's mIDObj index.
    /// </summary>
    public Shifter Shift<T>( ref T obj ) where T : class, IShiftable
    {
      if ( Reading )
      {
        int id = Stm.ReadInt();
        if ( id == 0 )
        {
          obj    = default(T);
          return this;
        }
        else if ( id > 0 ) // saved item
        {
          obj    = (T)mIDObj[id];
          return this;
        }
        else // create the item
        {
          Type type;
          obj    = (T)MakeObjectFromTypeID(id,out type);
          // Added before obj.Shift runs, so references back to this object from inside its own
          // fields resolve to it.
          mIDObj.Add(obj);
          mVersions.Push(Version);
          // The version read with the type becomes Version while the object's fields are read.
          Version = mTypeVersion[type];
          obj.Shift(this);
          Version = mVersions.Pop();
          return this;
        }
      }
      else
      {
        int id = 0;
        if ( obj == null )
          Shift(ref id);
        else if ( mObjID.TryGetValue(obj, out id) )
        {
          Shift(ref id);
        }
        else 
        {
          id = mObjID.Count + 1;
          // Recorded before obj.Shift, so a cycle leading back to obj writes its id instead of
          // recursing.
          mObjID.Add(obj,id);
          Type type = obj.GetType();
          WriteTypeID(type);
          mVersions.Push(Version);
          Version = mTypeVersion[type];
          obj.Shift(this);
          Version = mVersions.Pop();
        }
        return this;
      }
    }
  }
}
