// Stands in for Egypt's Tax Authority (ETA) e-invoicing and e-receipt system: the identity server's
// /connect/token (client credentials) and the invoicing API's /api/v1/documentsubmissions (e-invoices) and
// /api/v1/receiptsubmissions (e-receipts), both on this one host; the settings EtaIdUrl and EtaApiUrl point
// EtaService here. Like the authority it issues access tokens for the registered client id and secret and
// takes only those, recomputes each receipt's UUID (SHA-256 of the receipt serialized by ETA's rules with
// an empty uuid), gives each invoice its UUID the same way, and checks that the total is the net plus the
// taxes. Replies 202 with acceptedDocuments / rejectedDocuments, 400 on a bad client, or 401.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BeldeRia.Stubs;

public sealed class EtaStandIn(string clientId, string clientSecret)
{
    readonly HashSet<string> _tokens = new();

    public StubResponse Handle(StubRequest r)
    {
        if (r.Method == "POST" && r.Path == "/connect/token")
        {
            var form = System.Web.HttpUtility.ParseQueryString(r.Body);
            if (form["grant_type"] != "client_credentials" || form["client_id"] != clientId || form["client_secret"] != clientSecret)
                return new(400, "{\"error\":\"invalid_client\"}");
            string token = Guid.NewGuid().ToString("N");
            lock (_tokens) _tokens.Add(token);
            return new(200, new JsonObject
            {
                ["access_token"] = token, ["expires_in"] = 3600, ["token_type"] = "Bearer", ["scope"] = "InvoicingAPI"
            }.ToJsonString());
        }
        bool receipts = r.Path == "/api/v1/receiptsubmissions";
        if (r.Method != "POST" || !(receipts || r.Path == "/api/v1/documentsubmissions")) return new(404, "");
        string bearer = r.Headers.TryGetValue("Authorization", out var a) && a.StartsWith("Bearer ") ? a[7..] : "";
        lock (_tokens) if (!_tokens.Contains(bearer)) return new(401, "");

        var accepted = new JsonArray();
        var rejected = new JsonArray();
        foreach (JsonNode? doc in JsonNode.Parse(r.Body)![receipts ? "receipts" : "documents"]!.AsArray())
        {
            var details = new JsonArray();
            string sent = receipts ? (string)doc!["header"]!["uuid"]! : "";
            if (receipts) doc!["header"]!["uuid"] = "";
            string uuid = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Serialize(doc!.ToJsonString()))));
            if (receipts && uuid != sent)
                details.Add(new JsonObject { ["code"] = "UUID", ["target"] = "uuid", ["propertyPath"] = "header.uuid",
                    ["message"] = "The receipt UUID does not match the calculated one" });
            decimal taxes = doc["taxTotals"]!.AsArray().Sum(t => t!["amount"]!.GetValue<decimal>());
            if (doc["totalAmount"]!.GetValue<decimal>() != doc["netAmount"]!.GetValue<decimal>() + taxes)
                details.Add(new JsonObject { ["code"] = "TotalAmount", ["target"] = "totalAmount", ["propertyPath"] = "totalAmount",
                    ["message"] = "The total amount is not the net amount plus the taxes" });
            string internalId = receipts ? (string)doc["header"]!["receiptNumber"]! : (string)doc["internalID"]!;
            if (details.Count == 0)
                accepted.Add(new JsonObject { ["uuid"] = uuid, ["longId"] = Guid.NewGuid().ToString("N"), ["internalId"] = internalId });
            else
                rejected.Add(new JsonObject { ["internalId"] = internalId, ["uuid"] = sent,
                    ["error"] = new JsonObject { ["code"] = "ValidationError", ["message"] = "Validation Error", ["details"] = details } });
        }
        return new(202, new JsonObject
        {
            ["submissionId"] = Guid.NewGuid().ToString("N"), ["acceptedDocuments"] = accepted, ["rejectedDocuments"] = rejected
        }.ToJsonString());
    }

    /// <summary>ETA's serialization: each property as "NAME" in capitals then its value in quotes; an
    /// array's name comes before it and before each of its items.</summary>
    static string Serialize(string json)
    {
        var sb = new StringBuilder();
        void Walk(JsonElement e)
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                sb.Append('"').Append(e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText()).Append('"');
                return;
            }
            foreach (var p in e.EnumerateObject())
            {
                string name = "\"" + p.Name.ToUpperInvariant() + "\"";
                sb.Append(name);
                if (p.Value.ValueKind != JsonValueKind.Array) { Walk(p.Value); continue; }
                foreach (var item in p.Value.EnumerateArray()) { sb.Append(name); Walk(item); }
            }
        }
        using var doc = JsonDocument.Parse(json);
        Walk(doc.RootElement);
        return sb.ToString();
    }
}
