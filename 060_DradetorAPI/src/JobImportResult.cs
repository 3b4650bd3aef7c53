namespace Dradetor.API
{
   /// <summary>The result structure when importing a CSV file.</summary>
   public struct JobImportResult
   {
      private Job   mJob;

      NewJob.CSVResult  Q;

      /// <summary>Constructor</summary>
      internal JobImportResult(NewJob.CSVResult res)
      {
         Q = res;
      }

      /// <summary>Import successful if OK.</summary>
      /// <remarks>An import that failed with an exception leaves an empty result, which has no ID.</remarks>
      public bool OK => Q.OK && ID>0;

      /// <summary>The Job ID.</summary>
      public Id ID => Q.ID;

      /// <summary>The job if ID is valid.</summary>
      public Job Job
      {
         get
         {
            // The job is loaded lazily on first access. Because this is a struct, a copy of the
            // result does not share that cached job.
            if (ID>0)
               return mJob ?? (mJob = new Job(DB.Load<Dradetor.Job> (Q.ID)));
            return null;
         }
      }
   }
}
