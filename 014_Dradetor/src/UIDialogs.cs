using Dradetor.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Dradetor
{
	/// <summary>Picks a colour by name or #RRGGBB (UI.ChooseColor); Cancel keeps the input colour.</summary>
	internal class ColorChooser : PXWindow
	{
		readonly Color32 mInput;
		readonly TextBox mText;

		public ColorChooser(Window owner, Color32 input)
		{
			Owner = owner;
			mInput = input;
			Init("", EFlag.OKButton | EFlag.CancelButton | EFlag.SizeToContent | EFlag.CloseOnEsc | EFlag.CloseOnEnter);
			Panel.Add(mText = new TextBox { Text = input.ToString(), MinWidth = 160 }.SetMargin(8));
		}

		public Color32 Color {
			get {
				if (Cancelled) return mInput;
				try { return new Color32(mText.Text.Trim()); }
				catch (FormatException) { return mInput; }
			}
		}
	}

	/// <summary>Picks one of a list of strings (UI.PickOne); Selection is its index.</summary>
	internal class SimplePicker : PXWindow
	{
		readonly ListBox mList = new ListBox { MinWidth = 200, MaxHeight = 500 };

		public SimplePicker(IEnumerable<string> choices, int nDefault, bool enumerate, Window owner)
		{
			Owner = owner;
			Init("", EFlag.SizeToContent | EFlag.CloseOnEsc | EFlag.CloseOnEnter);
			// enumerate numbers the entries 1, 2, 3...
			choices.Select((x, i) => enumerate ? $"{i + 1}. {x}" : x).ForEach(x => mList.Items.Add(x));
			mList.SelectedIndex = nDefault;
			mList.MouseDoubleClick += (a, b) => { Cancelled = false; Close(); };
			Panel.Add(mList);
		}

		public bool WasEscapePressed => Cancelled;

		public int Selection => mList.SelectedIndex;
	}
}
