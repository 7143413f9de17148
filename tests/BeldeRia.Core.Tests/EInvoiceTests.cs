/*
 * Tests electronic invoicing end to end for the Saudi ZATCA path and the Egyptian ETA path, each
 * against a local StubHost. Both tests share Run. In Run, a sale sent while the server is
 * unreachable stays queued with an error, and Process later submits it once the URL points at the
 * live host. A second document, altered in the database after it was built, ends rejected. Sell
 * builds a fully paid one-line sale, Doc fetches an invoice's single tax document, and DeadUrl
 * supplies a port where nothing listens.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BeldeRia.Core.Data;
using BeldeRia.Core.EInvoice;
using BeldeRia.Core.Entities;
using BeldeRia.Core.Pricing;
using BeldeRia.Core.Services;
using BeldeRia.Stubs;
using Xunit;

namespace BeldeRia.Core.Tests;

public class EInvoiceTests : TestDb
{
    [Fact]
    public void Zatca_QueuedOnFailedConnection_ThenCleared_AlteredReportRejected()
    {
        SetUpShop("SA");
        // The signing key and self-signed certificate are made here; the CSID setting is the
        // certificate's DER bytes Base64-encoded twice.
        using var key = ECDsa.Create(ECCurve.CreateFromFriendlyName("secP256k1"));
        using var cert = new CertificateRequest("CN=EGS1-886431145", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        string csid = Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(cert.RawData)));
        foreach (var (k, v) in new Dictionary<string, string>
        {
            ["EInvCountry"] = "SA", ["TaxNumber"] = "300000000000003", ["CommercialRegister"] = "1010010000",
            ["ZatcaStreet"] = "الملك فهد", ["ZatcaBuilding"] = "1234", ["ZatcaDistrict"] = "العليا", ["ZatcaCity"] = "الرياض",
            ["ZatcaPostal"] = "12211", ["ZatcaCsid"] = csid, ["ZatcaSecret"] = "s3cret", ["ZatcaPrivateKey"] = key.ExportECPrivateKeyPem()
        })
            AppSettings.Set(k, v);

        // A buyer with a VAT number takes the clearance path; a walk-in sale is reported.
        var (cleared, reported) = Run(url => AppSettings.Set("ZatcaBaseUrl", url), new ZatcaStandIn(csid, "s3cret").Handle, "311111111100003");
        // The buyer's VAT number sends the first sale down clearance as a standard invoice; the
        // later sale has no number and becomes a simplified invoice.
        Assert.Equal("standard-invoice", cleared.DocType);
        Assert.Equal("simplified-invoice", reported.DocType);
        // Editing the number inside the payload breaks the invoice hash.
        Assert.Contains("INVALID-INVOICE-HASH", reported.Error);
    }

    [Fact]
    public void Eta_QueuedOnFailedConnection_ThenAccepted_AlteredReceiptRejected()
    {
        SetUpShop("EG");
        foreach (var (k, v) in new Dictionary<string, string>
        {
            ["EInvCountry"] = "EG", ["EtaClientId"] = "pos-client", ["EtaClientSecret"] = "s3cret", ["EtaPosSerial"] = "POS-1",
            ["EtaRin"] = "123456789", ["EtaGovernate"] = "القاهرة", ["EtaCity"] = "مدينة نصر", ["EtaStreet"] = "عباس العقاد",
            ["EtaBuilding"] = "10", ["EtaGoldCode"] = "EG-123456789-G", ["EtaMakingCode"] = "EG-123456789-M"
        })
            AppSettings.Set(k, v);

        var (first, second) = Run(url => { AppSettings.Set("EtaIdUrl", url); AppSettings.Set("EtaApiUrl", url); },
            new EtaStandIn("pos-client", "s3cret").Handle, null);
        Assert.Equal("receipt", first.DocType);
        // Receipts are chained: the second one carries the first one's UUID as previousUUID.
        Assert.Equal(first.Uuid, System.Text.Json.Nodes.JsonNode.Parse(second.Payload!)!["header"]!["previousUUID"]!.ToString());
        Assert.Contains("UUID", second.Error);
    }

    /// <summary>A sale with SendTax meets a server that is down and stays queued; Process then gets it
    /// accepted. A sale issued later, whose document is altered after it was built, ends rejected.</summary>
    static (TaxDoc Accepted, TaxDoc Rejected) Run(Action<string> pointAt, Func<StubRequest, StubResponse> standIn, string? taxId)
    {
        // With this mode a sale gets a document only when SendTax is set, as the two sales below
        // show.
        EInvoiceService.Enabled = true;
        EInvoiceService.Mode = "selected";
        Assert.Equal("", EInvoiceService.Ready());
        pointAt(DeadUrl());

        var sale = Sell(true, taxId);
        // SalesService starts the submission in the background: it cannot connect.
        for (int i = 0; i < 100 && Doc(sale.Id).Attempts == 0; i++) Thread.Sleep(100);
        Assert.Equal((EInvoiceService.Error, 1), (Doc(sale.Id).Status, EInvoiceService.Pending()));

        using var host = new StubHost(standIn);
        pointAt(host.BaseUrl);
        // The pair is (1, 0) here and again after the rejection below, so it does not tell
        // acceptance from rejection.
        Assert.Equal((1, 0), EInvoiceService.Process());
        Assert.Equal(EInvoiceService.Accepted, Doc(sale.Id).Status);

        var later = Sell(false, null);
        Assert.Empty(EInvoiceService.DocsFor(later.Id));
        // IssueLater creates the document for a sale that was made without SendTax.
        int id = EInvoiceService.IssueLater(later.Id).Id;
        using (var db = Db.Create())
        {
            var d = db.TaxDocs.Find(id)!;
            // Appending a digit to the number inside the built payload makes the stored document
            // disagree with its own hash or UUID.
            d.Payload = d.Payload!.Replace(d.Number, d.Number + "0");
            db.SaveChanges();
        }
        Assert.Equal((1, 0), EInvoiceService.Process());
        Assert.Equal((EInvoiceService.Rejected, 0), (Doc(later.Id).Status, EInvoiceService.Pending()));
        return (Doc(sale.Id), Doc(later.Id));
    }

    static Invoice Sell(bool sendTax, string? taxId)
    {
        var k = Karat("21");
        // Weighs 5 g at the karat's sell price plus 100 per gram of making; PaidCash repeats the
        // engine's total, so the sale is fully paid.
        var line = new LineInput { GrossWeight = 5m, PricePerGram = k.SellPrice, MakingType = MakingType.PerGram, MakingValue = 100m };
        return SalesService.CreateInvoice(new InvoiceRequest
        {
            Lines = { new InvoiceLineRequest { KaratId = k.Id, Input = line } }, CustomerName = "سارة", CustomerTaxId = taxId,
            PaidCash = PricingEngine.Calculate(line, AppSettings.Tax).LineTotal, SendTax = sendTax
        });
    }

    static TaxDoc Doc(int invoiceId) => EInvoiceService.DocsFor(invoiceId).Single();

    internal static string DeadUrl()
    {
        // Port 0 lets the OS pick a free port, and stopping the listener at once leaves a URL that
        // refuses connections.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return $"http://127.0.0.1:{port}";
    }
}
