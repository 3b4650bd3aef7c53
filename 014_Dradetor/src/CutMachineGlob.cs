/*
 * Exposes a cut machine's settings to the property UI. GetUI builds bound controls in two
 * expanders, choosing them by whether the machine is MCAM, punch or laser, and GetTips builds a
 * short summary. The machine stores the nesting algorithm and start corner as numbers, which are
 * shown here as enums with choice lists built once and cached. Program number ranges round-trip as
 * text through ParseRange, and punch clamps pass through an adapter whose converter follows
 * ClampIsIndex.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dradetor;

class CutMachineGlob(CutMachine obj) : NCMachineGlob(obj)
{
	public enum ENestingAlgo
	{
		Default,
		One,
		Two,
		Three,
		Flux,
	}
	public enum ENestStartCorner
	{
		Default,
		TopLeft,
		TopRight,
		BottomLeft,
		BottomRight,
	}
	CutMachine mMac = obj;

	public ENestStartCorner NestStartCorner
	{
		get => (ENestStartCorner)mMac.NestStartCorner; 
		set => mMac.NestStartCorner = (short)value;
	}

	List<GChoiceItem>? mNestStartCorners;
	/// <summary>
	/// Built on first read and reused after that; it holds one item per enum member, carrying the
	/// value itself and its translated name.
	/// </summary>
	public List<GChoiceItem> NestStartCorners
		=> mNestStartCorners ??= [.. Enum.GetValues<ENestStartCorner>().Select(corner => new GChoiceItem(XLator.XL(corner), corner, true, XLator.XL(corner)))];
	public ENestingAlgo NestAlgorithm
	{
		get => (ENestingAlgo)mMac.NestAlgorithm;
		set => mMac.NestAlgorithm = (int)value;
	}

	List<GChoiceItem>? mNestAlgos = null;
	public List<GChoiceItem> NestAlgorithms
		=> mNestAlgos ??= [.. Enum.GetValues<ENestingAlgo>().Select(algo => new GChoiceItem(XLator.XL(algo), algo, true, XLator.XL(algo)))];

	public string MainProgramNumber
	{
		get => mMac.Settings.Cut.ProgramNumberRange.ToString();
		set
		{
			// An unchanged string returns early, so the stored range is replaced only when the
			// text actually differs.
			if (MainProgramNumber == value)
				return;
			mMac.Settings.Cut.ProgramNumberRange = ParseRange(value);
		}
	}
	public string SubProgramNumber
	{
		get => mMac.Settings.Cut.SubProgramRange.ToString();
		set
		{
			if (SubProgramNumber == value)
				return;
			mMac.Settings.Cut.SubProgramRange = ParseRange(value);
		}
	}

	#region Model
	// Mapping a machine property to our component
	class ClampSetting(CutMachine mac)
	{
		/// <summary>
		/// Flipping this flag switches the converter that Clamps uses, so the same float array is
		/// then shown and parsed differently.
		/// </summary>
		public bool ClampIsIndex
		{
			get => mMac.ClampIsIndex;
			set
			{
				if (value == mMac.ClampIsIndex)
					return;
				mMac.ClampIsIndex = value;
				Glob.Refresh();
			}
		}
		public object? Clamps
		{
			// A converted value that is not a float[] is stored as null.
			get => mConv.Convert(mMac.Clamps, null, null);
			set => mMac.Clamps = mConv.ConvertBack(value, null, null) as float[];
		}
		UIConverter mConv => ClampIsIndex ? FloatArrayConverter.It : ClampConverter.It;

		CutMachine mMac = mac;
	}
	#endregion

	/// <summary>
	/// Adds nothing unless the object is a CutMachine. Enum, program number and clamp fields bind
	/// to this object or to the adapter so their conversions run; the other fields bind to the
	/// machine directly.
	/// </summary>
	public override void GetUI(List<GElement> list)
	{
		if (Obj is not CutMachine mac)
			return;

		// The global cut setting, not the machine, decides whether the single-part NC checkbox
		// appears.
		var set = PX.Settings.Cut;

		using (list.Expander(EGTag.AutoToolSettings))
		{
			list.AddTextBox(EGTag.MaxLength, Obj, nameof(mac.MaxLength), 10, 10000, 1);
			list.AddTextBox(EGTag.MaxWidth, Obj, nameof(mac.MaxWidth), 10, 10000, 1);
			list.AddTextBox(EGTag.MaxThickness, Obj, nameof(mac.MaxThk), .001, 75, 0.001);
			// MCAM machines get CAM choices, plus a turret for punches; other machines get buttons
			// that open configuration editors.
			if (mac.IsMCAM)
			{
				list.AddTextBox(EGTag.MinWirejoints, Obj, nameof(mac.MinWirejoints), 0, 100, 1);

				list.Add(new GChoices(EGTag.CAMSetting, Obj, "CAMProp", "CAMProps") { WideCombo = true });
				if (mac.IsPunch())
					list.Add(new GChoices(EGTag.Turret, Obj, nameof(mac.Turret), "Turrets") { WideCombo = true });
				list.AddCheckBox(EGTag.RunCutFinisher, Obj, nameof(mac.RunCutFinisher));
			}
			else
			{
				list.AddButton(EGTag.ConfigureMachine, EditConfiguration);
				list.AddButton(EGTag.MachineDefaults, EditMachineDefaults);
				if (mac.IsLaser())
					list.AddButton(EGTag.EditLTT, RunLTTEditor);
			}
			if (set.SaveCutTooling)
			{
				list.AddCheckBox(EGTag.SaveSinglePartNC, Obj, nameof(mac.SaveSinglePartNC));
			}
			if (mac.IsLaser())
			{
				list.AddButton(EGTag.EditPageMap, () => MtlMappingDlg.Run((Machine[])[mac]));
			}
		}
		if (Lic.Jobs)
		{
			using (list.Expander(EGTag.AutoNestSettings))
			{
				if (mac.IsMCAM)
				{
					list.Add(new GChoices(EGTag.NestAlgorithm, this, nameof(NestAlgorithm), nameof(NestAlgorithms)));

					list.Add(new GChoices(EGTag.NestStartCorner, this, nameof(NestStartCorner), nameof(NestStartCorners)));

					list.AddTextBox(EGTag.NestRotAngle, Obj, nameof(mac.RotationAngle), 0, 360, 5);
					
					list.AddTextBox(EGTag.SheetMargin, Obj, nameof(mac.SheetMargin));
					
					if (mac.IsPunch())
					{
						var clamp = new ClampSetting(mac);
						list.AddTextBox(EGTag.Clamps, clamp, nameof(ClampSetting.Clamps));
						list.AddCheckBox(EGTag.ClampIsIndex, clamp, nameof(ClampSetting.ClampIsIndex));
					}
				}
				else
				{
					list.AddCheckBox(EGTag.TrackSubProgramNo, Obj, nameof(mac.TrackSubProgramNo));
					list.AddTextBox(EGTag.MainProgramNo, this, nameof(MainProgramNumber));
					list.AddTextBox(EGTag.SubProgramNo, this, nameof(SubProgramNumber));
				}
			}
		}
	}

	public override void GetTips(List<GElement> set)
	{
		if (Obj is not CutMachine mac)
			return;

		set.AddInfo(EGTag.MaxLength, mac.MaxLength.ToSWithUnit());
		set.AddInfo(EGTag.MaxWidth, mac.MaxWidth.ToSWithUnit());
		set.AddInfo(EGTag.MaxThickness, mac.MaxThk.ToSWithUnit());
		if (mac.NestAlgorithm > 0)
			set.AddInfo(EGTag.NestAlgorithm, mac.NestAlgorithm);
		// Only non-zero values are listed. The stored short is matched against the enum, and with
		// no match FirstOrDefault yields Default, so a stored 9 shows the Default text.
		if (mac.NestStartCorner > 0)
			set.AddInfo(EGTag.NestStartCorner, XLator.XL(Enum.GetValues<ENestStartCorner>().Where(x => (short)x == mac.NestStartCorner).FirstOrDefault()));
		set.AddInfo(EGTag.MachineID, mac.ID);
	}
}
