/*
 * A borderless popup owned by the main window that searches screens, products, customers,
 * suppliers and invoices as the user types. Each keystroke restarts a 200 ms timer, and when it
 * fires Run calls the static Search, binds the hits to the list, selects the first one and shows
 * the "no results" text only when nothing came back. Every hit carries an action that navigates
 * the main view model to a page and, for records, fills in that page's search and selection. Enter
 * or a click closes the window and then runs that action through Guard.Run. Escape or losing
 * activation closes it, and Open keeps a single instance alive.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Seldazo.App.Views;
using Seldazo.App.ViewModels;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Infrastructure;

/// <summary>سيرش سريع عام: شاشات + أصناف + عملاء + موردين + فواتير.</summary>
public sealed class QuickSearchWindow : Window
{
    readonly MainViewModel _vm;
    readonly TextBox _box = new()
    {
        FontSize = 17,
        Padding = new(12, 10, 12, 10),
        BorderThickness = new(0, 0, 0, 1)
    };
    readonly ListBox _list = new() { BorderThickness = new(0), MaxHeight = 420 };
    readonly TextBlock _none = new() { Margin = new(16, 12, 16, 14), Visibility = Visibility.Collapsed, Foreground = System.Windows.Media.Brushes.Gray };
    /// <summary>
    /// Debounce timer: the TextChanged handler stops and restarts it, so the search runs once, 200
    /// ms after the last change.
    /// </summary>
    readonly DispatcherTimer _debounce = new() { Interval = TimeSpan.FromMilliseconds(200) };

    /// <summary>
    /// An already open search window anywhere in the application is brought forward instead of a
    /// second one being created.
    /// </summary>
    public static void Open(Window owner, MainViewModel vm)
    {
        var open = Application.Current.Windows.OfType<QuickSearchWindow>().FirstOrDefault();
        if (open != null) { open.Activate(); return; }
        new QuickSearchWindow(vm) { Owner = owner }.Show();
    }

    /// <summary>
    /// Private so callers go through Open or Probe, which set Owner before Show.
    /// </summary>
    QuickSearchWindow(MainViewModel vm)
    {
        _vm = vm;
        Title = L.T("بحث سريع");
        Width = 640;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FlowDirection = Loc.Flow;
        // Falls back to white when no "Surface" brush resource is found; the Border below reuses
        // the same brush.
        Background = Application.Current.TryFindResource("Surface") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White;

        Hint.SetText(_box, L.T("دوّر على شاشة أو صنف أو عميل أو مورد أو فاتورة..."));
        _list.ItemTemplate = BuildTemplate();
        // A click opens the currently selected hit, and does nothing when no row is selected
        // because OpenSelected returns early.
        _list.MouseUp += (_, _) => OpenSelected();
        Content = new Border
        {
            Child = new StackPanel { Children = { _box, _list, _none } },
            Background = Background
        };

        // The tick stops the timer before searching, so it fires only once per burst of typing.
        _debounce.Tick += (_, _) => { _debounce.Stop(); Run(); };
        _box.TextChanged += (_, _) => { _debounce.Stop(); _debounce.Start(); };
        PreviewKeyDown += OnKey;
        // Clicking anywhere outside dismisses the popup; Close is only called while the window is
        // still visible.
        Deactivated += (_, _) => { if (IsVisible) Close(); };
        Loaded += (_, _) =>
        {
            // Places the window 90 px below the owner's top edge, with horizontal centring from
            // CenterOwner; without an owner Top is left unchanged.
            Top = Owner != null ? Owner.Top + 90 : Top;
            _box.Focus();
            // The first run has an empty box, so the list opens showing up to 8 screens.
            Run();
        };
    }

    /// <summary>
    /// Each row shows the hit kind in small gray text docked on the Right side, which mirrors under
    /// a right-to-left FlowDirection, and a semi-bold label above a gray subtitle.
    /// </summary>
    static DataTemplate BuildTemplate()
    {
        var t = new DataTemplate(typeof(QuickHit));
        var dock = new FrameworkElementFactory(typeof(DockPanel));
        dock.SetValue(MarginProperty, new Thickness(6, 4, 6, 4));

        var kind = new FrameworkElementFactory(typeof(TextBlock));
        kind.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(QuickHit.Kind)));
        kind.SetValue(DockPanel.DockProperty, Dock.Right);
        kind.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Gray);
        kind.SetValue(TextBlock.FontSizeProperty, 12.0);
        kind.SetValue(MarginProperty, new Thickness(12, 0, 0, 0));
        kind.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

        var col = new FrameworkElementFactory(typeof(StackPanel));
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(QuickHit.Label)));
        label.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        var sub = new FrameworkElementFactory(typeof(TextBlock));
        sub.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(QuickHit.Sub)));
        sub.SetValue(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.Gray);
        sub.SetValue(TextBlock.FontSizeProperty, 12.0);
        col.AppendChild(label);
        col.AppendChild(sub);

        // The kind is appended first because DockPanel lets its last child fill the remaining
        // space, which leaves the label column taking the rest of the row.
        dock.AppendChild(kind);
        dock.AppendChild(col);
        t.VisualTree = dock;
        return t;
    }

    /// <summary>
    /// Handled on PreviewKeyDown so the window sees arrows and Enter before the TextBox consumes
    /// them.
    /// </summary>
    void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                Close();
                e.Handled = true;
                break;
            case Key.Down:
            case Key.Up:
                if (_list.Items.Count > 0)
                {
                    var i = _list.SelectedIndex + (e.Key == Key.Down ? 1 : -1);
                    // Selection wraps around. With 5 items, Up from index 0 gives (-1+5)%5 = 4 and
                    // Down from 4 gives 5%5 = 0. With nothing selected (-1), Down goes to 0.
                    _list.SelectedIndex = (i + _list.Items.Count) % _list.Items.Count;
                    _list.ScrollIntoView(_list.SelectedItem);
                    e.Handled = true;
                }
                break;
            // Enter is marked handled even when nothing is selected and nothing opens.
            case Key.Enter:
                OpenSelected();
                e.Handled = true;
                break;
        }
    }

    void OpenSelected()
    {
        if (_list.SelectedItem is not QuickHit hit) return;
        // The window closes before the action runs, so the navigation happens on the main window.
        Close();
        Guard.Run(hit.Open);
    }

    void Run()
    {
        // After trimming, an empty or one-character query yields screen hits only.
        var query = _box.Text.Trim();
        var hits = Search(_vm, query);
        _list.ItemsSource = hits;
        _list.SelectedIndex = hits.Count > 0 ? 0 : -1;
        _none.Text = L.T("مفيش نتايج");
        _none.Visibility = hits.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Loosens Arabic matching by lower-casing and folding spelling variants: alef with hamza or
    /// madda becomes bare alef, ta marbuta becomes ha, and alef maqsura becomes ya. For example
    /// "مكتبة" and "مكتبه" normalize alike.
    /// </summary>
    static string Norm(string s) => s.ToLowerInvariant()
        .Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ة', 'ه').Replace('ى', 'ي');

    /// <summary>The search itself, kept static so it can be driven without a window.</summary>
    public static List<QuickHit> Search(MainViewModel vm, string q)
    {
        var hits = new List<QuickHit>();

        // Screens match on a normalized substring of their Title. An empty query lists up to 8
        // screens; otherwise up to 6 matches are kept.
        foreach (var item in vm.NavItems.Where(n => q == "" || Norm(n.Title).Contains(Norm(q))).Take(q == "" ? 8 : 6))
        {
            var key = item.Key;
            hits.Add(new QuickHit(L.T("شاشة"), item.Title, "", () => vm.Navigate(key)));
        }
        // Only queries of two or more characters reach the record services.
        if (q.Length < 2) return hits;

        // Each record section appears only when NavItems contains its page key, so every hit
        // points at a page the user can navigate to.
        if (vm.NavItems.Any(n => n.Key == "products"))
        {
            foreach (var p in InventoryService.Search(new ProductFilter { Search = q, Take = 6 }))
            {
                // The products page is searched by barcode, else code, else name, and the captured
                // id then picks the exact row after reloading.
                var key = p.Barcode ?? p.Code ?? p.Name;
                var id = p.Id;
                // The Trim drops separators left by a null barcode and code, for example " · 12.50
                // · 3" becomes "12.50 · 3".
                hits.Add(new QuickHit(L.T("صنف"), p.Name, $"{p.Barcode ?? p.Code} · {p.SellPrice:N2} · {p.StockText}".Trim(' ', '·'),
                    () =>
                    {
                        vm.Navigate("products");
                        // The search and selection are filled in only if CurrentPage is a
                        // ProductsViewModel after navigating.
                        if (vm.CurrentPage is ProductsViewModel pv)
                        {
                            pv.Search = key;
                            pv.LoadCommand.Execute(null);
                            pv.Selected = pv.Products.FirstOrDefault(x => x.Id == id);
                        }
                    }));
            }
        }

        if (vm.NavItems.Any(n => n.Key == "customers"))
        {
            foreach (var c in CustomerService.GetSummaries(q).Take(5))
            {
                var id = c.Customer.Id;
                // The customers page is searched by phone when one is set, otherwise by name.
                var key = string.IsNullOrWhiteSpace(c.Customer.Phone) ? c.Customer.Name : c.Customer.Phone;
                // A balance suffix is added only when the balance is positive.
                hits.Add(new QuickHit(L.T("عميل"), c.Customer.Name, c.Customer.Phone + (c.Balance > 0 ? " · " + L.F("عليه {0:N2}", c.Balance) : ""),
                    () =>
                    {
                        vm.Navigate("customers");
                        if (vm.CurrentPage is CustomersViewModel cv)
                        {
                            cv.Search = key;
                            cv.LoadCommand.Execute(null);
                            cv.Selected = cv.Customers.FirstOrDefault(x => x.Customer.Id == id);
                        }
                    }));
            }
        }

        if (vm.NavItems.Any(n => n.Key == "suppliers"))
        {
            foreach (var s in SupplierService.GetSummaries(q).Take(5))
            {
                var id = s.Supplier.Id;
                var key = s.Supplier.Name;
                hits.Add(new QuickHit(L.T("مورد"), s.Supplier.Name, s.Supplier.Phone ?? "",
                    () =>
                    {
                        vm.Navigate("suppliers");
                        if (vm.CurrentPage is SuppliersViewModel sv)
                        {
                            sv.Search = key;
                            sv.Selected = sv.Suppliers.FirstOrDefault(x => x.Supplier.Id == id);
                        }
                    }));
            }
        }

        if (vm.NavItems.Any(n => n.Key == "invoices"))
        {
            // Invoices are searched from five years back up to tomorrow's date, which covers all
            // of today.
            var from = DateTime.Today.AddYears(-5);
            foreach (var inv in SalesService.GetInvoices(from, DateTime.Today.AddDays(1), q).Take(6))
            {
                var id = inv.Id;
                var number = inv.Number;
                hits.Add(new QuickHit(L.T("فاتورة"), inv.Number + (string.IsNullOrWhiteSpace(inv.DisplayParty) ? "" : " — " + inv.DisplayParty),
                    $"{inv.NetTotal:N2} · {inv.CreatedAt:yyyy/MM/dd}",
                    () =>
                    {
                        vm.Navigate("invoices");
                        if (vm.CurrentPage is InvoicesViewModel iv)
                        {
                            // The invoices page receives the same From, so its reloaded list
                            // covers the range the hit was found in.
                            iv.From = from;
                            iv.Search = number;
                            iv.LoadCommand.Execute(null);
                            iv.Selected = iv.Invoices.FirstOrDefault(x => x.Id == id);
                        }
                    }));
            }
        }

        return hits;
    }

    /// <summary>Opens the window with a sample query, lets it render, hands it to
    /// <paramref name="save"/> and reports how many results it showed.</summary>
    public sealed class Probe
    {
        /// <summary>
        /// Calls Run directly instead of waiting for the debounce, then pumps the dispatcher six
        /// times at ApplicationIdle so layout and rendering finish before save gets the window.
        /// </summary>
        public string Show(Window owner, MainViewModel vm, string file, Action<Window, string> save)
        {
            var window = new QuickSearchWindow(vm) { Owner = owner };
            window.Show();
            window._box.Text = "أحمد";
            window.Run();
            for (var i = 0; i < 6; i++)
                Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));
            save(window, file);
            // The count is read before Close.
            var count = window._list.Items.Count;
            window.Close();
            return $"ok — {count} results";
        }
    }
}
