/*
 * Wraps a core 3D model, exposing counts, bounds, flags and entities, and adding mesh building,
 * mesh and OBJ export and thumbnails. The collection properties are deferred LINQ queries, so each
 * enumeration reads the current core entities and makes new wrappers. The model picture is built
 * from the owner on first use and then reused.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Flux;
using Flux.S3;

namespace Flux.API;

public class Model3
{
	internal readonly Flux.Model3 Q;

	private PartModelPicture? mModelPicture;

	protected internal Model3(Flux.Model3 q)
	{
		Q = q;
	}

	internal static Model3? Wrap(Flux.Model3? q)
	{
		if (q != null)
		{
			return new Model3(q);
		}
		return null;
	}

	public override string ToString()
	{
		return ((object)Q).ToString();
	}

	public override int GetHashCode()
	{
		return ((object)Q).GetHashCode();
	}

	public override bool Equals(object? obj)
	{
		return obj is Model3 model && ((object)model.Q).Equals((object)Q);
	}

	public Model3()
		: this(new Flux.Model3())
	{
	}

	public E3Plane? Baseplane => E3Plane.Wrap(Q.Baseplane);

	[Rep(633)]
	public int Bends => Q.Bends;

	public Bound3 Bound
	{
		get
		{
			return new Bound3(Q.Bound);
		}
		set
		{
			Q.Bound = value.Q;
		}
	}

	public IEnumerable<E3Flex> Flexes => from o in Q.Flexes
		select E3Flex.Wrap(o);

	public bool IsExtrudedB => Q.IsExtrudedB;

	public bool IsFromAssembly
	{
		get
		{
			return Q.IsFromAssembly;
		}
		set
		{
			Q.IsFromAssembly = value;
		}
	}

	public bool IsFromMetaCAM
	{
		get
		{
			return Q.IsFromMetaCAM;
		}
		set
		{
			Q.IsFromMetaCAM = value;
		}
	}

	public bool IsIdentified
	{
		get
		{
			return Q.IsIdentified;
		}
		set
		{
			Q.IsIdentified = value;
		}
	}

	[Rep(632)]
	public int Planes => Q.Planes;

	[Rep((EGTag)26)]
	public Size3 Size => new Size3(Q.Size);

	public Figure GetThumbnail(Color32 color, int cx = 256, int cy = 256, int xrot = -60, int zrot = 45)
	{
		return Figure.Wrap(Q.GetThumbnail(color.Q, cx, cy, xrot, zrot));
	}

	public IEnumerable<Entity3> Entities => from o in Q.Entities
		select Entity3.Wrap(o);

	/// <summary>
	/// Only planes contribute: the formings of each E3Plane entity are flattened into one sequence
	/// of Garnish wrappers.
	/// </summary>
	public IEnumerable<Garnish> Formings => from a in Q.Entities.OfType<Flux.E3Plane>()
		from o in a.Formings
		select new Garnish(o);

	[Rep(666)]
	private IPictureSource ModelPicture => mModelPicture ?? (mModelPicture = new PartModelPicture(Q.Owner));

	public void AddEntity(Entity3 ent)
	{
		Q.Entities.Add(ent.Q);
	}

	public void RemoveEntity(Entity3 ent)
	{
		Q.Entities.Remove(ent.Q);
	}

	/// <summary>
	/// Each mesh the core model enumerates is added to one builder, and the builder's single result
	/// combines them.
	/// </summary>
	public Mesh MakeMesh()
	{
		Mesh.Builder builder = new Mesh.Builder();
		Q.EnumMeshes().ForEach(builder.Add);
		return builder.Build();
	}

	public void SaveMesh(string file)
	{
		MeshWriter.Save(Q, file, "");
	}

	/// <summary>
	/// ExportOBJ produces the whole text in memory, then WriteAllText replaces any existing file.
	/// </summary>
	public void SaveOBJ(string file)
	{
		File.WriteAllText(file, Q.ExportOBJ());
	}

	/// <summary>
	/// Write-only: setting a value assigns that K-factor to every flex of the model at once, and
	/// there is no getter to read it back.
	/// </summary>
	public double KFactor
	{
		set
		{
			Q.Flexes.ForEach(delegate(Flux.E3Flex a)
			{
				a.KFactor = value;
			});
		}
	}
}
