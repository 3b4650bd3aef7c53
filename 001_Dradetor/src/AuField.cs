/*
 * Describes one reflected member of an AuType, either a field or a property, and derives how it is
 * cloned, serialized by AuCurl and streamed. The constructor derives AltName by stripping naming
 * prefixes, and that AltName is used to find companion properties such as "OwnerGuid" or "OwnerId"
 * through which references are restored. FieldInfo, PropertyInfo, defaults, names and tactics are
 * resolved lazily and cached, each with its own "not yet computed" sentinel. Each tactic is a
 * switch on Tag, so adding a tag means updating every switch here.
 */
using Dradetor.Internal;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace Dradetor
{
    public class AuField : IField {

        public AuType Owner;
        string mName;
        string mFullname;
        /// <summary>
        /// Str.Undef marks "not looked up yet"; FName later sets Str.Nil to mean "looked up, no
        /// attribute".
        /// </summary>
        Str mFName = Str.Undef;
        /// <summary>
        /// -1 marks an uncomputed position in Owner.AllFields.
        /// </summary>
        int mIndex = -1;
        bool mDefaultChecked = false;
        object mDefault;

        /// <summary>
        /// Companion setters are found once on first use; the NeedsStack flags record that the
        /// property expects a tuple of the key plus the stack list instead of the bare key.
        /// </summary>
        PropertyInfo mGuidSetter;
        bool mGuidSetterNeedsStack;
        PropertyInfo mIdSetter;
        bool mIdSetterNeedsStack;
        PropertyInfo mNameSetter;
        bool mNameSetterNeedsStack;

        public string Name { get => mName; set => mName = value; }
        public ESemantics Semantics => Column?.Semantics ?? 0;
        /// <summary>
        /// Built once and cached, e.g. "Shape.mSize" for an owner named Shape.
        /// </summary>
        public string FullName => mFullname ?? (mFullname = Owner.Name + "." + Name);

        public const BindingFlags BindFlags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// When pi is given, fi is ignored and mFI stays null, so FI remains null for every
        /// property-backed member.
        /// </summary>
        public AuField(AuType type, FieldInfo fi, PropertyInfo pi = null) {
            Owner = type;
            if (pi != null) {
                mPI = pi;
                Name = pi.Name;
                IsProperty = true;
            } else {
                mFI = fi;
                Name = fi.Name;
            }

            // Examples: "mCount" gives "Count", "miCount" fails this test because 'i' is lowercase
            // and later gives "Count", "mptOrigin" gives "Origin"; names like "mode" get no
            // AltName.
            if (Name.Length > 1 && Name.StartsWith("m") && char.IsUpper(Name[1])) {
                AltName = Name.Substring(1);
            } else if (Name.EndsWith(">k__BackingField")) {
                // auto-property backing field
                AltName = Name.Substring(1, Name.Length - (1+16));
            } else if (Name.Length > 2 && (Name.StartsWith("mi") || Name.StartsWith("mc") || Name.StartsWith("mf")) && char.IsUpper(Name[2])) {
                AltName = Name.Substring(2);
            } else if (Name.Length > 3 && Name.StartsWith("mpt") && char.IsUpper(Name[3])) {
                AltName = Name.Substring(3);
            }

            // Tag starts Undef and is expected to be set after construction; only a member named
            // exactly "mRung" is tagged here.
            Tag = EFieldTag.Undef;
            if (Name == "mRung") Tag = EFieldTag.Rung;
        }

        public AuField() {}

        public bool IsForMember(MemberInfo mi) {
            // Compares references against whichever of the field or property this member wraps.
            return mi == (MemberInfo)mFI || mi == (MemberInfo)mPI;
        }
        public int Index {
            get {
                // The position is cached only once found; if this member is not in AllFields,
                // IndexOf keeps returning -1 and the lookup repeats.
                if (mIndex == -1)
                    mIndex = Owner.AllFields.IndexOf(this);
                return mIndex;
            }
        }

        /// <summary>
        /// A missing member reads as null rather than throwing.
        /// </summary>
        public object GetValue(object target) {
            if (IsProperty)
                return PI.GetValue(target);
            else if (FI != null)
                return FI.GetValue(target);
            else
                return null;
        }
        public void SetValue(object target, object value) {
            // A member absent from the type can still be stored when the target is a Bag, keyed by
            // AltName.
            if (IsMissing) {
                if (AltName != null && target is Bag bag)
                    DataUtil.Set(bag, AltName, value);
                return;
            }
            // At most two tries: a direct set, then after any exception a Converter.Convert to
            // MType and one retry; if both fail the value is silently not set.
            for (int ii = 0; ii < 2; ++ii) {
                try {
                    if (IsProperty)
                        PI.SetValue(target, value);
                    else
                        FI.SetValue(target, value);
                    break;
                } catch (Exception) { }
                try {
                    value = Converter.Convert(value, MType);
                } catch { }
            }
        }

        public void SetByGuid(object target, Guid guid, List<object> stack = null) {
            // The companion property is "<AltName or Name>Guid", e.g. field "mOwner" looks for
            // "OwnerGuid".
            if (mGuidSetter == null) {
                mGuidSetter = Owner.Type.GetProperty((AltName ?? Name) + "Guid", BindFlags);
                if (mGuidSetter == null)
                    Except.Incomplete("Missing: {0}.{1}Guid", Owner.Type.Name, AltName ?? Name);

                // Any non-Guid companion type is treated as taking Tuple<Guid, List<object>>.
                if (mGuidSetter.PropertyType != typeof(Guid))
                    mGuidSetterNeedsStack = true;

            }
            // With a tuple-taking setter, nothing is written unless a non-empty stack is supplied.
            if (mGuidSetterNeedsStack) {
                if (stack?.Count > 0)
                    mGuidSetter.SetValue(target, Tuple.Create(guid, stack));
            } else {
                mGuidSetter.SetValue(target, guid);
            }
        }

        public void SetById(object target, int id, List<object> stack = null) {
            if (mIdSetter == null) {
                // Tries the "Id" suffix first, then "UID".
                mIdSetter = Owner.Type.GetProperty((AltName ?? Name) + "Id", BindFlags) ?? Owner.Type.GetProperty((AltName ?? Name) + "UID", BindFlags);
                if (mIdSetter == null)
                    Except.Incomplete("Missing: {0}.{1}Id", Owner.Type.Name, AltName ?? Name);

                if (mIdSetter.PropertyType != typeof(int))
                    mIdSetterNeedsStack = true;
            }
            if (mIdSetterNeedsStack) {
                if (stack?.Count > 0)
                    mIdSetter.SetValue(target, Tuple.Create(id, stack));
            } else {
                mIdSetter.SetValue(target, id);
            }
        }

        /// <summary>
        /// Unlike the Guid and Id variants, stack is dereferenced without a null check when the
        /// companion property is not string-typed, so callers must pass a list then.
        /// </summary>
        public void SetByName(object target, string name, List<object> stack) {
            if (mNameSetter == null) {
                mNameSetter = Owner.Type.GetProperty((AltName ?? Name) + "Name", BindFlags);
                if (mNameSetter == null)
                    Except.Incomplete("Missing: {0}.{1}Name", Owner.Type.Name, AltName ?? Name);

                if (mNameSetter.PropertyType != typeof(string))
                    mNameSetterNeedsStack = true;
            }
            if (mNameSetterNeedsStack) {
                if (stack.Count > 0)
                    mNameSetter.SetValue(target, Tuple.Create(name, stack));
            } else {
                mNameSetter.SetValue(target, name);
            }
        }

        public object Default {
            get {
                // The flag is set first, so a member without AuDefaultAttribute caches null and is
                // not looked up again.
                if (!mDefaultChecked) {
                    mDefaultChecked = true;
                    if (FI != null || PI != null) {
                        var ca = IsProperty ? PI.GetCustomAttribute<AuDefaultAttribute>() : this.GetCustomAttribute<AuDefaultAttribute>();
                        if (ca != null) {
                            mDefault = ca.Default;
                            // The attribute's value is converted to the member's own type, so a
                            // literal given in another type comes back typed like the member.
                            mDefault = Converter.Convert(mDefault, IsProperty ? PI.PropertyType : FI.FieldType);
                        }
                    }
                }
                return mDefault;
            }
        }

        FieldInfo mFI;
        public FieldInfo FI {
            get {
                // Only fields declared on Owner.Type itself are found, because BindFlags includes
                // DeclaredOnly.
                if (mFI == null && !IsProperty)
                    mFI = Owner.Type.GetField(Name, BindFlags); // Defined here
                return mFI;
            }
        }
        PropertyInfo mPI;
        public PropertyInfo PI {
            get {
                if (mPI == null && IsProperty)
                    mPI = Owner.Type.GetProperty(Name, BindFlags); // Defined here
                return mPI;
            }
        }
        IProperty mPA;
        /// <summary>
        /// Resolved once through DataUtil by the member's name.
        /// </summary>
        public IProperty Prop =>
            mPA ?? (mPA = DataUtil.GetProp(Owner.Type, MI.Name));

        public MemberInfo MI =>
            !IsProperty ? (MemberInfo)FI : (MemberInfo)PI;

        AuType mFieldAuType;
        public AuType FieldAuType {
            get {
                if (mFieldAuType == null) {
                    if (IsProperty) {
                        mFieldAuType = AuType.Get(PI.PropertyType);
                    } else {
                        // A missing plain field falls back to string's AuType.
                        mFieldAuType = FI != null ? AuType.Get(FI.FieldType) : AuType.Get(typeof(string));
                    }
                }
                return mFieldAuType;
            }
            set { mFieldAuType = value; }
        }

        [Skip]
        public Str FName {
            get {
                // Returns the cached value, including Str.Nil for "no NomAttribute".
                if (mFName != Str.Undef)
                    return mFName;

                mFName = Str.Nil;

                NomAttribute ca = null;
                if (MI != null) {
                    if ((ca = this.GetCustomAttribute<NomAttribute>()) != null)
                        mFName = ca.Str;
                }
                return mFName;
            }
        }

        ECloneTactic mClone;
        internal ECloneTactic CloneTactic {
            get {
                // Undef means not computed; the Incomplete fallbacks below return Skip without
                // caching, so those cases are re-evaluated on every read.
                if (mClone != ECloneTactic.Undef)
                    return mClone;

                var fft = FieldAuType.Type;
                switch (Tag) {
                case EFieldTag.Std:
                case EFieldTag.StdOrDefault:
                case EFieldTag.Costly:
                    // Reference types are split by kind: byte arrays and real arrays copy into a
                    // new array, other lists and dictionaries use a copy constructor, classes
                    // clone deeply, and Nullable is copied as is.
                    if (FieldAuType.IsReferenceType) {
                        switch (FieldAuType.Kind) {
                        case ETypeKind.ByteArray:
                            mClone = ECloneTactic.CopyArray;
                            break;
                        case ETypeKind.List:
                            if (fft.IsArray)
                                mClone = ECloneTactic.CopyArray;
                            else
                                mClone = ECloneTactic.CopyConstruct;
                            break;
                        case ETypeKind.Dict:
                            mClone = ECloneTactic.CopyConstruct;
                            break;
                        case ETypeKind.Class:
                            mClone = ECloneTactic.DeepCopy;
                            break;
                        case ETypeKind.Nullable:
                            mClone = ECloneTactic.ShallowCopy;
                            break;
                        default:
                            Except.Incomplete("CloneTactic for {0}.{1}", Owner.Name, Name);
                            return ECloneTactic.Skip;
                        }
                    } else {
                        // A value type with its own parameterless Clone returning the same type is
                        // cloned through it; otherwise assigning the struct copies it.
                        MethodInfo mi = fft.GetMethod("Clone", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[0], null);
                        if (mi != null && mi.ReturnType == fft) {
                            mClone = ECloneTactic.DeepCopy;
                        } else {
                            mClone = ECloneTactic.ShallowCopy;
                        }
                    }
                    break;
                // Reference-style tags share the referenced object with the original instead of
                // cloning it.
                case EFieldTag.ByName:
                case EFieldTag.ById:
                case EFieldTag.ByGuid:
                case EFieldTag.Rung:
                    mClone = ECloneTactic.ShallowCopy;
                    break;
                case EFieldTag.Computed:
                case EFieldTag.SkipForNow:
                    mClone = ECloneTactic.Skip;
                    break;
                // Filled from the parent copy on the cloning stack rather than from the source.
                case EFieldTag.Uplink:
                    mClone = ECloneTactic.Uplink;
                    break;
                case EFieldTag.BinaryOnly:
                    mClone = ECloneTactic.Skip;
                    break;
                default:
                    Except.Incomplete("CloneTactic for {0}.{1}", Owner.Name, Name);
                    return ECloneTactic.Skip;
                }
                return mClone;
            }
        }

        ECurlTactic mCurl;
        public ECurlTactic CurlTactic {
            get {
                // Ambient below returns Skip without caching, so it is recomputed on each read.
                if (mCurl == ECurlTactic.Undef) {
                    switch (Tag) {
                    case EFieldTag.Std:
                        mCurl = ECurlTactic.Curl;
                        // Std enums are written numerically when they map to a column or carry
                        // [Flags].
                        if (SaveEnumAsNumber())
                            mCurl = ECurlTactic.Numeric;
                        break;
                    case EFieldTag.StdOrDefault:
                    case EFieldTag.Costly:
                        mCurl = ECurlTactic.SkipIfZero;
                        break;
                    case EFieldTag.Computed:
                    case EFieldTag.BinaryOnly:
                    case EFieldTag.SkipForNow:
                    case EFieldTag.Missing:
                    case EFieldTag.DBOnly:
                        mCurl = ECurlTactic.Skip;
                        break;
                    case EFieldTag.ByGuid:
                        mCurl = ECurlTactic.ByGuid;
                        break;
                    case EFieldTag.Uplink:
                        mCurl = ECurlTactic.Uplink;
                        break;
                    case EFieldTag.ByName:
                    case EFieldTag.ByIdOrName:
                    case EFieldTag.ByGuidOrName:
                        mCurl = ECurlTactic.ByName;
                        break;
                    case EFieldTag.ById:
                        mCurl = ECurlTactic.ById;
                        break;
                    case EFieldTag.ByUid:
                        mCurl = ECurlTactic.ByUid;
                        break;
                    case EFieldTag.WriteOnly:
                        mCurl = ECurlTactic.WriteOnly;
                        break;
                    case EFieldTag.Rung:
                        mCurl = ECurlTactic.Rung;
                        break;
                    case EFieldTag.Ambient:
                        return ECurlTactic.Skip;
                    default:
                        Except.Incomplete("Tactic not set for {0}.{1}", Owner.Name, AltName ?? Name);
                        break;
                    }
                }
                return mCurl;
            }
        }

        private bool SaveEnumAsNumber() {
            // Both conditions require an enum type; a plain enum with no column keeps the default
            // Curl tactic.
            return MType.IsEnum && (Column != null || MType.HasAttribute<FlagsAttribute>());
        }

        EStreamTactic mStream;
        public EStreamTactic StreamTactic {
            get {
                // Mirrors CurlTactic with one difference: WriteOnly is skipped when streaming,
                // while ByName streams the value itself.
                if (mStream == EStreamTactic.Undef) {
                    switch (Tag) {
                    case EFieldTag.Std:
                    case EFieldTag.StdOrDefault:
                    case EFieldTag.Costly:
                    case EFieldTag.ByName:
                    case EFieldTag.BinaryOnly:
                        mStream = EStreamTactic.Stream;
                        break;
                    case EFieldTag.ById:
                    case EFieldTag.ByUid:
                    case EFieldTag.ByIdOrName:
                        mStream = EStreamTactic.ById;
                        break;
                    case EFieldTag.ByGuid:
                    case EFieldTag.ByGuidOrName:
                        mStream = EStreamTactic.ByGuid;
                        break;
                    case EFieldTag.Uplink:
                        mStream = EStreamTactic.Uplink;
                        break;
                    case EFieldTag.Computed:
                    case EFieldTag.WriteOnly:
                    case EFieldTag.SkipForNow:
                    case EFieldTag.Missing:
                    case EFieldTag.DBOnly:
                        mStream = EStreamTactic.Skip;
                        break;
                    case EFieldTag.Rung:
                        mStream = EStreamTactic.Rung;
                        break;
                    case EFieldTag.Ambient:
                        return EStreamTactic.Ambient;
                    default:
                        Except.Incomplete("Tactic not set for {0}.{1}", Owner.Name, AltName ?? Name);
                        break;
                    }
                }
                return mStream;
            }
        }

        public bool ForClosure {
            get {
                // Members typed exactly as object never count, whatever their tag.
                if (MType.FullName == "System.Object")
                    return false;
                // True for tags carrying owned data or guid/name references; false for uplinks,
                // computed values, id-only references and rungs. Missing has no case and reaches
                // the default.
                switch (Tag) {
                case EFieldTag.Std:
                case EFieldTag.StdOrDefault:
                case EFieldTag.Costly:
                case EFieldTag.ByName:
                case EFieldTag.BinaryOnly:
                case EFieldTag.ByGuid:
                case EFieldTag.ByIdOrName:
                case EFieldTag.ByGuidOrName:
                case EFieldTag.DBOnly:
                    return true;
                case EFieldTag.Undef:
                case EFieldTag.Uplink:
                case EFieldTag.Computed:
                case EFieldTag.ById:
                case EFieldTag.ByUid:
                case EFieldTag.WriteOnly:
                case EFieldTag.Rung:
                case EFieldTag.SkipForNow:
                case EFieldTag.Ambient:
                    return false;
                default:
                    Except.Incomplete("AuField.ForClosure not set for {0}", Tag);
                    return false;
                }
            }
        }

        /// <summary>
        /// True, for example, for a property-backed member whose property is not declared on
        /// Owner.Type.
        /// </summary>
        public bool IsMissing => FI == null && PI == null;

        /// <summary>
        /// Uses the reflected member's declared type, not the runtime type of its value.
        /// </summary>
        public Type MType => 
            !IsProperty ? FI.FieldType : PI.PropertyType;

        [AuInclude]
        string MTypeName => XLator.NiceName(MType);

        public EFieldTag Tag;

        public string AltName; // mName stripped of any initial "m", "mi", "mc", "mf" or "mpt"

        public bool IsProperty;

        AuColumn mColumn;
        /// <summary>
        /// Only code in this assembly can attach a column; Semantics and SaveEnumAsNumber read it.
        /// </summary>
        public AuColumn Column {
            get { return mColumn; }
            internal set { mColumn = value; }
        }

        public override string ToString() {
            // Shows the display name of the member type from XLator.NiceName together with the raw
            // member name.
            return $"AuField:\"{MTypeName} {Name}\"";
        }
    }
}
