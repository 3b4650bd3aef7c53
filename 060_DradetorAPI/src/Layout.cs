using System.IO;
using System.Linq;

namespace Dradetor.API
{
   /// <summary>Wraps the underlying Flux layout object.</summary>
   public class Layout : Document
	{
		#region Construction
		private Dradetor.Layout Q;

		internal Layout (Dradetor.Layout l) : base (l)
		{
			Q = l;
		}
		#endregion

		#region Properties
		/// <summary>Gets MachineID</summary>
		public int MachineID => Q.MachineID;

		/// <summary>Gets LTTPage</summary>
		public string LTTPage => Q.LTTPage;

		/// <summary>Gets Material</summary>
		public string	Material		=> Q.Material;

		/// <summary>Gets Thickness</summary>
		public float	Thickness	=> Q.Thickness;

		/// <summary>Gets RM</summary>
		public string	RM				=> Q.RM;

		/// <summary>Gets the package name if any</summary>
		public string PkgName
		{
			get	{ return Q.PkgName; }
			// On the first set, the layout is reloaded from the database and Q is replaced with
			// that copy before the name is assigned.
			set
			{
				if (!mIsLoaded)
				{
					mIsLoaded = true;
					DBSet.Lyts.Load(new[] { Q.ID });
					Q = mDBSet.Lyts.FirstOrDefault();
				}

				Q.PkgName = value;
			}
		}
		#endregion

      #region Static methods
      /// <summary>Layout by ID</summary>
      public static Layout ByID(Id id)
      {
			return new Layout (DB.FetchOne<Dradetor.Layout> (id));
      }

		/// <summary>Layout by Name</summary>
		public static Layout ByName(string name)
		{
			return new Layout (DB.FetchOne<Dradetor.Layout> (name));
		}
		#endregion

		#region Methods
		/// <summary>
		/// Writes a report file and a CSV file next to ncFile, or into the given directories. The
		/// machine or LTT page may be overridden for this call.
		/// </summary>
		public void GenerateReport(string ncFile, int macId = 0, string lttPage = null, string reportDirectory=null, string csvDirectory = null)
		{
			var lyt = new LytVM (Q);

			lyt.Refresh();
			lyt.NCFile = ncFile;

         // The original LTT page and machine are saved so the finally block can restore them after the override.
         string page = Q.LTTPage;
         int mac = Q.MachineID;

         if (!lttPage.IsNull ())
			   lyt.Item.LTTPage = lttPage;

		   if (macId>0)
		   {
			   lyt.Machine = Dradetor.Machine.Get (macId);
			   lyt.Item.MachineID = macId;
		   }

         try
         {
			   var rm = Hub.GetReportMakers(Q).FirstOrDefault();
			   // When there is no report maker, nothing is written, and the finally block still
			   // restores the page and machine.
			   if (rm.IsNull())
				   return;

				// NoReload is set so the view model is not reloaded during report building, which
				// would drop the overrides.
				lyt.NoReload = true;

			   byte[] rep = rm.MakeReport(lyt, EReportKind.CreateNC);

            string repFile;
            if (reportDirectory.IsBlank())
				   repFile = ncFile.ChangePathExtn(rm.ReportType);
            else
               repFile = Path.Combine(reportDirectory, Path.GetFileName (ncFile.ChangePathExtn(rm.ReportType)));

            File.WriteAllBytes(repFile, rep);

            string csvFile;
            if (csvDirectory.IsBlank())
               csvFile = ncFile.ChangePathExtn("csv");
            else
               csvFile = Path.Combine(csvDirectory, Path.GetFileName (ncFile.ChangePathExtn("csv")));

            new LytVM[] { lyt }.ExportCSV(csvFile, DBSet);
         }
         finally
         {
            if (!lttPage.IsNull ())
               Q.LTTPage = page;
            if (macId>0)
               Q.MachineID = mac;
         }
      }
      #endregion

      #region Overrides
      /// <summary>Saves the layout to the data base.</summary>
      public override void Save()
      {
			DB.Save (Q);
      }
      #endregion

      #region Support for Layout.PkgName
      DBSet		mDBSet;
      bool		mIsLoaded;

      private DBSet DBSet => mDBSet ?? (mDBSet = new DBSet (true));
      #endregion
   }
}
