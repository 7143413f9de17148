using System.Globalization;

namespace BeldeRia.App.Infrastructure;

/// <summary>كتابة وقراءة الأرقام: مبالغ وأوزان، وقبول الأرقام العربية (٠١٢٣) في الإدخال.</summary>
public static class Num
{
    public static string Money(decimal value) => value.ToString("#,0.00", CultureInfo.InvariantCulture);

    public static string Weight(decimal value) => value.ToString("#,0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a number typed with Western or Arabic-Indic digits, the Arabic decimal mark (٫) or a
    /// point, and optional thousands separators. Blank text does not parse.
    /// </summary>
    public static bool TryParse(string? text, out decimal value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text)) return false;
        var s = new string(text.Trim().Select(c => c switch
        {
            >= '٠' and <= '٩' => (char)('0' + (c - '٠')),
            >= '۰' and <= '۹' => (char)('0' + (c - '۰')),
            '٫' => '.',
            '٬' => ',',
            _ => c,
        }).ToArray());
        return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out value);
    }

    public static decimal Parse(string text) =>
        TryParse(text, out var v) ? v : throw new FormatException(Core.Localization.L.F("«{0}» مش رقم صحيح", text));
}
