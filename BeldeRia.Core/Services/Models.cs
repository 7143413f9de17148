/*
 * Keeps the per-country tax presets and resolves the user's stored market and currency settings
 * against them. Each Market stores lookup keys and turns them into display text through L.T each
 * time they are read. Markets.Get and Current map a stored code to a preset and fall back to the
 * first entry. NormalizeCurrency maps a stored key, a localized name or an English name to one
 * preset key, and IsKnownCurrency and OnlineUpdateAvailable compare against that result. The
 * custom entry has an empty CurrencyKey, which keeps it out of every currency lookup.
 */
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Services;

/// <summary>
/// Market = tax rules (country).
/// Currency = INDEPENDENT display unit — decoupled on purpose so users can
/// work in any currency (EN/AR).
/// </summary>
public sealed record Market(string Code, string NameKey, string CurrencyKey,
    decimal TaxRate, TaxBase TaxBase, string TaxNoteKey, bool OnlineSupported = false)
{
    /// <summary>
    /// These properties are computed on every read rather than stored, so they follow whatever
    /// language L is set to at the time they are read.
    /// </summary>
    public string Name => L.T(NameKey);
    public string Currency => L.T(CurrencyKey);
    public string TaxNote => L.T(TaxNoteKey);

    /// <summary>
    /// The custom entry has no preset currency, so it shows its name alone. Every other entry reads
    /// as "Name (Currency)", for example the EG name followed by its translated currency in
    /// parentheses.
    /// </summary>
    public override string ToString() => Code == Markets.CustomCode ? Name : $"{Name} ({Currency})";
}

public static class Markets
{
    /// <summary>
    /// Used both as the Code of the last entry in All and as the check in Market.ToString, so the
    /// two must stay equal.
    /// </summary>
    public const string CustomCode = "OTHER";

    // Shared tax notes.
    private const string ManualTax = "اضبط نسبة الضريبة يدوياً حسب قوانين بلدك";
    /// <summary>
    /// Goes with the presets that carry a general nonzero rate (BH at 10, OM at 5). ManualTax goes
    /// with the zero-rate presets.
    /// </summary>
    private const string CheckTax = "النسبة العامة للضريبة — تأكد من طريقة احتسابها على الذهب في بلدك";

    /// <summary>
    /// The code match is ordinal and case-sensitive, and an unmatched code does not throw. Both
    /// "sa" and an unknown code return All[0], the EG preset.
    /// </summary>
    public static Market Get(string code)
        => All.FirstOrDefault(m => m.Code == code) ?? All[0];

    /// <summary>
    /// AppSettings.Market is read again on every access, so a change to the setting takes effect at
    /// the next read with no cached value to reset.
    /// </summary>
    public static Market Current => Get(AppSettings.Market);

    /// <summary>Presets first, then the user's own saved currencies.</summary>
    public static List<string> CurrencyOptions()
        => All.Where(m => m.CurrencyKey != "").Select(m => m.Currency)
           .Concat(AppSettings.CustomCurrencies)
           .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Online update is offered only when the current market supports it and the
    /// selected currency is that market's own currency.
    /// </summary>
    public static bool OnlineUpdateAvailable
        => Current.OnlineSupported
           && NormalizeCurrency(AppSettings.CurrencyKey) == Current.CurrencyKey;

    /// <summary>
    /// Canonical currency key for a stored value. Settings may hold the
    /// culture-AGNOSTIC key, or a display string (localized or English spelling) —
    /// those resolve to the same preset key. Unknown values are returned unchanged.
    /// </summary>
    public static string NormalizeCurrency(string value)
        => All.FirstOrDefault(m => m.CurrencyKey != ""
           && (m.CurrencyKey == value
               || string.Equals(m.Currency, value, StringComparison.OrdinalIgnoreCase)
               || string.Equals(L.English(m.CurrencyKey), value, StringComparison.OrdinalIgnoreCase)))
            ?.CurrencyKey ?? value;

    /// <summary>
    /// True only when the value resolves to a nonempty preset key. A currency the user saved in
    /// AppSettings.CustomCurrencies counts as known only if it also matches a preset's key or one
    /// of its names.
    /// </summary>
    public static bool IsKnownCurrency(string value)
        => All.Any(m => m.CurrencyKey != ""
                        && m.CurrencyKey == NormalizeCurrency(value));

    /// <summary>
    /// Order matters here. Index 0 (EG) is the fallback for Get, and CurrencyOptions lists preset
    /// currencies in this order before the user's own. EG and the six Gulf codes are the only
    /// entries with OnlineSupported set. The last entry's empty CurrencyKey is filtered out by
    /// CurrencyOptions, NormalizeCurrency and IsKnownCurrency.
    /// </summary>
    public static IReadOnlyList<Market> All { get; } = new List<Market>
    {
        new(Code: "EG", NameKey: "مصر", CurrencyKey: "ج.م", TaxRate: 14m,
            TaxBase: TaxBase.MakingOnly, TaxNoteKey: "ضريبة القيمة المضافة 14% على المصنعية",
            OnlineSupported: true),
        new(Code: "SA", NameKey: "السعودية", CurrencyKey: "ر.س", TaxRate: 15m,
            TaxBase: TaxBase.Total, TaxNoteKey: "ضريبة القيمة المضافة 15% على إجمالي المشغولات (السبائك الاستثمارية معفاة)",
            OnlineSupported: true),
        new(Code: "UAE", NameKey: "الإمارات", CurrencyKey: "د.إ", TaxRate: 5m,
            TaxBase: TaxBase.Total, TaxNoteKey: "ضريبة القيمة المضافة 5% على إجمالي المشغولات (الذهب الاستثماري بنسبة صفر)",
            OnlineSupported: true),
        new(Code: "KW", NameKey: "الكويت", CurrencyKey: "د.ك", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax, OnlineSupported: true),
        new(Code: "QA", NameKey: "قطر", CurrencyKey: "ر.ق", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax, OnlineSupported: true),
        new(Code: "BH", NameKey: "البحرين", CurrencyKey: "د.ب", TaxRate: 10m,
            TaxBase: TaxBase.Total, TaxNoteKey: CheckTax, OnlineSupported: true),
        new(Code: "OM", NameKey: "عُمان", CurrencyKey: "ر.ع", TaxRate: 5m,
            TaxBase: TaxBase.Total, TaxNoteKey: CheckTax, OnlineSupported: true),
        new(Code: "JO", NameKey: "الأردن", CurrencyKey: "د.أ", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "IQ", NameKey: "العراق", CurrencyKey: "د.ع", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "LB", NameKey: "لبنان", CurrencyKey: "ل.ل", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "SY", NameKey: "سوريا", CurrencyKey: "ل.س", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "PS", NameKey: "فلسطين", CurrencyKey: "شيكل", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "YE", NameKey: "اليمن", CurrencyKey: "ر.ي", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "SD", NameKey: "السودان", CurrencyKey: "ج.س", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "LY", NameKey: "ليبيا", CurrencyKey: "د.ل", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "TN", NameKey: "تونس", CurrencyKey: "د.ت", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "DZ", NameKey: "الجزائر", CurrencyKey: "د.ج", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "MA", NameKey: "المغرب", CurrencyKey: "د.م", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "MR", NameKey: "موريتانيا", CurrencyKey: "أوقية", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "US", NameKey: "دولي — دولار أمريكي", CurrencyKey: "دولار", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        new(Code: "EU", NameKey: "أوروبا — يورو", CurrencyKey: "يورو", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
        // Custom slot: no preset currency and not online-updatable.
        new(Code: CustomCode, NameKey: "دولة أخرى — عملة أخرى", CurrencyKey: "", TaxRate: 0m,
            TaxBase: TaxBase.None, TaxNoteKey: ManualTax),
    };
}
