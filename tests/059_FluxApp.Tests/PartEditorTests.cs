using System.Globalization;
using System.Text;
using Flux;
using Xunit;

/// <summary>
/// The part editor behind a document tab of the main window: closing a changed part. (Saving
/// writes a thumbnail through WPF imaging, which does not run here.)
/// </summary>
public class PartEditorTests
{
	static PartEditorTests()
	{
		Hub.RunAegisDlg = _ => { };
		FX.Init();
	}

	/// <summary>A 100 x 60 plate read from a DXF the test writes into its own folder.</summary>
	static Part Plate(out string dir)
	{
		dir = Path.Combine(Path.GetTempPath(), "fluxeditor-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		var sb = new StringBuilder();
		void G(int c, object v) => sb.Append(c).Append('\n').Append(Convert.ToString(v, CultureInfo.InvariantCulture)).Append('\n');
		G(0, "SECTION"); G(2, "ENTITIES");
		G(0, "LWPOLYLINE"); G(8, "0"); G(90, 4); G(70, 1);
		foreach (var (x, y) in new[] { (0, 0), (100, 0), (100, 60), (0, 60) }) { G(10, x); G(20, y); }
		G(0, "ENDSEC"); G(0, "EOF");
		var file = Path.Combine(dir, "plate.dxf");
		File.WriteAllText(file, sb.ToString());
		return FX.LoadPart(file);
	}

	// Closing a tab (MainWindow.CloseEditor -> editor.Closing): a changed part asks first;
	// cancel keeps it open, "no" closes it unsaved; an unchanged part closes without asking.
	[Fact]
	public void ClosingAChangedPartAsksFirst()
	{
		var editor = new PartEditor(Plate(out string dir));
		editor.Part.Info.FileName = Path.Combine(dir, "plate.fx");
		editor.Part.IsDirty = true;
		int answer = -1, asked = 0;
		Hub.BigChooser = (title, text, options, def, flag, arg) => { asked++; return answer; };
		try
		{
			Assert.False(editor.Closing());
			answer = 1;
			Assert.True(editor.Closing());
			Assert.False(File.Exists(editor.Part.Info.FileName));
			editor.Part.IsDirty = false;
			Assert.True(editor.Closing());
			Assert.Equal(2, asked);
		}
		finally
		{
			Hub.BigChooser = null;
		}
	}
}
