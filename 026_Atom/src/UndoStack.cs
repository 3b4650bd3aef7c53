/*
 * Records undoable edits by snapshotting. Watch serializes every object reachable through the
 * watched roots' fields into a byte buffer. Commit walks the same objects again, comparing each
 * primitive and reference with that buffer, and builds a DiffAction holding only the changed
 * locations and their old values. Undo and Redo both swap stored and current values, so one action
 * serves in both directions. Type layouts come from reflection and are cached per type as TypeDesc
 * and FieldDesc. The stack keeps a cursor into its action list plus a save mark that reports
 * unsaved changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Atom
{
	public class UndoStack
	{
		public static UndoStack Current;
		/// <summary>
		/// Types listed here get no field descriptors, so their instances add nothing to snapshots
		/// or diffs; this affects only types whose descriptor has not yet been cached.
		/// </summary>
		public static List<Type> mSkipTypes = new List<Type>();

		List<IAction> mActions = new List<IAction>();
		/// <summary>
		/// Number of actions currently applied: entries below it can be undone, entries at or above
		/// it can be redone.
		/// </summary>
		int mnStackPos = 0;
		Snapshot mCurrentSnap;
		Dictionary<Type, TypeDesc> mTypeDescs = new Dictionary<Type, TypeDesc>();
		List<Type> mPrimitives = new List<Type>();
		TypeDesc mIntType;
		/// <summary>
		/// Value of mnStackPos at the last save, or -1 once the saved state can no longer be
		/// reached by undo or redo.
		/// </summary>
		int mnSavedMark = 0;

		public UndoStack()
		{
			// The order of this array fixes each primitive's id (bool 0 through byte 11), which
			// GetPrimitiveBytes and GetPrimitiveObject switch on, so the three must change
			// together.
			Type[] prims = new Type[]
			{ typeof(bool), typeof(double), typeof(float), typeof(int), typeof(uint), typeof(short), typeof(ushort),
			  typeof(long), typeof(ulong), typeof(char), typeof(sbyte), typeof(byte) };
			foreach (Type prim in prims)
				mPrimitives.Add(prim);
			// Descriptor used to write object ids into snapshots as four-byte ints.
			mIntType = GetTypeDesc(typeof(int));
		}

		/// <summary>
		/// Does nothing when no watch is active; otherwise ends the watch and pushes the diff only
		/// if some watched value changed, so a no-op edit leaves the stack and the modified state
		/// untouched.
		/// </summary>
		public void Commit(string desc, UndoRedoWatcher watcher)
		{
			if (mCurrentSnap == null)
				return;
			var ds = new DiffAction(this, mCurrentSnap, desc, watcher);
			mCurrentSnap = null;
			if (!ds.Empty)
				Push(ds);
		}

		public void Commit(string desc)
		{
			Commit(desc, null);
		}

		/// <summary>
		/// Ends the watch by diffing and immediately undoing, which restores watched values to
		/// their snapshot without recording anything on the stack.
		/// </summary>
		public void RevertWatch(UndoRedoWatcher watcher)
		{
			if (mCurrentSnap == null)
				return;
			var ds = new DiffAction(this, mCurrentSnap, string.Empty, watcher);
			mCurrentSnap = null;
			if (!ds.Empty)
			{
				if (ds.Watcher != null)
					ds.Watcher.Invoke(UndoRedoPhase.PreUndo);
				ds.Undo();
				if (ds.Watcher != null)
					ds.Watcher.Invoke(UndoRedoPhase.PostUndo);
			}
		}

		public void Flush()
		{
			mActions.Clear();
			mnStackPos = mnSavedMark = 0;
		}

		public bool IsWatching
		{
			get { return mCurrentSnap != null; }
		}

		public void ResetHead()
		{
			// Discards the redo entries without adjusting the save mark, unlike Push.
			if (mnStackPos < mActions.Count)
				mActions.RemoveRange(mnStackPos, mActions.Count - mnStackPos);
		}

		/// <summary>
		/// The TypeDesc constructor registers itself in mTypeDescs, so a miss here builds and
		/// caches a descriptor. Registering before fields are resolved lets a self-referencing type
		/// find the descriptor under construction instead of recursing forever.
		/// </summary>
		TypeDesc GetTypeDesc(Type type)
		{
			TypeDesc td;
			if (mTypeDescs.TryGetValue(type, out td))
				return td;
			return new TypeDesc(this, type);
		}

		static byte[] GetPrimitiveBytes(object obj, int nType)
		{
			switch (nType)
			{
				case 0: return BitConverter.GetBytes((bool)obj);
				case 1: return BitConverter.GetBytes((double)obj);
				case 2: return BitConverter.GetBytes((float)obj);
				case 3: return BitConverter.GetBytes((int)obj);
				case 4: return BitConverter.GetBytes((uint)obj);
				case 5: return BitConverter.GetBytes((short)obj);
				case 6: return BitConverter.GetBytes((ushort)obj);
				case 7: return BitConverter.GetBytes((long)obj);
				case 8: return BitConverter.GetBytes((ulong)obj);
				case 9: return BitConverter.GetBytes((char)obj);
				// An sbyte is stored in two bytes; GetPrimitiveObject reads back only the first
				// byte but still advances by two so later offsets line up.
				case 10: return BitConverter.GetBytes((short)((sbyte)obj));
				case 11: return new byte[] { (byte)obj };
				default:
					throw new ArgumentException();
			}
		}

		static object GetPrimitiveObject(byte[] bytes, ref int nIdx, int nType)
		{
			// nIdx advances by the width of the value read, so consecutive calls walk a packed
			// buffer.
			int nOrigIdx = nIdx;
			switch (nType)
			{
				case 0: nIdx += 1; return BitConverter.ToBoolean(bytes, nOrigIdx);
				case 1: nIdx += 8; return BitConverter.ToDouble(bytes, nOrigIdx);
				case 2: nIdx += 4; return BitConverter.ToSingle(bytes, nOrigIdx);
				case 3: nIdx += 4; return BitConverter.ToInt32(bytes, nOrigIdx);
				case 4: nIdx += 4; return BitConverter.ToUInt32(bytes, nOrigIdx);
				case 5: nIdx += 2; return BitConverter.ToInt16(bytes, nOrigIdx);
				case 6: nIdx += 2; return BitConverter.ToUInt16(bytes, nOrigIdx);
				case 7: nIdx += 8; return BitConverter.ToInt64(bytes, nOrigIdx);
				case 8: nIdx += 8; return BitConverter.ToUInt64(bytes, nOrigIdx);
				case 9: nIdx += 2; return BitConverter.ToChar(bytes, nOrigIdx);
				case 10: nIdx += 2; return (sbyte)bytes[nOrigIdx];
				case 11: nIdx += 1; return bytes[nOrigIdx];
				default:
					throw new ArgumentException();
			}
		}

		public string GetRedoDescription(int n)
		{
			// n counts from the cursor: GetRedoDescription(0) is the action Redo would apply next,
			// and GetUndoDescription(0) is the one Undo would revert next.
			return mActions[mnStackPos + n].Description;
		}

		public string GetUndoDescription(int n)
		{
			return mActions[mnStackPos - n - 1].Description;
		}

		public void Push(IAction action)
		{
			// If the saved state lies in the redo tail about to be discarded, it becomes
			// unreachable. For example, saved at 3, undone to 2, then a push leaves the mark at
			// -1, and IsInModifiedState stays true until the next MarkAsSaved.
			if (mnStackPos < mnSavedMark)
				mnSavedMark = -1;
			mActions.RemoveRange(mnStackPos, mActions.Count - mnStackPos);
			mActions.Add(action);
			mnStackPos++;
		}

		public int RedoQueueLength
		{
			get { return mActions.Count - mnStackPos; }
		}

		public void Redo()
		{
			if (RedoQueueLength > 0)
			{
				// Redo applies the action at the cursor and then advances; Undo steps back first.
				// Both keep mnStackPos equal to the number of applied actions.
				IAction action = mActions[mnStackPos++];
				if (action.Watcher != null)
					action.Watcher.Invoke(UndoRedoPhase.PreRedo);
				action.Redo();
				if (action.Watcher != null)
					action.Watcher.Invoke(UndoRedoPhase.PostRedo);
			}
		}

		public int UndoQueueLength
		{
			get { return mnStackPos; }
		}

		public void Undo()
		{
			if (UndoQueueLength > 0)
			{
				IAction action = mActions[--mnStackPos];
				if (action.Watcher != null)
					action.Watcher.Invoke(UndoRedoPhase.PreUndo);
				action.Undo();
				if (action.Watcher != null)
					action.Watcher.Invoke(UndoRedoPhase.PostUndo);
			}
		}

		public void MarkAsSaved()
		{
			mnSavedMark = mnStackPos;
		}

		public bool IsInModifiedState
		{
			get { return mnSavedMark != mnStackPos; }
		}

		public UndoStack Watch(object obj)
		{
			// Successive Watch calls before a Commit add roots to the same snapshot; roots already
			// reached are not snapped twice.
			if (mCurrentSnap == null)
				mCurrentSnap = new Snapshot(this);
			mCurrentSnap.Snap(obj);
			return this;
		}

		public void AbandonWatch()
		{
			mCurrentSnap = null;
		}

		/// <summary>
		/// Ids start at 1 and id n is the object at mObjList[n - 1]; id 0 encodes null. mBytes
		/// holds, in walk order, each primitive's bytes and a four-byte id for each nested
		/// reference.
		/// </summary>
		class Snapshot
		{
			internal Dictionary<object, int> mObjID = new Dictionary<object, int>();
			internal List<object> mObjList = new List<object>();
			internal BytesArray mBytes = new BytesArray();
			UndoStack mStack;
			int midNext;

			public Snapshot(UndoStack stack)
			{
				mStack = stack;
			}

			internal void Snap(object root)
			{
				if (!mObjID.ContainsKey(root))
				{
					int nObjListCount = mObjList.Count;
					mObjID.Add(root, ++midNext);
					mObjList.Add(root);

					// The loop bound is re-read on each pass because snapping an object appends
					// newly found references to mObjList, so this breadth-first pass also covers
					// everything reachable from the root.
					for (int i = nObjListCount; i < mObjList.Count; ++i)
						SnapObj(mObjList[i], null, false);
				}
			}

			void SnapObj(object obj, TypeDesc td, bool recursive)
			{
				// Class, interface and untyped values use the runtime type. A field declared as
				// object keeps the object descriptor unless it holds a class or array, so a boxed
				// primitive or struct is recorded by id and snapped later as its own entry.
				if (td == null || td.mKind == TypeKind.Class || td.mKind == TypeKind.Interface)
				{
					if (obj != null)
					{
						var tdReal = mStack.GetTypeDesc(obj.GetType());
						if (td == null || td.mType != typeof(object) || tdReal.mKind == TypeKind.Class || tdReal.mKind == TypeKind.Array)
							td = tdReal;
					}
				}

				switch (td.mKind)
				{
					case TypeKind.Class:
					case TypeKind.Struct:
					case TypeKind.Array:
					case TypeKind.Interface:
						// Nested class, array and interface values are written as ids only; their
						// contents are snapped when the breadth-first loop reaches them.
						if (recursive && (td.mKind == TypeKind.Class || td.mKind == TypeKind.Array || td.mKind == TypeKind.Interface))
						{
							// if this is a recursive object walk (as opposed to snapping an array or interface breadth-first), put an id in the list
							int nID;
							if (obj == null)
								nID = 0;
							else if (!mObjID.TryGetValue(obj, out nID))
							{
								mObjID.Add(obj, ++midNext);
								mObjList.Add(obj);
								nID = midNext;
							}
							SnapObj(nID, mStack.mIntType, true);
						}
						else
						{
							if (td.mKind == TypeKind.Array)
							{
								System.Array a = (System.Array)obj;
								int[] indices = new int[a.Rank];
								for (int i = 0, n = Extensions.GetElemCount(a); i < n; ++i)
								{
									Extensions.GetSplitIndices(a, i, indices);
									SnapObj(a.GetValue(indices), td.mElemType, true);
								}
							}
							else
							{
								foreach (FieldDesc fd in td.mFields)
								{
									object subObj = fd.mField.GetValue(obj);
									// Nullable<T> values are wrapped so they are recorded through
									// the wrapper's object field, that is, by id.
									if (fd.mFieldType.miNullable)
									{
										Nullable n;
										n.mValue = subObj;
										SnapObj(n, mStack.GetTypeDesc(typeof(Nullable)), true);
									}
									else
										SnapObj(subObj, fd.mFieldType, true);
								}
							}
						}
						break;

					case TypeKind.Primitive:
						mBytes.Add(GetPrimitiveBytes(obj, td.mnPrimID));
						break;
				}
			}
		}

		/// <summary>
		/// Wrapper whose single object field carries a Nullable&lt;T&gt; value during snapshot,
		/// diff and swap; TypeDesc gives every Nullable&lt;T&gt; this struct's fields.
		/// </summary>
		struct Nullable
		{
			public object mValue;
		}

		/// <summary>
		/// mDiffObj holds the top-level object of each change. mDiffPath holds, concatenated, the
		/// field or flat element indices leading to each change. mDiffData holds each old value as
		/// raw primitive bytes or as a four-byte index into mAnchors. SwapData consumes all three
		/// in the same order.
		/// </summary>
		class DiffAction : IAction
		{
			UndoStack mStack;
			List<object> mAnchors;
			Dictionary<object, int> mAnchorID;

			List<object> mDiffObj = new List<object>();
			List<int> mDiffPath = new List<int>();
			BytesArray mDiffData = new BytesArray();

			public DiffAction(UndoStack stack, Snapshot snap, string desc, UndoRedoWatcher watcher)
			{
				mStack = stack;
				Watcher = watcher;
				Description = desc;

				DiffStuff diffstuff = new DiffStuff
				{
					mSnap = snap,
					mnSnapIdx = 0,
					mPath = new List<int>()
				};

				// Objects and fields must be visited in the same order as Snapshot.SnapObj, since
				// mnSnapIdx moves through the snapshot bytes purely by position.
				foreach (object obj in snap.mObjList)
				{
					diffstuff.mTopObj = obj;
					DoDiff(obj, null, diffstuff);
				}

				mDiffObj.TrimExcess();
				mDiffPath.TrimExcess();
				mDiffData.TrimExcess();
			}

			void DoDiff(object obj, TypeDesc td, DiffStuff stuff)
			{
				Snapshot snap = stuff.mSnap;
				if (obj != null && (td == null || td.mKind == TypeKind.Interface))
					td = mStack.GetTypeDesc(obj.GetType());

				// top-level objects are walked by their contents, nested references are compared by id
				TypeKind kind = td.mKind;
				if ((kind == TypeKind.Class || kind == TypeKind.Interface) && stuff.mPath.Count == 0)
					kind = TypeKind.Struct;
				else if (kind == TypeKind.Array && stuff.mPath.Count != 0)
					kind = TypeKind.Class;

				switch (kind)
				{
					case TypeKind.Class:
					case TypeKind.Interface:
					{
						// The snapshot id is consumed before any early return, so mnSnapIdx stays
						// aligned even for unchanged references.
						int nOldRef = BitConverter.ToInt32(snap.mBytes.Data, stuff.mnSnapIdx);
						stuff.mnSnapIdx += 4;
						object oldObj = nOldRef == 0 ? null : snap.mObjList[nOldRef - 1];
						if (obj != oldObj)
						{
							// Boxed strings, doubles and ints become distinct objects after
							// reassignment, so equal values count as unchanged.
							if (obj is string && object.Equals(obj, oldObj))
								return;
							if (obj is double && object.Equals(obj, oldObj))
								return;
							if (obj is int && object.Equals(obj, oldObj))
								return;

							// Anchors are created on first need, and slot 0 holds null so that
							// anchor index 0 means null, matching snapshot id 0.
							if (mAnchors == null)
							{
								mAnchors = new List<object>();
								mAnchors.Add(null);
								mAnchorID = new Dictionary<object, int>();
							}
							// Both the old and the new object are anchored because SwapField later
							// looks up whichever one is current in mAnchorID. Here nOldRef is
							// turned from a snapshot id into an anchor index.
							if (oldObj != null)
							{
								if (!mAnchorID.TryGetValue(oldObj, out nOldRef))
								{
									nOldRef = mAnchors.Count;
									mAnchors.Add(oldObj);
									mAnchorID.Add(oldObj, nOldRef);
								}
							}
							if (obj != null)
							{
								int nCurRef;
								if (!mAnchorID.TryGetValue(obj, out nCurRef))
								{
									nCurRef = mAnchors.Count;
									mAnchors.Add(obj);
									mAnchorID.Add(obj, nCurRef);
								}
							}
							mDiffObj.Add(stuff.mTopObj);
							mDiffPath.AddRange(stuff.mPath);
							mDiffData.Add(BitConverter.GetBytes(nOldRef));
						}
						break;
					}

					case TypeKind.Struct:
					{
						stuff.mPath.Add(0);
						for (int i = 0; i < td.mFields.Count; ++i)
						{
							stuff.mPath[stuff.mPath.Count - 1] = i;
							FieldDesc fd = td.mFields[i];
							object subObj = fd.mField.GetValue(obj);
							if (fd.mFieldType.miNullable)
							{
								Nullable n;
								n.mValue = subObj;
								DoDiff(n, mStack.GetTypeDesc(typeof(Nullable)), stuff);
							}
							else
								DoDiff(subObj, fd.mFieldType, stuff);
						}
						Extensions.RemoveLast(stuff.mPath);
						break;
					}

					case TypeKind.Array:
					{
						stuff.mPath.Add(0);
						Array arr = (Array)obj;
						TypeDesc etd = td.mElemType;
						int[] indices = new int[arr.Rank];
						int nCount = Extensions.GetElemCount(arr);
						for (int i = 0; i < nCount; ++i)
						{
							stuff.mPath[stuff.mPath.Count - 1] = i;
							Extensions.GetSplitIndices(arr, i, indices);
							DoDiff(arr.GetValue(indices), etd, stuff);
						}
						Extensions.RemoveLast(stuff.mPath);
						break;
					}

					case TypeKind.Primitive:
					{
						bool changed = false;
						byte[] bytes = GetPrimitiveBytes(obj, td.mnPrimID);
						for (int i = 0; i < bytes.Length; ++i)
						{
							// Bytes are compared rather than values, so for example 0.0 and -0.0
							// count as different.
							if (bytes[i] != snap.mBytes.Data[stuff.mnSnapIdx + i])
							{
								changed = true;
								break;
							}
						}
						if (changed)
						{
							mDiffObj.Add(stuff.mTopObj);
							mDiffPath.AddRange(stuff.mPath);
							// The freshly computed bytes are overwritten with the snapshot bytes,
							// so the diff stores the old value.
							for (int i = 0; i < bytes.Length; ++i)
								bytes[i] = snap.mBytes.Data[stuff.mnSnapIdx + i];
							mDiffData.Add(bytes);
						}
						stuff.mnSnapIdx += bytes.Length;
						break;
					}
				}
			}

			public UndoRedoWatcher Watcher { get; set; }
			public bool Empty { get { return mDiffObj.Count == 0; } }

			/// <summary>
			/// Undo and Redo perform the same swap: each run writes the stored values into the
			/// fields and keeps the current ones in their place, so alternating calls toggle
			/// between the two states.
			/// </summary>
			public void Redo() { SwapData(); }
			public void Undo() { SwapData(); }

			void SwapData()
			{
				// reset path and data indices
				int idxPath = 0, idxData = 0;

				// drill down
				foreach (object obj in mDiffObj)
					SwapField(obj, null, ref idxPath, ref idxData);
			}

			void SwapField(object obj, TypeDesc td, ref int idxPath, ref int idxData)
			{
				if (td == null)
					td = mStack.GetTypeDesc(obj.GetType());

				switch (td.mKind)
				{
					case TypeKind.Class:
					case TypeKind.Struct:
					{
						// Each class or struct level consumes one path entry as a field index;
						// nested structs recurse and consume further entries.
						FieldDesc fd = td.mFields[mDiffPath[idxPath++]];
						TypeDesc ftd = fd.mFieldType;
						object cur = fd.mField.GetValue(obj);

						switch (ftd.mKind)
						{
							case TypeKind.Class:
							case TypeKind.Array:
							case TypeKind.Interface:
							{
								int nNewRef = BitConverter.ToInt32(mDiffData.Data, idxData);
								int nCurRef = cur == null ? 0 : mAnchorID[cur];
								// The current reference's anchor index overwrites the stored one
								// before the field is set, which is what lets the next swap
								// restore it.
								GetPrimitiveBytes(nCurRef, 3).CopyTo(mDiffData.Data, idxData);

								fd.mField.SetValue(obj, mAnchors[nNewRef]);
								idxData += 4;
								break;
							}
							case TypeKind.Primitive:
							{
								int nIdx = idxData;
								object oNew = GetPrimitiveObject(mDiffData.Data, ref idxData, ftd.mnPrimID);
								GetPrimitiveBytes(cur, ftd.mnPrimID).CopyTo(mDiffData.Data, nIdx);

								fd.mField.SetValue(obj, oNew);
								break;
							}
							case TypeKind.Struct:
							{
								// GetValue returns a boxed copy of the struct, so the recursive
								// swap edits that box and the box is then written back into the
								// parent field. A Nullable<T> is wrapped first so its value goes
								// through the wrapper's object field.
								if (ftd.miNullable)
								{
									Nullable n;
									n.mValue = cur;
									cur = n;
								}

								SwapField(cur, ftd, ref idxPath, ref idxData);

								if (ftd.miNullable)
									cur = ((Nullable)cur).mValue;
								fd.mField.SetValue(obj, cur);
								break;
							}
						}

						break;
					}

					case TypeKind.Array:
					{
						Array arr = (Array)obj;
						int[] indices = new int[arr.Rank];
						// The path entry here is a flat element index, expanded into one index per
						// dimension for GetValue and SetValue.
						Extensions.GetSplitIndices(arr, mDiffPath[idxPath++], indices);

						TypeDesc etd = td.mElemType;
						object cur = arr.GetValue(indices);

						switch (etd.mKind)
						{
							case TypeKind.Primitive:
							{
								int nIdx = idxData;
								object oNew = UndoStack.GetPrimitiveObject(mDiffData.Data, ref idxData, etd.mnPrimID);
								UndoStack.GetPrimitiveBytes(cur, etd.mnPrimID).CopyTo(mDiffData.Data, nIdx);

								arr.SetValue(oNew, indices);
								break;
							}
							case TypeKind.Class:
							case TypeKind.Array:
							case TypeKind.Interface:
							{
								int nNewRef = BitConverter.ToInt32(mDiffData.Data, idxData);
								int nCurRef = cur == null ? 0 : mAnchorID[cur];
								UndoStack.GetPrimitiveBytes(nCurRef, 3).CopyTo(mDiffData.Data, idxData);

								idxData += 4;
								arr.SetValue(mAnchors[nNewRef], indices);
								break;
							}
							case TypeKind.Struct:
							{
								if (etd.miNullable)
								{
									Nullable n;
									n.mValue = cur;
									cur = n;
								}

								this.SwapField(cur, etd, ref idxPath, ref idxData);

								if (etd.miNullable)
									cur = ((Nullable)cur).mValue;
								arr.SetValue(cur, indices);
								break;
							}
						}
						break;
					}
				}
			}

			public string Description { get; set; }

			class DiffStuff
			{
				public UndoStack.Snapshot mSnap;
				public int mnSnapIdx;
				public object mTopObj;
				public List<int> mPath;
			}
		}

		/// <summary>
		/// Kind checks run in order and later ones win: arrays and interfaces override Class, and a
		/// type found in the primitive list becomes Primitive.
		/// </summary>
		class TypeDesc
		{
			public Type mType;
			public TypeDesc mElemType;
			public List<FieldDesc> mFields = new List<FieldDesc>();
			public int mnPrimID;
			public TypeKind mKind;
			public bool miNullable;

			public TypeDesc(UndoStack stack, Type type)
			{
				mType = type;

				int nLevel = 0;
				object[] attrs = type.GetCustomAttributes(typeof(Swizzle.LevelAttribute), false);
				if (attrs.Length > 0)
					nLevel = ((Swizzle.LevelAttribute)attrs[0]).Level;

				stack.mTypeDescs.Add(type, this);
				mKind = TypeKind.Struct;
				if (type.IsClass)
					mKind = TypeKind.Class;
				if (type.IsArray)
				{
					mKind = TypeKind.Array;
					mElemType = stack.GetTypeDesc(type.GetElementType());
				}
				if (type.IsInterface)
					mKind = TypeKind.Interface;
				if (type.FullName.StartsWith("System.Nullable`1"))
				{
					miNullable = true;
					mElemType = stack.GetTypeDesc(type.GetGenericArguments()[0]);
				}
				mnPrimID = stack.mPrimitives.IndexOf(type);
				if (mnPrimID != -1)
					mKind = TypeKind.Primitive;

				// gah nullable hack
				if (miNullable)
					type = typeof(Nullable);

				// very special types to completely skip
				if (type.BaseType != typeof(MulticastDelegate) && !UndoStack.mSkipTypes.Contains(type))
				{
					// Walks up the base types with DeclaredOnly, so private fields of base classes
					// are included. Field indices run from the most derived type's fields to the
					// base's, and diff paths index into this order.
					while (type != null)
					{
						if (mKind == TypeKind.Class || mKind == TypeKind.Struct)
						{
							BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
							var fields = type.GetFields(flags);
							foreach (FieldInfo fi in fields)
							{
								// A field whose type carries a level lower than the owning type's
								// level is left out; fields marked with SkipAttribute are left out
								// too.
								attrs = fi.FieldType.GetCustomAttributes(typeof(Swizzle.LevelAttribute), false);
								if (attrs.Length > 0)
								{
									int nFieldLevel = ((Swizzle.LevelAttribute)attrs[0]).Level;
									if (nFieldLevel < nLevel)
										continue;
								}

								if (fi.GetCustomAttributes(typeof(SkipAttribute), false).Length > 0)
									continue;

								mFields.Add(new FieldDesc(stack, fi));
							}
						}
						type = type.BaseType;
					}
				}
			}
		}

		class FieldDesc
		{
			public TypeDesc mFieldType;
			public FieldInfo mField;

			public FieldDesc(UndoStack stack, FieldInfo fi)
			{
				mField = fi;
				mFieldType = stack.GetTypeDesc(fi.FieldType);
			}
		}

		enum TypeKind
		{
			Class,
			Struct,
			Array,
			Primitive,
			Interface
		}

		[AttributeUsage(AttributeTargets.Field)]
		public class SkipAttribute : Attribute
		{
		}
	}
}
