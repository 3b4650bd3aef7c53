using System;
using System.Collections.Generic;
using System.IO;
using Flux.Hula;
using Xunit;

namespace Flux.Tests
{
	public class HulaTests
	{
		static IntPtr Make(string kind, params (string, object)[] fields)
		{
			var d = new Dictionary<string, object>();
			foreach (var (k, v) in fields) d[k] = v;
			return CoBRepApi.Create(kind, d);
		}

		[Fact]
		public void WalksModelTree()
		{
			var H = new Hoops();
			var line = Make("Line", ("Org", new Vec3 { X = 1 }), ("Dir", new Vec3 { Z = 1 }));
			var tess = Make("Tess3D", ("Coord", new float[] { 0, 0, 0, 1, 0, 0, 0, 1, 0 }), ("TriIndices", new uint[] { 0, 1, 2 }));
			var rep = Make("RepItem", ("Type", RepItem.ERepItem.BRepModel), ("TessBase", tess));
			var part = Make("Part", ("Name", "bracket"), ("RepItems", new[] { rep }));
			var product = Make("Product", ("Name", "top"), ("Part", part), ("MiscAttributes", new Dictionary<string, string> { ["Material"] = "S235" }));
			var model = Make("Model", ("Unit", 25.4), ("UnitFromCad", true), ("Modeler", Model.EModeler.Step), ("Products", new[] { product }));

			var m = H.GetModel(model);
			Assert.Equal(Model.EModeler.STEP, m.Modeler);
			var p = H.GetProduct(m.Products[0]);
			Assert.Equal("S235", H.GetMiscAttributes(m.Products[0])[0].Value);
			var pt = H.GetPart(p.Part);
			Assert.Equal("bracket", pt.Name);
			var ri = H.GetRepItem(pt.RepItems[0]);
			Assert.Equal(RepItem.ERepItem.BREP, ri.Type);
			ri.This = pt.RepItems[0];
			H.ComputeTesellation(ri, ETessLOD.OGL, false);
			Assert.Equal(new uint[] { 0, 1, 2 }, H.GetTess3D(ri.TessBase).TriIndices);
			Assert.Equal(ECurve.LINE, H.GetCurveType(line));
			// An accessor of the wrong kind, and a curve that cannot be made a NURBS, are refused.
			Assert.Throws<HoopsException>(() => H.GetPlane(line));
			Assert.Equal(CoBRepApi.NotSupported, Assert.Throws<HoopsException>(() => H.GetAsNurbCurve(line, 0.01)).Code);
		}

		[Fact]
		public void LoadRefusesCadFileAndAborts()
		{
			var H = new Hoops();
			Assert.Equal("24.3", H.GetVersion());
			var file = Path.Combine(Path.GetTempPath(), "hula-" + Guid.NewGuid().ToString("N") + ".stp");
			File.WriteAllText(file, "ISO-10303-21;");
			try
			{
				Assert.Equal(CoBRepApi.CannotLoadFormat, Assert.Throws<HoopsException>(() => H.LoadModel(file, false, false, false)).Code);
				H.Abort();
				Assert.Equal(CoBRepApi.LoadAborted, Assert.Throws<HoopsException>(() => H.LoadModel(file, false, false, false)).Code);
			}
			finally
			{
				CoBRepApi.bvk = 0;
				File.Delete(file);
			}
		}
	}
}
