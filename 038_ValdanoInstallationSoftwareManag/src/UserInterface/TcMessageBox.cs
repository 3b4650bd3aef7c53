using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Valdano.Installation.Interfaces;

namespace Valdano.Installation.UserInterface
{
	/// <summary>
	/// The installation's message box: title, text, optional details and one button per offered
	/// choice. Closing the window without a button gives Cancel (or Abort when Cancel is not offered).
	/// </summary>
	public static class TcMessageBox
	{
		private static readonly (TeUserInteractionChoices choice, TeUserInteractionResult result, string text)[] buttons =
		{
			(TeUserInteractionChoices.Ok, TeUserInteractionResult.Ok, "OK"),
			(TeUserInteractionChoices.Yes, TeUserInteractionResult.Yes, "Yes"),
			(TeUserInteractionChoices.No, TeUserInteractionResult.No, "No"),
			(TeUserInteractionChoices.NoToAll, TeUserInteractionResult.NoToAll, "No to all"),
			(TeUserInteractionChoices.Retry, TeUserInteractionResult.Retry, "Retry"),
			(TeUserInteractionChoices.TryAgain, TeUserInteractionResult.TryAgain, "Try again"),
			(TeUserInteractionChoices.Continue, TeUserInteractionResult.Continue, "Continue"),
			(TeUserInteractionChoices.Ignore, TeUserInteractionResult.Ignore, "Ignore"),
			(TeUserInteractionChoices.Abort, TeUserInteractionResult.Abort, "Abort"),
			(TeUserInteractionChoices.Cancel, TeUserInteractionResult.Cancel, "Cancel"),
			(TeUserInteractionChoices.Close, TeUserInteractionResult.Close, "Close"),
		};

		public static TeUserInteractionResult Show(string title, string text, string details, TeUserInteractionChoices choices, TeMessageBoxIcons icon)
		{
			var result = choices.HasFlag(TeUserInteractionChoices.Cancel) ? TeUserInteractionResult.Cancel : TeUserInteractionResult.Abort;
			var window = new Window
			{
				Title = icon == TeMessageBoxIcons.None ? title : title + " (" + icon + ")",
				SizeToContent = SizeToContent.WidthAndHeight,
				MaxWidth = 800,
				WindowStartupLocation = WindowStartupLocation.CenterScreen,
				ResizeMode = ResizeMode.NoResize,
			};
			var panel = new StackPanel { Margin = new Thickness(12) };
			panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) });
			if (!string.IsNullOrEmpty(details))
			{
				panel.Children.Add(new Expander
				{
					Header = "Details",
					Content = new TextBox { Text = details, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 300, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
				});
			}
			var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
			foreach (var button in buttons.Where(b => choices.HasFlag(b.choice)))
			{
				var answer = button.result;
				var control = new Button { Content = button.text, MinWidth = 80, Margin = new Thickness(4, 0, 0, 0) };
				control.Click += (sender, e) =>
				{
					result = answer;
					window.Close();
				};
				row.Children.Add(control);
			}
			panel.Children.Add(row);
			window.Content = panel;
			window.ShowDialog();
			return result;
		}
	}
}
