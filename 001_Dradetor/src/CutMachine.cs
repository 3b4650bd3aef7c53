/*
 * Holds the settings of a cutting machine: size and thickness limits, clamps, turret, CAM
 * settings, nesting and program-number options. Each setter returns early when the value is
 * unchanged and otherwise stores it and raises PFire with its property ID, so listeners hear only
 * real changes; the boolean options live in the shared flag set and raise EProp.Flags. CADRoute
 * reads MaxLength, MaxWidth and the thickness range to check parts and build default routes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PX = Dradetor.PX;

namespace Dradetor
{
	public class CutMachine : NCMachine
	{
		public CutMachine() : base(0, "", EProcess.Cutting)
		{
		}

		public CutMachine(int id, string name, ETech tech = ETech.Laser) : base(id, name, EProcess.Cutting)
		{
			Tech = tech;
		}

		public string CAMProp
		{
			get => mCAMProp;
			set
			{
				if (value == mCAMProp) return;
				mCAMProp = value;
				PFire(EProp.CAMProp);
			}
		}

		/// <summary>
		/// CAM settings and turrets are listed only for MCAM machines; other machines get an empty
		/// sequence.
		/// </summary>
		public IEnumerable<string> CAMProps
		{
			get
			{
				if (!IsMCAM) return BA.NoStrings;
				return MCAM.GetCAMSettings();
			}
		}

		public IEnumerable<string> Turrets
		{
			get
			{
				if (!IsMCAM) return BA.NoStrings;
				// A leading empty entry lets the turret be left unset; the remaining entries are
				// turrets whose MachineID equals this machine's.
				return Enumerable.Concat(new[] { "" },
					Dradetor.Turret.All.Where(x => x.MachineID == MachineID)
					.Select(x => x.Name));
			}
		}
		string mCAMProp;

		public bool ClampIsIndex
		{
			get => mClampIsIndex;
			set
			{
				if (value == mClampIsIndex) return;
				mClampIsIndex = value;
				PFire(EProp.ClampIsIndex);
				// Changing ClampIsIndex also raises Clamps, so listeners watching the clamp values
				// are notified.
				PFire(EProp.Clamps);
			}
		}
		bool mClampIsIndex;

		public float[] Clamps
		{
			get => mClamps;
			set
			{
				// The same array reference, or an element-wise equal array compared with
				// Compare.Single, counts as unchanged; a change to or from null always fires.
				if (value == mClamps) return;
				if (mClamps != null && value != null)
					if (value.SequenceEqual(mClamps, Compare.Single)) return;
				mClamps = value;
				PFire(EProp.Clamps);
			}
		}
		float[] mClamps;

		public float MaxLength
		{
			get => mMaxLength;
			set
			{
				if (value.EQ(mMaxLength)) return;
				mMaxLength = value;
				PFire(EProp.MaxLength);
			}
		}
		float mMaxLength;

		public float MaxWidth
		{
			get => mMaxWidth;
			set
			{
				if (value.EQ(mMaxWidth)) return;
				mMaxWidth = value;
				PFire(EProp.MaxWidth);
			}
		}
		float mMaxWidth;

		/// <summary>
		/// The thickness window defaults to 0.01 through 25.4; CADRoute's default routes give a
		/// cutter only materials inside MinThk..MaxThk, and OK(Part, Machine) rejects parts thicker
		/// than MaxThk.
		/// </summary>
		public float MaxThk { get => mMaxThk; set { if (value.EQ(mMaxThk)) return; mMaxThk = value; PFire(EProp.MaxThk); } } float mMaxThk = 25.4f;
		public float MinThk { get => mMinThk; set { if (value.EQ(mMinThk)) return; mMinThk = value; PFire(EProp.MinThk); } } float mMinThk = 0.01f;

		public int MinWirejoints
		{
			get => mMinWirejoints;
			set
			{
				// Negative counts are ignored silently.
				if (value == mMinWirejoints || value < 0) return;
				mMinWirejoints = value;
				PFire(EProp.MinWirejoints);
			}
		}
		int mMinWirejoints;

		public string Turret
		{
			get => mTurret;
			set
			{
				// Turret names compare case-insensitively, so changing only the letter case fires
				// nothing.
				if (value.EqualsIC(mTurret)) return;
				mTurret = value;
				PFire(EProp.Turret);
			}
		}
		string mTurret;

		public bool RunCutFinisher
		{
			get => GetFlag(EFlag.RunCutFinisher);
			set
			{
				if (value == RunCutFinisher) return;
				SetFlag(EFlag.RunCutFinisher, value);
				PFire(EProp.Flags);
			}
		}

		public bool SaveSinglePartNC
		{
			get => GetFlag(EFlag.SaveSinglePartNC);
			set
			{
				if (value == SaveSinglePartNC) return;
				SetFlag(EFlag.SaveSinglePartNC, value);
				PFire(EProp.Flags);
			}
		}

		public bool TrackSubProgramNo
		{
			get => GetFlag(EFlag.TrackSubProgramNo);
			set
			{
				if (value == TrackSubProgramNo) return;
				SetFlag(EFlag.TrackSubProgramNo, value);
				PFire(EProp.Flags);
			}
		}

		/// <summary>
		/// Program number ranges come from the shared cut settings and are the same for every
		/// cutting machine.
		/// </summary>
		public DRange MainProgramNo { get => Settings.Cut.ProgramNumberRange; }
		public DRange SubProgramNo { get => Settings.Cut.SubProgramRange; }

		public short NestStartCorner
		{
			get => mNestStartCorner;
			set
			{
				if (value == mNestStartCorner) return;
				mNestStartCorner = value;
				PFire(EProp.NestStartCorner);
			}
		}
		short mNestStartCorner;

		public int NestAlgorithm
		{
			get => mNestAlgorithm;
			set
			{
				if (value == mNestAlgorithm) return;
				mNestAlgorithm = value;
				PFire(EProp.NestAlgorithm);
			}
		}
		int mNestAlgorithm;

		public int RotationAngle
		{
			get => mRotationAngle;
			set
			{
				if (value == mRotationAngle) return;
				mRotationAngle = value;
				PFire(EProp.RotationAngle);
			}
		}
		int mRotationAngle;

		public Margin2 SheetMargin
		{
			get => mSheetMargin;
			set
			{
				if (value.Equals(SheetMargin)) return;
				mSheetMargin = value;
				PFire(EProp.SheetMargin);
			}
		}
		Margin2 mSheetMargin = new Margin2(20, 80, 20, 20);

		/// <summary>
		/// Returns null when the ID or name belongs to a machine that is not a CutMachine.
		/// </summary>
		public static new CutMachine Get(int id) => Machine.Get(id) as CutMachine;
		public static new CutMachine Get(string name) => Machine.Get(name) as CutMachine;
	}
}
