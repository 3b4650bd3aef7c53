using Flux;
using Xunit;

namespace Flux.Tests
{
	public class StarmatikDXFTests
	{
		public StarmatikDXFTests() => Engine.Start();

		/// <summary>A 100 x 100 plate with a hem (A180) across it at y = 30 and a 90° bend at y = 70.</summary>
		static string HemAndBendDxf() => Engine.EntitiesDxf("hem.dxf", G =>
		{
			G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
			foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 100), (0, 100) }) { G(10, x); G(20, y); }
			foreach (var (y, label) in new[] { (30, "A180 R1 K0.5"), (70, "A90 R1 K0.5") })
			{
				G(0, "LINE"); G(8, "0"); G(10, 0); G(20, y); G(30, 0); G(11, 100); G(21, y); G(31, 0);
				G(0, "TEXT"); G(8, "0"); G(10, 50); G(20, y + 1); G(30, 0); G(40, 2); G(1, label);
			}
		});

		// The hem takes two ops (prebend and flattening), so the 90° bend is op 3 of a drawing with two bend lines:
		// its label still names it the first (P) part of sequence 3.
		[Fact]
		public void Convert_BendOfAnOpPastTheBendLineCount_IsLabelledWithItsPSuffix()
		{
			var part = FX.LoadPart(HemAndBendDxf());
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;
			Assert.Equal(EResult.OK, part.DoSwitchTo3D());
			Assert.Equal(EResult.OK, BendTech.Make(part, Engine.PressBrake()));
			Assert.Equal(3, part.BendTech.Ops.Count);

			var labels = StarmatikDXF.Convert(part.Dwg).Entities.OfType<E2Text>().Select(a => a.Text);

			Assert.Contains(labels, a => a.StartsWith("BEND 3P A90 "));
		}
	}
}
