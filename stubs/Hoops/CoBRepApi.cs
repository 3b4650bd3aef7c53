// Stands in for the native HOOPS CAD import toolkit that Flux.hula64 talks to. The real toolkit
// reads CAD files (STEP, IGES, Parasolid, ACIS, ...) into native entities addressed by pointers;
// this stand-in reads no CAD format. It keeps entities in memory, addressed by handles, so the
// managed wrapper can walk a model that was put together through Create.
using System;
using System.Collections.Generic;
using System.IO;

namespace Flux.Hula
{
	public static class CoBRepApi
	{
		/// <summary>Abort flag: a load started while it is set stops with LoadAborted.</summary>
		public static int bvk;

		public const string Version = "24.3";

		// Status codes (negative means failure)
		public const int Success = 0;
		public const int InvalidEntityNull = -101;
		public const int InvalidEntityType = -102;
		public const int NotSupported = -103;
		public const int FileNotFound = -1001;
		public const int CannotLoadFormat = -1002;
		public const int LoadAborted = -1003;

		/// <summary>A native entity: its kind (the wrapper's container name) and its field values.</summary>
		public sealed class Entity
		{
			public readonly string Kind;
			public readonly Dictionary<string, object> Data;
			public Entity(string kind, IDictionary<string, object> data)
			{
				Kind = kind;
				Data = data == null ? new Dictionary<string, object>() : new Dictionary<string, object>(data);
			}
		}

		static readonly Dictionary<long, Entity> sEntities = new Dictionary<long, Entity>();
		static long sNext = 0x1000;

		/// <summary>Registers an entity and returns its handle.</summary>
		public static IntPtr Create(string kind, IDictionary<string, object> data = null)
		{
			lock (sEntities)
			{
				sNext += 0x10;
				sEntities[sNext] = new Entity(kind, data);
				return new IntPtr(sNext);
			}
		}

		/// <summary>Looks up an entity; kind null accepts any kind.</summary>
		public static int Get(IntPtr handle, string kind, out Entity entity)
		{
			entity = null;
			if (handle == IntPtr.Zero)
				return InvalidEntityNull;
			lock (sEntities)
				if (!sEntities.TryGetValue(handle.ToInt64(), out entity))
					return InvalidEntityNull;
			if (kind != null && entity.Kind != kind)
			{
				entity = null;
				return InvalidEntityType;
			}
			return Success;
		}

		public static int Delete(IntPtr handle)
		{
			lock (sEntities)
				return sEntities.Remove(handle.ToInt64()) ? Success : InvalidEntityNull;
		}

		/// <summary>
		/// Loads a CAD file into a model entity. This stand-in reads no CAD format, so an existing
		/// file is refused with CannotLoadFormat.
		/// </summary>
		public static int LoadModel(string file, out IntPtr model)
		{
			model = IntPtr.Zero;
			if (bvk != 0)
				return LoadAborted;
			if (!File.Exists(file))
				return FileNotFound;
			return CannotLoadFormat;
		}

		/// <summary>Sews the model's faces; the in-memory entities are already connected as made.</summary>
		public static int SewModel(IntPtr model, out IntPtr sewn)
		{
			sewn = model;
			return Get(model, "Model", out _);
		}

		/// <summary>Gives the tessellation entity of a representation item, when it has one.</summary>
		public static int ComputeTessellation(IntPtr repItem, int lod, out IntPtr tessBase)
		{
			tessBase = IntPtr.Zero;
			int res = Get(repItem, "RepItem", out var e);
			if (res < 0)
				return res;
			if (!e.Data.TryGetValue("TessBase", out var t) || !(t is IntPtr p) || p == IntPtr.Zero)
				return NotSupported;
			tessBase = p;
			return Success;
		}
	}
}
