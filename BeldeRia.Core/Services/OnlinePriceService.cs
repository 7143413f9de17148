using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Text.Json;
using BeldeRia.Core.Localization;

namespace BeldeRia.Core.Services;

/// <summary>One karat's buy/sell line from the board.</summary>
/// <param name="Karat">The karat as shown on the board, e.g. "21" or "24".</param>
/// <param name="SellPrice">The higher price of the line (selling price).</param>
/// <param name="BuyPrice">The lower price of the line (buy-back price).</param>
public sealed record OnlineKaratPrice(string Karat, decimal SellPrice, decimal BuyPrice);

/// <summary>Fetches and parses the live gold price board.</summary>
public static partial class OnlinePriceService
{
    /// <summary>
    /// The price site's address, from the setting "PriceSiteUrl" (runs and tests point it at a
    /// stand-in on this machine); the live site by default.
    /// </summary>
    private static string SiteUrl => AppSettings.Get("PriceSiteUrl", "https://goldbullioneg.com").TrimEnd('/');

    // The Egyptian price page.
    public static string SourceUrl
        => SiteUrl + "/%d8%a3%d8%b3%d8%b9%d8%a7%d8%b1-%d8%a7%d9%84%d8%b0%d9%87%d8%a8/";

    /// <summary>
    /// One client is shared by every request for the life of the process.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Responses are decompressed before the regexes see them; a request that runs past 20
        // seconds is cancelled with an exception.
        var h = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All,
        })
        { Timeout = TimeSpan.FromSeconds(20) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) BeldeRia/1.0");
        // Parse looks for Arabic row labels, so Arabic is asked for first.
        h.DefaultRequestHeaders.AcceptLanguage.ParseAdd("ar,en;q=0.8");
        return h;
    }

    /// <summary>
    /// The site's AJAX endpoint that returns the karat price table
    /// (action=get_karat_prices, selectedCountryCode, metalType=gold + a per-session nonce).
    /// </summary>
    private static string AjaxUrl => SiteUrl + "/wp-admin/admin-ajax.php";

    /// <summary>
    /// Only the six Gulf codes have a slug; any other market throws KeyNotFoundException.
    /// </summary>
    private static string CountryPageUrl(string market)
        => SiteUrl + "/gold-price-" + CountryPages[market] + "/";

    // Gulf market code → country page slug.
    private static readonly Dictionary<string, string> CountryPages = new()
    {
        ["SA"] = "saudi",
        ["UAE"] = "uae",
        ["KW"] = "kuwait",
        ["QA"] = "qatar",
        ["BH"] = "bahrain",
        ["OM"] = "oman",
    };

    /// <summary>
    /// Returns the HTML fragment held in the JSON data field. A bad status, invalid JSON, success
    /// other than true, or non-string data all give null; network errors and cancellation still
    /// throw.
    /// </summary>
    private static async Task<string> FetchCountryTableAsync(string market, string nonce, CancellationToken ct)
    {
        // The app's own market code is sent unchanged, for example "UAE".
        using var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["action"] = "get_karat_prices",
            ["selectedCountryCode"] = market,
            ["metalType"] = "gold",
            ["security"] = nonce,
        });
        using var response = await Http.PostAsync(AjaxUrl, body, ct).ConfigureAwait(false);
        // Failures return null instead of throwing.
        if (!response.IsSuccessStatusCode) return null;
        try
        {
            using var doc = JsonDocument.Parse(
                await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("success", out var success)
                && success.ValueKind == JsonValueKind.True
                && root.TryGetProperty("data", out var data)
                && data.ValueKind == JsonValueKind.String)
                return data.GetString();
        }
        catch (JsonException) { }
        return null;
    }

    /// <summary>
    /// جلب أسعار السوق من الموقع: مصر من صفحة الأسعار، ودول الخليج من صفحة الدولة (أو من
    /// طلب AJAX بالـ nonce اللي في الصفحة لو الصفحة نفسها من غير أسعار).
    /// أي فشل (لا اتصال، رد غير ناجح، لا أسعار) يصير InvalidOperationException برسالة للمستخدم.
    /// </summary>
    public static async Task<List<OnlineKaratPrice>> FetchAsync(string marketCode)
    {
        List<OnlineKaratPrice> list;
        try
        {
            if (marketCode == "EG")
                list = Parse(await GetPageAsync(SourceUrl).ConfigureAwait(false));
            else
            {
                var page = await GetPageAsync(CountryPageUrl(marketCode)).ConfigureAwait(false);
                list = ParseCountryPage(page);
                // الصفحة من غير أسعار: الجدول بييجي من طلب AJAX بالـ nonce اللي فيها
                if (list.Count == 0 && ExtractNonce(page) is { } nonce
                    && await FetchCountryTableAsync(marketCode, nonce, default).ConfigureAwait(false) is { } table)
                    list = ParseCountryPage(table);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new InvalidOperationException(L.T("تعذر الاتصال بموقع أسعار الذهب — تأكد من اتصال الإنترنت")
                + " (" + ex.Message + ")");
        }
        if (list.Count == 0)
            throw new InvalidOperationException(L.T("لم يتم العثور على أسعار في صفحة الموقع — جرّب لاحقاً أو أدخل الأسعار يدوياً"));
        return list;
    }

    private static async Task<string> GetPageAsync(string url)
    {
        using var response = await Http.GetAsync(url).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(L.F("موقع أسعار الذهب رد بخطأ ({0})", (int)response.StatusCode));
        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    // The per-session AJAX nonce embedded in the page.
    [GeneratedRegex(@"gbsAjax\s*=\s*\{[^}]*""security""\s*:\s*""([A-Za-z0-9]+)""")]
    private static partial Regex NonceRegex();
    /// <summary>
    /// Returns null when the page has no gbsAjax object with a letters-and-digits security value
    /// before that object's first closing brace.
    /// </summary>
    public static string ExtractNonce(string page)
    {
        var m = NonceRegex().Match(page);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// Public, and deliberately a PURE function, so the parse of the page
    /// can be unit-tested against a captured fixture rather than against the live site.
    /// </summary>
    public static List<OnlineKaratPrice> Parse(string html)
    {
        var list = new List<OnlineKaratPrice>();
        foreach (Match r in RowRegex().Matches(html))
        {
            var cells = r.Groups[1].Value;
            // Rows without an Arabic karat label, such as header rows, are skipped.
            var m = KaratRegex().Match(cells);
            if (!m.Success) continue;
            // The first two positive data-val values of the row are its prices.
            var prices = ValueRegex().Matches(cells)
                                     .Select(v => decimal.TryParse(v.Groups[1].Value.Replace(",", ""),
                                         System.Globalization.NumberStyles.Number,
                                         System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0m)
                                     .Where(v => v > 0).Take(2).ToList();
            // Commas are stripped and "." is the decimal point, so "3,250.50" gives 3250.50.
            // Unparsable or zero values are dropped, and a row needs two left.
            if (prices.Count < 2) continue;
            var karat = m.Groups[1].Value;
            // The first row for a karat wins. Column order does not matter: 3200 and 3250 give
            // sell 3250 and buy 3200.
            if (!list.Any(x => x.Karat == karat))
                list.Add(new(karat, SellPrice: prices.Max(), BuyPrice: prices.Min()));   // الشراء low, البيع high
        }
        return list;
    }

    /// <summary>
    /// Parses a server-rendered Gulf country page: one price per karat, taken as the
    /// sell price; the buy price is left at zero. Pure like Parse.
    /// </summary>
    public static List<OnlineKaratPrice> ParseCountryPage(string html)
    {
        var list = new List<OnlineKaratPrice>();
        foreach (Match m in CountryPriceRegex().Matches(html))
        {
            var karat = m.Groups[1].Value;
            // The first price for a karat wins; later duplicates are ignored.
            if (list.Any(x => x.Karat == karat)) continue;
            if (!decimal.TryParse(m.Groups[2].Value.Replace(",", ""),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var price) || price <= 0) continue;
            list.Add(new(karat, price, 0m));
        }
        return list;
    }

    /// <summary>
    /// data-gp must come before data-k inside the tag, and the price must be the first text in the
    /// element.
    /// </summary>
    [GeneratedRegex(@"<b\b[^>]*\bdata-gp\b[^>]*\bdata-k\s*=\s*""(\d{2})""[^>]*>\s*([\d.,]+)\s*<",
        RegexOptions.IgnoreCase)]
    private static partial Regex CountryPriceRegex();
    /// <summary>
    /// Lazy and single-line, so each match ends at the nearest &lt;/tr&gt;, even across line
    /// breaks.
    /// </summary>
    [GeneratedRegex(@"<tr[^>]*>(.*?)</tr>", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex RowRegex();
    /// <summary>
    /// Exactly two digits must follow the label, so a one-digit karat is not matched.
    /// </summary>
    [GeneratedRegex(@"جرام\s+عيار\s*(\d{2})")]
    private static partial Regex KaratRegex();
    [GeneratedRegex(@"data-val\s*=\s*""([\d.,]+)""")]
    private static partial Regex ValueRegex();
}
