/*
 * Parses a line-oriented GEO sheet-metal drawing into a Drawing2 of contours, points, texts and
 * bendlines, and gathers its header data into a key dictionary. Load reads lines through GetLine
 * and dispatches on each "#~n" section header; most section loaders read a whole block with
 * GetBlock, while LoadSegments and LoadBendlines read record by record. The loaders share reader
 * state: the point table filled by LoadPoints, the contour being built between StartContour and
 * EndContour, and the attribute tables that LoadBendlines and ReadBendFormInfo consult later.
 * Points, bend attributes, raw bend data and bevel/form attributes must therefore come before the
 * sections that use them. After parsing, Load scales, rotates, assigns layers by colour and
 * removes duplicates.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Flux
{
   /// <summary>
   /// Single-use reader: Load consumes and disposes the stream, so each instance parses exactly one
   /// drawing.
   /// </summary>
   public sealed class GEOReader : IDisposable
   {
      public const string       DWGFIXED = "DwgFixed";
      readonly string           mFilename;
      TextReader                mStm;

      int                       mnLine;
      double                    mThickness;
      Color32                   mColor;
      ELType                    mLineType;
      Pline                     mPline;

      /// <summary>
      /// -1 means no contour is open, so segments become standalone marks; 0 and 1 give the open or
      /// closed state chosen by StartContour.
      /// </summary>
      int                       mContourClosed = -1;
      /// <summary>
      /// Set by LoadDrawingData and applied to every entity after parsing; it also multiplies the
      /// thickness read by LoadDrawingInfo.
      /// </summary>
      double                    mScale = 1;

      /// <summary>
      /// Only non-Line contours get an entry; AssignLayers reads it to send yellow evaporated
      /// contours to the Evaporate layer.
      /// </summary>
      readonly Dictionary<E2Pline, ELType> mLineTypeMap = [];
      readonly Drawing2         mDwg = new();
      /// <summary>
      /// First holds the caller's options, then is cleared and reused as the output metadata, so
      /// the caller's dictionary is changed.
      /// </summary>
      readonly Dictionary<string, object> mKeys;
      /// <summary>
      /// Point table indexed by the ids in the points section; segments, texts and bendlines refer
      /// to points only through these indexes.
      /// </summary>
      readonly List<Point2>     mPts = [];
      /// <summary>
      /// Indexes of HighQuality segments within mPline; a non-empty list stops EndContour from
      /// calling Cleanup so the indexes stay valid.
      /// </summary>
      readonly List<int>        mHighQualitySegments = [];
      /// <summary>
      /// Raw lines of the last "#~37" block, read later by LoadBendlines.
      /// </summary>
      IList<string>?            mBendData;
      /// <summary>
      /// Bend attribute tables keyed by attribute id and filled by LoadBendAttributes;
      /// LoadBendlines looks up each feature id of a bend in them.
      /// </summary>
      readonly Dictionary<int, string> mBendMoniker = [];
      readonly Dictionary<int, string> mPunchGroup = [];
      readonly Dictionary<int, string> mDieGroup = [];
      readonly Dictionary<int, int> mSequence = [];
      readonly HashSet<int>     mPreProcess = [];
      readonly HashSet<int>     mPostProcess = [];
      readonly bool             mWhiteToBlack;
      readonly bool             mRotateHorizontal;
      readonly bool             miDeleteOverlaps;
      /// <summary>
      /// Ids of ATT records of type 18 whose name starts with "MC_"; a contour that references one
      /// of them is flagged as a bevel cut.
      /// </summary>
      List<int>? _bevelAttributeIds;
      bool _isBevelContour;

      /// <summary>
      /// 0 until the first line is read; that line decides whether "//" comments are stripped (1)
      /// or never looked for again (-1).
      /// </summary>
      int _expectComments;

      /// <summary>
      /// Form placement collected by ReadBendFormInfo from the current contour's attributes;
      /// EndContour turns it into a FormInfo and then resets the flags.
      /// </summary>
      Point3                    _formPosition;
      double                    _formAngle;
      bool                      _formOnBackFace;
      Mesh3?                    _formMesh;
      string?                   _punchdieName;
      bool _currentForm, _considerForBending;

      List<FormInfo>? mFormInfos;
      string[]? _attributeData;
      Dictionary<int, Range>? _attributeInfo;
      /// <summary>
      /// Mesh cache keyed by STL name; it can come from the caller's "boostFormMeshes" entry, so
      /// meshes loaded here become visible to the caller.
      /// </summary>
      Dictionary<string, Mesh3>? _formMeshes;

      /// <summary>
      /// Opens the file and hands the stream to the main constructor, which takes ownership of it.
      /// </summary>
      public GEOReader(string file, Dictionary<string, object>? keys = null) : this(File.OpenRead(file), keys)
      {
      }

      public GEOReader(Stream rawstm, Dictionary<string, object>? keys = null, Encoding? encoding = null)
      {
         // Defaults to code page 1252 when no encoding is given.
         mStm = new StreamReader(rawstm, encoding ?? Encoding.GetEncoding(1252));
         mKeys = keys ?? [];
         // Options must be read before the Clear below, which wipes them from the shared
         // dictionary.
         mWhiteToBlack      = mKeys.Get<bool>("WhiteToBlack");
         mRotateHorizontal  = mKeys.Get<bool>("RotateHorizontal");
         miDeleteOverlaps   = mKeys.Get<bool>("DeleteOverlaps");
         _formMeshes = mKeys.Get<Dictionary<string, Mesh3>>("boostFormMeshes");

         mKeys.Clear();
         mFilename = TextReaderExtensions.GetFilename(rawstm);

         // A name starting with '<' is not treated as a real file, so no source name or timestamp
         // is stored for it.
         if (!mFilename.StartsWith('<'))
         {
            mKeys["SrcFilename"] = mFilename;
            mKeys["SrcTimestamp"] = FX.GetFileTime(mFilename);
         }
         mKeys["Src3D"] = false;
      }

      /// <summary>
      /// Stays default (never cancelled) unless LoadAsync sets it; Load checks it once per line
      /// read.
      /// </summary>
      CancellationToken mCancel;

      /// <summary>
      /// Safe to call twice because the field is nulled; Load also disposes the reader in its
      /// finally block.
      /// </summary>
      public void Dispose()
      {
         if (mStm != null)
         {
            mStm.Dispose();
            mStm = null;
         }
      }

      /// <summary>
      /// Reads a zip that holds "model.geo" and "crash.geo" and returns both drawings; any failure,
      /// including a missing entry or a parse error in the second file, makes both results null.
      /// </summary>
      public static (Drawing2?, Drawing2?) LoadGEO2(Stream? stm)
      {
         Drawing2? pl = null,
            pc = null;

         try
         {
            if (stm is { })
            {
               using var archive = new ZipArchive(stm);

               using (var zs = archive.Open("model.geo"))
               {
                  pl = new GEOReader(zs).Load();
               }

               using (var zs = archive.Open("crash.geo"))
               {
                  pc = new GEOReader(zs).Load();
               }
            }
         }
         catch
         {
            pc = null;
            pl = null;
         }

         return (pl, pc);
      }

      /// <summary>
      /// BA.OpenRead opens the file, and the stream is disposed after both entries are read.
      /// </summary>
      public static (Drawing2?, Drawing2?) LoadGEO2(string file)
      {
         using var stm = BA.OpenRead(file);
         return LoadGEO2(stm);
      }

      /// <summary>
      /// Runs the section loop until "#~EOF" and then post-processes the drawing; returns null only
      /// when cancellation is seen. Any exception during parsing is rethrown as a
      /// FileParseException carrying the last line number read.
      /// </summary>
      [Throws(typeof(FileParseException))]
      public Drawing2? Load()
      {
         try
         {
            while (true)
            {
               if (mCancel.IsCancellationRequested)
                  return null;

               var line = GetLine();

               // Checked before the generic "#~" test so the terminator is never parsed as a
               // section number.
               if (line is "#~EOF")
                  break;

               if (line.StartsWith("#~"))
               {
                  if (line is "#~KONT_END")
                     EndContour();
                  else
                  {
                     // The text after "#~" is the section number. Unknown or ignored sections are
                     // skipped line by line, since their lines do not start with "#~".
                     switch (line[2..].ToInt())
                     {
                        case 0: continue;
                        case 1:
                           LoadDrawingData();
                           break;
                        case 2: continue;
                        case 30:
                           LoadExtraKeys();
                           break;
                        case 31:
                           LoadPoints();
                           break;
                        case 3:
                           LoadPartData();
                           break;
                        case 32:
                        case 331:
                        case 332:
                           LoadSegments();
                           break;
                        case 33:
                           StartContour();
                           break;
                        case 34:
                           continue;
                        case 35:
                           continue;
                        case 36:
                           LoadBevelAndFormAttributes();
                           break;
                        case 37:
                           // Keeps at least seven lines of raw bend data, which LoadBendlines
                           // reads when the following "#~371" section arrives.
                           mBendData = GetBlock(6);
                           break;
                        case 38:
                           LoadBendAttributes();
                           break;
                        case 11:
                           LoadDrawingInfo();
                           break;
                        case 371:
                           LoadBendlines();
                           break;
                        default:
                           continue;
                     }
                  }
               }
            }

            // FormInfos is set only when at least one form contour was completed.
            if (mFormInfos != null)
               mDwg.FormInfos = mFormInfos.ToList();
         }
         catch (Exception)
         {
            throw new FileParseException(mFilename, mnLine, 0, @"Parse error");
         }
         finally
         {
            // Runs on success, on error and on cancellation, so the reader cannot be reused after
            // Load.
            mStm.Dispose();
            mStm = null!;
         }


         // Scaling happens once at the end, so all geometry read in file units is converted
         // together.
         if (!mScale.EQ(1))
         {
            var xfm = Matrix2.Scaling(mScale);
            mDwg.Entities.ForEach(a => a.XForm(xfm));
         }

         if (mRotateHorizontal)
            mDwg.RotateHorizontal(true);

         // Bends count as sequenced only when every bendline has a positive SeqNo; a single 0 (no
         // Sequence Index attribute) leaves the flag unset.
         if (mDwg.Bendlines.Any())
            if (mDwg.Bendlines.All(a => a.SeqNo > 0))
               mDwg.AreBendsSequenced = true;

         // Runs after scaling and rotation because the outer-contour test compares extents with
         // the drawing bound.
         AssignLayers();

         if (miDeleteOverlaps)
            mDwg.RemoveDuplicates();

         return mDwg;
      }

      /// <summary>
      /// Cancellation is seen both by the task scheduler and by Load's per-line check through
      /// mCancel.
      /// </summary>
      public Task<Drawing2?> LoadAsync(CancellationToken cancel)
      {
         mCancel = cancel;
         return Task.Factory.StartNew(Load, cancel);
      }

      /// <summary>
      /// Assigns layers from the GEO colour codes and resets red, yellow and cyan entities to Nil
      /// so they take the layer colour. Each layer is created lazily by ??= on first use, so unused
      /// layers are never added.
      /// </summary>
      void AssignLayers()
      {
         Layer2? lc = null, bc = null,
            lm = null, la = null, lev = null,
            lv = null;

         //	The fplFootprint will be assigned based on having identical extents as the drawing 
         foreach (var ea in mDwg.Entities)
         {
            // Bevel-cut contours go to Aux before any colour test, so their colour is kept.
            if (ea is E2Pline pla && pla.Flags.HasFlag(E2Flags.BevelCut))
               ea.Layer = la ??= mDwg.GetLayer("Aux", ea.Color, Layer2.EUse.Aux);

            else if (ea.Color == Color32.Red)
            {
               ea.Color = Color32.Nil;
               switch (ea)
               {
                  case E2Point:
                     ea.Layer = lc ??= mDwg.GetStdLayer(Layer2.EUse.FormCenter);
                     break;
                  case E2Text:
                     ea.Layer = lv ??= mDwg.GetStdLayer(Layer2.EUse.Info);
                     break;
                  default:
                     ea.Layer = bc ??= mDwg.GetStdLayer(Layer2.EUse.FormFootprint);
                     break;
               }
            }
            else if (ea.Color == Color32.Yellow)
            {
               ea.Color = Color32.Nil;
               // A yellow contour goes to Evaporate only if EndContour recorded it as Evaporated;
               // other yellow entities become marks.
               if (ea is E2Pline pl && mLineTypeMap.TryGetValue(pl, out var et) && et == ELType.Evaporated)
                  ea.Layer = lev ??= mDwg.GetStdLayer(Layer2.EUse.Evaporate);
               else
                  ea.Layer = lm ??= mDwg.GetStdLayer(Layer2.EUse.Mark);
            }
            else if (ea.Color == Color32.Cyan)
            {
               ea.Color = Color32.Nil;

               if (ea is E2Point)
                  ea.Layer = lm ??= mDwg.GetStdLayer(Layer2.EUse.Mark);
               else
                  ea.Layer = la ??= mDwg.GetLayer("Aux", Color32.Cyan, Layer2.EUse.Aux);
            }
         }

         // The first footprint entity is promoted to Outer when its bounds equal the drawing's
         // polyline bounds. The Use change applies to the whole shared FormFootprint layer.
         if (bc is { })
         {
            var footprints = mDwg.Entities.Where(a => a.Layer.Use == Layer2.EUse.FormFootprint).ToList();
            if (footprints.Count > 0)
            {
               var pl = footprints[0] as E2Pline;
               if (pl is { })
               {
                  if (pl.Bound.EQ(mDwg.PlineBound))
                     pl.Layer!.Use = Layer2.EUse.Outer;
               }
            }
         }
      }

      /// <summary>
      /// Turns the segments collected since StartContour into one E2Pline and resets all
      /// per-contour state, even when nothing was collected.
      /// </summary>
      void EndContour()
      {
         if (mPline is { Count: > 0 })
         {
            if (mContourClosed == 1)
               mPline.IsClosed = true;

            // Cleanup may merge segments, so it is skipped when HighQualitySegments indexes must
            // stay valid.
            if (mHighQualitySegments.Count == 0)
               mPline.Cleanup(true);

            var ep = new E2Pline(mPline) { Color = mColor };
            if (_isBevelContour)
               ep.Flags |= E2Flags.BevelCut;

            if (mHighQualitySegments.Count > 0)
               ep.HighQualitySegments = mHighQualitySegments.ToList();

            if (mLineType != ELType.Line)
               mLineTypeMap[ep] = mLineType;

            mDwg.Entities.Add(ep);

            if (_currentForm && _considerForBending)
               (mFormInfos ??= []).Add(new FormInfo(_formPosition, _formAngle, _formMesh, _formOnBackFace, _punchdieName));
         }

         mPline = null;
         mContourClosed = -1;
         mHighQualitySegments.Clear();
         _isBevelContour = false;
         _currentForm = _considerForBending = false;
      }

      /// <summary>
      /// Reads lines up to and including the next line that starts with "#~" or "##~", so the
      /// terminator is the last element. Throws unless more than nMin lines were read; for example
      /// GetBlock(7) needs at least eight.
      /// </summary>
      [Throws(typeof(FileParseException))]
      IList<string> GetBlock(int nMin)
      {
         var data = new List<string>();

         string line;

         do
         {
            line = GetLine();
            data.Add(line);
         } while (!line.StartsWith("#~") && !line.StartsWith("##~"));


         if (data.Count <= nMin)
            throw new FileParseException(mFilename, mnLine, 0, @"Not enough data");

         return data;
      }

      double[] GetDbls()
         => GetLine().Split().Select(a => a.ToDouble()).ToArray();

      int[] GetInts()
         => GetLine().Split().Select(a => a.ToInt()).ToArray();

      /// <summary>
      /// Increments the counter before reading so errors report the 1-based number of the line that
      /// failed. Cuts "//" comments when the first line had one, and trims whitespace.
      /// </summary>
      [return: NotNull]
      [Throws(typeof(FileParseException))]
      string GetLine()
      {
         mnLine++;
         var line = mStm.ReadLine();
         if (line is null)
            throw new FileParseException(mFilename, mnLine, 0, @"Unexpected end of file");

         if (_expectComments >= 0)
         {
            var n = line.Index("//");
            if (n >= 0)
            {
               line = line[..n];
               if (_expectComments == 0)
                  _expectComments = 1;
            }
            else if (_expectComments == 0)
               _expectComments = -1;
         }

         return line.Trim()!;
      }

      /// <summary>
      /// Builds one E2Bendline from the saved "#~37" block and the LIN records of this section.
      /// data[0..2] hold integer flags, the angle pair and the radius, data[3] the deduction,
      /// data[4] and data[5] the tool names, and data[6] the count of feature ids that follow.
      /// </summary>
      void LoadBendlines()
      {
         var data = mBendData!;

         var aa = data[0].Split().Select(a => a.ToInt()).ToArray();

         var raba = data[1].Split();
         var ra = raba.Select(a => a.ToDouble()).ToArray();

         var rb = data[2].Split().Select(a => a.ToDouble()).ToArray();

         var pts = new List<Point2>();
         var fPlacePunch = false;
         var fPlaceDie = false;
         string? moniker = null;
         string? punchGroup = null;
         string? dieGroup = null;
         var sequence = 0;

         //	Check if incoming buffer has enough info
         if (data.Count >= 7)
         {
            //	Evaluate the number of bendfeatures
            var bf = data[6].ToInt();

            // Each positive feature id can overwrite the moniker, tool groups and sequence, so the
            // last matching id wins.
            for (var i = 0; i < bf; i++)
            {
               //	Make sure there's enough data in the array
               if (i + 7 < data.Count)
               {
                  var iFeatureEnt = data[7 + i].ToInt();
                  //	Ignore everything else but permanent features
                  if (iFeatureEnt > 0)
                  {
                     //	Check if there's a matching bend moniker definition
                     if (mBendMoniker.TryGetValue(iFeatureEnt, out var mon))
                        moniker = mon;

                     //	Check if there's a matching bend punch group definition
                     if (mPunchGroup.TryGetValue(iFeatureEnt, out mon))
                        punchGroup = mon;

                     //	Check if there's a matching bend die group definition
                     if (mDieGroup.TryGetValue(iFeatureEnt, out mon))
                        dieGroup = mon;

                     //	Check if there's a matching sequence index definition
                     if (mSequence.TryGetValue(iFeatureEnt, out var seq))
                        sequence = seq;

                     //	Check if there's a matching pre-bend status definition
                     if (mPreProcess.Contains(iFeatureEnt))
                        fPlaceDie = true;

                     //	Check if there's a matching post-bend status definition
                     if (mPostProcess.Contains(iFeatureEnt))
                        fPlacePunch = true;
                  }
               }
            }
         }

         while (true)
         {
            var line = GetLine();
            if (line.StartsWith("##"))
               break;

            // Each LIN record adds the two points named by its second line's indexes; any other
            // record type aborts the load.
            if (line is "LIN")
            {
               GetLine();
               var cc = GetInts();

               pts.Add(mPts[cc[0]]);
               pts.Add(mPts[cc[1]]);
            }
            else
               throw new NotSupportedException();

            //	Guarantee eof
            do
            {
               line = GetLine();
            } while (line is not "|~");
         }

         // Bend angle from the first value: ra[0] = 90 gives 180 − 90 = 90° = π/2, and -90 gives
         // -π/2. The text test catches "-0", which compares equal to zero.
         var ab = DoubleExtensions.D2R(180 - Math.Abs(ra[0]));

         if (ra[0] < 0 || raba[0].StartsWith('-'))
            ab = -ab;

         // aa[0] == 1 forces a full ±π bend, keeping the sign of the first value.
         if (aa[0] == 1)
            ab = ra[0] < 0 || raba[0].StartsWith('-') ? -Math.PI : Math.PI;

         // A negative second value forces the bend angle negative whatever its own sign was.
         if (ra[1] < 0)
            ab = -Math.Abs(ab);

         var bl = new E2Bendline(pts, ab, mThickness);

         // Kind assignments run in order, so later ones win: Coining, ZBendHalf and
         // DoubleSheetBendHalf override Popout/Pushdown, and FlatBend below overrides all.
         if (aa[1] == 2)
            bl.Kind = rb[0] < .105
               ? E2Bendline.EKind.Popout
               : E2Bendline.EKind.Pushdown;

         //	Check for Coining
         if (aa[1] == 1)
            bl.Kind = E2Bendline.EKind.Coining;

         if (aa[0] == 5)
            bl.Kind = E2Bendline.EKind.ZBendHalf;

         if (aa[0] == 5 && aa[1] == 1)
            bl.Flags |= E2Flags.ZCoining;

         if (aa[0] == 7)
            bl.Kind = E2Bendline.EKind.DoubleSheetBendHalf;

         bl.Moniker = moniker;

         // The prebend angle uses the same formula on the second value; 180 gives 0, and results
         // within 0.001 rad are snapped to exactly 0.
         var a = DoubleExtensions.D2R(180 - Math.Abs(ra[1]));
         if (ra[1] < 0 || raba[1].StartsWith('-'))
            a = -a;

         if (a.IsZero(1 / 1000.0))
            a = 0;

         bl.PrebendAngle = a;
         bl.PunchName = data[4];
         bl.DieName = data[5];

         bl.Radius = rb[0];

         if (ab.IsZero() && !a.IsZero())
            bl.Kind = E2Bendline.EKind.FlatBend;

         // Group names from the bend attributes only fill tool names that are blank in the block.
         if (!punchGroup.IsBlank() && bl.PunchName.IsBlank())
            bl.PunchName = punchGroup;

         if (!dieGroup.IsBlank() && bl.DieName.IsBlank())
            bl.DieName = dieGroup;

         bl.SeqNo = (short)sequence;

         //	Check deduction
         var d = -data[3].ToDouble();
         if (!d.IsNaN())
         {
            bl.Deduction = d;
            if (!bl.Deduction.EQ(d, 0.001))
               mKeys["BadKFactor"] = 1;
         }

         if (fPlaceDie)
            bl.IsPreBent = true;

         if (fPlacePunch)
            bl.IsPostBent = true;

         mDwg.Entities.Add(bl);
      }


      /// <summary>
      /// Reads "BATT" records, where the id is one line after the tag, the value three lines after
      /// and the attribute name four lines after. The loop bound keeps i + 4 inside the block.
      /// </summary>
      void LoadBendAttributes()
      {
         var data = GetBlock(0);

         for (var i = 0; i < data.Count - 5; i++)
         {
            if (data[i] is not "BATT")
               continue;

            //	Read info
            var nID = data[i + 1].ToInt();
            var value = data[i + 3];

            switch (data[i + 4])
            {
               case "BEND_IDENTIFIER":
                  mBendMoniker[nID] = value;
                  break;
               case "UPPER_TOOL_GROUP":
                  mPunchGroup[nID] = value;
                  break;
               case "LOWER_TOOL_GROUP":
                  mDieGroup[nID] = value;
                  break;
               case "Sequence Index":
                  mSequence[nID] = value.ToInt();
                  break;
               case "PROCESS_STATUS":
                  switch (value)
                  {
                     case "PRE_PROCESS":
                        mPreProcess.Add(nID);
                        break;
                     case "POST_PROCESS":
                        mPostProcess.Add(nID);
                        break;
                  }
                  break;
            }
         }
      }

      /// <summary>
      /// Keeps the whole block for ReadBendFormInfo via GatherAttributes, then collects the ids of
      /// bevel attributes.
      /// </summary>
      void LoadBevelAndFormAttributes()
      {
         var data = GetBlock(0);
         if (data.Count <= 0)
            return;

         GatherAttributes(data);

         for (var i = 0; i < data.Count; i++)
         {
            if (data[i] is "ATT" && data[i + 2] is "18" && data[i + 4].StartsWith("MC_"))
            {
               (_bevelAttributeIds ??= []).Add(data[i + 1].ToInt());
            }
         }
      }

      Color32 LoadColor()
         => LoadColor(GetLine().Split()[0]);

      /// <summary>
      /// Codes outside 0..7 are clamped, so 12 maps to Magenta and negative codes to Black.
      /// </summary>
      Color32 LoadColor(string code)
      {
         var c = sColors[code.ToInt().Clamp(0, 7)];

         if (mWhiteToBlack && c == Color32.White)
            c = Color32.Black;

         return c;
      }

      (Color32 nClr, string fontName) LoadColorAndFont()
      {
         var parts = GetLine().Split();
         // The optional second token picks the font; a missing or other value gives "iso".
         var fontName = parts.SafeGet(1) switch
         {
            "130" => "isoprop",
            "131" => "bold",
            _ => "iso"
         };

         return (LoadColor(parts[0]), fontName);
      }

      (Color32 nClr, ELType linetype) LoadColorAndLineType()
      {
         var parts = GetLine().Split();
         var linetype = ELType.Line;


         // The optional second token is clamped to 0..3 and indexes sLineTypes; with no token the
         // segment is a plain Line.
         if (parts.Length > 1)
            linetype = sLineTypes[parts[1].ToInt().Clamp(0, 3)];

         return (LoadColor(parts[0]), linetype);
      }

      void LoadDrawingData()
      {
         var data = GetBlock(7);

         mKeys["Revision"] = data[1];

         // Sets the scale to 25.4 when the seventh line is 2. Because thickness is scaled when
         // "#~11" is read, this section must come before it.
         if (data[6].ToInt() == 2)
            mScale = 25.4;
      }

      void LoadDrawingInfo()
      {
         var data = GetBlock(10);

         mKeys["DwgNumber"] = data[0];
         mKeys["Comments"] = data[1];
         mKeys["Customer"] = data[2];
         mKeys["Author"] = data[3];
         mKeys["JobNumber"] = data[4];
         // Thickness is scaled immediately and stored both in the keys and in mThickness for
         // bendlines and form meshes.
         mKeys["Thickness"] = mThickness = mScale * data[6].ToDouble();
         mKeys["MatlName"] = data[5];
         mKeys["TargetMachine"] = data[9];
         mKeys["RuleName"] = data[7];
         mKeys["TableName"] = data[8];
      }

      void LoadExtraKeys()
      {
         //	Read all lines until next bracket except for last one
         var data = GetBlock(0).ToList();
         // Drops the block's terminator line so only data lines are counted and stored.
         data.RemoveLast();
         mKeys["MISC_COUNT"] = data.Count;

         for (var i = 0; i < data.Count; i++)
            mKeys["MISC_" + i] = data[i];

         // The part after '@' overrides any MatlName already set from the drawing info.
         if (data.Find(a => a.StartsWith("WERKSTOFF@")) is string m)
            mKeys["MatlName"] = m.Split("@")[1];

         if (data.Find(a => a.StartsWith("EnableLegLengthCalculation@")) is string n)
            mKeys[DWGFIXED] = n.Split("@")[1];
      }

      void LoadPartData()
      {
         var data = GetBlock(2);

         // The comment is taken from the second line only when the first line is not blank.
         var comment = data[0].IsBlank() ? string.Empty : data[1];

         // Existing non-blank comments from the drawing info are kept; only a missing, null or
         // blank entry is replaced.
         if (!mKeys.ContainsKey("Comments"))
            mKeys["Comments"] = comment;
         else
         {
            object? v = mKeys["Comments"];
            if (v is string s && s.IsBlank())
               v = null;

            if (v is null)
               mKeys["Comments"] = comment;
         }
      }

      /// <summary>
      /// Reads point records four lines apart: the index is on the line after the tag and "x y z"
      /// on the next; z is dropped. The table is padded with Point2.Zero so indexes can arrive in
      /// any order or with gaps.
      /// </summary>
      void LoadPoints()
      {
         var data = GetBlock(0);
         var pt = new double[3];

         for (var i = 0; i < data.Count - 2; i += 4)
         {
            var index = data[i + 1].ToInt();
            var cc = data[i + 2].Split();

            for (var j = 0; j < 3; j++)
               pt[j] = BA.ParseD(cc[j]);

            while (mPts.Count <= index)
               mPts.Add(Point2.Zero);

            mPts[index] = new Point2(pt[0], pt[1]);
         }
      }

      /// <summary>
      /// Reads segment records until a line starting with "##". Each record is a tag, a colour
      /// line, an index line and type-specific lines, then trailing lines up to "|~".
      /// </summary>
      void LoadSegments()
      {
         while (true)
         {
            var line = GetLine();
            if (line.StartsWith("##"))
               return;

            switch (line)
            {
               case "PKT":
               {
                  mColor = LoadColor();
                  var ii = GetInts();

                  mDwg.Entities.Add(new E2Point(mPts[ii[0]]) { Color = mColor });
                  break;
               }
               case "LIN":
               case "CIR":
               case "CHA":
               case "ARC":
               case "FIL":
               {
                  Pline c = new();
                  var (nClr, linetype) = LoadColorAndLineType();

                  var nn = GetInts();
                  switch (line)
                  {
                     case "LIN":
                     case "CHA":
                        c.Add(mPts[nn[0]]).Add(mPts[nn[1]]);
                        break;
                     case "CIR":
                        // CIR reads its radius from an extra line after the indexes.
                        c = Pline.MakeCircle(mPts[nn[0]], GetDbls()[0]);
                        break;
                     case "ARC":
                     case "FIL":
                     {
                        //	Direction flag
                        var r = GetLine() is "1";

                        // ARC and FIL use three point indexes plus a direction flag line, which is
                        // true only when the line is "1".
                        c.Add(mPts[nn[1]], mPts[nn[0]], r).Add(mPts[nn[2]]);
                        break;
                     }
                  }

                  // Inside a contour segments are appended to mPline with 1e-6 tolerance; the
                  // first segment's colour and line type become the contour's.
                  if (mContourClosed != -1)
                  {
                     //	Collect these and add them later since we're going to
                     //	try to join them together into the nice clean contour
                     if (mPline == null)
                     {
                        mPline = c;
                        mColor = nClr;
                        mLineType = linetype;
                     }
                     else
                        mPline.Append(c, 1e-6);

                     if (linetype == ELType.HighQuality)
                        mHighQualitySegments.Add(mPline.Count - 1);
                  }
                  else
                  {
                     // Outside a contour every segment becomes its own polyline on the Mark layer.
                     mDwg.Entities.Add(new E2Pline(c)
                     {
                        Color = nClr,
                        Layer = mDwg.GetStdLayer(Layer2.EUse.Mark)
                     });
                  }

                  break;
               }
               case "TXT":
               {
                  var (color, fontName) = LoadColorAndFont();
                  mColor = color;
                  var ii = GetInts()[0];
                  var pt = mPts[ii];

                  var nn = GetDbls();
                  var pt2 = GetDbls();

                  var dyExtra = pt2[0];
                  // The second line holds the extra line spacing and the rotation in degrees; the
                  // third integer line gives the number of text lines.
                  var qqr = DoubleExtensions.D2R(pt2[1]);

                  var ints = GetInts();
                  if (!sAlign.TryGetValue(ints[0], out var align))
                     align = ETextAlign.Default;

                  var text = "";
                  for (var i = 0; i < ints[2]; i++)
                     text += "\n" + GetLine();

                  // Lines are joined with leading newlines, and Substring drops the first one.
                  mDwg.Entities.Add(new E2Text(text.Substring(1, text.Length - 1),
                     pt, nn[0], fontName, qqr)
                  {
                     Alignment = align,
                     Color = mColor,
                     XScale = nn[1],
                     DYExtra = dyExtra
                  });
                  break;
               }
               default:
                  throw new NotSupportedException();
            }

            //	Guarantee eof
            while (true)
            {
               line = GetLine();
               if (line is "|~")
                  break;

               //	Process another line from reading data
               if (mPline is { })
               {
                  var n = new int[line.ToInt()];
                  for (var i = 0; i < n.Length; i++)
                     n[i] = GetLine().ToInt();

                  if (_bevelAttributeIds is { })
                  {
                     // Re-evaluated for each trailing group, so the last group read decides the
                     // contour's bevel flag.
                     _isBevelContour = n.Any(_bevelAttributeIds.Contains);
                  }

                  ReadBendFormInfo(n);
               }
            }
         }
      }

      /// <summary>
      /// Opens a contour; the second token of the second block line gives its closed state. With
      /// bevel ids present only "24" means closed, otherwise only "25" means open.
      /// </summary>
      void StartContour()
      {
         var data = GetBlock(9);

         var k = data[1].Split()[1];
         if (_bevelAttributeIds is { })
         {
            mContourClosed = k is "24"
               ? 1
               : 0;
         }
         else
         {
            mContourClosed = k is "25"
               ? 0
               : 1;
         }

         mHighQualitySegments.Clear();
      }

      /// <summary>
      /// Keys are a horizontal base (9 left, 17 centre, 33 right) plus a vertical offset (0 bottom,
      /// 1 middle, 3 top); codes not listed use Default.
      /// </summary>
      private static readonly Dictionary<int, ETextAlign>
         sAlign = new()
         {
            { 9 + 0, ETextAlign.BottomLeft }, { 17 + 0, ETextAlign.BottomCenter }, { 33 + 0, ETextAlign.BottomRight },
            { 9 + 1, ETextAlign.MiddleLeft }, { 17 + 1, ETextAlign.MiddleCenter }, { 33 + 1, ETextAlign.MiddleRight },
            { 9 + 3, ETextAlign.TopLeft }, { 17 + 3, ETextAlign.TopCenter }, { 33 + 3, ETextAlign.TopRight }
         };

      /// <summary>
      /// Indexes the attribute block: each "ATT" line starts a record, and the id on the line after
      /// it maps to the Range from that ATT up to the index before the next ATT. For ATT at 0 and 6
      /// with id "5", id 5 maps to 0..5. The first call has start -1 and is ignored.
      /// </summary>
      void GatherAttributes(IList<string> data)
      {
         _attributeData = [.. data];
         _attributeInfo = [];

         int j = -1;
         void PopulateAttribute(Dictionary<int, Range> info, string h, int start, int end)
         {
            if (start != -1 && int.TryParse(h, out var idx) && end != -1)
            {
               info[idx] = start..end;
            }
         }

         for (int i = 0; i < data.Count - 1; i++)
         {
            if (data[i] == "ATT")
            {
               PopulateAttribute(_attributeInfo, data[j + 1], j, i - 1);
               j = i;
            }
         }

         // Closes the last record at Count − 1, the index of the terminator line.
         PopulateAttribute(_attributeInfo, data[j + 1], j, data.Count - 1);
      }

      /// <summary>
      /// Reads form placement attributes for the ids attached to the current contour segment. Stops
      /// once the contour is known to be a current form, so later segments cannot overwrite it, and
      /// does nothing unless Experimental.BendFormsinGeo is on.
      /// </summary>
      void ReadBendFormInfo(int[] attrIds)
      {
         if (_attributeData is null)
            return;

         if ((_currentForm && _considerForBending) || !Experimental.BendFormsinGeo)
            return;

         for (var i = 0; i < attrIds.Length; i++)
         {
            if (_attributeInfo!.TryGetValue(attrIds[i], out var attrRange))
            {
               var attrs = _attributeData.AsSpan(attrRange);
               switch (attrs[2])
               {
                  case "2":
                     // The position line's whitespace-separated numbers are joined with commas for
                     // the Point3 parser.
                     _formPosition = new Point3(string.Join(',', attrs[11].Split()));
                     _formAngle = attrs[12].ToDouble();
                     break;
                  case "18":
                     switch (attrs[4])
                     {
                        case "PROCESS_SIDE":
                           _formOnBackFace = attrs[3] is "BOTTOM";
                           break;
                        case "PROCESS_TYPE":
                           _currentForm = attrs[3] is "FORM";
                           break;
                        case "PROCESS_STATUS":
                           _considerForBending = attrs[3] is "CURRENT_PROCESS";
                           break;
                        case "STLPATH":
                           _formMeshes ??= [];
                           // A mesh cached under the same STL name is reused; a new one is loaded,
                           // raised by the thickness along z and cached.
                           if (_formMeshes.TryGetValue(attrs[3], out var cfPath))
                           {
                              _formMesh = cfPath;
                           }
                           else
                           {
                              _formMesh = STLReader.Load(GetFormMeshPath(attrs[3]));
                              _formMesh.Xform(Matrix3.Translation(0, 0, mThickness));
                              _formMeshes[attrs[3]] = _formMesh;
                           }

                           // The punch/die name is the STL name up to its last '_'; without one
                           // the previous name is kept.
                           int separatorIdx = attrs[3].LastIndexOf('_');
                           if (separatorIdx != -1)
                           {
                              _punchdieName = attrs[3][0..separatorIdx];
                           }

                           break;
                     }
                     break;
               }
            }
         }
      }

      /// <summary>
      /// Resolves the STL name against the directory of the source file and throws if the result
      /// lies outside that directory. Names are compared ignoring case on Windows and exactly
      /// elsewhere.
      /// </summary>
      [Throws(typeof(FileParseException))]
      string GetFormMeshPath(string name)
      {
         var dir = Path.GetDirectoryName(mFilename);
         var baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
         var full = Path.GetFullPath(Path.Combine(baseDir, name));
         // The trailing separator stops a sibling directory whose name starts with the base name
         // from passing the check.
         var prefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;
         var cmp = OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
         if (!full.StartsWith(prefix, cmp))
            throw new FileParseException(mFilename, mnLine, 0, @"Invalid STL path");
         return full;
      }

      /// <summary>
      /// Indexed by the clamped GEO colour code 0..7.
      /// </summary>
      static readonly Color32[] sColors =
      {
         Color32.Black, Color32.White, Color32.Red, Color32.Yellow,
         Color32.Green, Color32.Cyan, Color32.Blue, Color32.Magenta
      };

      /// <summary>
      /// Indexed by the clamped line-type code 0..3.
      /// </summary>
      static readonly ELType[] sLineTypes = [ELType.Line, ELType.HighQuality, ELType.Evaporated, ELType.Custom];
   }
}
