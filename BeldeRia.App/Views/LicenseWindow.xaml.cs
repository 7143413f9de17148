/*
 * License status and activation window. Refresh reads LicenseManager's state, payload and last
 * online check, colours the status card, and switches between the activation panel and the
 * deactivate button; each action ends in ShowResult, which calls Refresh again. Activate, check
 * and deactivate await LicenseManager while Busy disables the whole window. In blocking mode the
 * window acts as a gate: Continue returns DialogResult equal to LicenseManager.CanUse and Exit
 * returns false; otherwise Continue just closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BeldeRia.App.Infrastructure;
using BeldeRia.App.Licensing;
using BeldeRia.Core.Licensing;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Services;

namespace BeldeRia.App.Views;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Set once in the constructor; it chooses the Continue or Close label, shows Exit, and decides
    /// whether Continue returns a dialog result.
    /// </summary>
    private readonly bool _blocking;

    public LicenseWindow(bool blocking)
    {
        InitializeComponent();
        _blocking = blocking;
        MachineText.Text = LicenseManager.MachineId;
        Vendor.Text = LicenseConfig.VendorContact;
        Refresh();
        // IsVisible is read at Loaded, after Refresh has set the panel's visibility, so the key
        // box gets focus only while unlicensed.
        Loaded += (_, _) => { if (ActivatePanel.IsVisible) KeyBox.Focus(); };
    }

    // ------------------------------------------------------------------ الحالة

    private void Refresh()
    {
        var p = LicenseManager.Payload;
        var state = LicenseManager.State;
        var activated = state == LicenseState.Licensed;
        StatusText.Text = LicenseManager.StatusText;

        // Trial gets the gold colours and Licensed the success colours. Every other state falls to
        // the danger colours.
        var (soft, color) = state switch
        {
            LicenseState.Trial => ("GoldSoft", "GoldDark"),
            LicenseState.Licensed => ("SuccessSoft", "Success"),
            _ => ("DangerSoft", "Danger"),
        };
        StatusCard.Background = (Brush)FindResource(soft);
        StatusText.Foreground = (Brush)FindResource(color);

        var lines = new List<string>();
        // Customer, edition and masked key are listed only when the state is Licensed and a
        // payload exists.
        if (activated && p != null)
        {
            lines.Add(L.F("العميل: {0}", p.Customer));
            lines.Add(L.F("الإصدار: {0} — الأجهزة المسموحة: {1}", p.EditionName, p.MaxDevices));
            lines.Add(L.F("المفتاح: {0}", Mask(p.Key)));
        }
        if (LicenseManager.LastOnlineCheck is { } last)
            lines.Add(L.F("آخر تحقق أونلاين: {0:yyyy/MM/dd HH:mm}", last));
        DetailsText.Text = string.Join("\n", lines);
        // With no details, for example before any online check in a non-licensed state, the block
        // is collapsed.
        DetailsText.Visibility = lines.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        ActivatePanel.Visibility = activated ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = activated ? Visibility.Visible : Visibility.Collapsed;
        // The move hint appears and disappears together with the deactivate button.
        MoveHint.Visibility = DeactivateButton.Visibility;
        // While CanUse is false, Continue stays disabled, so a blocking window cannot be passed.
        ContinueButton.IsEnabled = LicenseManager.CanUse;
        ContinueButton.Content = _blocking ? L.T("متابعة") : L.T("إغلاق");
        ExitButton.Visibility = _blocking ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// A 20-character key ABCDEFGHIJKLMNOPQRST shows as ABCDEFGHIJKL•••••-PQRST; keys under 12
    /// characters come back unchanged and null becomes empty.
    /// </summary>
    private static string Mask(string? key) => !string.IsNullOrEmpty(key) && key.Length >= 12
        ? key[..12] + "•••••-" + key[^5..] : key ?? "";

    private void Busy(bool busy)
    {
        // Disabling the window disables every child control during an await, which blocks repeated
        // clicks; a null cursor restores the default.
        IsEnabled = !busy;
        Cursor = busy ? System.Windows.Input.Cursors.Wait : null;
    }

    private void ShowResult(string? error, string success)
    {
        // A non-null error wins and is shown in the danger colour; the success text appears only
        // when error is null.
        Message.Text = error ?? success;
        Message.Foreground = (Brush)FindResource(error == null ? "Success" : "Danger");
        Refresh();
    }

    // ------------------------------------------------------------------ إجراءات

    private async void OnActivate(object sender, RoutedEventArgs e)
    {
        Busy(true);
        var error = await LicenseManager.ActivateAsync(KeyBox.Text);
        Busy(false);
        // Only a successful activation is logged, with the new status text.
        if (error == null) AuditService.Log(L.T("تفعيل البرنامج"), LicenseManager.StatusText);
        ShowResult(error, L.T("تم تفعيل البرنامج بنجاح ✓ شكراً لثقتك"));
    }

    private async void OnCheck(object sender, RoutedEventArgs e)
    {
        Busy(true);
        var error = await LicenseManager.RefreshAsync();
        Busy(false);
        ShowResult(error, L.T("تم التحقق من الترخيص ✓"));
    }

    private async void OnDeactivate(object sender, RoutedEventArgs e)
    {
        // Nothing changes unless the user confirms.
        if (!Dialogs.Confirm(L.T("إلغاء تفعيل البرنامج من هذا الجهاز؟\nيمكنك بعدها استخدام نفس المفتاح على جهاز آخر.")))
            return;
        Busy(true);
        var error = await LicenseManager.DeactivateAsync();
        Busy(false);
        if (error == null) AuditService.Log(L.T("إلغاء تفعيل البرنامج من الجهاز"));
        ShowResult(error, L.T("تم إلغاء التفعيل من هذا الجهاز"));
    }

    private void OnCopyMachine(object sender, RoutedEventArgs e)
    {
        // Any clipboard exception is swallowed and the message is left as it was.
        try { Clipboard.SetText(LicenseManager.MachineId); Message.Text = L.T("تم نسخ كود الجهاز"); }
        catch { }
    }

    private void OnContinue(object sender, RoutedEventArgs e)
    {
        // In blocking mode, setting DialogResult closes the window and gives the caller whether
        // the app may be used.
        if (_blocking) DialogResult = LicenseManager.CanUse;
        else Close();
    }

    /// <summary>
    /// Exit always returns false to the caller.
    /// </summary>
    private void OnExit(object sender, RoutedEventArgs e) => DialogResult = false;
}
