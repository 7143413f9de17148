// Stands in for the gold price site (goldbullioneg.com) that OnlinePriceService reads: the Egyptian
// price page, the Gulf country pages, and the site's AJAX price table (admin-ajax.php,
// action=get_karat_prices). It serves only the prices it is given at start (run:
// `price-site <port> <prices file>`; tests pass the lines), one line each:
//   <market> <karat> <sell> [<buy>]      e.g.  "EG 21 3250 3200"   "SA 24 410.5"
// Egypt is served as table rows with a buy and a sell value; a Gulf market as one price per karat,
// handed out by the AJAX answer (its country page carries only the nonce).
using System.Net;
using System.Text;
using System.Text.Json;

namespace BeldeRia.Stubs;

public static class PriceSite
{
    // Gulf country page slug → market code, as on the site.
    static readonly Dictionary<string, string> Slugs = new()
    {
        ["saudi"] = "SA", ["uae"] = "UAE", ["kuwait"] = "KW", ["qatar"] = "QA", ["bahrain"] = "BH", ["oman"] = "OM",
    };

    /// <summary>The handler for the given price lines (from a file or the command line).</summary>
    public static Func<StubRequest, StubResponse> Handler(IEnumerable<string> lines)
    {
        var prices = lines.Select(l => l.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 3)
            .Select(p => (Market: p[0], Karat: p[1], Sell: p[2], Buy: p.Length > 3 ? p[3] : null))
            .ToList();
        var nonce = Guid.NewGuid().ToString("N")[..10];

        return req =>
        {
            var path = Uri.UnescapeDataString(req.Path);
            if (req.Method == "GET" && path == "/أسعار-الذهب/")
            {
                var rows = new StringBuilder("<tr><th>العيار</th><th>الشراء</th><th>البيع</th></tr>\n");
                foreach (var p in prices.Where(p => p.Market == "EG"))
                    rows.Append($"<tr><td>جرام عيار {p.Karat}</td><td data-val=\"{p.Buy ?? p.Sell}\">{p.Buy ?? p.Sell}</td>"
                        + $"<td data-val=\"{p.Sell}\">{p.Sell}</td></tr>\n");
                return Html($"<table class=\"prices\">\n{rows}</table>");
            }
            if (req.Method == "GET" && path.StartsWith("/gold-price-")
                && Slugs.ContainsKey(path["/gold-price-".Length..].TrimEnd('/')))
                return Html("<div id=\"karat-prices\"></div>\n<script>var gbsAjax = {\"ajaxurl\":\"/wp-admin/admin-ajax.php\","
                    + $"\"security\":\"{nonce}\"}};</script>");
            if (req.Method == "POST" && path == "/wp-admin/admin-ajax.php")
            {
                var form = req.Body.Split('&').Select(kv => kv.Split('=', 2))
                    .ToDictionary(kv => WebUtility.UrlDecode(kv[0]), kv => kv.Length > 1 ? WebUtility.UrlDecode(kv[1]) : "");
                // WordPress answers a wrong or missing nonce with -1 and 403.
                if (form.GetValueOrDefault("action") != "get_karat_prices" || form.GetValueOrDefault("security") != nonce)
                    return new StubResponse(403, "-1", "text/plain");
                var market = form.GetValueOrDefault("selectedCountryCode");
                var table = string.Concat(prices.Where(p => p.Market == market)
                    .Select(p => $"<div class=\"row\">عيار {p.Karat}: <b class=\"price\" data-gp data-k=\"{p.Karat}\">{p.Sell}</b></div>"));
                return new StubResponse(200, JsonSerializer.Serialize(new { success = true, data = table }));
            }
            return new StubResponse(404, "<h1>404</h1>", "text/html");
        };
    }

    static StubResponse Html(string body)
        => new(200, $"<!DOCTYPE html><html lang=\"ar\"><body>\n{body}\n</body></html>", "text/html");
}
