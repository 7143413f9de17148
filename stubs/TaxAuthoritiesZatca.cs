// Stands in for Saudi Arabia's tax authority (ZATCA) e-invoicing gateway, phase 2 ("Fatoora"): the
// reporting endpoint <base>/invoices/reporting/single (simplified invoices) and the clearance endpoint
// <base>/invoices/clearance/single (standard invoices). The setting ZatcaBaseUrl points ZatcaService here.
// Like the authority it takes the CSID it issued as Basic credentials, recomputes the invoice hash from
// the posted XML, and checks the ECDSA signature against the certificate the XML carries, which must be
// the CSID's certificate. Replies 200 (reported / cleared), 400 with errorMessages, or 401.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml;

namespace BeldeRia.Stubs;

public sealed class ZatcaStandIn(string csid, string secret)
{
    const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
                 Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
                 Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2",
                 Ds = "http://www.w3.org/2000/09/xmldsig#";

    public StubResponse Handle(StubRequest r)
    {
        bool clearance = r.Path.EndsWith("/invoices/clearance/single");
        if (r.Method != "POST" || !(clearance || r.Path.EndsWith("/invoices/reporting/single"))) return new(404, "");
        string expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(csid + ":" + secret));
        if (!r.Headers.TryGetValue("Authorization", out var auth) || auth != expected) return new(401, "");

        JsonNode body = JsonNode.Parse(r.Body)!;
        string xml = Encoding.UTF8.GetString(Convert.FromBase64String((string)body["invoice"]!));
        var errors = new JsonArray();
        void Fail(string code, string message) => errors.Add(new JsonObject
        {
            ["type"] = "ERROR", ["code"] = code, ["category"] = "INVALID_INVOICE", ["message"] = message, ["status"] = "ERROR"
        });

        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ext", Ext); ns.AddNamespace("cac", Cac); ns.AddNamespace("cbc", Cbc); ns.AddNamespace("ds", Ds);
        string signature = doc.SelectSingleNode("//ds:SignatureValue", ns)?.InnerText ?? "";
        string cert = doc.SelectSingleNode("//ds:X509Certificate", ns)?.InnerText ?? "";
        string digest = doc.SelectSingleNode("//ds:Reference[@Id='invoiceSignedData']/ds:DigestValue", ns)?.InnerText ?? "";

        // The invoice hash: without UBLExtensions, cac:Signature and the QR reference, canonicalized, SHA-256.
        var unsigned = (XmlDocument)doc.Clone();
        foreach (XmlNode n in unsigned.SelectNodes("//ext:UBLExtensions | //cac:Signature | //cac:AdditionalDocumentReference[cbc:ID='QR']", ns)!
                     .Cast<XmlNode>().ToList())
            n.ParentNode!.RemoveChild(n);
        var c14n = new XmlDsigC14NTransform();
        c14n.LoadInput(unsigned);
        string hash = Convert.ToBase64String(SHA256.HashData((Stream)c14n.GetOutput(typeof(Stream))));
        if (hash != (string?)body["invoiceHash"] || hash != digest)
            Fail("INVALID-INVOICE-HASH", "The invoice hash API body does not match the (calculated) Hash of the XML");

        if (cert != Encoding.UTF8.GetString(Convert.FromBase64String(csid)))
            Fail("certificate", "The certificate in the invoice is not the one of the CSID used");
        else
        {
            using var x509 = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(cert));
            using ECDsa? key = x509.GetECDsaPublicKey();
            bool valid;
            try
            {
                valid = key != null && key.VerifyData(Convert.FromBase64String(hash), Convert.FromBase64String(signature),
                    HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (FormatException) { valid = false; }
            if (!valid) Fail("signature", "Invalid signature value");
        }

        bool ok = errors.Count == 0;
        var reply = new JsonObject
        {
            ["validationResults"] = new JsonObject
            {
                ["infoMessages"] = new JsonArray(), ["warningMessages"] = new JsonArray(), ["errorMessages"] = errors,
                ["status"] = ok ? "PASS" : "ERROR"
            }
        };
        if (clearance)
        {
            reply["clearanceStatus"] = ok ? "CLEARED" : "NOT_CLEARED";
            if (ok) reply["clearedInvoice"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(xml));
        }
        else reply["reportingStatus"] = ok ? "REPORTED" : "NOT_REPORTED";
        return new(ok ? 200 : 400, reply.ToJsonString());
    }
}
