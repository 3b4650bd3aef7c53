/*
 * Writes a press program as plain text with one unlabeled value per line, so each value is
 * identified only by its position. The file holds a header with bend count, name, tool and
 * material codes, then one fixed-length block per bend, then up to five punch and die positions.
 * Fixed filler follows for settings left empty or zero. Most geometry values are scaled by 100,
 * some by 10, and every line collects in mSW, which Generate returns.
 */
namespace Flux.API;

internal class SafanWriter
{
	private readonly BendTech mTech;
	private readonly PartInfo mInfo;
	private readonly Part mPart;
	private readonly StringWriter mSW = new();

	public SafanWriter(Part part) { mPart = part; mTech = part.BendTech; mInfo = part.Info; }
	public string Generate()
	{
		Out("smk_versie_10");
		int n = mTech.BendCount;
		Out(n);
		var filename = Path.GetFileNameWithoutExtension(mInfo.CodeFileName);
		Out(filename.PadRight(20));
		var setup = mTech.Setup;
		// First throws when the setup has no punch or no die mount; only the first of each
		// supplies codes, angles, load and die height.
		var punchMount = setup.Mounts.First(a => a.Tool is BPunch);
		var dieMount = setup.Mounts.First(a => a.Tool is BDie);
		var tPunch = punchMount.Tool;
		var tDie = dieMount.Tool;
		var machine = mTech.Machine;
		// Tool names map to machine codes, defaulting to "1"; a material code of "-1" is also
		// written as "1".
		Out(machine.ToolMap.SafeGet(tPunch.Name, "1"));
		Out(machine.ToolMap.SafeGet(tDie.Name, "1"));
		Out(1000);
		Out(-1000);
		Out("");
		Out(0);
		Out(mInfo.Thickness * 100000);
		string matlIndex = machine.MaterialMap.SafeGet(mInfo.MatlName, "1");
		if (matlIndex == "-1") matlIndex = "1";
		Out(matlIndex);
		Out(mInfo.Tensile);
		Out(0, 2);
		if (tPunch is BPunch p)
			Out(p.Angle);
		else
			Out(0);
		if (tDie is BDie d)
			Out(d.Angle);
		else
			Out(0);
        Out(Math.Min(tPunch.MaxLoad, tDie.MaxLoad));
		Out("");
		// An absent entry reads as "0.0", and zero falls back to 100 with a warning, which keeps
		// the speed percentage below from dividing by zero.
		double ms = machine.Extra.SafeGet("MaxPressSpeed", "0.0").ToDouble();
		if (ms == 0)
		{
			Sys.Out(EOut.Warning, "MaxPressSpeed is not set in Extra settings of machine, assuming it to be 100 mm/s.");
			ms = 100;
		}
		// Needs Ops to hold at least BendCount operations, each with at least two BGData entries.
		for (int k = 0; k < n; k++)
		{
            var op = mTech.Ops[k];
            var stt = op.Settings;
            Out(op.OpenStroke * 100);
            Out(stt.RamZSafety * 100);
            Out("");
            Out(op.IntAngle * 100);
            var bg1 = op.BGData[0];
            var bg2 = op.BGData[1];
            var pos1 = bg1.Position;
            var pos2 = bg2.Position;
			Out(pos1.Y * 100);
			// The second gauge's Y is written relative to the first. Example: Y 150 and 152.5 give
			// 15000 and 250.
			Out((pos2.Y - pos1.Y) * 100);
			Out(bg1.Retraction.Y * 10);
            Out(stt.RamPinchDelay * 10);
            // Bend speed as a percentage of the press maximum. Example: 10 against 100 gives 10.
            var ifs = op.BendSpeed / ms * 100;
            Out(ifs);
            Out(stt.RamZDecompress * 100);
            Out(stt.RamBendDelay * 10);
            Out("",2);
            Out(op.BendingForce);
            Out(pos1.X * 100);
            Out(pos2.X * 100);
            // Gauge heights are relative to the die top, which is die height plus mount Z.
            // Example: height 100, mount Z 0 and gauge Z 120 give 2000.
            var bg = tDie.Height + dieMount.MountPt.Z;
            Out((pos1.Z - bg) * 100);
			Out((pos2.Z - bg) * 100);
			Out("",7);
            Out(op.BendLength);
		}
		Out("",n);                         // backgauge top speed    
        Out(0,4);
        Out("");

		// Tool Positions

		var xTop = new List<double>();
		var xBot = new List<double>();
		var lTop = new List<double>();
		var lBot = new List<double>();
		var eTop = new List<double>();		// earings: 0 : none, 1: left, 2: both, 3: right

		foreach (var m in setup.Mounts)
		{
			if (m.Tool.Kind == BTool.EKind.Die)
			{
				xBot.Add(m.XPosition);
				lBot.Add(m.Length);
            }
			else if (m.Tool.Kind == BTool.EKind.Punch)
			{
				xTop.Add(m.XPosition);
                lTop.Add(m.Length);
				var (hasLeft, hasRight) = (false, false);
				foreach (var piece in m.Pieces)
				{
					if (piece.Kind == BTool.EPiece.LeftEar) hasLeft = true;
					if (piece.Kind == BTool.EPiece.RightEar) hasRight = true;
				}
				// Checked in this order so both ears override either alone: left only gives 1,
				// right only 3, both 2.
				var e = 0;
				if (hasLeft) e = 1;
				if (hasRight) e = 3;
				if (hasLeft && hasRight) e = 2;
				eTop.Add(e);
			}
		}

		// Each list is written as exactly five lines, padded with blanks or cut after the fifth
		// tool.
		Out(xTop, 5);
		Out(xBot, 5);
		Out(lTop, 5);
		Out(lBot, 5);
		Out(eTop, 5);

		Out("",n);                             // backgauge Top position
        Out("",n);                             // backgauge Bottom position
        Out("",n);                             // backgauge Retraction
        Out(0,n);                              // backgauge bending speed
        Out(0,4);                              // zeros
        Out(0,n);                              // stage dependencies
        Out(2,n);                              // collisions mode
        Out(0,n);                              // gripper up speed
        Out(0,n);                              // gripper down speed
        Out(0,8);                              // zeros
        Out(0,n);                              // rotation delay before stage 1
        Out(0,n);                              // no1 time
        Out(0,n);                              // no2 time
        Out(0,9);                              // zeros
        Out(0,n);                              // decompression stroke depth
        Out(0,5);                              // zeros
        Out(0,n);                              // rotated tool detach delay
        Out(0,3);                              // zeros
        Out("",2);                             // frequency thickness correction
        Out(0,2);                              // no punch change for stage one
        return mSW.ToString();
	}
	private void Out(double f) { mSW.WriteLine(f.ToS(0)); }
	private void Out(double f, int n) { n.Times(() => { Out(f); }); }
	private void Out(string s) { mSW.WriteLine(s); }
	private void Out(string s, int n) { n.Times(() => { Out(s); }); }
	/// <summary>
	/// Example: two values with n 5 give the two values, then three empty lines.
	/// </summary>
	private void Out(List<double> vals, int n)
	{
		for (int i = 0; i < n; i++)
		{
			if (i < vals.Count)
				Out(vals[i]);
			else
				Out("");
		}
	}
}
