using System.Windows;
using BeldeRia.App.Views;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Security;

namespace BeldeRia.App.Infrastructure;

/// <summary>رسائل وأسئلة وإدخال وموافقات — كلها من مكان واحد.</summary>
public static class Dialogs
{
    /// <summary>
    /// When set (smoke mode), no window is shown: each message goes here instead. Confirm then
    /// answers yes, a prompt keeps its initial value and an approval is refused.
    /// </summary>
    public static Action<string>? Interceptor { get; set; }

    /// <summary>The active window of the program, so a message box sits over it.</summary>
    private static Window? Owner =>
        Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible)
        ?? (Application.Current?.MainWindow is { IsVisible: true } main ? main : null);

    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage icon)
    {
        // Arabic reads right to left, so the box is mirrored as well.
        var options = L.IsEnglish ? MessageBoxOptions.None : MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign;
        var result = buttons == MessageBoxButton.YesNo ? MessageBoxResult.No : MessageBoxResult.OK;
        return Owner is { } owner
            ? MessageBox.Show(owner, message, title, buttons, icon, result, options)
            : MessageBox.Show(message, title, buttons, icon, result, options);
    }

    public static void Info(string message, string? title = null)
    {
        if (Interceptor is { } log) { log(message); return; }
        Show(message, title ?? L.T("تنبيه"), MessageBoxButton.OK, MessageBoxImage.Information);
    }

    public static void Error(string message)
    {
        if (Interceptor is { } log) { log(message); return; }
        Show(message, L.T("خطأ"), MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    public static bool Confirm(string message, string? title = null)
    {
        if (Interceptor is { } log) { log(message); return true; }
        return Show(message, title ?? L.T("تأكيد"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }

    /// <summary>
    /// The current user's name when they hold the permission; otherwise another user with it must
    /// approve. Returns the approver's name, or null when nobody approved.
    /// </summary>
    public static string? Authorize(string permission, string reason) =>
        Session.Can(permission) ? Session.UserName : RequestApproval(reason, r => r.Has(permission));

    /// <summary>
    /// Asks for the user name and password of someone whose role passes canApprove, through
    /// ApprovalWindow. Returns that user's name, or null when the window is closed.
    /// </summary>
    public static string? RequestApproval(string reason, Func<Role, bool> canApprove)
    {
        if (Interceptor is { } log) { log(reason); return null; }
        var w = new ApprovalWindow(reason, canApprove) { Owner = Owner };
        return w.ShowDialog() == true ? w.Approver?.FullName : null;
    }

    /// <summary>A line of text from the user, or null when the window is closed without OK.</summary>
    public static string? Prompt(string title, string label, string initial = "")
    {
        if (Interceptor is { } log) { log(title + " — " + label); return initial; }
        var w = new InputWindow(title, label, initial) { Owner = Owner };
        return w.ShowDialog() == true ? w.Value : null;
    }

    /// <summary>A number from the user, asked again until it parses; null when cancelled.</summary>
    public static decimal? PromptNumber(string title, string label, decimal initial)
    {
        var text = initial.ToString("0.##");
        while (true)
        {
            var answer = Prompt(title, label, text);
            if (answer is null) return null;
            if (Num.TryParse(answer, out var value)) return value;
            Error(L.F("«{0}» مش رقم صحيح", answer));
            text = answer;
        }
    }
}
