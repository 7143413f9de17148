using System.Reflection;
using System.Text.Json;

namespace BeldeRia.Core.Localization;

/// <summary>
/// طبقة الترجمة: الواجهة مكتوبة بالعربي في الكود نفسه (T("..."))، والإنجليزية
/// في ملف موارد JSON مضمّن. النص العربي هو المفتاح. وفي العربي تُعاد القيمة
/// كما هي؛ في الإنجليزي يُترجم ما في الملف، ويظل العربي ظاهرًا لأي بند ينقص
/// فيه ويُسجَّل في (Missing).
/// </summary>
public static class L
{
    public static string Language { get; private set; } = "ar";
    public static bool IsEnglish => Language == "en";
    public static bool IsArabic => !IsEnglish;

    private static Dictionary<string, string>? _en;
    private static readonly HashSet<string> _missing = new();

    /// <summary>البنود العربية اللي ملهاش ترجمة.</summary>
    public static IReadOnlyCollection<string> Missing => _missing;

    /// <summary>ثقافة العرض حسب اللغة الحالية.</summary>
    public static System.Globalization.CultureInfo DisplayCulture =>
        IsEnglish ? System.Globalization.CultureInfo.GetCultureInfo("en-US")
                  : System.Globalization.CultureInfo.GetCultureInfo("ar-EG");

    public static void SetLanguage(string? language)
    {
        // Any value other than "en", including null, selects Arabic.
        Language = language == "en" ? "en" : "ar";
        if (IsEnglish && _en is null)
            _en = LoadEnglish();
    }

    /// <summary>ترجمة نصّ ثابت.</summary>
    public static string T(string arabic)
    {
        if (!IsEnglish || string.IsNullOrEmpty(arabic))
            return arabic;
        // _en is set here because Language becomes "en" only inside SetLanguage, which loads the
        // dictionary when it is missing.
        if (_en!.TryGetValue(arabic, out var en))
            return en;
        // Only text containing characters from U+0600 to U+06FF is recorded. Numbers or English
        // text passing through never show up as missing.
        if (arabic.Any(c => c is >= '؀' and <= 'ۿ'))
        {
            // The HashSet is not thread-safe, so concurrent T calls must add under this lock.
            lock (_missing) _missing.Add(arabic);
        }
        return arabic; // بلا ترجمة: العربي يظهر كما هو
    }

    /// <summary>قالب فيه بدائل نصية — الترجمة تخص الهيكل فقط.</summary>
    public static string F(string arabicFormat, params object?[] args)
    {
        var format = T(arabicFormat);
        try
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, format, args);
        }
        catch (FormatException)
        {
            // لو الترجمة غيّرت ترتيب البدائل — ارجع للعربي
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, arabicFormat, args);
        }
    }

    /// <summary>الإنجليزي المقابل لنصّ عربي.</summary>
    public static string? English(string arabic) =>
        EnglishDictionary().TryGetValue(arabic, out var en) ? en : null;

    /// <summary>
    /// This works in either language and loads the dictionary on first use.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> EnglishDictionary() =>
        _en ?? (_en = LoadEnglish());

    private static Dictionary<string, string> LoadEnglish()
    {
        using var stream = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("BeldeRia.Core.Localization.en.json");
        // Without the embedded resource every lookup misses, and all text stays Arabic.
        if (stream is null)
            return new Dictionary<string, string>();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }
}
