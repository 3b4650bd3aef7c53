using Tests.Common;

namespace LanlaRen.Cmd.AT.Tests
{
	public class AutoToolTests : AutoToolJobTests
	{
		protected override string Exe => "LanlaRen.Cmd.AT.exe";
		protected override string ToolArgument => "-DefaultBendTool=50";
		protected override string[] VersionLines => new[] { "2", "AutoTool=Cutting", "CAM=MetaCAM" };
		protected override string[] ArgLines => new[] { "DefaultBendTool,Default BendTool,string,,=50", "IsBendOnly,Keep bend-tool only,bool,,=true" };
	}
}
