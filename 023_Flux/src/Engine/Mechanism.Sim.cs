using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Flux;

/// <summary>
/// Geometry, meshes, bounds and crash colliders of a mechanism, and loading from a mechanism.curl file.
/// </summary>
public partial class Mechanism
{
	/// <summary>Where the drawn meshes come from (resolved against RootDir).</summary>
	public GeometrySource Geometry;
	/// <summary>Where the crash meshes come from; when null, Geometry supplies them.</summary>
	public GeometrySource CrashGeometry;
	/// <summary>The children's crash meshes are part of this mechanism's collider.</summary>
	public bool ChildsCollider;
	/// <summary>This mechanism's crash meshes are part of its parent's collider.</summary>
	public bool ParentsCollider;

	CMesh[] _meshes, _crashMeshes;
	Collider _localCollider, _localUnbiased;

	/// <summary>Meshes and built colliders, shared by every mechanism loaded from the same geometry.</summary>
	static readonly Dictionary<(string, GeometrySource, bool), CMesh[]> sMeshCache = new();

	/// <summary>The drawn meshes; when unset they are built from Geometry.</summary>
	public CMesh[] Meshes
	{
		get => _meshes ??= GetGeometryMeshes(Geometry, false);
		set { _meshes = value; _localCollider = _localUnbiased = null; }
	}

	/// <summary>Meshes used for crash tests (often simpler than the drawn ones); when unset they
	/// come from CrashGeometry, else from Geometry's crash variant, else the drawn meshes.</summary>
	public CMesh[] CrashMeshes
	{
		get
		{
			if (_crashMeshes == null)
			{
				var geo = CrashGeometry ?? Geometry?.MakeCrashGeometry(RootDirOf);
				_crashMeshes = geo != null ? GetGeometryMeshes(geo, true) : Meshes;
			}
			return _crashMeshes;
		}
		set { _crashMeshes = value; _localCollider = _localUnbiased = null; }
	}

	/// <summary>The folder of this mechanism or of the nearest ancestor that has one.</summary>
	string RootDirOf => RootDir ?? Parent?.RootDirOf ?? "";

	CMesh[] GetGeometryMeshes(GeometrySource geo, bool crash)
	{
		if (geo == null) return Array.Empty<CMesh>();
		var key = (RootDirOf, geo, crash);
		lock (sMeshCache)
			if (sMeshCache.TryGetValue(key, out var cached))
				return cached;
		var res = geo.GetMeshes(RootDirOf, crash) ?? Array.Empty<CMesh>();
		lock (sMeshCache)
			sMeshCache[key] = res;
		return res;
	}

	/// <summary>Forgets all meshes built from geometry files, so changed files are read again.</summary>
	public static void FlushMeshCaches()
	{
		lock (sMeshCache)
			sMeshCache.Clear();
	}

	/// <summary>Drops every cache kept for mechanisms (as after a machine library change).</summary>
	public static void ResetCaches() => FlushMeshCaches();

	/// <summary>The joint motion alone: JValue (less JAsDrawn) along or about JVector; turns in degrees.</summary>
	public Matrix3 IncrementalXfm => Joint switch
	{
		EJoint.Translate => Matrix3.Translation(JVector * (JValue - JAsDrawn)),
		EJoint.Rotate => Matrix3.Rotation(JVector, (JValue - JAsDrawn).D2R()),
		_ => Matrix3.Identity,
	};

	/// <summary>Moves the model of this mechanism (drawn and crash meshes), not its children.</summary>
	public void ShiftModel(Vector3 shift)
	{
		var m = Matrix3.Translation(shift);
		Meshes = Meshes.Select(a => a * m).ToArray();
		CrashMeshes = CrashMeshes.Select(a => a * m).ToArray();
	}

	/// <summary>The crash meshes that make up this mechanism's collider: its own, those of
	/// children marked ParentsCollider, and all children's when ChildsCollider is set.</summary>
	IEnumerable<(CMesh[] meshes, Matrix3 rel)> ColliderParts(Matrix3 rel, bool all)
	{
		yield return (CrashMeshes, rel);
		foreach (var c in Children)
			if ((all || c.ParentsCollider) && !c.SkipCollisions)
				foreach (var p in c.ColliderParts((c.RootXfm ?? c.IncrementalXfm) * rel, all || c.ChildsCollider))
					yield return p;
	}

	Collider BuildLocalCollider(bool biased)
	{
		var meshes = new List<CMesh>();
		foreach (var (ms, rel) in ColliderParts(Matrix3.Identity, ChildsCollider))
			meshes.AddRange(rel.IsIdentity ? ms : ms.Select(a => a * rel));
		var c = meshes.Count == 0 ? Collider.Empty : new Collider(meshes);
		return biased && !CollideBias.IsZero && !c.IsEmpty ? c.Xformed(CollideBias) : c;
	}

	/// <summary>The crash collider of this mechanism in world space, shifted by CollideBias.</summary>
	public Collider Collider => new Collider(_localCollider ??= BuildLocalCollider(true), Xfm);

	/// <summary>The crash collider in world space without CollideBias.</summary>
	public Collider UnbiasedCollider => new Collider(_localUnbiased ??= BuildLocalCollider(false), Xfm);

	/// <summary>The colliders of the subtree (all that take part in crash tests), chained; maxDepth
	/// limits how many levels below this mechanism are taken.</summary>
	public Collider GetFullTreeCollider(int maxDepth = int.MaxValue)
	{
		Collider res = null;
		AddTreeCollider(ref res, maxDepth);
		return res ?? Collider.Empty;
	}

	void AddTreeCollider(ref Collider res, int depth)
	{
		if (!SkipCollisions)
			Collider.Concat(ref res, Collider);
		if (depth > 0)
			foreach (var c in Children)
				c.AddTreeCollider(ref res, depth - 1);
	}

	/// <summary>World-space bound of the drawn meshes of the subtree.</summary>
	public Bound3 Bound => GetTreeBound(false);

	/// <summary>World-space bound of the drawn meshes of the visible part of the subtree.</summary>
	public Bound3 VisibleBound => GetTreeBound(true);

	Bound3 GetTreeBound(bool visibleOnly)
	{
		var b = Bound3.Empty;
		if (visibleOnly && !IsVisible) return b;
		var xfm = Xfm;
		foreach (var mesh in Meshes)
			b.Union(mesh.GetBound(xfm));
		foreach (var c in Children)
			b.Union(c.GetTreeBound(visibleOnly));
		return b;
	}

	/// <summary>The named part of the subtree (see FindChild).</summary>
	public Mechanism this[string name] => FindChild(name);

	/// <summary>Loads a mechanism tree saved as curl; mesh files are found relative to rootDir.</summary>
	public static Mechanism LoadFrom(Stream stm, string rootDir)
	{
		var m = (Mechanism)AuCurl.Load(stm);
		m.RootDir ??= rootDir;
		m.SetParents();
		return m;
	}

	/// <summary>Loads a mechanism file; mesh files are found in its folder.</summary>
	public static Mechanism LoadFrom(string file)
	{
		using var s = BA.OpenRead(file);
		return LoadFrom(s, Path.GetDirectoryName(file));
	}

	/// <summary>Links every child to its parent after loading.</summary>
	public void SetParents()
	{
		foreach (var c in Children)
		{
			c.Parent = this;
			c.SetParents();
		}
	}
}
