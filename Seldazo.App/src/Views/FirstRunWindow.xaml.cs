/*
 * First-run setup dialog. Saving validates the inputs, then passes them with the chosen business
 * type, market code and table count to SeedService.CreateInitialData, and closes with DialogResult
 * true on success. Picking another language instead saves and applies it, sets LanguageChanged and
 * closes without a result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Seldazo.App.Infrastructure;
using Seldazo.Core;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.Views;

/// <summary>معالج الإعداد الأول: نوع النشاط واللغة والمستخدم المدير.</summary>
public partial class FirstRunWindow : Window
{
    /// <summary>
    /// Stays false while the constructor sets the initial selections, so the SelectionChanged
    /// events those assignments raise neither switch the language nor close the window.
    /// </summary>
    private readonly bool _ready;

    /// <summary>تغيّرت لغة الواجهة هنا وأُغلق المعالج.</summary>
    public bool LanguageChanged { get; private set; }

    public FirstRunWindow()
    {
        InitializeComponent();
        Title = L.F("{0} — الإعداد الأول", Brand.Name);
        Welcome.Text = L.F("أهلاً بك في {0}", Brand.Name);
        MarketBox.ItemsSource = Markets.All.Where(m => m.Code != "OTHER").ToList();
        MarketBox.SelectedIndex = L.IsEnglish ? 2 : 0;
        LanguageBox.SelectedIndex = L.IsEnglish ? 1 : 0;
        _ready = true;
        Loaded += (_, _) => ShopName.Focus();
    }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || LanguageBox.SelectedItem is not ComboBoxItem item) return;
        string lang = (string)item.Tag;
        // Re-selecting the language already in use does nothing.
        if (lang == L.Language) return;
        AppSettings.Language = lang;
        L.SetLanguage(lang);
        LanguageChanged = true;
        Close();
    }

    private void OnRestaurant(object sender, RoutedEventArgs e)
    {
        TablesPanel.Visibility = BizRestaurant.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The first checked option wins, in this order; if none of the four is checked the type is
    /// Retail.
    /// </summary>
    private BusinessType Business =>
        BizSuper.IsChecked == true ? BusinessType.Supermarket :
        BizPharmacy.IsChecked == true ? BusinessType.Pharmacy :
        BizRestaurant.IsChecked == true ? BusinessType.Restaurant :
        BizServices.IsChecked == true ? BusinessType.Services :
        BusinessType.Retail;

    private void OnSave(object sender, RoutedEventArgs e)
    {
        Error.Text = "";
        // The checks run in order and only the first failure is shown; the password needs at least
        // 4 characters and must equal the confirmation.
        if (string.IsNullOrWhiteSpace(ShopName.Text)) { Error.Text = L.T("اكتب اسم المحل"); return; }
        if (string.IsNullOrWhiteSpace(FullName.Text)) { Error.Text = L.T("اكتب اسم المدير"); return; }
        if (string.IsNullOrWhiteSpace(Username.Text)) { Error.Text = L.T("اكتب اسم المستخدم"); return; }
        if (Password.Password.Length < 4) { Error.Text = L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"); return; }
        if (Password.Password != Confirm.Password) { Error.Text = L.T("كلمتا المرور غير متطابقتين"); return; }
        // Clamped to 0–200, so a typed 350 becomes 200 and -3 becomes 0; it is passed even when
        // the restaurant option is off.
        int tables = (int)Math.Clamp(Num.Parse(TablesCount.Text), 0, 200);
        // Guard.Run's result decides success; with no market selected the code falls back to EG.
        if (Guard.Run(() => SeedService.CreateInitialData(
            ShopName.Text, FullName.Text, Username.Text, Password.Password, Business,
            ((Market)MarketBox.SelectedItem)?.Code ?? "EG", tables)))
        {
            Dialogs.Info(L.F("تم تجهيز المحل بنجاح.\nادخل الآن باسم المستخدم: {0}", Username.Text.Trim().ToLowerInvariant()));
            DialogResult = true;
        }
    }
}
