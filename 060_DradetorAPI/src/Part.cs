using System.Linq;

namespace Dradetor.API
{
   /// <summary>API-exposed part wrapper.</summary>
   public class Part : Document
   {
      #region Constructor
      internal Dradetor.Part Q;

      internal Part (Dradetor.Part p) : base (p)
      {
         Q = p;
      }
      #endregion

      #region Properties
      /// <summary>The length of the part.</summary>
      public float Length => Q.Size2D.X;

      /// <summary>The height of the part.</summary>
      public float Height => Q.Size2D.Y;

      /// <summary>The thickness of the part.</summary>
      public float Thickness => Q.Thickness;

      /// <summary>The raw material name of the part.</summary>
      public string RawMaterial => Q.RM;

      /// <summary>The total number of bends in the part.</summary>
      public int BendCount => Q.BendCount;

      /// <summary>Returns true if part is 'feasible'.</summary>
      public bool Feasible => Q.Feasible;
      #endregion

      /// <summary>Gets path to DXF file.</summary>
      /// <returns></returns>
      public string GetFile()
      {
	      return Local.GetFile(Q);
      }

      /// <summary>Indicator.</summary>
      public bool IsInProgress => Q.StateID.IsUQueue() || Q.StateID.IsMQueue() || Q.StateID.IsWorking();
		
		/// <summary>Indicator.</summary>
      public bool IsOK => Q.StateID.IsOK ();

      /// <summary>Indicator.</summary>
      public bool IsError => Q.StateID.IsError();

      /// <summary>State as string.</summary>
      public string Status => Q.StateID.XL();

      /// <summary>State.</summary>
      internal S State => Q.StateID;
      #region Methods
      /// <summary>Loads tooling for active machine (ID=0)</summary>
      /// <param name="macID">Active machine ID</param>
      public Tooling LoadTooling(int macID)
      {
	      var dbs = new DBSet(true);
	      // Returns the first tooling for the machine, or null when there is none or its kind is
	      // not recognized.
	      var tool = dbs.Parts[ID].Toolings.Where(x => x.MachineID == macID).FirstOrDefault();
	      switch (tool)
	      {
		      case Dradetor.CutTooling ct:
			      return new CutTooling(ct);
		      case Dradetor.BendTooling bd:
			      return new BendTooling(bd);
		      default:
			      return null;
	      }
      }

      /// <summary>Get part by ID.</summary>
      public static Part ByID (Id id)
      {
			return new Part (DB.FetchOne<Dradetor.Part> (id));
		}

		/// <summary>Gets part with given name.</summary>
		public static Part ByName(string name)
		{
			return new Part (DB.FetchOne<Dradetor.Part> (name));
      }
      #endregion
   }
}
