/*
 * Shows a fixed-size, closable dialog, centred on screen, listing third-party component credits in
 * a read-only wrapped text box.
 */
using System.Windows;
using System.Windows.Controls;
using Flux.UI;

namespace Flux.App;

internal class CreditsDlg : FXWindow
{
    public CreditsDlg()
    {
        Init("Third party components", EFlag.FixedSize | EFlag.CloseableDialog);
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        TextBox text = new()
        {
            Width = 600,
            Height = 400,
            Margin = new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            IsReadOnly = true,
            Text = BA.OpenRead("wad:misc/credits.txt").ReadAllText(),
            BorderThickness = new Thickness(0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
        };

        Panel.Add(text);
    }
}
