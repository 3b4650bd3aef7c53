namespace Flux {
   /// <summary>
   /// The kind of change made to a list.
   /// </summary>
   public enum AListAction { Add, Remove,
      // Other names of the same two changes
      Added = Add, Insert = Add, Inserted = Add, INSERTED = Add, Removed = Remove, REMOVED = Remove, Del = Remove }//enum

   }//namespace
