/*
 * Names each new nest as a layout of the assembly, then saves the runs. The first AddResults call
 * finds the highest number already used after "{Title}-{prefix}" in the assembly's layouts and
 * continues from there. The counter mn is kept across calls, so later runs keep counting upward.
 * SaveResults raises the ASM_Nested event for every job even if saving throws.
 */
using System.Collections.Generic;
using System.Linq;
using Dradetor.Net;

namespace Dradetor.Nesting;

public class AssyNesting( Assy asm, IProgressMeter meter ) : InteractiveNesting( meter )
{
   private Assy mAssy = asm;

   private int mn = -1;

   protected override void AddResults( NestRun run )
   {
      IEnumerable<Id> lyts = null;
      string prefix = PEngine.InteractiveLytPrefix;

      if( mn < 0 && !( lyts = mAssy.Lyts ).IsBlank() )
      {
         string basename = $"{mAssy.Title}-{prefix}";
         // Names whose suffix is not a number count as -1. For example, suffixes 3 and 7 give mn =
         // 8.
         mn = DB.Fetch<Layout>( lyts ).Select( x => int.TryParse( x.Name.GetNameWOExtn().Replace( basename, "" ), out int n ) ? n : -1 ).Max() + 1;
      }

      if( mn <= 0 )
         mn = 1;

      run.Nests.ForEach( x =>
      {
         string ext = x.Path.GetPathExtn();
         string basename = $"{mAssy.Title}-{prefix}{mn}";
         string name = $"{basename}{ext}";

         // If the name is already a layout document, this tries "-1", "-2", and so on until it
         // finds a free one.
         for( int i = 1; i < Int16.MaxValue; i++ )
         {
            if( DB.Query<Id>( "SELECT ID FROM Documents WHERE ProfileID={1} AND Name={0}", name, Profiles.Layout ) == 0 )
               break;

            name = $"{basename}-{i}{ext}";
         }

         x.Name = name;
         x.SetLytName = false;
         mn++;
      } );

      base.AddResults( run );
   }

   public override void SaveResults()
   {
      try
      {
         mRuns.ForEach( run => run.SaveResults( true ) );
      }
      finally
      {
         // Each job is notified once, even when it appears in several runs.
         mRuns.SelectMany( x => x.Jobs ).Distinct().ForEach( x => DB.FireEvent( Profiles.ASM, x, EventOp.ASM_Nested ) );
      } 
   }
}
