using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BeldeRia.App.Infrastructure;

/// <summary>
/// خانة باركود بتستقبل من القارئ: القارئ بيكتب الكود ويضغط Enter، فالكود بيروح للـ ViewModel
/// والتركيز بينتقل للخانة اللي بعدها من غير ما زرار الحفظ الافتراضي يتضغط.
/// In XAML: <c>&lt;TextBox infra:BarcodeInput.IsEnabled="True" …/&gt;</c>.
/// </summary>
public static class BarcodeInput
{
    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled", typeof(bool), typeof(BarcodeInput), new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject d) => (bool)d.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject d, bool value) => d.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        box.PreviewKeyDown -= OnPreviewKeyDown;
        if ((bool)e.NewValue) box.PreviewKeyDown += OnPreviewKeyDown;
    }

    private static void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || sender is not TextBox box) return;
        Commit(box);
        // Handled, so the window's default button does not take the scanner's Enter.
        e.Handled = true;
    }

    /// <summary>Puts a code into the box as if scanned: the view model gets it and focus moves on.</summary>
    public static void Fill(TextBox box, string code)
    {
        box.Text = code;
        Commit(box);
    }

    private static void Commit(TextBox box)
    {
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
    }
}
