/*
 * Builds a fold stage's display text, a flag setter, its sheaf-site identity and a cached hem data
 * record. The hem data is computed on first read of HemData from the folded bound, this fold's and
 * the next fold's pose sheets, and the hem and tool settings, then stored in _hemData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Flux.Internal;
using static Flux.Outline;

namespace Flux
{
public sealed partial class FoldOp : FSimStage, ISheafSite
{
	public override string ToString()
	{
		var Str = $"Fold #{SeqNo}";
		if (_flexes != null && _flexes.Length > 1) Str += $" ({_flexes.Length} spans)";
		return Str;
	}

	/// <summary>
	/// Returns true and marks the tech's code dirty only when the mask actually changes mFlags;
	/// setting an already-set bit returns false.
	/// </summary>
	bool Set(EFlags mask, bool value)
	{
		var NxValue = mFlags;
		if (value) mFlags |= mask; else mFlags &= ~mask;
		if (NxValue != mFlags)
		{
			mTech.CodeDirty = true;
			return true;
		}
		return false;
	}

	#region ISheafSite Members

	string ISheafSite.SHName => "Fold #{0}".L(SeqNo + 1);
	ISheafSite ISheafSite.SHParent => Tech;
	Dictionary<SH, object> ISheafSite.SHDict { get => mSHDict; set => mSHDict = value; }

	#endregion

	internal FHemData HemData
	{
		get
		{
			double GetMaxZ(PoseSheet sheet, double yLimit)
			 => sheet.GetOuterPoints(true).Where(l => l.Y > yLimit).Max(m => m.Z);
			if (_hemData == null)
			{
				var KnockoutR = 0d;
				var B = this.FoldedBound;
				// A bound with YMin of -3 gives FClampY1 = 8 and FYMin = -7.
				double FClampY1 = 5f - Math.Min(B.YMin, 0f);
				var FYMin = 1d - FClampY1;
				if (Section.PrevSide != null)
				{
					KnockoutR = GetMaxZ(OnePoseSheet, FYMin);
					if (!IsSectionEnd) KnockoutR = Math.Max(KnockoutR, GetMaxZ(NextOp.ZeroPoseSheet, 1d));
				}
				if (!IsDownFold && TwoStepUsingXFeed) KnockoutR = 0d; 

				var ThisSh = OnePoseSheet;
				PoseSheet.Entry FEnt;
				var HemGap = 2d * Thickness + this.HemGap;
				// For non-hem folds the gap becomes the Z extent of the moving entries' bounds,
				// unioned with a 0..Thickness box.
				if (!IsHem)
				{
					var Bound3 = new Bound3(0, 0, 0, 0, 0, Thickness);
					for (var i = 0; i < mTech.Ents.Length; i++) if (IsMoving(i))
					{
						FEnt = ThisSh.Entries[i];
						Bound3.Union(FEnt.Bound);
					}
					HemGap = Bound3.ZSpan.Length;
				}

				var HemWidth = 50d;
				if (HemAtToe) HemWidth = 0;
				if (UsesENWTool) HemWidth = (this.Tech.ENWTool.YFootprint - 10f).Clamp(10f,50f);
				// A single-point heel hem path sets the width to that point's negated X.
				if (mHeelHemPath is [var HemP]) HemWidth = -HemP.X;
				if (IsHeelHem) HemGap = FlatteningHeight;
				// A knockout radius below 10 becomes 0; otherwise 5 is added as clearance.
				_hemData = new FHemData(FClampY1,
						(IsDownFold ? -B.ZMin : B.ZMax) + 10f,
						IsDownFold ? -B.ZMin + 5f : 0f,
						HemWidth,
						KnockoutR >= 10 ? KnockoutR + 5 : 0,
						HemGap);
			}
			return _hemData;
		}
	}
}
}
