/*
 * Edits a product's variant options and the variants generated from them. Each VariantOptionRow
 * keeps ValuesText as its source of truth and rebuilds its chips from the matching preset plus the
 * chosen values; ticking a chip rewrites ValuesText. Every row change calls Changed, which the
 * editor wires to Recount. The editor builds MaxOptions rows up front, and Picked feeds both the
 * live count and generation. After generating or saving, rows are reloaded from VariantService and
 * a ProductsChangedMessage is broadcast.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>
/// One option — e.g. "Size" with values "7 | 7.5 | 8" — as checkbox chips: tick the
/// values to use (no retyping; the only manual option is a value the preset list lacks).
/// </summary>
public partial class VariantOptionRow : ObservableObject
{
    public int Index { get; init; }
    public string Header => L.F("نوع الاختلاف {0}", Index + 1);
    public List<string> PresetNames => _presets().Select(p => p.Name).ToList();

    /// <summary>
    /// Held as a delegate so the row always reads the editor's current list, including after
    /// ManagePresets replaces it.
    /// </summary>
    readonly Func<List<VariantOption>> _presets;
    public Action? Changed { get; set; }
    /// <summary>
    /// True only while Toggle writes ValuesText, so OnValuesTextChanged skips Rebuild and leaves
    /// the existing chips in place.
    /// </summary>
    bool _sync;

    /// <summary>The chosen values: the ticked chips plus anything typed that has no chip.</summary>
    public List<string> Values => VariantService.SplitValues(ValuesText);
    /// <summary>
    /// A row counts only with a non-blank trimmed name and at least one value.
    /// </summary>
    public bool IsFilled => Name.Trim() != "" && Values.Count > 0;

    /// <summary>The preset's values as chips — tick the ones to use (colors carry a dot).</summary>
    public ObservableCollection<VariantChip> Chips { get; } = new();
    public bool HasPresetValues => Chips.Count > 0;

    [ObservableProperty] bool _isShown;
    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _valuesText = "";

    public VariantOptionRow(Func<List<VariantOption>> presets) => _presets = presets;

    /// <summary>Chip per preset value (ticked when already chosen); values outside the
    /// preset stay as plain ticked chips so nothing gets lost.</summary>
    public void Rebuild()
    {
        // The preset is matched case-insensitively on the trimmed name; with no match, only the
        // chosen values become chips.
        var preset = _presets().FirstOrDefault(p => string.Equals(p.Name, Name.Trim(), StringComparison.OrdinalIgnoreCase));
        var chosen = Values;
        // Preset values come first in preset order, then chosen values the preset lacks. For
        // example, preset Size "7, 7.5, 8" with chosen "8, 9" gives chips 7, 7.5, 8, 9, with 8 and
        // 9 ticked.
        var order = (preset?.Values ?? new()).Concat(chosen.Where(v => preset == null || !preset.Values.Contains(v))).ToList();
        Chips.Clear();
        foreach (var v in order)
        {
            // A non-null swatch string is converted into a brush for the chip's colour dot.
            var sw = VariantService.Swatch(v);
            Chips.Add(new VariantChip { Value = v, IsOn = chosen.Contains(v), Toggled = Toggle,
                Swatch = sw == null ? null : new SolidColorBrush((Color)ColorConverter.ConvertFromString(sw)!) });
        }
        OnPropertyChanged(nameof(HasPresetValues));
    }

    public void RefreshPresets()
    {
        Rebuild();
        OnPropertyChanged(nameof(PresetNames));
    }

    void Toggle(VariantChip c)
    {
        // Values re-splits ValuesText, so the list is rebuilt from the text on each toggle, and a
        // newly ticked value is appended at the end.
        var list = Values;
        if (c.IsOn && !list.Contains(c.Value)) list.Add(c.Value);
        else if (!c.IsOn) list.Remove(c.Value);
        _sync = true;
        ValuesText = string.Join("، ", list);
        _sync = false;
    }

    [RelayCommand]
    private void SelectAll()
    {
        var preset = _presets().FirstOrDefault(p => string.Equals(p.Name, Name.Trim(), StringComparison.OrdinalIgnoreCase));
        // Preset values first, then values already chosen, with duplicates dropped; _sync is false
        // here, so the rebuild ticks every chip.
        ValuesText = string.Join("، ", (preset?.Values ?? new()).Concat(Values).Distinct());
    }
    [RelayCommand] private void Clear() => ValuesText = "";

    /// <summary>
    /// A new name can match a different preset, so the chips are rebuilt before the editor
    /// recounts.
    /// </summary>
    partial void OnNameChanged(string value)
    {
        Rebuild();
        Changed?.Invoke();
    }
    partial void OnValuesTextChanged(string value)
    {
        if (!_sync) Rebuild();
        Changed?.Invoke();
    }
}

/// <summary>One variant row: editable barcode/price/active; the combination header is fixed once saved.</summary>
public partial class VariantRowVm : ObservableObject
{
    public int Id { get; init; }
    public string Label { get; init; } = "";
    public string StockText { get; init; } = "";
    [ObservableProperty] private string _barcode = "";
    [ObservableProperty] private decimal _price;
    [ObservableProperty] private bool _active = true;
}

/// <summary>Editing view-model: generate a new combination set for a variantable product, then save barcode/price/active per row.</summary>
public partial class VariantEditorViewModel : ObservableObject
{
    [ObservableProperty] private List<VariantRowVm> _rows = new();

    /// <summary>
    /// Rows is always replaced as a whole list, so this is where the computed HasRows and Summary
    /// get their notifications.
    /// </summary>
    partial void OnRowsChanged(List<VariantRowVm> value)
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(Summary));
    }
    public bool HasRows => Rows.Count > 0;

    [ObservableProperty] private string _countText = "";
    [ObservableProperty] private bool _tooMany;
    public bool CanAddOption => Options.Any(o => !o.IsShown);

    /// <summary>
    /// Zero means the product has not been saved yet; Generate and SaveRows return early until
    /// GenerateFor sets it.
    /// </summary>
    int _masterId;
    public bool IsNew => _masterId == 0;
    public string Summary => HasRows ? L.F("{0} شكل", Rows.Count) : L.T("اختياري — للملابس والأحذية والإكسسوارات وغيرها");
    List<VariantOption> _presets = VariantService.Presets();

    public VariantEditorViewModel(Product? master)
    {
        _masterId = master?.Id ?? 0;
        var existing = master == null ? new List<VariantOption>() : VariantService.Options(master);
        for (var i = 0; i < VariantService.MaxOptions; i++)
        {
            var ex = existing.ElementAtOrDefault(i);
            // Uses the existing option's name. When the product has no options, the first two rows
            // take the first two preset names and the others stay empty. A row starts visible if
            // it is the first row or has a name.
            var name = ex?.Name ?? (existing.Count == 0 && i < 2 ? _presets.ElementAtOrDefault(i)?.Name ?? "" : "");
            var row = new VariantOptionRow(() => _presets) { Index = i, Changed = Recount, Name = name,
                ValuesText = ex == null ? "" : string.Join("، ", ex.Values), IsShown = i == 0 || name != "" };
            Options.Add(row);
        }
        LoadRows();
        Recount();
    }

    public ObservableCollection<VariantOptionRow> Options { get; } = new();

    /// <summary>Filled picked options — the same filter the generator uses.</summary>
    public List<VariantOption> Picked => Options.Where(o => o.IsShown && o.IsFilled).Select(o => new VariantOption(o.Name.Trim(), o.Values)).ToList();
    public bool Any => Picked.Count > 0;

    /// <summary>Live count from the editor state — shown as the user types.</summary>
    void Recount()
    {
        var filled = Picked;
        // Product of value counts: 3 sizes and 4 colours give 12. Aggregate on an empty list gives
        // 1, which is why an empty selection is handled separately.
        var n = filled.Aggregate(1, (a, o) => a * o.Values.Count);
        TooMany = filled.Count > 0 && n > VariantService.MaxVariants;
        CountText = filled.Count == 0 ? "" : L.F("هيتعمل {0} شكل", n) + (TooMany ? " — " + L.F("أكتر من الحد ({0})", VariantService.MaxVariants) : "");
    }

    void LoadRows()
    {
        // Only active variants are loaded for editing.
        Rows = _masterId == 0 ? new() : VariantService.Variants(_masterId, activeOnly: true)
            .Select(v => new VariantRowVm { Id = v.Id, Label = VariantService.Label(v), StockText = v.StockText,
                Barcode = v.Barcode ?? "", Price = v.SellPrice, Active = v.IsActive }).ToList();
    }

    [RelayCommand]
    private void AddOption()
    {
        // Reveals the first hidden row. CanAddOption is computed, so it has to be re-announced by
        // hand.
        var next = Options.FirstOrDefault(x => !x.IsShown);
        if (next != null) next.IsShown = true;
        OnPropertyChanged(nameof(CanAddOption));
    }

    /// <summary>Generates for the given (just-saved) master id and reloads the rows.</summary>
    public int? GenerateFor(int masterId)
    {
        int? n = null;
        // n is assigned inside the lambda. If Guard.Run reports failure, the master id and rows
        // stay as they were and null is returned.
        if (!Guard.Run(() => n = VariantService.Generate(masterId, Picked))) return null;
        _masterId = masterId;
        LoadRows();
        return n;
    }

    [RelayCommand]
    private void Generate()
    {
        if (_masterId == 0) return;
        if (!Any) { Dialogs.Error(L.T("اكتب اختيار واحد على الأقل (زي المقاس أو اللون) وقيمه")); return; }
        // The message is sent and the count shown only when generation succeeded.
        if (GenerateFor(_masterId) is int made)
        {
            WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
            Dialogs.Info(L.F("اتعمل {0} شكل جديد ✓", made));
        }
    }

    [RelayCommand]
    private void SaveRows()
    {
        if (_masterId == 0 || Rows.Count == 0) return;
        // Every loaded row is sent as a VariantEdit carrying its id, price, barcode and active
        // flag.
        if (!Guard.Run(() => VariantService.SaveVariants(_masterId, Rows.Select(r => new VariantEdit(r.Id, r.Price, r.Barcode, r.Active)))))
            return;   // a duplicate-barcode error shouldn't throw away the rest of the edit
        LoadRows();
        WeakReferenceMessenger.Default.Send(new ProductsChangedMessage());
        Dialogs.Info(L.T("تم حفظ الأشكال"));
    }

    [RelayCommand]
    private void ManagePresets()
    {
        // Presets are reloaded only when the dialog reports a change. The rows pick up the new
        // list through their delegate, and RefreshPresets rebuilds their chips and name lists.
        if (!Views.VariantPresetsWindow.Edit()) return;
        _presets = VariantService.Presets();
        foreach (var o in Options) o.RefreshPresets();
    }
}
