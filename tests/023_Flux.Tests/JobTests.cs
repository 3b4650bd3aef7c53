using Flux;
using Xunit;

namespace Flux.Tests
{
	public class JobTests
	{
		public JobTests() => Engine.Start();

		[Fact]
		public void DxfImport_ReadsOutlineHoleAndBendline()
		{
			var part = FX.LoadPart(Engine.Dxf(Engine.Dir));

			Assert.Equal("plate", part.Info.Name);
			var b = part.Dwg.Bound;
			Assert.Equal(100, b.Width, 6);
			Assert.Equal(60, b.Height, 6);
			var bend = Assert.Single(part.Dwg.Bendlines);
			Assert.Equal(Math.PI / 2, bend.Angle, 6);
			Assert.Contains(part.Dwg.Entities, e => e is E2Pline p && p.Pline.IsCircle);
		}

		[Fact]
		public void DxfImport_MeasuresANoteWithTheStrokeFont()
		{
			var part = FX.LoadPart(Engine.Dxf(Engine.Dir, false, "RM:Steel"));

			var note = Assert.Single(part.Dwg.Entities.OfType<E2Text>());
			Assert.Equal("RM:Steel", note.Text);
			Assert.InRange(note.Bound.Height, 4.5, 5.5);
			Assert.InRange(note.Width, 20, 60);
		}

		[Fact]
		public void GeoImport_MeasuresTextsWithTheFntFonts()
		{
			// Three notes (height 5, bottom left) in the fonts the colour lines "1", "1 130" and "1 131" name.
			var geo = new List<string> { "#~31", "P", "1", "10 10 0", "|~", "##~~", "#~32" };
			foreach (var clr in new[] { "1", "1 130", "1 131" })
				geo.AddRange(new[] { "TXT", clr, "1", "5 1", "0 0", "9 0 1", "RM:Steel", "|~" });
			geo.AddRange(new[] { "##~~", "#~EOF" });
			var file = Path.Combine(Engine.Dir, "notes.geo");
			File.WriteAllText(file, string.Join("\r\n", geo) + "\r\n");

			var notes = FX.LoadPart(file).Dwg.Entities.OfType<E2Text>().ToList();

			Assert.Equal(new[] { "iso", "isoprop", "bold" }, notes.Select(t => t.Fontname));
			Assert.All(notes, t => Assert.InRange(t.Bound.Height, 4.5, 5.5));
		}

		[Fact]
		public void Bending_StaysBehindTheLicence()
		{
			var part = FX.LoadPart(Engine.Dxf(Engine.Dir));

			Assert.False(Permit.Valid);
			Assert.False(Permit.Bend);
			Assert.Equal(EResult.NoLicense, part.DoSwitchToBending());
		}

		[Fact]
		public void BendTooling_OfAPartWithoutBendData_IsShownAsNotSheetMetalModel()
		{
			var part = FX.LoadPart(Engine.Dxf(Engine.Dir));

			Assert.Equal(nameof(EResult.NotSheetMetalModel), part.DoBendTooling().ToString());
		}

		[Fact]
		public void CommandFile_WithoutFluxHeader_IsRejected()
		{
			var file = Path.Combine(Engine.Dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=SOMETHINGELSE", "[Command]", "Type=DUMPBNC" });

			Assert.False(CmdProcessor.Process(file, out var interactive, out var dontStart));
			Assert.False(interactive);
			Assert.False(dontStart);
		}

		[Fact]
		public void CommandFile_CloseInteractive_IsLeftToTheRunningSession()
		{
			var file = Path.Combine(Engine.Dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "[Command]", "Type=CloseInteractive" });

			Assert.False(CmdProcessor.Process(file, out var interactive, out var dontStart));
			Assert.True(interactive);
			Assert.True(dontStart);
		}

		[Fact]
		public void CommandFile_BoostCommand_AnswersNoLicence()
		{
			var dir = Engine.Dir;
			var file = Path.Combine(dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "[Command]", "Type=LISTALLMACHINES", "JobId=J1" });

			Assert.True(CmdProcessor.Process(file, out _, out _));

			var resp = new IniFile(Path.Combine(dir, "J1.fxresp"), "Header");
			Assert.Equal("FluxResponseFile", resp.GetS("Type"));
			Assert.Equal(1, resp.GetN("Completed"));
			Assert.Equal("LISTALLMACHINES", resp["Response"].GetS("Command"));
			Assert.Contains("ErrorID=" + (int)FBoost.E.NoLicense, File.ReadAllText(resp.Filename));
		}

		[Fact]
		public void CommandFile_BncTranslate_ReportsMissingInput()
		{
			var dir = Engine.Dir;
			var file = Path.Combine(dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "Count=0", "[Command]", "Type=BNCTRANSLATE",
				"Input=" + Path.Combine(dir, "missing.bnc"), "Output=" + Path.Combine(dir, "out.txt") });

			Assert.False(CmdProcessor.Process(file, out _, out _));
			Assert.Contains("Status=1, Input file not found", File.ReadAllText(file));
		}

		// A bend program that reads, translated to a file in a folder that does not exist: the command answers with
		// its numbered status instead of throwing.
		[Fact]
		public void CommandFile_BncTranslate_ReportsAnOutputThatCannotBeWritten()
		{
			var dir = Engine.Dir;
			var bnc = Path.Combine(dir, "plate.bnc");
			File.WriteAllLines(bnc, new[] { "BD", "ED" });
			var file = Path.Combine(dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "Count=0", "[Command]", "Type=BNCTRANSLATE",
				"Input=" + bnc, "Output=" + Path.Combine(dir, "missing", "out.txt") });

			Assert.False(CmdProcessor.Process(file, out _, out _));
			Assert.Contains("Status=3, Error converting BNC file", File.ReadAllText(file));
		}

		[Fact]
		public void CommandFile_Model2DPath_TakesTheLargestOfTwoOutlinesAsOuter()
		{
			var dir = Engine.Dir;
			var sb = new System.Text.StringBuilder();
			void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
			G(0, "SECTION"); G(2, "ENTITIES");
			foreach (var pts in new[] { new[] { (0, 0), (300, 0), (300, 200), (0, 200) }, new[] { (400, 0), (450, 0), (450, 50), (400, 50) } })
			{
				G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
				foreach (var (x, y) in pts) { G(10, x); G(20, y); }
			}
			G(0, "ENDSEC"); G(0, "EOF");
			var dxf = Path.Combine(dir, "two.dxf");
			File.WriteAllText(dxf, sb.ToString());
			var output = Path.Combine(dir, "two.xml");
			var file = Path.Combine(dir, "job.fxcmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "Count=0", "[Command]", "Type=DXFTOMODEL2DPATH",
				"Input=" + dxf, "Output=" + output });

			Assert.True(CmdProcessor.Process(file, out _, out _));

			var path = System.Xml.Linq.XDocument.Load(output).Root.Element("Model2DPath");
			Assert.Contains("300", (string)path.Element("OuterPath"));
			Assert.Contains("450", (string)Assert.Single(path.Element("InnerPaths").Elements()));
		}
	
		[Fact]
		public void GeoImport_ReadsWhatTheGeoWriterWrote()
		{
			var dir = Engine.Dir;
			var geo = Path.Combine(dir, "notes.geo");
			GEOWriter.Save(FX.LoadPart(Engine.Dxf(dir, false)).Dwg, geo);

			var part = FX.LoadPart(geo);

			Assert.Equal(100, part.Dwg.Bound.Width, 6);
			Assert.Equal(60, part.Dwg.Bound.Height, 6);
			Assert.Equal(2, part.Dwg.Entities.OfType<E2Pline>().Count(e => e.Pline.IsClosed));
		}

		[Fact]
		public void FxSaveAndLoad_KeepsDrawingAndMaterial()
		{
			var dir = Engine.Dir;
			var part = FX.LoadPart(Engine.Dxf(dir));
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;
			part.Info.Comments = "deburr both sides";
			part.Info.Guid = Guid.NewGuid();
			part.Info.Dict["Customer"] = "ACME";
			part.Info.ProgNo = 42;
			part.Dwg.Layers[0].Color = BA.Clr(200, 40, 40);
			part.Dwg.Layers[0].LineType = ELType.Dash;
			part.Dwg.Entities.OfType<E2Pline>().First(e => e.Pline.IsCircle).Color = BA.Clr(10, 120, 200);
			var fx = part.Info.FileName = Path.Combine(dir, "plate.fx");

			using (var stm = File.Create(fx))
				part.SaveFX(stm, ESaveFX.NoThumbnail);
			var back = FX.LoadPart(fx);
			Assert.Equal((part.Info.Comments, part.Info.Guid, "ACME", 42, part.Info.FileName, part.Info.SrcFilename),
				(back.Info.Comments, back.Info.Guid, back.Info.Dict["Customer"], back.Info.ProgNo, back.Info.FileName, back.Info.SrcFilename));
			Assert.Equal((BA.Clr(200, 40, 40), ELType.Dash), (back.Dwg.Layers[0].Color, back.Dwg.Layers[0].LineType));
			Assert.Equal(BA.Clr(10, 120, 200), back.Dwg.Entities.OfType<E2Pline>().First(e => e.Pline.IsCircle).Color);

			Assert.Equal(("plate", "Steel", 2.0), (back.Info.Name, back.Info.MatlName, back.Info.Thickness));
			Assert.Equal(100, back.Dwg.Bound.Width, 6);
			Assert.Equal(60, back.Dwg.Bound.Height, 6);
			Assert.Contains(back.Dwg.Entities, e => e is E2Pline p && p.Pline.IsCircle && p.Pline.Bound.Width == 10);
			Assert.Equal(Math.PI / 2, Assert.Single(back.Dwg.Bendlines).Angle, 6);
		}

		// A part named for a file in a folder that does not exist cannot be written there.
		[Fact]
		public void Save_WhenWritingTheFileFails_ReturnsFalse()
		{
			var dir = Engine.Dir;
			var part = FX.LoadPart(Engine.Dxf(dir));
			part.Info.FileName = Path.Combine(dir, "missing", "plate.fx");

			Assert.False(part.Save());
		}

		[Fact]
		public void Unfold_OfTheFoldedPlate_GivesBackTheFlat()
		{
			var bent = FX.LoadPart(Engine.Dxf(Engine.Dir));
			bent.Info.MatlName = "Steel";
			bent.Info.Thickness = 2;
			Assert.Equal(EResult.OK, bent.DoFoldTo3D());

			var part = new Part { Model = bent.Model };
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;
			Assert.Equal(EResult.OK, part.DoUnfold());

			Assert.Equal(100, part.Dwg.Bound.Width, 3);
			Assert.Equal(60, part.Dwg.Bound.Height, 3);
			Assert.Contains(part.Dwg.Entities, e => e is E2Pline p && p.Pline.IsCircle);
			var bl = Assert.Single(part.Dwg.Bendlines);
			Assert.Equal(Math.PI / 2, bl.Angle, 6);
			Assert.All(bl.Pts, pt => Assert.Equal(30, pt.Y, 3));
		}

		// A plate with a scribed mark whose outline is two open pieces 0.02 apart at both joins, so only the second,
		// looser joining tolerance closes it: the flat carries the mark once.
		[Fact]
		public void Unfold_OutlineClosedAtTheSecondTolerance_KeepsOneCopyOfTheMark()
		{
			var mark = Pline.MakeCircle(new Point2(50, 30), 5);
			mark.IsConMarking = true;
			var outline = new[] { new Pline(Geo.P2(0, 0, 100, 0, 100, 60)), new Pline(Geo.P2(100, 60.02, 0, 60, 0, 0.02)) };
			var model = new Model3();
			model.Entities.Add(new E3Plane(outline.Append(mark), Matrix3.Identity) { Layer = new Layer3() });
			var part = new Part { Model = model };

			Assert.Equal(EResult.OK, part.DoUnfold());

			Assert.Single(part.Dwg.E2Plines, e => e.Layer.Use == Layer2.EUse.Mark);
		}

		[Fact]
		public void FlatExport_DxfFromSaveFlat_ImportsBack()
		{
			var dir = Engine.Dir;
			var part = FX.LoadPart(Engine.Dxf(dir));

			// Bendlines go into the DXF only when the OutBendInfo setting is on (off by default).
			FX.IO.OutBendinfo = true;
			try { ProgOutput.SaveFlat(part, Sheaf.EFlatFormat.DXF, "", dir, "flat"); }
			finally { FX.IO.OutBendinfo = false; }

			var back = FX.LoadPart(Path.Combine(dir, "flat.dxf"));
			Assert.Equal(100, back.Dwg.Bound.Width, 6);
			Assert.Equal(60, back.Dwg.Bound.Height, 6);
			Assert.Contains(back.Dwg.Entities, e => e is E2Pline p && p.Pline.IsCircle);
			Assert.Equal(Math.PI / 2, Assert.Single(back.Dwg.Bendlines).Angle, 6);
		}

		[Fact]
		public void ToolLibrary_DxfImport_ReadsPunch()
		{
			var file = Engine.PunchDxf(Engine.Dir, "ISUPPERTOOL=1", "RADIUS=1", "ANGLE=88", "HEIGHT=95");

			var (tool, error) = new BToolDXFReader(file).Import();

			// The labels win over what the profile shows (it is 100 high).
			Assert.Null(error);
			var punch = Assert.IsType<BPunch>(tool);
			Assert.Equal((1f, 88f, 95f), ((float)punch.Radius, (float)punch.Angle, (float)punch.Height));
		}

		[Fact]
		public void ToolLibrary_DxfImport_TakesAMissingHeightFromTheProfile()
		{
			var file = Engine.PunchDxf(Engine.Dir, "ISUPPERTOOL=1", "RADIUS=1", "ANGLE=88");

			var (tool, error) = new BToolDXFReader(file).Import();

			Assert.Null(error);
			Assert.Equal(100, ((BPunch)tool).Height, 3);
		}

		[Fact]
		public void ToolLibrary_DxfImport_PunchWithOneVerticalFlank_TakesTwiceTheOtherFlanksAngleOnEitherSide()
		{
			// A punch 100 high with an R1 tip: one flank 45 degrees off vertical, the other vertical; then the same punch
			// mirrored. Neither drawing labels the angle.
			var b = Math.Tan(Math.PI * 3 / 16);
			var c = Math.Sqrt(0.5);
			var rightVertical = new (double X, double Y, double Bulge)[] { (-45, 0, 0), (15, 0, 0), (15, -60, 0), (1, -60, 0), (1, -99, -b), (-c, -99 - c, 0), (-39 - 2 * c, -60, 0), (-45, -60, 0) };
			var leftVertical = rightVertical.Select(p => (-p.X, p.Y, -p.Bulge)).ToArray();

			foreach (var profile in new[] { rightVertical, leftVertical })
			{
				var (tool, error) = new BToolDXFReader(Engine.ToolDxf(Engine.Dir, profile, "ISUPPERTOOL=1")).Import();

				Assert.Null(error);
				var punch = Assert.IsType<BPunch>(tool);
				Assert.Equal((1f, 90f, 100f), ((float)punch.Radius, (float)punch.Angle, (float)punch.Height));
			}
		}

		[Fact]
		public void ToolLibrary_DxfImport_ZBendDieWithoutAngleLabel_TakesTheAngleInDegrees()
		{
			// A Z-bend die 100 high whose top is an R5 arc over 90 degrees centred at x = 10.
			var c = 5 * Math.Sqrt(0.5);
			var profile = new (double X, double Y, double Bulge)[] { (-30, 0, 0), (30, 0, 0), (30, 80, 0), (10 + c, 95 + c, Math.Tan(Math.PI / 8)), (10 - c, 95 + c, 0), (-30, 80, 0) };

			var (tool, error) = new BToolDXFReader(Engine.ToolDxf(Engine.Dir, profile, "ISUPPERTOOL=0", "FLAVOR=ZBENDDIE")).Import();

			Assert.Null(error);
			var die = Assert.IsType<BDie>(tool);
			Assert.Equal((5f, 90f, 100f), ((float)die.Radius, (float)die.Angle, (float)die.Height));
		}

		[Fact]
		public void MeshImport_StlBecomesTheSurfaceModel()
		{
			// A binary STL of a tetrahedron with corners at the origin and on the three axes (10 mm).
			var corners = new[] { (0f, 0f, 0f), (10f, 0f, 0f), (0f, 10f, 0f), (0f, 0f, 10f) };
			var faces = new[] { (0, 2, 1), (0, 1, 3), (0, 3, 2), (1, 2, 3) };
			var stl = Path.Combine(Engine.Dir, "tetra.stl");
			using (var w = new BinaryWriter(File.Create(stl)))
			{
				w.Write(new byte[80]);
				w.Write(faces.Length);
				foreach (var (a, b, c) in faces)
				{
					w.Write(new byte[12]);
					foreach (var i in new[] { a, b, c })
					{
						w.Write(corners[i].Item1); w.Write(corners[i].Item2); w.Write(corners[i].Item3);
					}
					w.Write((short)0);
				}
			}

			var part = FX.LoadPart(stl);

			var mesh = Assert.IsType<E3Mesh>(Assert.Single(part.SurfaceModel.Entities)).Mesh;
			Assert.Equal(4, mesh.TriangleCount);
			Assert.Equal((0f, 10f, 10f), (mesh.Bound.XMin, mesh.Bound.XMax, mesh.Bound.ZMax));
		}

		[Fact]
		public void StlModel_WithASmallFirstBodyAndALargeSecond_EmitsTheLargeBody()
		{
			// A 1 mm triangle on its own, then a 10 x 10 square of two triangles sharing an edge.
			var tris = new[] {
				new[] { (0f, 0f), (1f, 0f), (0f, 1f) },
				new[] { (20f, 0f), (30f, 0f), (30f, 10f) },
				new[] { (20f, 0f), (30f, 10f), (20f, 10f) },
			};
			var ms = new MemoryStream();
			using (var w = new BinaryWriter(ms))
			{
				w.Write(new byte[80]);
				w.Write(tris.Length);
				foreach (var tri in tris)
				{
					w.Write(new byte[12]);
					foreach (var (x, y) in tri) { w.Write(x); w.Write(y); w.Write(0f); }
					w.Write((short)0);
				}
			}

			var model = new STLModel(ms.ToArray()).ToModel();

			var mesh = Assert.Single(model.Entities.OfType<E3Mesh>()).CMesh;
			Assert.Equal(6, mesh.GetTriangles().indices.Length);
		}

		[Fact]
		public void ReplacedSurface_IsBoundedByTheNewSurface()
		{
			Polygon3 Square(double s) => new(new[] { Geo.P3(0, 0, 0), Geo.P3(s, 0, 0), Geo.P3(s, s, 0), Geo.P3(0, s, 0) }, Vector3.ZAxis);
			var es = new E3Surface(Square(10));
			Assert.Equal(10, es.Bound.XMax, 6);

			es.ReplaceSurface(Square(20));

			Assert.Equal(20, es.Bound.XMax, 6);
			Assert.Equal(20, es.OuterPoints.Max(p => p.Y), 6);
		}

		[Fact]
		public void Untangle_AnEdgeHoldingAShorterCollinearOne_KeepsTheLongEdgesFullLength()
		{
			var segs = UntangleSeg.Untangle(new[] { (Geo.P2(0, 0), Geo.P2(10, 0)), (Geo.P2(2, 0), Geo.P2(5, 0)) }).ToList();

			Assert.Equal(10, segs.Sum(s => s.a.DistTo(s.b)), 6);
		}

		[Fact]
		public void Untangle_AnEdgeCrossedTwiceAgainstItsDirection_IsCutIntoPiecesThatAddUpToItsLength()
		{
			// The edge runs from x = 10 back to x = 0 and is crossed at x = 2 and x = 8.
			var segs = UntangleSeg.Untangle(new[] {
				(Geo.P2(10, 0), Geo.P2(0, 0)),
				(Geo.P2(2, -5), Geo.P2(2, 5)),
				(Geo.P2(8, -5), Geo.P2(8, 5)),
			}).ToList();

			var onEdge = segs.Where(s => s.a.Y == 0 && s.b.Y == 0).ToList();
			Assert.Equal(3, onEdge.Count);
			Assert.Equal(10, onEdge.Sum(s => s.a.DistTo(s.b)), 6);
		}

		[Fact]
		public void CadImport_Step_NeedsTheHoopsLicence()
		{
			var step = Path.Combine(Engine.Dir, "part.stp");
			File.WriteAllText(step, "ISO-10303-21;\nEND-ISO-10303-21;\n");

			Assert.False(Permit.Hoops);
			Assert.Null(FX.LoadPart(step));
		}

		// IGES is read by the engine's own reader, with no licence: the faces of a 186 solid are joined edge to edge (some
		// edges turned round), and sheet-metalizing pairs each plate face with the one a sheet's thickness from it.
		[Fact]
		public void IgesImport_BRepLBracket_SheetMetalizesAndUnfoldsToItsFlat()
		{
			var part = FX.LoadPart(Engine.LBracketIges(Engine.Dir));
			part.Info.MatlName = "Steel";

			Assert.Equal(EResult.OK, part.DoSheetMetalize());
			Assert.Equal(2, part.Info.Thickness, 6);
			Assert.Equal(EResult.OK, part.DoUnfold());
			var b = part.Dwg.Bound;
			Assert.Equal((60.0, 136.4), (Math.Round(Math.Min(b.Width, b.Height), 1), Math.Round(Math.Max(b.Width, b.Height), 1)));
		}

		// The components dialog renames a library entry, read back from its file, and saves it (FormsDlg).
		[Fact]
		public void ComponentLibrary_RenamedEntrySaved_KeepsItsSurfaces()
		{
			var part = FX.LoadPart(Engine.LBracketIges(Engine.Dir));
			var comp = new Component(part.SurfaceModel) { Name = "Bracket-" + Guid.NewGuid().ToString("N") };
			var count = comp.Surfaces.Length;
			Assert.True(count > 0);
			Component.Add(comp);
			try
			{
				Component.Flush();
				var entry = Component.All.Single(a => a.Filename == comp.Filename);
				entry.Name += "-renamed";
				entry.Save();

				Component.Flush();
				Assert.Equal(count, Component.All.Single(a => a.Filename == comp.Filename).Surfaces.Length);
			}
			finally
			{
				Component.Delete(comp);
				Component.Flush();
			}
		}

		[Fact]
		public void CamJobs_StayBehindTheLicence()
		{
			var part = FX.LoadPart(Engine.Dxf(Engine.Dir));
			part.Info.MatlName = "Steel";
			part.Info.Thickness = 2;

			Assert.False(Permit.Laser);
			Assert.Equal(EResult.NoLicense, part.DoCutTooling());
			Assert.Equal(EResult.NoLicense, part.DoSwitchToFolding());
		}

		[Fact]
		public void Nesting_TwoParts_AreNestedInTheirQuantitiesOntoSheetLayouts()
		{
			// As FNester nests: the machine left blank, two parts 5 and 4 off, 400 x 300 sheets.
			var job = new NestJob("", new CutConfig("1.0038", 1.5, new CutMachine(), Sheaf.EFilm.None, Sheaf.ETreatment.None));
			job.Sheets.Add(new NestSheet { Size = new Size2(400, 300), Margin = new Margin2("10,10,10,10"), Qty = 10 });
			var plate = job.CheckAndAddPart(Engine.Dxf(Engine.Dir, false), false).part;
			var profile = job.CheckAndAddPart(Engine.PunchDxf(Engine.Dir), false).part;
			plate.Quantity.Min = plate.Quantity.Max = 5;
			profile.Quantity.Min = profile.Quantity.Max = 4;

			job.DoNesting();

			Assert.NotEmpty(job.Patterns);
			Assert.All(job.Patterns, p => Assert.Same(job.Sheets[0], p.Sheet));
			int Nested(NestPart part) => job.Patterns.Sum(p => p.Qty * p.Elements.Where(e => e.Part == part).Sum(e => e.Qty));
			Assert.Equal((5, 4), (Nested(plate), Nested(profile)));
			// The factory part gap (5) lies between the placed parts, and no placement collides.
			Assert.Equal(5, job.Bridge);
			foreach (var p in job.Patterns)
			{
				Assert.All(p.Layout.Children, c => Assert.False(c.IsColliding));
				var parts = p.Layout.Children.Select(c => c.Tech.Dwg.OuterPline.Xformed(c.Xfm)).ToList();
				for (int i = 0; i < parts.Count; i++)
					for (int j = i + 1; j < parts.Count; j++)
						Assert.True(parts[j].Discretize(0.5).Min(pt => parts[i].DistTo(pt)) > 4.9, $"parts {i} and {j} lie closer than the gap");
			}
		}

		// A 110 x 70 flange with two holes (5 off) and a 90 x 90 right-angled gusset (4 off), Steel 2 mm, on 500 x 250
		// sheets with 8 mm margins on cut machine 97: no two placed outlines overlap (a gusset pair shares one bounding box).
		// Tooled for laser cutting with normal lead-ins (the machine and its laser page with its settings, past the
		// licence, as in LaserLayoutTests), each hole's lead-in pierces inside the hole (the factory approach angle), and
		// the layout over the machine's support grid warns of no part falling under, no overlap and no outer cut first.
		[Fact]
		public void Nesting_FlangesAndGussets_PlacesNoTwoPartsOnEachOther()
		{
			var dir = Engine.Dir;
			var job = new NestJob("", LaserLayoutTests.WithLeadIns(LaserLayoutTests.Config("97")));
			try
			{
				job.Sheets.Add(new NestSheet { Size = new Size2(500, 250), Margin = new Margin2("8,8,8,8"), Qty = 10 });
				var flange = job.CheckAndAddPart(Engine.OutlineDxf(dir, "flange", new[] { (0, 0), (110, 0), (110, 70), (0, 70) }, (20, 35), (90, 35)), false).part;
				var gusset = job.CheckAndAddPart(Engine.OutlineDxf(dir, "gusset", new[] { (0, 0), (90, 0), (0, 90) }), false).part;
				flange.Quantity.Min = flange.Quantity.Max = 5;
				gusset.Quantity.Min = gusset.Quantity.Max = 4;

				job.DoNesting();

				Assert.Equal(9, job.Patterns.Sum(p => p.Qty * p.Layout.Children.Count()));
				AssertNoSpotInTwoParts(job);
				var lay = job.Patterns[0].Layout;
				foreach (var part in lay.PartsOnLayout)
					Assert.Equal(EResult.OK, new LaserAutotooler(part).DoTooling());
				var holes = lay.PartsOnLayout.SelectMany(a => a.CutTech.AllSteps.OfType<PlineCut>()).Where(a => ((E2Pline)a.Entity).Pline.IsCircle).ToList();
				Assert.NotEmpty(holes);
				Assert.All(holes, a => Assert.True(((E2Pline)a.Entity).Pline[0].Center.DistTo(a.Start) < 6, $"pierce at {a.Start}"));
				Assert.Equal(ECutStatus.OK, lay.GetWarnings() & (ECutStatus.PartFallingUnder | ECutStatus.PartOverlap | ECutStatus.OuterBeforeInner));
			}
			finally { Machine.Reload("97"); }
		}

		// Steel 2 mm on cut machine 97 (read as Machine.Get reads it, before its licence check), or on FNester's blank machine.
		static CutConfig SteelConfig(bool machine97)
		{
			if (!machine97)
				return new CutConfig("Steel", 2, new CutMachine(), Sheaf.EFilm.None, Sheaf.ETreatment.None);
			CutMachine mc;
			using (var s = BA.OpenRead("mc:97/machine.curl"))
				mc = (CutMachine)AuCurl.Load(s);
			mc.Id = "97";
			var config = new CutConfig("Steel", 2, mc, Sheaf.EFilm.None, Sheaf.ETreatment.None);
			using (var s = BA.OpenRead("mc:97/cutdbFactory.curl"))
				config.LaserPage = ((LaserDBBook)AuCurl.Load(s)).Pages.First(a => a.Material == "Steel");
			return config;
		}

		// No spot of the sheet (sampled each mm) lies inside two placed parts' outlines.
		static void AssertNoSpotInTwoParts(NestJob job)
		{
			foreach (var p in job.Patterns)
			{
				var parts = p.Layout.Children.Select(c => c.Tech.Dwg.OuterPline.Xformed(c.Xfm)).ToList();
				for (double x = 0.5; x < p.Sheet.Size.X; x++)
					for (double y = 0.5; y < p.Sheet.Size.Y; y++)
					{
						var pt = new Point2(x, y);
						Assert.True(parts.Count(a => a.Bound.Contains(pt) && a.Contains(pt) > 0) < 2, $"two parts cover ({x}, {y})");
					}
			}
		}

		// A 200 x 100 rectangle (1 off) and a disc of radius 35 (9 off, not turned), Steel 2 mm, on 300 x 200 sheets with
		// 5 mm margins and a bridge of 4, so that the filler fills the rectangles left beside the parts placed first: no
		// two placed outlines overlap.
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void Nesting_DiscsBesideARectangle_PlacesNoTwoPartsOnEachOther(bool machine97)
		{
			var job = NestBesideARectangle(machine97, "disc", "0\nCIRCLE\n8\n0\n10\n35\n20\n35\n40\n35\n", 9);

			Assert.Equal(10, job.Patterns.Sum(p => p.Qty * p.Layout.Children.Count()));
			AssertNoSpotInTwoParts(job);
		}

		// Nests the 200 x 100 rectangle (1 off) beside qty of the part the DXF entities draw (not turned), as above.
		static NestJob NestBesideARectangle(bool machine97, string name, string entities, int qty)
		{
			var dir = Engine.Dir;
			var job = new NestJob("", SteelConfig(machine97)) { Bridge = 4 };
			job.Sheets.Add(new NestSheet { Size = new Size2(300, 200), Margin = new Margin2("5,5,5,5"), Qty = 10 });
			var rect = job.CheckAndAddPart(Engine.OutlineDxf(dir, "rect", new[] { (0, 0), (200, 0), (200, 100), (0, 100) }), false).part;
			var dxf = Path.Combine(dir, name + ".dxf");
			File.WriteAllText(dxf, "0\nSECTION\n2\nENTITIES\n" + entities + "0\nENDSEC\n0\nEOF\n");
			var part = job.CheckAndAddPart(dxf, false).part;
			rect.Quantity.Min = rect.Quantity.Max = 1;
			part.Quantity.Min = part.Quantity.Max = qty;
			part.Rotate = NestPart.ERotationConstraints.D360;

			job.DoNesting();
			return job;
		}

		// The same rectangle and an obround of 100 x 40 (8 off, not turned): two 60 mm lines joined by half-circle arcs,
		// whose pixel maps must hold the arcs added to the straight middle, not bitten out of it.
		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void Nesting_ObroundsBesideARectangle_PlacesNoTwoPartsOnEachOther(bool machine97)
		{
			var job = NestBesideARectangle(machine97, "obround", Obround, 8);

			Assert.Equal(9, job.Patterns.Sum(p => p.Qty * p.Layout.Children.Count()));
			AssertNoSpotInTwoParts(job);
		}

		const string Obround = "0\nLWPOLYLINE\n8\n0\n90\n4\n70\n1\n" +
			"10\n20\n20\n0\n10\n80\n20\n0\n42\n1\n10\n80\n20\n40\n10\n20\n20\n40\n42\n1\n";

		// The obround job above on FNester's blank machine (behind the licence, a job on machine 97 opens without its
		// machine and is refused), saved as Flux.exe saves a nest job and opened as it opens one.
		[Fact]
		public void SavedNestJob_OpensWithItsMaterialPartsSheetsAndPatterns()
		{
			var job = NestBesideARectangle(false, "obround", Obround, 8);
			job.Filename = Path.Combine(Engine.Dir, "obrounds.fxjob");
			Assert.True(job.SaveFX(ESaveFX.NoThumbnail));
			// The job names no machine; the name another test's refused machine left here would refuse it as missing.
			Machine.Missing = null;

			var back = NestJob.LoadFX(job.Filename);

			Assert.Equal(("Steel", 2.0), (back.Config.MaterialName, back.Config.Thickness));
			Assert.Equal(new[] { ("rect", 1, 1), ("obround", 8, 8) }, back.Parts.Select(p => (p.Name, p.Quantity.Min, p.Quantity.Max)));
			Assert.Equal((300.0, 200.0, 10), (back.Sheets.Single().Size.X, back.Sheets.Single().Size.Y, back.Sheets.Single().Qty));
			Assert.Equal(2, back.Patterns.Count);
			Assert.All(back.Patterns, p => Assert.Same(back.Sheets[0], p.Sheet));
			Assert.All(back.Patterns.SelectMany(p => p.Elements), e => Assert.Contains(e.Part, back.Parts));
			IEnumerable<(int, string, double, double, double, int)> Placements(NestJob j) => j.Patterns.SelectMany(p =>
				p.Elements.Select(e => (p.Qty, e.Part.Name, e.Pt0.X, e.Pt0.Y, e.Angle, e.Qty)));
			Assert.Equal(Placements(job), Placements(back));
		}

		// A job of two parts exported to XML: each Part element is named after its part.
		[Fact]
		public void SaveXML_NamesEachPartElementAfterItsPart()
		{
			var dir = Engine.Dir;
			var job = new NestJob("plates", SteelConfig(false));
			job.Sheets.Add(new NestSheet { Size = new Size2(300, 200), Margin = new Margin2("5,5,5,5"), Qty = 1 });
			job.CheckAndAddPart(Engine.OutlineDxf(dir, "rect", new[] { (0, 0), (200, 0), (200, 100), (0, 100) }), false);
			job.CheckAndAddPart(Engine.OutlineDxf(dir, "square", new[] { (0, 0), (50, 0), (50, 50), (0, 50) }), false);

			Assert.Equal(new[] { "rect", "square" }, job.SaveXML().Elements("Part").Select(a => (string)a.Attribute("Name")));
		}

		// A Valdano .job whose placements are turned by 45 degrees, imported as Flux opens one: its part keeps free rotation.
		[Fact]
		public void ValdanoJobImport_WithPlacementsAt45Degrees_KeepsThePartsFreeToTurn()
		{
			var file = Path.Combine(Engine.Dir, "plates.job");
			File.WriteAllText(file, "<job><refcol name=\"NestingPartList\"><class>" +
				"<UnicodeString name=\"FilePath\" value=\"plate.geo\" /><UnicodeString name=\"Name\" value=\"plate.geo\" />" +
				"<long name=\"TotalNumberOfPartsMin\" value=\"1\" /><long name=\"TotalNumberOfPartsMax\" value=\"1\" /></class></refcol>" +
				"<ref name=\"NestingParameter\"><double name=\"WebX\" value=\"5\" /><double name=\"WebY\" value=\"5\" /></ref>" +
				"<double name=\"Angle\" value=\"45\" /></job>");

			var job = NestJob.LoadFX(file);

			Assert.Equal(NestPart.ERotationConstraints.Free, Assert.Single(job.Parts).Rotate);
		}

		// A part's quantity typed as text that is neither a number nor a range leaves the part's quantities as they were.
		[Fact]
		public void NestPartQuantityText_NotANumber_KeepsMinimumAndMaximum()
		{
			var part = new NestPart("plate", "plate.dxf", 2, 5);

			part.PartQtyDisplayTxt = "a few";

			Assert.Equal("2-5", part.PartQtyDisplayTxt);
		}

		// The part's own layout, as Flux's workflow panel makes it, takes its sheet from the factory quick-nest settings.
		[Fact]
		public void QuickNest_WithFactorySettings_PlacesThePartWithinTheSheetMargin()
		{
			var part = FX.LoadPart(Engine.Dxf(Engine.Dir, false));
			// Past DoCutTooling's licence check, on a machine without a laser book (a laser's is behind the licence),
			// so the settings fall through the machine to the factory's.
			part.Dwg.PrepareForCAM();
			part.CutTech = new FlatTech(part, new CutMachine());

			var lay = new Layout(part);

			Assert.NotEmpty(lay.PartPlacements);
			var m = lay.SheetMargin;
			Assert.True(new Bound2(m.Left, m.Bottom, lay.SheetSize.X - m.Right, lay.SheetSize.Y - m.Top).Contains(lay.ContentBound));
		}

		[Fact]
		public void CommandFile_ImportBendMachine_NeedsBMachineIni()
		{
			var dir = Engine.Dir;
			var file = Path.Combine(dir, "job.cmd");
			File.WriteAllLines(file, new[] { "[Header]", "Type=FLUXCOMMANDFILE", "Count=1", "[Command 1]", "Type=IMPORTBENDMC",
				"InputFolder=" + dir, "OutputRoot=" + Path.Combine(dir, "Machine") });

			Assert.False(CmdProcessor.Process(file, out _, out _));
			Assert.Contains("Status=1, No bmachine.ini found in input folder", File.ReadAllText(file));
		}

		[Fact]
		public void NestSheet_HoleInsideTheMarginsNearTheRightEdge_IsTakenFromTheArea()
		{
			// 400 x 300 with margins of 10: the usable area runs to x 390, and the hole lies at x 382 to 388.
			var sheet = new NestSheet { Size = new Size2(400, 300), Margin = new Margin2("10,10,10,10") };
			sheet.SheetContours = System.Collections.Immutable.ImmutableArray.Create(Pline.MakeRectangle(382, 100, 388, 110));

			Assert.False(sheet.IsSimpleRectangle);
			Assert.Equal(400 * 300 - 6 * 10, sheet.Area, 6);
		}

		// A trim job with no part to cut (its CAM holds no subpart, as when its only model is the blank): the
		// program is written with no moves.
		[Fact]
		public void TrimCode_OfAJobWithoutCuts_IsWrittenWithoutMoves()
		{
			var dir = Engine.Dir;
			var part = FX.LoadPart(Engine.Dxf(dir));
			Assert.Equal(EResult.OK, TrimTech.Make(part, new TrimMachine(), EDoFlags.Default));
			const System.Reflection.BindingFlags inside = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
			var cam = Activator.CreateInstance(typeof(TrimJobCAM), inside, null, new object[] { part.TrimTech }, null);
			typeof(TrimTech).GetField("_trimJobTech", inside).SetValue(part.TrimTech, cam);

			var file = Path.Combine(dir, "plate.din");
			part.TrimTech.GenNcToFile(file);

			var lines = File.ReadAllLines(file);
			Assert.Equal("M30", lines.Last());
			Assert.DoesNotContain(lines, a => a.StartsWith("G01"));
		}
	}
}
