/*
 * First-run setup window that collects the shop name, manager name, username, password, two
 * starting prices and a market, then passes them to SeedService.CreateInitialData inside
 * Guard.Run. Picking a different language instead saves it to AppSettings, applies it with
 * L.SetLanguage, sets LanguageChanged and closes the window without a dialog result, so the caller
 * can tell a language switch apart from a finished setup.
 */
using System.Windows;
using System.Windows.Controls;
using BeldeRia.App.Infrastructure;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Views;

public partial class FirstRunWindow : Window
{
    private readonly bool _ready;   // يمنع حفظ اللغة قبل اكتمال بناء النافذة

    public FirstRunWindow()
    {
        InitializeComponent();
        // The custom market entry is left out of the choices.
        MarketBox.ItemsSource = Markets.All.Where(m => m.Code != Markets.CustomCode).ToList();
        MarketBox.SelectedIndex = L.IsEnglish ? 2 : 0;
        // نافذة البداية تظهر قبل تسجيل الدخول —
        // نختار اللغة الإنجليزية افتراضياً لو اللغة الحالية إنجليزي.
        LanguageBox.SelectedIndex = L.IsEnglish ? 1 : 0;
        _ready = true;
        Loaded += (_, _) => ShopName.Focus();
    }

    /// <summary>تم تغيير اللغة وتفعيلها فوراً وأُغلقت النافذة.</summary>
    public bool LanguageChanged { get; private set; }

    private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Setting LanguageBox.SelectedIndex in the constructor raises this handler, so it returns
        // until _ready is true.
        if (!_ready || LanguageBox.SelectedItem is not ComboBoxItem item) return;
        var lang = (string)item.Tag;
        // Reselecting the current language does nothing and keeps the window open.
        if (lang == L.Language) return;
        AppSettings.Language = lang;
        L.SetLanguage(lang);
        LanguageChanged = true;
        Close();
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        Error.Text = "";
        // Checks run in this order and stop at the first failure, so only one error is shown at a
        // time.
        if (string.IsNullOrWhiteSpace(ShopName.Text)) { Error.Text = L.T("اكتب اسم المحل"); return; }
        if (string.IsNullOrWhiteSpace(FullName.Text)) { Error.Text = L.T("اكتب اسم المدير"); return; }
        if (string.IsNullOrWhiteSpace(Username.Text)) { Error.Text = L.T("اكتب اسم المستخدم"); return; }
        if (Password.Password.Length < 4) { Error.Text = L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"); return; }
        if (Password.Password != Confirm.Password) { Error.Text = L.T("كلمتا المرور غير متطابقتين"); return; }

        // An empty price box counts as 0, so zero prices are accepted; only negative values are
        // rejected below.
        var sell = string.IsNullOrWhiteSpace(Sell21.Text) ? 0m : Num.Parse(Sell21.Text);
        var buy = string.IsNullOrWhiteSpace(Buy21.Text) ? 0m : Num.Parse(Buy21.Text);
        if (sell < 0 || buy < 0) { Error.Text = L.T("الأسعار غير صحيحة"); return; }

        // The market code falls back to "EG" when nothing is selected.
        if (Guard.Run(() => SeedService.CreateInitialData(
            ShopName.Text, FullName.Text, Username.Text, Password.Password, sell, buy,
            ((Market?)MarketBox.SelectedItem)?.Code ?? "EG")))
        {
            // The username is shown trimmed and lower-cased.
            Dialogs.Info(L.F("تم تجهيز المحل بنجاح.\nادخل الآن باسم المستخدم: {0}",
                Username.Text.Trim().ToLowerInvariant()));
            // Setting DialogResult to true closes the window and reports success to the ShowDialog
            // caller.
            DialogResult = true;
        }
    }
}
