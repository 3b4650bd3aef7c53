/*
 * AuType keeps reflection-built metadata for .NET types in a registry keyed by System.Type,
 * covering field lists, a structural kind, a constructor choice, generated byte-stream readers and
 * writers, and clone delegates. The static constructor first registers the metadata classes
 * themselves, tags their fields, reorders a few, and runs ComputeClosure to pull in every
 * referenced type, subclass and base type. LoadDefault then reads the metadata file once under a
 * lock. Each loaded instance re-registers itself through PostLoader, and afterwards base links are
 * reset and table PostLoad hooks run. The name and profile indexes are built lazily on their first
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Dradetor {

public class AuType 
{
    #region General Metadata Management

    // Load all of the Dradetor metadata.
    static bool siLoaded;
    /// <summary>
    /// Only LoadDefault takes this lock. siLoaded is set before the file is read, so any later call
    /// returns at once even if this one throws.
    /// </summary>
    static object sSchemaLock = new object();
    public static void LoadDefault()
    {
        lock (sSchemaLock) {
        if (siLoaded) return;
        siLoaded = true;
        // AuCurl.Load returning null is the only failure checked here; it is routed to PX.Fatal.
        using (var strm = PX.OpenRead("wad:core/metadata.curl")) {
            if (AuCurl.Load(strm) == null)
                PX.Fatal("Unable to load Dradetor metadata.");
        }
        // Loading replaces entries in sLive, so every type's cached Base is cleared to be resolved
        // again against the complete registry. Tables then get their PostLoad call.
        foreach (var atbl in sLive.Values) {
            atbl.mBaseChecked = false;
            if (atbl.Table != null) atbl.Table.PostLoad();
        }
        }
    }

    /// <summary>
    /// Discards any existing registration, builds a fresh one from reflection and tags every field
    /// Std, so tags loaded from metadata are not kept.
    /// </summary>
    public static AuType MakeForTest(Type t)
    {
        sLive.Remove(t);
        var ty = new AuType(t);
        sLive[t] = ty;
        ty.Fields.ForEach(a => a.Tag = EFieldTag.Std);
        return ty;
    }

    // For metadata to reference itself, we need the AuType and AuField/AuSchema types to be in place when
    // that metadata is loaded. First the classes are created so we know what fields they have, then we load
    // their metadata which cross-reference each other, then we're done.
    static Dictionary<Type, AuType> sLive = new();

    /// <summary>
    /// On a miss the new AuType registers itself in sLive, because live defaults to true, so a
    /// second Get returns the same instance.
    /// </summary>
    public static AuType Get(Type type)
    {
        AuType atbl;
        if (!sLive.TryGetValue(type, out atbl))  return new AuType(type);
        return atbl;
    }

    /// <summary>
    /// Linear scan returning the first live type whose table has this profile. It does not use the
    /// cached index that TryGet(P) builds.
    /// </summary>
    public static AuType Get(P p) { return sLive.Values.FirstOrDefault(x => x.Table?.Profile == p); }

    // Get the type for a system type, or null if it doesn't exist.
    public static AuType TryGet(Type type)
    {
        AuType atbl;
        if (sLive.TryGetValue(type, out atbl)) return atbl;
        return null;
    }

    // Get the type by its text name.
    static Dictionary<string, AuType> sByName;
    /// <summary>
    /// The name index is built on first use and never rebuilt, so types registered after that first
    /// call cannot be found by name. The lookup prefixes "Dradetor.", so callers pass the name
    /// without the namespace.
    /// </summary>
    public static AuType TryGet(string name)
    {
        AuType atbl;
        if (sByName == null) {
            sByName = new Dictionary<string, AuType>();
            // Name is the type's full name, which is why the lookup adds the namespace prefix. A
            // later type with the same name replaces an earlier one.
            foreach (var kv in sLive)  sByName[kv.Value.Name] = kv.Value;
        }
        if (!sByName.TryGetValue("Dradetor." + name, out atbl))  return null;
        return atbl;
    }

    static Dictionary<P, AuType> sByProfle;
    public static AuType TryGet(P profile)
    {
        AuType atbl;
        // Like the name index, this is built once. Types without a Table are skipped, and a later
        // table with the same Profile overwrites an earlier one.
        if (sByProfle == null) {
            sByProfle = new Dictionary<P, AuType>();
            foreach (var kv in sLive) {
                if (kv.Value.Table != null)  sByProfle[kv.Value.Table.Profile] = kv.Value;
            }
        }
        if (!sByProfle.TryGetValue(profile, out atbl))  return null;
        return atbl;
    }

    #endregion
    #region Tag constructor

    /// <summary>
    /// The shared argument and signature for constructors taking EAuConsTag, reused by every
    /// instance.
    /// </summary>
    static object[] sConsTagObject = { EAuConsTag.Tag };
    static Type[] sConsTagType = { typeof(EAuConsTag) };

    // Allocate an object of this type, using the protected constructor if one exists.
    public object New()
    {
        // A tag constructor is invoked with EAuConsTag.Tag and a declared parameterless one with
        // no arguments. With neither, Activator.CreateInstance is tried, and it can also create
        // value types that declare no constructor.
        var con = Constructor;
        if (con == null) {
            try {
                return Activator.CreateInstance(Type);
            } catch (Exception) {
                // Construction failure is reported through Except.Incomplete, and null is returned
                // to the caller.
                Except.Incomplete("No default constructor for {0}", Type.Name);
                return null;
            }
        } else if (con.GetParameters().Length == 0) {
            return con.Invoke(null);
        } else {
            return con.Invoke(sConsTagObject);
        }
    }

    ConstructorInfo mConstructor;
    bool miConstructorLoaded;
    ConstructorInfo Constructor {
        get {
            // The flag caches a null result too, so reflection runs once per AuType. The
            // EAuConsTag signature is searched first, then the parameterless one, declared on this
            // type only.
            if (!miConstructorLoaded) {
                miConstructorLoaded = true;
                mConstructor = mType.GetConstructor( BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly | BindingFlags.Instance, null, sConsTagType, null);
                if (mConstructor == null) {
                    mConstructor = mType.GetConstructor( BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly | BindingFlags.Instance, null, Type.EmptyTypes, null);
                }
            }
            return mConstructor;
        }
    }

    #endregion
    #region ByteStm streaming helpers

    // Do a two-way conversion for this type.
    public void ToBytes(Object obj, ByteStm stm)
    {
        // The delegate is assembled on the first call and reused afterwards; FromBytes does the
        // same.
        if (mToBytesFunc == null) mToBytesFunc = AssembleToBytesFunc();
        mToBytesFunc(obj, stm);
    }

    public object FromBytes(ByteStm bstm)
    {
        if (mFromBytesFunc == null) mFromBytesFunc = AssembleFromBytesFunc();
        return mFromBytesFunc(bstm);
    }

    // The generated streaming delegates, built on first use.
    Action<object, ByteStm> mToBytesFunc;
    Func<ByteStm, object> mFromBytesFunc;

    /// <summary>
    /// Picks ByteStm.Read plus a type name. For example, a string gives ReadString. Enums with an
    /// underlying type of int or smaller use ReadIntV, and byte[] uses ReadByteArray. Otherwise it
    /// falls back to a static FromByteStm on the type.
    /// </summary>
    Func<ByteStm, object> AssembleFromBytesFunc()
    {
        var conty = Type;
        var bsty = typeof(ByteStm);
        var il = new ILWriter(typeof(object), new[] { bsty }, new[] { "bstm" }, false);
        string rdname = conty.Name;
        // Both flags record whether a type is at most 4 bytes. The first is for the type actually
        // read, the second for the enum's underlying type.
        bool rdNameIsLG = true;
        bool rdIsLG = true;
        if (conty.IsEnum) {
            conty = Enum.GetUnderlyingType(conty);
            rdIsLG = Marshal.SizeOf(conty) <= 4;
            // An enum whose ElemType is set is read as ElemType[0]'s type instead of its
            // underlying type.
            if (mElemType != null && mElemType.Length > 0) {
                conty = mElemType[0].Type;
                rdNameIsLG = Marshal.SizeOf(conty) <= 4;
            }
            if (conty == typeof(int) || conty == typeof(short) || conty == typeof(ushort)
                || conty == typeof(byte) || conty == typeof(sbyte)) {
                rdname = "IntV";
            } else {
                rdname = conty.Name;
            }
        }
        // byte[] is not an enum, and its Name "Byte[]" cannot form a method name.
        if (conty == typeof(byte[]))  rdname = "ByteArray";

        var rdmeth = bsty.GetMethod("Read" + rdname);
        if (rdmeth == null) {
            rdmeth = conty.GetMethod("FromByteStm", BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Static);
            // When neither reader exists, the error surfaces on the first FromBytes call for this
            // type.
            if (rdmeth == null)  throw new CodingError(22, conty.FullName);
        }

        il.Load("bstm").Call(rdmeth);
        // Bridges the two widths. For example, a long-based enum read through an int ElemType
        // converts with U8, and the reverse case converts with U4.
        if (rdNameIsLG != rdIsLG) {
            if (rdIsLG)  il.Convert("U4");
            else  il.Convert("U8");
        }
        // Boxing uses the original Type, so an enum value read as an integer comes back boxed as
        // the enum.
        il.Box(Type);
        il.Return().Finish();
        return (Func<ByteStm, object>) il.Compile(typeof(Func<ByteStm, object>));
    }

    /// <summary>
    /// Mirrors the reader, but picks the writer from the enum's underlying type alone; ElemType is
    /// not consulted here.
    /// </summary>
    Action<object, ByteStm> AssembleToBytesFunc()
    {
        var conty = Type;
        var bsty = typeof(ByteStm);
        var objty = typeof(object);
        var il = new ILWriter(null, new[] { objty, bsty }, new[] { "obj", "bstm" }, false);
        string wrname = conty.Name;
        if (conty.IsEnum) {
            conty = Enum.GetUnderlyingType(conty);
            if (conty == typeof(int) || conty == typeof(short) || conty == typeof(ushort)
                || conty == typeof(byte) || conty == typeof(sbyte)) {
                wrname = "IntV";
            } else {
                wrname = conty.Name;
            }
        }
        if (conty == typeof(byte[]))  wrname = "ByteArray";

        var wrmeth = bsty.GetMethod("Write" + wrname);
        if (wrmeth != null) {
            // Argument order differs by writer: the stream comes first for the ByteStm writer and
            // second for the type's own ToByteStm. In both cases the object is unboxed to the
            // underlying type.
            il.Load("bstm").Load("obj");
            il.UnboxAny(conty);
        } else {
            wrmeth = conty.GetMethod("ToByteStm", BindingFlags.Public | BindingFlags.NonPublic
                | BindingFlags.Static);
            if (wrmeth == null)  throw new CodingError(18, conty.FullName);
            il.Load("obj").UnboxAny(conty).Load("bstm");
        }

        il.Call(wrmeth);
        il.Return().Finish();
        return (Action<object, ByteStm>) il.Compile(typeof(Action<object, ByteStm>));
    }

    #endregion
    #region Misc Metadata

    // The fields for this type (primarily saving to rcl).
    public List<AuField> Fields;

    // All fields of this type, including in its base class
    AuField[] mAllFields;
    /// <summary>
    /// Lists base fields first, then this type's own, recursively. It is computed once, so fields
    /// added later by GetField or ComputeClosure do not appear.
    /// </summary>
    public AuField[] AllFields {
        get {
            if (mAllFields == null) {
                var list = new List<AuField>();
                if (Base != null)  list.AddRange(Base.AllFields);
                if (Fields != null)  list.AddRange(Fields);
                mAllFields = list.ToArray();
            }
            return mAllFields;
        }
    }

    /// <summary>
    /// Matches by Name or AltName in this type's fields, then up the Base chain. Each base's
    /// GetField creates its own placeholder when its chain has no match, so the Missing field lands
    /// on the root-most registered type. The branch below therefore runs only when Base is null.
    /// </summary>
    public AuField GetField(string name)
    {
        if (Fields != null) {
            foreach (var fld in Fields) {
                if (fld.Name == name)  return fld;
                if (fld.AltName != null && fld.AltName == name)  return fld;
            }
        }
        AuField sup = Base == null ? null : Base.GetField(name);
        if (sup == null) {
            Debug.Suspicious(24, Name, name);
            sup = new AuField { Owner = this, Name = name, Tag = EFieldTag.Missing };
            Fields.Add(sup);
        }
        return sup;
    }

    /// <summary>
    /// Compares references along the Base chain, which only links through types registered in
    /// sLive.
    /// </summary>
    public bool DerivedFrom(AuType type) { return this == type || (Base != null && Base.DerivedFrom(type)); }

    // Walk the types and make sure every type that needs Fields has them.
    // Fields can be hand keyed in the metadata - if there are omissions, add them.
    // Or they can be removed - then the remove is sufficient.
    // The Review flag says that this was done.
    public static void ComputeClosure()
    {
        // A worklist copied from sLive, because Get registers new types while this runs. The loop
        // re-reads Count, so types appended during the pass are processed in turn.
        List<AuType> types = All.ToList();
        // Every type in the assembly defining Dradetor.Part is a candidate when finding direct
        // subclasses below.
        List<System.Type> dotypes = PX.FindType("Dradetor.Part").Assembly.GetTypes().ToList();

        for (int i = 0; i < types.Count; ++i) {
            AuType at = types[i];

            if (at.Fields != null) {
                // Remove fields that are deemed unnecessary.
                for (int x = at.Fields.Count - 1; x >= 0; --x) {
                    // Missing placeholders left by GetField are dropped. Iterating backwards keeps
                    // RemoveAt from shifting indices not yet visited.
                    if (at.Fields[x].IsMissing) {
                        Console.WriteLine("Removing field {0}.{1}", at.Name, at.Fields[x].Name);
                        at.Review = true;
                        at.Fields.RemoveAt(x);
                    }
                }

                // Add missing fields.
                System.Reflection.FieldInfo[] fis = at.Type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (System.Reflection.FieldInfo fi in fis) {
                    if (!NeedField(fi))  continue;
                    // IsForMember prevents a second entry for a member already described by
                    // metadata.
                    if (at.Fields.Any(a => a.IsForMember(fi)))  continue;
                    Console.WriteLine("Adding field {0}.{1}", at.Name, fi.Name);
                    at.Fields.Add(new AuField(at, fi, null));
                    at.Review = true;
                }

                // Add fields from "Include" properties.
                System.Reflection.PropertyInfo[] pis = at.Type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (System.Reflection.PropertyInfo pi in pis) {
                    if (pi.GetCustomAttribute<AuIncludeAttribute>() == null)  continue;
                    if (at.Fields.Any(a => a.IsForMember(pi)))  continue;
                    Console.WriteLine("Adding field {0}.{1}", at.Name, pi.Name);
                    at.Fields.Add(new AuField(at, null, pi));
                    at.Review = true;
                }

                // Add any referenced missing type.
                foreach (AuField fld in at.Fields) {
                    if (!fld.ForClosure)  continue;

                    // TryGet first, so a type is created only when unknown. Get has already
                    // registered it in sLive even when SkipAttribute then excludes it from the
                    // worklist.
                    AuType ntype = TryGet(fld.MType);
                    if (ntype == null) {
                        ntype = Get(fld.MType);
                        if (ntype.Type.HasAttribute<SkipAttribute>(true))  continue;
                        if (ntype.Kind == ETypeKind.Class || ntype.Kind == ETypeKind.Struct) {
                            Console.WriteLine("Adding type {0} (1)", fld.MType.Name);
                        }
                    }
                    if (!types.Contains(ntype)) {
                        types.Add(ntype);
                        ntype.Review = true;
                    }
                    // Element types such as array elements and generic arguments join the worklist
                    // unless they are System.* or primitive. Enums and arrays are added without a
                    // log line.
                    foreach (var et in ntype.ElemType) {
                        ntype = TryGet(et.Type) ?? Get(et.Type);
                        if (!types.Contains(ntype) && !et.Type.FullName.StartsWith("System.")
                            && ntype.Kind != ETypeKind.Primitive)
                        {
                            if (ntype.Kind != ETypeKind.Enum && !ntype.Type.IsArray) {
                                Console.WriteLine("Adding type {0} (2)", ntype.Name);
                            }
                            ntype.Review = true;
                            types.Add(ntype);
                        }
                    }
                }
            }

            // Make all subtypes part of the metadata closure.
            foreach (var aty in dotypes.Where(a => a.BaseType == at.Type)) {
                // Only direct subclasses match here. Deeper ones are reached when each subclass is
                // itself processed.
                if (aty.HasAttribute<SkipAttribute>(true))  continue;
                AuType nty = TryGet(aty) ?? Get(aty);
                if (!types.Contains(nty)) {
                    Console.WriteLine("Adding type {0} (3)", nty.Name);
                    nty.Review = true;
                    types.Add(nty);
                }
            }
            // Base types outside System.* are added unless they are List kinds, so closure also
            // walks upward.
            if (at.Type.BaseType != null && !at.Type.BaseType.FullName.StartsWith("System.")) {
                AuType bty = TryGet(at.Type.BaseType) ?? Get(at.Type.BaseType);
                if (!types.Contains(bty) && bty.Kind != ETypeKind.List) {
                    Console.WriteLine("Adding type {0} (4 from {1})", bty.Name, at.Type.Name);
                    bty.Review = true;
                    types.Add(bty);
                }
            }
        }
    }

    /// <summary>
    /// Rejects underscore-prefixed names, types with no FullName such as generic parameters, all
    /// delegates, compiler-generated types containing "&lt;&gt;", and reflection, threading and
    /// security types.
    /// </summary>
    static bool NeedField(System.Reflection.FieldInfo fi)
    {
        if (fi.Name.StartsWith("_"))  return false;
        string tn = fi.FieldType.FullName;
        if (tn == null)  return false;
        if (fi.FieldType.BaseType == typeof(MulticastDelegate))  return false;
        if (tn.Contains("<>"))  return false;
        if (tn.StartsWith("System.EventHandler`1"))  return false;
        if (tn.StartsWith("System.Action`1"))  return false;
        if (tn.StartsWith("System.Reflection.") || tn.StartsWith("System.Threading.")
            || tn.StartsWith("System.Security.")) return false;
        return true;
    }

    /// <summary>
    /// Each instance read from metadata replaces the reflection-built entry for its Type. A name
    /// that PX.FindType cannot resolve leaves the registry unchanged.
    /// </summary>
    [PostLoad]
    void PostLoader()
    {
        if (Type != null)  sLive[Type] = this;
    }

    #endregion

/// <summary>
/// Only Class and Struct kinds get a field list. Other kinds leave Fields null, which GetField and
/// ComputeClosure rely on checking. live = false builds metadata without registering it.
/// </summary>
public AuType(Type t, bool live = true)
    {
        mType = t;
        mName = t.FullName;
        switch (Kind) {
        case ETypeKind.Class:
        case ETypeKind.Struct:
            Fields = new List<AuField>();
            const BindingFlags bfs = BindingFlags.DeclaredOnly|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance;
            System.Reflection.FieldInfo[] fis = t.GetFields(bfs);
            foreach (System.Reflection.FieldInfo fi in fis)  if (NeedField(fi))
                Fields.Add(new AuField(this, fi, null));
            System.Reflection.PropertyInfo[] pis = t.GetProperties(bfs);
            foreach (System.Reflection.PropertyInfo pi in pis) {
                // Don't include properties by default.
                if (pi.GetCustomAttribute<AuIncludeAttribute>() != null)
                    Fields.Add(new AuField(this, null, pi));
            }
            break;
        }

        if (live)  sLive[t] = this;
    }

    /// <summary>
    /// Leaves mType and mName unset, so Type resolves nothing until a name or type is assigned.
    /// </summary>
    public AuType() {}

    /// <summary>
    /// This is a live view of sLive, which is why ComputeClosure copies it before adding types.
    /// </summary>
    public static IEnumerable<AuType> All { get { return sLive.Values; } }

    // The base AuType for this.
    bool mBaseChecked;
    AuType mBase;
    /// <summary>
    /// Resolved once and only from sLive. A base not yet registered yields null until LoadDefault
    /// clears mBaseChecked, and object as base also gives null.
    /// </summary>
    public AuType Base {
        get {
            if (!mBaseChecked) {
                mBaseChecked = true;
                if (Type.BaseType != null && Type.BaseType != typeof(Object))
                    sLive.TryGetValue(Type.BaseType, out mBase);
            }
            return mBase;
        }
        set { mBase = value; mBaseChecked = true; }
    }

    // Function to clone something of this type.
    Func<object, object> mCloneFunc;
    public Func<object, object> CloneFunc {
        get { return mCloneFunc ?? (mCloneFunc = AuClonerWriter.WriteFor(this)); }
    }

    /// <summary>
    /// Class, List, Dict and Nullable kinds count as reference types here.
    /// </summary>
    public bool IsReferenceType { get { return Kind != ETypeKind.Primitive && Kind != ETypeKind.Enum
        && Kind != ETypeKind.Struct && Kind != ETypeKind.ByteArray; } }

    // Name - either a .NET Type name or a meta-type.
    string mName;
    public string Name { get { return mName; } }

    // Function to call after everything is loaded.
    bool miPostLoadChecked;
    System.Reflection.MethodInfo mPostLoad;
    /// <summary>
    /// Takes the first [PostLoad] method declared on this type itself. One with parameters is
    /// reported but still chosen.
    /// </summary>
    public System.Reflection.MethodInfo PostLoad {
        get {
            if (!miPostLoadChecked) {
                miPostLoadChecked = true;
                foreach (System.Reflection.MethodInfo mi in mType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly | BindingFlags.Instance))
                {
                    if (mi.HasAttribute<PostLoadAttribute>(true)) {
                        if (mi.GetParameters().Length != 0) {
                            Except.Incomplete("PostLoad method {0}.{1} has non-zero parameter count",
                                        mName, mi.Name);
                        }
                        mPostLoad = mi;
                        break;
                    }
                }
            }
            return mPostLoad;
        }
    }

    // Set when the closure pass changed this type's metadata.
    public bool Review;

    // How this type is actually structured.
    ETypeKind mTypeKind = ETypeKind.Zero;  // ComputeKind cannot return Zero.
    /// <summary>
    /// Zero marks "not computed yet", which is safe because ComputeKind never returns it.
    /// </summary>
    public ETypeKind Kind {
        get {
            if (mTypeKind == ETypeKind.Zero)  mTypeKind = ComputeKind();
            return mTypeKind;
        }
    }

    // Element system type for this (or the type for each generic parameter or related type).
    AuType[] mElemType;
    /// <summary>
    /// Gives the element type for arrays and the type arguments for generics; for example,
    /// Dictionary&lt;string,int&gt; yields two entries. Anything else yields an empty array. Get
    /// registers each one.
    /// </summary>
    public AuType[] ElemType {
        get {
            if (mElemType == null) {
                if (Type.HasElementType)
                    mElemType = new AuType[] { Get(Type.GetElementType()) };
                else if (Type.IsGenericType) {
                    Type[] proto = Type.GetGenericArguments();
                    mElemType = proto.Select(Get).ToArray();
                } else
                    mElemType = new AuType[0];
            }
            return mElemType;
        }
        set { mElemType = value; }
    }

    // The actual system type, resolved from the name when needed.
    Type mType;
    /// <summary>
    /// Setting Type also rewrites mName, keeping the two in step.
    /// </summary>
    public System.Type Type {
        get { return mType ?? (mType = PX.FindType(mName)); }
        set { mType = value; mName = mType.FullName; }
    }

    // Table, if there is one.
    public AuTable Table;

    // Internal version.
    int mVersion = 1;
    public int Version { get { return mVersion; } set { mVersion = value; } }

    // Compute Kind
    ETypeKind ComputeKind()
    {
        // Order matters: arrays and dictionaries also implement ICollection, so Dict and ByteArray
        // are tested before List. Nullable is tested before the value-type fallback.
        Type type = Type;
        if (type.IsPrimitive || type == typeof(string) || type == typeof(Guid) || type == typeof(DateTime))
            return ETypeKind.Primitive;
        // Handles P and PProxy
        if (type.GetCustomAttribute<AuPrimitiveAttribute>() != null)
            return ETypeKind.Primitive;
        if (type.IsEnum)  return ETypeKind.Enum;
        if (type.GetInterfaces().Contains(typeof(System.Collections.IDictionary)))  return ETypeKind.Dict;
        if (type == typeof(byte[]))  return ETypeKind.ByteArray;
        if (type.GetInterfaces().Contains(typeof(System.Collections.ICollection)))  return ETypeKind.List;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))  return ETypeKind.Nullable;
        if (!type.IsValueType)  return ETypeKind.Class;
        return ETypeKind.Struct;
    }

    // Special fields are not loaded by default. Some we need to always have.
    static AuType()
    {
        // The metadata classes are registered first so metadata can describe them. Static field
        // initializers such as sLive have already run before this body.
        var auty = new AuType(typeof(AuType));
        new AuType(typeof(AuField));
        new AuType(typeof(AuSchema));
        new AuType(typeof(AuTable));
        new AuType(typeof(AuTableRef));
        new AuType(typeof(AuColumn));
        new AuType(typeof(AuCompositeColumn));

        foreach (var ty in All) {
            foreach (var fi in ty.Fields) {
                fi.Tag = EFieldTag.Std;

                // Stuff that is not defined.
                switch (ty.Name + "." + fi.Name) {
                // Caches and derived state in the metadata classes are tagged Computed instead of
                // Std.
                case "Dradetor.AuType.mType":
                case "Dradetor.AuType.mBase":
                case "Dradetor.AuType.mElemType":
                case "Dradetor.AuType.mTypeKind":
                case "Dradetor.AuType.mPostLoad":
                case "Dradetor.AuField.mDefault":
                case "Dradetor.AuField.mFI":
                case "Dradetor.AuField.mPI":
                case "Dradetor.AuField.mFieldAuType":
                case "Dradetor.AuType.miConstructorLoaded":
                case "Dradetor.AuType.mConstructor":
                case "Dradetor.AuField.mNameSetter":
                case "Dradetor.AuType.mBaseChecked":
                case "Dradetor.AuType.mToBytesFunc":
                case "Dradetor.AuField.mGuidSetter":
                case "Dradetor.AuType.miPostLoadChecked":
                case "Dradetor.AuField.mCurl":
                case "Dradetor.AuField.mNameSetterNeedsStack":
                case "Dradetor.AuField.mGuidSetterNeedsStack":
                case "Dradetor.AuType.mAllFields":
                case "Dradetor.AuField.mIdSetter":
                case "Dradetor.AuField.mDefaultChecked":
                case "Dradetor.AuType.mFromBytesFunc":
                case "Dradetor.AuField.mStream":
                case "Dradetor.AuColumn.mField":
                case "Dradetor.AuField.mColumn":
                case "Dradetor.AuField.mIdSetterNeedsStack":
                case "Dradetor.AuField.mClone":
                case "Dradetor.AuField.mIndex":
                case "Dradetor.AuField.mFName":
                case "Dradetor.AuTable.mHierarchy":
                case "Dradetor.AuColumn.mFullName":
                    fi.Tag = EFieldTag.Computed;
                    break;

                // Written only when not at their default.
                case "Dradetor.AuField.Tag":
                case "Dradetor.AuType.Review":
                case "Dradetor.AuField.IsProperty":
                    fi.Tag = EFieldTag.StdOrDefault;
                    break;

                // Write only. (Type.Name is written in a different spot.)
                case "Dradetor.AuField.MTypeName":
                    fi.Tag = EFieldTag.WriteOnly;
                    // AltName also lets GetField("Type") find this field.
                    fi.AltName = "Type";
                    break;

                // General upward references. (They're not even part of the field list usually...)
                case "Dradetor.AuField.Owner":
                case "Dradetor.AuTable.Owner":
                case "Dradetor.AuColumn.Table":
                    fi.Tag = EFieldTag.Uplink;
                    break;
                }
            }
        }

        // Fix up the order of AuType fields: mVersion and Review go right after mName.
        var vOrd = auty.Fields.FirstOrDefault(a => a.Name == "mVersion");
        var nOrd = auty.Fields.FirstOrDefault(a => a.Name == "mName");
        var rOrd = auty.Fields.FirstOrDefault(a => a.Name == "Review");
        // Traced on [mName, A, mVersion, Review]: moving mVersion gives [mName, mVersion, A,
        // Review], then moving Review gives [mName, mVersion, Review, A].
        auty.Fields.Remove(vOrd);
        auty.Fields.Insert(auty.Fields.IndexOf(nOrd) + 1, vOrd);
        auty.Fields.Remove(rOrd);
        auty.Fields.Insert(auty.Fields.IndexOf(nOrd) + 2, rOrd);

        // The closure runs during type initialization, so any first use of AuType, including
        // LoadDefault, sees the seed types' full closure.
        ComputeClosure();
    }

	public override string ToString()  { return "AuType:\"{0}\"".Fmt(Name); }
}
} // Dradetor
