using System.IO;
using System.Linq;
using System.Text;
using Flux.Hex;

namespace Flux.API
{
	/// <summary>
	/// Bend-cell program in the "bncx" form: the same cell program that BNCWriter writes for the
	/// cell5k and trumpfb23 posts.
	/// </summary>
	internal class BNCXWriter
	{
		private readonly Part mPart;

		public BNCXWriter(Part part)
		{
			mPart = part;
		}

		public string Generate() => new BNCWriter(mPart).Generate();
	}

	/// <summary>
	/// Bend-cell program for the gecco post. It is a binary output: a zip holding the cell program
	/// (as BNCWriter writes it, for the cell program format the gecco and cell5k posts share) and one
	/// SAT file per solid of the part, since gecco machines take SAT files.
	/// </summary>
	internal class GeccoWriter
	{
		private readonly Part mPart;

		public GeccoWriter(Part part)
		{
			mPart = part;
		}

		public byte[] Generate()
		{
			var name = Path.GetFileNameWithoutExtension(mPart.Info.CodeFileName ?? "");
			if (name.IsBlank()) name = "Part";
			var stm = new MemoryStream();
			var zip = new ZDoc(stm);
			zip.AddFile(name + ".bnc", new BNCWriter(mPart).Generate());
			var tech = mPart.BendTech;
			for (int i = 0; i < tech.Q.Ents.Length; i++)
				zip.AddFile($"{name}_{i + 1}.sat", tech.GetEntitySAT(i, 0));
			// The archive is closed before reading, so the zip directory is written.
			zip.Close();
			return stm.ToArray();
		}
	}

	/// <summary>
	/// Press-brake program for Telnevel controls: a plain text file with a header (part, material,
	/// thickness, tools of the setup) and one line per bend in bend order.
	/// </summary>
	internal class Telnevel
	{
		private readonly Part mPart;

		public Telnevel(Part part)
		{
			mPart = part;
		}

		public string Generate()
		{
			var tech = mPart.BendTech;
			var info = mPart.Info;
			var sb = new StringBuilder();
			sb.AppendLine($"PART {info.PartID}");
			sb.AppendLine($"MATERIAL {info.MatlName}");
			sb.AppendLine($"THICKNESS {info.Thickness.ToS(3)}");
			sb.AppendLine($"BENDS {tech.BendCount}");
			foreach (var op in tech.Ops)
			{
				// One line per bend: number, inner angle, bend length, position on the machine, and the
				// tools it bends with.
				sb.AppendLine($"BEND {op.No} ANGLE {op.IntAngle.ToS(3)} LENGTH {op.BendLength.ToS(3)} X {op.XPosition.ToS(3)} PUNCH {op.ShortPunchName} DIE {op.ShortDieName}");
			}
			sb.AppendLine("END");
			return sb.ToString();
		}
	}
}
