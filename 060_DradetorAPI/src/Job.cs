/*
 * Wraps a Dradetor job for the API, reading its state and moving its layouts through state
 * transitions. NestCompleted and IsPartsOK compute status from job status counts or part states
 * and, when ShowMiscInfo is set, record a short text read back through MiscInfo. SendLayouts
 * reloads the job into a new DBSet, optionally completes decommissioned layouts and approves
 * designed ones, then completes the job once every layout is done, leaving Q on the reloaded job.
 */
using System.Linq;
using T = Aegis.T;

namespace Dradetor.API
{
   /// <summary>Wrapper to the Flux PJob.</summary>
   public class Job : Document
   {
      private bool   mShowMiscInfo;  // for UI only!

      #region Constructor
      private Dradetor.Job	Q;
      private	string	mMiscInfo		=	"";

      internal Job (Dradetor.Job job) : base (job)
      {
         Q = job;
      }
      #endregion

      #region Properties
      /// <summary>Job reference.</summary>
      public string JobRef => Q.JobRef;

      /// <summary>Job completed indicator..</summary>
      public bool IsCompleted => Q.StateID == S.Completed;

      /// <summary>Nest completed indicator..</summary>
      public bool NestCompleted
      {
	      get
	      {
		      if (Q.StateID == S.Completed)
			      return true;

		      JobStatus.Reset(Q.ID);
		      var st  = JobStatus.Get(Q.ID);

		      if (st.NestError>0 || st.Error>0 || st.SheetError>0)
		      {
			      if (mShowMiscInfo)
				      mMiscInfo = "Review";
			      return false;
		      }

		      // Done when every ordered item is in the cut queue, the bend queue or completed;
		      // Ordered 10 with InCutQ 4, InBendQ 3 and Completed 3 sums to 10, so done, while
		      // Completed 2 gives 9 and "Nesting".
		      var bIsDone = (st.InCutQ + st.InBendQ + st.Completed == st.Ordered);

		      if (mShowMiscInfo)
			      mMiscInfo = bIsDone ? "Nest completed" : "Nesting";

		      return bIsDone;
	      }
      }
      #endregion

      #region Methods
      /// <summary>Checks if parts are OK.</summary>
      public bool IsPartsOK ()
      {
	      // The flag is true when any item's part has an error state or state zero; the method
	      // then returns false and MiscInfo shows "Review".
	      var bPartOK = Q.Items.Select (x => Part.ByID (x.PartID))
		      .Select (x => x.State)
		      .Any (x => x.IsError () || x==0);

			if (mShowMiscInfo)
				mMiscInfo = bPartOK ? "Review" : "";

			return !bPartOK;
      }

	   /// <summary>Sends approved layouts to nest.</summary>
	   /// <param name="markComplete">Mark the layout Complete as well.</param>
	   public bool SendLayouts(bool markComplete = false, bool approveall = true)
	   {
		   var dbs = new DBSet(true);

		   // Q is replaced by the job from the new DBSet so the view model and later reads use the
		   // freshly loaded record.
		   var vm = new JobVM (Q=dbs.Jobs[Q.ID]);
		   if (vm.Lyts.IsBlank())
			   return false;

		   bool bResult = false;
		   if (markComplete)
		   {
			   foreach (var lvm in vm.Lyts.Where (x=>x.Item.StateID == S.Decommissioned && x.WorkState != S.Completed))
				   bResult |= FSMExtensions.Apply (T.CompleteLayout, lvm.Item, lvm);
		   }

		   if (approveall)
		   {
			   foreach (var lvm in vm.Lyts.Where(x=>x.Item.StateID == S.Designed))
			   {
				   // Any designed layout marks the run as having done work, whether or not its
				   // approval succeeds.
				   bResult = true;
				   if (FSMExtensions.Apply(new TArgs(T.Approve, dbs.Lyts[lvm.ID], lvm) { Silent = true }))
				   {
					   if (markComplete)
					   {
						   try
						   {
							   bResult |= FSMExtensions.Apply(T.CompleteLayout, lvm.Item, lvm);
						   }
						   catch
						   {
						   }
					   }
				   }
			   }
		   }

		   if (bResult)
		   {
			   vm.Refresh ();

			   // The job is completed only when the refreshed view shows every layout's work state
			   // as completed.
			   if (vm.Lyts.All(x=>x.WorkState ==S.Completed))
				   FSMExtensions.Apply(T.CompleteJob, vm.Item, vm);

			   Q = vm.Item;
			   return true;
		   }

		   return false;
	   }

		public override string ToString()
		{
			return JobRef;
		}
		#endregion

		#region Properties for UI only!
		/// <summary>Returns information for the user about the job.</summary>
		public string MiscInfo
		{
			get
			{
				if (!mShowMiscInfo)
					return null;
				return mMiscInfo;
			}
		}

		/// <summary>If true the MiscInfo property returns appropriate information.</summary>
		public bool ShowMiscInfo
		{
			set	{ mShowMiscInfo = value; }
		}
		#endregion
	}
}
