using Tests.Common;

namespace EasyType.Cmd.AT.Tests
{
	public class AutoToolTests : AutoToolJobTests
	{
		protected override string Exe => "EasyType.Cmd.AT.exe";
		protected override string ToolArgument => "-FontSize=8";
		protected override string[] VersionLines => new[] { "4", "AutoTool=Cutting", "CAM=MetaCAM" };
		protected override string[] ArgLines => new[] { "FontSize,Default Font Size,int,,=6", "AutoEngrave,Engrave Part name,bool,,=true", "TryAvoidBendlines,Try avoiding bend-lines,bool,,=true" };
	}
}
