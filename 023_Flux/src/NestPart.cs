/*
 * Wraps one part entry of a nest job. It loads the part file lazily, gives the part a status, and
 * builds and caches the data used for nesting: NestData, rotated pixel maps, bevel bounds, rotated
 * bounds and pixel map iterators for each sheet. State drives the rest. Reading State while it is
 * Unknown triggers the Part load, and Data, PixMaps and the Prep methods do nothing below PartOK.
 * The setters for rotation, gap, commonline and quantity discard the caches they affect and mark
 * the owning job modified, and tooling change notifications flush those caches too. Most derived
 * values read settings from the owning NestJob, so Owner must be set before data, pixel maps or
 * tooling are used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Flux{
	public class NestPart{
		/// <summary>
		/// The numeric value holds the rotation step in degrees, and an odd value shifts the start
		/// angle to 90 degrees (see GetAngles).
		/// </summary>
		public enum ERotationConstraints{ Free=  0, D90 = 90, D180 = 180, [Eccentric]D180Offset = 181, D360 = 360, [Eccentric]D360Offset = 361 }
		/// <summary>
		/// Status order matters: every value below PartOK is a failure, and code checks for it with
		/// "&lt; PartOK". BadNestData and Ready are both above PartOK, so they pass those checks.
		/// </summary>
		public enum EStatus {Unknown = 0x00, FileNotFound = 0x01, CorruptFile = 0x02, DrawingMissing = 0x03, OutlineMissing = 0x04, MaterialMismatch = 0x05, ThicknessMismatch = 0x06, GradeMismatch = 0x07, PartOK = 0xff, BadNestData = 0xfff, Ready = 0xffff}
		private bool mCommonline;
		private string mCSVPath;
		private NestData mData;
		private string mFilename;
		private float _ffnestKerfWidth = 0;
		private bool miHasBevelContours;
		private int mGroup;
		private int mIndex;
		private string mName;
		private string mOrderName;
		private NestJob mOwner;
		private Part mPart;
		private bool mPotentialFiller;
		private int mPriority;
		private ERotationConstraints mRotate;
		private EStatus mState;
		private float mPartGap;
		internal int mUID;
		/// <summary>
		/// Static, so one lock is shared by every NestPart, and it guards each instance's pixel map
		/// iterator cache.
		/// </summary>
		private static readonly object _locker = new object();
		/// <summary>
		/// Falls back to the drawing bound area, and then to a tiny non-zero value, so callers that
		/// divide or rank by payload never see zero.
		/// </summary>
		internal double BiasedPayload => Data?.BiasedPayload ?? Part?.Dwg.Bound.Area ?? 1E-6;
		public bool Commonline{
			get=> mCommonline; 
			// Changing commonline changes the kerf used in NestData, so only mData is discarded.
			// The pixel maps do not depend on it and are kept.
			set{
				if (value == mCommonline)
					return;
				mCommonline = value;
				mData = null;
				if (mOwner != null)
					mOwner.Modified = true;
			}
		}
		private readonly PartQty mQuantity = new PartQty();
		/// <summary>Full path to CSV file where part is imported from</summary>
		public string CSVPath { get => mCSVPath; internal set => mCSVPath = value; }
		public NestData Data{
			get{
				// Returns null for any failed part, and does so before any build is tried.
				if (State < EStatus.PartOK)
					return null;
				if (mData == null){
					try{
						// With kerf at 0, NestData gets no kerf unless commonline applies to a
						// part with a single outer contour.
						double kerfWidth = 0;
						miHasBevelContours = false;
						if (Commonline && Part.Dwg.HasOneOuterPline){
							var e2Pline = Part.Dwg.E2PlinesStd.First(a => a.Pline.IsOuter && a.Layer.Use != Layer2.EUse.CutTooling);
							kerfWidth = FFNestKerfWidth;
							if (Part.CutTech != null && e2Pline != null){
								var stepsOfContour = Part.CutTech.GetAllStepsOf(e2Pline).ToList();
								var lpcs = stepsOfContour.OfType<LaserPathCut>().ToList();
								// The cutting condition's own kerf replaces FFNestKerfWidth only
								// when every step on the outer contour is a laser path cut and all
								// of them share one cutting condition id.
								if (stepsOfContour.Count > 0 && stepsOfContour.Count == lpcs.Count && lpcs.All(a => a.CCId == lpcs[0].CCId))
									kerfWidth = lpcs[0].CC.KerfWidth;
							}
						}
						// Recomputed on every rebuild. HasBevelContours stays false until Data has
						// been built at least once.
						miHasBevelContours = Part.CutTech != null && 
										Part.CutTech.Config.Machine.Cut?.BevelCutting == true &&
										Part.CutTech.AllSteps.Any(a=> a is PlineCut pcut && pcut.HasBevel);
						// The gap is half of PartGap when the experimental per-part gap is on and
						// PartGap is positive, and half the job bridge otherwise. A grain with
						// free rotation is narrowed to 90 degree steps, and the last argument
						// turns off paired cells when exactly one copy is allowed.
						mData = new NestData(Part, Experimental.DiffPartGap && PartGap > 0 ? (PartGap / 2) : mOwner.Bridge / 2, Grain != EGrain.None && Rotate == ERotationConstraints.Free ? ERotationConstraints.D90 : Rotate, mOwner.Config.Settings.Layout, kerfWidth, Quantity.Allowed == 1);
						// An empty nest outline, or any exception during the build, marks the part
						// BadNestData. The failed mData may still be returned.
						if (mData.NOutline == null || mData.NOutline.IsEmpty)
							mState = EStatus.BadNestData;
					}catch (Exception){
						mState = EStatus.BadNestData;
					}
				}
				return mData;
			}
		}
		/// <summary>
		/// A zero priority, or packing the last sheet, pushes the part to the end by returning
		/// int.MaxValue.
		/// </summary>
		public int EffectivePriority => mPriority != 0 && !mOwner.PackingLastSheet ? mPriority : int.MaxValue;
		/// <summary>Full path to bvnst file or null for new parts</summary>
		public string Filename { get => mFilename; internal set => mFilename = value; }
		public float FFNestKerfWidth { get => _ffnestKerfWidth; set => _ffnestKerfWidth = value; }
		public bool HasBevelContours =>miHasBevelContours;
		public EGrain Grain{
			get => Part?.Settings.Info.Grain ?? EGrain.None;
			set{
				// The grain is only written once the part has loaded past FileNotFound and
				// CorruptFile. The job is marked modified either way.
				if (State >= EStatus.DrawingMissing)
					Part.Settings.Info.Grain = value;
				if (mOwner != null)
					mOwner.Modified = true;
			}
		}
		public int Group{
			get => mGroup;
			set{
				mGroup = value;
				if (mOwner != null)
					mOwner.Modified = true;
			}
		}
		public int Index { get => mIndex; set => mIndex = value; }
		public string Name { get => mName; set => mName = value; }
		/// <summary>NestPart constructor for creating a new NestPart to represent a new part or a file path or when 
		/// the constructors doesn't know about the part</summary>
		public NestPart() { }

		///<summary>Construct New NestPart to represent a .bvnst file on disk</summary>
		///<param name="name">Name of the part</param>
		///<param name="filePath">Full path to file on disk</param>
		///<param name="minQty">Minimum number of times required. 0 meaning part is filler</param>
		///<param name="maxQty">Maximum number of times allowed</param>
		public NestPart(string name, string filePath, int minQty, int maxQty){
			mName = name;
			mFilename = filePath;
			mQuantity.Min = minQty;
			mQuantity.Max = maxQty;
			mState = EStatus.Unknown;
			// Quantity changes may invalidate NestData, because paired cells depend on the allowed
			// count.
			mQuantity.PWatch(OnPartQtyChanged);
		}
		///<summary>Construct New NestPart to represent a .bvnst file that has already been loaded</summary>
		public NestPart(Part part){
			mName = part.Info.Name;
			mQuantity.Min = 1;
			mQuantity.Max = 9999;
			mPart = part;
			mState = EStatus.Ready;
			mQuantity.PWatch(OnPartQtyChanged);
		}
		/// <summary>
		/// Called after deserialization. Tooling is watched so that later tooling edits flush
		/// cached nest data, and saved NestData older than version 8 is dropped so it is rebuilt.
		/// </summary>
		internal void Postload(){
			if (mState >= EStatus.PartOK)
				mPart.CutTech?.PWatch(OnToolingChanged);
			if(mData?.Version < 8)
				mData = null;
		}

		public bool FromMetaCAM { get; set; }
		/// <summary>For a MetaCAM file, the order information of the part</summary>
		public string OrderName { get => mOrderName; internal set => mOrderName = value; }
		public NestJob Owner { get => mOwner; set => mOwner = value; }
		public Part Part{
			get{
				if (mPart == null){
					// Starts optimistic. Each failed check below lowers the state, so the final
					// value is the first failure met or Ready.
					mState = EStatus.Ready;
					// Runs only while no part is held. A NestPart built from a loaded Part keeps
					// Ready and never goes through these checks.
					if (Filename.IsFile() || Filename.IsRepoFile()){
						try{
							mPart = FX.LoadPart(Filename, Part.EFXLoadFlags.Nest);
						}catch (Exception){
							mPart = null;
						}
						if (mPart != null){
							mPart.Info.FileName = Filename;
							mPart.Info.NestID = UID;
							if (Filename.IsRepoFile())
								mName = BHub.Repo.GetName(Filename) ?? mPart.Info.Name;
							// A part with no flat drawing is unfolded first, and a surface-only
							// model is turned into sheet metal before that. A material of "NONE"
							// is replaced by the job material so sheet metalizing has one.
							if (mPart.Dwg == null){
								if (mPart.Model == null && mPart.SurfaceModel != null){
									if(mPart.Info.MatlName.EqualsIC("NONE"))
										mPart.Info.MatlName = mOwner.Config.MaterialName;
									mPart.DoSheetMetalize(EDoFlags.Default);
								}
								if (mPart.Model != null)
									mPart.DoUnfold(EDoFlags.Default);
							}
							if (mPart.Dwg != null){
								var ioSettings = new IOSettings(Owner.Config);
								if (ioSettings.LayerUses != null){
									// Only layers with an Unknown use are changed, and only when
									// the IO settings list a layer with the same name, compared
									// without case.
									foreach (var layer in mPart.Dwg.Layers.Where(a => a.Use == Layer2.EUse.Unknown)){
										var layerUse = ioSettings.LayerUses.FirstOrDefault(la => la.Name.EqualsIC(layer.Name));
										if (layerUse.Name != null) //didn't default
											layer.Use = layerUse.Use;
									}
								}
								if (mPart.Dwg.OuterPlinesStd.Any()){
									if (!FromMetaCAM){
										var boundOuter = mPart.Dwg.OuterPlinesStd.GetBound();
										// The bound of all closed contours, shrunk by 0.001, must
										// fit inside the outer contour bound, so geometry lying
										// outside the outline marks OutlineMissing. MetaCAM parts
										// skip this test.
										var boundAll = new Bound2(mPart.Dwg.E2PlinesStd.Select(a => a.Pline).Where(a => a.IsClosed)).InflatedL(-0.001);
										if (!boundOuter.Contains(boundAll)) {
											mState = EStatus.OutlineMissing;
										}
									}
									// Under testing the material check is skipped. Otherwise a
									// material the job config rejects marks MaterialMismatch,
									// unless FixPartMaterial could assign the job material.
									if (mState != EStatus.OutlineMissing && !(BA.Testing || FixPartMaterial(false)))
										mState = EStatus.MaterialMismatch;
								} else
									mState = EStatus.OutlineMissing;
							} else
								mState = EStatus.DrawingMissing;
						} else
							mState = EStatus.CorruptFile;
					} else
						mState = EStatus.FileNotFound;
				}
				return mPart;
			}
		}
		public string PartQtyDisplayTxt{
			// Shows "3" when min and max are both 3, and "2-5" for a range. The setter leaves the
			// quantity unchanged when the text does not parse as a range.
			get { return Quantity.Min == Quantity.Max ? $"{Quantity.Min}" : $"{Quantity.Min}-{Quantity.Max}"; }
			set {
				if (value.TryParseRange(out int start, out int end)){
					Quantity.Min = start;
					Quantity.Max = end;
				}
			}
		}
		public Size2 PartSize => Part?.Dwg?.Bound.Size ?? new Size2();
		public double Payload => Data?.Payload ?? Part?.Dwg.Bound.Area ?? 1E-6;
		internal bool PotentialFiller { get=> mPotentialFiller;	set=> mPotentialFiller = value; }
		public int Priority{
			get=> mPriority; 
			set{
				mPriority = value; 
				if (mOwner != null)
					mOwner.Modified = true;
			}
		}
		/// <summary>Minimum & maximum number of times part should be nested vs the exact time the part was nested</summary>
		public PartQty Quantity => mQuantity;
		/// <summary>
		/// Rotation defines which angles every cache holds, so full and spot pixel maps, bevel
		/// offsets and NestData are all discarded when it changes.
		/// </summary>
		public ERotationConstraints Rotate{
			get=> mRotate;
			set{
				if (mRotate != value){
					mRotate = value;
					mMaps = null;
					_spPixMaps?.Clear();
					_bbOffsets?.Clear();
					mData = null;
					if (mOwner != null)
						mOwner.Modified = true;
				}
			}
		}
		/// <summary>
		/// Reading State is what triggers the lazy Part load while the state is Unknown.
		/// </summary>
		public EStatus State{ get{ if (mState == EStatus.Unknown)_ = Part; return mState; } }
		public float PartGap{
			get => mPartGap; set{
				if (mPartGap == value)
					return;
				mPartGap = value;
				mData = null;
				if (mOwner != null)
					mOwner.Modified = true;
			}
		}

		public int UID => mUID;

		/// <summary>
		/// Counts vertical, horizontal and other bend lines. For example, 4 bend lines with 3
		/// horizontal give 3/4, which meets the 0.749999 threshold and sets 90 degree steps with
		/// horizontal grain. A mix with no three-quarter majority still gets 90 degree steps but no
		/// grain.
		/// </summary>
		internal void AutoSetRotationAndGrain(){
			if (State <= EStatus.DrawingMissing)
				return;
			var lines = Part.Dwg.Bendlines.ToArray();

			var grain = EGrain.None;
			if (lines.Length == 0){
				Rotate = ERotationConstraints.Free;
			} else {
				double horzCount = 0;
				double vertCount = 0;
				double otherCount = 0;
				foreach (var line in lines){
					if (line.Pts[0].X.EQ(line.Pts[1].X))
						vertCount++;
					else if (line.Pts[0].Y.EQ(line.Pts[1].Y))
						horzCount++;
					else
						otherCount++;
				}
				if (horzCount / lines.Length >= 0.749999){
					Rotate = ERotationConstraints.D90;
					grain = EGrain.Horizontal;
				} else if (vertCount/lines.Length >= 0.749999){
					Rotate = ERotationConstraints.D90;
					grain = EGrain.Vertical;
				} else if (otherCount / lines.Length >= 0.749999){
					Rotate = ERotationConstraints.Free;
				} else
					Rotate = ERotationConstraints.D90;
			}

			// An existing grain set on the part is never overwritten, although Rotate is always
			// reset.
			if (Part.Settings.Info.Grain == EGrain.None)
				Grain = grain;
		}
		/// <summary>
		/// Clears every derived cache. The rotated bound and iterator caches are cleared under the
		/// locks their readers take.
		/// </summary>
		internal void FlushNestData(){
			mData = null;
			mMaps = null;
			_spPixMaps?.Clear();
			lock (_locker) _pixMapIters.Clear();
			lock (mRotatedBound) mRotatedBound.Clear();
			_bbOffsets?.Clear();
		}

		/// <summary>
		/// With grain on both part and sheet, the part may turn only 0 or 180 degrees when the
		/// grains match, and only 90 or 270 degrees when they do not. Matching uses the exact angle
		/// stored in each map.
		/// </summary>
		internal IEnumerable<PixelMap> GetPixMaps(EGrain sheetGrain){
			if (sheetGrain == EGrain.None || Grain == EGrain.None)
				return PixMaps;
			
			if (sheetGrain == Grain)
				return PixMaps.Where(a => a.Angle.IsZero() || a.Angle.EQ(Math.PI));
			
			return PixMaps.Where(a => Math.Abs(a.Angle).EQ(Geo.HalfPI) || a.Angle.EQ(Math.PI * 1.5));
		}
		/// <summary>
		/// Checks the full pixel map set first, then a spot cache keyed by the normalized angle in
		/// hundredths of a radian. For example, 1.5708 becomes key 157. It reads mPart directly, so
		/// the part must already be loaded.
		/// </summary>
		internal PixelMap GetPixMap(double angleRadians){
			var pixmap = mMaps?.FirstOrDefault(a => a.Angle.EQ(angleRadians));
			if (pixmap != null)
				return pixmap;
			var nAngle = (int) Math.Round(angleRadians.NormalizeAngle()*100);
			if (_spPixMaps== null || !_spPixMaps.TryGetValue(nAngle, out pixmap)){
				var bridgeRad = mOwner.Bridge / 2;
				var noPierceZone = mOwner.Config.ReqSpaceAroundAppPath;
				var small = mOwner.Small;
				var no = mPart.GetNestOutline(0, 0, true, mOwner.NestInHoles, small).Rotated(angleRadians);
				if (_spPixMaps == null)
					_spPixMaps = new Dictionary<int, PixelMap>();
				_spPixMaps[nAngle] = pixmap = new PixelMap(no.NestingPlines, bridgeRad, noPierceZone/2, false, 2, angleRadians);
			}
			return pixmap;
		}

		/// <summary>
		/// Returns the bound of the bevel tooling contours at the given angle and its offset from
		/// the minimum corner of the nesting outline bound. It is cached by the same
		/// hundredths-of-radian key.
		/// </summary>
		private (Bound2 b,Vector2 offset) GetBevelBoundAndOffset(double angRad){
			if (_bbOffsets == null)
				_bbOffsets = new Dictionary<int, (Bound2,Vector2)>();
			var nAng = (int) Math.Round(angRad.NormalizeAngle()*100);
			if (!_bbOffsets.TryGetValue(nAng, out var bo)){
				var no = mPart.GetNestOutline(0, 0, true, mOwner.NestInHoles, mOwner.Small).Rotated(angRad);
				var nb = no.NestingPlines.GetBound();
				var no2 =
					no.Contours.Where(a => a.Type == NestContour.EType.BevelTooling).Select(a=> a.Pline);
				var ob = no2.GetBound();
				bo = (ob, new Vector2((ob.XMin - nb.XMin), (ob.YMin - nb.YMin)));
				_bbOffsets[nAng] = bo;
			}
			return bo;
		}

		/// <summary>
		/// Iterators are cached per sheet pixel map and are only valid while the part's pixel maps
		/// and rotation stay the same.
		/// </summary>
		private Dictionary<PixelMap, List<PixmapIter>> _pixMapIters = new Dictionary<PixelMap, List<PixmapIter>>();
		private Dictionary<int, PixelMap> _spPixMaps;
		/// <summary>
		/// Keyed by the angle in hundredths of a degree, so 90 degrees gives key 9000.
		/// </summary>
		private Dictionary<int, Bound2> mRotatedBound = new Dictionary<int, Bound2>();
		private Dictionary<int, (Bound2, Vector2)> _bbOffsets;
		private PixelMap[] mMaps;

		internal List<PixmapIter> GetPixMapIterators(PixelMap sheetMap, EGrain sheetGrain, ECorner nestStartCorner,
			Bound2 bevelMachingBound, bool iHasBevelMargin, bool yFirstAlso = false){
			// The whole lookup-or-build runs under the shared lock, so two callers asking for the
			// same sheet map get the same list.
			lock (_locker){
				if (!_pixMapIters.TryGetValue(sheetMap, out var rv)){
					var hasBevel = iHasBevelMargin && HasBevelContours;
					var zero = (Bound2.Empty, Vector2.Zero);
					// One iterator per allowed angle, or two when yFirstAlso is set, one for each
					// axis order flag. Bevel offsets are only computed when a bevel margin is
					// requested and the part has bevel contours.
					rv = GetPixMaps(sheetGrain).SelectMany(x => {
						var bo = hasBevel ? GetBevelBoundAndOffset(x.Angle) : zero;
						return yFirstAlso
							? new[]
							{
								new PixmapIter(sheetMap, x, nestStartCorner, bevelMachingBound, bo, iHasBevelMargin, true),
								new PixmapIter(sheetMap, x, nestStartCorner, bevelMachingBound, bo, iHasBevelMargin, false)
							}
							: new[]
							{
								new PixmapIter(sheetMap, x, nestStartCorner, bevelMachingBound, bo, iHasBevelMargin, true)
							};
					}).ToList();
					_pixMapIters[sheetMap] = rv;
				}
				return rv;
			}
		}
		internal void FlushPixMapIters() { lock (_locker) _pixMapIters.Clear(); }

		internal Bound2 GetRotatedBound(double angle){
			// The key uses degrees times 100, while the pixel map caches use radians times 100, so
			// the two caches do not share keys.
			int index = (int) Math.Round(angle.NormalizeAngle().R2D() * 100);
			Bound2 bnd;
			lock (mRotatedBound){
				if (mRotatedBound.TryGetValue(index, out bnd))
					return bnd;
			}
			
			//this should never happen. we might get angles that were not perpared for
			bnd = Data.NOutline.HalfBridgeOutline.Rotate(angle).Bound;
			lock (mRotatedBound)
				mRotatedBound[index] = bnd;
			return bnd;
		}
		/// <summary>Only used to get plines for Density plot</summary>
		internal IEnumerable<Pline> GetRotatedPlines(double angle, bool iTooling, bool iInnerHolesAlso, double minHoleSize = 75){
			var no = mPart.GetNestOutline(0, 0, iTooling, iInnerHolesAlso, minHoleSize).Rotated(angle);
			return no.NestingPlines;
		}
		/// <summary>
		/// When the placement is mirrored, the outline is flipped about the horizontal line through
		/// the tooling bound center, or the drawing center if there is no tooling, before it is
		/// rotated.
		/// </summary>
		internal IEnumerable<Pline> GetRotatedPlines(FlatArranger.Placement pcmt, bool iTooling, bool iInnerHolesAlso, double minHoleSize = 75){
			var no = mPart.GetNestOutline(0, 0, iTooling, iInnerHolesAlso, minHoleSize);
			if (pcmt.Mirrored){
				Point2 ptX = mPart.CutTech != null ? mPart.CutTech.Bound.Center : mPart.Dwg.Bound.Center;
				no = no.Xformed(Matrix2.Mirror(ptX, ptX + Vector2.XAxis));
			}
			return no.Rotated(pcmt.Angle).NestingPlines;
		}

		/// <summary>
		/// Accepts the mismatch by copying the job material and thickness onto the part, and then
		/// rebuilds tooling for the job config.
		/// </summary>
		public void IgnoreMaterialMismatch(){
			if (State != EStatus.MaterialMismatch)
				return;
			Part.Info.MatlName = mOwner.Config.Material.Name;
			Part.Info.Thickness = mOwner.Config.Thickness;
			mState = EStatus.Ready;
			PrepTooling();
		}
		public void Prep(){
			if (State < EStatus.PartOK)
				return;
			try{
				// A failed Data build leaves data null, so the Prep call throws and the part is
				// marked BadNestData. Progress is reported on success and failure alike.
				var data = Data;
				data.Prep();
				mState = EStatus.Ready;
			} catch (Exception){
				mState = EStatus.BadNestData;
			}
			mOwner.Progress();
		}
		public void PrepPixMaps() { _ = PixMaps; }
		public void PrepTooling(){
			if (State < EStatus.PartOK)
				return;
			var part = Part;
			var tech = part.CutTech;
			// Unwatching before the possible replacement and watching again at the end keeps
			// exactly one tooling subscription on whichever CutTech remains.
			tech?.PUnwatch(OnToolingChanged);
			if (tech != null) tech.Config.Settings.ShearedSheet = false;
			// Tooling is rebuilt from scratch when there is none or the machine id differs. It is
			// only cloned onto the job config when the machine matches but the config is a
			// different object.
			if (tech == null || tech.Config.Machine.IdN != mOwner.Config.Machine.IdN){
				part.Dwg.PrepareForCAM(false);
				part.CutTech = new FlatTech(part.Dwg, mOwner.Config);
				part.DoCutTooling(EDoFlags.Default);
				FlushNestData();
			}else if (!ReferenceEquals(tech.Config,mOwner.Config)){
				part.CutTech = part.CutTech.Clone(mOwner.Config);
				FlushNestData();
			}
			part.CutTech.PWatch(OnToolingChanged);
		}
		internal EStatus ReevaluateState(){
			mState = EStatus.Unknown;
			return State;
		}
		public EStatus ReloadPart(string newFilePath = null){
			mState = EStatus.Unknown;
			FlushNestData();
			if (newFilePath != null){//user selected an alternate part file
				mFilename = newFilePath;
				mPart = null;
			} else if (!mFilename.IsBlank())//User asked to simply reload the same file
				mPart = null;
			return State;
		}
		/// <summary>
		/// Returns false when the part is not loaded or already marked as a mismatch. A "NONE"
		/// material, or force with a rejected material, is overwritten with the job thickness and
		/// material and counts as fixed. Otherwise the config check result is returned.
		/// </summary>
		public bool FixPartMaterial(bool force){
			if (mPart == null || mState == EStatus.MaterialMismatch)
				return false;
			var ok = mOwner.Config.IsPartMaterialOK(mPart.Info);
			if (mPart.Info.MatlName.EqualsIC("NONE") || (force && !ok)){
				mPart.Info.Thickness = mOwner.Config.Thickness;
				mPart.Info.MatlName = mOwner.Config.MaterialName;
				return true;
			}
			return ok;
		}
		public override string ToString() => $"{Name}, Qty:{Quantity.Min} - {Quantity.Max}, Nested:{Quantity.Nested}";

		private void OnToolingChanged(object sender, EProp prop){
			if (prop == EProp.CutTool)
				FlushNestData();
		}
		private void OnPartQtyChanged(object sender, EProp prop) {
			if (prop != EProp.Qty)
				return;
			// NestData was built with paired cells off exactly when one copy is allowed. It is
			// flushed only when that condition has flipped, so other quantity edits keep it.
			if (mData != null && mData.NoPairedCells != (mQuantity.Allowed == 1)) 
				FlushNestData();
			if (mOwner != null)
				mOwner.Modified = true;
		}
		private PixelMap[] PixMaps {
			get {
				if (mMaps == null && State >= EStatus.PartOK){
					var smAng = mOwner.Small;
					GetAngles(Rotate, out var start,out var step);
					//only generate pixmaps for parts that are smaller than the Diagonal of the sheet (i.e. they can fit)
					if (Math.Max(mPart.Dwg.Bound.Width, mPart.Dwg.Bound.Height) < (mOwner.Sheets.Count > 0 ?  mOwner.Sheets.Max(a => a.Size.Diag) : mOwner.Config.Machine.Table.Stroke.Diag))
					{
						// For example, D90 gives 4 maps at 0, 90, 180 and 270 degrees, Free gives
						// 24 maps at 15 degree steps, and D180Offset gives 2 maps at 90 and 270
						// degrees.
						mMaps = new PixelMap[360 / step];
						// we do not need to construct PixelMap parts with smaller holes 
						var no = mPart.GetNestOutline(0, 0, true, mOwner.NestInHoles, smAng);
						var plines =no.NestingPlines;
						var bridgeRad = mOwner.Bridge / 2;
						var noPierceZone = mOwner.Config.ReqSpaceAroundAppPath;
						// Each iteration rotates its own clones of the outline and writes only its
						// own slot, so the maps are built in parallel.
						Parallel.For(0, mMaps.Length, r => {
							var angle = (start + r * step).D2R();
							var map = new PixelMap(plines.Select(a => a.Clone().Rotate(angle)).ToList(), bridgeRad, noPierceZone/2, false, 2, angle);
							
							mMaps[r] = map;
						});
						if (mPart.Dwg.HasOneOuterPline && Rotate == ERotationConstraints.Free)	{//For angles that are close to ortho, add the ortho maps
							var olp = mPart.Dwg.OuterPline;
							var olpSlope = olp[olp.LongestSeg].Slope;
							if (!olpSlope.IsZero() && !Math.Abs(olpSlope).EQ(Geo.HalfPI) && !Math.Abs(olpSlope).EQ(Math.PI)){
								var newMaps = new List<PixelMap>(4);
								// These angles turn the slanted longest edge of the outer contour
								// onto each axis direction. Angles already present in the set are
								// skipped.
								var otherAngles = new[]{-olpSlope, Geo.HalfPI - olpSlope, Math.PI - olpSlope, (Math.PI * 1.5) - olpSlope };
								foreach (var otherAng in otherAngles)
									if (!mMaps.Any(p => p.Angle.EQ(otherAng)))
										newMaps.Add(new PixelMap(plines.Select(a => a.Clone().Rotate(otherAng)).ToList(), bridgeRad, noPierceZone/2, false, 2, otherAng));
								if (newMaps.Any())
									mMaps = mMaps.Concat(newMaps).ToArray();
							}
						}
					} else
						mMaps = Array.Empty<PixelMap>();
				}
				return mMaps;
			}
		}

		[PostLoad]
		private void PostLoad(Dictionary<string, object> extra){
			if (extra != null && extra.ContainsKey("Qty"))
				mQuantity.Min = mQuantity.Max = int.Parse(extra["Qty"].ToString());
			if (mPart != null){
				mPart.Dwg.Owner = mPart;
				mPart.Info.Owner = mPart;
				if (AuType.ObjVersion < 5)//reload old parts in the new version. parts created in v4 have issues with tooling Entity2Map
					mState = EStatus.Ready;
			}
			mQuantity.PWatch(OnPartQtyChanged);
		}

		/// <summary>
		/// For example, D180Offset (181) gives a step of 180 and, being odd, a start of 90. Free
		/// (0) is raised to a step of 15.
		/// </summary>
		public static void GetAngles(ERotationConstraints e, out int startAngleDeg, out int angleStepDeg){
			var val = (int) e;
			angleStepDeg = Math.Max(15, (val / 10 ) *10); //always 15 or higher. the last digit is dropped assuming value is valid
			startAngleDeg = (val & 1) == 1 ? 90 : 0;
		}
	}
}
