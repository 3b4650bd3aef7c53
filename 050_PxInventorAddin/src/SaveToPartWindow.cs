using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;

namespace PxInventor.Addin;

/// <summary>
/// Lists the instances of a part to save to Fennoza: each can be ticked and given a raw material.
/// </summary>
public class SaveToPartWindow : Window
{
    private readonly SaveToPartDTO mData;
    private bool mOkClicked;

    private SaveToPartWindow(RunDialogDTO data)
    {
        mData = (SaveToPartDTO)data.WindowData;
        if (mData.ShouldSaveAllConfig)
            mData.PartInstances.ForEach(x => x.IsInstanceSelected = true);

        Title = $"Save to Fennoza - {mData.PartName}";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(8) };
        panel.Children.Add(new TextBlock { Text = $"{mData.PartType}: {mData.PartName}    Material: {mData.MappedMaterial ?? "-"}", Margin = new Thickness(0, 0, 0, 6) });
        var grid = NewGrid(mData.PartInstances);
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Save", Binding = new Binding(nameof(PartInstance.IsInstanceSelected)) });
        grid.Columns.Add(new DataGridTextColumn { Header = "Part", Binding = new Binding(nameof(PartInstance.InstanceName)), IsReadOnly = true });
        grid.Columns.Add(RawMaterialColumn(mData.PxRawMaterials));
        panel.Children.Add(grid);
        panel.Children.Add(OkCancel(this, () => mOkClicked = true));
        Content = panel;
    }

    public static RunDialogResponseDTO RunDialog(RunDialogDTO data)
    {
        var win = new SaveToPartWindow(data);
        new WindowInteropHelper(win).Owner = data.WindowHandle;
        win.ShowDialog();
        return new RunDialogResponseDTO { OkClicked = win.mOkClicked, PartInstances = win.mData.PartInstances };
    }

    internal static DataGrid NewGrid(System.Collections.IEnumerable items) =>
        new() { AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, MaxHeight = 400, ItemsSource = items };

    internal static DataGridColumn RawMaterialColumn(System.Collections.IEnumerable rawMaterials) =>
        new DataGridComboBoxColumn { Header = "Raw material", ItemsSource = rawMaterials, SelectedItemBinding = new Binding(nameof(PartInstance.MappedPxMaterial)) };

    /// <summary>
    /// OK runs onOk and closes the window; Cancel only closes it.
    /// </summary>
    internal static UIElement OkCancel(Window win, Action onOk)
    {
        var ok = new System.Windows.Controls.Button { Content = "OK", Width = 80, Margin = new Thickness(4), IsDefault = true };
        var cancel = new System.Windows.Controls.Button { Content = "Cancel", Width = 80, Margin = new Thickness(4), IsCancel = true };
        ok.Click += (s, e) =>
        {
            onOk();
            win.Close();
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        return buttons;
    }
}
