/*
 * Reads a zip archive holding JSON user data and a bending program and copies per-step settings
 * back onto the operations of a bend technology. Update first calls SequenceOK, which checks the
 * stored sequence signature and fills mBendSign with one signature per step number. Each operation
 * then finds its step through its own signature, its angle is checked, and its settings, extra
 * values and backgauge finger values are applied. Any exception becomes Unexpected.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
namespace Flux
{
	public class BeldavexReader
	{
		public BeldavexReader(BendTech tech, ZipArchive beldavex)
			{ mTech=tech; mZip=beldavex; }

		public enum EStatus { OK, OldBeldavex, SeqChanged, PartChanged, Unexpected }
		public EStatus Update()
		{
			try
			{
				// SequenceOK must run first because it fills mBendSign.
				EStatus e = SequenceOK();
				if (e!=EStatus.OK) return e;
				byte[] data = mZip.GetData("BendingProgram/mainbendingprogram.json");
				var inputForBending = JSONReader.ReadString(System.Text.Encoding.UTF8.GetString(data));
				var bendingSteps = inputForBending["BendingProgram"]["BendingSteps"];

				foreach (var op in mTech.Ops)
				{
					// The position of a signature in mBendSign is also the index into the
					// BendingSteps array. A missing signature gives -1 and returns SeqChanged.
					// Operations handled before a non-OK return keep their changes.
					int index = mBendSign.IndexOf(op.SequenceSign);
					if (!index.Between(0, mBendSign.Count-1)) return EStatus.SeqChanged;
					var beJobj = bendingSteps[index];
					e = Apply(op, beJobj, "");
					if (e != EStatus.OK) return e;
					var bfJobj = beJobj["BackgaugeFingerValues"];
					// Finger values use a "G{i}:" prefix, which skips the angle check and stores
					// extra values under keys such as "G0:SpeedX".
					for (int i = 0; i < bfJobj.Count; i++) Apply(op, bfJobj[i], $"G{i}:");
					op.Dirty(EBDirty.Steps | EBDirty.Crashes);
				}
				return EStatus.OK;
			}
			catch { return EStatus.Unexpected; }
		}
		
		EStatus Apply(BendOp op, JSObject jobj, string prefix)
		{
			if (prefix=="") 
			{
				// IntAngle goes through R2D and is compared with BendingAngle by EQ with 1 as
				// tolerance argument; a mismatch means the part changed.
				if (!(op.IntAngle.R2D().EQ(jobj["BendingAngle"].D, 1))) return EStatus.PartChanged;
				if (op.MiscData==null) op.MiscData=new Dictionary<string, object>();
			}

			foreach (string key in jobj.Dict.Keys)
			{
				SH sh;
				if (mFloatSH.TryGetValue(key, out sh)) op.Settings.Set(sh, jobj[key].F);
				else if (mTimeSH.TryGetValue(key, out sh)) op.Settings.Set(sh, jobj[key].S.Split(':')[2].ToFloat());
				else if (mFloatMisc.Contains(key)) op.MiscData[prefix+key] = jobj[key].F;
				else if (mIntMisc.Contains(key)) op.MiscData[prefix+key] = jobj[key].N;
			
				// This switch runs for every key, in addition to the lookups above.
				switch (key)
				{
					case "BackgaugeTraverseMode": op.Settings.BGMovePath = (Sheaf.EBGMovePath)jobj[key].N; break;
					// Only a value of 1 turns on parallel retraction.
					case "BackgaugeRetractionMode": op.Settings.BGParallelRetract = jobj[key].N==1; break;
					case "BendingAngleCorrection": op.Settings.AngleCorrection = jobj[key].F; break;
				}
			}
			return EStatus.OK;
		}
		
		/// <summary>
		/// Step signatures are placed at their step number, with "" padding for gaps, so step 3
		/// seen first gives ["","","",sign]. The first FluxSignatureSeq entry decides between OK
		/// and SeqChanged, and a missing metadata block or entry gives OldBeldavex.
		/// </summary>
		EStatus SequenceOK()
		{
			try
			{
				byte[] data = mZip.GetData("UserData/mainuserdata.json");
				var jin = JSONReader.ReadString(System.Text.Encoding.UTF8.GetString(data));
				var bsmd = jin["BendingStepsMetaData"];
				if (bsmd == null) return EStatus.OldBeldavex;
				var entries = bsmd["Entries"];
				for (int i = 0; i < entries.Count; i++)
				{
					var jobj = entries[i];
					if (jobj["Key"].S=="FluxSignature")
					{
						int step = jobj["BendingStepNumber"].N;
						string sign = jobj["Value"]["Value"].S;
						while (mBendSign.Count<=step) mBendSign.Add("");
						mBendSign[step] = sign;
					}
				}
				var bpmd = jin["BendingProgramMetaData"];
				if (bpmd == null) return EStatus.OldBeldavex;
				entries = bpmd["Entries"];
				for (int i = 0; i < entries.Count; i++)
				{
					var jobj = entries[i];
					if (jobj["Key"].S=="FluxSignatureSeq")
					{
						string sign = jobj["Value"]["Value"].S;
						if (mTech.SequenceSign != sign) return EStatus.SeqChanged;
						return EStatus.OK;
					}
				}
				return EStatus.OldBeldavex;
			}
			catch { return EStatus.Unexpected; }
		}
		
		private ZipArchive mZip;
		private BendTech mTech;
		private List<String> mBendSign = new List<string>();

		/// <summary>
		/// JSON keys map to settings whose names can differ, such as ClampingPointCorrection to
		/// ClampingPointOffset.
		/// </summary>
		private static Dictionary<string, SH> mFloatSH = new Dictionary<string, SH>()
		{
			{"PressMuteSpeed", SH.PressMuteSpeed},
			{"FastUpSpeed", SH.FastUpSpeed},
			{"Mute1", SH.Mute1},
			{"Mute2", SH.Mute2},
			{"FastDownSpeed", SH.FastDownSpeed},
			{"PressSpeed", SH.PressSpeed},
			{"Decompression", SH.Decompression},
			{"DecompressionSpeed", SH.DecompressSpeed},
			{"ClampingPointCorrection", SH.ClampingPointOffset},
			{"AngleQualityLimitWarning", SH.AngleQualityLimitWarning},
			{"AngleQualityLimitError", SH.AngleQualityLimitError}
		};
		
		private static Dictionary<string, SH> mTimeSH = new Dictionary<string, SH>()
		{
			{"ClampingPointStopTime", SH.ClampingPointStopTime},
			{"StopTime", SH.StopTime}
		};
		
		/// <summary>
		/// These keys go into MiscData as floats, under the prefix in use.
		/// </summary>
		private static HashSet<string> mFloatMisc = new HashSet<string>()
		{
			"SideLengthCorrection",
			"SideLengthCorrectionLeft",
			"SideLengthCorrectionRight",
			"LowerToolDisplacementUserCorrection",
			"PressForceCorrection",
			"PenetrationDepthCorrection",
			"SheetThicknessCorrection",
			"InclinedPositionCorrectionY1",
			"InclinedPositionCorrectionV",
			"InclinedPositionCorrectionY2",
			"XAxisUserOffset",
			"RAxisUserOffset",
			"ZAxisUserOffset",
			"FirstStepRetractionX", 
			"FirstStepRetractionR",
			"FirstStepRetractionZ",
			"SecondStepRetractionX",
			"SecondStepRetractionR",
			"SecondStepRetractionZ",
			"ThirdStepRetractionR",
			"ThirdStepRetractionZ",
			"ThirdStepRetractionX",
			"SpeedX",
			"SpeedR",
			"SpeedZ",
			"CrowningCorrection"

		};
		
		/// <summary>
		/// These keys go into MiscData as integers, under the prefix in use.
		/// </summary>
		private static HashSet<string> mIntMisc = new HashSet<string>()
		{
			"InclinedCorrectionCalculationMethod",
			"EnableFirstStrokeRelease",
			"EnableSecondStrokeRelease",
			"EnableThirdStrokeRelease"
		};

	}
}
