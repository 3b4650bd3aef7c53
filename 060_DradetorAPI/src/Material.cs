using System;
using System.Linq;
using System.Collections.Generic;

namespace Dradetor.API
{
	/// <summary>Material</summary>
	public class Material
   {
		private readonly Dradetor.Material	Q;

#region Construction
		/// <summary>Constructor</summary>
		public Material(string name) : this (new Dradetor.Material { Name = name})
      { }
      #endregion

#region Properties
      /// <summary>Gets/sets the alt names collection.</summary>
      public IEnumerable<string> AltNames
      {
	      get { return Q.AltNames; }
	      set
	      {
		      var	bits = value.CleanupKeys()?.ToArray();
			      if (bits != null)
			      {
				      if (bits.Except (Q.AltNames ?? Array.Empty<string>()).Any(x => Dradetor.Material.Find (x) != null))
					      throw new APIException (Str.MaterialAlreadyExists);
			      }
			      // An empty cleaned list is stored as null.
			      Q.AltNames = bits.IsBlank () ? null : bits;
	      }
      }

	   /// <summary>Gets/sets the bend material.</summary>
	   public string	BendMaterial
		{
			get	{ return Q.BendMaterial; }
			set	{ Q.BendMaterial = value; }
		}

		/// <summary>Gets/sets name.</summary>
		public string Name
		{
			get	{ return Q.Name; }
			set	{ Q.Name = value; }
		}

		/// <summary>Gets list of configured raw materials.</summary>
		public IEnumerable<RawMaterial> RawMaterials
		{
			get { return Q.RawMaterials.Select (RawMaterial.Wrap); }
		}

		/// <summary>All instances of the material.</summary>
		public static IEnumerable<Material> All
		{
			get { return Dradetor.Material.All.Select (Wrap); }
		}
#endregion

#region Methods
		/// <summary>Adds a material to the in-memory database..</summary>
		public static void Add(Material mat)
		{
			// Throws on a null argument. A duplicate name raises an APIException before anything
			// is added.
			_ = mat ?? throw new ArgumentNullException(nameof(mat));

			if (Dradetor.Material.Find(mat.Q.Name) != null)
				throw new APIException (Str.MaterialAlreadyExists);

			Dradetor.Material.Add(mat.Q);
		}

		/// <summary>Adds a raw material to the material.  Note: Call SaveAll to save to database.</summary>
		/// <returns>Resulting RawMaterial instance.</returns>
		public RawMaterial AddRawMaterial(string name, float thickness, IEnumerable<string> altnames=null)
		{
			// Raw material names and alt names must be unique across all materials.
			if (Dradetor.RawMaterial.Find(name)!=null)
				throw new APIException (Str.RawMaterialAlreadyExists);

			var bits = altnames.CleanupKeys()?.ToArray();
			if (bits != null)
			{
				if (bits.Any(x => Dradetor.RawMaterial.Find(x) != null))
					throw new APIException (Str.RawMaterialAlreadyExists);
			}

			if (bits.IsBlank ())
				bits = null;

			var mat = new Dradetor.RawMaterial (Q, name, thickness) { AltNames = bits };

			Q.AddRawMaterial (mat);

			return new RawMaterial (mat);
		}

		/// <summary>Removes a rawmaterial from the material.  Note: Call SaveAll to save to database.</summary>
		/// <returns>True if rm was removed.</returns>
		public bool DeleteRawMaterial(RawMaterial rm)
		{
			// The raw material must belong to this material, compared case-insensitively, before
			// it is removed.
			if (!Name.EqualsIC(rm.Material))
				throw new APIException(Str.MaterialMismatch);

			var m = Dradetor.Material.Find(rm.Material);
			if (m == null)
				throw new APIException(Str.MissingMaterial);

			var r = Dradetor.RawMaterial.Find(rm.Name) ?? throw new APIException(Str.MissingRawMaterial);

			return m.Remove(r);
		}

		/// <summary>Deletes the material from the in-memory database.</summary>
		public static void Delete(Material mat)
		{
			Dradetor.Material.Delete (mat.Q);
		}

		/// <summary>Finds the material with given name.  Case insensitive.</summary>
		/// <returns>Material or null if not found.</returns>
		public static Material Find(string name)
		{
			return Wrap (Dradetor.Material.Find (name));
		}

		/// <summary>Saves all new materials and raw materials to the database.</summary>
		public static void SaveAll()
		{
			Dradetor.Material.SaveAll ();
		}
		#endregion

#region Constructor
		internal Material (Dradetor.Material mat)
		{
			Q = mat;
		}

		static internal Material Wrap (Dradetor.Material mat)
		{
			if (mat==null)
				return null;
			return new Material (mat);
		}
		#endregion

		/// <summary>
		/// Rebuilds the map from material name to its list of raw material names and thicknesses.
		/// Keys ignore case.
		/// </summary>
		public static void PXMatlMapping()
		{
			DradetorMaterialMapping.Clear();
			foreach(var rmtl in Dradetor.Sheet.RawMaterials)
			{
				if(!DradetorMaterialMapping.ContainsKey(rmtl.Matl.FName))
						DradetorMaterialMapping.Add(rmtl.Matl.FName, new List<Tuple<string, float>> { Tuple.Create (rmtl.FName, rmtl.Thickness) });
				else
					DradetorMaterialMapping[rmtl.Matl.FName].Add(Tuple.Create(rmtl.FName, rmtl.Thickness));
			}
      
		}

		public static Dictionary<string, List<Tuple<string, float>>> DradetorMaterialMapping = new Dictionary<string, List<Tuple<string, float>>>(StringComparer.OrdinalIgnoreCase);

		public static IEnumerable <string> AllMaterials => Dradetor.Material.All.Select(x => x.FName);

		public static IEnumerable <string> AllRawMaterials => Dradetor.Sheet.RawMaterials.Select(x => x.FName);

	}
}
