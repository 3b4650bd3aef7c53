/*
 * Represents a sheet-metal part that can hold a flat drawing, a 3D model, a surface model and
 * separate bend, fold, cut and trim technologies, and converts between these views on demand. The
 * Do methods form a chain: switching to bending, folding or cutting first runs DoSyncCheck, then
 * DoSwitchTo3D or DoUnfold to build any missing geometry, then creates the technology and runs its
 * tooler. Property setters keep ownership links and dirty state consistent, so replacing geometry
 * often drops the technologies built on it. LoadFX and SaveFX read and write the part as a zip
 * archive holding serialized Data\ objects and a text summary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Media;
using static System.Byte;
using static System.Char;
using static System.Convert;
using static System.Environment;
using static System.FormattableString;
using static System.Math;
using static System.Net.Mime.MediaTypeNames;
using static System.StringComparer;
using static System.StringSplitOptions;
using static System.Threading.Thread;
using static Flux.Sheaf;
using static Flux.Hub;
using static Flux.FX;
using static Flux.EOut;
using static Flux.EDbg;
using static Flux.ETrigger;

namespace Flux
{
	/// <summary>
	/// Reports property changes through PWatch and PFire, and exposes its Info settings dictionary
	/// to the sheaf settings tree through ISheafSite.
	/// </summary>
	public sealed class Part : ISheafSite, INotifyPropChanged
	{
		public BendTech BendTech
		{
			get => mBendTech;
			set
			{
				// Before its owner link is cleared, an outgoing tech that is bound to a bend
				// machine is saved as a BendTechMemo. That memo stays in BendTechMemo after the
				// new value is set.
				if (mBendTech != null)
				{
					if (mBendTech.BMachine != null)
						BendTechMemo = new BendTechMemo(mBendTech);
					mBendTech.Owner = null;
				}
				// A new tech is marked Dirty so that IsDirty reports it. Clearing the tech to null
				// marks the part itself dirty instead.
				if ((mBendTech = value) != null)
				{
					mBendTech.Owner = this;
					mBendTech.Dirty = true;
				}
				else
					IsDirty = true;
			}
		}
		BendTech mBendTech;
		public BendTechMemo BendTechMemo { get; set; }
		public Mesh3[] BoostMeshes { get => mBoostMeshes; set => mBoostMeshes = value; }
		Mesh3[] mBoostMeshes;
		/// <summary>
		/// Thickness stays editable only while no bend or fold technology exists and there is a
		/// drawing or a model.
		/// </summary>
		public bool CanThicknessBeChanged => BendTech == null && FoldTech == null && (Dwg != null || Model != null);

		public static Part Current { get => sCurrent; set => sCurrent = value; }
		static Part sCurrent;

		public FlatTech CutTech
		{
			get => mCutTech;
			set
			{
				// Assigning the same instance does nothing, so TrackDrawing is not toggled off and
				// on again.
				if (mCutTech != value)
				{
					mCutTech?.TrackDrawing(true);
					if ((mCutTech = value) != null)
					{
						mCutTech.TrackDrawing(false);
						mCutTech.Modified = true;
					}
					else
						IsDirty = true;
				}
			}
		}
		FlatTech mCutTech;
		public bool Diagnostic { get => _diagnostic; set => _diagnostic = value; }
		bool _diagnostic;
		public string DisplayName
		{
			get => _tempName ?? Info.GetDisplayName();
			private set => _tempName = value;
		}
		string _tempName;
		static readonly HashSet<string> sKnownKeys = new HashSet<string>()
		{
			"GRIPPER", "SEPARATOR", "LIGHTTABLE", "PARTCONVEYOR", "PICKPALLETPOS", "DROPPALLETPOS", "DROPPALLET", "DROPINCLINED",
			"DROPQTY", "DROPPITCH", "DROPPART2SHIFT", "JAWGRIPPER", "GRIPPERPOSF", "GRIPPERPOSR", "JAWDROPSIMPLE",
		};
		public Drawing2 Dwg
		{
			get => mDwg;
			set
			{
				// Removing the drawing also removes the cut technology built on it.
				if (value == null)
					CutTech = null;

				if (mDwg != null)
				{
					mDwg.Owner = null;
					// The part watches its drawing through OnSubPropChanged. The old drawing must
					// be unwatched so that its later edits no longer mark this part dirty.
					mDwg.PUnwatch(OnSubPropChanged);
				}
				if ((mDwg = value) != null)
				{
					mDwg.Owner = this;
					mDwg.PWatch(OnSubPropChanged);
					// Each text line of the form key:value is checked. When its key, upper-cased
					// and trimmed, is in sKnownKeys, the pair is copied into Info.Dict. The split
					// is at the first colon, so "Dropqty : 3:4" stores DROPQTY = "3:4". Lines
					// without a colon, or with an unknown key, are ignored.
					foreach (var part in mDwg.Entities.OfType<E2Text>().SelectMany(a => a.Text.Split('\n')))
					{
						var ic = part.IndexOf(':');
						if (ic != -1)
						{
							var key = part[..ic].ToUpper().Trim();
							var val = part[(ic +1)..].Trim();
							if (sKnownKeys.Contains(key))
								Info.Dict[key] = val;
						}
					}
				}
			}
		}
		Drawing2 mDwg;
		public EFlags Flags { get => mFlags; set => mFlags = value; }
		EFlags mFlags;
		public FoldTech FoldTech
		{
			get => mFoldTech;
			set
			{
				if (mFoldTech != null)
					mFoldTech.Owner = null;
				if ((mFoldTech = value) != null)
				{
					mFoldTech.Owner = this;
					mFoldTech.Dirty = true;
				}
				else
					IsDirty = true;
			}
		}
		FoldTech mFoldTech;
		public PartInfo Info
		{
			// Created lazily with the environment's most recent thickness and the first entry of
			// Material.All, so reading Info yields an object even on a new part.
			get => mInfo ?? (mInfo = new PartInfo(this) { Thickness = FX.Env.RecentThickness, MatlName = Material.All[0].Name });
			set
			{
				mInfo = value;
				mInfo.Owner = this;
			}
		}
		PartInfo mInfo;
		public bool IsActive { get => _isActive; set => _isActive = value; }
		bool _isActive;
		public bool IsDirty
		{
			get
			{
				// A part flagged CannotSave never reports dirty. Otherwise a dirty bend or fold
				// tech, or a modified cut tech or layout, makes the part dirty before its own flag
				// is consulted.
				if (mInfo.CannotSave)
					return false;
				if (mBendTech?.Dirty ?? false)
					return true;
				if (mFoldTech?.Dirty ?? false)
					return true;
				if (mCutTech?.Modified ?? false)
					return true;
				if (mLayout?.Modified ?? false)
					return true;
				return _dirty;
			}
			set
			{
				// Clearing also resets each child's flag, because the getter would otherwise still
				// report true. Setting true touches only the part's own flag.
				if (!value)
				{
					if (mBendTech != null)
						mBendTech.Dirty = false;
					if (mFoldTech != null)
						mFoldTech.Dirty = false;
					if (mCutTech != null)
						mCutTech.Modified = false;
					if (mLayout != null)
						mLayout.Modified = false;
				}
				_dirty = value;
			}
		}
		bool _dirty;
		/// <summary>
		/// Each entry is a file-dialog filter: a label, a bar, then the file patterns.
		/// </summary>
		public static ImmutableArray<string> KnownFileTypes => sKnownFileTypes.ToIArray();
		static readonly string[] sKnownFileTypes = new string[]
		{
			"3D Object files|*.obj", "ACIS files|*.sat;*.sab", "Autodesk Inventor files|*.iam;*.ipt",
			"CATIA V4 files|*.dlv;*.exp;*.model;*.session", "CATIA V5 files|*.CATDrawing;*.CATPart;*.CATProduct;*.CATShape;*.CGM",
			"CATIA V6 files|*.3dxml", "DXF files|*.dxf", "Flux Native files|*.fx;*.fxdiag", "I-deas files|*.arc;*.mf1;*.unv;*.pkg",
			"IGES files|*.igs;*.iges", "Industry foundation class files|*.ifc;*.ifczip", "MetaCAM files|*.3d;*.pdg;*.job;*.lyt",
			"Mechanism files|*.mech", "Parasolid files|*.x_t;*.x_b;*.xmt;*.xmt_txt", "Siemens PLM files|*.jt", "PDF-3D files|*.pdf",
			"PRC files|*.prc", "Pro/E files|*.asm;*.neu;*.prt;*.xas;*.xpr;*.prt.*;*.asm.*", "Rhino 3D files|*.3dm",
			"Siemens NX files|*.prt", "Solid Edge files|*.asm;*.par;*.pwd;*.psm", "Solidworks files|*.sldasm;*.sldprt",
			"STEP files|*.stp;*.step;*.stp.z", "Valdano GEO files|*.geo;*.wzg;*.geox", "Universal 3D files|*.u3d",
			"VDA-FS files|*.vda", "VRML files|*.vrml,*.wrl",
		};
		public Layout Layout
		{
			get => mLayout;
			set
			{
				// The outgoing layout loses its owner link and is then told Removed. The incoming
				// layout is marked Modified, which makes the part dirty.
				if (mLayout != value)
				{
					if (mLayout != null)
					{
						mLayout.Owner = null;
						mLayout.Removed();
					}
					if ((mLayout = value) != null)
					{
						mLayout.Owner = this;
						mLayout.Modified = true;
					}
				}
			}
		}
		Layout mLayout;
		public string MatlName { get => Info.MatlName; set => Info.MatlName = value; }
		public Dictionary<string, object> MiscData { get => mMiscData ?? (mMiscData = new Dictionary<string, object>()); set => mMiscData = value; }
		Dictionary<string, object> mMiscData;
		public Model3 Model
		{
			get => mModel;
			set
			{
				if (mModel != null)
					mModel.Owner = null;
				if ((mModel = value) != null)
					mModel.Owner = this;
				// Any model assignment drops the snapshot that PrepareToGAPModel keeps.
				_modelBackup = null;
			}
		}
		Model3 mModel;
		Model3 _modelBackup;
		public EQStatus QStatus
		{
			get
			{
				// The highest numeric status among the bend, cut and fold techs wins. With none
				// present, the result is the status whose value is 0.
				int qstatus = 0;
				if (BendTech != null) qstatus = Max(qstatus, (int)BendTech.QStatus);
				if (CutTech != null) qstatus = Max(qstatus, (int)CutTech.QStatus);
				if (FoldTech != null) qstatus = Max(qstatus, (int)FoldTech.QStatus);
				return (EQStatus)qstatus;
			}
		}
		public Mechanism RawMech { get; set; }
		public FluxSettings Settings => mSettings ?? (mSettings = new FluxSettings(this));
		FluxSettings mSettings;
		public Model3 SurfaceModel
		{
			get => mSurfaceModel;
			set
			{
				if (mSurfaceModel != null)
					mSurfaceModel.Owner = null;
				if ((mSurfaceModel = value) != null)
					mSurfaceModel.Owner = this;
			}
		}
		Model3 mSurfaceModel;
		public double Thickness { get => Info.Thickness; set => Info.Thickness = value; }
		public TrimJob TrimJob { get; set; }
		public TrimTech TrimTech
		{
			get => _trimTech;
			set
			{
				if (_trimTech != null)
					_trimTech.Owner = null;
				if ((_trimTech = value) != null)
					_trimTech.Owner = this;
			}
		}
		TrimTech _trimTech;

		public byte[] SrcGeoFile { get; set; }

		/// <summary>
		/// Decides whether a GAPHonor3D result must be discarded. This applies only to interactive
		/// runs on 3D-sourced parts that still have a surface model or a readable source file. It
		/// unfolds, and when DoQuickMarkInOut(false) returns false, it rebuilds the model by
		/// thickening. On success it drops all technologies and the drawing, switches the strategy
		/// to GAPNoAdjust and returns true. The caller then retries, and because the flag has
		/// changed, the retry's check returns false at the GAP flags test, so it does not repeat.
		/// </summary>
		private bool CheckRegenerationFailed(EDoFlags flags)
		{
			if ((flags & EDoFlags.Interactive) == 0)
				return false;
			if ((Flags & EFlags.GAPFlags) != EFlags.GAPHonor3D)
				return false;
			if (!Info.IsSrc3D)
				return false;
			if (SurfaceModel == null && (Info.SrcFilename.IsBlank() || !Info.SrcFilename.IsFile()))
				return false;
			if (DoUnfold(EDoFlags.AlignAfterUnfold) != EResult.OK)
				return false;
			if (Dwg.DoQuickMarkInOut(false))
				return false;

			Model3 model = null;
			// Without a surface model, it proceeds only when loading the source file yields one.
			if (SurfaceModel == null)
			{
				try
				{
					if (FX.LoadPart(Info.SrcFilename, EFXLoadFlags.Full, null)?.SurfaceModel == null)
						return false;
				}
				catch
				{
					return false;
				}
			}
			// The model is cleared before DoSheetMetalize so that a fresh one is built. On failure
			// the old model is put back.
			model = Model;
			Model = null;
			if (DoSheetMetalize(EDoFlags.Default) != EResult.OK)
			{
				Model = model;
				return false;
			}
			CutTech = null;
			BendTech = null;
			FoldTech = null;
			Dwg = null;
			mFlags = (mFlags & ~EFlags.GAPFlags) | EFlags.GAPNoAdjust;
			Out(Error, 876);
			return true;
		}
		/// <summary>
		/// A drawing change marks an existing model as out of date, which DoSyncCheck picks up
		/// later, and marks the part dirty. A model change discards the bend and fold techs.
		/// </summary>
		private void Dirty(EDirty flag)
		{
			if ((flag & EDirty.Dwg) != 0)
			{
				if (mModel != null)
					mFlags |= EFlags.ModelOutOfDate;
				_dirty = true;
			}
			if ((flag & EDirty.Model) != 0)
			{
				BendTech = null;
				FoldTech = null;
			}
		}
		public EResult DoBendTooling(EDoFlags flags = EDoFlags.Default)
		{
			if (BendTech == null)
				return EResult.NotSheetMetalModel;
			// A locked sequence and incremental tooling both keep the existing bend sequence.
			if (BendTech.IsSequenceLocked)
				flags |= EDoFlags.KeepSequence;
			if (flags.Has(EDoFlags.Incremental))
				flags |= EDoFlags.KeepSequence;

			EResult result = BendTooler.Process(BendTech, flags);
			// A failed tooling run leaves no BendTech on the part, so a later DoSwitchToBending
			// rebuilds it from scratch.
			if (result.IsBad())
			{
				BendTech = null;
				return result;
			}
			BendTech.CodeDirty = true;
			return EResult.OK;
		}
		public EResult DoCutTooling(EDoFlags flags = EDoFlags.Default)
		{
			if (!Permit.Laser) return EResult.NoLicense;
			// Without a cut tech, one is built on the drawing for the default cut machine, using
			// the part's material, thickness, film and treatment. The material check runs first.
			if (CutTech == null)
			{
				if (Dwg == null)
					return EResult.NeedDrawing;
				EResult result = DoMaterialCheck(flags, 6257);
				if (result.IsBad())
					return result;

				if (CutMachine.Default is not { } cc)
					return EResult.NeedCutTech;

				Dwg.PrepareForCAM();
				CutTech = new FlatTech(Dwg, new CutConfig(Info.MatlName, Thickness, cc, Settings.Info.Film, Settings.Info.Treatment));
			}
			if (flags.HasFlag(EDoFlags.DropAllTooling))
				CutTech.DropAllTooling();
			// A machine with a Cut component gets the laser autotooler; any other machine gets the
			// punch autotooler.
			if (CutTech.Config.Machine.Cut != null)
				return new LaserAutotooler(this).DoTooling(flags);
			else
				return new PunchAutotooler(this).DoTooling(flags);
		}
		/// <summary>
		/// Folds the flat drawing into a 3D model after the sync and material checks. After
		/// InvalidTopology the Folder retries once with UseNewExcursions. After an InvalidBendline,
		/// including one from that first retry, it retries once more following
		/// CleanupFaultyDrawing. blidMap is passed to every attempt.
		/// </summary>
		public EResult DoFoldTo3D(EDoFlags flags = EDoFlags.Default, Dictionary<E2Bendline, E2Bendline> blidMap = null)
		{
			EResult result;
			if ((result = DoSyncCheck(flags)).IsBad()) return result;
			if ((result = DoMaterialCheck(flags, 65)).IsBad()) return result;

			var folder = new Folder(Dwg, Info.Thickness) { Formings = BoostMeshes };
			result = folder.Process(out var model, blidMap);
			if (result == EResult.InvalidTopology)
			{
				folder = new Folder(Dwg, Info.Thickness) { Formings = BoostMeshes, UseNewExcursions = true };
				result = folder.Process(out model, blidMap);
			}
			if (result == EResult.InvalidBendline)
			{
				folder = new Folder(Dwg, Info.Thickness) { Formings = BoostMeshes };
				folder.CleanupFaultyDrawing();
				result = folder.Process(out model, blidMap);
			}
			// A model produced by a failed fold is still installed, replacing the old one.
			if (model != null)
				Model = model;
			if (result.IsBad())
			{
				if (Debug.GetBool(ALTERNATE_RULE_SHAPES))
					folder.AddBendLimitsToDrawing();
				// Bendlines that the folder flagged with Error are selected so that the user can
				// see them.
				foreach (var blin in Dwg.Bendlines)
					if (blin.Flags.Has(E2Flags.Error))
						blin.IsSelected = true;
			}
			if (result == EResult.OK)
			{
				IsDirty = true;
				try
				{
                    // The model now matches the drawing, so the flag set by Dirty(EDirty.Dwg) is
                    // cleared. Reading model.Bound is inside the try: if it throws, the model is
                    // dropped and the result becomes FoldFailed.
                    mFlags &= ~EFlags.ModelOutOfDate;
#pragma warning disable CS0219 // 'bounds' is assigned but its value is never used
					var bounds = model.Bound;
#pragma warning restore CS0219 // 'bounds' is assigned but its value is never used
					if (!flags.Has(EDoFlags.Quiet) && folder.BendRadKFChanged)
						Out(Warning, 801);
				}
				catch (Exception) { Model = null; result = EResult.FoldFailed; }
			}
			if (result.IsBad() && IsActive && !flags.Has(EDoFlags.Quiet))
				Out(Error, 65, result.XL());
			// An undo step is recorded for any result that is not bad, not only for OK.
			if (!result.IsBad())
				Undo.Mark(4888.XL(), EPartView.Model);
			return result;
		}
		/// <summary>
		/// Reconciles bend radii and K-factors with the fold machine, and only runs with
		/// PrepareForFold. The K-factor comes from the material at the part thickness. The target
		/// radius is the larger of the thickness and the jaw radius, so thickness 1.5 with jaw
		/// radius 2.0 gives 2.0. With no mismatch, the K-factor is only written to the model's
		/// flexes. Otherwise a strategy is chosen, applied and recorded in the GAP bits. flags is
		/// passed by ref so that the caller sees the choice.
		/// </summary>
		private EResult DoGAPAdjustment(ref EDoFlags flags, FoldMachine fmc)
		{
			if (!flags.Has(EDoFlags.PrepareForFold))
				return EResult.OK;
			var matl = Material.Find(Info.MatlName);
			double kfactor = matl.GetFoldKFactor(Info.Thickness);
			double radius = Max(Info.Thickness, fmc.JawRadius);

			// A bendline mismatches when its K-factor differs by more than 0.001, or when the
			// machine rejects its radius at its angle. Flexes are checked for radius only.
			bool dwgMismatch = Dwg != null && Dwg.Bendlines.Any(a => !a.KFactor.EQ(kfactor, 0.001) || !fmc.IsRadiusOK(Info.Thickness, a.Radius, a.Angle));
			bool modMismatch = Model != null && Model.Flexes.Any(a => !fmc.IsRadiusOK(Info.Thickness, a.Radius, a.Spine.Angle));
			if (!dwgMismatch && !modMismatch)
			{
				Model?.Flexes.ForEach(a => a.KFactor = kfactor);
				return EResult.OK;
			}
			// During a bulk workflow, a strategy picked for an earlier part is reused.
			if (!flags.Has(EDoFlags.GAPStrategy) && BulkWorkflowRunning)
				flags |= BulkWorkflowFlags & EDoFlags.GAPStrategy;

			// When no strategy is given, interactive runs use the machine setting or ask the user.
			// Other runs choose honor 3D under test or for 3D sources, and honor flat otherwise.
			if (!flags.Has(EDoFlags.GAPStrategy))
			{
				if (flags.Has(EDoFlags.Interactive))
				{
					// For inch parts the radius is shown in inches: 2.0 mm gives 2.0 / 25.4 =
					// 0.079.
					string radiusText = Info.Unit == EUnit.Inch ? (radius / 25.4).ToS(3) : radius.ToS(2);
					string title = 342.XL();
					string message = 343.XL(radiusText, kfactor.ToS(2));
					List<string> list = new List<string>();
					for (int i = 336; i <= 341; i++)
						list.Add(i.XL());
					int result;
					// A machine setting of Keep2D, Keep3D or NoAdjust answers without asking. Any
					// other setting opens the chooser, which preselects entry 1 for 3D sources and
					// entry 0 otherwise.
					switch (Info.IsSrc3D ? fmc.Settings.FoldGAP3D : fmc.Settings.FoldGAP2D)
					{
						case EGAPStrategy.Keep2D: result = 0; break;
						case EGAPStrategy.Keep3D: result = 1; break;
						case EGAPStrategy.NoAdjust: result = 2; break;
						default: result = -1; break;
					}
					if (result == -1)
						result = Hub.BigChooser(title, message, list, Info.IsSrc3D ? 1 : 0, false, null);
					// Choices 0, 1 and 2 mean honor flat, honor 3D and no adjustment; any other
					// value cancels. A valid choice is stored in BulkWorkflowFlags for later
					// parts.
					switch (result)
					{
						case 0: flags |= EDoFlags.HonorFlatSize; break;
						case 1: flags |= EDoFlags.Honor3DSize; break;
						case 2: flags |= EDoFlags.NoGAPAdjust; break;
						default: return EResult.Cancelled;
					}
					if (result.Between(0, 2))
						FX.BulkWorkflowFlags = flags & EDoFlags.GAPStrategy;
				}
				else if (BA.Testing)
					flags |= EDoFlags.Honor3DSize;

				else if (Info.IsSrc3D)
					flags |= EDoFlags.Honor3DSize;
				else
					flags |= EDoFlags.HonorFlatSize;
			}
			EResult result2;
			// Honor flat treats the drawing as authoritative. Every bendline gets the material
			// K-factor, and the target radius replaces only those radii the machine rejects. An
			// existing model is then refolded from the drawing. If that fails, the previous model
			// and drawing are restored.
			if (flags.Has(EDoFlags.HonorFlatSize))
			{
				// Captured before DoUnfold, so a later failure restores the drawing as it was,
				// including no drawing at all.
				Drawing2 dwg = Dwg;
				if (Dwg == null)
				{
					if ((result2 = DoUnfold(flags | EDoFlags.Quiet)).IsBad())
						return result2;
				}
				foreach (var blin in Dwg.Bendlines)
				{
					if (!fmc.IsRadiusOK(Info.Thickness, blin.Radius, blin.Angle))
					{
						blin.KFactor = kfactor;
						blin.Radius = radius;
					}
					else
						blin.KFactor = kfactor;
				}
				if (Model != null)
				{
					var model = Model;
					Model = null;
					Dwg.PrepareForCAM();
					if ((result2 = DoFoldTo3D(flags | EDoFlags.Quiet)).IsBad())
					{
						Model = model;
						Dwg = dwg;
						return result2;
					}
					// The bend and fold techs were built on the replaced model, so they are
					// dropped after the refold.
					BendTech = null;
					FoldTech = null;
				}
				mFlags = (mFlags & ~EFlags.GAPFlags) | EFlags.GAPHonorFlat;
				return EResult.OK;
			}
			// Honor 3D treats the model as authoritative. Every flex gets the K-factor, and
			// rejected radii are replaced unless the radius is fixed. Any drawing is regenerated
			// by unfolding, and the cut tech built on the old drawing is dropped.
			if (flags.Has(EDoFlags.Honor3DSize))
			{
				var model = Model;
				if (Model == null)
				{
					if ((result2 = DoSwitchTo3D(flags | EDoFlags.Quiet)).IsBad())
						return result2;
				}
				foreach (var flex in Model.Flexes)
				{
					if (!fmc.IsRadiusOK(Info.Thickness, flex.Radius, flex.Spine.Angle))
					{
						flex.KFactor = kfactor;
						if (!flex.IsRadiusFixed)
							flex.Radius = radius;
					}
					else
						flex.KFactor = kfactor;
				}
				if (Dwg != null)
				{
					var dwg = Dwg;
					Dwg = null;
					if ((result2 = DoUnfold(flags | EDoFlags.Quiet)).IsBad())
					{
						Dwg = dwg;
						Model = model;
						return result2;
					}
					CutTech = null;
				}
				mFlags = (mFlags & ~EFlags.GAPFlags) | EFlags.GAPHonor3D;
				return EResult.OK;
			}
			// With no strategy flag, the mismatch is left unchanged and recorded as GAPNoAdjust.
			mFlags = (mFlags & ~EFlags.GAPFlags) | EFlags.GAPNoAdjust;
			return EResult.OK;
		}
		/// <summary>
		/// Returns MatlNotAssigned for the material name "NONE" (any case), and ThicknessNotSet for
		/// a thickness at or below 1e-6. Test runs, the SKIP_MATL_CHECK debug switch and
		/// NoMatlCheck bypass both checks, and then set a missing thickness to 1.5. An errMessage
		/// of 0 or less suppresses the message. A message also needs an active part and no Quiet
		/// flag.
		/// </summary>
		private EResult DoMaterialCheck(EDoFlags flags, int errMessage)
		{
			var result = EResult.OK;
			if (Info.MatlName.EqualsIC("NONE") && !BA.Testing && !Debug.GetBool(SKIP_MATL_CHECK) && !flags.Has(EDoFlags.NoMatlCheck))
				result = EResult.MatlNotAssigned;
			if (Info.Thickness <= 1e-6 && !result.IsBad())
			{
				if (BA.Testing || Debug.GetBool(SKIP_MATL_CHECK) || flags.Has(EDoFlags.NoMatlCheck))
					Info.Thickness = 1.5;
				else
					result = EResult.ThicknessNotSet;
			}
			if (IsActive && !flags.HasFlag(EDoFlags.Quiet) && errMessage > 0 && result.IsBad())
				Out(Error, errMessage, result.XL());
			return result;
		}
		/// <summary>
		/// Splits the surface model into trim models. A model made only of surfaces is used
		/// directly with the identity transform. A model made only of inserts is accepted when
		/// every block holds only surfaces, and each insert's transform is used. Any other mix
		/// gives NeedSurfaceModel. Each connected surface set becomes one TrimModel in a new
		/// TrimJob, which then takes the surface model's AgentState.
		/// </summary>
		public EResult DoPrepareForTrimming(EDoFlags a = EDoFlags.Default)
		{
			var result = EResult.OK;
			if (SurfaceModel == null)
				result = EResult.NeedSurfaceModel;
			else
			{
				bool? isSingle = null;
				// An empty entity list satisfies All, so it takes the surfaces-only branch and
				// yields zero trim models.
				if (SurfaceModel.Entities.All(h => h is E3Surface))
					isSingle = false;
				else if (SurfaceModel.Entities.All(h => h is E3Insert))
					isSingle = SurfaceModel.Entities.Cast<E3Insert>().All(r => r.Block.Ents.All(_ => _ is E3Surface));
				else
				{
					if (SurfaceModel.Entities.Any(s => s is E3Surface))
					{
						if (SurfaceModel.Entities.Any(t => t is E3Insert))
							Out(Chatter, "CHECKOUT: Got mix of inserts and surfaces");
					}
				}
				if (isSingle == null)
					return EResult.NeedSurfaceModel;
				else if (isSingle == false)
				{
					var surfaces = SurfaceModel.Entities.Cast<E3Surface>().Select(u => u.Surface).ToList();
					var trimModels = new List<TrimModel>();
					TrimJob = new TrimJob(this);
					foreach (var set in SurfacesInfo.GetConnectedSurfaceSets(surfaces))
					{
						trimModels.Add(TrimModelBuilder.Build(TrimJob, set.ToList(), Matrix3.Identity));
					}
					trimModels.ForEach(v => TrimJob.AddTrimModel(v));
					if (trimModels.Count == 1)
						Out(Chatter, $"Single-shell model : {trimModels.Count} pieces");
					else
						Out(Chatter, $"Multi-shell assembly : {trimModels.Count} pieces");
				}
				else
				{
					var trimModels = new List<TrimModel>();
					TrimJob = new TrimJob(this);
					int bodyCount = 0;
					foreach (var insert in SurfaceModel.Entities.Cast<E3Insert>())
					{
						var surfaces = insert.Block.Ents.Cast<E3Surface>().Select(w => w.Surface).ToList();
						foreach (var set in SurfacesInfo.GetConnectedSurfaceSets(surfaces))
						{
							trimModels.Add(TrimModelBuilder.Build(TrimJob, set.ToList(), insert.Xfm));
						}
						bodyCount++;
					}
					trimModels.ForEach(x => TrimJob.AddTrimModel(x));
					// A body with more than one connected surface set makes the piece count exceed
					// the body count.
					if (bodyCount != trimModels.Count)
						Out(Chatter, $"Multi-body multi-shell assembly : {bodyCount}, {trimModels.Count} pieces");
					else
						Out(Chatter, $"Multi-body assembly : {trimModels.Count} pieces");
					Out(Chatter, "Note: Got assembly with placement Xfms");
				}
				if (TrimJob != null)
				{
					TrimJob.AgentState = SurfaceModel.AgentState;
				}
				else
					result = EResult.NotTrimModel;
			}
			return result;
		}
		/// <summary>
		/// Builds the sheet-metal Model by thickening the surface model. Without a surface model,
		/// it succeeds only when a Model already exists. A thickness below 1e-6 defaults to 1.5
		/// before the material check. Afterwards the part thickness is taken from the new model's
		/// baseplane. A model with no entities gives CantConvertToSheetMetal but stays assigned.
		/// </summary>
		public EResult DoSheetMetalize(EDoFlags flags = EDoFlags.Default)
		{
			var result = EResult.OK;
			if (SurfaceModel == null)
			{
				if (Model == null)
					result = EResult.NeedSurfaceModel;
			}
			else
			{
				if (Info.Thickness < 1e-6)
					Info.Thickness = 1.5;
				if ((result = DoMaterialCheck(flags, 4381)).IsBad())
					return result;
				SurfaceModel.PrepareForThickening();
				var thick = new Thickener(SurfaceModel);
				result = thick.Process(out var model, flags);
				Model = model;
				if (Model?.Baseplane != null)
				{
					Info.Thickness = Model.Baseplane.Thickness;
					Model.AgentState = SurfaceModel.AgentState;
				}
				if (Model != null && Model.Entities.Count == 0)
					result = EResult.CantConvertToSheetMetal;
				Model?.RemoveFalseFormings();
			}
			if (IsActive && result.IsBad() && !flags.Has(EDoFlags.Quiet))
				Out(Error, 187, result.XL());
			if (!result.IsBad())
				Undo.Mark(4891.XL(), EPartView.Model);
			return result;
		}
		/// <summary>
		/// Builds a 3D model when one is missing and can be built. A surface model of category
		/// Surface, or any surface model under ShallowThicken, is thickened. Other surface models
		/// are reported as IsAssembly. Without a surface model, the drawing is folded. An existing
		/// model, or a part with no geometry, returns OK unchanged.
		/// </summary>
		public EResult DoSwitchTo3D(EDoFlags flags = EDoFlags.Default)
		{
			EResult result;
			if ((result = DoSyncCheck(flags)).IsBad())
				return result;
			if (Model == null)
			{
				if (SurfaceModel != null)
				{
					if (SurfaceModel.Category == Model3.ECategory.Surface || flags.Has(EDoFlags.ShallowThicken))
						return DoSheetMetalize(flags);
					if ((flags & EDoFlags.Interactive) != 0)
						Out(Warning, SurfaceModel.Category == Model3.ECategory.Assembly ? 1002 : 1184);
					return EResult.IsAssembly;
				}
				else if (Dwg != null)
					return DoFoldTo3D(flags);
			}
			return EResult.OK;
		}
		/// <summary>
		/// Produces a ready bend technology. It checks the license and machine, runs DoSyncCheck,
		/// then runs DoSwitchTo3D, BendTech.Make and DoBendTooling when no tech exists yet. An
		/// existing BendTech is kept as it is. bmc defaults to BendMachine.Default.
		/// </summary>
		public EResult DoSwitchToBending(EDoFlags flags = EDoFlags.Default, BendMachine bmc = null)
		{
			bool interact = IsActive && !flags.Has(EDoFlags.Quiet);
			if (!Permit.Bend)
			{
				if (interact)
					Out(Error, 1017);
				return EResult.NoLicense;
			}
			if ((bmc ??= BendMachine.Default) == null)
			{
				if (interact)
					Out(Error, 1018);
				return EResult.NoMachines;
			}
			if (FoldTech != null)
				flags |= EDoFlags.Honor3DSize;
			BToolList toolInventory = null;
			// In a boost session, the current tech's tool inventory and machine are carried over
			// if the tech is rebuilt, for example after DoSyncCheck drops it. The inventory is
			// restored only when Make left it empty.
			if (BoostSession && BendTech != null)
			{
				toolInventory = BendTech.Inventory;
				bmc = BendTech.BMachine;
			}
			EResult result;
			if ((result = DoSyncCheck(flags)).IsBad()) return result;

			bool newTech = BendTech == null;
			if (BendTech == null)
			{
				if ((result = DoSwitchTo3D(flags)).IsBad()) return result;
				if ((result = BendTech.Make(this, bmc, EDoFlags.Default)).IsBad())
				{
					if (interact)
						Out(Error, 154, result.XL());
					return result;
				}
				if (BoostSession)
				{
					var bt = BendTech;
					if (bt.Inventory == null)
						bt.Inventory = toolInventory;
				}
				result = DoBendTooling(flags);
				// When tooling was aborted through AbortTooling, the call counts as OK and skips
				// the regeneration check and the undo mark.
				if ((Flags & EFlags.AbortTooling) != 0)
					return EResult.OK;
				if (result.IsBad())
				{
					if (interact)
						Out(Error, 154, result.XL());
					return result;
				}
			}
			// If the honor-3D result had to be discarded, the whole switch runs again with
			// NoGAPAdjust in place of any GAP strategy.
			if (CheckRegenerationFailed(flags))
				return DoSwitchToBending((flags & ~EDoFlags.GAPStrategy) | EDoFlags.NoGAPAdjust, bmc);
			if (newTech)
				Undo.Mark(4889.XL(), EPartView.BendCAM);
			return EResult.OK;
		}
		/// <summary>
		/// Produces a cut technology for cmc, which defaults to CutMachine.Default. A laser machine
		/// needs the laser permit and a punch machine needs the punch permit. Without a CutTech, a
		/// drawing is produced if needed by going through 3D and unfolding. The config is then
		/// built with the optional laser page and tooling runs, and the undo mark is set whatever
		/// tooling returns. With an existing CutTech, only the laser page is swapped, and only when
		/// its Id differs.
		/// </summary>
		public EResult DoSwitchToCutting(EDoFlags flags = EDoFlags.Default, CutMachine cmc = null, LaserDBPage page = null)
		{
			bool interact = IsActive && !flags.Has(EDoFlags.Quiet);
			if ((cmc ??= CutMachine.Default) == null)
			{
				if (interact)
					Out(Error, 1018);
				return EResult.NoMachines;
			}
			else if (cmc.Cut != null && !Permit.Laser || cmc.Punch != null && !Permit.Punch)
			{
				if (interact)
					Out(Error, 1017);
				return EResult.NoLicense;
			}
			if (cmc.Punch != null && !Permit.Punch)
				return EResult.NoLicense;
			if (CutTech == null)
			{
				EResult result;
				if ((result = DoMaterialCheck(flags, 6257)).IsBad()) return result;
				if (Dwg == null)
				{
					if (Model == null)
					{
						if ((result = DoSwitchTo3D(flags)).IsBad())
							return result;
					}
					if ((result = DoUnfold(flags)).IsBad()) return result;
				}
				Dwg.PrepareForCAM();
				var cfg = new CutConfig(Info.MatlName, Thickness, cmc, Settings.Info.Film, Settings.Info.Treatment);
				if (page != null)
					cfg.LaserPage = page;
				CutTech = new FlatTech(Dwg, cfg);
				result = DoCutTooling(flags);
				Undo.Mark(6482.XL(), EPartView.CutCAM);
				return result;
			}
			else if (page != null && CutTech.Config.LaserPage.Id != page.Id)
				CutTech.Config.LaserPage = page;
			return EResult.OK;
		}
		/// <summary>
		/// Produces a fold technology for fmc. The steps run in this order: sync, GAP adjustment,
		/// switch to 3D, a second GAP pass if no strategy was recorded yet, WarnIfUnfoldingChanged,
		/// PreBuildCheck, then the new FoldTech and its tooler. An existing FoldTech returns OK at
		/// once.
		/// </summary>
		public EResult DoSwitchToFolding(EDoFlags flags = EDoFlags.Default, FoldMachine fmc = null)
		{
			bool interact = IsActive && !flags.Has(EDoFlags.Quiet);
			if (!Permit.Fold)
			{
				if (interact)
					Out(Error, 1017);
				return EResult.NoLicense;
			}
			EResult result;
			if ((result = DoSyncCheck(flags)).IsBad())
				return result;
			if (FoldTech != null)
				return EResult.OK;
			if ((fmc ??= FoldMachine.Default) == null)
			{
				if (interact)
					Out(Error, 1018);
				return EResult.NoMachines;
			}
			flags |= EDoFlags.PrepareForFold;
			// Prebend operations rule out keeping the bend tech, which is cleared through its
			// field. Otherwise Honor3DSize is passed to GAP adjustment.
			if (BendTech != null)
			{
				if (mBendTech.Ops.Any(a => a.IsPrebend))
				{
					mBendTech = null;
				}
				else
				{
					flags |= EDoFlags.Honor3DSize;
				}
			}
			if ((result = DoGAPAdjustment(ref flags, fmc)).IsBad())
			{
				if (interact && result != EResult.Cancelled)
					Out(Error, 348, result.XL());
				return result;
			}
			if ((result = DoSwitchTo3D(flags)).IsBad())
				return result;
			if ((Flags & EFlags.GAPFlags) == 0)
			{
				if ((result = DoGAPAdjustment(ref flags, fmc)).IsBad())
				{
					if (interact && result != EResult.Cancelled)
						Out(Error, 348, result.XL());
					return result;
				}
			}
			Model.WarnIfUnfoldingChanged();
			
			if ((result = FoldTech.PreBuildCheck(this, fmc)).IsBad())
			{
				if (interact)
					Out(Error, 158.XL()+": "+result.XL());
				return result;
			}
			FoldTech = new FoldTech(this, fmc);
			result = new FTooler(FoldTech).DoTooling(flags);
			if (result == EResult.OK)
			{
				// Rotary machines align the baseplane with the grip plane of the last unskipped
				// section. If that moves the baseplane, the fold tech is rebuilt once, and
				// Recursing prevents a second reset.
				var pts = FoldTech.UnskippedSections;
				var grip = pts[pts.Count - 1].GripPlane;
				if (!flags.Has(EDoFlags.Recursing) && fmc.Rotary && Model.ResetBaseplane(grip))
				{
					FoldTech = null;
					if (!BA.Testing) Log.OutL("Baseplane changed");
					return DoSwitchToFolding(flags | EDoFlags.Recursing, fmc);
				}
				if (interact)
				{
					if (!FoldTech.Material.AltNames.Contains(Info.MatlName, OrdinalIgnoreCase))
						Out(Warning, 226, Info.MatlName, FoldTech.Material.Name);
					var items = FoldTech.SmallRadii;
					// Radius indices are shown 1-based.
					if (items.Count > 0)
						Out(Warning, 283.XL()+" ("+string.Join(", ",items.Select(a => a + 1))+")");
					items = FoldTech.NonStdRadii;
					if (items.Count > 0)
						Out(Warning, 304.XL() + " (" + string.Join(", ", items.Select(a => a + 1)) + ")");
					if (FoldTech.Sections.First().IsFlipped)
						Out(Warning, 4595);
				}
			}
			else
			{
				FoldTech = null;
				if (interact)
				{
					Out(Error, 232, result.XL());
					if (result == EResult.NoSolution)
					{
						// A NoSolution in which every flex has sequence number 0 gets an extra
						// warning.
						if (mModel.Flexes.All(a => a.SeqNo == 0))
							Out(Warning, 1015);
					}
				}
			}
			if (CheckRegenerationFailed(flags))
				return DoSwitchToFolding((flags & ~EDoFlags.GAPStrategy) | EDoFlags.NoGAPAdjust, fmc);
			if (result.IsGood())
				Undo.Mark(4893.XL(), EPartView.FoldCAM);
			return result;
		}
		public EResult DoSwitchToTrimming(EDoFlags a = EDoFlags.Default)
		{
			var tm = TrimMachine.GetDefault();
			return TrimTech.Make(this, tm, a);
		}
		/// <summary>
		/// Refolds the model when a drawing edit has marked it out of date. On success the drawing
		/// becomes the source: the bend and fold techs, the surface model and the 3D source info
		/// are dropped. On failure the old model is restored. Either way it returns OK, so callers
		/// do not stop here.
		/// </summary>
		public EResult DoSyncCheck(EDoFlags flags)
		{
			bool interact = IsActive && !flags.Has(EDoFlags.Quiet);
			if ((mFlags & EFlags.ModelOutOfDate) != 0 && mModel != null && mDwg != null)
			{
				var sav = Model;
				Model = null;
				var result = DoFoldTo3D(flags | EDoFlags.Quiet);
				if (result == EResult.OK)
				{
					if (interact)
						Out(Warning, 1067);
					FoldTech = null;
					BendTech = null;
					SurfaceModel = null;
					Info.IsSrc3D = false;
					Info.SrcFilename = null;
				}
				else
				{
					if (interact)
						Out(Error, 1068);
					Model = sav;
				}
			}
			return EResult.OK;
		}
		/// <summary>
		/// Creates the drawing from the model when none exists, building the model through
		/// DoSwitchTo3D first if needed. An assembly stops at once. UpdateSeqNo is added for the
		/// unfolder, and a new drawing clears the boost meshes. The undo mark is set only when a
		/// drawing was created.
		/// </summary>
		public EResult DoUnfold(EDoFlags flags = EDoFlags.Default)
		{
			bool newDwg = Dwg == null;
			EResult result = EResult.OK;
			if (Dwg == null)
			{
				if (Model == null)
					result = DoSwitchTo3D(flags);
				if (result == EResult.IsAssembly) return result;

				if (Model != null)
				{
					if ((result = new Unfolder(Model).Process(out var dwg, flags | EDoFlags.UpdateSeqNo)) == EResult.OK)
					{
						Dwg = dwg;
						BoostMeshes = null;
					}
				}
			}
			if (result.IsBad() && IsActive && !flags.Has(EDoFlags.Quiet))
				Out(Error, 938, result.XL());
			if (newDwg && result.IsGood())
				Undo.Mark(4892.XL(), EPartView.Drawing);
			return result;
		}
		/// <summary>
		/// Returns the stored drawing for parts from a 2D source. Otherwise it unfolds the model
		/// afresh with NeverFlipDrawing and does not store the result on the part. With no model,
		/// it returns an empty drawing.
		/// </summary>
		public Drawing2 GetCanonicalUnfolding()
		{
			if (Dwg != null && !Info.IsSrc3D)
				return Dwg;
			if (Model == null && SurfaceModel == null)
				DoSheetMetalize();
			if (Model == null)
				return new();
			new Unfolder(Model).Process(out var dwg, EDoFlags.NeverFlipDrawing);
			return dwg;
		}
		/// <summary>
		/// The fixed keys are written first, so Info.Dict entries cannot overwrite them, and blank
		/// dictionary values are skipped. The source keys appear only when the source file name is
		/// not blank.
		/// </summary>
		public void GetInfo(out Dictionary<string, object> keys)
		{
			var pi = Info;
			keys = ExportKeys;
			keys["Name"] = pi.Name;
			keys["MatlName"] = pi.MatlName;
			keys["GangCount"] = pi.GangCount;
			keys["Thickness"] = pi.Thickness;
			if (!string.IsNullOrWhiteSpace(pi.SrcFilename))
			{
				keys["SrcFilename"] = pi.SrcFilename;
				keys["SrcTimestamp"] = pi.SrcTimestamp;
				keys["Src3D"] = pi.IsSrc3D;
			}
			if (!string.IsNullOrWhiteSpace(pi.Comments))
				keys["Comments"] = pi.Comments;
			foreach (var (key, val) in pi.Dict)
				if (!val.IsBlank() && !keys.ContainsKey(key))
					keys[key] = val;
		}
		/// <summary>
		/// Builds nesting contours from the drawing's standard plines. Tooling-layer plines become
		/// tooling contours. Closed plines on in/out layers become part outlines: outer ones
		/// always, inner holes only when requested. Closed plines on other layers are skipped. Open
		/// plines are added unless the outer bound contains them. With iTooling, the cut tech adds
		/// its nesting plines for each included outline.
		/// </summary>
		internal NestOutline GetNestOutline(double partGap, double kerfWidth, bool iTooling, bool iInnerHolesAlso, double minHoleSize = 75)
		{
			if (Dwg == null)
				return NestOutline.Empty;
			iTooling &= CutTech != null;
			var outlines = Dwg.OuterPlinesStd.GetBound().InflatedL(0.001);
			var contours = new List<NestContour>();
			// The no-pierce space around approach paths applies only with a positive part gap and
			// a cut tech.
			double noPierceZone = partGap > 0 && CutTech != null ? CutTech.Config.ReqSpaceAroundAppPath : 0;
			foreach (var ent in Dwg.E2PlinesStd)
			{
				if (ent.Layer.Use == Layer2.EUse.CutTooling || ((BA.DeveloperMC || BA.Testing) && ent.Layer.Name.EqualsIC("PunchCommonline")))
				{
					NestContour.EType type = NestContour.EType.Tooling;
					if (ent.Layer.Name.EqualsIC("PunchCommonline"))
						type = NestContour.EType.LinearPunchForCommonline;
					else if (ent.Layer.Name.EqualsIC("LinearPunchNoCommonline"))
						type = NestContour.EType.LinearPunchNoCommonline;
					contours.Add(new NestContour(ent.Pline, type, partGap, noPierceZone, kerfWidth));
				}
				else if (ent.Pline.IsClosed)
				{
					if (ent.Layer.UseForInOut)
					{
						if (ent.Pline.IsOuter)
						{
							contours.Add(new NestContour(ent.Pline, NestContour.EType.PartOutline, partGap, noPierceZone, kerfWidth));
							if (iTooling)
							{
								foreach (var (pline, outline) in CutTech.GetNestingPlines(ent))
								{
									pline.IsOuter = true;
									contours.Add(new NestContour(pline, outline, partGap, noPierceZone, kerfWidth));
								}
							}
						}
						else if (iInnerHolesAlso)
						{
							var box = ent.Pline.Bound;
							bool addOuterPline = false;
							IEnumerable<CutStep> steps = null;
							if (iTooling)
							{
								steps = CutTech.GetAllStepsOf(ent);
								addOuterPline = CutTech.Config.Machine.Cut?.BevelCutting == true && steps.OfType<PlineCut>().Any(a => a.HasBevel);
							}
							// Holes must reach minHoleSize in both width and height unless they
							// carry a bevel cut. With the default of 75, an 80 x 60 hole is left
							// out, while an 80 x 80 hole is included.
							if (addOuterPline || (box.Width >= minHoleSize && box.Height >= minHoleSize))
							{
								if (iTooling)
								{
									// With tooling, a hole is included only when all its steps are
									// PlineCuts with LaserOp 0, no scrap and no pie slug-out.
									if (!steps.All(a => a is PlineCut c && c.CC.LaserOp == 0 && c.Scrap == null && !c.PieSlugout))
										continue;
								}
								contours.Add(new NestContour(ent.Pline, NestContour.EType.PartOutline, partGap, noPierceZone, kerfWidth));
								if (iTooling)
								{
									foreach (var (pline, outline) in CutTech.GetNestingPlines(ent))
									{
										pline.IsOuter = false;
										contours.Add(new NestContour(pline, outline, partGap, noPierceZone, kerfWidth));
									}
								}
							}
						}
					}
				}
				else
				{
					if (!outlines.Contains(ent.Pline.Bound))
						contours.Add(new NestContour(ent.Pline, NestContour.EType.PartOutline, partGap, noPierceZone, kerfWidth));

					if (iTooling && CutTech.Config.Machine.Cut?.BevelCutting == true)
					{
						if (CutTech.GetAllStepsOf(ent).OfType<PlineCut>().Any(a => a.HasBevel))
						{
							CutTech.GetNestingPlines(ent).Where(a => a.Item2 == NestContour.EType.BevelTooling)
								.ForEach(a => contours.Add(new NestContour(a.Item1, a.Item2, partGap, noPierceZone, kerfWidth)));
						}
					}
				}
			}
			return new NestOutline(contours);
		}
		/// <summary>
		/// The key is lower-cased first, so lookups ignore case. Unknown keys are looked up in
		/// Info.Dict with a leading '$'. Null means no match, which PlugInVariables relies on;
		/// filename also returns null while the part has no file name.
		/// </summary>
		public string GetVariableValue(string variableKey)
		{
			switch (variableKey = variableKey.ToLower())
			{
				default:
					if (mInfo.Dict.TryGetValue('$' + variableKey, out var s))
						return s;
					break;
				case "filename":
					return mInfo.FileName != null ? Path.GetFileName(mInfo.FileName) ?? "" : null;
				case "partname":
					return mInfo.Name ?? "";
				case "partid":
					return new PartInfoSettings(this).PartID ?? "";
				case "customer":
					return new PartInfoSettings(this).Customer ?? "";
				case "jobnumber":
					return new PartInfoSettings(this).JobNumber ?? "";
				case "rootfile":
					return this.mInfo.RootFileName ?? "";
				case "author":
					return new PartInfoSettings(this).Author ?? "";
			}
			return null;
		}
		/// <summary>
		/// Replaces $name references. After a '$', characters are added to the key one at a time,
		/// and the first prefix that GetVariableValue resolves is substituted. "Part $PartName."
		/// becomes "Part " plus the name plus ".", because "partname" matches once its final 'e' is
		/// read.
		/// </summary>
		public string PlugInVariables(string textexp)
		{
			var build = new StringBuilder();
			StringBuilder key = null;
			foreach (var ch in textexp)
			{
				if (key != null)
				{
					key.Append(ch);
					var text = GetVariableValue(key.ToString());
					if (text != null)
					{
						build.Append(text);
						key = null;
					}
				}
				else
				{
					if (ch == '$') key = new StringBuilder();
					else build.Append(ch);
				}
			}
			return build.ToString();
		}
		/// <summary>
		/// Copies only the Material entry of the Data section, and only when it names a known
		/// material. A missing file or any read error leaves keys unchanged.
		/// </summary>
		public static void LoadSettingsFile(string file, Dictionary<string, object> keys)
		{
			if (!file.IsFile())
				return;
			try
			{
				var iniFile = new IniFile(file, "Data");
				var str = iniFile.GetS("Material");
				if (!str.IsBlank() && Material.Find(str, true) != null)
					keys["MatlName"] = str;
			}
			catch { }
		}
		/// <summary>
		/// The file is opened through BA.OpenRead. When the name is not a plain file path, the
		/// display name is taken from the stream's file name. Viewer licenses accept only parts
		/// with a bend tech and return null otherwise. The dirty state is reset last, after
		/// Info.FileName is set.
		/// </summary>
		public static Part LoadFX(string file, EFXLoadFlags flags = EFXLoadFlags.Full)
		{
			using (Stream stm = BA.OpenRead(file))
			{
				var part = LoadFX(stm, flags);
				if (!file.IsFile() && stm is FileStream fs)
					part.DisplayName = Path.GetFileNameWithoutExtension(fs.Name);
				part.Info.FileName = file;
				if (Permit.Viewer && part.BendTech == null)
					return null;
				part.IsDirty = false;
				return part;
			}
		}
		public static Part LoadFX(Stream stm)
		{
			return LoadFX(stm, EFXLoadFlags.Full);
		}
		/// <summary>
		/// Reads the archive that SaveFX(Stream) writes. Loading counts loads in progress and is
		/// decremented in finally. Sections load in the order Info, Dwg, Model, SurfaceModel,
		/// FoldTech, BendTech, CutTech, Misc, and CutTech relinks to the drawing loaded earlier.
		/// Errors in the tech sections are swallowed, leaving that piece null. Errors while reading
		/// the drawing or the models propagate.
		/// </summary>
		public static Part LoadFX(Stream stm, EFXLoadFlags flags)
		{
			ZipArchive zip = null;
			var part = new Part();
			try
			{
				Loading++;
				// leaveOpen is false, so disposing the archive also closes stm.
				zip = new ZipArchive(stm, ZipArchiveMode.Read, false);
				// Diagnostic mode may start only on a full load from a file stream, and it
				// receives the archive by ref.
				if (flags == EFXLoadFlags.Full)
				{
					if (stm is FileStream fileStm)
						DiagnosticMode.Start(part, ref zip, fileStm.Name);
				}
				// Zeroing the build numbers lets the check below detect an Info entry that is
				// missing or lacks them.
				part.Info.FXBuildNo = 0;
				part.Info.FXBuildRev = 0;
				try
				{
					part.Info = (PartInfo)zip.GetObject("Data\\Info", part);
                }
                catch
                { }
                // Falls back to FluxVersion in the summary's Signature section. For four
                // dot-separated parts such as a.b.336.7, the build number is 336 and the revision
                // is 336*100+7 = 33607.
                if (part.Info.FXBuildNo == 0 || part.Info.FXBuildRev == 0)
				{
					var sigsec = zip.GetIni("Summary", "Signature");
					if (sigsec != null)
					{
						var fxver = sigsec.GetS("FluxVersion");
						var fvs = fxver.Split('.');
						if (fvs.Length == 4)
						{
							if (part.Info.FXBuildNo == 0)
								part.Info.FXBuildNo = fvs[2].ToInt();
							part.Info.FXBuildRev = fvs[2].ToInt()*100+fvs[3].ToInt();
                        }
                    }
                }
                
                if (flags.HasFlag(EFXLoadFlags.Dwg))
					part.Dwg = (Drawing2)zip.GetObject("Data\\Dwg", part);

				if (flags.HasFlag(EFXLoadFlags.Model))
					part.Model = (Model3)zip.GetObject("Data\\Model", part);

				// The surface model is also loaded whenever no model was loaded, so a part without
				// a model can fall back to it.
				if (flags.HasFlag(EFXLoadFlags.SurfaceModel) || part.Model == null)
					part.SurfaceModel = (Model3)zip.GetObject("Data\\SurfaceModel", part);

				if (flags.HasFlag(EFXLoadFlags.FoldTech))
				{
					try
					{
						part.FoldTech = !Permit.Viewer ? (FoldTech)zip.GetObject("Data\\FoldTech", part) : null;
						// A fold tech whose machine could not be resolved is dropped, and the
						// missing machine name is reported later through BA.After.
						if (part.FoldTech != null && part.FoldTech.FMachine == null && !Machine.Missing.IsBlank())
						{
							part.FoldTech = null;
							BA.After(100, () => Out(Warning, 6150, Machine.Missing));
						}
					}
					catch
					{ }
				}
				// The bend tech must pass a chain of checks. Each failure drops it and overwrites
				// warning, so only the last warning is shown.
				if (flags.HasFlag(EFXLoadFlags.BendTech))
				{
					string warning = null;
					try
					{
						part.BendTech = (BendTech)zip.GetObject("Data\\BendTech", part);
						if (part.BendTech != null)
						{
							if (part.BendTech.BMachine == null && !Machine.Missing.IsBlank())
							{
								part.BendTech = null;
								warning = 819.XL(Machine.Missing);
							}
							if (part.BendTech != null && Permit.ShopFloor)
							{
								// On shop-floor licenses with SFSyrerel, the machine must be among
								// the installed machines. Without SFSyrerel, it must be the
								// default bend machine.
								if (Permit.SFSyrerel && !SyrerelInit.InstalledMachines.Any(a => a.Id == part.BendTech.BMachine.Id)
									|| !Permit.SFSyrerel && part.BendTech.BMachine != BendMachine.Default)
								{
									warning = 819.XL(part.BendTech.BMachine.Id);
									part.BendTech = null;
								}
							}
							if (part.BendTech != null && part.BendTech.Ops.Count < 1)
							{
								part.BendTech = null;
								warning = 3005.XL(Path.GetFileName(part.Info.FileName));
							}
							// Archives with a build number below 336 get crash-flagged transitions
							// set to DownButton.
							if (part.BendTech != null && part.Info.FXBuildNo < 336)
							{
								foreach (var dp in part.BendTech.Ops)
								{
									if (dp.ErrBGCrashTransition)
										dp.BGTransition = EBGTransition.DownButton;
								}
							}
						}
						else if (Permit.Viewer)
							warning = 3020.XL();
					}
					catch { }
					if (part.BendTech != null)
					{
						try
						{
							part.BendTech.Cell = (BCellTech)zip.GetObject("Data\\CellTech", part.BendTech);
							if (part.BendTech.Cell != null)
							{
								part.BendTech.Cell.Tech = part.BendTech;
								if (part.BendTech.Cell.Obsolete)
								{
									part.BendTech = null;
									warning = 4255.XL();
								}
								else if (part.BendTech.Cell.MissingComponents.Count > 0)
								{
									var names = new List<string>();
									foreach (var c in part.BendTech.Cell.MissingComponents)
									{
										// Each missing component is a '~'-separated record whose
										// second field is the name. A record with fewer than three
										// fields, or of any kind other than BFurniture, drops the
										// tech. Missing furniture alone keeps the tech and gives a
										// different warning.
										var ss = c.SplitCSV('~');
										if (ss.Length >= 3)
										{
											names.Add(ss[1]);
											if (ss[0] != "BFurniture")
												part.BendTech = null;
										}
										else
										{
											names.Add(c);
											part.BendTech = null;
										}
									}
									warning = (part.BendTech == null ? 4297 : 4593).XL(names.ToCSV(", ", "'"));
								}
								else if (part.BendTech.Cell.GripperBC == null)
								{
									part.BendTech = null;
									warning = 4298.XL();
								}
								else if (part.BendTech.Cell.Pickup != null)
								{
									var gn = part.BendTech.Cell.Pickup.GripConfig.Name;
									if (!gn.IsBlank() && !BA.ExistsRead($"bgrip:Configs\\{gn}.fxbgripcfg"))
									{
										part.BendTech = null;
										warning = 7521.XL(gn);
									}
								}
								if (part.BendTech != null)
								{
									var dep = part.BendTech.Cell.Deposits.FirstOrDefault(a =>
										a.SeparatorInfo?.Used == true && a.SeparatorInfo.Sheet == null);
									if (dep != null)
									{
										warning = 4944.XL(dep.SeparatorInfo.SheetName);
										part.BendTech = null;
									}
								}
								if (part.BendTech?.Robotic == true)
									part.BendTech.Cell.SanityCheckDeposits();
							}
						}
						catch (Exception)
						{
							// Any exception while loading the cell discards the bend tech.
							part.BendTech = null;
						}
					}
					if (warning != null)
						BA.After(100, () => Out(Warning, warning));
				}
				if (flags.HasFlag(EFXLoadFlags.CutTech))
				{
					try
					{
						var cutTech = Permit.Viewer ? null : (FlatTech[])zip.GetObject("Data\\CutTech", part);
						// The CutTech entry holds the cut tech and its layout in that order, as
						// SaveFX writes them.
						if (cutTech != null && cutTech.Length == 2)
						{
							var cut = cutTech[0];
							var lay = (Layout)cutTech[1];
							if (cut.Config.IsResourceMissing(true))
							{
								cut = null;
								BA.After(100, () => Out(Warning, 6361));
							}
							if (cut != null)
							{
								cut.RelinkDwg(part.Dwg);
								lay?.RelinkDwg(part.Dwg);
								part.CutTech = cut;
								part.Layout  = lay;
							}
						}
						if (TechnologyAdapter.UseMagicCut)
							part.SrcGeoFile = zip.GetData("Geo\\"+Path.GetFileName(part.Info.SrcFilename));
					}
					catch { }
				}
				if (flags.HasFlag(EFXLoadFlags.Misc))
					part.mMiscData = (Dictionary<string, object>)zip.GetObject("Data\\Misc", part);
			}
			finally
			{
				zip?.Dispose();
				// A freshly loaded part is clean, even though the setters marked its techs dirty.
				part.IsDirty = false;
				Loading--;
			}
			return part;
		}
		/// <summary>
		/// Uses the model, else the surface model; dwgView forces the drawing when one exists. With
		/// no geometry at all, the result is null.
		/// </summary>
		public Figure MakeThumbnail(NPoint2 size, Color32 bgrd, bool dwgView = false)
		{
			if (dwgView && Dwg == null)
				dwgView = false;
			var model = Model ?? SurfaceModel;
			if (model != null && !dwgView)
				return model.GetThumbnail(bgrd, size.X, size.Y, -60, 45);
			return Dwg?.RenderThumbnail(bgrd, size.X, size.Y);
		}
		/// <summary>
		/// Builds a mirror-image part from the model only, and returns null when the model has no
		/// baseplane. The drawing is left null for a later unfold, and FlipAnglesAfterUnfold is
		/// inverted. Parts with a BoostResp keep their name and file; other parts get "-M" appended
		/// to the name.
		/// </summary>
		public Part Mirrored(bool bendTech)
		{
			if (Model?.Baseplane == null)
				return null;
			var mirrored = new Part {
				Model = Model?.Mirrored(),
				Dwg = null
			};
			if (bendTech)
				mirrored.BendTech = BendTech.Mirrored(mirrored);
			if (mirrored.Model != null)
				mirrored.Model.FlipAnglesAfterUnfold = !mirrored.Model.FlipAnglesAfterUnfold;
			bool boostResp = !Info.BoostResp.IsBlank();
			mirrored.Info.Name = Info.Name + (boostResp ? "" : "-M");
			if (boostResp)
			{
				mirrored.Info.FileName = Info.FileName;
				mirrored.Info.BoostResp = Info.BoostResp;
			}
			mirrored.Info.IsSrc3D = true;
			mirrored.Info.MatlName = Info.MatlName;
			mirrored.Info.Thickness = Info.Thickness;
			return mirrored;
		}
		/// <summary>
		/// Bendline parameter changes made while GAPAdjusting is set do not mark the model out of
		/// date.
		/// </summary>
		private void OnSubPropChanged(object sender, EProp prop)
		{
			switch (prop)
			{
				case EProp.DwgGeometry:
					Dirty(EDirty.Dwg);
					break;
				case EProp.BendlineParams:
					if ((Flags & EFlags.GAPAdjusting) == 0)
						Dirty(EDirty.Dwg);
					break;
			}
		}

		/// <summary>
		/// Returns the cached SrcGeoFile bytes. Otherwise it reads the source file when that is an
		/// existing .geo file and the drawing has a bevel cut, and returns null in all other cases.
		/// </summary>
		internal byte[] GetGeoIfBevelCut()
		{
			var g = SrcGeoFile;
			if (g == null)
			{
				if (!Path.GetExtension(Info.SrcFilename).EqualsIC(".geo") || !Info.SrcFilename.IsFile())
					return null;
				if (Dwg == null || !Dwg.HasBevelCut)
					return null;
				g = System.IO.File.ReadAllBytes(Info.SrcFilename);
			}
			return g;
		}
		/// <summary>
		/// The first call saves a clone of the model as a snapshot. Later calls install a fresh
		/// clone of that snapshot and rebind the bend tech to it. The Model setter clears
		/// _modelBackup, so the snapshot is held in a local and put back, keeping it reusable.
		/// </summary>
		public void PrepareToGAPModel()
		{
			if (_modelBackup != null)
			{
				var modelCopy = _modelBackup;
				Model = _modelBackup.SafeClone(this);
				BendTech?.Rebind(Model);
				_modelBackup = modelCopy;
			}
			else
				_modelBackup = mModel.SafeClone(this);
		}
		/// <summary>
		/// Hems and double-sheet bends are ignored. The model is checked when present, otherwise
		/// the drawing. With neither, or with no qualifying bends, the range counts as matched.
		/// </summary>
		public bool RadiusMatches(double rMin, double rMax)
		{
			if (Model != null)
			{
				foreach (var flex in Model.Flexes)
				{
					if (!flex.IsHem && !flex.IsDoubleSheet)
					{
						if (flex.Radius < rMin || flex.Radius > rMax)
							return false;
					}
				}
			}
			else if (Dwg != null)
			{
				foreach (var blin in Dwg.Bendlines)
				{
					if (!blin.IsHem && !blin.IsDoubleSheet)
					{
						if (blin.Radius < rMin || blin.Radius > rMax)
							return false;
					}
				}
			}
			return true;
		}
		/// <summary>
		/// Reloads geometry from the source file, through the src: store in diagnostic mode, and
		/// discards every technology and the GAP strategy. Setting Dwg parses its text keys into
		/// Info.Dict again. Bendline thickness is set to the current part thickness, and the part
		/// counts as 3D-sourced when any 3D geometry loaded.
		/// </summary>
		public bool RefreshFromSrcFile()
		{
			string file = Info.SrcFilename;
			Part part;
			if (FX.Diagnostic)
			{
				part = FX.TryLoadPart("src:" + Path.GetFileName(file));
				if (part == null)
					return false;
			}
			else
			{
				if (!file.IsFile())
				{
					Debug.Suspicious(4 /*Tried to reload nonexistent file in Part.RefreshFromSrcFile*/);
					return false;
				}
				part = FX.LoadPart(file);
			}
			CutTech = null;
			BendTech = null;
			FoldTech = null;
			Dwg = part.Dwg;
			Model = part.Model;
			SurfaceModel = part.SurfaceModel;
			Info.IsSrc3D = Model != null || SurfaceModel != null;
			Dwg?.Bendlines.ForEach(a => a.Thickness = Info.Thickness);
			mFlags &= ~EFlags.GAPFlags;
			return true;
		}
		/// <summary>
		/// Clears the GAP strategy bits, then sets flags as given, including any non-GAP bits.
		/// </summary>
		public void ResetGAPStrategy(EFlags flags = 0)
		{
			mFlags &= ~EFlags.GAPFlags;
			mFlags |= flags;
		}
		/// <summary>
		/// Returns null for parts with a BoostResp, on cancel, or when saving fails. The dialog
		/// starts in the source directory when that option is on and the directory exists.
		/// Info.FileName is set before Save, so Save writes the file directly and does not come
		/// back here.
		/// </summary>
		public string SaveAs()
		{
			if (Info.BoostResp != null)
				return null;
			var fd = new FileDialog(FileDialog.Mode.Save, FileDialog.EPath.FXSave);
			fd.Filters = new[] { "Flux Part Files|*.fx", "Flux Part files (Diagnostic)|*.fxdiag" };
			if (FX.Env.SaveToSourceDir && !Info.SrcFilename.IsBlank())
			{
				var srcDir = Path.GetDirectoryName(Info.SrcFilename);
				if (Directory.Exists(srcDir))
					fd.StartDirectory = srcDir;
			}
			if (!Info.FileName.IsBlank())
				fd.FileName = Path.GetFileNameWithoutExtension(Info.FileName);
			else if (!Info.Name.IsBlank())
				fd.FileName = FX.SanitizeFilename(Info.Name + ".fx");

			if (!fd.Run(null))
				return null;
			Info.FileName = fd.FileName;
			if (!Save())
				return null;
			return fd.FileName;
		}
		/// <summary>
		/// A part with no file name goes through the Save As dialog. Otherwise this returns false
		/// when SaveFX reports failure, and NotifyPartSaved runs only on success.
		/// </summary>
		public bool Save()
		{
			if (Info.FileName.IsBlank())
				return SaveAs() != null;
			if (!SaveFX(Info.FileName))
				return false;
			Info.NotifyPartSaved(false, false);
			return true;
		}
		public bool SaveFX(string file, ESaveFX flags = ESaveFX.Default)
		{
			try
			{
				// A blank name goes through Save, which may open the Save As dialog.
				if (file.IsBlank())
					return Save();
				Info.LoadAttachments(false);
				if (Info.Name.IsBlank())
					Info.Name = Path.GetFileNameWithoutExtension(file);
				// A diagnostic copy does not take over Info.FileName, so later saves still go to
				// the regular file.
				if (file.EndsWithIC(".fxdiag"))
					flags |= ESaveFX.Diagnostic;
				else
					Info.FileName = file;
				int? result;
				// When a repository handles the part, its result decides the outcome: any value
				// but 2 closes the part, and only 1 counts as saved. No file is written in this
				// case.
				if ((result = BHub.Repo?.Checkin(Info.FileName, this, 0)) != null)
				{
					if (result != 2)
						FX.IssueCmd(ECmd.Close);
					return result == 1;
				}
				using Stream stm = file.IsFile() ? new FileStream(file, FileMode.Create) : BA.OpenWrite(file);
				SaveFX(stm, flags);
				return true;
			}
			catch (Exception e)
			{
				// Any failure is reported with the file name and returns false.
				Out(Error, 576, Path.GetFileName(file), e.Message);
				return false;
			}
		}
		/// <summary>
		/// Writes the archive that LoadFX reads: a UTF-8 Summary, an optional thumbnail and MMF2D
		/// drawing, the attachments, then each Data\ object. Afterwards it marks the part clean and
		/// fires the external PartSaved trigger. Bend sequencing is stopped first unless Tandem is
		/// set.
		/// </summary>
		public void SaveFX(Stream stm, ESaveFX flags)
		{
			using (var zip = new ZipArchive(stm, ZipArchiveMode.Create, false))
			{
				if ((flags & ESaveFX.Tandem) == 0)
					BendTech?.StopSequencing();
				// Build numbers are stamped into Info so that LoadFX can apply fixes that depend
				// on the build.
				Info.FXBuildNo = FX.BuildNo;
				Info.FXBuildRev = FX.BuildRev;
				if (!BA.RightAngle)
					MiscData["RABuildNo"] = 112;
				using (var text = new StringWriter())
				{
					SaveSummary(text);
					zip.AddEntry("Summary", Encoding.UTF8.GetBytes(text.ToString()));
				}
				if ((flags & ESaveFX.NoThumbnail) == 0)
					AddThumbnail(zip);
				if ((flags & ESaveFX.MMF) != 0 && Dwg != null)
				{
					MemoryStream ms = new MemoryStream();
					Dwg.SaveMMF(ms);
					zip.AddEntry("MMF2D", ms.ToArray());
				}
				Info.SaveAttachments(zip);
				var diagnostic = (flags & ESaveFX.Diagnostic) != 0;
				zip.AddObject("Data\\Info", Info);
				zip.AddObject("Data\\Dwg", Dwg);
				// The surface model is stored only when there is no model, or for diagnostic
				// saves. LoadFX loads it whenever no model was loaded.
				if (Model == null || diagnostic)
					zip.AddObject("Data\\SurfaceModel", SurfaceModel);
				zip.AddObject("Data\\Model", Model);
				zip.AddObject("Data\\FoldTech", FoldTech);
				zip.AddObject("Data\\Misc", MiscData);
				zip.AddObject("Data\\BendTech", BendTech);
				zip.AddObject("Data\\CellTech", BendTech?.Cell);
				if (CutTech != null)
				{
					// The techs are delinked from the drawing while they are serialized and
					// relinked afterwards. LoadFX relinks them to the loaded drawing.
					CutTech.DelinkDwg();
					Layout?.DelinkDwg();
					var techs = new FlatTech[] { CutTech, Layout };
					zip.AddObject("Data\\CutTech", techs);
					CutTech.RelinkDwg(Dwg);
					Layout?.RelinkDwg(Dwg);
					if (TechnologyAdapter.UseMagicCut)
					{
						var geo = GetGeoIfBevelCut();
						if (geo != null)
						{
							zip.AddEntry("Geo\\"+Path.GetFileName(Info.SrcFilename), geo);
						}
					}
				}
				if (diagnostic)
					DiagnosticMode.Append(this, zip);
			}
			IsDirty = false;
			Hub.TriggerExternal?.Invoke(this, PartSaved);
		}
		/// <summary>Kept apart from SaveFX so that a save without thumbnail needs no imaging library.</summary>
		void AddThumbnail(ZipArchive zip)
		{
			// writing the thumbnail last might look a little better at first glance, but would lose the thumbnail in a crash
			if (MakeThumbnail(Geo.P2N(512, 512),Color32.Transparent) is { } fig)
				zip.AddEntry("Thumbnail", fig.Bitmap.Resize(256, 256).ToPNG());
		}
		/// <summary>
		/// Newlines in the summary are "\n". The Signature section is skipped in test runs; it
		/// holds FluxVersion from the assembly version, which LoadFX parses as a fallback. Dividing
		/// the working set by 1048576 converts bytes to MB.
		/// </summary>
		private void SaveSummary(TextWriter tw)
		{
			tw.NewLine = "\n";
			Info.SaveSummary(tw);
			BendTech?.SaveSummary(tw);
			FoldTech?.SaveSummary(tw);
			CutTech?.SaveSummary(tw);
			if (!BA.Testing)
			{
				tw.WriteLine("[Signature]");
				string version = GetType().Assembly.GetName().Version.ToString();
				tw.WriteLine("AuVersion={0}\nFluxVersion={1}", 5, version);
				tw.WriteLine("OS={0} ({1}-bit)\nWorkingSet={2} MB", Environment.OSVersion, Environment.Is64BitProcess ? "64" : "32", Environment.WorkingSet / 1048576L);
				tw.WriteLine("CLR={0}\nCPUCount={1}\nUser={2}\nComputer={3}", Environment.Version, Environment.ProcessorCount, FX.UserName, Environment.MachineName);
				tw.WriteLine("WriteTime={0}", DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
			}
			tw.Flush();
		}
		/// <summary>
		/// Applies import keys to Info. Keys with the MISC_ prefix and the listed import options
		/// are ignored. Typed keys are cast directly, so a value of another type throws
		/// InvalidCastException. The listed text keys go into Info.Dict unless blank. Unknown keys
		/// are reported through Debug.Suspicious.
		/// </summary>
		public void SetInfo(Dictionary<string, object> keys)
		{
			var pi = Info;
			foreach (var (key, val) in keys)
			{
				if (key.StartsWith("MISC_"))
					continue;
				switch (key)
				{
					case "Thumbnail":        continue;
					case "WhiteToBlack":     continue;
					case "DarkenColors":     continue;
					case "IgnoreLayers":     continue;
					case "ExplodeBlock2D":   continue;
					case "DeleteOverlaps":   continue;
					case "StitchThreshold":  continue;
					case "DXFInteriorAngle": continue;
					case "RotateHorizontal": continue;
					case "DXFUnit":          continue;
					case "SplineConversionMode":     continue;
					case "DXFImportPtTreatment": continue;
					case "SplineConversionStyle":    continue;
					case "SplineDecurvePitch":       continue;
					case "SplineDecurveError":       continue;
					case "RemoveNarrowSlits":        continue;
					
					case "Name": pi.Name = (string)val; break;
					case "MatlName": pi.MatlName = (string)val; break;
					case "GangCount": pi.GangCount = (int)val; break;
					case "Thickness": pi.Thickness = (double)val; break;
					case "SrcFilename": pi.SrcFilename = (string)val; break;
					case "SrcTimestamp": pi.SrcTimestamp = (DateTime)val; break;
					case "Src3D": pi.IsSrc3D = (bool)val; break;
					case "Comments": pi.Comments = (string)val; break;
					case "PartUnit": pi.Unit = (EUnit)val; break;

					// Only a string-to-string dictionary is merged; other value types are ignored.
					case "MiscAttributes": if (val is Dictionary<string, string> d) d.ForEach(x => pi.Dict[x.Key] = x.Value); break;

					case "Revision":
					case "Customer":
					case "RuleName":
					case "DwgFixed":
					case "JobNumber":
					case "TableName":
					case "SrcSystem":
					case "DwgNumber":
					case "Organization":
					case "Author":
					case "TargetMachine":
					case "BadKFactor":
						var str = val.ToString();
						if (string.IsNullOrWhiteSpace(str))
							break;
						pi.Dict[key] = val.ToString();
						break;

					default: Debug.Suspicious(23, key); break;
				}
			}
		}
		public static List<Part> Active = new List<Part>();
		/// <summary>
		/// LoadFX raises this counter while an archive is being read and lowers it again in
		/// finally.
		/// </summary>
		public static int Loading;

		#region Nested types and flags

		/// <summary>
		/// Selects the archive sections to load. Full = 0x7F covers all seven. Thumbnail = 0xB is
		/// Dwg, Model and Misc. Nest = 0x49 is Dwg, Misc and CutTech.
		/// </summary>
		[Flags] public enum EFXLoadFlags
		{
			Dwg = 0x01,
			Model = 0x02,
			SurfaceModel = 0x04,
			Misc = 0x08,
			FoldTech = 0x10,
			BendTech = 0x20,
			CutTech = 0x40,
			Full = 0x7F, Thumbnail = 0xB, Nest = 0x49,
			LoadDrawing = Dwg, LoadModel = Model, LoadFoldTech = FoldTech, LoadBendTech = BendTech, LoadPattern = Misc
		}

		/// <summary>
		/// GAPFlags groups the three strategy bits, which the methods above replace together.
		/// AdaptKeep2D, AdaptKeep3D, Fold, Cage, Print and the JoineryEventOpt names alias those
		/// same bits.
		/// </summary>
		[Flags] public enum EFlags : ulong
		{
			GAPHonorFlat   = 0x01,
			GAPHonor3D     = 0x02,
			GAPNoAdjust    = 0x04,
			GAPAdjusting   = 0x08,
			GAPAdjusted    = 0x80,
			FoldPart       = 0x20,
			BadMaterial    = 0x40,
			AbortTooling   = 0x100,
			ModelOutOfDate = 0x200,
			_u1            = 0x400,
			GAPFlags       = GAPHonorFlat | GAPHonor3D | GAPNoAdjust,
	// Members the engine uses (added)
	NoCrash = 1uL << 11,
	NoCollision = 1uL << 12,
	AutotoolInProgress = 1uL << 13,
	AdaptKeep2D = GAPHonorFlat, AdaptKeep3D = GAPHonor3D, AdaptAuto = 1uL << 14,
	PropertiesMask = NoCrash | NoCollision,
	// Names the bulk workflow uses for the GAP strategy bits
	Fold = GAPHonorFlat, Cage = GAPHonor3D, Print = GAPNoAdjust,
	JoineryEventOptA = GAPHonorFlat, JoineryEventOptB = GAPHonor3D, JoineryEventOptC = GAPNoAdjust,
	/// <summary>No flag set (no strategy chosen).</summary>
	Clear = 0,

		}
		/// <summary>
		/// Change kinds handled by Dirty.
		/// </summary>
		[Flags] private enum EDirty
		{
			Dwg   = 0x01,
			Model = 0x02,
		}
		#endregion

		#region INotifyPropChanged
		/// <summary>
		/// The settings tree shows the part under its name, parented to the global settings site,
		/// with its dictionary stored in Info.
		/// </summary>
		string ISheafSite.SHName => 6425.XL(Info.Name);
		ISheafSite ISheafSite.SHParent { get => FX.Settings.Site; }
		Dictionary<SH, object> ISheafSite.SHDict { get => Info.SHDict; set => Info.SHDict = value; }

		/// <summary>
		/// The caller's file and line are recorded with each watcher registration.
		/// </summary>
		public void PWatch(PropChangedHandler handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0)
			=> BA.PWatch(ref mPCHandler, handler, file, line);
		public void PUnwatch(PropChangedHandler handler) => BA.PUnwatch(ref mPCHandler, handler);
		public void PFire(EProp prop) => mPCHandler.Fire(this, prop);
		private PropChangedHandler mPCHandler;
		#endregion
	}
}
