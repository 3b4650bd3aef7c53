using Flux;
using Xunit;

namespace Flux.Tests
{
	/// <summary>
	/// User edits of the laser book and of the settings' rule arrays, saved and read back as a new run reads them. The
	/// user's data folder (home: and the machine folders) is a folder of the test's own.
	/// </summary>
	public class SavedSettingsTests
	{
		static readonly string sData;

		static SavedSettingsTests()
		{
			Engine.Start();
			sData = Engine.Dir;
			FX.SetTempDataDir(sData);
			BA.AddStmLocator(new FileStmLocator("home:", sData) { Priority = 4 });
		}

		// On cut machine 130001, PartGap 7.5 on page 2 and an approach angle of 33 on its first condition, saved with
		// LaserDBBook.Save: after LaserDBBook.Unload the book is read again from the factory book and the user's changes,
		// as a new run reads it, and holds both values; the other pages keep the factory values.
		[Fact]
		public void LaserBook_EditSaved_ReadsBackAfterUnload()
		{
			// The machine as Machine.Get has it once its licence check has passed.
			LaserLayoutTests.KeptMachine("130001");
			try
			{
				var book = LaserDBBook.Get("130001");
				var page = book.Pages.Single(a => a.Id == 2);
				new LaserDBPageSettings(page).PartGap = 7.5f;
				new LaserConditionSettings(page.Conds[0], page).AppAngle = 33;
				book.Save();
				LaserDBBook.Unload("130001");

				var back = LaserDBBook.Get("130001");
				Assert.NotSame(book, back);
				var page2 = back.Pages.Single(a => a.Id == 2);
				Assert.Equal((7.5f, 33f), (new LaserDBPageSettings(page2).PartGap, new LaserConditionSettings(page2.Conds[0], page2).AppAngle));
				var page1 = back.Pages.Single(a => a.Id == 1);
				Assert.NotEqual(7.5f, new LaserDBPageSettings(page1).PartGap);
			}
			finally
			{
				LaserDBBook.Unload("130001");
				Machine.Reload("130001");
			}
		}

		// Layer-use, finishing, wire-joint and marking rules set in the settings and saved as FX.SaveSettings saves them
		// come back when the saved file is read as FX.Settings reads it at the start of a run.
		[Fact]
		public void Settings_RulesSaved_ReadBackFromTheFile()
		{
			var file = Path.Combine(sData, "settings.curl");
			try
			{
				var set = FX.Settings;
				set.IO.LayerUses = new[] { new LayerUse { Name = "MARK*", Color = Color32.Red, Use = Layer2.EUse.Mark } };
				set.Cut.FinishRules = new[] { new FinishRule { ContFlags = FinishRule.EContourFlags.Inner, Size = new Size2(5, 5), Action = EAfterCut.ScrapCut } };
				set.Cut.WirejointSets = new[] { new WireSet { Width = 0.4f, Spacing = 120, Mask = 3, Min = 1, Max = 4 } };
				var mark = new TextMarkRule { TextExp = "{PartName}", Orientation = TextMarkRule.ETextMarkOrientation.LongSide, Height = 5 };
				new LaserCAMSettings(set.Site).MarkingRules = new[] { mark };
				using (var wr = new StreamWriter(file))
					set.Save(wr, true);

				var data = new Dictionary<SH, object>();
				using (var stm = File.OpenRead(file))
					Sheaf.Load(stm, data);
				var back = new FluxSettings(new SheafHolder("This Installation (Application Defaults)", data, null));

				var use = Assert.Single(back.IO.LayerUses);
				Assert.Equal(("MARK*", Color32.Red, Layer2.EUse.Mark), (use.Name, use.Color, use.Use));
				var rule = Assert.Single(back.Cut.FinishRules);
				Assert.Equal((FinishRule.EContourFlags.Inner, 5.0, EAfterCut.ScrapCut), (rule.ContFlags, rule.Size.X, rule.Action));
				var wire = Assert.Single(back.Cut.WirejointSets);
				Assert.Equal((0.4f, 120f, 3, (short)1, (short)4), (wire.Width, wire.Spacing, wire.Mask, wire.Min, wire.Max));
				Assert.True(TextMarkRule.AreEqual(new[] { mark }, new LaserCAMSettings(back.Site).MarkingRules));
			}
			finally
			{
				// The next use reads the settings of the run again.
				FX.Settings = null;
			}
		}
	}
}
