/*
 * Serializes an object graph to a binary stream and reads it back, building objects through
 * reflection and matching fields by name so data stays readable after types change. Write stores a
 * signature and version, then WriteObject walks the graph; WriteTypeDesc writes each type's layout
 * once, and later uses write only its id. Read mirrors this with ReadObject and GetTypeDesc, using
 * PickTypeByName, field alternative names and converters to map stored names and types onto the
 * current ones. Writer and reader assign the same type ids and object ids because both count in
 * the same order, and XREF records rely on that. Dump prints a readable text view of the same
 * graph.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.CodeDom;

namespace Atom
{
	public class Swizzle
	{
		/// <summary>
		/// Fields marked this way are left out by GetFields, so they are never written, read or
		/// dumped.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field)]
		public class SkipAttribute : Attribute
		{
			public SkipAttribute() {}
		}
		/// <summary>
		/// Extra names a type or field may have carried before; the reader tries them when the
		/// stored name no longer matches.
		/// </summary>
		[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Field)]
		public class AltnameAttribute : Attribute
		{
			internal readonly string[] Names;
			public AltnameAttribute(params string[] s) { Names = s; }
		}
		/// <summary>
		/// Compared in GetFields: a field whose type carries a lower level than the owning type is
		/// left out.
		/// </summary>
		[AttributeUsage(AttributeTargets.Class)]
		public class LevelAttribute : Attribute
		{
			internal readonly int Level;
			public LevelAttribute(int n) { Level = n; }
		}
		/// <summary>
		/// Values of marked members are printed in Dump headers of nested class objects.
		/// </summary>
		[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
		public class LabelAttribute : Attribute
		{
			public LabelAttribute() {}
		}
		/// <summary>
		/// Parameterless method run on each object after its contents have been read.
		/// </summary>
		[AttributeUsage(AttributeTargets.Method)]
		public class PostLoadAttribute : Attribute
		{
			public PostLoadAttribute() {}
		}
		/// <summary>
		/// Parameterless method run on each object before it is written.
		/// </summary>
		[AttributeUsage(AttributeTargets.Method)]
		public class PreSaveAttribute : Attribute
		{
			public PreSaveAttribute() {}
		}

		/// <summary>
		/// When true, GetFields ignores LevelAttribute and includes every field that is not skipped
		/// or a delegate.
		/// </summary>
		public bool IgnoreLevel { get; set; }

		/// <summary>
		/// Ids in this range are fixed primitive type ids; ids for other types count up from 1
		/// below it.
		/// </summary>
		const int PRIMITIVE_FIRST = 0x8000;
		const int PRIMITIVE_LAST = 0x80ff;
		/// <summary>
		/// The order here must match the adtPrim table in the constructor, which numbers primitives
		/// by position.
		/// </summary>
		enum PrimType : int
		{
			Bool   = PRIMITIVE_FIRST,
			Double = PRIMITIVE_FIRST + 1,
			Float  = PRIMITIVE_FIRST + 2,
			Int    = PRIMITIVE_FIRST + 3,
			UInt   = PRIMITIVE_FIRST + 4,
			Short  = PRIMITIVE_FIRST + 5,
			UShort = PRIMITIVE_FIRST + 6,
			Long   = PRIMITIVE_FIRST + 7,
			ULong  = PRIMITIVE_FIRST + 8,
			String = PRIMITIVE_FIRST + 9,
			Char   = PRIMITIVE_FIRST + 10,
			Byte   = PRIMITIVE_FIRST + 11,
			SByte  = PRIMITIVE_FIRST + 12,
		};
		/// <summary>
		/// Stored as a ushort after each new type's name, so these values must stay stable.
		/// </summary>
		enum TypeKind : int
		{
			Primitive = 0,
			Class,
			Struct,
			Array,
			Dictionary,
			List,
			Nullable,
		};
		/// <summary>
		/// XREF marks a reference to an object already written; it is followed by that object's id.
		/// </summary>
		const int XREF = 0x8100, ARRAY = 0x8101;
		/// <summary>
		/// Fixed descriptors for built-in types, by Type for writing and by position for reading.
		/// </summary>
		Dictionary<Type,TypeDesc> mPrimitive = new Dictionary<Type,TypeDesc>();
		/// <summary>
		/// Old first namespace segment to new, filled by NamespaceRenamed and used by
		/// PickTypeByName.
		/// </summary>
		Dictionary<string,string> mAltNamespace = new Dictionary<string,string>();
		List<TypeDesc> mIDPrimitive = new List<TypeDesc>();

		Stream mStm;
		/// <summary>
		/// Object ids for the current pass; writing fills mObjID, reading fills mIDObj, and Dump
		/// uses both.
		/// </summary>
		Dictionary<Object,uint> mObjID = new Dictionary<object,uint>();
		Dictionary<uint,Object> mIDObj = new Dictionary<uint,object>();

		/// <summary>
		/// Type ids for the current pass; mIDType is indexed by id, with index 0 reserved.
		/// </summary>
		Dictionary<Type,TypeDesc> mTypeID = new Dictionary<Type,TypeDesc>();
		List<TypeDesc> mIDType = new List<TypeDesc>();
		/// <summary>
		/// Taken once when the instance is built, so assemblies loaded later are not searched by
		/// name.
		/// </summary>
		Assembly[] mAssys = AppDomain.CurrentDomain.GetAssemblies();

		/// <summary>
		/// Set from the stream on read; files below version 3 leave out type ids for non-class
		/// values.
		/// </summary>
		int mnVersion = 3;
		uint mnNextObj = 0;
		ushort mnNextType = 0;

		public Swizzle()
		{
			Type[] adtPrim =
			{
				typeof(Boolean), typeof(Double), typeof(Single),
				typeof(Int32), typeof(UInt32), typeof(Int16), typeof(UInt16), typeof(Int64), typeof(UInt64), typeof(string), typeof(char),
				typeof(Byte), typeof(SByte)
			};
			// Position n gets id PRIMITIVE_FIRST + n, e.g. Int32 at index 3 gets 0x8003, which
			// equals PrimType.Int.
			for (int n = 0; n < adtPrim.Length; n++)
			{
				var tdt = new TypeDesc
				{
					mType = adtPrim[n],
					mnID = (ushort)(n + PRIMITIVE_FIRST),
					mKind = TypeKind.Primitive
				};
				mPrimitive.Add(adtPrim[n], tdt);
				mIDPrimitive.Add(tdt);
			}
		}

		/// <summary>
		/// Reset before and after every Read and Write so ids start again for each stream.
		/// </summary>
		void Cleanup()
		{
			mTypeID.Clear();
			mIDType.Clear();
			mObjID.Clear();
			mIDObj.Clear();
			mnNextObj = 0;
			mnNextType = 0;
			// Fills slot 0 so the id equals the list index, since new type ids start at 1 and 0
			// stands for null.
			mIDType.Add(null);
		}

		// Type ids and names go out through the stream extensions, not through Write(Stream, Object).
		static void Write(Stream stm, ushort v) { Extensions.Write(stm, v); }
		static void Write(Stream stm, string s) { Extensions.Write(stm, s); }

		/// <summary>
		/// Round trip through memory, so PreSave and PostLoad methods run and shared references
		/// stay shared in the copy.
		/// </summary>
		public object DeepClone(object obj)
		{
			var mem = new System.IO.MemoryStream();
			Write(mem, obj);
			mem.Position = 0;
			return Read(mem);
		}

		class TypeDesc
		{
			public Type mType;
			public List<FieldDesc> mFields = new List<FieldDesc>();
			public ushort mnID;
			public ConstructorInfo mConstructor;
			public MethodInfo mPostLoad, mPreSave;
			public TypeKind mKind;
			public int mnRank;
			public TypeDesc mElemType, mElemType2;

			/// <summary>
			/// Prefers the parameterless constructor found on read, which may be non-public; value
			/// types have none there and go through Activator.
			/// </summary>
			public object MakeObject()
			{
				if (mConstructor == null)
					return Activator.CreateInstance(mType);
				else
					return mConstructor.Invoke(null);
			}
		}
		class FieldDesc
		{
			public FieldInfo mField;
			public TypeDesc mDiskType;
			public PrimitiveConverter.Converter mConverter;
			/// <summary>
			/// Set when a stored field has no current field or no converter; the value is still
			/// read to keep the stream in step, then dropped.
			/// </summary>
			public bool miSkipAssign;
		}

		/// <summary>
		/// A new type writes id, full name, kind and a kind-specific tail; a known type writes only
		/// its id. A primitive writes its id only when iAlwaysWrite is set, since a field's
		/// declared type already names it.
		/// </summary>
		TypeDesc WriteTypeDesc(Type type, bool iAlwaysWrite)
		{
			TypeDesc td;

			if (mPrimitive.TryGetValue(type, out td))
			{
				if (iAlwaysWrite)
					Write(mStm, td.mnID);
				return td;
			}

			if (type.IsPrimitive)
				throw new IOException(string.Format("Unhandled primitive type {0}", type));

			if (mTypeID.TryGetValue(type, out td))
			{
				Write(mStm, td.mnID);
				return td;
			}

			ushort id = 0;
			// The id is taken and stored before recursing into field types, the same order
			// GetTypeDesc adds entries, so nested types number alike on both sides.
			mnNextType = id = (ushort)(mnNextType + 1);
			Write(mStm, id);

			td = new TypeDesc {mType = type, mnID = id};
			Write(mStm, type.FullName);
			mTypeID.Add(type, td);

			// Later checks override earlier ones: an array also implements IList but ends as
			// Array, and a Nullable struct ends as Nullable.
			td.mKind = (type.IsClass ? TypeKind.Class : TypeKind.Struct);
			if (type.GetInterface("IList") != null)
				td.mKind = TypeKind.List;
			if (type.GetInterface("IDictionary") != null)
				td.mKind = TypeKind.Dictionary;
			if (type.BaseType == typeof(Array))
				td.mKind = TypeKind.Array;
			if (type.FullName.StartsWith("System.Nullable`1"))
				td.mKind = TypeKind.Nullable;

			Write(mStm, (ushort)td.mKind);
			switch (td.mKind)
			{
				case TypeKind.Class:
				case TypeKind.Struct:
					{
						foreach (var fld in GetFields(type, IgnoreLevel))
						{
							var fd = new FieldDesc {mField = fld};
							Write(mStm, fld.Name);
							fd.mDiskType = WriteTypeDesc(fld.FieldType, true);
							td.mFields.Add(fd);
						}
						// An empty name ends the field list.
						Write(mStm, "");
						break;
					}
				case TypeKind.Array:
					td.mnRank = type.GetArrayRank();
					Write(mStm, (ushort)td.mnRank);
					td.mElemType = WriteTypeDesc(type.GetElementType(), true);
					break;
				case TypeKind.List:
					var eltType = typeof(object);
					if (type.GetInterface("IList`1") != null)
						eltType = type.GetGenericArguments()[0];
					td.mElemType = WriteTypeDesc(eltType, true);
					break;
				case TypeKind.Dictionary:
					var keyType = typeof(object);
					var valType = typeof(object);
					if (type.GetInterface("IDictionary`2") != null)
					{
						keyType = type.GetGenericArguments()[0];
						valType = type.GetGenericArguments()[1];
					}
					td.mElemType = WriteTypeDesc(keyType, true);
					td.mElemType2 = WriteTypeDesc(valType, true);
					break;
				case TypeKind.Nullable:
					td.mElemType = WriteTypeDesc(type.GetGenericArguments()[0], true);
					break;
					
				default:
					throw new NotImplementedException();
			}

			// Pass 0 looks at attributes declared on the method, pass 1 includes inherited ones;
			// if several methods qualify, the last one found is kept.
			foreach (var mi in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
				for (int n = 0; n < 2; n++)
				{
					if (mi.GetCustomAttributes(typeof(PreSaveAttribute), n == 1).Length > 0)
					{
						if (mi.GetParameters().Length > 0)
							throw new IOException(string.Format("Type {0}: [PreSave] method should have no parameters", type.FullName));

						td.mPreSave = mi;
						break;
					}
				}

			return td;
		}

		/// <summary>
		/// The seed gets id 1; each class object met while printing gets the next id and is printed
		/// in full later by this loop, so shared or cyclic objects appear once.
		/// </summary>
		public void Dump(object seed, TextWriter stm)
		{
			Cleanup();
			mObjID.Add(seed, ++mnNextObj);
			mIDObj.Add(mnNextObj, seed);

			for (uint obj = 1;;obj++)
			{
				object v;
				if (mIDObj.TryGetValue(obj, out v))
					DumpObj(v, stm, 0);
				else
					break;
			}
			stm.Flush();
		}

		void DumpObj(object obj, TextWriter stm, int nIndent)
		{
			if (obj == null)
				stm.WriteLine("null");
			else if (obj.GetType() == typeof(string))
				stm.WriteLine("\"{0}\"", obj);
			else
			{
				Type t = obj.GetType();

				stm.Write("{0} {{ ", t.Name);

				var flgs = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
				if (t.IsClass)
				{
					uint loc;
					if (!mObjID.TryGetValue(obj, out loc))
					{
						mObjID.Add(obj, ++mnNextObj);
						mIDObj.Add(mnNextObj, obj);
						loc = mnNextObj;
					}
					stm.Write("#{0} ", loc);

					// Nested class objects print only their id and labels here; their fields
					// appear when the outer loop reaches them at indent 0.
					if (nIndent > 0)
					{
						foreach (var l in t.GetFields(flgs))
							if (l.GetCustomAttributes(typeof(LabelAttribute), false).Length > 0)
								stm.Write("({0}) ", l.GetValue(obj));
						foreach (var l in t.GetProperties(flgs))
							if (l.GetCustomAttributes(typeof(LabelAttribute), false).Length > 0)
								stm.Write("({0}) ", l.GetValue(obj, null));
					}

					if (nIndent > 0)
					{
						stm.WriteLine("}");
						return;
					}
				}

				stm.WriteLine();
				foreach (var f in GetFields(t, IgnoreLevel))
				{
					var tt = f.FieldType;
					var o = f.GetValue(obj);
					var name = f.Name;
					// Auto-property backing fields look like "<Age>k__BackingField" (20 chars);
					// Substring(1, 20 - 17) gives "Age".
					if (name.EndsWith(">k__BackingField"))
						name = name.Substring(1, name.Length - 17);

					Indent(stm, nIndent+2);
					stm.Write("{0} = ", name);
					if (tt.IsPrimitive || tt == typeof(string))
						stm.WriteLine(o);
					else if (tt.IsArray && o != null)
					{
						stm.WriteLine("Array {");
						var arr = (Array)o;
						var eltType = tt.GetElementType();
						int[] adnIndex = new int[arr.Rank];
						// Elements are listed with their per-dimension index, e.g. "[1, 2] = " in
						// a two-dimensional array.
						for (int nCount = arr.GetElemCount(), n = 0; n < nCount; n++)
						{
							arr.GetSplitIndices(n, adnIndex);
							var elem = arr.GetValue(adnIndex);
							Indent(stm, nIndent+4);
							stm.Write("[");
							for (int m = 0; m < adnIndex.Length; m++)
							{
								if (m > 0)
									stm.Write(", ");
								stm.Write(adnIndex[m]);
							}
							stm.Write("] = ");
							if (eltType.IsPrimitive)
								stm.WriteLine(elem);
							else
								DumpObj(elem, stm, nIndent+4);
						}
						Indent(stm, nIndent+2);
						stm.WriteLine("}");
					}
					else if (o is IList)
					{
						var lst = o as IList;
						stm.WriteLine("IList {");
						int nIndex = 0;
						foreach (var elm in lst)
						{
							Indent(stm, nIndent+4);
							stm.Write("[{0}] = ", nIndex++);
							if (elm != null && elm.GetType().IsPrimitive)
								stm.WriteLine(elm);
							else
								DumpObj(elm, stm, nIndent+4);
						}
						Indent(stm, nIndent+2);
						stm.WriteLine("}");
					}
					else
						DumpObj(o, stm, nIndent+2);
				}
				Indent(stm, nIndent);
				stm.WriteLine("}");
			}
		}

		static void Indent(TextWriter stm, int n)
		{
			stm.Write(new string(' ', n));
		}

		/// <summary>
		/// Searches the type and then each base type, so private fields declared on a base class
		/// are found too.
		/// </summary>
		static FieldInfo FindField(Type type, string name, BindingFlags flags)
		{
			for (; type != null; type = type.BaseType)
			{
				var fi = type.GetField(name, flags);
				if (fi != null)
					return fi;
			}
			return null;
		}
		/// <summary>
		/// Walks the type and its bases with DeclaredOnly so each field appears once; field order
		/// here is the order fields are written.
		/// </summary>
		public static IEnumerable<FieldInfo> GetFields(Type type, bool iIgnoreLevel)
		{
			int nLevel = 0, thislevel = 0;
			if (!iIgnoreLevel)
			{
				var custom = type.GetCustomAttributes(typeof(LevelAttribute), true);
				if (custom.Length > 0)
					nLevel = ((LevelAttribute)custom[0]).Level;
			}

			Type typeMulticastDelegate = typeof(MulticastDelegate);
			var flgs = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (; type != null; type = type.BaseType)
			{
				foreach (var f in type.GetFields(flgs))
				{
					if (f.GetCustomAttributes(typeof(SkipAttribute), false).Length > 0)
						continue;
					// Fields of delegate type are never serialized.
					if (f.FieldType.BaseType == typeMulticastDelegate)
						continue;
					if (!iIgnoreLevel)
					{
						var custom = f.FieldType.GetCustomAttributes(typeof(LevelAttribute), true);
						if (custom.Length > 0)
						{
							thislevel = ((LevelAttribute)custom[0]).Level;
							if (thislevel < nLevel)
								continue;
						}
					}
					yield return f;
				}
			}
		}

		/// <summary>
		/// Primitive ids map to the fixed table, e.g. 0x8003 &amp; 0x3ff = 3 for Int; known ids
		/// index mIDType; any other id is a new type whose description follows in the stream.
		/// </summary>
		TypeDesc GetTypeDesc(ushort typeid, Type suggestedType)
		{
			if (typeid >= PRIMITIVE_FIRST && typeid <= PRIMITIVE_LAST)
				return mIDPrimitive[typeid & 0x3ff];

			if (typeid < mIDType.Count)
				return mIDType[typeid];

			string stype = mStm.ReadString();

			Type type;
			// The declared field type is used when its name matches, which skips the assembly
			// search.
			if (suggestedType != null && suggestedType.FullName == stype)
				type = suggestedType;
			else
				type = PickTypeByName(stype);

			var flgs = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

			var td = new TypeDesc {mType = type};
			// Added before reading field types so nested new types get the following indices,
			// matching the writer's numbering.
			mIDType.Add(td);
			td.mKind = (TypeKind)mStm.ReadUShort();
			switch (td.mKind)
			{
				case TypeKind.Class:
				case TypeKind.Struct:
					for (;;)
					{
						stype = mStm.ReadString();
						if (stype == "")
							break;
						var fd = new FieldDesc();

						fd.mField = FindField(type, stype, flgs);
						if (fd.mField == null)
						{
							// Check if an alternative name is provided
							foreach (var f in type.GetFields(flgs))
							{
								var alt = f.GetCustomAttributes(typeof(AltnameAttribute), false);
								if (alt.Length > 0)
								{
									var cam = (AltnameAttribute)alt[0];
									foreach (var s in cam.Names)
										if (s == stype)
										{
											fd.mField = f;
											break;
										}
								}
							}
						}

						fd.mDiskType = GetTypeDesc(mStm.ReadUShort(), fd.mField != null ? fd.mField.FieldType : null);
						if (fd.mField == null)
							fd.miSkipAssign = true;
						else
						{
							// When the stored type differs from the current field type, a
							// converter from PrimitiveConverter bridges them; when none is found
							// the value is dropped.
							if (fd.mDiskType.mType != fd.mField.FieldType)
							{
								fd.mConverter = PrimitiveConverter.GetConverter(fd.mDiskType.mType, fd.mField.FieldType);
								if (fd.mConverter == null)
									fd.miSkipAssign = true;
							}
						}
						td.mFields.Add(fd);
					}
					break;

				case TypeKind.Array:
					td.mnRank = mStm.ReadUShort();
					td.mElemType = GetTypeDesc(mStm.ReadUShort(), null);
					break;
				case TypeKind.List:
					td.mElemType = GetTypeDesc(mStm.ReadUShort(), null);
					break;
				case TypeKind.Dictionary:
					td.mElemType = GetTypeDesc(mStm.ReadUShort(), null);
					td.mElemType2 = GetTypeDesc(mStm.ReadUShort(), null);
					break;
				case TypeKind.Nullable:
					td.mElemType = GetTypeDesc(mStm.ReadUShort(), null);
					break;
					
				default:
					throw new NotImplementedException();
			}

			foreach (var ci in type.GetConstructors(flgs))
				if (ci.GetParameters().Length == 0)
				{
					td.mConstructor = ci;
					break;
				}

			// The same two-pass search as for PreSave; the last qualifying method found is kept.
			foreach (var mi in type.GetMethods(flgs))
				for (int n = 0; n < 2; n++)
				{
					if (mi.GetCustomAttributes(typeof(PostLoadAttribute), n == 1).Length > 0)
					{
						if (mi.GetParameters().Length > 0)
							throw new IOException(string.Format("Type {0}: [PostLoad] method should have no parameters", type.FullName));

						td.mPostLoad = mi;
						break;
					}
				}

			return td;
		}

		/// <summary>
		/// Only the first mapping for an old name is kept; later calls with the same old name are
		/// ignored.
		/// </summary>
		public void NamespaceRenamed(string oldname, string newname)
		{
			if (!mAltNamespace.ContainsKey(oldname))
				mAltNamespace.Add(oldname, newname);
		}

		/// <summary>
		/// Tries the exact name, then the renamed namespace, then rebuilds nested names segment by
		/// segment. For "A.B+C", before is "A." and the tokens are "B" and "C", so it tries "A.B"
		/// and then "A.B+C".
		/// </summary>
		Type PickTypeByName(string s)
		{
			string origs = s;
			int n;

			// Check for the exact name in all assemblies
			foreach (var assy in mAssys)
			{
				var type = assy.GetType(s);
				if (type != null)
					return type;
			}

			// Check for alt namespace
			n = s.IndexOf(".");
			if (n != -1)
			{
				string altnamespace;
				if (mAltNamespace.TryGetValue(s.Substring(0, n), out altnamespace))
					s = altnamespace + s.Substring(n);
				n = s.IndexOf(".");
			}

			var before = "";
			if (n != -1)
				before = s.Substring(0, n) + ".";
			string[] asubtok = s.Substring(n + 1).Split('+');
			for (int j = 0; j < asubtok.Length; j++)
			{
				string q = before;
				for (int k = 0; k <= j; k++)
				{
					if (k > 0) q += "+";
					q += asubtok[k];
				}
				Type type = null;
				foreach (var assy in mAssys)
				{
					type = assy.GetType(q);
					if (type != null) break;
				}
				// A segment that fails is looked up through AltnameAttribute on every loaded type:
				// a match on the whole original name returns at once, a match on the segment
				// replaces it with that type's name.
				if (type == null)
				{
					// Check for alt type name where 1st component of name is class or namespace name
					foreach (var assy in mAssys)
						foreach (var tp in assy.GetTypes())
						{
							var alt = tp.GetCustomAttributes(typeof(AltnameAttribute), false);
							if (alt.Length > 0)
							{
								var cam = (AltnameAttribute)alt[0];
								foreach (var qq in cam.Names)
								{
									if (qq == origs)
										return tp;
									if (asubtok[j] == qq)
									{
										var qtok = tp.Name.Split('+');
										asubtok[j] = qtok[qtok.Length - 1];
										type = tp;
										goto NextPart;
									}
								}
							}
						}
					// A segment that matches no type and no alternative name makes the whole
					// lookup fail with null.
					NextPart: ;
					if (type == null)
						return null;
				}
				if (j == asubtok.Length - 1)
					return type;
			}

			return null;
		}

		/// <summary>
		/// The stream must start with the signature Write puts there; the version that follows
		/// decides the format of non-class values.
		/// </summary>
		public object Read(Stream stm)
		{
			Cleanup();
			mStm = stm;

			uint sig = stm.ReadUInt();
			if (sig != 0x6154654d)
				throw new IOException("Swizzle signature missing");

			mnVersion = stm.ReadInt();

			var o = ReadObject(null);
			Cleanup();
			return o;
		}

		/// <summary>
		/// td is the declared type or null. A primitive or Nullable declared type is read without a
		/// type id; otherwise a type id gives null, a back reference or the actual type.
		/// </summary>
		object ReadObject(TypeDesc td)
		{
			if (td != null && td.mKind == TypeKind.Primitive)
				return ReadPrimitive(td.mnID);
			if (td != null && td.mKind == TypeKind.Nullable)
			{
				var iNull = mStm.ReadBool();
				if (iNull)
					return ReadObject(td.mElemType);
				else
					return null;
			}

			// Files below version 3 left out the type id when the declared type was not a class;
			// interface-typed values still carry one.
			if (!(mnVersion < 3 && td != null && !td.mType.IsClass) || td.mType.IsInterface)
			{
				ushort typeid = mStm.ReadUShort();
				if (typeid == 0)
					return null;
				else if (typeid == XREF)
				{
					uint objectId = mStm.ReadUInt();
					// Objects get ids in creation order, so a back reference only finds objects
					// already created.
					return mIDObj[objectId];
				}
				else
					td = GetTypeDesc(typeid, null);
			}

			int n = 1;
			Object o;
			switch (td.mKind)
			{
				case TypeKind.Class:
				case TypeKind.Struct:
					{
						o = td.MakeObject();
						// Only class instances take an id, counted before their fields are read,
						// matching the writer, which records the object before writing its fields.
						if (td.mType.IsClass)
							mIDObj.Add(++mnNextObj, o);
						foreach (var pd in td.mFields)
						{
							var val = ReadObject(pd.mDiskType);
							if (!pd.miSkipAssign)
							{
								if (pd.mConverter != null)
									val = pd.mConverter(val);
								pd.mField.SetValue(o, val);
							}
						}
						break;
					}
				case TypeKind.Array:
					{
						int[] iDim = new int[td.mnRank];
						int[] adnIndex = new int[td.mnRank];
						// Element count is the product of the dimensions, e.g. 3 by 4 gives 12.
						for (int j = 0; j < td.mnRank; j++)
						{
							iDim[j] = mStm.ReadInt();
							n *= iDim[j];
						}
						var arr = Array.CreateInstance(td.mElemType.mType, iDim);
						uint loc = ++mnNextObj;
						mIDObj.Add(loc, o = arr);
						for (int j = 0; j < n; j++)
						{
							// Turns the flat counter into one index per dimension, the same walk
							// Write uses, so elements land where they were written.
							arr.GetSplitIndices(j, adnIndex);
							arr.SetValue(ReadObject(td.mElemType), adnIndex);
						}
						break;
					}
				case TypeKind.List:
					{
						o = td.MakeObject();
						uint loc = ++mnNextObj;
						mIDObj.Add(loc, o);
						var lst = (IList) o;
						n = mStm.ReadInt();
						for (int j = 0; j < n; j++)
							lst.Add(ReadObject(td.mElemType));
						break;
					}
				case TypeKind.Dictionary:
					{
						o = td.MakeObject();

						uint loc = ++mnNextObj;
						mIDObj.Add(loc, o);
						var lst = (IDictionary)o;
						n = mStm.ReadInt();
						for (int j = 0; j < n; j++)
						{
							var key = ReadObject(td.mElemType);
							var val = ReadObject(td.mElemType2);
							lst.Add(key, val);
						}
						break;
					}
				case TypeKind.Nullable:
					{
						var hasValue = mStm.ReadBool();
						if (hasValue)
							o = ReadObject(td.mElemType);
						else
							o = null;
						break;
					}
				case TypeKind.Primitive:
					o = ReadPrimitive(td.mnID);
					break;
				default:
					throw new NotImplementedException();
			}

			// Runs after all fields and elements are filled, for every kind including arrays and
			// collections.
			if (td.mPostLoad != null)
				td.mPostLoad.Invoke(o, null);

			return o;
		}

		object ReadPrimitive(int nType)
		{
			switch ((PrimType)nType)
			{
				case PrimType.Bool:
					return mStm.ReadBool();
				case PrimType.Double:
					return mStm.ReadDouble();
				case PrimType.Float:
					return mStm.ReadFloat();
				case PrimType.Int:
					return mStm.ReadInt();
				case PrimType.UInt:
					return mStm.ReadUInt();
				case PrimType.Short:
					return mStm.ReadShort();
				case PrimType.UShort:
					return mStm.ReadUShort();
				case PrimType.Long:
					return mStm.ReadLong();
				case PrimType.ULong:
					return mStm.ReadULong();
				case PrimType.String:
					return mStm.ReadString();
				case PrimType.Char:
					return mStm.ReadChar();
				case PrimType.Byte:
					// Stream.ReadByte returns an int, cast back to the byte value written.
					return (byte)mStm.ReadByte();
				case PrimType.SByte:
					// The writer stored the raw byte, so -1 goes out as 255 and the unchecked cast
					// gives -1 again.
					return (SByte)mStm.ReadByte();
				default:
					throw new IOException("Swizzle: Unhandled primitive type");
			}
		}

		/// <summary>
		/// The caller's stream is flushed but not closed.
		/// </summary>
		public void Write(Stream stm, Object obj)
		{
			Cleanup();
			mStm = stm;

			uint sig = 0x6154654d;
			mStm.Write(sig);
			mnVersion = 3;
			mStm.Write(mnVersion);

			var ot = obj.GetType();
			// Value types are refused at top level because the reader takes the first type from
			// the stream without a declared type.
			if (!ot.IsClass)
				throw new IOException("Swizzle: top level object must be a class");

			WriteObject(obj, null);
			mStm.Flush();
			Cleanup();
		}

		void WriteObject(object obj, TypeDesc td)
		{
			// Kept so PreSave runs once: through the declared type when it has one, otherwise
			// through the actual type below.
			var tdDeclared = td;
			if (td != null)
			{
				if (td.mPreSave != null && obj != null)
					td.mPreSave.Invoke(obj, null);
				if (td.mKind == TypeKind.Primitive)
				{
					WritePrimitive(obj, td.mnID);
					return;
				}
				if (td.mKind == TypeKind.Nullable)
				{
					// A Nullable is a bool flag written with the Bool primitive id, then the value
					// under the underlying type.
					WritePrimitive(obj != null ? true : false, PRIMITIVE_FIRST);
					if (obj != null)
						WriteObject(obj, td.mElemType);
					return;
				}
			}

			if (obj == null)
				mStm.Write((ushort)0);
			else
			{
				var type = obj.GetType();
				// Strings are classes but are never tracked, so equal strings are written again
				// each time rather than as back references.
				if (type.IsClass && type != typeof(string))
				{
					// XREF: always write identity, so we don't have to keep track of whether it is
					// a forward/backward XREF
					uint n;
					if (mObjID.TryGetValue(obj, out n))
					{
						mStm.Write((ushort)XREF);
						mStm.Write(n);
						return;
					}
					// The id is assigned before the type and fields are written, the same order
					// the reader creates objects.
					mObjID.Add(obj, ++mnNextObj);
				}

				// Passing false leaves out the id of a primitive here; the Primitive case below
				// writes it, so a boxed value in an object field carries its id.
				td = WriteTypeDesc(type, false);
				if (td.mPreSave != null && (tdDeclared == null || tdDeclared.mPreSave == null))
					td.mPreSave.Invoke(obj, null);

				switch (td.mKind)
				{
					case TypeKind.Class:
					case TypeKind.Struct:
						foreach (var fd in td.mFields)
							WriteObject(fd.mField.GetValue(obj), fd.mDiskType);
						break;
					case TypeKind.Array:
						{
							var arr = (Array)obj;
							// Lengths of every dimension go first so the reader can size the array
							// before reading elements.
							for (int j = 0; j < arr.Rank; j++)
								mStm.Write(arr.GetLength(j));
							int nLim = arr.GetElemCount();
							int[] adnIndex = new int[arr.Rank];
							for (int n = 0; n < nLim; n++)
							{
								arr.GetSplitIndices(n, adnIndex);
								WriteObject(arr.GetValue(adnIndex), td.mElemType);
							}
							break;
						}
					case TypeKind.List:
						{
							var lst = (IList)obj;
							mStm.Write(lst.Count);
							foreach (var element in lst)
								WriteObject(element, td.mElemType);
							break;
						}
					case TypeKind.Dictionary:
						{
							var lst = (IDictionary)obj;
							mStm.Write(lst.Count);
							foreach (DictionaryEntry element in lst)
							{
								WriteObject(element.Key, td.mElemType);
								WriteObject(element.Value, td.mElemType2);
							}
							break;
						}
					case TypeKind.Primitive:
						WriteTypeDesc(type, true);
						WritePrimitive(obj, td.mnID);
						break;
					default:
						throw new NotSupportedException();
				}
			}
		}

		void WritePrimitive(object obj, int nType)
		{
			switch ((PrimType)nType)
			{
				case PrimType.Bool:
					mStm.Write((bool)obj);
					break;
				case PrimType.Double:
					mStm.Write((double)obj);
					break;
				case PrimType.Float:
					mStm.Write((float)obj);
					break;
				case PrimType.Int:
					mStm.Write((int)obj);
					break;
				case PrimType.UInt:
					mStm.Write((uint)obj);
					break;
				case PrimType.Short:
					mStm.Write((short)obj);
					break;
				case PrimType.UShort:
					mStm.Write((ushort)obj);
					break;
				case PrimType.Long:
					mStm.Write((long)obj);
					break;
				case PrimType.ULong:
					mStm.Write((ulong)obj);
					break;
				case PrimType.String:
					mStm.Write((string)obj);
					break;
				case PrimType.Char:
					mStm.Write((char)obj);
					break;
				case PrimType.Byte:
					mStm.WriteByte((byte)obj);
					break;
				case PrimType.SByte:
					mStm.WriteByte((byte)(sbyte)obj);
					break;
				default:
					throw new IOException("Swizzle: Unhandled primitive type");
			}
		}
	}
}
