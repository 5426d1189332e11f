/*
 * Edits the product variant preset lists in a grid of rows copied from VariantService.Presets,
 * with each preset's values joined into one editable cell. Save splits every row back with
 * VariantService.SplitValues and stores the whole list at once, while reset stores null and
 * refills the grid from the service. Edit opens the window modally and reports whether anything
 * changed.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

/// <summary>
/// نافذة قوايم مواصفات المنتج — تعدل القوايم اللي بتظهر في خانة "المواصفات" في الفواتير:
/// القائمة + القيم (مفصولة في نفس الخانة).
/// </summary>
public partial class VariantPresetsWindow : Window
{
    /// <summary>
    /// The grid edits these rows only; nothing reaches the service until save or reset.
    /// </summary>
    private readonly ObservableCollection<PresetRow> _rows = new();

    public VariantPresetsWindow()
    {
        InitializeComponent();
        Fill(VariantService.Presets());
        PresetsGrid.ItemsSource = _rows;
    }

    private void Fill(IEnumerable<VariantOption> list)
    {
        _rows.Clear();
        foreach (var v in list) _rows.Add(new PresetRow { Name = v.Name, Values = string.Join("، ", v.Values) });
    }

    /// <summary>يفتح نافذة التعديل. true لو اتحفظ أو اتعمل "رجع للأصل".</summary>
    public static bool Edit()
    {
        // Owned by the active window, falling back to the main window.
        var win = new VariantPresetsWindow
        {
            Owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive)
                    ?? System.Windows.Application.Current.MainWindow,
        };
        // A reset counts as a change even when the window is then cancelled.
        return win.ShowDialog() == true || win._reset;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var row = new PresetRow();
        _rows.Add(row);
        PresetsGrid.ScrollIntoView(row);
        PresetsGrid.SelectedItem = row;
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // Each delete button carries its row in Tag.
        if (sender is System.Windows.FrameworkElement { Tag: PresetRow row }) _rows.Remove(row);
    }

    private void OnReset(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(L.T("ترجيع القوايم الأصلية؟ تعديلاتك هتتمسح"))) return;
        if (!Guard.Run(() => VariantService.SavePresets(null))) return;
        _reset = true;                                       // رجوع للأصل = تغيير محسوب، حتى لو القفل كنسل
        Fill(VariantService.Presets());
    }

    private bool _reset;

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Pushes a cell still in edit into its row first, or the last typed value would be lost.
        PresetsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        // DialogResult closes the window only after a successful save; on failure it stays open.
        if (Guard.Run(() => VariantService.SavePresets(_rows.Select(r => new VariantOption(r.Name, VariantService.SplitValues(r.Values))).ToList())))
            DialogResult = true;
    }

    /// <summary>سطر تحرير: اسم القائمة + قيمها.</summary>
    public partial class PresetRow : ObservableObject
    {
        [ObservableProperty] private string _name = "";
        [ObservableProperty] private string _values = "";
    }
}
