/*
 * Command-line entry point. The first argument selects an operation, and the result code becomes
 * the exit code. AutoTool reads a command INI's Header section for input part, machine, material,
 * thickness, CAM properties, part ID and output path. It auto-tools the part and, when tooling is
 * not feasible, writes the status to the Results section. It then engraves text with EasyType,
 * sequences the part and saves it. CmdException codes pass through unchanged, and any other
 * exception maps to FailedWithUnknownError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MetaCAMLib;
using Dradetor.API;
using Dradetor.Tools;
using Id = Dradetor.Id;

#nullable enable

class Program
{
   internal const int DefaultFontSize = 6;
   static int Version = 4;

   [STAThread]
   static int Main( string[] args )
   {
      var code = CmdCode.Success;

      if( args.Length == 0 )
         return CmdCode.InvalidOrMissingCommandFile.ToInt();

      // Operations that parse but have no case below, such as Reset or a numeric string, fall
      // through and return Success.
      if( !Enum.TryParse<CmdOp>( args[0], out var op ) )
         return CmdCode.UnsupportedCommand.ToInt();

      try
      {
         switch( op )
         {
            case CmdOp.Version:
               PrintVersion();
               break;

            case CmdOp.Ping:
               Console.WriteLine( "Success" );
               break;

            case CmdOp.GetArgs:
               PrintArgs();
               break;

            case CmdOp.AutoTool:
               if( args.Length < 2 )
               {
                  Console.WriteLine( "Invalid or missing command file" );
                  return CmdCode.InvalidOrMissingCommandFile.ToInt();
               }
               var cmdArgs = args.Skip( 1 ).ToList();
               DoAutoTool( cmdArgs );
               break;
         }
      }
      catch( CmdException ex )
      {
         Console.WriteLine( ex.Message );
         return ex.Code.ToInt();
      }
      catch( Exception ex )
      {
         Console.WriteLine( ex.Message );
         return CmdCode.FailedWithUnknownError.ToInt();
      }

      return code.ToInt();
   }

   static void DoAutoTool( List<string> args )
   {
      Lib.Init();
      // Dashed "-key=value" arguments are removed here first, so args[0] is the first positional
      // argument, the command file.
      var pArgs = args.ParseArgs();
      if( args[0].IsBlank() || !File.Exists( args[0] ) )
         throw new CmdException( CmdCode.InvalidOrMissingCommandFile, "Invalid or missing command file" );

      var engine = MCAM.Engine ?? throw new CmdException( CmdCode.MetaCAMConnectionFailed, "Cannot connect to MetaCAM" );

      var ini = new INI( args[0], "Header" );
      IaPart? srcPart = null;

      try
      {
         srcPart = (IaPart)engine.OpenPart( ini.GetS( "Input" ) );
         var machID = ini.GetN( "MachineID" );

         srcPart.Machine = machID;

         var reqMat = ini.GetS( "Material" );

         // Material is compared case-insensitively and thickness within 0.001, so the part is
         // changed only on a real difference.
         if( !reqMat.EqualIC( srcPart.Material ) )
            srcPart.Material = reqMat;

         var reqThk = ini.GetD( "Thickness" );

         if( !reqThk.EqThk( srcPart.thickness ) )
            srcPart.thickness = reqThk;

         srcPart.Pane = 1;

         var ovrPropName = ini.GetS( "CAMProps" );
         if( !ovrPropName.IsBlank() )
            srcPart.UseCAMProps( ovrPropName );

         srcPart.AutoTool();

         // Test for job feasibility
         var pid = (Id)ini.GetN( "PartID" );
         var part = Part.ByID( pid );
         var mach = Machine.Get( machID );
         Status? retVal = null;

         if( part != null )
         {
            retVal = CAMExtensions.GetToolingStatus( part, mach, engine );
            if( !retVal.IsFeasible() )
            {
               // The indexer leaves ini on the Results section, which is why Output is later read
               // through ini["Header"].
               ini[ "Results" ].Set( "ToolingStatus", retVal.ToS() );
            }
         }

         new EasyType( pArgs ).ApplyTooling( srcPart );

         srcPart.ZoomExtents();
         srcPart.DoSequencing( 0 );
         var output = ini[ "Header" ].GetS( "Output" );
         srcPart.SaveAs( output );
      }
      finally
      {
         // Close errors are swallowed so that any exception from the work above reaches Main.
         try
         {
            srcPart?.Close();
         }
         catch
         {
         }
      }
   }

   private static void PrintArgs()
   {
      // Each line describes one argument accepted as -Name=value. The names match the keys that
      // EasyType reads with TryGet.
      Console.WriteLine( $"FontSize,Default Font Size,int,,={DefaultFontSize}" );
      Console.WriteLine( "AutoEngrave,Engrave Part name,bool,,=true" );
      Console.WriteLine( "TryAvoidBendlines,Try avoiding bend-lines,bool,,=true" );
   }

   private static void PrintVersion()
   {
      Console.WriteLine( $"{Version}" );
      Console.WriteLine( $"{CmdOp.AutoTool}=Cutting" );
      Console.WriteLine( $"CAM=MetaCAM" );
   }
}
