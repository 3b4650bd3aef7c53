/*
 * Places tool hits on a part so that they spell out text. Each character's hits come from INI
 * sections named "<char> Font<size>", with entries "tool|dx|dy|angle", and spacing comes from
 * section "Font<size>". In auto mode the part's file name is placed where a rectangle placer finds
 * room, dropping trailing characters if nothing fits. Otherwise, text entities on layers whose
 * names start with EASYTYPE are converted and moved to layer "_TEXT". Character data is cached per
 * font size and reloaded whenever the size changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using MetaCAMLib;
using Dradetor.API;
using Dradetor.Tools;
using Flux.API;
using System;
using System.Globalization;

// ReSharper disable InconsistentNaming
#nullable enable

class EasyType
{
   private double BlankSpace = 0;
   private double CharacterGap = 0;
   private double mxOrigin;
   private double myOrigin;

   /// <summary>
   /// Cache keyed only by character, which stays consistent because the FontSize setter clears it
   /// on every size change.
   /// </summary>
   private readonly Dictionary<char, CharData> CharDataSet;
   private readonly INI Ini;
   private int mFontSize = Program.DefaultFontSize;
   private readonly bool AutoEngrave = true;
   private readonly bool TryAvoidBendlines = true;

   class CharData
   {
      public double CharWidth;
      public List<HitInfo> HitCollection = new();
   }

   class HitInfo
   {
      public string? ToolName;
      public double DX;
      public double DY;
      public double Ang;
   }

   public EasyType( Dictionary<string, string>? args )
   {
      // A settings file in the MetaCAM tools folder takes precedence. Otherwise the embedded
      // default resource is read.
      var iniPath = Path.Combine( MCAM.Dir, @"Tools\EasyType", "EasyType.ini" );
      Ini = File.Exists( iniPath )
          ? new INI( iniPath )
          : INI.FromResource( "EasyType.Cmd.AT.Res.EasyType.ini" );

      CharDataSet = new();
      // Spacing for the default size is loaded first. A FontSize argument that differs then clears
      // the cache and loads again through the setter.
      LoadSettings();
      if( args != null && args.TryGet( "FontSize", out int fsize, Program.DefaultFontSize ) )
         FontSize = fsize;

      if( args != null && args.TryGet( "AutoEngrave", out bool v, true ) )
         AutoEngrave = v;

      if( args != null && args.TryGet( "TryAvoidBendlines", out bool v1, true ) )
         TryAvoidBendlines = v1;
   }

   int FontSize
   {
      get => mFontSize;
      set
      {
         if( mFontSize != value )
         {
            mFontSize = value;
            CharDataSet.Clear();
            LoadSettings();
         }
      }
   }
   public void ApplyTooling( IaPart part )
   {
      string textStr;
      part.CreateLayer( "_TEXT", 0, 0, 0, 0 );

      // Auto mode engraves the upper-cased file name without extension and ignores any EASYTYPE
      // text entities. A NaN origin means no placement was found, and nothing is placed.
      if( AutoEngrave )
      {
         textStr = part.GetStringProp( ( int )IE_PART_STRING.IE_PART_FILENAME_NOEXT ).ToUpper();
         (mxOrigin, myOrigin) = GetValidTextLocation( part, ref textStr );
         if( !double.IsNaN( mxOrigin ) )
            ApplyEasyType();
         return;
      }

      for( int idx = 0, max = part.GetEntityCount(); idx < max; idx++ )
      {
         if( part.GetEntityType( idx ) == ( int )SEG_TYPE.SEG_TYPE_TEXT )
         {
            if( part.GetEntity( idx ) is IaEntity t )
            {
               var layerName = t.layername.ToUpper();
               if( layerName.StartsWith( "EASYTYPE" ) )
               {
                  if( part.GetTextEntity( idx ) is IaTextEntity et )
                  {
                     mxOrigin = et.x;
                     myOrigin = et.y;

                     // The size comes from the first digits in the layer name. For example,
                     // "EASYTYPE8" gives 8, and a name with no digits falls back to 6.
                     var matchVal = Regex.Match( layerName, @"\d+" ).Value;
                     if( !int.TryParse( matchVal, out var fsize ) )
                        fsize = 6;

                     FontSize = fsize;
                     textStr = et.text;
                     t.layername = "_TEXT";
                     ApplyEasyType();
                  }
               }
            }
         }
      }

      return;

      // Captures textStr, mxOrigin and myOrigin from the enclosing method. Each character's hits
      // are offset by the running origin, which then advances by width plus gap. Example: width 4
      // and gap 2 move it by 6. A character with no hits, such as an undefined glyph, advances by
      // BlankSpace instead.
      void ApplyEasyType()
      {
         var fPoint = new HitInfo();
         foreach( var ch in textStr )
         {
            var gCharData = GetToolInfo( ch, FontSize );
            foreach( var hitInfo in gCharData.HitCollection )
            {
               fPoint.DX = hitInfo.DX + mxOrigin;
               fPoint.DY = hitInfo.DY + myOrigin;
               part.PlaceTool( hitInfo.ToolName, hitInfo.Ang, 1, fPoint.DX, fPoint.DY, 0, 1, 1, 1, 1, 180 );
            }

            mxOrigin += gCharData.HitCollection.Count > 0 ? gCharData.CharWidth + CharacterGap : BlankSpace;
         }
      }
   }

   /// <summary>
   /// Tries every flag (avoid-bendlines first when enabled), and for each flag margins from 5 down
   /// to the font-based minimum, before dropping the last character. The attempt count is
   /// Round(length*0.2)+1. For example, 10 characters give max 2, so lengths 10, 9 and 8 are tried.
   /// On success the shortened text goes back through ref, and the returned point is shifted inward
   /// by the margin. NaN means no fit.
   /// </summary>
   private (double, double) GetValidTextLocation( IaPart part, ref string text )
   {
      var max = Math.Round( text.Length * 0.2, 0 );
      var testStr = text;

      var br = new RectPlacer( part.GetFile() );
      var flags = new List<RectPlacer.EFlag> { RectPlacer.EFlag.ForceUpperLeft };

      if( TryAvoidBendlines )
         flags.Insert( 0, RectPlacer.EFlag.ForceAvoidBendlines );

      // With FontSize 6 these are 0.6 and 1.2. For i=0 that gives xm 0.6 and ym 1.2, while i=5
      // gives 5 for both.
      var yMargin = FontSize * 0.1;
      var xMargin = FontSize * 0.2;

      do
      {
         foreach( var flag in flags )
         {
            for( var i = 5; i >= 0; i-- )
            {
               var xm = Math.Max( i, yMargin );
               var ym = Math.Max( i, xMargin );
               var bb = GetTextBound( testStr, 2 * xm, 2 * ym );
               (var px, var py) = br.FindPlacement( bb, flag );

               if( !double.IsNaN( px ) )
               {
                  text = testStr;
                  return (px + xm, py + ym);
               }
            }
         }

         testStr = testStr[..^1];
      } while( --max >= 0 );

      return (double.NaN, double.NaN);
   }

   /// <summary>
   /// Width is the sum of glyph widths, with the gap (widened by 5%) between characters, plus the
   /// margin. Height is the font size plus the margin.
   /// </summary>
   private Bound2 GetTextBound( string text, double xMargin, double yMargin )
   {
      double width = 0;
      var gap = CharacterGap * 1.05; // Pick a little greater gap
      foreach( var ch in text )
      {
         if( width > 0 )
            width += gap;
         var ctInfo = GetToolInfo( ch, FontSize );
         width += ctInfo == null ? BlankSpace : ctInfo.CharWidth;
      }

      width += xMargin;
      return new Bound2( 0, 0, width, FontSize + yMargin );
   }

   /// <summary>
   /// Moves the shared Ini's current section to this glyph's section. A missing section yields zero
   /// hits and zero width, and that result is cached too. Hit entries that do not split into four
   /// parts, or whose numbers fail to parse, are skipped.
   /// </summary>
   private CharData? GetToolInfo( char ch, int font )
   {

      if( CharDataSet.TryGetValue( ch, out CharData? gCharDtata ) )
         return gCharDtata;

      Ini.SetSection( $"{ch} Font{font}" );
      gCharDtata = new CharData();

      var hitCount = Ini.GetN( "Hits", 0 );
      gCharDtata.CharWidth = Ini.GetD( "Width", 0 );

      for( var i = 1; i <= hitCount; i++ )
      {
         var temp = Ini.GetS( i.ToString() ).Split( '|' );
         if( 4 == temp.Length
             && double.TryParse( temp[ 1 ], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var hx )
             && double.TryParse( temp[ 2 ], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var hy )
             && double.TryParse( temp[ 3 ], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var ang ) )
            gCharDtata.HitCollection.Add( new() { ToolName = temp[ 0 ], DX = hx, DY = hy, Ang = ang } );
      }

      CharDataSet[ ch ] = gCharDtata;

      return gCharDtata;
   }

   private void LoadSettings()
   {
      Ini.SetSection( $"Font{FontSize}" );
      BlankSpace = Ini.GetD( nameof( BlankSpace ), 3.3 );
      CharacterGap = Ini.GetD( nameof( CharacterGap ), 2 );
   }
}
