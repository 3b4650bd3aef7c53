/*
 * Converts a bend program held in an INI file, plus a local XML archive of 3D flange and bend
 * data, into a signed XML bend-code file. Main fixes the culture and builds the converter. The
 * constructor reads the header values and the per-machine template. Convert then builds the
 * document skeleton, adds a Workpiece element and a BendSequence element, saves to a local temp
 * file, runs an external signing tool to write the output, and records collected errors back into
 * the input INI. The current section of mZALSAZO is shared state that many readers depend on, and
 * mSyrerelBends is filled while the workpiece is built and read later by AddBend, so the call
 * order in Convert matters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Local;

namespace Flux.Bendcode
{
	class Converter
	{
		/// <summary>
		/// Creation and modification dates share one timestamp. The element is appended to mData,
		/// so MakeXDocument must run first.
		/// </summary>
		void AddWorkpiece()
		{
			var szDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			var xnWorkpiece = new XElement("Workpiece");
			xnWorkpiece.AddT("Version", "1.1").AddT("WorkpieceName", mWorkPieceName);
			xnWorkpiece.AddT("WorkpieceDescription", string.Empty).AddT("Note", string.Empty);
			xnWorkpiece.AddMM("WorkpieceThickness", mThickness);
			xnWorkpiece.AddNo("StockCount", 0).AddEnum("WorkpieceDimensions", "Outside");
			xnWorkpiece.AddEnum("DrawingType", "3D");
			xnWorkpiece.AddAttr("CreationDate", "DateTime", szDateTime);
			xnWorkpiece.AddAttr("ModificationDate", "DateTime", szDateTime);
			xnWorkpiece.AddEnum("RadiusProgrammingStyle", "UseProgrammed");
			xnWorkpiece.AddEnum("BendAllowanceProgrammingStyle", "UseProgrammed");
			AddWorkpieceMaterial(xnWorkpiece);
			AddWorkpieceMap(xnWorkpiece);
			mData.Add(xnWorkpiece);
		}

		void AddWorkpieceMaterial(XElement workpiece)
		{
			// The material name is read from the Header section, which the constructor leaves
			// current and which is unchanged up to this point.
			var szMaterial = mZALSAZO.GetS("Material");
			var iMaterial = mDLDIni.SetSection("Material").GetN(szMaterial);
			// A zero result is treated as a missing mapping. Material 1 is used and an error is
			// recorded, so a file is still produced.
			if (iMaterial == 0) {
				iMaterial = 1;
				Error("No entry found for material {0} in zalsazo-dld.ini", szMaterial);
			}
			var xnMaterial = new XElement("WorkpieceMaterial");
			workpiece.Add(xnMaterial);
			xnMaterial.AddT("MaterialNumber", iMaterial).AddT("MaterialName", szMaterial);
		}

		/// <summary>
		/// Works in two passes over the archive. The first pass merges flanges of grouped bends.
		/// The second emits one StaticComponent per remaining flange and one deformable component
		/// per bend or bend group.
		/// </summary>
		void AddWorkpieceMap(XElement workpiece)
		{
			var xnRoot = new XElement("WorkpieceMap");
			workpiece.Add(xnRoot);
			xnRoot.AddT("MainPlaneName", "MainPlane");
			var szArchive3DFile = Lib.GetLocalFile("temp3D.dld");
			if (!File.Exists(szArchive3DFile)) {
				Error("3D data file missing (incomplete NC code)");
				return;
			}
			var fsArchive3D = File.OpenRead(szArchive3DFile);
			var xdArchive3D = XElement.Load(new StreamReader(fsArchive3D));
			var flanges = xdArchive3D.Descendants("Flange").ToList();
			mSyrerelBends = xdArchive3D.Descendants("Bend").ToList();
			// Bends are sorted by the numeric value of Sequence rather than as strings, so "10"
			// sorts after "2" and output follows bend order.
			mSyrerelBends = mSyrerelBends.OrderBy(x => System.Convert.ToInt32(x.Attribute("Sequence").Value)).ToList();
			var visited = new List<XElement>();
			foreach (var bend in mSyrerelBends) {
				// Bends sharing a Sequence form one group. Once the group has been handled, its
				// members are skipped here.
				if (visited.Contains(bend))
					continue;
				var szGroup = bend.Attribute("IsGroup").Value;
				if (szGroup != "yes")
					continue;
				var grouped = mSyrerelBends.Where(x => x.Attribute("Sequence").Value == bend.Attribute("Sequence").Value).ToList();
				var sComp = grouped.First().Element("LeftStaticComponent").Attribute("Name").Value;
				var sComp2 = grouped.First().Element("RightStaticComponent").Attribute("Name").Value;
				var bOk1 = grouped.All(g => g.Element("LeftStaticComponent").Attribute("Name").Value == sComp);
				var bOk2 = grouped.All(g => g.Element("RightStaticComponent").Attribute("Name").Value == sComp2);
				// A group is kept if at least one side has the same flange for every member.
				// Otherwise IsGroup is set to "no", and the second pass emits each member as its
				// own bend.
				var bOk = bOk1 || bOk2;
				if (!bOk) {
					grouped.ForEach(y => y.SetAttributeValue("IsGroup", "no"));
					continue;
				}
				visited.AddRange(grouped);
				// For each side, every member flange whose name differs from the first member's is
				// folded into the first member's flange. For example, with left flanges F1 and F2:
				// F2's Hull is added under F1, F2 is dropped from the list, and every bend naming
				// F2 is renamed to F1.
				for (int t = 0; t < 2; t++)
				{
					var compName = (t == 0 ? "LeftStaticComponent" : "RightStaticComponent");
					var szCompName = grouped.First().Element(compName).Attribute("Name").Value;
					var flange = flanges.Where(x => x.Attribute("Name").Value == szCompName).First();
					grouped.ForEach(x => {
						var flangeName = x.Element(compName).Attribute("Name").Value;
						if (flangeName != szCompName) {
							var flange2 = flanges.Where(y => y.Attribute("Name").Value == flangeName).First();
							flange.Add(flange2.Element("Hull"));
							flanges.Remove(flange2);
							// Renaming on all bends keeps the second pass and AddBend pointing at
							// the surviving flange name.
							mSyrerelBends.Where(b => b.Element("LeftStaticComponent").Attribute("Name").Value == flangeName).ForEach(y => y.Element("LeftStaticComponent").SetAttributeValue("Name", szCompName));
							mSyrerelBends.Where(b => b.Element("RightStaticComponent").Attribute("Name").Value == flangeName).ForEach(y => y.Element("RightStaticComponent").SetAttributeValue("Name", szCompName));
						}
					});
				}
			}
			// Each hull, including hulls merged in above, becomes one StaticComponentPart. The
			// outline value is the count of valid lines followed by each line value, for example
			// "4 v1 v2 v3 v4 ".
			foreach (var flange in flanges.ToList()) {
				var xnSC = new XElement("StaticComponent");
				xnRoot.Add(xnSC);
				xnSC.AddT("WorkpieceComponentName", flange.Attribute("Name").Value);
				flange.Descendants("Hull").ForEach(hull => {
					var xnSCP = new XElement("StaticComponentPart");
					xnSC.Add(xnSCP);
					var szAttrValue = string.Empty;
					// When there is no Holes element, the holes value stays "0". Otherwise it is
					// the Count attribute followed by "Outline n values..." for each hole.
					var szOutlines = "0";
					var lines = hull.Elements("Line").Where(x => IsValidLine(x)).ToList();
					szAttrValue += lines.Count + " ";
					lines.ForEach(x => szAttrValue += x.Attribute("value").Value + " ");
					xnSCP.AddAttr("StaticComponentHull", "Outline", szAttrValue);
					var holes = hull.Element("Holes");
					if (holes != null) {
						szOutlines = holes.Attribute("Count").Value + " ";
						var xelinesHoles = holes.Descendants("Hole").ToList();
						xelinesHoles.ForEach(x => {
							szOutlines += "Outline ";
							var linesH = x.Descendants("Line").Where(y => IsValidLine(y)).ToList();
							szOutlines += linesH.Count + " ";
							linesH.ForEach(y => szOutlines += y.Attribute("value").Value + " ");
						});
					}
					xnSCP.AddAttr("StaticComponentHoles", "Outlines", szOutlines);
				});
			}
			visited.Clear();
			// Name, angle, radius and deformation come from the first bend seen for a group. The
			// line, hull and side-reference values list every member.
			foreach (var bend in mSyrerelBends) {
				if (visited.Contains(bend))
					continue;
				var isHem = bend.Attribute("Type").Value == "Hem";
				var szPreSuffix = (isHem ? "Hem" : "V");
				var szGroup = bend.Attribute("IsGroup").Value;
				var grouped = new List<XElement>();
				if (szGroup == "yes") {
					grouped = mSyrerelBends.Where(x => x.Attribute("Sequence").Value == bend.Attribute("Sequence").Value).ToList();
					visited.AddRange(grouped);
				} else
					visited.Add(bend);
				var xnBend = new XElement(szPreSuffix + "DeformableComponent");
				xnRoot.Add(xnBend);
				xnBend.AddT("WorkpieceComponentName", bend.Attribute("Name").Value);
				// A single bend gives "1 Line v". A group of two gives "2 Line v1 Line v2".
				var szAttrValue = "1 Line " + bend.Element("Line").Attribute("value").Value;
				if (szGroup == "yes") {
					szAttrValue = (grouped.Count()).ToString();
					grouped.ForEach(x => szAttrValue += " Line " + x.Element("Line").Attribute("value").Value);
				}
				xnBend.AddAttr(szPreSuffix + "DeformableComponentBendLine", "Lines", szAttrValue);
				xnBend.AddDeg(isHem ? "PreBendAngle" : "VDeformableComponentAngle", bend.Attribute("Angle").Value);
				xnBend.AddMM("PreferredInnerRadius", bend.Attribute("Radius").Value);
				xnBend.AddMM("ActualInnerRadius", bend.Attribute("Radius").Value);
				if (isHem)
					xnBend.AddMM("HemOpening", bend.Attribute("HemOpening").Value);
				// Each bend's hull is written as an outline of four lines taken from its Lines
				// attribute.
				var szHulls = "1 Outline 4 " + bend.Element("Lines").Attribute("value").Value;
				if (szGroup == "yes") {
					szHulls = (grouped.Count()).ToString();
					grouped.ForEach(x => szHulls += " Outline 4 " + x.Element("Lines").Attribute("value").Value);
				}
				xnBend.AddAttr(szPreSuffix + "DeformableComponentHulls", "Outlines", szHulls);
				for (int t = 0; t < 2; t++)
				{
					var compName = (t == 0 ? "LeftStaticComponent" : "RightStaticComponent");
					var xnComp = new XElement(compName);
					xnBend.Add(xnComp);
					var comp = bend.Element(compName);
					xnComp.AddT("StaticComponentName", comp.Attribute("Name").Value);
					// A single bend gets one SideReference per side. A group gets one per member,
					// in group order.
					if (szGroup != "yes")
						xnComp.AddAttr("SideReference", "Line", comp.Attribute("RefLine").Value);
					else {
						grouped.ForEach(x => {
							comp = x.Element(compName);
							xnComp.AddAttr("SideReference", "Line", comp.Attribute("RefLine").Value);
						});
					}
				}
				// Hem bends get two deformation records. The first is a V record with the archive
				// angles. The second is a Hem record named with "Def01" in place of "Def00",
				// running from the V record's AngleAfter down to 0. AddBend refers to that Def01
				// name for flattening steps.
				var iTimes = isHem ? 2 : 1;
				for (int t = 0; t < iTimes; t++)
				{
					var prefix = (t == 0 ? "V" : "Hem");
					var xnDef = new XElement(prefix + "BendDeformation");
					xnBend.Add(xnDef);
					var xnBendDef = bend.Element("BendDeformation");
					var sAngleAfterV = xnBendDef.Attribute("AngleAfter").Value;
					var sAngleBeforeV = xnBendDef.Attribute("AngleBefore").Value;
					var sDeformationName = xnBendDef.Attribute("Name").Value;
					if (t != 0)
						sDeformationName = sDeformationName.Replace("Def00", "Def01");
					xnDef.AddT("DeformationName", sDeformationName);
					xnDef.AddDeg("AngleAfter", (t == 0 ? sAngleAfterV : "0"));
					xnDef.AddDeg("AngleBefore", (t == 0 ? sAngleBeforeV : sAngleAfterV));
					xnDef.AddMM("BendAllowance", xnBendDef.Attribute("BendAllowance").Value);
				}
			}
			fsArchive3D.Close();
		}

		/// <summary>
		/// Builds one ToolTree entry and returns it, so AddToolGroup can nest tools under a holder.
		/// Kind 0 maps to Punch, 2 to Die, and any other value to Adapter. With both ear flags set,
		/// the heel type is "Both".
		/// </summary>
		XElement AddToolNode(XElement parent, Mount m, string reference) 
		{
			var xtn = new XElement("ToolTree");
			parent.Add(xtn);
			xtn.AddMM("ToolPosition", m.Position);
			xtn.AddEnum("ToolSwapped", m.Flipped ? "Enabled" : "Disabled");
			var xhrn = new XElement("ToolHolderReference");
			xtn.Add(xhrn);
			xhrn.AddT("ToolHolderName", reference);
			var xtrn = new XElement("ToolReference");
			xtn.Add(xtrn);
			// The tool name is translated through the Tools section. If no entry exists, the raw
			// name is used and an error is recorded.
			string szToolMC = mDLDIni.SetSection("Tools").GetS(m.Tool);
			if (string.IsNullOrWhiteSpace(szToolMC)) {
				szToolMC = m.Tool;
				Error("No entry found for tool {0} in zalsazo-dld.ini", m.Tool);
			}
			string szKind = "Adapter";
			if (m.Kind == 0) szKind = "Punch";
			if (m.Kind == 2) szKind = "Die";
			xtrn.AddT("ToolName", szToolMC).AddEnum("ToolType", szKind).AddMM("ToolWidth", m.Length);
			string ear = "None";
			if (m.LeftEar) ear = "Left";
			if (m.RightEar) ear = "Right";
			if (m.LeftEar && m.RightEar) ear = "Both";
			var heel = new XElement("ToolHeelType");
			heel.SetAttributeValue("unit", "Enumeration");
			heel.SetAttributeValue("value", ear);
			xtrn.Add(heel);
			return xtn;
		}

		/// <summary>
		/// Only the first holder becomes a node. Every tool is parented to it with reference "0",
		/// or to the ToolGroup with "default" when there is no holder.
		/// </summary>
		void AddToolGroup(XElement parent, List<Mount> holders, List<Mount> tools, bool upper)
		{
			var xtg = new XElement("ToolGroup");
			parent.Add(xtg);
			var xfr = new XElement("ToolConnectionRailReference");
			xtg.Add(xfr);
			xfr.AddT("ToolConnectionRailName", upper ? "upper" : "lower");
			var prev = xtg; // Parent on first iteration
			if (holders.Count > 0) // First holder parented to ToolGroup
				prev = AddToolNode(xtg, holders[0], "default"); // Then we have 0:0,0:1,0:2 (holder:tool)
			foreach (var mount in tools)
				AddToolNode(prev, mount, holders.Count > 0 ? "0" : "default");
		}

		/// <summary>
		/// Reads sections Setup{n}, Mount{n}.{m} and Piece{n}.{m}.{p}. Because this moves the
		/// current section, the caller's section is saved first.
		/// </summary>
		void AddBendSetup(XElement parent, int nSetup)
		{
			var mounts = new List<Mount>();
			var section = mZALSAZO.Section;
			var nMounts = mZALSAZO.SetSection("Setup" + nSetup).GetN("Mounts");
			for (int m = 0; m < nMounts; m++)
			{
				mZALSAZO.Section = string.Format("Mount{0}.{1}", nSetup, m);
				var mount = default(Mount);
				mount.Tool = mZALSAZO.GetS("Tool");
				mount.Length = mZALSAZO.GetF("Length");
				string szMountY = mZALSAZO.GetS("MountPt").Split(',')[0];
				// The first MountPt value is taken as the tool centre. The result is the left
				// edge: MountPt 100, NCXCenter 1500 and Length 200 give 1500 + 100 - 100 = 1500.
				mount.Position = Lib.ToDouble(szMountY) + mNCXCenter - mount.Length / 2;
				mount.Flipped = mZALSAZO.GetN("Flipped") > 0;
				mount.Kind = mZALSAZO.GetN("Kind");
				if (mount.Kind == 2) {
					double[] hold = mZALSAZO.GetDs("MountPt", 3);
					// The die height is Height plus the third MountPt coordinate. AddGaugeData
					// uses it for relative Z positions, and when there are several dies the last
					// one read wins.
					mfDieHeight = mZALSAZO.GetF("Height") + hold[2];
				}
				int pieces = mZALSAZO.GetN("Pieces");
				for (int p = 0; p < pieces; p++)
				{
					mZALSAZO.Section = string.Format("Piece{0}.{1}.{2}", nSetup, m, p);
					// Any piece with Variety 1 sets the left ear and any piece with Variety 2 sets
					// the right ear, so a mount can end up with both.
					var iEar = mZALSAZO.GetN("Variety");
					switch (iEar) {
					case 1:
						mount.LeftEar = true;
						break;
					case 2:
						mount.RightEar = true;
						break;
					}
				}
				mounts.Add(mount);
			}
			var toolconf = new XElement("ToolConfiguration");
			parent.Add(toolconf);
			// The lower rail gets holders of Kind 3 and dies of Kind 2. The upper rail gets
			// holders of Kind 1 and punches of Kind 0.
			AddToolGroup(toolconf, mounts.Where(a => a.Kind == 3).ToList(), mounts.Where(a => a.Kind == 2).ToList(), false);
			AddToolGroup(toolconf, mounts.Where(a => a.Kind == 1).ToList(), mounts.Where(a => a.Kind == 0).ToList(), true);
			// The caller's section is restored because callers keep reading from mZALSAZO after this.
			mZALSAZO.Section = section;
		}

		/// <summary>
		/// Values are read from the Bend{n} section that AddBend made current.
		/// </summary>
		void AddYAxisData(XElement bendinfo)
		{
			var yaxis = new XElement("YAxis");
			bendinfo.Add(yaxis);
			yaxis.AddT("AxisName", "Y");
			yaxis.AddMM("LinearAxisPosition", 0);
			yaxis.AddMM("AxisRetract", 0).AddAttr("AxisSpeed", "MilliMeterPerSecond", 0);
			yaxis.AddMM("DecompressionDistance", mZALSAZO.GetF("DecompressionPoint"));
			yaxis.AddAttr("DecompressionSpeed", "MilliMeterPerSecond", mZALSAZO.GetF("DecompressionSpeed"));
			yaxis.AddMM("Mute", mZALSAZO.GetF("MutePoint"));
			yaxis.AddMM("MutePosition", mZALSAZO.GetF("MutePoint") + 120); // 120 is standard
			yaxis.AddMM("YOpening", mZALSAZO.GetF("OpeningPosition")).AddMM("Parallelism", 0);
			yaxis.AddAttr("PressingSpeed", "MilliMeterPerSecond", mZALSAZO.GetF("PressSpeed"));
			yaxis.AddAttr("ApproachSpeed", "MilliMeterPerSecond", mZALSAZO.GetF("ClosingSpeed"));
			yaxis.AddDeg("YAxisCorrectionLeft", 0).AddDeg("YAxisCorrectionRight", 0);
		}

		/// <summary>
		/// Filled once, maps the logical gauge axes X1..Z2 to the machine's own axis names. An
		/// empty name means the axis is not written.
		/// </summary>
		Dictionary<string, string> mGaugeMap;

		void AddGaugeAxis(XElement gauge, string name, double value, double retract = 0, double relative = double.NaN)
		{
			name = mGaugeMap[name];
			if (string.IsNullOrWhiteSpace(name))
				return;
			// The element name comes from the first letter of the mapped name, for example "X1"
			// gives "XAxis". A NaN relative value leaves out RelativeAxisPosition.
			var axis = new XElement(name.Substring(0, 1) + "Axis");
			gauge.Add(axis);
			axis.AddT("AxisName", name);
			if (name.StartsWith("X")) {
				var pos = new XElement("Positioning");
				pos.SetAttributeValue("unit", "Enumeration");
				pos.SetAttributeValue("value", "Absolute");
				axis.Add(pos);
			}
			axis.AddMM("LinearAxisPosition", value);
			if (!double.IsNaN(relative))
				axis.AddMM("RelativeAxisPosition", relative);
			axis.AddMM("AxisCorrection", 0).AddMM("AxisRetract", retract);
			axis.AddAttr("AxisSpeed", "MilliMeterPerSecond", "100");
		}

		void AddGaugeData(XElement bendinfo)
		{
			var gauge = new XElement("GaugeSystemState");
			bendinfo.Add(gauge);
			gauge.AddAttr("DelayTime", "Seconds", mZALSAZO.GetF("BGStepChangeWait"));
			gauge.AddEnum("GaugeCode", "UpperDeadPoint");
			gauge.AddEnum("WaitForRetract", "Yes");
			if (mGaugeMap == null) {
				mDLDIni.SetSection("Machine " + midMC);
				mGaugeMap = new Dictionary<string, string>();
				foreach (var name in new[] { "X1", "X2", "Y1", "Y2", "Z1", "Z2" })
					mGaugeMap[name] = mDLDIni.GetS(name);
			}
			// Each triple holds X, Y and Z for one gauge. X is shifted by NCXCenter like the tool
			// positions. Z also gets a position relative to the die height: Z 120 with die height
			// 100 gives 20.
			var g0 = mZALSAZO.GetDs("G0Pos", 3);
			var g1 = mZALSAZO.GetDs("G1Pos", 3);
			AddGaugeAxis(gauge, "X1", g0[0] + mNCXCenter);
			AddGaugeAxis(gauge, "X2", g1[0] + mNCXCenter);
			AddGaugeAxis(gauge, "Y1", g0[1], mZALSAZO.GetF("G0Pullback"));
			AddGaugeAxis(gauge, "Y2", g1[1], mZALSAZO.GetF("G1Pullback"));
			AddGaugeAxis(gauge, "Z1", g0[2], 0, g0[2] - mfDieHeight);
			AddGaugeAxis(gauge, "Z2", g1[2], 0, g1[2] - mfDieHeight);
		}

		/// <summary>
		/// A step whose interior angle is under 0.1 degrees is a flattening step. It uses the
		/// archive bend one Sequence earlier, which is the hem's, and that bend's Def01
		/// deformation. For example, INI bend 3 with IntAngle 0 maps to archive Sequence 2.
		/// </summary>
		void AddBend(XElement parent, int n)
		{
			mZALSAZO.Section = "Bend" + n;
			var isFlattening = mZALSAZO.GetF("IntAngle") < 0.1;
			XElement bend = null;
			try {
				bend = mSyrerelBends.Where(x => x.Attribute("Sequence").Value == (isFlattening ? n-1 : n).ToString()).First();
			} catch (Exception) {
				// Hem bend maybe skipped due to small interior angle, stop looking!
			}
			if (bend == null) {
				return;
			}
			var xnBendStep = new XElement("BendStep");
			parent.Add(xnBendStep);
			xnBendStep.AddNo("RepeatCount", 1);
			xnBendStep.AddMM("BendHemOpening", 0);
			xnBendStep.AddEnum("CorrespondWithDrawing", "Yes");
			xnBendStep.AddEnum("ConfirmationBendAccuracyLevel", "Medium");
			var bendDef = bend.Element("BendDeformation").Attribute("Name").Value;
			if (isFlattening) {
				bendDef = bend.Element("BendDeformation").Attribute("Name").Value.Replace("Def00", "Def01");
			}
			xnBendStep.AddT("Deformation", bendDef);
			var wpPos = new XElement("WorkpiecePosition");
			xnBendStep.Add(wpPos);
			wpPos.AddT("StaticComponentName", bend.Element("LeftStaticComponent").Attribute("Name").Value);
			// This uses the same centering as mount positions: BendPosition + NCXCenter -
			// BendLength/2.
			wpPos.AddMM("ZPosition", mZALSAZO.GetF("BendPosition") + mNCXCenter - mZALSAZO.GetF("BendLength") / 2);
			// With more than one setup, each step carries its own tooling. With exactly one,
			// AddBendSequence writes it once. AddBendSetup restores the Bend{n} section, so the
			// reads below still apply to this bend.
			if (mcSetups > 1)
				AddBendSetup(xnBendStep, mZALSAZO.GetN("SetupNo"));
			var deformingLength = mZALSAZO.GetF("DeformingLength");
			var dss = new XElement("DeformableSystemState");
			xnBendStep.Add(dss);
			dss.AddDeg("BendAngle", mZALSAZO.GetF("IntAngle"));
			dss.AddMM("BendDepth", 0).AddMM("BenddepthMean", 0);
			dss.AddMM("BenddepthRight", 0).AddMM("BendLength", deformingLength);
			dss.AddEnum("BendMethod", isFlattening ? "Flattening" : "AirBend");
			// Force in kN is length × thickness² × 60 / 1000. For example, length 1000 and
			// thickness 2 give 240.
			dss.AddAttr("DeformingForce", "KiloNewton", deformingLength * mThickness * mThickness * 60 / 1000);
			dss.AddAttr("HoldTime", "Seconds", mZALSAZO.GetF("PressTime"));
			var xax = new XElement("CrowningAxis");
			dss.Add(xax);
			xax.AddT("AxisName", "CROWN").AddMM("AxisCorrection", 0).AddMM("LinearAxisPosition", 0);
			AddYAxisData(dss);
			AddGaugeData(xnBendStep);
		}

		void AddBendSequence()
		{
			// The machine name is looked up by the MachineID read in the constructor. A missing
			// entry falls back to "1" and records an error.
			var md = mDLDIni.SetSection("Machine " + midMC);
			var name = md.GetS("Name");
			if (string.IsNullOrWhiteSpace(name)) {
				name = "1";
				Error("No entry for machine {0} in zalsazo-dld.ini", midMC);
			}
			var xnBendSeq = new XElement("BendSequence");
			xnBendSeq.AddT("Version", "1.1").AddT("MachineName", name);
			xnBendSeq.AddT("WorkpieceName", mWorkPieceName)
			         .AddEnum("BendSequenceType", "Unbend");
			xnBendSeq.AddEnum("BendSequenceOriginator", "Workpiece");
			// This still reads the Header section, so it must come before the AddBend calls that
			// switch sections.
			xnBendSeq.AddMM("BlankLength", mZALSAZO.GetF("DXUnfolded"));
			xnBendSeq.AddT("ConnectedProgram", string.Empty)
			         .AddEnum("ProgrammingStyle", "Angle");
			xnBendSeq.AddEnum("BendStepVisibility", "All");
			xnBendSeq.AddEnum("ViewDimension", "2D");
			// Template subtrees are copied in this order. A missing one is reported and skipped.
			CopyTemplate(xnBendSeq, "BendSequence/GeneralCorrection");
			CopyTemplate(xnBendSeq, "BendSequence/BendSequenceSensorData");
			CopyTemplate(xnBendSeq, "BendSequence/BendingPreferences");
			CopyTemplate(xnBendSeq, "BendSequence/GaugeConfiguration");
			if (mcSetups == 1)
				AddBendSetup(xnBendSeq, 0);
			for (int n = 0; n < mcBends; n++)
				AddBend(xnBendSeq, n);
			mData.Add(xnBendSeq);
		}

		/// <summary>
		/// Runs the local signing tool on the saved temp file and the output path, waits for it to
		/// exit, then deletes the temp file. Convert calls it only after the document has been
		/// saved.
		/// </summary>
		void AddSignature()
		{
			var psi = new System.Diagnostics.ProcessStartInfo(
				Lib.GetLocalFile("signdld.exe"),
				string.Format("\"{0}\" \"{1}\"", Lib.GetLocalFile("temp.dld"), mOutputFile)
			);
			psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
			var process = System.Diagnostics.Process.Start(psi);
			process.WaitForExit();
			var exitCode = process.ExitCode;
			process.Close();
			File.Delete(Lib.GetLocalFile("temp.dld"));
		}

		List<string> mErrors = new List<string>();
		IniFile mZALSAZO;
		int midMC;
		string mOutputFile;
		XDocument mDoc;
		XElement mData;
		IniFile mDLDIni;
		XElement mTemplate;
		double mNCXCenter;
		double mThickness;
		int mcBends;
		int mcSetups;
		double mfDieHeight;
		string mWorkPieceName;
		List<XElement> mSyrerelBends;

		/// <summary>
		/// A value type: AddBendSetup fills a local copy completely before adding it to the list.
		/// </summary>
		struct Mount
		{
			public string Tool;
			public int Kind;
			public double Position;
			public double Length;
			public bool Flipped;
			public bool LeftEar;
			public bool RightEar;
		}

		/// <summary>
		/// The workpiece name is the second dot-separated part of the output file name without its
		/// extension. For example, "job.PART1.dld" gives "PART1", so the name needs at least one
		/// dot before the extension.
		/// </summary>
		Converter(string inifile, string dldfile)
		{
			mZALSAZO = new IniFile(inifile, "Accurpress");
			midMC = mZALSAZO.GetN("MachineID"); 
			mDLDIni = new IniFile(Lib.GetLocalFile(@"etc\zalsazo-dld.ini"));
			mOutputFile = dldfile;
			mWorkPieceName = Path.GetFileNameWithoutExtension(dldfile).Split('.')[1];
			// If the template is absent, mTemplate stays null, and CopyTemplate then adds nothing
			// without reporting further errors.
			var tmpl = Lib.GetLocalFile($"machines\\{midMC}\\template.dld");
			if (!File.Exists(tmpl))
				Error(@"machines\{0}\template.dld file missing (incomplete NC code)", midMC);
			else {
				var doc = XDocument.Load(tmpl);
				mTemplate = doc.Root.Elements().First(); // Strip doc and root
			}
			// This leaves Header as the current section, which AddWorkpieceMaterial and the
			// BlankLength read rely on.
			mZALSAZO.SetSection("Header");
			mNCXCenter = mZALSAZO.GetF("NCXCenter");
			mThickness = mZALSAZO.GetF("Thickness");
			mcBends = mZALSAZO.GetN("Bends");
			mcSetups = mZALSAZO.GetN("Setups");
		}

		void Convert()
		{
			MakeXDocument();
			AddWorkpiece();
			AddBendSequence();
			mDoc.Save(Lib.GetLocalFile("temp.dld"));
			AddSignature();
			ReportErrors();
		}

		/// <summary>
		/// The root is an XSL stylesheet element that declares both namespace prefixes. The data
		/// element under it holds Workpiece and BendSequence, whose children carry no namespace.
		/// </summary>
		void MakeXDocument()
		{
			mDoc = new XDocument();
			var xns = (XNamespace)"http://www.w3.org/1999/XSL/Transform";
			var xnd = (XNamespace)"http://www.syrerel.com/syrerel";
			var xenss = new XElement(xns + "stylesheet");
			xenss.SetAttributeValue("version", "1.0");
			xenss.SetAttributeValue(XNamespace.Xmlns + "xsl", xns);
			xenss.SetAttributeValue(XNamespace.Xmlns + "syrerel", xnd);
			mDoc.Add(xenss);
			mData = new XElement(xnd + "data");
			xenss.Add(mData);
		}

		/// <summary>
		/// The error count and each message are written to an Errors section of the input INI,
		/// keyed from 1. Count is written even when it is 0.
		/// </summary>
		void ReportErrors()
		{
			mZALSAZO.DelayedWrite = true;
			mZALSAZO.SetSection("Errors").Set("Count", mErrors.Count);
			for (int t = 0; t < mErrors.Count; t++)
				mZALSAZO.Set((t + 1).ToString(), mErrors[t]);
			mZALSAZO.Dispose();
		}

		[STAThread]
		static void Main(string[] args)
		{
			// The invariant culture makes numbers parse and format with '.' as the decimal point
			// whatever the system locale.
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
			if (args.Length != 2) {
				Console.WriteLine("ZALSAZO-DLD 2.1 : Converts ZALSAZO files to Syrerel DLD bend code.");
				Console.WriteLine("Usage: zalsazo-dld input.zalsazo output.dld");
				return;
			}
			new Converter(args[0], args[1]).Convert();
		}

		/// <summary>
		/// Identical messages are stored once, so a tool that is missing on every mount is reported
		/// a single time.
		/// </summary>
		void Error(string fmt, params object[] args)
		{
			string text = string.Format(fmt, args);
			if (!mErrors.Contains(text))
				mErrors.Add(text);
		}

		/// <summary>
		/// Walks the slash-separated path from mTemplate, for example
		/// "BendSequence/GeneralCorrection" means
		/// Element("BendSequence").Element("GeneralCorrection"). Adding an element that already has
		/// a parent copies it, so the template stays intact for later calls.
		/// </summary>
		void CopyTemplate(XElement dest, string path)
		{
			string[] steps = path.Split('/');
			XElement src = mTemplate;
			if (src == null)
				return;
			foreach(string s in steps)
			{
                src = src.Element(s);
				if (src == null) {
					Error("Element {0} missing in template.dld", path);
					return;
				}
			}
			dest.Add(src);
		}

		/// <summary>
		/// A value with more than five space-separated tokens counts as an arc or composite and is
		/// kept. Otherwise the first four tokens are x1 y1 x2 y2, and the line is dropped if its
		/// length is not above 1e-6, so "0 0 0 0" is rejected.
		/// </summary>
		bool IsValidLine(XElement line)
		{
			var arr = line.Attribute("value").Value.Split(' ');
			if (arr.Count() > 5) // Composite/Arc
				return true;
			// Lines
			var dx = Lib.ToDouble(arr[0]) - Lib.ToDouble(arr[2]);
			var dy = Lib.ToDouble(arr[1]) - Lib.ToDouble(arr[3]);
			return Math.Sqrt(dx * dx + dy * dy) > 1e-06;
		}
	}
}
