/*
 * Main shell window bound to MainViewModel, driven by four dispatcher timers: a 20-second
 * view-model tick, a three-hour license check, a ten-minute e-invoice pass and a five-minute
 * online price update, with the last two also run once at startup. Logout and window closing share
 * one exit path switched by _loggingOut. Logout stops the timers and the scale service, logs out,
 * closes and returns to login, while a normal close confirms, may back up, logs out and shuts
 * down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using BeldeRia.App.Infrastructure;
using BeldeRia.App.Licensing;
using BeldeRia.App.ViewModels;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;
using LicenseManager = BeldeRia.App.Licensing.LicenseManager;

namespace BeldeRia.App.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    private readonly System.Windows.Threading.DispatcherTimer _clock =
        new() { Interval = TimeSpan.FromSeconds(20) };
    private readonly System.Windows.Threading.DispatcherTimer _licenseTimer =
        new() { Interval = TimeSpan.FromHours(3) };
    private readonly System.Windows.Threading.DispatcherTimer _einvTimer =
        new() { Interval = TimeSpan.FromMinutes(10) };
    private readonly System.Windows.Threading.DispatcherTimer _pricesTimer =
        new() { Interval = TimeSpan.FromMinutes(5) };
    /// <summary>
    /// Stops overlapping price runs when the timer ticks again while an awaited update is still in
    /// progress.
    /// </summary>
    private bool _pricesBusy;
    /// <summary>
    /// Set before Close or Shutdown so OnClosing skips its prompt, backup and second shutdown.
    /// </summary>
    private bool _loggingOut;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel();
        DataContext = _vm;
        _vm.Tick();
        _clock.Tick += (_, _) => _vm.Tick();
        _clock.Start();
        _licenseTimer.Tick += OnLicenseTimer;
        _licenseTimer.Start();
        _einvTimer.Tick  += (_, _) => EInvoiceService.ProcessInBackground();
        _einvTimer.Start();
        EInvoiceService.ProcessInBackground();
        _pricesTimer.Tick += OnPricesTimer;
        _pricesTimer.Start();
        OnPricesTimer(null, EventArgs.Empty);
        PreviewKeyDown += (_, e) =>
        {
            // Only requires Control to be among the held modifiers, so Ctrl+Shift+K also opens the
            // search.
            if (e.Key == Key.K && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                QuickSearchWindow.Open(this, _vm);
                e.Handled = true;
            }
        };
    }

    private void OnQuickSearch(object sender, RoutedEventArgs e)
    {
        QuickSearchWindow.Open(this, _vm);
    }

    private async void OnPricesTimer(object? sender, EventArgs e)
    {
        if (_pricesBusy) return;
        _pricesBusy = true;
        // Errors are logged instead of leaving the async void handler, and finally clears the busy
        // flag even after a failure.
        try { await OnlinePriceUpdater.RunAutoAsync(); }
        catch (Exception ex) { Guard.Log(ex); }
        finally { _pricesBusy = false; }
    }

    private void OnLogout(object sender, RoutedEventArgs e)
    {
        if (!Dialogs.Confirm(L.T("تسجيل الخروج من البرنامج؟"))) return;
        _loggingOut = true;
        _clock.Stop();
        _licenseTimer.Stop();
        _einvTimer.Stop();
        _pricesTimer.Stop();
        AuthService.Logout();
        ScaleService.Instance.Stop();
        // Close runs first; because _loggingOut is set, OnClosing returns right after the base
        // call and the login window can then open.
        Close();
        App.ShowLogin();
    }

    private void OnLicense(object sender, RoutedEventArgs e)
    {
        var w = new LicenseWindow(blocking: false) { Owner = this };
        w.ShowDialog();
        _vm.RefreshLicense();
    }

    private async void OnLicenseTimer(object? sender, EventArgs e)
    {
        // تحقق أونلاين من الترخيص مرة كل 24 ساعة على الأكثر.
        try
        {
            var lastCheck = LicenseManager.LastOnlineCheck;
            // The online refresh is skipped when the last check is under a day old, the license is
            // usable and not yet expired; a missing payload counts as never expiring. Example:
            // with the three-hour timer, a check made 20 hours ago skips, one made 25 hours ago
            // refreshes.
            if (lastCheck.HasValue && DateTime.Now - lastCheck.Value < TimeSpan.FromDays(1)
                && LicenseManager.CanUse
                && (LicenseManager.Payload?.Expires ?? DateTime.MaxValue) > DateTime.UtcNow)
            {
                _vm.RefreshLicense();
                return;
            }
            await LicenseManager.RefreshAsync();
            _vm.RefreshLicense();
            // After a refresh, an unusable license opens a blocking license window, and any result
            // other than true logs out and ends the application.
            if (!LicenseManager.CanUse)
            {
                var w = new LicenseWindow(blocking: true) { Owner = this };
                if (w.ShowDialog() != true)
                {
                    // رفض التفعيل فى النسخة الانتهائية → إغلاق نظيف وتسجيل خروج
                    // حتى لا تبقى جلسة مفتوحة داخل نافذة مقفولة بلا مالك.
                    _loggingOut = true;
                    AuthService.Logout();
                    Application.Current.Shutdown();
                }
            }
        }
        catch (Exception ex) { Guard.Log(ex); }
    }

    private void OnLiveGoldPrices(object sender, RoutedEventArgs e)
    {
        // UseShellExecute lets the shell open the URL with its default handler.
        Guard.Run(() => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(OnlinePriceService.SourceUrl) { UseShellExecute = true }));
    }

    private void OnChangePassword(object sender, RoutedEventArgs e)
    {
        var oldPass = Dialogs.Prompt(L.T("تغيير كلمة المرور"), L.T("كلمة المرور الحالية"), "");
        // A null prompt result ends the flow as a cancel; an empty string is still passed on.
        if (oldPass == null) return;
        var newPass = Dialogs.Prompt(L.T("تغيير كلمة المرور"), L.T("كلمة المرور الجديدة (4 أحرف على الأقل)"), "");
        if (newPass == null) return;
        // The confirmation appears only when Guard.Run reports that the change succeeded.
        if (Guard.Run(() => AuthService.ChangeOwnPassword(oldPass, newPass)))
            Dialogs.Info(L.T("تم تغيير كلمة المرور"));
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (_loggingOut) return;
        // Setting Cancel keeps the window open and skips backup and logout.
        if (!Dialogs.Confirm(L.T("إغلاق البرنامج؟"))) { e.Cancel = true; return; }
        if (AppSettings.AutoBackupOnExit)
        {
            // A failed backup is logged but does not block the exit.
            try { BackupService.AutoBackup("auto-exit"); }
            catch (Exception ex) { Guard.Log(ex); }
        }
        AuthService.Logout();
        Application.Current.Shutdown();
    }
}
