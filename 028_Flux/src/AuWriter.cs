/*
 * Writes an object graph to a ByteStm as a signature, a version byte, the root object and an
 * epilogue with the object count. WriteObj walks the values recursively. It passes each field's
 * declared AuType as the nominal type, so a runtime type is written only when it differs from that
 * type. Reference objects and type descriptions each get sequential ids in mObjId and mTypeId, so
 * a repeat is written as a short reference and a cycle ends. A class description can be deferred
 * through mPartial, and its field list is then written the first time an instance or an expanded
 * reference needs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Flux
{
    /// <summary>Serializer for <see cref="AuType"/>-enabled object graphs.</summary>
    public sealed class AuWriter : AuStream
    {
        private ByteStm mStm;
        private readonly object mObj;
        /// <summary>
        /// Maps each reference object already written to its id, compared by identity through
        /// RefEq, so an object reached twice is written only once.
        /// </summary>
        private readonly Dictionary<object, int> mObjId     = new Dictionary<object, int>(new RefEq());
        private readonly Dictionary<AuType, int> mTypeId    = new Dictionary<AuType, int>();
        /// <summary>
        /// Class types whose description was written with a -1 placeholder instead of fields; each
        /// is removed once its field list has been written.
        /// </summary>
        private readonly HashSet<AuType>         mPartial   = new HashSet<AuType>();

        /// <summary>
        /// Compares by reference and uses the identity hash, so graph objects that override Equals
        /// or GetHashCode are never merged.
        /// </summary>
        private sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(object o) { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o); }
        }

        public AuWriter(object obj)
        { mObj = obj; }

        /// <summary>
        /// Builds the stream once. Later calls return that same stream without reading the graph
        /// again, so changes made to the object after the first call are not seen.
        /// </summary>
        public ByteStm Save()
        {
            if (mStm != null)
                return mStm;

            mStm = new ByteStm();
            mStm.WriteInt32(mSign);
            mStm.WriteByte(5);  // StreamVersion
            // The root has no declared type, so WriteObj uses its runtime type and, for a
            // reference type, writes DerivedType with a full type description.
            WriteObj(mObj, null);
            Write(EToken.Epilogue);
            // Number of distinct reference objects registered, for example 3 for a root and two
            // other objects, however many ObjectRef tokens repeat them.
            mStm.WriteIntV(mObjId.Count);
            mStm.WriteString("EOF");
            return mStm;
        }

        void Write(EToken token)
        { mStm.WriteByte((byte)token); }

        void WriteObj(object obj, AuType nominal)
        {
            if (obj == null && nominal.IsReferenceType)
            {
                Write(EToken.Null);
                return;
            }

            bool nomDerived = true;
            // With no declared type, the runtime type is used and treated as derived, so its id is
            // written.
            if (nominal == null)
            {
                nominal = AuType.Get(obj.GetType());
                nomDerived = false;
            }

            int    objId;
            if (nominal.IsReferenceType)
            {
                // A repeated or cyclic reference becomes an ObjectRef carrying the id from its
                // first visit.
                if (mObjId.TryGetValue(obj, out objId))
                {
                    Write(EToken.ObjectRef);
                    mStm.WriteIntV(objId);
                    return;
                }

                // Ids run 0, 1, 2 in order of first visit. The object is registered before its
                // contents, so a cycle back to it finds the id.
                objId = mObjId.Count;
                mObjId[obj] = objId;
                if (obj.GetType() != nominal.Type)
                    nomDerived = false;

                // The runtime type equals the declared type, so only a token is written, plus the
                // deferred field list if this class was described earlier without one.
                if (nomDerived)
                {
                    Write(EToken.NominalType);
                    if (mPartial.Contains(nominal))
                    {
                        mPartial.Remove(nominal);
                        WriteFieldList(nominal);
                    }
                }
                else 
                {
                    // A subclass, or an object with no declared type: the runtime type's id
                    // follows, expanded so that its fields are described.
                    Write(EToken.DerivedType);
                    nominal = AuType.Get(obj.GetType());
                    WriteTypeId(nominal, true);
                }
            }

            // Value types skip the token and id above, so their contents follow with nothing in
            // front of them.
            switch (nominal.Kind)
            {
                case ETypeKind.Primitive:
                case ETypeKind.Enum:
                case ETypeKind.ByteArray:
                    nominal.ToBytes(obj, mStm);
                    break;
                
                case ETypeKind.Class:
                case ETypeKind.Struct:
                    // Field values carry no names. They follow one another in AllFields order, and
                    // Skip, Rung and Ambient fields add no bytes.
                    foreach (AuField fld in nominal.AllFields)
                    {
                        if (fld.StreamTactic == EStreamTactic.Skip)
                            continue;

                        object fldVal = fld.GetValue(obj);
                        switch (fld.StreamTactic)
                        {
                            case EStreamTactic.Rung: 
                                continue;
                            case EStreamTactic.Ambient: 
                                continue;
                            case EStreamTactic.Uplink:
                                // An uplink is written only when its target is already in the
                                // stream, which makes it an ObjectRef back. A target not yet
                                // reached is written as null and is not pulled in.
                                if (fldVal != null && !mObjId.ContainsKey(fldVal)) 
                                    fldVal = null;
                                WriteObj(fldVal, fld.FieldAuType);
                                break;

                            case EStreamTactic.Stream:
                                WriteObj(fldVal, fld.FieldAuType);
                                break;
                            case EStreamTactic.ById: 
                                // Only the key of the referenced object is stored, read from its
                                // Id field, with 0 standing for null.
                                int id = fldVal == null ? 0  : BA.GetField<int>(fldVal, "Id");
                                mStm.WriteIntV(id);
                                break;
                            case EStreamTactic.BySId:
                                // Same as ById but with a string Id, and null for a null
                                // reference.
                                string sid = fldVal == null ? null : BA.GetField<string>(fldVal, "Id");
                                mStm.WriteString(sid);
                                break;
                            case EStreamTactic.ByGuid: 
                                // Guid.Empty stands for a null reference.
                                Guid guid = fldVal == null ? Guid.Empty : BA.GetField<Guid>(fldVal, "Guid");
                                mStm.WriteGuid(guid);
                                break;
                            default:
                                Except.Incomplete("Can't write StreamTactic.{0}", fld.StreamTactic);
                                break;
                        }
                    }
                    break;

                case ETypeKind.List:
                case ETypeKind.IArray:
                    System.Collections.IList list = (System.Collections.IList)obj;
                    AuType elemType = nominal.ElemType[0];
                    // A default ImmutableArray has no backing array, so a Null token is written in
                    // place of a count.
                    if (nominal.Type.Name.StartsWith("ImmutableArray`1"))
                    {
                        bool isDefault = (bool)nominal.Type.GetProperty("IsDefault").GetValue(obj);
                        if (isDefault)
                        {
                            Write(EToken.Null);
                            return;
                        }
                    }
                    // The count comes first, then each item with the element type as nominal, so
                    // only items whose runtime type differs carry a type id.
                    mStm.WriteIntV(list.Count);
                    foreach (object item in list)
                        WriteObj(item, elemType);
                    break;

                case ETypeKind.Dict:
                    var dict = (System.Collections.IDictionary)obj;
                    AuType keyType = nominal.ElemType[0];
                    AuType valType = nominal.ElemType[1];
                    // The count, then keys and values alternating, each written with its own
                    // declared type.
                    mStm.WriteIntV(dict.Count);
                    foreach (System.Collections.DictionaryEntry item in dict)
                    {
                        WriteObj(item.Key,   keyType);
                        WriteObj(item.Value, valType);
                    }
                    break;
                default: 
                    Except.Incomplete("AuWriter.Write({0})", nominal.Kind); 
                    break;
            }
        }

        /// <summary>
        /// Writes a type's id, and the first time the type is seen also its description. -1 stands
        /// for no type, for example a class with no base.
        /// </summary>
        void WriteTypeId(AuType type, bool expanded)
        {
            if (type == null)
            {
                mStm.WriteIntV(-1);
                return;
            }

            // Only classes can be deferred, so every other kind is always described in full.
            if (!expanded && type.Kind != ETypeKind.Class)
                expanded = true;

            int typeId;
            // A known type costs just its id. If it was deferred and an expanded description is
            // now wanted, its field list follows the id.
            if (mTypeId.TryGetValue(type, out typeId))
            {
                mStm.WriteIntV(typeId);
                if (expanded && mPartial.Contains(type))
                {
                    mPartial.Remove(type);
                    WriteFieldList(type);
                }
                return;
            }

            // The id is registered before the description, so a type that refers back to itself
            // through a field or element type is written as that id.
            typeId = mTypeId.Count;
            mStm.WriteIntV(typeId);
            mTypeId[type] = typeId;

            switch (type.Kind)
            {
                case ETypeKind.Primitive:
                case ETypeKind.ByteArray:
                    Write(EToken.PrimType);
                    mStm.WriteString(type.Name);
                    break;
                case ETypeKind.Enum:
                    Write(EToken.EnumType);
                    mStm.WriteString(type.Name);
                    mStm.WriteString(Enum.GetUnderlyingType(type.Type).FullName);
                    break;
                case ETypeKind.List:
                case ETypeKind.IArray:
                    Write(EToken.ListType);
                    // Keeps the name up to its first '[', because the element type id that follows
                    // carries the argument. Array names are kept whole.
                    int li = type.Name.IndexOf('[');
                    if (type.Type.IsArray)
                        li = type.Name.Length;
                    mStm.WriteString(type.Name.Substring(0, li));
                    WriteTypeId(type.ElemType[0], expanded);
                    break;
                case ETypeKind.Dict:
                    Write(EToken.DictType);
                    int di = type.Name.IndexOf('[');
                    mStm.WriteString(type.Name.Substring(0, di));
                    WriteTypeId(type.ElemType[0], expanded);
                    WriteTypeId(type.ElemType[1], expanded);
                    break;
                case ETypeKind.Class:
                case ETypeKind.Struct:
                    Write(type.Kind == ETypeKind.Class ? EToken.ClassType : EToken.StructType);
                    mStm.WriteString(type.Name);
                    mStm.WriteIntV(type.Version);
                    // The base is described with the same expansion, ahead of this type's fields.
                    WriteTypeId(type.Base, expanded);
                    if (!expanded)
                    {
                        // Placeholder in place of the field count; the fields are written later,
                        // when mPartial is checked.
                        mStm.WriteIntV(-1);
                        mPartial.Add(type);
                    }
                    else
                    {
                        mPartial.Remove(type);
                        WriteFieldList(type);
                    }
                    break;
                default: 
                    Except.Incomplete("AuWriter.WriteTypeId({0})", type.Kind); 
                    break;
            }
        }

        void WriteFieldList(AuType type)
        {
            // Only the fields declared by this type, without Skip ones; base fields belong to the
            // base's own description.
            AuField[] fields = type.Fields.Where(a=>a.StreamTactic!=EStreamTactic.Skip).ToArray();
            mStm.WriteIntV(fields.Length);
            foreach (AuField field in fields)
            {
                mStm.WriteString(field.Name);
                mStm.WriteString(field.AltName);
                // Fields stored as an id, and Rung fields, which store nothing, need only a short
                // type entry, so a class type there may stay deferred.
                bool isId = field.StreamTactic == EStreamTactic.ById 
                         || field.StreamTactic == EStreamTactic.BySId
                         || field.StreamTactic == EStreamTactic.ByGuid
                         || field.StreamTactic == EStreamTactic.Rung;
                WriteTypeId(field.FieldAuType, !isId);
                mStm.WriteIntV((int)field.Tag);
            }
            // A base still described without fields gets its field list next, as its field values
            // are written with those of this type.
            if (type.Base != null && mPartial.Remove(type.Base))
                WriteFieldList(type.Base);
        }
    }

}
