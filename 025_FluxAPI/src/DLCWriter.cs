/*
 * Builds a text NC program for a press brake from a part's bend technology, plus an optional
 * part-graphics block. Generate fixes the order: header, sensor block, add-on axis table, one
 * block per bend, then M2. OutAddOnAxis returns axis indices that OutBends needs, so it must run
 * first. All program text goes through Out into the shared mSW buffer, where a trailing "~" keeps
 * the next piece on the same line. GetNCGraphics unfolds the model and fills mPlanes and mOverlaps
 * through Gather, and DumpDrawing reuses those planes.
 */
using System.Text;

namespace Flux.API;

internal class DLCWriter {
	readonly BendTech mTech;
	readonly PartInfo mInfo;
	readonly BendMachine mMC;
	readonly int mProgNo;
	readonly string mPartName;
	readonly string mMatl;
	List<List<Flux.Pline>> mPlanes;
	List<Flux.AltUnfolder.Overlap> mOverlaps;
	readonly StringWriter mSW = new();

	public DLCWriter(Part part) {
		mTech = part.BendTech;
		mInfo = part.Info;
		mMC = mTech.Machine;
		// Test runs always use program 9999; otherwise the part's ProgNo is offset by the
		// technology's NCIndex.
		mProgNo = Sys.Testing ? 9999 : mInfo.ProgNo + mTech.NCIndex;
		mPartName = mInfo.Name.Replace(' ', '_');
		// Spaces become underscores and the name is cut to 20 characters, e.g. "Side Panel"
		// becomes "Side_Panel".
		if (mPartName.Length > 20) mPartName = mPartName[..20];
		mMatl = mTech.Material;
		// The material name is mapped through the machine's MaterialMap, with "100" as the SafeGet
		// default.
		mMatl = mMC.MaterialMap.SafeGet(mMatl, "100");
	}

	public string Generate () {
		OutHeader();
		OutACB();
		// All these gcode references are offset by 1
		int[] gcodes = OutAddOnAxis();
		OutBends(gcodes);
		Out("M2");
		// Hack to enable/disable part graphics
		if (Sys.Testing || Experimental.DLCGraphics)
			OutGraphics();
		return mSW.ToString();
	}

	public Drawing2 DumpDrawing () {
		// mPlanes is filled as a side effect of GetNCGraphics (through Gather); its string result
		// is not needed here.
		if (mPlanes == null)
			GetNCGraphics();
		Flux.DwgBuilder db = new();
		mPlanes.SelectMany(a => a).Select(a => a.Clone()).ForEach(p => {
			// Clones are opened and their last point dropped so the originals in mPlanes stay
			// closed; each polyline is labelled "1" at its start point.
			p.IsClosed = false;
			p.RemoveLast();
			db.Add(p);
			db.AddText(p.P1, "1", 10, Flux.Color32.Blue, Flux.ETextAlign.TopLeft, 0);
		});
		return Drawing2.Wrap(db.Dwg);
	}

	/// <summary>
	/// This method gets the ASCII representation of part outline, ids of modified edges, etc.
	/// </summary>
	string GetNCGraphics () {
		StringBuilder sb = new();
		Flux.AltUnfolder unfolder = new(mTech.Q.Model, 0.01, 0, false);
		unfolder.Process();
		Gather(unfolder);
		List<Flux.BendOp> opsSeen = new();
		int nContours = mPlanes.Count;
		// Each emitted plane records its contour, roll amount and reversal so child planes can
		// rebuild the parent's orientation; a missing entry comes back as the default tuple with
		// seen false.
		List<(int layer, int contour, int transform, bool reversed, bool seen)> planeProcessed = new();
		for (int i = 0; i < nContours; i++) {
			sb.Append($"N{i}");
			// An overlap whose Plane2 is i links plane i to its parent Plane1; a plane with none
			// is a root and gets an all-zero record.
			var ol = mOverlaps.FirstOrDefault(a => a.Plane2 == i);
			bool isReversed = false;
			int edge2 = 0;
			int edgeOffset = 0;

			if (ol == null) {
				sb.AppendLine(" S0 L0 G92 H0. G93 H0. D0 B0 A0 O0. P0 Q0. R0 T0. U0 X0. Z0.");
				planeProcessed.Add((i, 0, 0, false, true));
			} else {
				Flux.BendOp? op = mTech.Q.Ops.FirstOrDefault(a => a.Flexes.Contains(ol.Flex));
				// A plane whose flex has no bend op is skipped entirely, including its contour
				// lines.
				if (op == null)
					continue;
				edgeOffset = ol.Contour2;
				var info = planeProcessed.FirstOrDefault(a => a.layer == ol.Plane1 && a.contour == ol.Contour1);
				// If the parent was not recorded, it is treated as unrolled and not reversed.
				if (!info.seen)
					info = (ol.Plane1, ol.Contour1, 0, false, true);
				Flux.Pline p1Master = mPlanes[ol.Plane1][ol.Contour1];
				Flux.Pline p2Master = mPlanes[ol.Plane2][ol.Contour2];
				Flux.Pline p1 = p1Master.Clone();
				if (info.reversed)
					p1.Reverse();
				p1.Roll(info.transform);
				// The parent edge is looked up in the parent contour as it was emitted (reversed
				// and rolled), so the index matches the C numbering already written.
				int edge1 = GetSegNo(p1, p1Master[ol.Edge1], info.reversed);
				Flux.Segment s1 = p1[edge1];
				// If the parent edge does not start where the child edge starts, the child runs in
				// the opposite direction, and edge2 is taken from a reversed clone.
				isReversed = !s1.A.EQ(p2Master[ol.Edge2].A);
				edge2 = ol.Edge2;
				if (isReversed)
					edge2 = GetSegNo(p2Master.Clone().Reverse(), p2Master[ol.Edge2], true);
				planeProcessed.Add((i, ol.Contour2, edge2, isReversed, true));
				// L is 1-based and counts across all parent contours; e.g. Contour1 = 1 with a
				// 4-segment contour 0 and edge1 = 2 gives L7.
				sb.Append($" S{ol.Plane1} L{edge1 + 1 + GetLeewardEdgeOffset(ol)}");
				// Hems use the prebend angle; the sign flips once each for mountain, not reversed
				// and inner contour. E.g. 90, mountain, not reversed, outer: 90 * -1 * -1 = 90.
				double angle = op.IsHem ? op.Prebend.IntAngle.R2D() : op.IntAngle.R2D();
				angle *= ol.Flex?.IsMountain == true ? -1 : 1;
				angle *= isReversed ? 1 : -1;
				angle *= ol.Contour1 > 0 ? -1 : 1;
				sb.Append($" G92 H{angle:F2}");
				sb.Append($" G93 H{op.Radius:F2}");
				sb.Append($" D{(op.IsHem || op.IsHemPrebend ? 1 : 0)}");
				var op2 = mTech.Ops.FirstOrDefault(a => a.Q == op);
				bool noPrevOp = op2 == null;
				bool isFirst = op.SeqNo < mTech.Ops.First().Q.SeqNo;
				// An op already written, or one with no technology op, gets only B0 and a count in
				// A; for a missing op, that count is all but one op if it comes first in sequence,
				// else 0.
				if (opsSeen.Contains(op) | noPrevOp) {
					int extraBends = noPrevOp ? (isFirst ? mTech.Ops.Length - 1 : 0) : mTech.BendCount - op2.SeqNo;
					sb.AppendLine($" B0 A{extraBends} O0. P0 Q0. R0 T0. U0 X0. Z0.");
				} else {
					// B is the number of bends remaining, negative unless flipped; e.g. BendCount
					// 5, SeqNo 2 gives B-3.
					sb.Append($" B{(mTech.BendCount - op2.SeqNo) * (op.IsFlipped ? 1 : -1)}");
					sb.Append($" A0");
					double xPosn = op2.XSpan.Min;
					sb.Append($" O{op2.XPosition:F2}");
					// Plane 0 uses 0, other planes i*10+1, e.g. plane 3 gives 31.
					int j = i == 0 ? 0 : (i * 10) + 1;
					double bg1 = op2.BGData[0].Position.X;
					double bg2 = op2.BGData[1].Position.X;
					// Backgauge X is given as a fraction of the op's X span; e.g. span from 100,
					// length 400, gauge at 200 gives Q0.25.
					sb.Append($" P{j} Q{(bg1 - xPosn) / op2.XSpan.Length:F2}");
					sb.Append($" R{j} T{(bg2 - xPosn) / op2.XSpan.Length:F2}");
					// Takes the first gauge's surface, then the second's, and 0 when both are
					// negative.
					int nVee = op.Gauges[0].NSurface;
					if (nVee < 0) nVee = op.Gauges[1].NSurface;
					if (nVee < 0) nVee = 0;
					sb.Append($" U{nVee}");
					sb.AppendLine($" X{op2.BGData[0].Position.Y:F2} Z{op2.BGData[1].Position.Y:F2}");
					opsSeen.Add(op);
				}
			}
			// Only the contour at edgeOffset (0 for a root) is reversed and rolled, so its listing
			// starts at the shared edge.
			var curves = mPlanes[i].Select(a => a.Clone()).ToList();
			if (isReversed) {
				curves[edgeOffset].Reverse();
			}
			curves[edgeOffset].Roll(edge2);
			OutContour(sb, curves);
		}
		return sb.ToString();
	}

	void OutHeader () {
		Out($"%{mProgNo} G60 G29");
		Out($":{mPartName} I{mInfo.Thickness:F2}~");
		Out($" J{mMatl} R{mMC.Extra.SafeGet("NCId", "1")} G25 H1 G84 H0 G119 H32767 S0. G30 H0 G9 H0.89~");
		Out(" G43 H0. G47 H0. G51 H0. G120 H0 G26 H0.~");
	}

	void OutACB () {
		// Eight sensor slots use G95/G96 up to G109/G110; slots past the array's end are written
		// as zero.
		double[] arr = mTech.Setup.SensorXPos;
		for (int i = 1; i < 9; i++) {
			int gCode = 93 + i * 2;
			if (arr.Length >= i)
				Out($" G{gCode} H{i} G{gCode + 1} H{arr[i - 1]:F1}~");
			else
				Out($" G{gCode} H0 G{gCode + 1} H0.~");
			Out($" G{i + 110} H32767~");
		}
		for (int i = 32; i < 40; i++)
			Out($" G{i} H32767.~");
		Out("");
	}

	int[] OutAddOnAxis () {
		// These defaults are used when no AddonAxis entry names that function; matches store the
		// zero-based index i-1.
		int kRGauge = 3;
		int kLGauge = 4;
		int kRPosn = 6;
		int kLPosn = 7;
		int kF1 = 1;
		int kF2 = 7;
		Out(";~");
		// Each of the twelve AddonAxis values is written raw as G10 to G21, except code 15, which
		// is written as 0 when the Y gauges move together.
		for (int i = 1; i < 13; i++) {
			string key = "AddonAxis" + $"{i}";
			string val = mMC.Extra.SafeGet(key, "0");
			switch (val) {
			case "9":
				kRGauge = i - 1;
				break;
			case "10":
				kLGauge = i - 1;
				break;
			case "1":
			case "2":
				kRPosn = i - 1;
				break;
			case "3":
				kLPosn = i - 1;
				break;
			case "11":
				kF2 = i - 1;
				break;
			case "15":
				if (mMC.BGYTogether) {
					val = "0";
				} else kF1 = i - 1;
				break;
			}
			Out($" G{i + 9} H{val}~");
		}
		Out("");
		return new int[] { kRGauge, kLGauge, kRPosn, kLPosn, kF1, kF2 };
	}

	void OutBends (int[] gcodes) {
		int kRGauge = gcodes[0];
		int kLGauge = gcodes[1];
		int kRPosn = gcodes[2];
		int kLPosn = gcodes[3];
		int kF1 = gcodes[4];
		int kF2 = gcodes[5];
		int nLastIaxis = 0;
		foreach (var op in mTech.Ops) {
			// Coordinates
			double angle = op.IntAngle;
			if (op.IsMountain)
				angle = -angle;
			// The block number is SeqNo+1; the "~" lets the following Out calls continue this
			// line.
			Out($"N{op.SeqNo + 1} " +
				$"K{op.BendLength:F1} " +
				$"A{angle:F2} " +
				$"X{op.BGData[0].Position.Y:F2} " +
				$"U{op.BGData[0].Retraction.Y:F2} " +
				$"D1~");

			// Pressure
			Out($" P{Math.Min(op.BendingForce, mMC.Tonnage):F2}~");

			// Tooling
			BendMount[] pOp = op.Mounts;
			var upper = pOp.Where(m => m.IsUpper).ToList();
			var lower = pOp.Where(m => !m.IsUpper).ToList();
			string sU = BendMount.CombinedToolName(upper, mMC.ToolMap);
			if (sU.IsBlank())
				sU = mMC.ToolMap.SafeGet(op.ShortPunchName, "0");
			// First requires at least one punch among the upper mounts (and a die below),
			// otherwise it throws; a flipped tool gets a "-" prefix.
			string T = (upper.First(a => a.Tool.Kind == BTool.EKind.Punch).IsFlipped ? "-" : "") + sU;
			string sL = BendMount.CombinedToolName(lower, mMC.ToolMap);
			if (sL.IsBlank())
				sL = mMC.ToolMap.SafeGet(op.ShortDieName, "0");
			string W = (lower.First(a => a.Tool.Kind == BTool.EKind.Die).IsFlipped ? "-" : "") + sL;
			Out($" W{W} T{T}~");

			// Method
			(bool coining, int ncbend) = op.Method switch {
				"Coining" => (true, 1),
				"OpenHem" => (true, 10),
				"ClosedHem" => (true, 11),
				_ => (false, 0)
			};
			// ACB methods override ncbend: 4 with a G29 reference bend when learned, otherwise 3.
			if (op.Method.StartsWith("ACB")) {
				if (op.Method.Contains("Learned")) {
					ncbend = 4;
					Out($" G29 H{op.ACBRefBend}~");
				} else ncbend = 3;
			}
			if (coining)
				Out(" Y" + ToSDbl(mMC.OpenHeight - op.PunchHeight - op.DieHeight - op.BendPoint) + "~");
			Out($" G27 H{ncbend}~");

			// Interaxis
			double nTmpIa = op.IAxisPosition;
			int nCurIaxis = 1;
			// Interaxis is 2 above 0.001, else 1; G72 is written only on change, and always for
			// the first op, since nLastIaxis starts at 0.
			if (nTmpIa > 0.001)
				nCurIaxis = 2;
			if (nCurIaxis != nLastIaxis) {
				Out($" G72 H{nCurIaxis}~");
			}
			nLastIaxis = nCurIaxis;
			Out(kRGauge, $"{op.BGData[0].Position.X:F2}");
			Out(kLGauge, $"{op.BGData[1].Position.X:F2}");
			// Gauge Z positions are written relative to the die height.
			Out(kRPosn, $"{op.BGData[0].Position.Z - op.DieHeight:F2}");
			if (!mMC.BGZTogether)
				Out(kLPosn, $"{op.BGData[1].Position.Z - op.DieHeight:F2}");
			if (!mMC.BGYTogether)
				Out(kF1, $"{op.BGData[1].Position.Y:F2}");
			var s = op.Settings;
			Out($" Q{s.RamZDecompress:F3} G52 H{s.RamVDecompress:F2}~");
			Out($" V{op.OpenStrokeTr - op.SpringHemDZ:F2} G22 H{s.RamVOpen:F2}~");
			Out($" G4 H{s.RamBendDelay:F2}~");
			Out($" G57 H{op.Radius:F2}~");
			Out($" G23 H{op.BendSpeed:F2}~");
			Out($" G234 H{s.RamZSafety + op.SpringHemDZ:F2}~");
			string steel = s.BendSafetyMethod.ToString();
			// With HasPilzSafety, Box gives 2 and other methods 1, and Stop adds 2; without it,
			// None gives 2, Box 1, others 0, and Stop adds 3.
			int nSafetyType = 1;
			if (mMC.HasPilzSafety) {
				if (steel.StartsWith("Box"))
					nSafetyType = 2; // AKA reduced speed
				if (steel.EndsWith("Stop"))
					nSafetyType += 2;
			} else {
				nSafetyType = 0;
				if (steel.StartsWith("Box"))
					nSafetyType = 1;
				if (steel.StartsWith("None"))
					nSafetyType = 2;
				if (steel.EndsWith("Stop"))
					nSafetyType += 3;
			}
			if (steel.StartsWith("Box"))
				Out(" G275 H" + ToSDbl(op.BoxHeight) + "~");
			Out($" G250 H{nSafetyType}~");
			// The foot switch enum value is written minus one.
			Out($" G294 H{(int)s.FootSwitch-1}~"); // treadle/push-on
			if (s.FootSwitch is EFootSwitch.Hold or EFootSwitch.FullTime)
				Out(kF2, "10000");
			// Unlisted transitions fall back to 12, the same as TDC.
			int nEncoderType = s.BGTransition switch {
				EBGTransition.TDC => 12,
				EBGTransition.TDCStop => 13,
				EBGTransition.Decompression => 10,
				EBGTransition.MutePoint => 11,
				EBGTransition.DownButton => 15,
				_ => 12
			};
			if (s.BGTransitionDelay > 0)
				Out($" G24 H{(int)s.BGTransitionDelay}~");
			// No "~" here, so the op's last line is ended.
			Out($" G31 H{nEncoderType}");
		}
	}

	/// <summary>
	/// Create a graphics code that will be passed to the DLC or Easybend tablet for rendering of the file.
	/// In testing mode the graphics code is appended to the program; otherwise it is written to the
	/// destination code folder with a Z prefix.
	/// </summary>
	void OutGraphics () {
		StringBuilder sb = new();
		// Lines are ended with an explicit CRLF here, independent of the platform newline used by
		// AppendLine.
		sb.Append($"%{mProgNo} G60 G29\r\n");
		sb.Append($":{mPartName} I{mInfo.Thickness:F2}");
		sb.Append($" J{mMatl}");
		sb.AppendLine(" G4 H0.3 G6 H0 G7 H1 G8 H3. G9 H3. G10 H1600. G35 H-6. G36 H10. G96 H0");
		sb.Append(GetNCGraphics());
		string sTable = mMC.Extra.SafeGet("TableGraphicNo", "1");
		sb.Append($"T1 I{sTable}\r\n");
		string sBeam = mMC.Extra.SafeGet("BeamGraphicNo", "1");
		sb.Append($"B1 I{sBeam}\r\n");
		// Two passes write punches as P1, P2... and then dies as D1, D2...; numbering restarts for
		// each kind.
		for (int i = 0; i < 2; i++) {
			int n = 1;
			BTool.EKind kind = i == 0 ? BTool.EKind.Punch : BTool.EKind.Die;
			foreach (var mount in mTech.Setup.Mounts) {
				if (mount.Tool.Kind == kind) {
					string sTool = mMC.ToolMap.SafeGet(mount.Tool.ShortName, "0");
					sb.Append($"{(i == 0 ? "P" : "D")}{n}");
					sb.Append($" I{sTool} L{ToSDbl(mount.Length)}");
					sb.Append($" S{mount.LPosition:F2}");
					string sV = "";
					if (i == 0) {
						bool bBack = false;
						bool bFront = false;
						foreach (BMPiece piece in mount.Pieces) {
							// Only punches get V: pieces named with L mark back and R mark front;
							// both give V2, L alone V-1, R alone V1, neither V0.
							bBack |= piece.ToString().StartsWith("L");
							bFront |= piece.ToString().StartsWith("R");
						}
						if (bBack & bFront)
							sV = " V2";
						else if (bBack)
							sV = " V-1";
						else if (bFront)
							sV = " V1";
						else
							sV = " V0";
					}
					sb.AppendLine(sV);
					n++;
				}
			}
		}
		sb.Append("M2");
		if (Sys.Testing) { // sends code to processor
			Out(sb.ToString()); return; }
		var dir = Path.GetDirectoryName(mInfo.CodeFileName);
		var file = Path.GetFileName(mInfo.CodeFileName);
		// The first character of the code file name is replaced by "Z".
		file = file[1..]; //strip off 'P'
		var path = Path.Combine(dir, "Z" + file);
		File.WriteAllText(path, sb.ToString());
		FX.Out(Flux.EOut.Highlite, $"Part graphics saved to {path}");
	}

	/// <summary>
	/// Returns the total segment count of the parent plane's contours before Contour1, added to
	/// edge numbers in L.
	/// </summary>
	int GetLeewardEdgeOffset (Flux.AltUnfolder.Overlap ol) {
		var planes = mPlanes[ol.Plane1];
		int n = 0;
		for (int i = 0; i < planes.Count; i++) {
			var c = planes[i];
			if (i == ol.Contour1)
				return n;
			n += c.Count;
		}
		return n;
	}

	static void OutContour (StringBuilder sb, List<Flux.Pline> plines) {
		int n = 0;
		for (int i = 0; i < plines.Count; i++) {
			List<Flux.Segment> segs = plines[i].Segs.ToList();
			for (int j = 0; j < segs.Count; j++) {
				var p = segs[j].A;
				sb.AppendLine($"C{n++} X{p.X.ToS(2)} Y{p.Y.ToS(3)}{(j == 0 ? $" I{i}" : "")}");
			}
		}
	}

	void Gather (Flux.AltUnfolder uf) {
		// Contours are discretized at 0.01 and all but the first of each plane reversed; overlaps
		// are copied so renumbering leaves the unfolder's own data unchanged.
		mPlanes = uf.Planes.Select(a => a.Select(b => b.DiscretizeP(0.01)).ToList()).ToList();
		mPlanes.ForEach(a => a.Skip(1).ForEach(b => b.Reverse()));
		mOverlaps = uf.Overlaps.Select(a => new Flux.AltUnfolder.Overlap {
			Plane1 = a.Plane1, Plane2 = a.Plane2,
			Contour1 = a.Contour1, Contour2 = a.Contour2,
			Edge1 = a.Edge1, Edge2 = a.Edge2, Flex = a.Flex
		}).ToList();

		// Unfolder edge indices refer to the original contours; when curves exist or the contour
		// is inner (reversed), the edge is found again in the discretized contour. A curved bend
		// edge throws.
		void UpdateEdgeNo (Flux.AltUnfolder.Overlap ol, bool leeward) {
			int lyr = ol.Plane1, cnt = ol.Contour1, edge = ol.Edge1;
			if (!leeward) {
				lyr = ol.Plane2;
				cnt = ol.Contour2;
				edge = ol.Edge2;
			}
			var os = mPlanes[lyr][cnt];
			var cs = uf.Planes[lyr][cnt];
			if (cs.HasCurves || cnt > 0) {
				var seg = cs[edge];
				if (seg.IsCurved) {
					throw new CodingError(0, "Bend line cannot be curved");
				}
				edge = GetSegNo(os, seg, cnt > 0);
			}
			if (leeward)
				ol.Edge1 = edge;
			else ol.Edge2 = edge;
		}

		foreach (var ol in mOverlaps) {
			UpdateEdgeNo(ol, true);
			UpdateEdgeNo(ol, false);
		}
	}

	/// <summary>
	/// Searches from the last segment down and returns -1 if none matches; reverse swaps the
	/// endpoints being matched.
	/// </summary>
	static int GetSegNo (Flux.Pline p, Flux.Segment seg, bool reverse) {
		var (a, b) = (seg.A, seg.B);
		if (reverse) (a, b) = (seg.B, seg.A);
		for (int i = p.Count - 1; i >= 0; i--) {
			Flux.Segment s = p[i];
			if (s.A.EQ(a) && s.B.EQ(b))
				return i;
		}
		return -1;
	}

	/// <summary>
	/// Zero is written as "0." rather than "0.00".
	/// </summary>
	static string? ToSDbl (double d) {
		if (!d.IsZero())
			return $"{d:F2}";
		return "0.";
	}

	void Out (string s) {
		// A trailing "~" is dropped and no newline written, so pieces join on one line.
		if (s.EndsWith("~")) {
			var t = s;
			mSW.Write(t[..^1]);
			return;
		}
		mSW.WriteLine(s);
	}

	void Out (int addonAxis, string val) {
		// Indices above 7 map to G91 and up, others to G70 plus the index; e.g. 3 gives G73, 9
		// gives G92.
		int gCode = addonAxis > 7 ? 90 + addonAxis - 7 : 70 + addonAxis;
		Out($" G{gCode} H{val}~");
	}
}
