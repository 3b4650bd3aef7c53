/*
 * Shows a centred language picker with the branding logo; picking a language applies and saves it,
 * then closes the window.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using Flux.UI;

namespace Flux.App;

public partial class PickLanguage : Window
{
    public PickLanguage()
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        InitializeComponent();

        mLogo.Source = UI.GetFluxImage(Permit.Logo);

        // No drop shadow is drawn on the Valdano and Taldelor logos.
        if (!Permit.Valdano && !Permit.Taldelor)
        {
            mLogo.Effect = new DropShadowEffect()
            {
                Opacity = 0.25,
                BlurRadius = 3,
                ShadowDepth = 5,
            };
        }

        mBorder.Background = FBrush.DlgBgrd;
        this.SetFont(Theme.EFont.BigBold);

        mList.ItemsSource = FX.Languages
            .Select(a => a.Item2).ToList();

        // The list holds only the Item2 values of FX.Languages, so SelectedIndex maps back to the
        // same entry to get its ELanguage. Any selection change closes the window, and an index of
        // -1 closes it without changing the language.
        mList.SelectionChanged += (s, e) =>
        {
            int i = mList.SelectedIndex;

            if (i >= 0)
            {
                ELanguage lang = FX.Languages[i].Item1;
                FX.SetLanguage(lang, saveSettings: true);
            }

            Close();
        };
    }
}
