/*
 * Keeps the app's key/value settings in a static in-memory dictionary that mirrors the Settings
 * table, with typed properties on top. `Load` must run first: until then the cache is empty and
 * every getter returns its default. `Get` reads only the cache, while `Set` writes the row and
 * then updates the cache. Typed helpers parse the stored strings and fall back to a default when a
 * key is missing or its value does not parse. Some defaults are computed from other settings, such
 * as the market.
 */
using System.Globalization;
using BeldeRia.Core.Data;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Localization;
using BeldeRia.Core.Pricing;

namespace BeldeRia.Core.Services;

/// <summary>اعدادات النظام محفوظة كمفتاح وقيمة في جدول Settings</summary>
public static class AppSettings
{
    /// <summary>
    /// Shared by every getter and setter. `Load` replaces the whole dictionary, while `Set` changes
    /// one entry.
    /// </summary>
    static Dictionary<string, string> _cache = new();

    public static void Load()
    {
        using var db = Db.Create();
        // Builds a new dictionary and swaps the reference, so any keys set earlier are replaced by
        // what the table holds. `ToDictionary` throws if two rows share a key.
        _cache = db.Settings.ToDictionary(s => s.Key, s => s.Value);

    }
    public static string Get(string key, string defaultValue = "")
    {
        // A stored null counts as missing and gives the default. A stored empty string is returned
        // as is, so `ShopPhone` saved as "" reads back as "".
        return _cache.TryGetValue(key, out var v) && v != null ? v : defaultValue;
    }
    public static void Set(string key, string value)
    {
        using var db = Db.Create();
        // `Find` by key treats `Key` as the primary key, so this is an insert-or-update.
        var r = db.Settings.Find(key);
        if (r == null)
            db.Settings.Add(new Setting { Key = key, Value = value });
        else
            r.Value = value;
        db.SaveChanges();
        // The cache changes only after `SaveChanges` succeeds, so a failed save leaves the cached
        // value as it was.
        _cache[key] = value;

    }

    /// <summary>
    /// Invariant culture makes "14.5" parse the same under any UI culture. Missing or bad text
    /// gives `def`, for example `TaxRate` reads 14.
    /// </summary>
    static decimal GetDecimal(string key, decimal def) => decimal.TryParse(Get(key), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) ? v : def;
    static void SetDecimal(string key, decimal value) => Set(key, value.ToString(CultureInfo.InvariantCulture));
    /// <summary>
    /// `bool.TryParse` ignores case, so the "True" or "False" that the setters write with
    /// `value.ToString()` reads back correctly.
    /// </summary>
    public static bool GetBool(string key, bool def) => bool.TryParse(Get(key), out var v) ? v : def;
    static int GetInt(string key, int def) => int.TryParse(Get(key), out var v) ? v : def;

    public static string ShopName
    {
        // The default shop name is localized on each read, so it follows the current language
        // until a name is stored.
        get => Get("ShopName", L.T("محل الذهب")); set => Set("ShopName", value);
    }
    public static string ShopPhone
    {
        get => Get("ShopPhone"); set => Set("ShopPhone", value);
    }
    public static string ShopAddress
    {
        get => Get("ShopAddress"); set => Set("ShopAddress", value);
    }
    public static string TaxNumber
    {
        get => Get("TaxNumber"); set => Set("TaxNumber", value);
    }
    public static string CommercialRegister
    {
        get => Get("CommercialRegister"); set => Set("CommercialRegister", value);
    }
    public static string Market
    {
        get => Get("Market", "EG"); set => Set("Market", value);
    }

    public static string Currency
    {
        // The getter returns the localized form of the stored currency key, or of the market's key
        // when none is stored. The setter trims and normalizes before saving. `CurrencyKey`
        // returns the same key without localization.
        get => L.T(Get("Currency", Markets.Get(Market).CurrencyKey)); set => Set("Currency", Markets.NormalizeCurrency(value.Trim()));
    }
    public static string CurrencyKey => Get("Currency", Markets.Get(Market).CurrencyKey);

    /// <summary>عملاتي المضافة من اعدادات العملة</summary>
    public static List<string> CustomCurrencies
    {
        // Splits on '|', trims each part and drops empty ones, so "USD| EUR||" gives
        // ["USD","EUR"]. The setter trims, drops blanks and removes duplicates before joining.
        get => Get("CustomCurrencies").Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        set => Set("CustomCurrencies", string.Join('|', value.Select(v => v.Trim()).Where(v => v != "").Distinct()));
    }

    public static string Language
    {
        // Any value other than "en" is stored as "ar".
        get => Get("Language", "ar"); set => Set("Language", value == "en" ? "en" : "ar");
    }

    public static string ReceiptFooter
    {
        get => Get("ReceiptFooter", L.T("شكراً لزيارتكم — الذهب المباع يُستبدل بالفاتورة")); set => Set("ReceiptFooter", value);
    }

    public static decimal TaxRate
    {
        get => GetDecimal("TaxRate", 14m); set => SetDecimal("TaxRate", value);
    }

    public static TaxBase TaxBase
    {
        // The enum is stored by name through `ToString`. A missing or unknown name reads as
        // `MakingOnly`.
        get => Enum.TryParse(Get("TaxBase", ""), out TaxBase t) ? t : TaxBase.MakingOnly; set => Set("TaxBase", value.ToString());
    }

    public static decimal DefaultStampFee
    {
        get => GetDecimal("DefaultStampFee", 0m); set => SetDecimal("DefaultStampFee", value);
    }

    public static bool RequireIdForBuy
    {
        get => GetBool("RequireIdForBuy", true); set => Set("RequireIdForBuy", value.ToString());
    }

    public static bool AllowCreditSales
    {
        get => GetBool("AllowCreditSales", false); set => Set("AllowCreditSales", value.ToString());
    }

    /// <summary>
    /// A new snapshot is built on each access from two separate reads.
    /// </summary>
    public static TaxSettings Tax => new(TaxRate, TaxBase);

    public static bool PrintAfterSave
    {
        get => GetBool("PrintAfterSave", true); set => Set("PrintAfterSave", value.ToString());
    }
    public static bool PrintDirect
    {
        get => GetBool("PrintDirect", false); set => Set("PrintDirect", value.ToString());
    }
    public static string ReceiptPaper
    {
        get => Get("ReceiptPaper", "80mm"); set => Set("ReceiptPaper", value);
    }

    public static bool AutoOnlinePrices
    {
        get => GetBool("AutoOnlinePrices", false); set => Set("AutoOnlinePrices", value.ToString());
    }
    public static DateTime? LastAutoPricesAt
    {
        // The setter writes the round-trip "O" format. Setting null stores null, `Get` then
        // returns "", parsing fails, and the getter gives null.
        get => DateTime.TryParse(Get("LastAutoPricesAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        set => Set("LastAutoPricesAt", value?.ToString("O", CultureInfo.InvariantCulture));
    }

    public static bool ScaleEnabled
    {
        get => GetBool("ScaleEnabled", false); set => Set("ScaleEnabled", value.ToString());
    }
    public static string ScalePort
    {
        get => Get("ScalePort", "COM1"); set => Set("ScalePort", value);
    }
    public static int ScaleBaud
    {
        get => GetInt("ScaleBaud", 9600); set => Set("ScaleBaud", value.ToString());
    }

    /// <summary>التقسيط مفعّل افتراضياً في كل الأسواق ما عدا مصر</summary>
    public static bool TamaraEnabled
    {
        // The default follows the current `Market` at read time, so it is false only for "EG".
        // Once a value is stored, that value wins whatever the market.
        get => GetBool("TamaraEnabled", Market != "EG"); set => Set("TamaraEnabled", value.ToString());
    }
    public static bool TabbyEnabled
    {
        get => GetBool("TabbyEnabled", Market != "EG"); set => Set("TabbyEnabled", value.ToString());
    }

    // الليبل
    public static string LabelSize
    {
        get => Get("LabelSize", "50x25"); set => Set("LabelSize", value);
    }
    public static decimal LabelWidthMm
    {
        get => GetDecimal("LabelWidthMm", 50m); set => SetDecimal("LabelWidthMm", value);
    }
    public static decimal LabelHeightMm
    {
        get => GetDecimal("LabelHeightMm", 25m); set => SetDecimal("LabelHeightMm", value);
    }
    public static bool LabelShowShop
    {
        get => GetBool("LabelShowShop", true); set => Set("LabelShowShop", value.ToString());
    }
    public static bool LabelShowMaking
    {
        get => GetBool("LabelShowMaking", false); set => Set("LabelShowMaking", value.ToString());
    }
    public static bool LabelShowStones
    {
        get => GetBool("LabelShowStones", true); set => Set("LabelShowStones", value.ToString());
    }
    public static string LabelMode
    {
        // Any value other than "zpl" is stored as "windows".
        get => Get("LabelMode", "windows"); set => Set("LabelMode", value == "zpl" ? "zpl" : "windows");
    }
    public static string LabelPrinter
    {
        get => Get("LabelPrinter"); set => Set("LabelPrinter", value);
    }
    public static int LabelDpi
    {
        // Snaps to a supported DPI: 300 and 600 are kept, and any other value, such as 400, is
        // stored as 203.
        get => GetInt("LabelDpi", 203); set => Set("LabelDpi", (value == 300 ? 300 : value == 600 ? 600 : 203).ToString());
    }

    public static bool RfidEnabled
    {
        get => GetBool("RfidEnabled", false); set => Set("RfidEnabled", value.ToString());
    }
    public static bool RfidEncode
    {
        get => GetBool("RfidEncode", true); set => Set("RfidEncode", value.ToString());
    }

    // النسخ الاحتياطي
    public static bool AutoBackupOnExit
    {
        get => GetBool("AutoBackupOnExit", true); set => Set("AutoBackupOnExit", value.ToString());
    }
    public static bool AutoBackupDaily
    {
        get => GetBool("AutoBackupDaily", true); set => Set("AutoBackupDaily", value.ToString());
    }
    public static int BackupKeep
    {
        get => GetInt("BackupKeep", 30); set => Set("BackupKeep", value.ToString());
    }
    public static string BackupFolder
    {
        get => Get("BackupFolder"); set => Set("BackupFolder", value);
    }
    public static DateTime? LastBackupAt
    {
        get => DateTime.TryParse(Get("LastBackupAt"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
        set => Set("LastBackupAt", value?.ToString("O", CultureInfo.InvariantCulture));
    }
}
