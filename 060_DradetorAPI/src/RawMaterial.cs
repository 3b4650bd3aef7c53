using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor.API
{
	/// <summary>Raw material, ie Aluminum or Stainless.</summary>
	public class RawMaterial
   {
		private readonly	Dradetor.RawMaterial Q;

#region Construction
	   /// <summary>Constructor.</summary>
	   /// <param name="material">The material.</param>
	   /// <param name="rmName">The name of the raw material.</param>
	   /// <param name="thickness">The thickness of the raw material.</param>
		public RawMaterial(Material material, string rmName, float thickness) : this (Construct(material, rmName, thickness))
      { }
		#endregion

#region Properties
		/// <summary>The name of the raw material within a material.</summary>
		public string	Name
		{
			get	{ return Q.Name; }
		}

      /// <summary>Gets/sets the alt names collection.</summary>
      public IEnumerable<string> AltNames
      {
	      get { return Q.AltNames; }
	      set
	      {
		      var	bits = value.CleanupKeys()?.ToArray();
			      // New alt names that already belong to another raw material are rejected.
			      if (bits != null)
			      {
				      if (bits.Except (Q.AltNames ?? Array.Empty<string>()).Any(x => Dradetor.RawMaterial.Find (x) != null))
					      throw new APIException (Str.RawMaterialAlreadyExists);
			      }
			      Q.AltNames = bits.IsBlank () ? null : bits;
	      }
      }

		/// <summary>The name of the material.</summary>
		public string	Material
		{
			// Returns null when the raw material has no material.
			get	{ return Q.Matl?.Name; }
		}

      /// <summary>The thickness of the raw material.</summary>
      public float	Thickness
		{
			get	{ return Q.Thickness; }
		}

		/// <summary>The bridge gap of the raw material.</summary>
		public double BridgeGap
      {
	      get { return Q.Settings.CAM.BridgeGap; }
      }

      /// <summary>Film configured.</summary>
      public EFilm Film
      {
	      get { return Q.Film; }
	      set { Q.Film = value; }
      }

		/// <summary>Treatment configured.</summary>
		public ETreatment Treatment
		{
			get { return Q.Treatment; }
			set { Q.Treatment = value; }

		}

		/// <summary>Surface configured.</summary>
		public ESurface Surface
      {
	      get { return Q.Surface; }
	      set { Q.Surface = value; }
		}

		/// <summary>All instances of the raw material.</summary>
		public static IEnumerable<RawMaterial> All
		{
			get { return Dradetor.Material.All.SelectMany (m=>m.RawMaterials.Select (Wrap)); }
		}
		#endregion

#region Methods
		/// <summary>Finds the raw material with given name.  Case insensitive.</summary>
		/// <param name="name">Name of the raw material.</param>
		/// <returns>Raw material or null if not found.</returns>
		public static RawMaterial Find(string name)
		{
			return Wrap(Dradetor.RawMaterial.Find(name));
		}
		#endregion

		#region Constructor
		internal RawMaterial (Dradetor.RawMaterial mat)
		{
			Q = mat;
		}

		static internal RawMaterial Wrap (Dradetor.RawMaterial q)
		{
			if (q==null)
				return null;

			return new RawMaterial (q);
		}

		/// <summary>
		/// Looks up the material by name, ignoring case, and throws if it is not found, so a
		/// wrapper alone is not enough.
		/// </summary>
		static internal Dradetor.RawMaterial Construct (Material material, string rmName, float thickness)
		{
			return new Dradetor.RawMaterial (Dradetor.Material.All.FirstOrDefault (m => m.Name.EqualsIC (material.Name)) ?? throw new APIException (Str.MissingMaterial),
				rmName, thickness);
		}
		#endregion
	}
}
