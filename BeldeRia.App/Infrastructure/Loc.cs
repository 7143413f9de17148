using System.Windows;
using System.Windows.Markup;
using BeldeRia.Core.Localization;

namespace BeldeRia.App.Infrastructure;

/// <summary>دعم الترجمة في الـ XAML: {loc:T المفتاح}</summary>
public static class Loc
{
    /// <summary>اتجاه النص: LTR للإنجليزي و RTL للعربي (يُستخدم على النوافذ والصفحات الرئيسية)</summary>
    public static FlowDirection Flow => L.IsEnglish ? FlowDirection.LeftToRight : FlowDirection.RightToLeft;
}

/// <summary>{loc:T مفتاح}</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    /// <summary>
    /// Lets XAML serialization write Key back as the constructor argument, keeping the short {loc:T
    /// key} form.
    /// </summary>
    [ConstructorArgument("key")]
    public string Key { get; set; } = "";

    public TExtension() { }
    public TExtension(string key) => Key = key;

    /// <summary>
    /// Resolved once at load as a plain string, so a later language switch does not update the
    /// text.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => L.T(Key);
}
