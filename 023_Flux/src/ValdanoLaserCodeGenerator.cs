using System;
using System.Collections.Generic;
using System.Text;

namespace Flux
{
	/// <summary>
	/// The default laser post, used when the machine names no other controller: ISO/DIN G-code as
	/// written by DINCodeGenerator, plus the production package list of a nesting job.
	/// </summary>
	class ValdanoLaserCodeGenerator : DINCodeGenerator
	{
		public ValdanoLaserCodeGenerator(Layout lay) : base(lay)
		{
		}

		/// <summary>
		/// The package list of a job: a header with the job name and program count, then one line
		/// per layout: program file name, layout name and number of sheets to run.
		/// </summary>
		public static string GenerateProductionPackage(List<(Layout, ProgOutput)> programs, string jobName)
		{
			var sb = new StringBuilder();
			sb.Append("JOB;").Append(jobName).Append(';').Append(programs.Count).Append("\r\n");
			foreach (var (lay, po) in programs)
				sb.Append(System.IO.Path.GetFileName(po.OutputFile)).Append(';').Append(lay.Name).Append(';').Append(lay.Copies).Append("\r\n");
			return sb.ToString();
		}

		/// <summary>
		/// The program number shown for a job name: its letters and digits, upper case, at most
		/// eight of them.
		/// </summary>
		public static string ToProgramNo(string name)
		{
			var sb = new StringBuilder();
			foreach (char c in name ?? "")
				if (char.IsLetterOrDigit(c) && sb.Length < 8)
					sb.Append(char.ToUpperInvariant(c));
			return sb.ToString();
		}
	}
}
