/*
 * Repacks existing layouts together with requested part quantities. The stored "RepackCandidates"
 * query is rewritten to select only the given layouts, and its rows are grouped per layout, or per
 * machine and RM when mMerge is set. Each group gets its own NestRun, which contains the group's
 * layouts and the parts that still have quantity left. Quantities placed by one group are
 * subtracted before the next group runs. The groups therefore share one remaining-quantity table,
 * and group order decides which group receives the parts.
 */
using System.Threading.Tasks;

namespace Dradetor.Nesting;

public class RepackLayouts : NestActivity
{
   private readonly Id[] mLyts;
   private readonly ( Id, int, ERotationConstraint )[] mParts;
   private readonly bool mMerge;

   public RepackLayouts( IEnumerable<Id> lyts, IEnumerable<( Id, int, ERotationConstraint )> parts, IProgressMeter meter ) : base( meter )
   {
      mParts = parts.ToArray();
      mLyts = lyts.ToArray();
      this.DeleteUnsavedLyts = false;
   }

   /// <summary>
   /// This blocks until the async body completes. Without NestAsync, each nest runs synchronously
   /// inside it.
   /// </summary>
   public override bool Do( ENestFlag flags ) => DoNow( flags ).Result;

   public override async Task<bool> DoAsync( ENestFlag flags ) => await DoNow( ENestFlag.NestAsync | flags );

   private async Task<bool> DoNow( ENestFlag flags )
   {
      bool NestFlagAsync = flags.HasFlag( ENestFlag.NestAsync );
      var partqty = mParts.ToDict( x => x.Item1, x => x.Item2 );
      var partrot = mParts.ToDict( x => x.Item1, x => x.Item3 );

      var src = Queries.Get( "RepackCandidates" ).Fmt( "" ).ToLines();

      // The loop walks backward so that RemoveAt does not skip the line after a removed one.
      for( int i = src.Count - 1; i >= 0; i-- ) 
      {
         if( src[i].StartsWith( "AND D2.StateID IN (" ) ) // filter on the given layouts instead
            src[i] = "AND Layouts.ID IN ({0})";

         else if( src[i].IsBlank() || src[i].StartsWith( "AND Layouts.MachineID=" ) ) // remove
            src.RemoveAt( i );
      }

      // {0} is the layout filter inserted above and is filled from mLyts.
      var groups = DB.Query( string.Join( "\n", src ), mLyts ).ToBags()
         .GroupBy( x => mMerge ? $"{x.GetN( "Machine" )},{x.GetS( "RM" )}" : $"{x.GetID( "LayoutID" )}" );

      foreach( var group in groups )
      {
         var nest = new NestRun( this ) { WorkDir = TmpDir.Sub( group.Key ) };
         nest.AddLayoutsToRepack( group );

         var planparts = Planning.GetPlannables( mParts.Select( x => x.Item1 ), [nest.Mac], [nest.RM] );

         if( planparts.IsBlank() )
            continue;

         // Parts missing from partqty read as 0 and are dropped, so only requested parts with
         // quantity left are nested.
         for( int i = planparts.Count - 1; i >= 0; i-- )
         {
            var pp = planparts[i];
            partqty.TryGetValue( pp.JobItem, out int qty );
            pp.Todo = qty;

            if( qty == 0 )
               planparts.RemoveAt( i );
            else
            {
               partrot.TryGetValue( pp.JobItem, out ERotationConstraint rot );
               pp.Rotation = rot;
            }
         }
            
         if( planparts.IsBlank() )
            continue;

         nest.AddParts( planparts, true );
         nest.AddSheets( null );

         // All stock is cleared, so the only sheets available are those freed by the layouts being
         // reworked.
         nest.Sheets.ForEach( x => x.UncommittedQty = x.RepackQty = x.InventoryQty = 0 );

         foreach( var L in nest.ReworkLyts )
         {
            var sh = nest.Sheets.FirstOrDefault( sh => sh.SheetID == L.SheetID);
            // If no sheet has the same ID, a sheet with matching RM and size is used instead.
            sh ??= nest.Sheets.FirstOrDefault( sh => sh.RM == L.RM && sh.Width.EQ( L.Width ) && sh.Height.EQ( L.Height ) );
            if( sh != null )
               sh.RepackQty += L.Copies;
         }

         if( NestFlagAsync )
            await nest.DoAsync( flags );
         else
            nest.Do( flags );

         // For example, with 10 remaining and a nest placing 3 per copy over 2 copies, 4 remain.
         // The count is clamped at 0.
         nest.Nests
            .SelectMany( x => x.Parts.Select( y => ( y.Key.JobItemID, y.Value * x.Copies ) ) )
            .ForEach( part =>
            {
               if( !partqty.TryGetValue( part.Item1, out int n ) )
                  return;
               n -= part.Item2;
               partqty[part.Item1] = n > 0 ? n : 0;
            } );
            
         AddResults( nest );
      }

      return true;
   }
}
