/*
 * Backs the tables board. Refresh pulls table states and open orders from OrderService, fills
 * Tables filtered by the selected area and Others with open orders that have no table, then
 * recomputes the busy count and open total. Refresh runs on construction, on every Area change and
 * on each ProductsChangedMessage. The open commands load nothing themselves; they send an
 * OpenOrderMessage for another recipient to handle. The move and add commands refresh only when
 * Guard.Run reports success.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

// لوحة الترابيزات: اختيار صالة، فتح ونقل الطلبات، وإضافة ترابيزات.
public partial class TablesViewModel : ObservableObject, IRecipient<ProductsChangedMessage>
{
    [ObservableProperty] private string _area;
    [ObservableProperty] private int _busyCount;
    [ObservableProperty] private decimal _openTotal;
    public ObservableCollection<TableState> Tables { get; } = new();
    public ObservableCollection<OpenOrder> Others { get; } = new();
    public List<string> Areas { get; private set; } = new();
    public bool CanManage { get; } = Session.Can(Perm.TablesManage);
    public bool CanSetup { get; } = Session.Can(Perm.SettingsManage);

    public TablesViewModel()
    {
        // Assigned through the field so OnAreaChanged does not fire a Refresh here; the
        // constructor calls Refresh once below.
        _area = L.T("كل الصالات");
        WeakReferenceMessenger.Default.Register<ProductsChangedMessage>(this);
        Refresh();
    }

    public void Receive(ProductsChangedMessage message) => Refresh();

    partial void OnAreaChanged(string value) => Refresh();

    [RelayCommand]
    public void Refresh()
    {
        var all = OrderService.TableStates();
        // Areas always starts with the localized all-areas label, followed by each distinct
        // non-empty area found in the table states.
        Areas = new[] { L.T("كل الصالات") }.Concat(all.Select(s => s.Area).Where(a => !string.IsNullOrEmpty(a)).Distinct()).ToList();
        // Areas has a plain private setter with no change notification, so the notification is
        // raised by hand.
        OnPropertyChanged(nameof(Areas));
        Tables.Clear();
        // A null Area or the all-areas label shows every table; otherwise only tables whose area
        // matches exactly.
        foreach (var t in all.Where(s => Area is null || Area == L.T("كل الصالات") || s.Area == Area)) Tables.Add(t);
        Others.Clear();
        var open = OrderService.GetOpen();
        foreach (var o in open.Where(o => o.TableId is null)) Others.Add(o);
        BusyCount = all.Count(s => s.Busy);
        // OpenTotal sums every open order, including those on tables, not just the ones in Others.
        OpenTotal = open.Sum(o => o.Total);
    }

    [RelayCommand]
    private void OpenTable(TableState t)
    {
        if (t is null) return;
        // A free table sends a null order id with its table id, and a busy table sends its current
        // order id.
        WeakReferenceMessenger.Default.Send(new OpenOrderMessage(t.Order?.Id, t.Table.Id, OrderType.DineIn));
    }

    [RelayCommand]
    private void OpenOrder(OpenOrder o)
    {
        if (o is null) return;
        WeakReferenceMessenger.Default.Send(new OpenOrderMessage(o.Id, null, o.OrderType));
    }

    [RelayCommand]
    private void NewTakeaway() => WeakReferenceMessenger.Default.Send(
        new OpenOrderMessage(null, null, OrderType.Takeaway));

    [RelayCommand]
    private void NewDelivery() => WeakReferenceMessenger.Default.Send(
        new OpenOrderMessage(null, null, OrderType.Delivery));

    [RelayCommand]
    private void MoveTable(TableState t)
    {
        if (t?.Order is null) return;
        // Targets come from Tables, so only free tables in the currently shown area can be chosen.
        var free = Tables.Where(x => !x.Busy).Select(x => x.Name).ToList();
        if (free.Count == 0) { Dialogs.Error(L.T("مفيش ترابيزات فاضية"), null); return; }
        // The hint lists at most 12 free names, but any other free name can still be typed.
        var name = Dialogs.Prompt(L.T("نقل الطلب"), L.F("اسم الترابيزة الجديدة ({0})", string.Join("، ", free.Take(12))), "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // Both names are trimmed before comparing, and the comparison is case-sensitive.
        var target = Tables.FirstOrDefault(x => !x.Busy && x.Name.Trim() == name.Trim());
        if (target is null) { Dialogs.Error(L.T("الترابيزة مش موجودة أو مشغولة"), null); return; }
        if (Guard.Run(() => OrderService.MoveToTable(t.Order!.Id, target.Table.Id))) Refresh();
    }

    [RelayCommand]
    private void AddTables()
    {
        const int Def = 5;
        var count = Dialogs.PromptNumber(L.T("إضافة ترابيزات"), L.T("العدد"), Def);
        // A null result from PromptNumber or a count below 1 stops here; for example, the default
        // 5 adds five tables.
        if (count == null || count < 1) return;
        var area = Dialogs.Prompt(L.T("إضافة ترابيزات"), L.T("الصالة / المنطقة (اختياري)"), "");
        // Only null stops here; an empty string goes through as no area.
        if (area == null) return;
        if (Guard.Run(() => OrderService.AddTables((int)count.Value, area))) Refresh();
    }
}
