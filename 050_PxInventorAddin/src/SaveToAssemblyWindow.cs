using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Interop;

namespace PxInventor.Addin;

/// <summary>
/// Lists the parts of an assembly with their counts; each can be given a raw material and a customer.
/// It also asks how many assemblies to produce and whether to make a job of them.
/// </summary>
public class SaveToAssemblyWindow : Window
{
    private readonly SaveToAssemblyDTO mData;
    private readonly TextBox mUnits = new() { Text = "1", Width = 60, Margin = new Thickness(4, 0, 12, 0) };
    private readonly CheckBox mMakeJob = new() { Content = "Make assembly job", VerticalAlignment = VerticalAlignment.Center };
    private bool mOkClicked;

    private SaveToAssemblyWindow(RunDialogDTO data)
    {
        mData = (SaveToAssemblyDTO)data.WindowData;
        Title = "Save to Fennoza";
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(8) };
        var grid = SaveToPartWindow.NewGrid(mData.AssemblyPartInstances);
        grid.Columns.Add(new DataGridTextColumn { Header = "Part", Binding = new Binding(nameof(PartInstance.InstanceName)), IsReadOnly = true });
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "Sheet metal", Binding = new Binding(nameof(PartInstance.IsSheetMetal)), IsReadOnly = true });
        grid.Columns.Add(new DataGridTextColumn { Header = "Quantity", Binding = new Binding(nameof(PartInstance.Quantity)), IsReadOnly = true });
        grid.Columns.Add(SaveToPartWindow.RawMaterialColumn(mData.AssemblyPartInstances.FirstOrDefault()?.PxRawMaterials));
        grid.Columns.Add(new DataGridTextColumn { Header = "Customer", Binding = new Binding(nameof(PartInstance.Customer)) });
        panel.Children.Add(grid);

        var units = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        units.Children.Add(new TextBlock { Text = "Units to produce", VerticalAlignment = VerticalAlignment.Center });
        units.Children.Add(mUnits);
        units.Children.Add(mMakeJob);
        panel.Children.Add(units);
        panel.Children.Add(SaveToPartWindow.OkCancel(this, () => mOkClicked = true));
        Content = panel;
    }

    /// <summary>
    /// On OK the listed parts become the instances SavePartsToFennoza saves. A units value that is
    /// not a positive number counts as 1.
    /// </summary>
    public static RunDialogResponseDTO RunDialog(RunDialogDTO data)
    {
        var win = new SaveToAssemblyWindow(data);
        new WindowInteropHelper(win).Owner = data.WindowHandle;
        win.ShowDialog();

        var parts = win.mData.AssemblyPartInstances.Cast<PartInstance>().ToList();
        if (win.mOkClicked)
            SharedData.It.SelectedInstances = parts;
        return new RunDialogResponseDTO
        {
            OkClicked = win.mOkClicked,
            PartInstances = parts,
            UnitsToProduce = int.TryParse(win.mUnits.Text, out var n) && n > 0 ? n : 1,
            MakeAssemblyJob = win.mMakeJob.IsChecked
        };
    }
}
