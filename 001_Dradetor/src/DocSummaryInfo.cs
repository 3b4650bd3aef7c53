// This is the reference about this area:
// http://msdn.microsoft.com/en-us/library/aa379520.aspx
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using Dradetor.Internal;


namespace Dradetor
{
	/// <summary>
	/// Wraps the property storage of a compound file so that named properties can be listed, read
	/// and written. The constructor swallows every failure, so callers check OK before using the
	/// instance.
	/// </summary>
	public class DocSummaryInfo : IDisposable
	{
		public DocSummaryInfo(string path, bool writemode = false)
		{
			// The same variable carries the interface id for the open call and, later, the section
			// id for Open and Create, because both APIs take it by reference.
			var cls = IID_PROPSET;
			mWriting = writemode;

			try
			{
				int flags = writemode ? 0x12 : 0x20;
				// The access mode passed here and at Open depends on writemode. If this call fails
				// or throws, mPropSetStg stays null and the constructor returns early.
				NativeMethods.StgOpenStorageEx(path, flags, 4, 0, IntPtr.Zero, IntPtr.Zero, ref cls, ref mPropSetStg);
			}
			catch { }

			if (mPropSetStg == null)
			{
				return;
			}
			try
			{
				cls = IID_PROPSTG;
				int flags = (writemode ? 0x02 : 0) | 0x10;
				try
				{
					mPropStg = mPropSetStg.Open(ref cls, flags);
				}
				catch
				{
					mPropStg = null;
				}
				// Only in write mode is a missing section created. In read mode mPropStg stays
				// null, so OK reports false.
				if (writemode && mPropStg == null && mPropSetStg != null)
				{
					var fmtid = CLSID_PROPSTG;
					mPropStg = mPropSetStg.Create(ref cls, ref fmtid, 0, flags);
				}
			}
			catch { }
		}

		/// <summary>
		/// GetPropIDs, GetValue and SetValue dereference mPropStg without checking it, so callers
		/// should test OK first.
		/// </summary>
		public bool OK => mPropStg != null;

		/// <summary>
		/// Make a list of the extant property numbers.
		/// </summary>
		public Dictionary<string, int> GetPropIDs()
		{
			// The map is built once and cached in mProps. Later calls return the same
			// case-insensitive instance, which SetValue also updates.
			if (mProps != null)
			{
				return mProps;
			}
			Dictionary<string, int> names = mProps = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var propenum = mPropStg.Enum();
			while (propenum != null)
			{
				// Properties are fetched one at a time. ret is the number actually returned, so
				// anything other than 1 means the enumeration is finished and the enumerator is
				// released.
				propenum.Next(1, out STATPROPSTG pstat, out int ret);
				if (ret != 1)
				{
					Marshal.ReleaseComObject(propenum);
					propenum = null;
				}
				else
				{
					names.Add(Marshal.PtrToStringUni(pstat.lpwstrName), pstat.propid);
					// Each name is copied into a managed string first, because its native buffer
					// is freed right after.
					Marshal.FreeCoTaskMem(pstat.lpwstrName);
				}
			}
			return names;
		}

		/// <summary>
		/// Any failure, including an id that does not exist or a value the converter rejects,
		/// returns default(T) instead of throwing.
		/// </summary>
		public T GetValue<T>(int n)
		{
			var props = new PropSpec[1];
			props[0].kind = PROPSPEC.PropId;
			props[0].data.propertyId = (uint)n;

			T retval = default;
			try
			{
				var result = new PropVariant[1];
				mPropStg.ReadMultiple(1, props, result);
				PropVariant v = result[0];
				retval = Converter.Convert<T>(v.Value);
				v.Clear();
			}
			catch { }
			return retval;
		}

		public T GetValue<T>(string name)
		{
			// An unknown name gives default(T) without touching the storage.
			if (GetPropIDs().TryGetValue(name, out int n))
			{
				return GetValue<T>(n);
			}
			return default;
		}

		public unsafe void SetValue<T>(string name, T value)
		{
			uint pid;
			if (GetPropIDs().TryGetValue(name, out int n))
			{
				pid = (uint)n;
			}
			else
			{
				// A new name gets an id derived from its hash. Since + binds tighter than ^, the id
				// starts as lo ^ ((hi << 5) + hi), then avoids the reserved ids 0, 1 and top-bit-set.
				long hsh = StringExtensions.GetLongHash(name);
				uint lo = (uint)((hsh << 5) + hsh), hi = (uint)(hsh >> 32);
				pid = (lo ^ (hi << 5) + hi) & 0x7FFFFFFF;
				// The mask clears the top bit, and this step moves 0 to 2 and 1 to 3.
				if (pid < 2)
				{
					pid += 2;
				}
			}
			var spec = new PropSpec();
			spec.kind = PROPSPEC.PropId;
			spec.data.propertyId = pid;

			try
			{
				var variant = new PropVariant();
				// The value is marshalled straight into the stack-allocated PropVariant, so no
				// separate native buffer is needed.
				Marshal.GetNativeVariantForObject<T>(value, (IntPtr)(&variant));
				// The name is written before the value so the id can be resolved by name. The
				// commit makes both durable, and mProps is updated only if every step succeeds.
				mPropStg.WritePropertyNames(1, ref pid, ref name);
				mPropStg.WriteMultiple((uint)1, ref spec, ref variant, 2);
				mPropStg.Commit(STGC.DEFAULT);
				variant.Clear();
				// mProps is non-null here because GetPropIDs ran at the start of this method.
				mProps[name] = (int)pid;
			}
			catch { }
		}

		public void Dispose()
		{
			if (mPropStg != null)
			{
				// Pending writes are committed before release. The property storage is released
				// before the set storage it was opened from.
				if (mWriting)
				{
					mPropStg.Commit(STGC.DEFAULT);
				}
				Marshal.ReleaseComObject(mPropStg);
				mPropStg = null;
			}
			if (mPropSetStg != null)
			{
				Marshal.ReleaseComObject(mPropSetStg);
				mPropSetStg = null;
			}
		}

		private static readonly Guid IID_PROPSET = new Guid("0000013A-0000-0000-C000-000000000046");
		private static readonly Guid IID_PROPSTG = new Guid("D5CDD505-2E9C-101B-9397-08002B2CF9AE");
		private static readonly Guid CLSID_PROPSTG = new Guid("0000000b-0000-0000-C000-000000000046");

		private Dictionary<string, int>? mProps;
		private IPropertySetStorage? mPropSetStg;
		private IPropertyStorage? mPropStg;
		private readonly bool mWriting;
	}
}
