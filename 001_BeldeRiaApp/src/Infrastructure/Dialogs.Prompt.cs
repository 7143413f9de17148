using BeldeRia.App.Views;
using BeldeRia.Core.Localization;

namespace BeldeRia.App.Infrastructure;

/// <summary>إدخال نص أو رقم من المستخدم من خلال InputWindow.</summary>
public static partial class Dialogs
{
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
