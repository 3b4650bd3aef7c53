using System.CodeDom.Compiler;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.CSharp;
using Valdano.Installation.Interfaces;
using Xunit;

[Collection("machine")]
public class CustomActionTests
{
	private const string Source = @"
using System.Xml.Linq;
using Valdano.Installation.Component.Interface.Actions;
using Valdano.Installation.Component.Interface.Services;

namespace Vendor.Setup
{
	public class WriteMarker : TiCustomAction, TiPreparableAction
	{
		private readonly TiPackageInstaller installer;
		public WriteMarker(TiPackageInstaller installer, XElement self) { this.installer = installer; Self = self; }
		public XElement Self { get; private set; }
		public bool CheckCondition() { return true; }
		public void Prepare() { installer.Properties.Set(""MARKER"", ""set by "" + installer.Properties.Get<string>(""ID"")); }
	}
}";

	[Fact]
	public void CustomActionFromThePackageRuns()
	{
		using (var m = new Machine())
		{
			var target = Path.Combine(m.Target, "marker.txt");
			var package = m.Package("custom", Machine.Component("Custom", "1.0.0",
				new XElement("Prepare", new XElement("CustomAction", new XAttribute("Class", "Vendor.Setup.WriteMarker"))),
				new XElement("Execute",
					new XElement("Copy", new XAttribute("Source", "[PackageRoot]/marker.txt"), new XAttribute("Destination", target)),
					new XElement("ReplaceString", new XAttribute("Destination", target), new XElement("Replace", new XAttribute("PlaceHolder", "X"), "[MARKER]")))),
				("marker.txt", "X"));
			var bin = typeof(Valdano.Installation.Component.TcComponentModule).Assembly.Location;
			var parameters = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Xml.dll", "System.Xml.Linq.dll", bin,
				typeof(TeExitCode).Assembly.Location }, Path.Combine(package, "CustomActions", "Vendor.Setup.dll"));
			Directory.CreateDirectory(Path.Combine(package, "CustomActions"));
			var compiled = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, Source);
			Assert.False(compiled.Errors.HasErrors, string.Join("\n", compiled.Output.Cast<string>()));

			Assert.True(m.Install(package) == TeExitCode.Success, m.Log);
			Assert.Equal("set by Custom", File.ReadAllText(target));
		}
	}
}
