/*
 * Builds and sends the tax authority's e-documents for a sale or a return. UsesInvoice chooses
 * between an invoice or credit note made by BuildInvoice and a receipt or return made by
 * BuildReceipt, which hashes a canonical form of itself into a UUID chained to the previous
 * receipt. Both return an EInvBuilt holding the JSON payload, which Send later posts using a
 * bearer token from Token, cached per document family in a dictionary the caller keeps for one
 * sending round. Shop and address details come from AppSettings keys, and Ready reports the first
 * required one still empty.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Services;
using L = BeldeRia.Core.Localization.L;

namespace BeldeRia.Core.EInvoice;

/// <summary>مصلحة الضرايب المصرية: فاتورة إلكترونية (JSON) لمشتري عنده رقم تسجيل ضريبي، وإيصال
/// إلكتروني لباقي الزباين مربوط بالإيصال اللي قبله. الإرسال بتوكن بيتاخد بالـ client id والسر.</summary>
public static class EtaService
{
    /// <summary>
    /// Invariant culture keeps dates and totals formatted the same on any machine locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>سيرفر الدخول وسيرفر المنظومة (الإنتاج) — EtaIdUrl / EtaApiUrl بيغيروهم.</summary>
    public const string DefaultIdUrl = "https://id.eta.gov.eg", DefaultApiUrl = "https://api.invoicing.eta.gov.eg";
    /// <summary>
    /// Trailing slashes are trimmed so the paths appended later do not produce a double slash.
    /// </summary>
    static string IdUrl => AppSettings.Get("EtaIdUrl", DefaultIdUrl).TrimEnd('/');
    static string ApiUrl => AppSettings.Get("EtaApiUrl", DefaultApiUrl).TrimEnd('/');
    /// <summary>
    /// Values are trimmed, so a setting holding only spaces counts as empty in Ready.
    /// </summary>
    static string S(string key) => AppSettings.Get(key).Trim();

    /// <summary>فاضي لو الإعدادات كاملة، غير كده أول حاجة ناقصة.</summary>
    public static string Ready()
    {
        // Settings are checked in this order and only the first empty one is reported, with its
        // localised label.
        foreach (var (key, label) in new[] { ("EtaClientId", L.T("معرّف العميل (Client ID)")), ("EtaRin", L.T("رقم التسجيل الضريبي")),
                     ("EtaPosSerial", L.T("سيريال نقطة البيع")), ("EtaGovernate", L.T("المحافظة")), ("EtaCity", L.T("المدينة")),
                     ("EtaStreet", L.T("الشارع")), ("EtaBuilding", L.T("رقم المبنى")), ("EtaGoldCode", L.T("كود صنف الذهب")),
                     ("EtaMakingCode", L.T("كود صنف المصنعية")) })
            if (S(key) == "") return L.F("ناقص في إعدادات الفاتورة الإلكترونية: {0}", label);
        // The secret is read through EInvoiceService.GetSecret rather than S and is checked last.
        if (EInvoiceService.GetSecret("EtaClientSecret") == "") return L.F("ناقص في إعدادات الفاتورة الإلكترونية: {0}", L.T("الرقم السري (Client Secret)"));
        return "";
    }

    /// <summary>فاتورة لمشتري مسجل ضريبياً؛ والإشعار الدائن بيمشي على نوع المستند الأصلي.</summary>
    public static bool UsesInvoice(EInvDoc d) => d.Ref != null ? !d.Ref.DocType.StartsWith("receipt") : d.Buyer.TaxId != "";

    // -------- البناء --------

    static string Utc(DateTime local) => local.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", Inv);
    /// <summary>
    /// Lines of kind "making" use the making item code; every other kind uses the gold code.
    /// </summary>
    static string ItemCode(EInvLine l) => S(l.Kind == "making" ? "EtaMakingCode" : "EtaGoldCode");
    /// <summary>
    /// One T1 tax per line, with the line's Tax and Rate passed as they are.
    /// </summary>
    static JsonArray Taxes(EInvLine l) => new(new JsonObject
    {
        // V009 عام، V003 معفى (قيمة الذهب من غير ضريبة)
        ["taxType"] = "T1", ["amount"] = l.Tax, ["subType"] = l.Tax > 0 ? "V009" : "V003", ["rate"] = l.Rate
    });
    /// <summary>
    /// Only the invoice issuer's address sets branch to true; the receiver's address and the
    /// receipt seller's address have no branchID.
    /// </summary>
    static JsonObject Address(string governate, string city, string street, string building, bool branch = false)
    {
        var a = new JsonObject();
        if (branch) a["branchID"] = "0"; // الفرع الرئيسي
        a["country"] = "EG"; a["governate"] = governate; a["regionCity"] = city;
        a["street"] = street; a["buildingNumber"] = building;
        return a;
    }
    /// <summary>
    /// The document tax total is d.Tax as given; it is not summed from the lines here.
    /// </summary>
    static JsonArray TaxTotals(EInvDoc d) => new(new JsonObject { ["taxType"] = "T1", ["amount"] = d.Tax });

    /// <summary>الفاتورة (I) أو الإشعار الدائن (C) — الـ UUID بتحسبه المصلحة وبيرجع في الرد.</summary>
    public static EInvBuilt BuildInvoice(EInvDoc d)
    {
        EInvBuyer b = d.Buyer;
        var doc = new JsonObject
        {
            ["issuer"] = new JsonObject
            {
                ["address"] = Address(S("EtaGovernate"), S("EtaCity"), S("EtaStreet"), S("EtaBuilding"), true),
                ["type"] = "B", ["id"] = S("EtaRin"), ["name"] = AppSettings.ShopName
            },
            ["receiver"] = new JsonObject { ["address"] = Address(b.City, b.District != "" ? b.District : b.City, b.Street, b.Building), ["type"] = "B", ["id"] = b.TaxId, ["name"] = b.Name },
            ["documentType"] = d.Kind == "credit" ? "C" : "I", ["documentTypeVersion"] = "1.0",
            ["dateTimeIssued"] = Utc(d.IssuedLocal), ["taxpayerActivityCode"] = AppSettings.Get("EtaActivity", "4773"),
            ["internalID"] = d.Number,
            ["invoiceLines"] = new JsonArray(d.Lines.Select(l => (JsonNode)new JsonObject
            {
                // Each line is one unit with no discount: salesTotal and netTotal are the amount
                // and total adds the tax, so amount 1000 with tax 140 gives total 1140.
                ["description"] = l.Description, ["itemType"] = "EGS", ["itemCode"] = ItemCode(l), ["unitType"] = "EA",
                ["quantity"] = 1, ["internalCode"] = l.Code, ["salesTotal"] = l.Amount, ["total"] = l.Amount + l.Tax,
                ["valueDifference"] = 0, ["totalTaxableFees"] = 0, ["netTotal"] = l.Amount, ["itemsDiscount"] = 0,
                ["unitValue"] = new JsonObject { ["currencySold"] = "EGP", ["amountEGP"] = l.Amount },
                ["discount"] = new JsonObject { ["rate"] = 0, ["amount"] = 0 }, ["taxableItems"] = Taxes(l)
            }).ToArray()),
            ["totalDiscountAmount"] = 0, ["totalSalesAmount"] = d.Net, ["netAmount"] = d.Net, ["taxTotals"] = TaxTotals(d),
            ["totalAmount"] = d.Total, ["extraDiscountAmount"] = 0, ["totalItemsDiscountAmount"] = 0
        };
        // A credit note lists the original document's Uuid as its single reference.
        if (d.Ref != null) doc["references"] = new JsonArray(d.Ref.Uuid);
        // Nothing is hashed for invoices, so the identifier fields of the result are left empty.
        return new EInvBuilt(d.Kind == "credit" ? "credit-note" : "invoice", "", "", "", doc.ToJsonString());
    }

    /// <summary>إيصال بيع (S) أو مرتجع (R، بيرجع لـ UUID الإيصال الأصلي). الـ UUID هو SHA-256 للإيصال
    /// بعد تسلسله بقواعد المصلحة والـ uuid فاضي، والإيصال بيشيل UUID اللي قبله.</summary>
    public static EInvBuilt BuildReceipt(EInvDoc d, string previousUuid)
    {
        bool isReturn = d.Kind == "credit";
        string issued = Utc(d.IssuedLocal);
        var header = new JsonObject
        {
            ["dateTimeIssued"] = issued, ["receiptNumber"] = d.Number, ["uuid"] = "", ["previousUUID"] = previousUuid
        };
        // referenceUUID is added only for a return and is empty when there is no Ref.
        if (isReturn) header["referenceUUID"] = d.Ref?.Uuid ?? "";
        // Properties are added in this order on purpose, because Serialize walks them in insertion
        // order and the hash depends on that order.
        header["currency"] = "EGP";
        header["exchangeRate"] = 0;
        JsonObject seller = new()
        {
            ["rin"] = S("EtaRin"), ["companyTradeName"] = AppSettings.ShopName, ["branchCode"] = "0",
            ["branchAddress"] = Address(S("EtaGovernate"), S("EtaCity"), S("EtaStreet"), S("EtaBuilding")),
            ["deviceSerialNumber"] = S("EtaPosSerial"), ["activityCode"] = AppSettings.Get("EtaActivity", "4773")
        };
        var receipt = new JsonObject
        {
            ["header"] = header,
            ["documentType"] = new JsonObject { ["receiptType"] = isReturn ? "R" : "S", ["typeVersion"] = "1.2" },
            ["seller"] = seller,
            ["buyer"] = new JsonObject { ["type"] = "P", ["id"] = d.Buyer.NationalId, ["name"] = d.Buyer.Name, ["mobileNumber"] = d.Buyer.Phone },
            ["itemData"] = new JsonArray(d.Lines.Select(l => (JsonNode)new JsonObject
            {
                ["internalCode"] = l.Code, ["description"] = l.Description, ["itemType"] = "EGS", ["itemCode"] = ItemCode(l),
                ["unitType"] = "EA", ["quantity"] = 1, ["unitPrice"] = l.Amount, ["netSale"] = l.Amount,
                ["totalSale"] = l.Amount, ["total"] = l.Amount + l.Tax, ["taxableItems"] = Taxes(l)
            }).ToArray()),
            ["totalSales"] = d.Net, ["totalCommercialDiscount"] = 0, ["netAmount"] = d.Net, ["feesAmount"] = 0,
            ["totalAmount"] = d.Total, ["taxTotals"] = TaxTotals(d),
            ["paymentMethod"] = d.Payment switch { "cash" => "C", "card" => "V", _ => "O" }
        };
        // The hash is taken over the canonical text from Serialize, not over the JSON itself, and
        // written as lower-case hex.
        string uuid = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Serialize(receipt.ToJsonString()))));
        // Setting it after hashing means the returned payload carries the UUID while the hashed
        // form had it empty.
        header["uuid"] = uuid;
        // The QR text combines the UUID, the issue time, the total in invariant format and the
        // seller's RIN.
        string qr = $"https://invoicing.eta.gov.eg/receipts/search/{uuid}/share/{issued}#Total:{d.Total.ToString(Inv)},IssuerRIN:{S("EtaRin")}";
        return new EInvBuilt(isReturn ? "receipt-return" : "receipt", uuid, "", qr, receipt.ToJsonString());
    }

    /// <summary>تسلسل المصلحة: كل خاصية "اسمها بالكابيتال" وبعدها قيمتها بين علامتين، والمصفوفة اسمها
    /// قبلها وقبل كل عنصر فيها.</summary>
    static string Serialize(string json)
    {
        // For example {"a":"x","b":[1,2]} becomes "A""x""B""1""B""2": names upper-cased and
        // quoted, nested objects flattened with no braces.
        var sb = new StringBuilder();
        void Walk(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                // Strings are written by their unescaped value and numbers and literals by their
                // raw text, each wrapped in quotes.
                sb.Append('"').Append(e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()).Append('"');
                return;
            }
            foreach (JsonProperty p in e.EnumerateObject())
            {
                string name = "\"" + p.Name.ToUpperInvariant() + "\"";
                sb.Append(name);
                if (p.Value.ValueKind != JsonValueKind.Array) { Walk(p.Value); continue; }
                // An empty array writes nothing, not even its name.
                foreach (JsonElement item in p.Value.EnumerateArray()) { sb.Append(name); Walk(item); }
            }
        }
        using var doc = JsonDocument.Parse(json);
        Walk(doc.RootElement);
        return sb.ToString();
    }

    // -------- الإرسال --------

    /// <summary>توكن الدخول (client credentials). الإيصالات بتاخد توكن نقطة البيع (بسيريالها).</summary>
    static string Token(bool pos)
    {
        // Requests a client-credentials token; for receipts the POS serial and OS version go along
        // as extra header pairs.
        string id = S("EtaClientId");
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = id,
            ["client_secret"] = EInvoiceService.GetSecret("EtaClientSecret"), ["scope"] = "InvoicingAPI"
        });
        var (status, text) = EInvoiceService.HttpSend(HttpMethod.Post, IdUrl + "/connect/token",
            pos ? new[] { ("posserial", S("EtaPosSerial")), ("pososversion", "windows") } : Array.Empty<(string, string)>(), form);
        // Any status other than 200 throws with the reply text, so Send stops for this document
        // before posting.
        if (status != 200) throw new InvalidOperationException(L.F("المصلحة رفضت بيانات الدخول ({0})", status) + " " + text);
        // Only access_token is read; expiry is ignored, so a token lasts as long as the caller's
        // dictionary.
        return (string)JsonNode.Parse(text)!["access_token"]!;
    }

    /// <summary>يبعت المستند لوحده في submission. المقبول بيرجع الـ UUID (والـ QR للفاتورة)،
    /// والمرفوض بيرجع سبب المصلحة؛ أي رد تاني يفضل للمحاولة تاني.
    /// tokens توكنات دورة الإرسال دي: كل نوع بيتطلب مرة واحدة أول ما يلزم.</summary>
    public static EInvResult Send(TaxDoc doc, Dictionary<bool, string> tokens)
    {
        // The dictionary key is true for the receipt token and false for the document token.
        bool receipt = doc.DocType.StartsWith("receipt");
        // A token is fetched only for the first document of its family in a round; later ones
        // reuse it.
        if (!tokens.TryGetValue(receipt, out string? token)) tokens[receipt] = token = Token(receipt);
        var (status, text) = EInvoiceService.HttpSend(HttpMethod.Post,
            ApiUrl + (receipt ? "/api/v1/receiptsubmissions" : "/api/v1/documentsubmissions"),
            new[] { ("Authorization", "Bearer " + token) },
            new StringContent("{\"" + (receipt ? "receipts" : "documents") + "\":[" + doc.Payload + "]}", Encoding.UTF8, "application/json"));

        JsonNode? r = null;
        // A reply that is not JSON leaves r null, which drops through to the 400 or
        // unexpected-status branch.
        try { r = JsonNode.Parse(text); } catch (JsonException) { }
        // Joins the top-level message and each detail as "target: message" with " | ", skipping
        // blanks; a null error gives an empty string.
        static string Why(JsonNode? e) => e == null ? "" : string.Join(" | ", new[] { (string?)e["message"] }
            .Concat((e["details"] as JsonArray ?? new JsonArray()).Select(x => $"{x?["target"]}: {x?["message"]}"))
            .Where(s => !string.IsNullOrWhiteSpace(s)));

        if (status is (200 or 202) && r?["acceptedDocuments"] is JsonArray { Count: > 0 } ok)
        {
            // Only the first accepted entry is read since each submission carries one document;
            // the UUID falls back to the stored one.
            string uuid = (string?)ok[0]!["uuid"] ?? doc.Uuid ?? "";
            string? longId = (string?)ok[0]!["longId"];
            return new EInvResult
            {
                Status = EInvoiceService.Accepted, Response = text, SubmissionId = (string?)r["submissionId"], Uuid = uuid,
                Qr = receipt || longId == null ? null : $"https://invoicing.eta.gov.eg/documents/{uuid}/share/{longId}"
            };
        }
        if (status is (200 or 202) && r?["rejectedDocuments"] is JsonArray { Count: > 0 } bad)
            return new EInvResult { Status = EInvoiceService.Rejected, Response = text, SubmissionId = (string?)r["submissionId"],
                Error = Why(bad[0]!["error"]) };
        // A 400 counts as a rejection; when no reason can be parsed the whole reply text becomes
        // the error.
        if (status == 400)
            return new EInvResult { Status = EInvoiceService.Rejected, Response = text, Error = Why(r?["error"]) is { Length: > 0 } w ? w : text };
        // Anything else, including a 200 with neither list filled, is an Error result rather than
        // Rejected.
        return new EInvResult { Status = EInvoiceService.Error, Response = text,
            Error = L.F("رد غير متوقع من المصلحة ({0})", status) + (text == "" ? "" : " — " + text) };
    }
}
