namespace Flux;
using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Flux.Internal;

/// <summary>Basic information about a Part</summary>
public class PartInfo
{
   public string Name = "";
   public int GangCount = 1;
   public int QtyInAssy = 1;
   private Attachment[] mAttachments; // array holding the Attachment's (contains all the file name's, link + size + data?)
   private string _boostResp;
   private bool _cannotSave;
   private ELanguage _boostLanguage;
   public EUnit _boostUnit;
   private string _boostJobId;
   private string _displayName;
   public EUnit Unit;
   private string mMatlName;
   private double mThickness;
   private RawMaterial _rawMaterial;
   private Material _material;
   private int mNestID;
   private float mPartGap;
   private Dictionary<SH, object> mSHDict;
   private Part mOwner;
   /// <summary>
   /// The dictionary of dict items that were originally just SrcPart item's,
   /// but then over time extended to hold arbitrary items set by user's
   /// </summary>
   public Dictionary<string, string> Dict = new(StringComparer.OrdinalIgnoreCase);

   public PartInfo(Part owner)
   {
      mOwner          = owner;
      Dict["Author"]  = FX.UserName;
      // Tests use an empty Guid and build 1 so that output stays repeatable.
      Guid            = BA.Testing ? default : Guid.NewGuid();
      Version v       = typeof(FX).Assembly.GetName().Version;
      FXBuildNo       = BA.Testing ? 1 : v.Build;
      // The revision is folded with the build, e.g. build 812 revision 3 gives 81203. This assumes
      // the revision is below 100.
      FXBuildRev      = BA.Testing ? 1 : (v.Build * 100) + v.Revision;
   }
   [Used]
   private PartInfo(){}

   /// <summary>
   /// Build a friendly part display name
   /// </summary>
   public string GetDisplayName()
   {
      if (!string.IsNullOrWhiteSpace(_displayName))
         return _displayName;
      if (!string.IsNullOrWhiteSpace(FileName))
         return Path.GetFileNameWithoutExtension(FileName);
      if (!string.IsNullOrWhiteSpace(SrcFilename))
         return Path.GetFileNameWithoutExtension(Regex.Replace(SrcFilename, @"\.prt.\d*", ""));
      if (!string.IsNullOrWhiteSpace(Name))
         return Name;
      return "NONAME";
   }
   /// <summary>Load the Attachment's into memory, and detect missing Attachment's (links)</summary>
   public void LoadAttachments(bool onlyForOutput)
   {
      if (!FileName.IsFile()) return;
      // Returns early when every attachment is a link or already in memory, so the archive is
      // opened only when something must be read.
      if (Attachments.All(a => a.Link || a.Data != null)) return;
      using var fs = File.OpenRead(FileName);
      using var zar = new ZipArchive(fs, ZipArchiveMode.Read);
      foreach (Attachment a in Attachments)
         if (!a.Link && a.Data == null)
         {
            // Entries are keyed by file name only, so two attachments with the same name in
            // different folders share one entry.
            string entryName = "Attachments\\" + Path.GetFileName(a.File);
            using var entry = zar.Open(entryName);
            // An entry missing from the archive is turned into a link, so later loads and saves
            // skip it.
            if (entry == null) { a.Link = true; continue; } // missing attachment
            a.Data = entry.ReadBytes((int)entry.Length);
         }
   }
   /// <summary>Save all the Attachment's to the provided ZipArchive</summary>
   public void SaveAttachments(ZipArchive zar)
   {
      foreach (Attachment a in Attachments)
         if (!a.Link && a.Data != null)
         {
            string entryName = "Attachments\\" + Path.GetFileName(a.File);
            zar.AddEntry(entryName, a.Data);
         }
   }

   internal void SaveSummary(TextWriter tw)
   {
      tw.WriteLine("[Basic]");
      var items = new List<string>();
      items.AddM(nameof(Name), Name, 
         nameof(MatlName), MatlName, 
         nameof(Thickness), Thickness.ToString());
      // Weight is written only when positive, which happens when there is a drawing area and a
      // density.
      double wgt = Weight;
      if (wgt > 0)
         items.AddM(nameof(Weight), wgt.ToString());

      items.AddM(nameof(Comments), Comments, 
         nameof(Guid), Guid.ToString());

      foreach (KeyValuePair<string, string> pair in Dict)
         if (!string.IsNullOrWhiteSpace(pair.Value))
            items.AddM(pair.Key, pair.Value);

      // Items is a flat list of key/value pairs, so i is a key and i+1 is its value. Pairs with
      // blank values are dropped.
      for (int i = 0; i < items.Count; i += 2)
         if (!string.IsNullOrWhiteSpace(items[i+1]))
            tw.WriteLine("{0}={1}", items[i], items[i+1]);

      if (mOwner.Dwg != null)
         tw.WriteLine("Bound2={0}", mOwner.Dwg.Bound);

      if (mOwner.Model != null)
         tw.WriteLine("Bound3={0}", mOwner.Model.Bound);

      tw.WriteLine();
   }

   /// <summary>The Attachment array</summary>
   public  Attachment[] Attachments
   {
      get => mAttachments ?? FX.NoAttachments;
      set => mAttachments = value;
   }
   /// <summary>This info is used to notify the external program with the produced data</summary>
   public string BoostResp
   {
      get => _boostResp;
      set => _boostResp = value;
   }
   /// <summary>Whether only the current part can be saved</summary>
   public bool CannotSave
   {
      // Reading this reports error 1017 whenever saving is blocked.
      get { if (_cannotSave) FX.Out(EOut.Error, 1017); return _cannotSave; }
      set => _cannotSave = value;
   }

   /// <summary>Notify external app that part load/save is complete</summary>
   public void NotifyPartSaved(bool closing, bool forceNC)
   {
      // Nothing is notified when no response name is set. When closing, the name is cleared so a
      // later save does not notify again.
      if (BoostResp.IsBlank()) return;
      var bg = new FBoost(BoostResp, closing ? "PartSavedAndClosed" : "PartSaved");
      bg.GenerateOutputs(Owner, false, BoostLanguage, BoostUnit, forceNC);
      bg.WriteBendResponseFile(Owner);
      bg.WriteErrorsAndWarnings();
      bg.CallMediator();
      // The bump makes the next notification carry a fresh response name instead of reusing this
      // one.
      BumpBoostResp();
      if (closing)
         BoostResp = null;
   }
   /// <summary> Return the desired language </summary>
   public ELanguage BoostLanguage
   {
      get => _boostLanguage;
      set => _boostLanguage = value;
   }
   /// <summary> Return the desired unit </summary>
   public EUnit BoostUnit
   {
      get => _boostUnit;
      set => _boostUnit = value; 
   }
   /// <summary>ID for Boost Json request</summary>
   public string BoostJobId
   {
      get => _boostJobId;
      set => _boostJobId = value; 
   }

   /// <summary>Extract the BoostResponse process name and increment it</summary>
   public void BumpBoostResp()
   {
      // Splits on the last two dots and bumps the number between them, e.g. "job.4.rsp" becomes
      // "job.5.rsp". It needs at least two dots; with only one, minori is -1 and the slice fails.
      int revi = _boostResp.LastIndexOf('.'), minori = _boostResp.LastIndexOf('.', revi - 1);
      int i = _boostResp[(minori + 1)..revi].ToInt() + 1;
      _boostResp = _boostResp[..minori] + "." + i + _boostResp[revi..];
   }

   /// <summary>
   /// Alternative display name of this part
   /// </summary>
   public string DisplayName
   {
      get => _displayName;
      set => _displayName = value;
   }
   /// <summary>
   /// Material name (generic) 
   /// </summary>
   public string MatlName
   {
      get => mMatlName;
      set
      {
         // A blank name is ignored and keeps the current material. A name that matches a raw
         // material also sets Thickness from it.
         if (string.IsNullOrWhiteSpace(value)) return;
         var rm = RawMaterial.Find(value);
         if (rm != null)
         {
            mMatlName  = rm.Matl.Name;
            Thickness  = rm.Thickness;
            _rawMaterial = rm;
         }
         else
         {
            mMatlName  = value;
            _rawMaterial = null;
         }
         // The material is resolved again on next access because the name may have changed.
         _material = null;
      }
   }
   /// <summary>
   /// Material thickness, all in mm
   /// </summary>
   public double Thickness
   {
      get => mThickness;
      set
      {
         double oldThk = mThickness;
         mThickness   = value;
         // The raw material is chosen by thickness, so changing thickness drops the cached choice.
         _rawMaterial = null; // flush cached value
         // Zero or negative thickness is stored but not pushed to the bend lines, drawing or
         // model.
         if (value > 0)
         {
            mOwner.Dwg?.Bendlines.ForEach(a => a.Thickness = value);
            mOwner.Dwg?.ThicknessChanged();
            mOwner.Model?.UpdateThickness(oldThk, value, true);
         }
      }
   }
   /// <summary>
   /// The material corresponting to the MatlName.
   /// </summary>
   public RawMaterial RawMaterial
   {
      get
      {
         if (_rawMaterial == null)
         {
            // With no raw materials defined, a synthetic one is built whose name is the material
            // name and the thickness to 3 decimals, e.g. "Steel$1.500".
            if (Material.RawMaterials.Count == 0)
               _rawMaterial = new RawMaterial
               {
                  Name      = $"{Material.Name}${Thickness.ToS(3)}",
                  Thickness = mThickness,
               };
            else
               _rawMaterial = Flux.Material
                  .Find(MatlName).RawMaterials
                  .MinBy(a => Math.Abs(a.Thickness - mThickness));
         }
         return _rawMaterial;
      }
   }
   /// <summary>
   /// The material corresponting to the MatlName.
   /// May trigger a material dialog if unknown
   /// </summary>
   public Material Material
   {
      get
      {
         if (_material == null)
         {
            // The first lookup passes true, and its null result sets the BadMaterial flag. The
            // fallback lookup below is then used so a material is still returned.
            _material = Flux.Material.Find(MatlName, true);
            // In this case, the desired material can't be loaded
            if (_material == null)
            {
               mOwner.Flags |= Part.EFlags.BadMaterial;
               _material = Flux.Material.Find(MatlName);
            }
            else
               mOwner.Flags &= ~Part.EFlags.BadMaterial;
         }
         return _material;
      }
   }
   /// <summary>
   /// ID of the Nest, if the part was taken from a nest
   /// </summary>
   public int NestID
   {
      get => mNestID;
      set => mNestID = value;
   }
   /// <summary>
   /// Gap around the part on the nest
   /// </summary>
   public float PartGap
   {
      get => mPartGap;
      set => mPartGap = value;
   }
   /// <summary>
   /// Dwg area in m²
   /// </summary>
   [DebuggerBrowsable(DebuggerBrowsableState.Never)]
   private double Area => mOwner.Dwg?.Area ?? 0;

   /// <summary>
   /// Weight of the part in kg.
   /// Density is in (kg/m^3), Thickness in (mm)
   /// Weight in kg = 10^- 6 * V * density[kg/m^3] (V in mm^3)
   /// </summary>
   [DebuggerBrowsable(DebuggerBrowsableState.Never)]
   public double Weight => Material.Density * Thickness * Area / 1E6;

   /// <summary>
   /// SH (Sheet Part) holds a mapping of the SH names and values
   /// It is used to store information that is presented to the bend operator
   /// </summary>
   public Dictionary<SH, object> SHDict { get => mSHDict; set => mSHDict = value; }

   /// <summary>
   /// The part to which this part belongs. This is the root part in a family of FluxDoc's
   /// </summary>
   public Part Owner
   {
      get => mOwner;
      internal set => mOwner = value;
   }
   /// <summary>
   /// The progressive Job Id number used for NC programs
   /// </summary>
   [DebuggerBrowsable(DebuggerBrowsableState.Never)]
   public int ProgNo
   {
      get
      {
         if (mProgNo == 0)
         {
            // A number is assigned once, on first read, from a counter kept in notes and
            // incremented there. Setting 0 makes the next read take a new number.
            mProgNo = FX.Notes.GetN("ProgNo") + 1;
            FX.Notes.Set("ProgNo", mProgNo);
         }
         return mProgNo;
      }
      set => mProgNo = value;
   }
   /// <summary>Build filenames by replacing extension with a .Dwg, .Svg, .Model or .NC</summary>
   public string RootFileName
   {
      get
      {
         if (!string.IsNullOrWhiteSpace(FileName))
            return BHub.Repo.IsFile(FileName) ? FX.SanitizeFilename(Name) : Path.GetFileNameWithoutExtension(FileName);
         if (!string.IsNullOrWhiteSpace(SrcFilename))
            return Path.GetFileNameWithoutExtension(SrcFilename);
         if (!string.IsNullOrWhiteSpace(Name))
            return FX.SanitizeFilename(Name);
         return "Noname";
      }
   }
   int mProgNo;      
   /// <summary> Flux build where this file was produced (or updated) </summary>
   public int FXBuildNo;  
   public int FXBuildRev;  
   /// <summary>Other comments, descriptions, etc.</summary>
   public string Comments;
   /// <summary>The unique part Guid - from generation time, or a new guid on load</summary>
   public Guid Guid;
   /// <summary>The original filename</summary>
   public string FileName;
   /// <summary>The source filename (DXF, DWG, IGS, STEP, etc.)</summary>
   public string SrcFilename;
   /// <summary>Flag whether source was 3D</summary>
   public bool IsSrc3D;
   /// <summary>Timestamp of source file</summary>
   public DateTime SrcTimestamp;
}
/// <summary>Time estimates and Counters saved in FXT file</summary>
public class Estimates
{
   private int[] mVals;
   public int this[EST et]
   {
      get => (int)et < (mVals?.Length ?? 0) ? mVals[(int)et] : 0;
      set
      {
         // Storage is created, or grown to hold every EST value (some lie past Last), on the first
         // write that needs it. Reads before that return 0.
         if ((int)et >= (mVals?.Length ?? 0))
            Array.Resize(ref mVals, (int)EST.EngravingLength + 1);
         mVals[(int)et] = value;
      }
   }
   public void AccumulateTime(EST et, double timeInSec)
   {
      // Seconds are truncated to whole milliseconds. Every category except TotalTime also adds to
      // TotalTime.
      int ms = (int)(timeInSec * 1000);
      this[et] += ms;
      if (et != EST.TotalTime)
         this[EST.TotalTime] += ms;
   }
}
