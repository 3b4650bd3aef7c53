/*
 * Describes a CLR type for Flux serialization and keeps a static registry, sLive, from Type to
 * AuType, which the constructor fills whenever live is true. Each instance lazily caches its kind,
 * its base, its element types, its constructor, its [PostLoad] method and compiled delegates that
 * read and write the value from a ByteStm. The static constructor builds descriptions for AuType,
 * AuField and AuSchema themselves and tags their fields by qualified name. LoadDefault then loads
 * the curl metadata and resets base lookups. ComputeClosure compares every registered type with
 * reflection and keeps adding any type its fields, subclasses or bases bring in.
 */
using Flux;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using DynamicMethod=System.Reflection.Emit.DynamicMethod;

namespace Flux {
public class AuType {
    /// <summary>
    /// Starts at 1 and is moved to sit right after mName in the static constructor.
    /// </summary>
    int mVersion = 1;
    /// <summary>
    /// Built by ToBytes and FromBytes on first use, then reused; both are tagged Computed in the
    /// static constructor.
    /// </summary>
    Action<object,ByteStm> mToBytesFunc;
    Func<ByteStm,object> mFromBytesFunc;

    /// <summary>
    /// Set under sSchemaLock, so LoadDefault loads the metadata at most once per process.
    /// </summary>
    static bool siLoaded;
    static readonly object sSchemaLock = new object();
    static Dictionary<Type, AuType> sLive = new Dictionary<Type, AuType>();
    /// <summary>
    /// Built once from sLive on the first TryGet(string) call; types registered after that do not
    /// appear in it.
    /// </summary>
    static Dictionary<string, AuType> sByName;

    /// <summary>
    /// Argument and signature for a constructor that takes a single EAuConsTag; Constructor prefers
    /// that constructor, and New passes EAuConsTag.Tag to it.
    /// </summary>
    static object[] sConsTagObject = { EAuConsTag.Tag };
    static Type[] sConsTagType = { typeof(EAuConsTag) };
    /// <summary>
    /// Set from Version just before a post-load method runs, so that method can read which version
    /// it is loading.
    /// </summary>
    public static int ObjVersion;

    /// <summary>
    /// Creating these three descriptions registers them in sLive; All is then read, so any type
    /// registered by now gets its fields tagged.
    /// </summary>
    static AuType() {
        var auType = new AuType(typeof(AuType));
        new AuType(typeof(AuField));
        new AuType(typeof(AuSchema));
        foreach (var at in All)
            foreach (var f in at.Fields) {
                // Every field defaults to Std; the switch below overrides it by
                // "TypeFullName.FieldName", so a renamed field silently falls back to Std.
                f.Tag = EFieldTag.Std;
                switch (at.Name + "." + f.Name) {
                case "Flux.AuType.mType":
                case "Flux.AuType.mElemType":
                case "Flux.AuType.mTypeKind":
                case "Flux.AuType.mPostLoad":
                case "Flux.AuField.mDefault":
                case "Flux.AuField.mFI":
                case "Flux.AuField.mPI":
                case "Flux.AuField.mFieldAuType":
                case "Flux.AuType.miConstructorLoaded":
                case "Flux.AuType.mConstructor":
                case "Flux.AuField.mNameSetter":
                case "Flux.AuType.mBaseChecked":
                case "Flux.AuType.mToBytesFunc":
                case "Flux.AuField.mGuidSetter":
                case "Flux.AuType.miPostLoadChecked":
                case "Flux.AuField.mCurl":
                case "Flux.AuField.mBase":
                case "Flux.AuField.mNameSetterNeedsStack":
                case "Flux.AuField.mGuidSetterNeedsStack":
                case "Flux.AuField.mAllFields":
                case "Flux.AuField.mDefaultChecked":
                case "Flux.AuType.mFromBytesFunc":
                case "Flux.AuField.mStream":
                case "Flux.AuField.mIdSetter":
                case "Flux.AuField.mIdSetterNeedsStack":
                case "Flux.AuType.miPostLoadTakesExtra":
                case "Flux.AuField.mClone":
                case "Flux.AuField.mIndex":
                    f.Tag = EFieldTag.Computed;
                    break;
                // Tagged WriteOnly and also given the alternate name "Type", which GetField
                // accepts as well as the real name.
                case "Flux.AuField.MTypeName":
                    f.Tag = EFieldTag.WriteOnly;
                    f.AltName = "Type";
                    break;
                case "Flux.AuField.Owner":
                    f.Tag = EFieldTag.Uplink;
                    break;
                case "Flux.AuField.Tag":
                case "Flux.AuType.Review":
                case "Flux.AuField.IsProperty":
                    f.Tag = EFieldTag.StdOrDefault;
                    break;
                    }
                }
        // Moves mVersion to just after mName and Review after that. For [mName, a, mVersion,
        // Review], the first pair of steps gives [mName, mVersion, a, Review] and the second gives
        // [mName, mVersion, Review, a].
        var versionField = auType.Fields.FirstOrDefault(a => a.Name == "mVersion");
        var nameField = auType.Fields.FirstOrDefault(a => a.Name == "mName");
        var reviewField = auType.Fields.FirstOrDefault(a => a.Name == "Review");
        auType.Fields.Remove(versionField);
        auType.Fields.Insert(auType.Fields.IndexOf(nameField) + 1, versionField);
        auType.Fields.Remove(reviewField);
        auType.Fields.Insert(auType.Fields.IndexOf(nameField) + 2, reviewField);
        ComputeClosure();
        }

    /// <summary>
    /// AuCurl.Load failing is fatal. Clearing mBaseChecked on every live type makes Base look its
    /// base up in sLive again, since loading may have changed those entries.
    /// </summary>
    public static void LoadDefault() {
        lock (sSchemaLock) if (!siLoaded) {
            siLoaded = true;
            using (var stm = BA.OpenRead("wad:core/metadata.curl"))
                if (AuCurl.Load(stm) == null)
                    BA.Fatal("Unable to load Flux metadata.");
            foreach (var a in sLive.Values)
                a.mBaseChecked = false;
            }
        }
        /// <summary>
        /// Replaces any registered description of t with one built fresh from reflection, with
        /// every field tagged Std.
        /// </summary>
        public static AuType MakeForTest(Type t) {
            sLive.Remove(t);
            var atype = new AuType(t);
            sLive[t] = atype;
            atype.Fields.ForEach(a=>a.Tag = EFieldTag.Std);
            return atype;
        }

        /// <summary>
        /// Never returns null; an unknown type gets a new description, and the constructor
        /// registers it.
        /// </summary>
        public static AuType Get(Type type) {
            if (sLive.TryGetValue(type, out var atype))
                return atype;
            return new AuType(type);
        }

        /// <summary>
        /// Looks the type up only; unlike Get, it never creates or registers a description.
        /// </summary>
        static AuType TryGet(Type type) {
            if (sLive.TryGetValue(type, out var atype))
                return atype;
            return null;
        }

        /// <summary>
        /// Takes the name without its namespace: "AuField" is looked up as "Flux.AuField".
        /// </summary>
        public static AuType TryGet(string name) {
            if (sByName == null) {
                sByName = new Dictionary<string, AuType>();
                foreach (var ats in sLive)
                    sByName[ats.Value.Name] = ats.Value;
                }
            if (sByName.TryGetValue("Flux."+name, out var at))
                return at;
            return null;
        }

        /// <summary>
        /// mType is set before Kind is read, because ComputeKind reads Type. Only classes and
        /// structs get a Fields list; for other kinds Fields stays null. Only declared members are
        /// taken, so inherited ones stay with the base type's description and are merged by
        /// AllFields.
        /// </summary>
        public AuType(Type t, bool live = true) {
            mType = t;
            mName = t.FullName;
            switch (Kind) {
            case ETypeKind.Class:
            case ETypeKind.Struct:
                Fields = new List<AuField>();
                foreach (var fi in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (NeedField(fi))
                        Fields.Add(new AuField(this, fi, null));
                foreach (var pi in t.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (pi.GetCustomAttribute<AuIncludeAttribute>() != null)
                        Fields.Add(new AuField(this, null, pi));
                break;
                }
            if (live)
                sLive[t] = this;
            }

        /// <summary>
        /// Used when a description is loaded rather than reflected; PostLoader registers it once
        /// its Type is known.
        /// </summary>
        public AuType() {
            }

        /// <summary>
        /// Without a usable constructor it falls back to Activator. If that throws, the failure
        /// goes to Except.Incomplete and the result is null. A constructor with parameters can only
        /// be the EAuConsTag one, so it is given the tag.
        /// </summary>
        public object New() {
            var ci = Constructor;
            if (ci == null) {
                try {
                    return Activator.CreateInstance(Type);
                } catch (Exception) {
                    Except.Incomplete("No default constructor for {0}", Type.Name);
                    return null;
                    }
                }

            if (ci.GetParameters().Length > 0)
                return ci.Invoke(sConsTagObject);
            return ci.Invoke(null);
            }

        ConstructorInfo mConstructor;
        bool miConstructorLoaded;

        /// <summary>
        /// Resolved once, even when no constructor is found. It tries the declared (EAuConsTag)
        /// constructor first, then the declared parameterless one.
        /// </summary>
        ConstructorInfo Constructor {
            get {
                if (!miConstructorLoaded) {
                    miConstructorLoaded = true;
                    mConstructor = mType.GetConstructor(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, sConsTagType, null);
                    if (mConstructor == null)
                        mConstructor = mType.GetConstructor(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    }
                return mConstructor;
                }
            }

        /// <summary>
        /// Does nothing for types without a [PostLoad] method. Otherwise it passes the extra
        /// dictionary only when the method declares that parameter.
        /// </summary>
        public void InvokePostLoad(object target, Dictionary<string, object> extra) {
            if (PostLoad == null)
                return;
            ObjVersion = Version;
            if (miPostLoadTakesExtra)
                PostLoad.Invoke(target, new object[] { extra });
            else
                PostLoad.Invoke(target, BA.NoObjs);
            }

        /// <summary>
        /// Compiles the writer on first call for this type and reuses it after that.
        /// </summary>
        public void ToBytes(object obj, ByteStm stm) {
            if (mToBytesFunc == null)
                mToBytesFunc = AssembleToBytesFunc();
            mToBytesFunc(obj, stm);
            }

        /// <summary>
        /// Compiles the reader on first call for this type and reuses it after that.
        /// </summary>
        public object FromBytes(ByteStm bstm) {
            if (mFromBytesFunc == null)
                mFromBytesFunc = AssembleFromBytesFunc();
            return mFromBytesFunc(bstm);
            }

        /// <summary>
        /// Checks own fields by Name or AltName, then the Base chain. Because a base's GetField
        /// never returns null, an unknown name ends up as a Missing placeholder on the topmost
        /// registered base. For Derived→Root, the placeholder is added to Root.Fields and returned
        /// to Derived, so later lookups find it; ComputeClosure removes Missing fields.
        /// </summary>
        public AuField GetField(string name) {
            if (Fields != null)
                foreach (var f in Fields) {
                    if (f.Name == name)
                        return f;
                    if (f.AltName != null && f.AltName == name)
                        return f;
                    }
            var bf = Base?.GetField(name);
            if (bf == null) {
                Debug.Suspicious(24, Name, name);
                bf = new AuField {
                    Owner = this,
                    Name = name,
                    Tag = EFieldTag.Missing
                    };
                Fields.Add(bf);
                }
            return bf;
            }

        /// <summary>
        /// Runs after loading and registers this loaded description under its Type, replacing any
        /// entry built by reflection.
        /// </summary>
        [PostLoad]
        void PostLoader() {
            if (Type != null)
                sLive[Type] = this;
            }

        //============== PROPERTIES AND FIELDS ==============
        public static IEnumerable<AuType> All=>sLive.Values;

        AuField[] mAllFields;

        /// <summary>
        /// Base fields come before own fields, recursively. The array is cached on first read, so
        /// later changes to Fields or Base do not show up in it.
        /// </summary>
        public AuField[] AllFields {
            get {
                if (mAllFields == null) {
                    var fields = new List<AuField>();
                    if (Base != null)
                        fields.AddRange(Base.AllFields);
                    fields.AddRange(Fields);
                    mAllFields = fields.ToArray();
                    }
                return mAllFields;
                }
            }

        /// <summary>
        /// Reflexive: a type counts as derived from itself. It walks the Base chain up to a root
        /// with no registered base.
        /// </summary>
        public bool DerivedFrom(AuType type) {
            if (type == this)
                return true;
            return Base != null && Base.DerivedFrom(type);
            }

        /// <summary>
        /// Looks the CLR base type up in sLive only and never creates it, so an unregistered base,
        /// or object, gives null. The setter marks the lookup as already done.
        /// </summary>
        public AuType Base {
            get {
                if (!mBaseChecked) {
                    mBaseChecked = true;
                    if (Type.BaseType != null && Type.BaseType != typeof(object))
                        sLive.TryGetValue(Type.BaseType, out mBase);
                    }
                return mBase;
                }
            set {
                mBase = value;
                mBaseChecked = true;
                }
            }

        Func<object, object> mCloneFunc;

        /// <summary>
        /// Generated by AuClonerWriter on first use and cached.
        /// </summary>
        public Func<object, object> CloneFunc {
            get => mCloneFunc ?? (mCloneFunc = AuClonerWriter.WriteFor(this));
            }

        /// <summary>
        /// Class, List and Dict kinds count as reference types here, so a struct collection such as
        /// ImmutableArray does not.
        /// </summary>
        public bool IsReferenceType => Kind != ETypeKind.Primitive
            && Kind != ETypeKind.Enum
            && Kind != ETypeKind.Struct
            && Kind != ETypeKind.ByteArray
            && Kind!=ETypeKind.IArray;

        public string Name => mName;
        public List<AuField> Fields;
        string mName;

        /// <summary>
        /// Takes the first declared method marked [PostLoad], so inherited ones are not found. It
        /// may take no parameters or one Dictionary&lt;string, object&gt;. Any other signature is
        /// reported, but the method is still stored and treated as taking the dictionary.
        /// </summary>
        public MethodInfo PostLoad {
            get {
                if (!miPostLoadChecked) {
                    miPostLoadChecked = true;
                    var miLst = mType.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    foreach (var mi in miLst)
                        if (mi.HasAttribute<PostLoadAttribute>()) {
                            var prms = mi.GetParameters();
                            miPostLoadTakesExtra = true;
                            if (prms.Length == 0)
                                miPostLoadTakesExtra = false;
                            else if (prms.Length != 1 || prms[0].ParameterType != typeof(Dictionary<string, object>))
                                Except.Incomplete("PostLoad method {0}.{1} has bad signature", mName, mi.Name);
                            mPostLoad = mi;
                            break;
                            }
                    }
                return mPostLoad;
                }
            }

        MethodInfo mPostLoad;
        bool miPostLoadTakesExtra;
        bool miPostLoadChecked;
        ETypeKind mTypeKind;


        //============== EDITOR STUFF ==============
        public bool Review;

        //============== INTERNAL METHODS ==============
        AuType mBase;
        bool mBaseChecked;

        /// <summary>
        /// Computed on first read, while mTypeKind still equals Unknown, then cached.
        /// </summary>
        public ETypeKind Kind {
            get {
                if (mTypeKind == ETypeKind.Unknown)
                    mTypeKind = ComputeKind();
                return mTypeKind;
                }
            }

        AuType[] mElemType;

        /// <summary>
        /// Gives an array's element type or a generic type's arguments, otherwise an empty array.
        /// For Dictionary&lt;string,int&gt; it is [string, int], and each one is registered through
        /// Get.
        /// </summary>
        public AuType[] ElemType {
            get {
                if (mElemType == null) {
                    if (Type.HasElementType)
                        mElemType = new[] { Get(Type.GetElementType()) };
                    else if (Type.IsGenericType) {
                        var z = Type.GetGenericArguments();
                        mElemType = z.Select(Get).ToArray();
                        }
                    else
                        mElemType = Array.Empty<AuType>();
                    }
                return mElemType;
                }
            set {
                mElemType = value;
                }
            }

        Type mType;

        /// <summary>
        /// A loaded description may hold only the name, so Type is resolved lazily through
        /// BA.FindType. The setter keeps mName in step with it.
        /// </summary>
        public Type Type {
            get => mType ?? (mType = BA.FindType(mName));
            set {
                mType = value;
                mName = mType.FullName;
                }
            }

        public int Version {
            get => mVersion;
            set {
                mVersion = value;
                }
            }


        //============== PATCHING ==============
        ETypeKind ComputeKind() {
            var t = Type;
            if (t.Name.Contains("ImmutableArray`1"))
                return ETypeKind.IArray;
            if (t.IsPrimitive || t == typeof(string) || t == typeof(Guid) || t == typeof(DateTime))
                return ETypeKind.Primitive;
            if (t.GetCustomAttribute<AuPrimitiveAttribute>() != null)
                return ETypeKind.Primitive;
            if (t.IsEnum)
                return ETypeKind.Enum;
            if (t.GetInterfaces().Contains(typeof(IDictionary)))
                return ETypeKind.Dict;
            if (t == typeof(byte[]))
                return ETypeKind.ByteArray;
            if (t.GetInterfaces().Contains(typeof(ICollection)))
                return ETypeKind.List;
            if (t.IsValueType)
                return ETypeKind.Struct;
            return ETypeKind.Class;
            }

        public static void ComputeClosure() { // All types that are neccessary to emit and dump.
            var types = All.ToList();
            // Subclasses are searched for only in the assemblies holding Flux.Entity2 and
            // Flux.Report.
            var lst2 = BA.FindType("Flux.Entity2").Assembly.GetTypes().ToList();
            lst2.AddRange(BA.FindType("Flux.Report").Assembly.GetTypes().ToList());

            // types grows while it is iterated, so the count is read each pass and newly added types
            // are processed too, giving the transitive closure.
            for (int i = 0; i < types.Count; i++) {
                AuType    at = types[i];
                if (at.Fields != null) {
                    // Goes backwards so that RemoveAt does not shift fields not yet visited.
                    for (int j = at.Fields.Count - 1; j >= 0; j--)
                        if (at.Fields[j].IsMissing) {
                            Console.WriteLine("Removing field {0}.{1}", at.Name, at.Fields[j].Name);
                            at.Review = true;
                            at.Fields.RemoveAt(j);
                            }
                    // missingfields have been removed, ie, this type has fields for all the fields in the CS code.
                    var realFields = at.Type.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int j = 0; j < realFields.Length; j++) {
                        var fi = realFields[j];
                        if (NeedField(fi) && !at.Fields.Any(a => a.IsForMember(fi))) {
                            Console.WriteLine("Adding field {0}.{1}", at.Name, fi.Name);
                            at.Fields.Add(new AuField(at, fi, null));
                            at.Review = true;
                            }
                        }
                    var realProps = at.Type.GetProperties(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int j = 0; j < realProps.Length; j++) {
                        var pi = realProps[j];
                        if (pi.GetCustomAttribute<AuIncludeAttribute>() != null && !at.Fields.Any(a => a.IsForMember(pi))) {
                            Console.WriteLine("Adding field {0}.{1}", at.Name, pi.Name);
                            at.Fields.Add(new AuField(at, null, pi));
                            at.Review = true;
                            }
                        }
                    // Each field marked ForClosure pulls in the description of its own type and of
                    // that type's element types.
                    foreach (var f in at.Fields)
                        if (f.ForClosure) {
                            var tt = TryGet(f.MType);
                            if (tt == null) {
                                tt = Get(f.MType);
                                if (tt.Kind == ETypeKind.Class || tt.Kind == ETypeKind.Struct)
                                    Console.WriteLine("Adding type {0} (1)", f.MType.Name);
                                }
                            if (!types.Contains(tt)) {
                                types.Add(tt);
                                tt.Review = true;
                                }
                            // Element types under System., and primitives, are left out. Enums and
                            // arrays are added without a log line.
                            foreach (var mt in tt.ElemType) {
                                tt = TryGet(mt.Type) ?? Get(mt.Type);
                                if (!types.Contains(tt) && !mt.Type.FullName.StartsWith("System.")
                                   && tt.Kind != ETypeKind.Primitive) {
                                    if (tt.Kind != ETypeKind.Enum && !tt.Type.IsArray)
                                        Console.WriteLine("Adding type {0} (2)", tt.Name);
                                    tt.Review = true;
                                    types.Add(tt);
                                    }
                                }
                            }
                    }
                // Adds direct subclasses found in the scanned assemblies, unless they are marked
                // [Skip].
                foreach (var t in lst2.Where(a => a.BaseType == at.Type)) {
                    if (t.HasAttribute<SkipAttribute>())
                        continue;
                    var at2 = TryGet(t) ?? Get(t);
                    if (!types.Contains(at2)) {
                        Console.WriteLine("Adding type {0} (3)", at2.Name);
                        at2.Review = true;
                        types.Add(at2);
                        }
                    }
                // Adds a base type outside System. unless it is a List kind.
                if (at.Type.BaseType != null && !at.Type.BaseType.FullName.StartsWith("System.")) {
                    var at2 = TryGet(at.Type.BaseType) ?? Get(at.Type.BaseType);
                    if (!types.Contains(at2) && at2.Kind!=ETypeKind.List) {
                        Console.WriteLine("Adding type {0} (4 from {1})", at2.Name, at.Type.Name);
                        at2.Review = true;
                        types.Add(at2);
                        }
                    }
                }
            }

        /// <summary>
        /// Leaves out fields whose names start with "_", auto-property backing fields and fields
        /// with no FullName, such as generic parameters. It also leaves out delegates,
        /// compiler-generated types, EventHandler&lt;T&gt;, Action&lt;T&gt;, and reflection,
        /// threading and security types.
        /// </summary>
        static bool NeedField(FieldInfo fi) {
            if (fi.Name.StartsWith("_"))
                return false;
            if (fi.Name.Contains("__BackingField"))
                return false;
            var typeName = fi.FieldType.FullName;
            if (typeName == null)
                return false;
            if (fi.FieldType.BaseType == typeof(MulticastDelegate))
                return false;
            if (typeName.Contains("<>"))
                return false;
            if (typeName.StartsWith("System.EventHandler`1"))
                return false;
            if (typeName.StartsWith("System.Action`1"))
                return false;
            if (typeName.StartsWith("System.Reflection.") || typeName.StartsWith("System.Threading.") || typeName.StartsWith("System.Security."))
                return false;
            return true;
            }

        public override string ToString() => "AuType:\"" + Name + "\"";

        // Refelction does not function when methods are running in interpreted mode. Migrating to manual
        // IL generation, which is more work but will allow us to run in intepreter mode.
        Func<ByteStm,object> AssembleFromBytesFunc() {
            var      type   = Type;
            var      sType  = typeof(ByteStm);
            var      rType  = typeof(object);
            var      ilw    = new ILWriter(rType, new[] { sType }, new[] { "bstm" }, false);
            var      name   = type.Name;
            var      fExpand = true;
            var      bExpand = true;

            if (type.IsEnum) {
                type = Enum.GetUnderlyingType(type);
                bExpand = Marshal.SizeOf(type) <= 4;
                if (mElemType!=null && mElemType.Length>0) {
                    type = mElemType[0].Type;
                    fExpand = Marshal.SizeOf(type) <= 4;
                    }
                if (type == typeof(int) || type == typeof(short) || type == typeof(ushort) || type == typeof(byte) ||type == typeof(sbyte) )
                    name = "IntV";    // must do 0-7 size coding, to shave size.
                else
                    name = type.Name;
                }
            if (type == typeof(byte[]))
                name="ByteArray";
            MethodInfo mi = sType.GetMethod("Read" + name);
            if (mi == null) {
                mi = type.GetMethod("FromByteStm", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi == null)
                    throw new CodingError(22, type.FullName);
                }
            ilw.Load("bstm").Call(mi);
            if (fExpand!=bExpand)
                ilw.Convert(bExpand?"U4":"U8");    // read Int returns U8, need U4 here
            ilw.Box(Type);
            ilw.Return(null).Finish();
            return (Func<ByteStm, object>)ilw.Compile(typeof(Func<ByteStm,object>));
            }

        // Refelction does not function when methods are running in interpreted mode. Migrating to manual
        // IL generation, which is more work but will allow us to run in intepreter mode.
        Action<object,ByteStm> AssembleToBytesFunc() {
            var    type      = Type;
            var    bstmType  = typeof(ByteStm);
            var    voidType  = typeof(object);
            var    ilw       = new ILWriter(null, new[] { voidType, bstmType }, new[] { "obj", "bstm" }, false);
            var    name      = type.Name;
            if (type.IsEnum) {
                type = Enum.GetUnderlyingType(type);
                if (type == typeof(int) || type == typeof(short) || type == typeof(ushort) || type == typeof(byte) ||type == typeof(sbyte) )
                    name = "IntV";    // must do 0-7 size coding, to shave size.
                else
                    name = type.Name;
                }
            if (type == typeof(byte[]))
                name="ByteArray";
            MethodInfo mi = bstmType.GetMethod("Write" + name);
            // With a Write method on ByteStm, bstm is pushed before the value; ToByteStm below
            // takes the value first.
            if (mi != null) {
                ilw.Load("bstm").Load("obj");
                ilw.UnboxAny(type);
                }
            else {
                mi = type.GetMethod("ToByteStm", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (mi == null)
                    throw new CodingError(18, type.FullName);
                ilw.Load("obj").UnboxAny(type).Load("bstm");
                }
            ilw.Call(mi);
            ilw.Return(null).Finish();
            return (Action<object, ByteStm>)ilw.Compile(typeof(Action<object,ByteStm>));
            }

    }
}
