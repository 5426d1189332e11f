using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Seldazo.Core.EInvoice;
using Seldazo.Core.Entities;
using Seldazo.Core.Services;
using Seldazo.Stubs;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>
/// The e-invoice page: Egyptian receipts and invoices sent to the tax authority's stand-in, the
/// signing office, and Saudi invoices built and signed on this machine.
/// </summary>
public class EInvoiceTests : IDisposable
{
    private readonly StubServer _server = new();

    public EInvoiceTests() => _server.Start(0);

    public void Dispose() => _server.Dispose();

    [Fact]
    public void A_sale_issues_a_receipt_the_authority_accepts()
    {
        using var shop = new TestShop();
        ReadyForEta(_server.Url, posSerial: "POS-1");
        var inv = Sell(114, (Product("قلم", 114, 5), 1));

        var doc = Settled(inv.Id);
        Assert.Equal((inv.Number, "receipt:S"), (doc.Number, doc.DocType));
        Assert.Equal(EInvoiceService.Accepted, doc.Status);
        Assert.NotNull(doc.SubmissionId);
        Assert.Equal(64, doc.Uuid!.Length);
        Assert.Contains(doc.Uuid, doc.Qr);
        Assert.Equal(0, EInvoiceService.Pending());
    }

    [Fact]
    public void An_unreachable_authority_leaves_the_document_in_error_until_the_queue_sends_it()
    {
        using var shop = new TestShop();
        ReadyForEta(DeadUrl(), posSerial: "POS-1");
        var inv = Sell(114, (Product("قلم", 114, 5), 1));

        var doc = Settled(inv.Id);
        Assert.Equal((EInvoiceService.Error, 1), (doc.Status, doc.Attempts));
        Assert.StartsWith("تعذر الاتصال بسيرفر الضرايب", doc.Error);
        Assert.Equal((0, 1), EInvoiceService.Process());
        Assert.Equal(1, EInvoiceService.Pending());

        AppSettings.Set("EtaIdUrl", _server.Url);
        AppSettings.Set("EtaApiUrl", _server.Url);
        Assert.Equal((1, 0), EInvoiceService.Process());
        doc = EInvoiceService.DocsFor(inv.Id).Single();
        Assert.Equal((EInvoiceService.Accepted, 3), (doc.Status, doc.Attempts));
        Assert.Equal(0, EInvoiceService.Pending());
    }

    [Fact]
    public void A_rejected_document_keeps_the_authority_reason()
    {
        using var shop = new TestShop();
        ReadyForEta(_server.Url, posSerial: "POS-1");
        // An EGS code registered by another taxpayer.
        var p = InventoryService.SaveProduct(new Product { Name = "كشكول", Unit = "قطعة", SellPrice = 114, Code = "EG-999999999-7" }, 5, 0);
        var inv = Sell(114, (p, 1));

        var doc = Settled(inv.Id);
        Assert.Equal(EInvoiceService.Rejected, doc.Status);
        Assert.Contains("EG-999999999-7", doc.Error);
        Assert.Equal(0, EInvoiceService.Pending());
        Assert.Equal((0, 0), EInvoiceService.Process());
    }

    [Fact]
    public void Receipts_chain_through_the_previous_receipt_uuid_until_the_chain_restarts()
    {
        using var shop = new TestShop();
        ReadyForEta(_server.Url, posSerial: "POS-1");
        var p = Product("قلم", 114, 5);
        var first = Settled(Sell(114, (p, 1)).Id);
        var second = Settled(Sell(228, (p, 2)).Id);
        EInvoiceService.RestartChain();
        var third = Settled(Sell(114, (p, 1)).Id);

        Assert.Equal("", PreviousUuid(first));
        Assert.Equal(first.Uuid, PreviousUuid(second));
        Assert.Equal("", PreviousUuid(third));
        // The authority checks each UUID against its receipt's content, previous UUID included.
        Assert.All([first, second, third], d => Assert.Equal(EInvoiceService.Accepted, d.Status));
    }

    [Fact]
    public void The_signing_key_goes_over_plain_http_only_to_this_machine()
    {
        using var shop = new TestShop();
        Secret("OnlineSignKey", _server.SignerKey);
        // The key travels in a header, so plain http goes only to this machine.
        OnlineSignerService.Url = "http://signing-office.invalid";
        Assert.Contains("https://", Assert.Throws<InvalidOperationException>(() => OnlineSignerService.Info()).Message);
    }

    [Fact]
    public void An_invoice_waits_for_the_office_signature_then_the_authority_accepts_it()
    {
        using var shop = new TestShop();
        // No POS device registered: every sale is an invoice, which the e-Token must sign.
        ReadyForEta(_server.Url, posSerial: "");
        OnlineSignerService.Url = _server.Url;
        Secret("OnlineSignKey", _server.SignerKey);
        var inv = Sell(114, (Product("قلم", 114, 5), 1));

        var doc = Settled(inv.Id);
        Assert.Equal(("invoice:I", EInvoiceService.Queued), (doc.DocType, doc.Status));
        Assert.Contains("مستنية توقيع", doc.Error);
        Assert.Null(doc.Uuid);

        // SignPending is private: the pass StartAuto's timer runs every minute.
        typeof(OnlineSignerService).GetMethod("SignPending", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
        Assert.EndsWith("اتوقّع 1 — مستني 0 — اترفض 0", OnlineSignerService.LastStatus);
        doc = Settled(inv.Id, d => d.Status != EInvoiceService.Queued);
        Assert.Equal(EInvoiceService.Accepted, doc.Status);
        Assert.Contains("\"signatureType\":\"I\"", doc.Payload);
        Assert.Contains(doc.Uuid!, doc.Qr);
    }

    [Fact]
    public void A_company_buyer_gets_an_invoice_under_its_tax_number_even_with_a_device()
    {
        using var shop = new TestShop();
        ReadyForEta(_server.Url, posSerial: "POS-1");
        var company = CustomerService.Save(new Customer
        {
            Name = "شركة النيل", Phone = "01000000009", TaxId = "987654321", Address = "شارع الهرم", AddrBuilding = "5", AddrCity = "الجيزة",
        });
        var inv = SalesService.CreateInvoice(new InvoiceRequest
        {
            Type = InvoiceType.Sale, PaidCash = 114, CustomerId = company.Id,
            Lines = [new InvoiceLineRequest { Kind = LineKind.Product, ProductId = Product("قلم", 114, 5).Id, Qty = 1, UnitPrice = 114 }],
        });

        var doc = Settled(inv.Id);
        var receiver = JsonDocument.Parse(doc.Payload!).RootElement.GetProperty("receiver");
        Assert.Equal(("invoice:I", "B", "987654321"), (doc.DocType, receiver.GetProperty("type").GetString(), receiver.GetProperty("id").GetString()));
    }

    [Fact]
    public void Saudi_invoices_are_built_signed_and_chained_on_this_machine()
    {
        using var shop = new TestShop(market: "SA");
        var key = ReadyForZatca();
        var p = Product("خاتم", 115, 5);
        var first = EInvoiceService.IssueLater(Sell(115, (p, 1)).Id);
        var second = EInvoiceService.IssueLater(Sell(230, (p, 2)).Id);

        Assert.Equal(("simplified:388", EInvoiceService.Queued, 1, 2), (second.DocType, second.Status, first.Icv, second.Icv));
        Assert.Contains($">{ZatcaService.Pih0}<", first.Payload);
        Assert.Contains($">{first.Hash}<", second.Payload);
        Assert.Equal(first.Hash, second.PrevHash);
        EInvoiceService.Enabled = false;   // nothing is sent to ZATCA's gateway from a test

        // 230 with 15% tax inside: 200 + 30.
        var qr = Tlv(second.Qr!);
        Assert.Equal(["متجر الاختبار", "399999999900003", "230.00", "30.00", second.Hash],
            new[] { 1, 2, 4, 5, 6 }.Select(t => Encoding.UTF8.GetString(qr[t])));
        Assert.True(key.VerifyData(Convert.FromBase64String(second.Hash!), Convert.FromBase64String(Encoding.UTF8.GetString(qr[7])),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        // A simplified invoice carries the certificate's own signature too.
        Assert.True(qr.ContainsKey(9));
    }

    [Fact]
    public void Voiding_a_Saudi_tax_invoice_issues_a_credit_note()
    {
        using var shop = new TestShop(market: "SA");
        ReadyForZatca();
        var inv = Sell(115, (Product("خاتم", 115, 5), 1));
        var invoice = EInvoiceService.IssueLater(inv.Id);
        // The void's background send would reach ZATCA's own gateway: sending is switched off,
        // and the credit note is due all the same.
        EInvoiceService.Enabled = false;

        // Without the production certificate no credit note can be issued, so no void either.
        AppSettings.Set("ZatcaToken", "");
        Assert.Throws<InvalidOperationException>(() => SalesService.VoidInvoice(inv.Id, "خطأ في السعر", null));
        AppSettings.Set("ZatcaToken", AppSettings.Get("ZatcaCToken"));
        SalesService.VoidInvoice(inv.Id, "خطأ في السعر", null);

        var credit = EInvoiceService.MainDocs(inv.Id).credit;
        Assert.Equal(("simplified:381", invoice.Id, 2, invoice.Hash), (credit.DocType, credit.RefDocId, credit.Icv, credit.PrevHash));
        Assert.StartsWith("CN-", credit.Number);
        Assert.Contains($"<cac:InvoiceDocumentReference><cbc:ID>{invoice.Number}</cbc:ID>", credit.Payload);
        Assert.Contains("خطأ في السعر", credit.Payload);
    }

    // ---------------------------------------------------------------------------

    /// <summary>A secret as the page saves it; DPAPI is Windows-only, and GetSecret reads a plain value as it is.</summary>
    private static void Secret(string key, string value)
    {
        try { EInvoiceService.SetSecret(key, value); }
        catch (PlatformNotSupportedException) { AppSettings.Set(key, value); }
    }

    /// <summary>Everything EtaService.Ready asks for, with both authority URLs at <paramref name="url"/>.</summary>
    private static void ReadyForEta(string url, string posSerial)
    {
        EInvoiceService.Enabled = true;
        EInvoiceService.Country = "EG";
        AppSettings.TaxNumber = "123456789";
        AppSettings.ShopAddress = "شارع التحرير";
        foreach (var (k, v) in new[]
        {
            ("EtaActivity", "4771"), ("EtaGovernate", "القاهرة"), ("EtaCity", "الدقي"), ("EtaBuilding", "12"),
            ("EtaItemCode", "EG-123456789-1001"), ("EtaPosSerial", posSerial), ("EtaApiUrl", url), ("EtaIdUrl", url),
            // A fresh client each test, so no access token is kept from another test's server.
            ("EtaClientId", Guid.NewGuid().ToString("N")),
        })
            AppSettings.Set(k, v);
        Secret("EtaClientSecret", "secret");
        Assert.Equal("", EInvoiceService.Ready());
    }

    /// <summary>What onboarding leaves: the seller, the secp256k1 key and the certificates (one self-signed here), base64 of the base64 text.</summary>
    private static ECDsa ReadyForZatca()
    {
        EInvoiceService.Enabled = true;
        EInvoiceService.Country = "SA";
        // Only the sales picked for sending are issued, from the invoices page.
        EInvoiceService.Mode = "selected";
        foreach (var (k, v) in new[]
        {
            ("ZatcaVat", "399999999900003"), ("ZatcaCrn", "1010010000"), ("ZatcaStreet", "طريق الملك فهد"), ("ZatcaBuilding", "1234"),
            ("ZatcaDistrict", "العليا"), ("ZatcaCity", "الرياض"), ("ZatcaPostal", "12211"),
        })
            AppSettings.Set(k, v);
        var key = ECDsa.Create(ECCurve.CreateFromFriendlyName("secP256k1"));
        using var cert = new CertificateRequest("CN=EGS-Seldazo-test, C=SA", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        var token = Convert.ToBase64String(Encoding.ASCII.GetBytes(Convert.ToBase64String(cert.RawData)));
        Secret("ZatcaKey", key.ExportPkcs8PrivateKeyPem());
        AppSettings.Set("ZatcaCToken", token);
        AppSettings.Set("ZatcaToken", token);
        Assert.Equal("", EInvoiceService.Ready());
        return key;
    }

    /// <summary>A loopback address nothing listens on.</summary>
    private static string DeadUrl()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// The sale's document once the background queue run after the sale has tried it (or once
    /// <paramref name="done"/> holds).
    /// </summary>
    private static TaxDoc Settled(int invoiceId, Func<TaxDoc, bool>? done = null)
    {
        done ??= d => d.Attempts > 0;
        for (var waited = 0; waited < 20000; waited += 50)
        {
            if (EInvoiceService.DocsFor(invoiceId).FirstOrDefault() is { } doc && done(doc)) return doc;
            Thread.Sleep(50);
        }
        throw new TimeoutException("the background queue run never settled the document");
    }

    private static string? PreviousUuid(TaxDoc receipt) =>
        JsonDocument.Parse(receipt.Payload!).RootElement.GetProperty("header").GetProperty("previousUUID").GetString();

    /// <summary>The QR's TLV fields by tag.</summary>
    private static Dictionary<int, byte[]> Tlv(string qr)
    {
        var b = Convert.FromBase64String(qr);
        var tags = new Dictionary<int, byte[]>();
        for (var i = 0; i < b.Length;)
        {
            int tag = b[i++], len = b[i++];
            if (len == 0x81) len = b[i++];
            else if (len == 0x82) { len = b[i] << 8 | b[i + 1]; i += 2; }
            tags[tag] = b[i..(i + len)];
            i += len;
        }
        return tags;
    }
}
