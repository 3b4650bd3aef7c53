/*
 * Describes each serialisable member of a type through AuField, which resolves the member by
 * reflection, derives tag-driven tactics for cloning, curling and streaming, and writes values
 * with one conversion retry. AuClonerWriter turns an AuType's fields into a generated IL function
 * that clones an instance. A type with a parameterless Clone returning itself is simply delegated
 * to it. Otherwise the function constructs a new object, pushes it onto a per-thread stack, copies
 * each field by its CloneTactic, runs PostLoad and pops. The stack lets an Uplink field in a
 * nested clone point at the copy of the object that contains it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

// AuClonerWriter implements automatic memberwise cloning, using IL generation

namespace Flux
{
/// <summary>
/// Wraps one field or property of an AuType; member lookups and derived tactics are cached lazily
/// in the private fields below.
/// </summary>
public class AuField {
    public const BindingFlags BindFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
    /// <summary>
    /// Cached setter properties for the SetBy* methods; each NeedsStack flag records that the
    /// property does not take the plain key type, so it is given a tuple of key and stack.
    /// </summary>
    PropertyInfo mGuidSetter;
    bool mGuidSetterNeedsStack;
    PropertyInfo mIdSetter;
    bool mIdSetterNeedsStack;
    PropertyInfo mSIdSetter;
    PropertyInfo mNameSetter;
    bool mNameSetterNeedsStack;
    /// <summary>
    /// Lets Default read the attribute only once, even when the result is null.
    /// </summary>
    bool mDefaultChecked;
    object mDefault;
    FieldInfo mFI;
    PropertyInfo mPI;
    AuType mFieldAuType;

    public string        Name;
    // derived (at various times)
    ECloneTactic mClone = 0;
    ECurlTactic  mCurl = 0;
    EStreamTactic mStream = 0;
    int mIndex = -1;

    public EFieldTag Tag = EFieldTag.Undef;
    public string AltName;
    public bool IsProperty = false;
    
    public AuType Owner;

    /// <summary>
    /// When pi is given the member is a property and fi is ignored.
    /// </summary>
    public AuField(AuType type, FieldInfo fi, PropertyInfo pi = null) {
        Owner = type;
        if(pi != null) {
            mPI = pi;
            Name = pi.Name;
            IsProperty = true;
        } else {
            mFI = fi;
            Name = fi.Name;
        }
        // AltName strips the member prefix: "mFoo" gives "Foo", "<Foo>k__BackingField" (length 20)
        // gives Substring(1, 3) = "Foo", "miFoo" fails the first test because 'i' is lowercase and
        // gives "Foo" from the two-letter branch, and "mptFoo" reaches the last branch.
        if(Name.Length > 1 && Name.StartsWith("m") && char.IsUpper(Name[1]))
            AltName = Name.Substring(1, Name.Length-1);
        else if(Name.EndsWith(">k__BackingField"))
            AltName = Name.Substring(1, Name.Length-16-1);
        else if(Name.Length > 2 && (Name.StartsWith("mi") || Name.StartsWith("mc") || Name.StartsWith("mf")) && char.IsUpper(Name[2]))
            AltName = Name.Substring(2, Name.Length-2);
        else if(Name.Length > 3 && Name.StartsWith("mpt") && char.IsUpper(Name[3]))
            AltName = Name.Substring(3, Name.Length-3);
        
        // A member named exactly mRung is tagged automatically; every other tag is left Undef for
        // the caller to set.
        if(Name == "mRung")
            Tag = EFieldTag.Rung;
    }
    
    public AuField() {}
    
    public bool IsForMember(MemberInfo mi) { return mi == mFI || mi == mPI; }
    
    /// <summary>
    /// Position of this member in Owner.AllFields, cached after the first lookup; if it is not in
    /// the list IndexOf returns -1 and the search repeats on every call.
    /// </summary>
    public int        Index { get { if(mIndex == -1) mIndex = Owner.AllFields.IndexOf(this); return mIndex; }}
    // Get the value of a field.
    public object       GetValue(object target) {
        if(IsProperty)          return PI.GetValue(target);
        else if(FI != null)     return  FI.GetValue(target);
        else return null;
    }
    // Call this to set the value of a field.
    public void         SetValue(object target, object value) {
        // Passes a null dictionary, so any value for a missing member is discarded along with the
        // dictionary created for it.
        var p = (Dictionary<string,object>)null; SetValue(target, value, ref p);
    }

    /// <summary>
    /// When the member no longer exists on the type, a non-null value is kept in extra under
    /// AltName (or Name) instead of being set; the dictionary is created only when first needed.
    /// </summary>
    public void SetValue(object target, object value, ref Dictionary<string, object> extra) {
        if(IsMissing) {
            if(value != null) {
                if(extra == null) extra = new Dictionary<string, object>();
                extra[AltName ?? Name] = value;
            }
            return;
        }
        // At most two attempts: if the first set throws, the value is converted to the member type
        // and set again. A failed conversion keeps the old value, and a second failure is
        // swallowed, leaving the member unchanged.
        for(int q=0; q<2; ++q) {
            try {
                if(IsProperty)    PI.SetValue(target, value);
                else                FI.SetValue(target, value);
            } catch(Exception) {
                try { value = Converter.Convert(value, MType); } catch { }
                continue;
            }
            break;
        }
    }
    
    /// <summary>
    /// Looks for a property named AltName (or Name) plus "Guid", e.g. "mOwner" gives "OwnerGuid".
    /// When that property is not of type Guid it receives Tuple(guid, stack), and nothing is set
    /// while the stack is empty.
    /// </summary>
    public void SetByGuid(object target, Guid guid, List<object> stack) {
        if(mGuidSetter == null) {
            mGuidSetter = Owner.Type.GetProperty((AltName?? Name) + "Guid", BindFlags);
            if(mGuidSetter == null)
                Except.Incomplete("Missing: {0}.{1}Guid", Owner.Type.Name, AltName?? Name);
            if(mGuidSetter.PropertyType != typeof(Guid))
                mGuidSetterNeedsStack = true;
        }
        if(mGuidSetterNeedsStack) {
            if(stack.Count > 0)
                mGuidSetter.SetValue(target, Tuple.Create(guid, stack));
        } else mGuidSetter.SetValue(target, guid);
    }
    /// <summary>
    /// Same pattern as SetByGuid with an "Id" property, falling back to "UID" (e.g. "OwnerId", then
    /// "OwnerUID"); a non-Int32 property gets Tuple(id, stack).
    /// </summary>
    public void SetById(object target, int id, List<object> stack) {
        if(mIdSetter == null) {
            mIdSetter = Owner.Type.GetProperty((AltName?? Name) + "Id", BindFlags)
                     ?? Owner.Type.GetProperty((AltName?? Name) + "UID", BindFlags);
            if(mIdSetter == null)
                Except.Incomplete("Missing: {0}.{1}Id", Owner.Type.Name, AltName?? Name);
            if(mIdSetter.PropertyType != typeof(Int32))
                mIdSetterNeedsStack = true;
        }
        if(mIdSetterNeedsStack) {
            if(stack.Count > 0)
                mIdSetter.SetValue(target, Tuple.Create(id, stack));
        } else mIdSetter.SetValue(target, id);
    }
    /// <summary>
    /// Sets the "IdStr" property directly; unlike the other SetBy methods there is no tuple or
    /// stack form.
    /// </summary>
    public void SetBySId(object target, string sid)
    {
        if(mSIdSetter == null) {
            mSIdSetter = Owner.Type.GetProperty((AltName?? Name) + "IdStr", BindFlags);
            if(mSIdSetter == null)
                Except.Incomplete("Missing: {0}.{1}IdStr", Owner.Type.Name, AltName?? Name);
        }
        mSIdSetter.SetValue(target, sid);
    }
    /// <summary>
    /// Same pattern with a "Name" property; a non-string property gets Tuple(name, stack) only when
    /// the stack is non-empty.
    /// </summary>
    public void SetByName(object target, string name, List<object> stack) {
        if(mNameSetter == null) {
            mNameSetter = Owner.Type.GetProperty((AltName?? Name) + "Name", BindFlags);
            if(mNameSetter == null)
                Except.Incomplete("Missing: {0}.{1}Name", Owner.Type.Name, AltName?? Name);
            if(mNameSetter.PropertyType != typeof(string))
                mNameSetterNeedsStack = true;
        }
        if(mNameSetterNeedsStack) {
            if(stack.Count > 0)
                mNameSetter.SetValue(target, Tuple.Create(name, stack));
        } else mNameSetter.SetValue(target, name);
    }
    /// <summary>
    /// Value of an AuDefaultAttribute on the member, converted to the member's type; null when
    /// there is no attribute or the member cannot be resolved.
    /// </summary>
    public object Default {
        get { if(!mDefaultChecked) {
                mDefaultChecked = true;
                if(FI != null || PI != null) {
                    AuDefaultAttribute p = IsProperty? PI.GetCustomAttribute<AuDefaultAttribute>() : FI.GetCustomAttribute<AuDefaultAttribute>();
                    if(p != null) {
                        mDefault = p.Default;
                        mDefault = Converter.Convert(mDefault, IsProperty ? PI.PropertyType : FI.FieldType);
                    }
                }
            }
            return mDefault;
        }
    }
    /// <summary>
    /// For a field, tries the exact name, then "m" plus the name (e.g. "Count" finds "mCount"),
    /// then the exact name on the direct base type, needed because BindFlags includes DeclaredOnly.
    /// </summary>
    public FieldInfo    FI { get {
        if(mFI == null && !IsProperty) {
            mFI = Owner.Type.GetField(Name, BindFlags);                                 // public fields
            if(mFI == null && !Name.StartsWith("m"))                                    // private m-prefix fields
                mFI = Owner.Type.GetField("m" + Name, BindFlags);
            if(mFI == null && Owner.Type.BaseType != null)                              // fields in base classes
                mFI = Owner.Type.BaseType.GetField(Name, BindFlags);
        }
        return mFI;
    }}
    /// <summary>
    /// Resolves the property by name on the owner, then on the direct base type.
    /// </summary>
    public PropertyInfo PI { get {
        if(mPI == null && IsProperty) 
            mPI = Owner.Type.GetProperty(Name, BindFlags);
        if(mPI == null && Owner.Type.BaseType != null)
            mPI = Owner.Type.BaseType.GetProperty(Name, BindFlags);
        return mPI;
    }}

    /// <summary>
    /// An unresolved member falls back to the AuType of string; the setter lets callers override
    /// the derived type.
    /// </summary>
    public AuType       FieldAuType {
        get { if(mFieldAuType == null) {
                if(IsProperty)
                    mFieldAuType = PI != null? AuType.Get(PI.PropertyType) : AuType.Get(typeof(string));    // type name is string
                else
                    mFieldAuType = FI != null? AuType.Get(FI.FieldType) : AuType.Get(typeof(string));       // type name is string
            }
            return mFieldAuType;
        }
        set { mFieldAuType = value; }
    }
    
    /// <summary>
    /// Cached after the first call. Std-like tags on reference types choose a tactic by kind; a
    /// List that is really an array is block-copied, and a class is cloned recursively. Value types
    /// are deep-copied only when they declare a parameterless Clone returning their own type. The
    /// default branches do not store a result, so they are evaluated again on each call.
    /// </summary>
    internal ECloneTactic CloneTactic { get {
        if(mClone == 0) {
            Type type = FieldAuType.Type;
            switch(Tag) {
            case EFieldTag.Std:
            case EFieldTag.StdOrDefault:
            case EFieldTag.Costly:
                if(FieldAuType.IsReferenceType)
                    switch(FieldAuType.Kind) {
                    case ETypeKind.ByteArray:   return mClone = ECloneTactic.CopyArray;
                    case ETypeKind.List:        return mClone = type.IsArray? ECloneTactic.CopyArray : ECloneTactic.CopyConstruct;
                    case ETypeKind.Dict:        return mClone = ECloneTactic.CopyConstruct;
                    case ETypeKind.Class:       return mClone = ECloneTactic.DeepCopy;
                    default:                    Except.Incomplete("CloneTactic for {0}.{1}", Owner.Name, Name); return ECloneTactic.Skip;
                    }
                else {
                    var clone = type.GetMethod("Clone", BindFlags, null, Type.EmptyTypes, null);
                    if(clone != null && clone.ReturnType == type)
                        return mClone = ECloneTactic.DeepCopy;
                    else
                        return mClone = ECloneTactic.ShallowCopy;
                }
            // Reference-like tags keep the same key or object reference in the copy.
            case EFieldTag.ByName:
            case EFieldTag.ById:
            case EFieldTag.ByGuid:
            case EFieldTag.BySId:
            case EFieldTag.Rung:
                                        return mClone = ECloneTactic.ShallowCopy;
            case EFieldTag.Computed:
            case EFieldTag.SkipForNow:
            case EFieldTag.Missing:
            case EFieldTag.CurlOnly:    return mClone = ECloneTactic.Skip;
            // Uplink fields are set from the cloning stack rather than copied from the source.
            case EFieldTag.Uplink:      return mClone = ECloneTactic.Uplink;
            case EFieldTag.BinaryOnly:  return mClone = ECloneTactic.Skip;
            default:                    Except.Incomplete("CloneTactic for {0}.{1}", Owner.Name, Name); return ECloneTactic.Skip;
            }
        }
        return mClone;
    }}
    
    /// <summary>
    /// Cached like CloneTactic; Ambient returns Skip without storing it, so it is re-evaluated on
    /// each call.
    /// </summary>
    public ECurlTactic CurlTactic { get {
        if(mCurl == 0)  
            switch(Tag) {
            case EFieldTag.Std:
            case EFieldTag.CurlOnly:                mCurl = ECurlTactic.Curl;                   break;
            case EFieldTag.StdOrDefault:
            // StdOrDefault and Costly members are left out when their value is zero.
            case EFieldTag.Costly:                  mCurl = ECurlTactic.SkipIfZero;             break;
            case EFieldTag.Computed:
            case EFieldTag.BinaryOnly:
            case EFieldTag.SkipForNow:
            case EFieldTag.Missing:                 mCurl = ECurlTactic.Skip;                   break;
            case EFieldTag.ByGuid:                  mCurl = ECurlTactic.ByGuid;                 break;
            case EFieldTag.Uplink:                  mCurl = ECurlTactic.Uplink;                 break;
            case EFieldTag.ByName:
            case EFieldTag.ByIdOrName:
            case EFieldTag.ByGuidOrName:            mCurl = ECurlTactic.ByName;                 break;
            case EFieldTag.ById:
            case EFieldTag.ByUID:                   mCurl = ECurlTactic.ById;                   break;
            case EFieldTag.BySId:                   mCurl = ECurlTactic.BySId;                  break;
            case EFieldTag.CurlByUid:               mCurl = ECurlTactic.ByUid;                  break;
            case EFieldTag.WriteOnly:               mCurl = ECurlTactic.WriteOnly;              break;
            case EFieldTag.Rung:                    mCurl = ECurlTactic.Rung;                   break;
            case EFieldTag.Ambient:                 return ECurlTactic.Skip;
            default:                                Except.Incomplete("Tactic not set for {0}.{1}", Owner.Name, AltName ?? Name); break;
            }
        return mCurl;
    }}
    /// <summary>
    /// Maps tags to stream handling; Ambient is again returned without caching.
    /// </summary>
    public EStreamTactic StreamTactic { get {
        if(mStream == 0) 
            switch(Tag) {
            case EFieldTag.Std:
            case EFieldTag.StdOrDefault:
            case EFieldTag.Costly:
            case EFieldTag.ByName:
            case EFieldTag.CurlByUid:
            case EFieldTag.BinaryOnly:              mStream = EStreamTactic.Stream;             break;
            case EFieldTag.ById:
            case EFieldTag.ByIdOrName:
            case EFieldTag.ByUID:                   mStream = EStreamTactic.ById;               break;
            case EFieldTag.BySId:                   mStream = EStreamTactic.BySId;              break;
            case EFieldTag.ByGuid:
            case EFieldTag.ByGuidOrName:            mStream = EStreamTactic.ByGuid;             break;
            case EFieldTag.Uplink:                  mStream = EStreamTactic.Uplink;             break;
            case EFieldTag.Computed:
            case EFieldTag.WriteOnly:
            case EFieldTag.SkipForNow:
            case EFieldTag.Missing:
            case EFieldTag.CurlOnly:                mStream = EStreamTactic.Skip;               break;
            case EFieldTag.Rung:                    mStream = EStreamTactic.Rung;               break;
            case EFieldTag.Ambient:                 return EStreamTactic.Ambient;
            default:                                Except.Incomplete("Tactic not set for {0}.{1}", Owner.Name, AltName ?? Name); break;
            }
        return mStream;
    }}
    /// <summary>
    /// Members typed exactly as object are always excluded; otherwise the tag decides, and tags
    /// missing from both lists report Incomplete and return false.
    /// </summary>
    public bool ForClosure { get {
        if(MType.FullName == "System.Object")
            return false;
        switch(Tag) {
        case EFieldTag.Undef:
        case EFieldTag.Uplink:
        case EFieldTag.Computed:
        case EFieldTag.ById:
        case EFieldTag.WriteOnly:
        case EFieldTag.Rung:
        case EFieldTag.SkipForNow:
        case EFieldTag.Ambient:
        case EFieldTag.CurlOnly:
        case EFieldTag.BySId:
            return false;
        case EFieldTag.Std:
        case EFieldTag.StdOrDefault:
        case EFieldTag.Costly:
        case EFieldTag.ByName:
        case EFieldTag.CurlByUid:
        case EFieldTag.BinaryOnly:
        case EFieldTag.ByGuid:
        case EFieldTag.ByIdOrName:
        case EFieldTag.ByGuidOrName:
            return true;
        default: 
            Except.Incomplete("AuField.ForClosure not set for {0}", Tag);
            return false;
        }
    }}

    /// <summary>
    /// True when neither a field nor a property of this name can be found, which makes SetValue
    /// divert the value into the extra dictionary.
    /// </summary>
    public bool IsMissing                   { get { return FI == null && PI == null; } }
    /// <summary>
    /// Requires the member to resolve; PI or FI is dereferenced directly.
    /// </summary>
    public Type MType                       { get { return IsProperty? PI.PropertyType : FI.FieldType; }}
    [AuInclude]
    string MTypeName                        { get { return MType.NiceName(); } }
    public override string ToString()      { return $"AuField:\"{MTypeName} {Name}\""; }
}

/// <summary>
/// Builds and compiles the per-type cloning delegate, and holds the runtime helpers that the
/// generated IL calls.
/// </summary>
class AuClonerWriter {
    /// <summary>
    /// Emits a Func&lt;object,object&gt; for mt; the IL reads the instance from "obj" and uses
    /// locals "src" and "dest".
    /// </summary>
    public static Func<object,object> WriteFor(AuType mt) {
        Type type = mt.Type;
        Type tcw = typeof(AuClonerWriter);
        Type to = typeof(object);

        ILWriter W = new ILWriter(to, new[] { to }, new[] { "obj" }, false);
        W.Declare("src", type).Declare("dest", type);
        
        // The lookup is DeclaredOnly, so a Clone inherited from a base class is not used here.
        var clone = type.GetMethod("Clone", BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
        // When the type clones itself, its Clone result is returned directly: no stack push, field
        // copying or PostLoad.
        if(clone != null && clone.ReturnType == type) {
            W.Load("obj").Cast(type);
            W.Call(clone);
        } else {
            // (type) obj
            W.Load("obj").Cast(type).Store("src");
            // The type must be constructible by W.New with no arguments.
            W.New(type).Store("dest");
            // Push(dest);
            W.Load("dest").Call(tcw, "Push", to);
        
            // dest.field = ...
            W.Load("dest");
            // "dest" was loaded once before the loop and stays on the evaluation stack throughout.
            // Each case Dups it before storing a field, so it remains there for the final Return;
            // any new case must leave the stack in that shape.
            foreach(AuField F in mt.AllFields) {
                // Only FI is used here, so the emitted copies work on fields.
                FieldInfo fi = F.FI;
                switch(F.CloneTactic) {
                case ECloneTactic.Skip:     { continue; }
                // dest.field = src.field;
                case ECloneTactic.ShallowCopy:      W.Dup().LoadField("src", fi).StoreField(fi); continue;
                // dest.field = (type) CloneImp(src.field);
                case ECloneTactic.DeepCopy:         EmitCloneObj(W, fi);  continue;
                // Copies a null source array as nothing: dest keeps whatever its constructor
                // assigned.
                case ECloneTactic.CopyArray:        EmitCopyArray(W, fi); continue;
                // After copy-construction, a collection with a single reference-type element type
                // has each element replaced by its own clone; this runs even when the source was
                // null, which is why CloneElemsOfVector returns on null.
                case ECloneTactic.CopyConstruct:    EmitCopyConstruct(W, fi);
                                                    AuType feet = AuType.Get(fi.FieldType);
                                                    if(feet.ElemType.Length == 1 && feet.ElemType[0].IsReferenceType) {
                                                        W.Dup().LoadField(fi).Call(tcw, "CloneElemsOfVector", typeof(System.Collections.IList));
                                                    }
                                                    continue;
                // PeekUp gives the object one level up on the cloning stack; the result goes
                // through Is(fi.FieldType) before being stored.
                case ECloneTactic.Uplink:           
                    W.Dup().Call(tcw, "PeekUp").Is(fi.FieldType);
                    W.StoreField(fi);
                    continue;
                default:
                    Except.Incomplete("CloneTactic {0}", F.CloneTactic);
                    break;
                }
            }
            // A PostLoad method, when found, runs on the finished copy before it leaves the stack.
            MethodInfo pl = ILWriter.FindMethod(type, "PostLoad");
            if(pl != null) W.Dup().Call(pl);
            // return Pop();
            W.Call(tcw, "Pop");
        }
        W.Return();
        W.Finish();
        return (Func<object,object>) W.Compile(typeof(Func<object,object>));
    }

    /// <summary>
    /// Counter that gives every emitted null-check label a unique name across all generated
    /// methods.
    /// </summary>
    static int snLabel = 0;

    /// <summary>
    /// Dispatches on the runtime type, so a field declared as a base class is cloned as its actual
    /// subclass through that type's own CloneFunc.
    /// </summary>
    static object  CloneImp(object obj) {                   // CloneImp is polymorphic recursive -- it calls itself
        if(obj == null)
            return null;
        return AuType.Get(obj.GetType()).CloneFunc(obj);
    }
    /// <summary>
    /// Dups dest, loads and boxes src.fi for the object-typed CloneImp call, and casts the result
    /// back to the field type before storing.
    /// </summary>
    static void     EmitCloneObj(ILWriter W, FieldInfo fi) {             // CloneImp(src.fi) --> dest.fi
        Type to = typeof(object);
        W.Dup(); 
        W.LoadField("src", fi).Box(fi.FieldType);
        W.Call(typeof(AuClonerWriter), "CloneImp", to);
        W.Cast(fi.FieldType);
        W.StoreField(fi);
    }
    /// <summary>
    /// Skips everything when src.fi is null. Otherwise it allocates a new array of the same shape
    /// and block-copies it with Array.Copy, so the elements themselves are shared, not cloned.
    /// </summary>
    static void     EmitCopyArray(ILWriter W, FieldInfo fi) {               // dest.fi = copy of src.fi
        string nul = "nul" + (++snLabel);
        Type artt = typeof(Array);
        Type itt = typeof(int);
        W.LoadField("src", fi).Brnull(nul);

        W.Dup(); 
        // Rank 2 reads both dimensions, e.g. an int[2,3] gives GetLength values 2 and 3 for new
        // int[2,3].
        switch(fi.FieldType.GetArrayRank()) {
        case 1:
            W.LoadField("src", fi).LoadLen();
            W.New(fi.FieldType);
            break;
        case 2:
            W.LoadField("src", fi).Load(0).Call(artt, "GetLength", itt);
            W.LoadField("src", fi).Load(1).Call(artt, "GetLength", itt);
            W.New(fi.FieldType, itt, itt);
            break;
        default:
            Except.Incomplete("Clone array of rank 3");
            break;
        }
        W.StoreField(fi);

        // Array.Copy(source, destination, length): the destination is the array just stored in
        // dest.fi.
        W.LoadField("src", fi).LoadField("dest", fi);
        W.LoadField("src", fi);
            // For rank 2 the total Length (6 in the int[2,3] example) copies every element in
            // row-major order.
            if(fi.FieldType.GetArrayRank() == 1)
                W.LoadLen();
            else
                W.Call(artt, "get_Length");                            
        W.Call(artt, "Copy", artt, artt, itt);
        W.MarkLabel(nul);                   // <---- null array
    }
    /// <summary>
    /// Takes the first public constructor with one parameter that accepts the field type, e.g. a
    /// List&lt;T&gt;(IEnumerable&lt;T&gt;) constructor matches while List&lt;T&gt;(int capacity)
    /// does not.
    /// </summary>
    static void EmitCopyConstruct(ILWriter W, FieldInfo fi) {        // dest.fi = new T(src.fi)
        ConstructorInfo copyCons = null;
        foreach(var cc in fi.FieldType.GetConstructors()) {
            var pp = cc.GetParameters();
            if(pp.Length == 1 && pp[0].ParameterType.IsAssignableFrom(fi.FieldType))
              { copyCons = cc; break; }
        }
        if(copyCons == null)
            Except.Incomplete("Cloning {0} needs a copy-constructor", fi.FieldType.FullName);
        string nul = "nul" + (++snLabel);
        // A null source skips the construction, leaving dest.fi as the constructor set it.
        W.LoadField("src", fi).Brnull(nul);
        
        W.Dup(); 
        W.LoadField("src", fi);
        W.New(fi.FieldType, copyCons);
        W.StoreField(fi);
        
        W.MarkLabel(nul);                   // <---- null obj
    }
        
    /// <summary>
    /// One cloning stack per thread, so concurrent clones on different threads do not see each
    /// other's entries.
    /// </summary>
    [ThreadStatic]
    static List<object> mCloning;
    static List<object> Cloning                 { get { return mCloning ?? (mCloning = new List<object>()); }}
    /// <summary>
    /// Entry below the top, i.e. the copy of the object whose field is being cloned. While P is
    /// cloned its copy P' is pushed; cloning its child C pushes C', and C's uplink then reads P'.
    /// Returns null when fewer than two entries exist.
    /// </summary>
    static object PeekUp()                      { return Cloning.Count < 2 ? null : Cloning[Cloning.Count-2]; }
    /// <summary>
    /// Replaces each element in place with its clone; null elements stay null through CloneImp.
    /// </summary>
    static void CloneElemsOfVector(IList list)  { if(list == null) return;
                                                    for(int q=0; q<list.Count; ++q) list[q] = CloneImp(list[q]); }
    /// <summary>
    /// Called from generated code right after dest is constructed, so nested clones can reach it
    /// through PeekUp.
    /// </summary>
    static void Push(object cloning)            { Cloning.Add(cloning); }        
    static void Pop()                           { Cloning.Pop(-1); }        
}
}
