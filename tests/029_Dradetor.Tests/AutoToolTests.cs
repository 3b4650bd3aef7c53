using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Dradetor.API;
using Tests.Common;
using Xunit;

namespace LanlaRen.Cmd.AT.Tests
{
	public class AutoToolTests : AutoToolJobTests
	{
		protected override string Exe => "LanlaRen.Cmd.AT.exe";
		protected override string ToolArgument => "-DefaultBendTool=50";
		protected override string[] VersionLines => new[] { "2", "AutoTool=Cutting", "CAM=MetaCAM" };
		protected override string[] ArgLines => new[] { "DefaultBendTool,Default BendTool,string,,=50", "IsBendOnly,Keep bend-tool only,bool,,=true" };

		// The command file holds the thickness with a point, whatever the culture of the machine that reads it.
		[Fact]
		public void CommandFileThickness_UnderACommaCulture_ReadsThePointDecimal()
		{
			var ini = Path.Combine(Path.GetTempPath(), "AutoTool-" + Guid.NewGuid().ToString("N") + ".ini");
			File.WriteAllLines(ini, new[] { "[Header]", "Thickness=2.5" });
			var culture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try { Assert.Equal(2.5, new INI(ini, "Header").GetD("Thickness")); }
			finally { Thread.CurrentThread.CurrentCulture = culture; }
		}
	}
}
