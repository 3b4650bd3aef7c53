/*
 * Serializes an object graph to bytes and back: a signature and version byte, then the root
 * object, then an epilogue token with the count of distinct reference objects and a closing
 * string. AuWriter walks the graph and gives each reference-typed object an id when it first meets
 * it; later meetings write an ObjectRef with that id. Types get ids the same way and are described
 * inline at first use. AuReader repeats every step in the same order, so the object and type lists
 * on both sides must grow at the same points for ids to match. A class type may be written first
 * without fields (partial) and receive its field list at a later expanded mention.
 */
using System.Collections;
using System.IO;
using System.Runtime.Versioning;

namespace Dradetor;

/// <summary>
/// AuStream is a serialization tool that writes an object to disk, converting
/// all referenced objects including lists and dictionaries. It preserves
/// object references, saving a given object exactly once.
/// </summary>
public abstract class AuStream
	{
	protected AuStream()
		{
		}

	/// <summary>
	/// Written first by the writer and checked first by Load, which rejects the stream on a
	/// mismatch.
	/// </summary>
	protected const int mSign = 443493693;
	public const byte AuVersion = 5;
	/// <summary>
	/// Each token is stored as one byte, and the reader casts that byte straight back, so values
	/// must stay below 256.
	/// </summary>
	protected enum EToken : int
		{
		Null = 1,
		NominalType,
		DerivedType,
		ObjectRef,
		PrimType,
		ClassType,
		StructType,
		ListType,
		DictType,
		EnumType,
		Epilogue,
		Nullable,
		}

	public static void Save(object obj, string file)
		{
		// The whole stream is built in memory before the file is written.
		ByteStm stm = new AuWriter(obj).Save();
		File.WriteAllBytes(file, stm.Data);
		}

	public static void Save(object obj, Stream stm)
		{
		byte[] data = new AuWriter(obj).Save().Data;
		stm.Write(data, 0, data.Length);
		}

	public static object Load(Stream stm)
		{
		// Reads the rest of the stream into memory and loads it with no ambient objects.
		return new AuReader(new(stm.ReadAllBytes())).Load();
		}
	}

public sealed class AuReader : AuStream
	{
	/// <summary>
	/// Per-reader cache; class types described by the stream are stored here, so GetAuType returns
	/// the stream's description for the rest of this load.
	/// </summary>
	private readonly Dictionary<Type, AuType> mAuTypes = new();
	private object[] mAmbient;
	private byte mVersion;
	/// <summary>
	/// Objects in order of first appearance; an ObjectRef id indexes this list, so entries must be
	/// added exactly where the writer assigned ids.
	/// </summary>
	private List<object> mObjList = new();
	/// <summary>
	/// Types by stream id; an id equal to Count introduces a new type description.
	/// </summary>
	private List<AuType> mTypes = new();
	/// <summary>
	/// Class types read without a field list, whose fields come at a later expanded mention.
	/// </summary>
	private readonly HashSet<AuType> mPartial = new();
	private ByteStm mStm;
	/// <summary>
	/// Raised by each ReadObj call and lowered by its caller once the call returns.
	/// </summary>
	private int mNest;
	private int mRead;

	public AuReader(ByteStm stm)
		{
		mStm = stm;
		}

	public object Load(params object[] ambient)
		{
		// These objects supply the values of fields whose tactic is Ambient.
		mAmbient = ambient;
		if (mStm.ReadInt32() != mSign)
			Except.IOException("Not an AU file");
		this.mVersion = mStm.ReadByte();
		if (this.mVersion < 4)
			Except.IOException("Invalid AU version: This file was created by an\nobsolete version of Dradetor, and cannot be opened.");
		if (this.mVersion > AuVersion)
			Except.IOException("Invalid AU version: This file was created by a more\nrecent version of Dradetor, and cannot be opened.");
		// The root is read against object, so the writer's DerivedType token carries its real
		// type.
		object rval = ReadObj(GetAuType(typeof(object)), null);
		// Balances the increment made by the root ReadObj call.
		mNest -= 1;

		if (BA.DeveloperMC)
			{
			// The epilogue is checked only in this mode, and the closing string after the count is
			// never read.
			if (ReadToken() != EToken.Epilogue || mStm.ReadIntV() != mObjList.Count)
				throw new CodingError(2);
			}
		return rval;
		}

	EToken ReadToken()
		{
		return (EToken)mStm.ReadByte();
		}

	AuType GetAuType(Type type)
		{
		AuType t;
		if (!mAuTypes.TryGetValue(type, out t))
			mAuTypes[type] = t = new AuType(type);
		return t;
		}

	/// <summary>
	/// An id of -1 means no type, for example a class without a base. A known id returns the stored
	/// type. A new id must equal Count, because the writer numbers types consecutively. The
	/// expanded flag must match the one the writer used, since it decides whether a field list
	/// follows.
	/// </summary>
	AuType ReadTypeId(bool expanded = true)
		{
		int id = mStm.ReadIntV();
		if (id == -1)
			return null;
		if (id < mTypes.Count)
			{
			// A partial type referenced again in expanded form is followed by its field list
			if (expanded && mPartial.Contains(mTypes[id]))
				ReadFieldList(mTypes[id]);
			return mTypes[id];
			}

		if (id != mTypes.Count)
			Except.IOException("Unexpected type ID");

		AuType au = null;
		switch (ReadToken())
			{
			case EToken.PrimType:
				au = GetAuType(PX.FindType(mStm.ReadString()));
				mTypes.Add(au);
				break;

			case EToken.EnumType:
				au = GetAuType(PX.FindType(mStm.ReadString()));
				// Version 4 streams do not carry the underlying type name.
				if (mVersion >= 5)
					au.ElemType = [AuType.Get(PX.FindType(mStm.ReadString()))];
				mTypes.Add(au);
				break;

			case EToken.Nullable:
				// The writer numbers the Nullable before its inner type, so its slot is reserved
				// first; with 3 known types the Nullable gets id 3 and its inner type id 4.
				int slot = mTypes.Count;
				mTypes.Add(null);
				AuType nullable = ReadTypeId();
				Type ntype = typeof(Nullable<>).MakeGenericType(nullable.Type);
				mTypes[slot] = au = GetAuType(ntype);
				au.ElemType[0] = nullable;
				break;

			case EToken.ListType:
				string name = mStm.ReadString();
				Type ctype = PX.FindType(name);
				if (ctype.IsArray)
					{
					// Lists have a single FullType slot to hold the element type
					mTypes.Add(au = GetAuType(ctype));
					au.ElemType[0] = ReadTypeId();
					}
				else
					{
					// First we create an unspecific AuType for the list, since it may
					// have cyclic dependencies
					ntype = ctype.MakeGenericType(typeof(string));
					// Built with new rather than GetAuType, so the placeholder never enters the
					// cache.
					mTypes.Add(au = new AuType(ntype));
					AuType elem = ReadTypeId();
					au.ElemType[0] = elem;

					// Now we can create a precise type and replace the "unspecific" one
					ntype = ctype.MakeGenericType(elem.Type);
					// The same object is updated in place, so a cyclic reference to this id, which
					// holds this object, sees the final type.
					au.Type = ntype;
					mAuTypes[ntype] = au;
					}
				break;

			case EToken.DictType:
				{
				name = mStm.ReadString();
				ctype = PX.FindType(name);

				// We reserve the dictionary's slot in the AuType list ahead of time
				// in case the key or value type is cyclic
				slot = mTypes.Count;
				mTypes.Add(null);

				// DICTIONARIES
				AuType key = ReadTypeId();
				AuType val = ReadTypeId();
				ntype = ctype.MakeGenericType(key.Type, val.Type);
				mTypes[slot] = au = GetAuType(ntype);
				au.ElemType[0] = key;
				au.ElemType[1] = val;
				break;
				}

			case EToken.ClassType:
			case EToken.StructType:
				// A fresh AuType is built from the stream rather than taken from the native type,
				// because the stored fields may differ from the current class.
				au = new AuType();
				mTypes.Add(au);
				au.Fields = new();
				au.Type = PX.FindType(mStm.ReadString());
				mAuTypes[au.Type] = au;
				// The stored version is kept on the type alongside its fields.
				au.Version = mStm.ReadIntV();
				// The base is read with the same flag the writer used for it.
				au.Base = ReadTypeId(expanded);
				ReadFieldList(au);
				break;

			default:
				Except.IOException("Unknown type-type found");
				break;
			}
		return au;
		}

	void ReadFieldList(AuType au)
		{
		int count = mStm.ReadIntV();
		// -1 marks a partial type whose field list follows a later expanded mention.
		if (count == -1)
			{
			mPartial.Add(au);
			return;
			}
		mPartial.Remove(au);
		// Clearing lets a type that was partial take its full list.
		au.Fields.Clear();
		AuType native = AuType.Get(au.Type);
		for (int i = 0; i<count; i++)
			{
			string name = mStm.ReadString(), altName = mStm.ReadString();
			// The writer expands a field's type unless the field is kept by id, by guid or as ambient
			AuField af = native.GetField(altName ?? name);
			AuField f = new AuField()
				{
				Name = name,
				AltName = altName,
				FieldAuType = ReadTypeId(af?.StreamTactic is not (EStreamTactic.Ambient or EStreamTactic.ByGuid or EStreamTactic.ById)),
				Tag = (EFieldTag)mStm.ReadIntV(),
				Owner = au,
				};

			// IsProperty comes from the current type, because the stream does not carry it.
			if (af != null)
				f.IsProperty = af.IsProperty;
			au.Fields.Add(f);
			}
		// A base still partial is followed by its field list, as its field values come with ours
		if (au.Base != null && mPartial.Contains(au.Base))
			ReadFieldList(au.Base);
		}

	object ReadObj(AuType nominal, object premade = null)
		{
		// Every call raises mNest, including the early returns, and every caller lowers it again.
		mNest += 1;
		AuType original = nominal;

		// Only reference types carry a leading token; value-typed values are read directly.
		if (nominal.IsReferenceType)
			{
			switch (ReadToken())
				{
				case EToken.NominalType:
					// The writer follows NominalType with a field list only when the type was
					// still partial.
					if (mPartial.Remove(nominal))
						ReadFieldList(nominal);
					break;
				case EToken.Null:
					return null;
				case EToken.ObjectRef:
					int objid = mStm.ReadIntV();
					// A back-reference; the id is the index into mObjList.
					return mObjList[objid];
				case EToken.DerivedType:
					nominal = ReadTypeId();
					break;
				default:
					Except.IOException("AU stream damaged");
					break;
				}
			}

		object rval;
		switch (nominal.Kind)
			{
			case ETypeKind.Primitive:
			case ETypeKind.Enum:
			case ETypeKind.ByteArray:
				rval = nominal.FromBytes(mStm);
				// Values read against a value-typed nominal get no id, as the writer assigns ids
				// only for reference nominals.
				if (original.IsReferenceType)
					mObjList.Add(rval);
				return rval;

			case ETypeKind.Class:
			case ETypeKind.Struct:
				// The object is registered before its fields are read, so a field that refers back
				// to it resolves as an ObjectRef.
				rval = nominal.New();
				if (original.IsReferenceType)
					mObjList.Add(rval);
				foreach (AuField af in nominal.AllFields)
					{
					switch (af.StreamTactic)
						{
						case EStreamTactic.Skip:
							break;

						case EStreamTactic.Rung:
							// Nothing is stored for Rung; a fresh value comes from PX.NextRung.
							af.SetValue(rval, PX.NextRung());
							break;

						case EStreamTactic.Ambient:
							// The match is on exact runtime type, not subclasses; with no match
							// the field receives null.
							af.SetValue(rval, mAmbient.FirstOrDefault(a => a.GetType() == af.FieldAuType.Type));
							break;

						case EStreamTactic.Stream:
							af.SetValue(rval, ReadObj(af.FieldAuType));
							mNest -= 1;
							break;

						case EStreamTactic.ById:
							// The writer stores 0 when the field was null.
							af.SetById(rval, mStm.ReadIntV());
							break;

						case EStreamTactic.ByGuid:
							af.SetByGuid(rval, mStm.ReadGuid());
							break;

						case EStreamTactic.Uplink:
							af.SetValue(rval, ReadObj(af.FieldAuType));
							mNest -= 1;
							break;

						default:
							Except.Incomplete("Can't read StreamTactic.{0}", af.StreamTactic);
							break;
						}
					}
				if (nominal.PostLoad != null)
					nominal.PostLoad.Invoke(rval, BA.NoObjs);
				return rval;

			case ETypeKind.List:
				int count = mStm.ReadIntV();
				AuType elem_t = nominal.ElemType[0];
				if (nominal.Type.IsArray)
					{
					Array array = Array.CreateInstance(elem_t.Type, count);
					// Registered before its elements, so an element that refers back to the array
					// resolves.
					mObjList.Add(array);
					for (int i = 0; i<count; i++)
						{
						array.SetValue(ReadObj(elem_t), i);
						mNest -= 1;
						}
					return array;
					}
				else
					{
					IList list;
					if (premade != null)
						list = (IList)premade;
					else
						list = (IList)Activator.CreateInstance(nominal.Type, null);
					// Registered before its elements, matching the id the writer gave the list.
					mObjList.Add(list);
					for (int i = 0; i<count; i++)
						{
						list.Add(ReadObj(elem_t));
						mNest -= 1;
						}
					return list;
					}

			case ETypeKind.Dict:
				count = mStm.ReadIntV();
				IDictionary dict = (IDictionary)nominal.New();
				// Registered before its entries, matching the writer's id order.
				mObjList.Add(dict);
				AuType key_t = nominal.ElemType[0];
				AuType val_t = nominal.ElemType[1];
				for (int i = 0; i<count; i++)
					{
					object key = ReadObj(key_t);
					mNest -= 1;
					dict[key] = ReadObj(val_t);
					mNest -= 1;
					}
				return dict;

			default:
				Except.Incomplete("AuReader.ReadObj({0})", nominal.Kind);
				return null;
			}
		}
	}

public sealed class AuWriter : AuStream
	{
	object mObj;
	/// <summary>
	/// Compares by reference, so equal but distinct objects each get their own id.
	/// </summary>
	Dictionary<object, int> mObjId = new(new RefEq());
	Dictionary<AuType, int> mTypeId = new();
	ByteStm mStm;
	/// <summary>
	/// Class types written so far without a field list.
	/// </summary>
	HashSet<AuType> mPartial = new();
	sealed class RefEq : IEqualityComparer<object>
		{
		public new bool Equals(object a, object b) => ReferenceEquals(a, b);
		public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
		}
	public AuWriter(object obj)
		{
		mObj = obj;
		}

	public ByteStm Save()
		{
		// Repeated calls return the same stream without writing again.
		if (mStm != null)
			return mStm;

		mStm = new ByteStm();
		mStm.WriteInt32(mSign);
		mStm.WriteByte(AuVersion);
		WriteObj(mObj);
		Write(EToken.Epilogue);
		// The number of distinct reference objects, which Load compares in developer mode.
		mStm.WriteIntV(mObjId.Count);
		mStm.WriteString("EOF");
		return mStm;
		}

	void Write(EToken token)
		{
		mStm.WriteByte((byte)token);
		}

	void WriteObj(object obj, AuType nominal = null)
		{
		if (obj == null && nominal.IsReferenceType)
			{
			Write(EToken.Null);
			return;
			}

		bool exactMatch = true;
		// A root has no nominal type, so it is always written as DerivedType and matches the
		// reader's object nominal.
		if (nominal == null)
			{
			// We're writing a root object, whose type is always written explicitly
			nominal = AuType.Get(obj.GetType());
			exactMatch = false;
			}

		if (nominal.IsReferenceType)
			{
			// If the object has previously been written in this file, we write a reference
			int objid;
			if (mObjId.TryGetValue(obj, out objid))
				{
				Write(EToken.ObjectRef);
				mStm.WriteIntV(objid);
				return;
				}

			// This is a new object in the stream
			objid = mObjId.Count;
			mObjId[obj] = objid;

			if (obj.GetType() != nominal.Type)
				{
				exactMatch = false;
				}

			if (exactMatch)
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
				Write(EToken.DerivedType);
				nominal = AuType.Get(obj.GetType());
				// Written expanded because the reader reads a DerivedType's type with expanded
				// set.
				WriteTypeId(nominal, true);
				}
			}

		// A Nullable value is written as its underlying type.
		if (nominal.Kind == ETypeKind.Nullable)
			nominal = AuType.Get(Nullable.GetUnderlyingType(nominal.Type));

		switch (nominal.Kind)
			{
			case ETypeKind.Primitive:
			case ETypeKind.Enum:
			case ETypeKind.ByteArray:
				nominal.ToBytes(obj, mStm);
				break;

			case ETypeKind.Class:
			case ETypeKind.Struct:
				foreach (AuField af in nominal.AllFields)
					{
					if (af.StreamTactic == EStreamTactic.Skip)
						continue;

					// The value is fetched even for Rung and Ambient, which write nothing.
					object fieldval = af.GetValue(obj);
					switch (af.StreamTactic)
						{
						case EStreamTactic.Rung:
							break;

						case EStreamTactic.Ambient:
							break;

						case EStreamTactic.Stream:
							WriteObj(fieldval, af.FieldAuType);
							break;

						case EStreamTactic.Uplink:
							// Uplinks are only kept if their target is already in the stream
							if (fieldval != null && !mObjId.ContainsKey(fieldval))
								fieldval = null;
							WriteObj(fieldval, af.FieldAuType);
							break;

						case EStreamTactic.ById:
							// The referenced object's Id field is stored, or 0 for null.
							int id = fieldval == null ? 0 : PX.GetField<int>(fieldval, "Id");
							mStm.WriteIntV(id);
							break;

						case EStreamTactic.ByGuid:
							Guid guid = fieldval == null ? Guid.Empty : PX.GetField<Guid>(fieldval, "Guid");
							mStm.WriteGuid(guid);
							break;

						default:
							Except.Incomplete("Can't write StreamTactic.{0}", af.StreamTactic);
							break;
						}
					}
				break;

			case ETypeKind.List:
				IList list = (IList)obj;
				AuType elem_type = nominal.ElemType[0];
				// The count comes before the elements, and the reader uses it to size its loop.
				mStm.WriteIntV(list.Count);
				foreach (object o in list)
					WriteObj(o, elem_type);
				break;

			case ETypeKind.Dict:
				IDictionary dict = (IDictionary)obj;
				AuType key_type = nominal.ElemType[0];
				AuType val_type = nominal.ElemType[1];
				mStm.WriteIntV(dict.Count);
				foreach (DictionaryEntry de in dict)
					{
					WriteObj(de.Key, key_type);
					WriteObj(de.Value, val_type);
					}
				break;

			default:
				Except.Incomplete("AuWriter.Write({0})", nominal.Kind);
				break;
			}
		}

	private void WriteFieldList(AuType type)
		{
		// Skipped fields are left out of both the count and the list.
		var fields = type.Fields.Where(a => a.StreamTactic != EStreamTactic.Skip).ToArray();
		mStm.WriteIntV(fields.Length);
		foreach (AuField af in fields)
			{
			mStm.WriteString(af.Name);
			mStm.WriteString(af.AltName);
			// These tactics store no object of the field's type, so the type is written without
			// forcing a field list. The reader derives the same flag from the current field's
			// tactic.
			bool guidless = af.StreamTactic == EStreamTactic.Ambient
				|| af.StreamTactic == EStreamTactic.ByGuid
				|| af.StreamTactic == EStreamTactic.ById;
			WriteTypeId(af.FieldAuType, !guidless);
			mStm.WriteIntV((int)af.Tag);
			}
		// A base still described without fields gets its field list next, as its field values
		// are written with those of this type
		if (type.Base != null && mPartial.Remove(type.Base))
			WriteFieldList(type.Base);
		}

	void WriteTypeId(AuType type, bool expanded)
		{
		// -1 tells the reader that there is no type.
		if (type == null)
			{
			mStm.WriteIntV(-1);
			return;
			}

		// Pretend that non-Class types have reappeared
		if (!expanded && type.Kind != ETypeKind.Class)
			expanded = true;

		int id;
		if (mTypeId.TryGetValue(type, out id))
			{
			mStm.WriteIntV(id);
			if (expanded && mPartial.Contains(type))
				{
				mPartial.Remove(type);
				WriteFieldList(type);
				}
			return;
			}

		// The id is claimed before any nested type is written, which is why the reader reserves
		// slots for Nullable and Dict.
		id = mTypeId.Count;
		mStm.WriteIntV(id);
		mTypeId[type] = id;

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

			case ETypeKind.Nullable:
				Write(EToken.Nullable);
				WriteTypeId(type.ElemType[0], expanded);
				break;

			case ETypeKind.List:
				Write(EToken.ListType);
				// A generic name is cut at the first '[' so that only the definition is stored,
				// and the element types follow as ids. An array keeps its full name, brackets
				// included, because the reader finds that type directly and tests IsArray.
				int n = type.Name.IndexOf('[');
				if (type.Type.IsArray)
					n = type.Name.Length;
				mStm.WriteString(type.Name.Substring(0, n));
				WriteTypeId(type.ElemType[0], expanded);
				break;

			case ETypeKind.Dict:
				Write(EToken.DictType);
				n = type.Name.IndexOf('[');
				mStm.WriteString(type.Name.Substring(0, n));
				WriteTypeId(type.ElemType[0], expanded);
				WriteTypeId(type.ElemType[1], expanded);
				break;

			case ETypeKind.Class:
			case ETypeKind.Struct:
				// Force class types to appear at least twice in the file, once partial,
				// once full, and partial versions always before full versions
				Write(type.Kind == ETypeKind.Class ? EToken.ClassType : EToken.StructType);
				mStm.WriteString(type.Name);
				mStm.WriteIntV(type.Version);
				// The base is written with the same flag, which the reader mirrors.
				WriteTypeId(type.Base, expanded);
				if (!expanded)
					{
					// A count of -1 marks the type as partial for the reader.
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
	}
