/*
 * Builds a dialog with one checkbox for each static bool property of Experimental that carries a
 * NomAttribute, and binds each box to its property in both directions. Toggling a box writes the
 * property at once, so the close handler decides the outcome: on cancel it calls
 * Experimental.Load, and otherwise it calls Experimental.Save and then Machine.UnloadAll.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Flux.UI;

namespace Flux.App;

internal class EditExperimental : FXWindow
{
    public EditExperimental()
    {
        Init("Experimental", EFlag.ActionHelp | EFlag.ActionInvert | EFlag.FixedSize | EFlag.DialogOnly);

        TextBlock msg = new()
        {
            Text = "Disclaimer: These experimental features are not full tested,\n" + "and are not yet supported for production use.",
            Margin = new Thickness(0, 4, 0, 8),
        };

        Panel.Add(msg);

        CheckBox[] explist =
        [
            .. typeof(Experimental).GetProperties().Select(pi =>
            {
                // A property without a NomAttribute, or not of type bool, yields null and is
                // dropped by NonNull. GetValue(null) reads each property as a static one.
                NomAttribute? a = pi.GetCustomAttribute<NomAttribute>();

                if (a == null || pi.PropertyType != typeof(bool))
                    return null;

                CheckBox cb = new()
                {
                    Content = a.Str,
                    IsChecked = (bool)pi.GetValue(null)!,
                };

                cb.Checked += (_, _) => pi.SetValue(null, true);
                cb.Unchecked += (_, _) => pi.SetValue(null, false);
                return cb;
            }).NonNull(),
        ];

        foreach (CheckBox cb in explist)
        {
            string s = (string)cb.Content;
            // A '~' splits the label: "Display~Grid lines" adds a bold heading "Display" above a
            // checkbox that reads "Grid lines". Each such label adds its own heading, even when it
            // repeats the one before.
            var i = s.IndexOf('~');

            if (i != -1)
            {
                Panel.Add(new TextBlock()
                {
                    Text = s[..i],
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 4, 0, 2),
                });

                cb.Content = s[(i + 1)..];
            }

            Panel.Add(cb);
        }

        Panel.Add(new Border() { Height = 8 });
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (Cancelled)
            Experimental.Load();
        else
        {
            Experimental.Save();
            Machine.UnloadAll();
        }
    }
}
