using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.Core.EInvoice;

/// <summary>
/// الضرايب المصرية (ETA): فاتورة إلكترونية للشركات والإشعارات المرتبطة بيها، وإيصال إلكتروني لمبيعات
/// نقطة البيع. Both are JSON documents in EGP. Invoices carry a CAdES-BES signature made with the
/// office's e-Token, which the signing office adds later (OnlineSignerService); receipts need no
/// signature and are chained through the previous receipt's UUID.
/// </summary>
public static class EtaService
{
    /// <summary>سيرفر المنظومة — the authority's API unless the EtaApiUrl setting holds another server address.</summary>
    static string ApiUrl => AppSettings.Get("EtaApiUrl", "https://api.invoicing.eta.gov.eg").Trim().TrimEnd('/');
    /// <summary>سيرفر الدخول (OAuth) اللي بيدي التوكن.</summary>
    static string IdUrl => AppSettings.Get("EtaIdUrl", "https://id.eta.gov.eg").Trim().TrimEnd('/');
    /// <summary>
    /// The public portal that share links point to: the API address without its "api." host
    /// prefix, so https://api.invoicing.eta.gov.eg gives https://invoicing.eta.gov.eg and an
    /// address without that prefix stays as it is.
    /// </summary>
    static string PortalUrl => ApiUrl.Replace("://api.", "://");

    static string ClientId => AppSettings.Get("EtaClientId", "").Trim();
    static string Rin => AppSettings.TaxNumber.Trim();
    static string Activity => AppSettings.Get("EtaActivity", "").Trim();
    static string Branch => AppSettings.Get("EtaBranch", "0").Trim();
    static string Governate => AppSettings.Get("EtaGovernate", "").Trim();
    static string City => AppSettings.Get("EtaCity", "").Trim();
    static string Building => AppSettings.Get("EtaBuilding", "").Trim();
    /// <summary>رقم جهاز نقطة البيع المسجّل في المنظومة — فاضي = مفيش إيصالات، كل المبيعات فواتير.</summary>
    static string PosSerial => AppSettings.Get("EtaPosSerial", "").Trim();

    /// <summary>سبب استحالة إصدار مستند إلكتروني (فارغ = تمام)</summary>
    public static string Ready()
    {
        if (ClientId == "" || EInvoiceService.GetSecret("EtaClientSecret") == "")
            return L.T("اكتب بيانات الربط (Client ID و Client Secret) من بوابة منظومة الفاتورة الإلكترونية");
        if (!ZatcaService.Digits(Rin, 9)) return L.T("رقم التسجيل الضريبي لازم يكون 9 أرقام");
        if (AppSettings.ShopName.Trim() == "") return L.T("اكتب اسم المنشأة كما في البطاقة الضريبية");
        if (!ZatcaService.Digits(Activity, 4)) return L.T("كود النشاط الضريبي لازم يكون 4 أرقام");
        if (Governate == "" || City == "" || AppSettings.ShopAddress.Trim() == "" || Building == "")
            return L.T("أكمل عنوان الفرع: المحافظة والمدينة والشارع ورقم المبنى");
        // Lines without a registered product code fall back to this one, so without it some lines
        // would carry no item code and the authority would refuse the document.
        if (AppSettings.Get("EtaItemCode", "").Trim() == "")
            return L.T("اكتب كود الصنف الافتراضي (EGS أو GS1) المسجّل في المنظومة");
        return "";
    }

    /// <summary>
    /// فاتورة ولا إيصال: a note or return follows the document it refers to; a buyer with a tax
    /// number (B2B), a debit note, or a shop with no registered point-of-sale device gets an
    /// invoice; every other sale is an e-receipt.
    /// </summary>
    public static bool UsesInvoice(EInvDoc d)
    {
        if (d.Ref != null) return !d.Ref.DocType.StartsWith("receipt");
        return d.Kind == "debit" || d.Buyer.TaxId != "" || PosSerial == "";
    }

    // ---------------------------------------------------------------------------
    // البناء
    // ---------------------------------------------------------------------------
    static EtaNum N(decimal v) => EtaNum.Of(v);
    static string Utc(DateTime local) => local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    static string Digest(string canonical) => ZatcaService.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)));

    /// <summary>
    /// Tax T1 is VAT: V009 is general sales at the standard rate, V010 another rate, V003 an
    /// exempt line.
    /// </summary>
    static List<object?> Taxable(EInvLine l) =>
    [
        new JObj
        {
            ["taxType"] = "T1",
            ["amount"] = N(l.Tax),
            ["subType"] = l.Tax <= 0 ? "V003" : l.Rate == 14 ? "V009" : "V010",
            ["rate"] = N(l.Tax > 0 ? l.Rate : 0),
        }
    ];

    static List<object?> TaxTotals(EInvDoc d) => [new JObj { ["taxType"] = "T1", ["amount"] = N(d.Tax) }];

    /// <summary>Product codes starting "EG-" are the authority's EGS codes; any other code is a GS1 barcode.</summary>
    static string ItemType(string code) => code.StartsWith("EG-", StringComparison.OrdinalIgnoreCase) ? "EGS" : "GS1";

    /// <summary>Only the issuer's address names a branch; a receiver's and a receipt's have no branchID.</summary>
    static JObj Address(string? branch, string governate, string city, string street, string building, string postal)
    {
        var a = new JObj();
        if (branch != null) a["branchID"] = branch;
        a["country"] = "EG";
        a["governate"] = governate;
        a["regionCity"] = city;
        a["street"] = street;
        a["buildingNumber"] = building;
        a["postalCode"] = postal;
        a["floor"] = "";
        a["room"] = "";
        a["landmark"] = "";
        a["additionalInformation"] = "";
        return a;
    }

    static string Cut(string s, int n) => s.Length > n ? s[..n] : s;

    /// <summary>
    /// الفاتورة الإلكترونية (documentType I / C / D). The document goes out unsigned: Hash is the
    /// SHA-256 of its canonical text, the data the e-Token signs; Uuid and Qr come back from the
    /// authority when it accepts the document.
    /// </summary>
    public static EInvBuilt BuildInvoice(EInvDoc d)
    {
        var err = Ready();
        if (err != "") throw new InvalidOperationException(err);
        var b = d.Buyer;
        var type = d.Kind switch { "credit" => "C", "debit" => "D", _ => "I" };
        // A company (B) needs its 9-digit tax number, name and address; a person (P) goes with the
        // national ID as the customer has it.
        if (b.TaxId != "")
        {
            if (!ZatcaService.Digits(b.TaxId, 9)) throw new InvalidOperationException(L.T("رقم التسجيل الضريبي للعميل لازم يكون 9 أرقام"));
            if (b.Name == "" || b.City == "" || b.Street == "" || b.Building == "")
                throw new InvalidOperationException(L.T("فاتورة الشركات محتاجة اسم العميل وعنوانه (المدينة والشارع ورقم المبنى) — أكمله من صفحة العملاء"));
        }
        var receiver = new JObj
        {
            ["address"] = Address(null, b.City, b.District != "" ? b.District : b.City, b.Street, b.Building, b.Postal),
            ["type"] = b.TaxId != "" ? "B" : "P", ["id"] = b.TaxId != "" ? b.TaxId : b.NationalId, ["name"] = Cut(b.Name, 200),
        };

        var doc = new JObj
        {
            ["issuer"] = new JObj
            {
                ["address"] = Address(Branch, Governate, City, AppSettings.ShopAddress.Trim(), Building, ""),
                ["type"] = "B", ["id"] = Rin, ["name"] = AppSettings.ShopName.Trim(),
            },
            ["receiver"] = receiver,
            ["documentType"] = type,
            ["documentTypeVersion"] = "1.0",
            ["dateTimeIssued"] = Utc(d.IssuedLocal),
            ["taxpayerActivityCode"] = Activity,
            ["internalID"] = d.Number,
        };
        // A note points at the authority's UUID of the original invoice, which exists only once
        // that invoice was accepted.
        if (type != "I")
        {
            if (string.IsNullOrEmpty(d.Ref?.Uuid))
                throw new InvalidOperationException(L.F("الفاتورة الأصلية {0} لسه ما اتقبلتش من الضرايب — ابعتها الأول وبعدين اعمل الإشعار", d.Ref?.Number ?? ""));
            doc["references"] = new List<object?> { d.Ref.Uuid };
        }
        doc["invoiceLines"] = d.Lines.Select(l => (object?)new JObj
        {
            ["description"] = Cut(l.Name, 500),
            ["itemType"] = ItemType(l.EgsCode),
            ["itemCode"] = l.EgsCode,
            ["unitType"] = "EA",
            ["quantity"] = N(1),
            ["internalCode"] = l.ItemKey,
            ["salesTotal"] = N(l.Amount),
            ["total"] = N(l.Amount + l.Tax),
            ["valueDifference"] = N(0),
            ["totalTaxableFees"] = N(0),
            ["netTotal"] = N(l.Amount),
            ["itemsDiscount"] = N(0),
            ["unitValue"] = new JObj { ["currencySold"] = "EGP", ["amountEGP"] = N(l.Amount) },
            ["discount"] = new JObj { ["rate"] = N(0), ["amount"] = N(0) },
            ["taxableItems"] = Taxable(l),
        }).ToList();
        doc["totalDiscountAmount"] = N(0);
        doc["totalSalesAmount"] = N(d.Net);
        doc["netAmount"] = N(d.Net);
        doc["taxTotals"] = TaxTotals(d);
        doc["totalAmount"] = N(d.Total);
        doc["extraDiscountAmount"] = N(0);
        doc["totalItemsDiscountAmount"] = N(0);
        return new EInvBuilt(EtaJson.Write(doc), Digest(EtaJson.Serialize(doc)), "", "", "invoice:" + type);
    }

    /// <summary>
    /// الإيصال الإلكتروني (receiptType S بيع / R مرتجع). Its UUID is the SHA-256 hex of the
    /// canonical text of the receipt written with an empty uuid; previousUUID is part of that
    /// text, so each receipt seals the one before it.
    /// </summary>
    public static EInvBuilt BuildReceipt(EInvDoc d, string previousReceiptUuid)
    {
        var err = Ready();
        if (err != "") throw new InvalidOperationException(err);
        if (PosSerial == "") throw new InvalidOperationException(L.T("اكتب رقم جهاز نقطة البيع المسجّل في المنظومة"));
        var b = d.Buyer;
        var ret = d.Kind == "credit";
        var issued = Utc(d.IssuedLocal);

        var header = new JObj
        {
            ["dateTimeIssued"] = issued,
            ["receiptNumber"] = d.Number,
            ["uuid"] = "",
            ["previousUUID"] = previousReceiptUuid,
        };
        if (ret) header["referenceUUID"] = d.Ref?.Uuid ?? "";
        header["referenceOldUUID"] = "";
        header["currency"] = "EGP";
        header["exchangeRate"] = N(0);
        header["sOrderNameCode"] = "";
        header["orderdeliveryMode"] = "";
        header["grossWeight"] = N(0);
        header["netWeight"] = N(0);

        var receipt = new JObj
        {
            ["header"] = header,
            ["documentType"] = new JObj { ["receiptType"] = ret ? "R" : "S", ["typeVersion"] = "1.2" },
            ["seller"] = new JObj
            {
                ["rin"] = Rin,
                ["companyTradeName"] = AppSettings.ShopName.Trim(),
                ["branchCode"] = Branch,
                ["branchAddress"] = Address(null, Governate, City, AppSettings.ShopAddress.Trim(), Building, ""),
                ["deviceSerialNumber"] = PosSerial,
                ["syndicateLicenseNumber"] = "",
                ["activityCode"] = Activity,
            },
            ["buyer"] = new JObj
            {
                ["type"] = b.TaxId != "" ? "B" : "P",
                ["id"] = b.TaxId != "" ? b.TaxId : b.NationalId,
                ["name"] = Cut(b.Name, 100),
                ["mobileNumber"] = b.Phone,
                ["paymentNumber"] = "",
            },
            ["itemData"] = d.Lines.Select(l => (object?)new JObj
            {
                ["internalCode"] = l.ItemKey,
                ["description"] = Cut(l.Name, 500),
                ["itemType"] = ItemType(l.EgsCode),
                ["itemCode"] = l.EgsCode,
                ["unitType"] = "EA",
                ["quantity"] = N(1),
                ["unitPrice"] = N(l.Amount),
                ["netSale"] = N(l.Amount),
                ["totalSale"] = N(l.Amount),
                ["total"] = N(l.Amount + l.Tax),
                ["commercialDiscountData"] = new List<object?>(),
                ["itemDiscountData"] = new List<object?>(),
                ["valueDifference"] = N(0),
                ["taxableItems"] = Taxable(l),
            }).ToList(),
            ["totalSales"] = N(d.Net),
            ["totalCommercialDiscount"] = N(0),
            ["totalItemsDiscount"] = N(0),
            ["extraReceiptDiscountData"] = new List<object?>(),
            ["netAmount"] = N(d.Net),
            ["feesAmount"] = N(0),
            ["totalAmount"] = N(d.Total),
            ["taxTotals"] = TaxTotals(d),
            // C cash, V card (Visa), O anything else (transfer, instalments, on account).
            ["paymentMethod"] = d.Payment switch { "cash" => "C", "card" => "V", _ => "O" },
        };
        var uuid = Digest(EtaJson.Serialize(receipt));
        header["uuid"] = uuid;
        // The printed QR opens the receipt on the authority's portal.
        var qr = $"{PortalUrl}/receipts/search/{uuid}/share/{issued}#Total:{N(d.Total).Text},IssuerRIN:{Rin}";
        return new EInvBuilt(EtaJson.Write(receipt), uuid, uuid, qr, "receipt:" + (ret ? "R" : "S"));
    }

    // ---------------------------------------------------------------------------
    // التوقيع — بيتعمل في مكتب التوقيع (OnlineSignerService)
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Reads a stored payload back into the value tree it was written from: numbers become
    /// <see cref="EtaNum"/> with their exact text, so writing or serializing the tree again gives
    /// the same text as the original.
    /// </summary>
    static object? Tree(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => e.EnumerateObject().Aggregate(new JObj(), (o, p) => { o.Add(new(p.Name, Tree(p.Value))); return o; }),
        JsonValueKind.Array => e.EnumerateArray().Select(Tree).ToList(),
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Null => null,
        _ => new EtaNum(e.GetRawText()),
    };

    static JObj Tree(string payload)
    {
        using var j = JsonDocument.Parse(payload);
        return Tree(j.RootElement) as JObj ?? throw new InvalidOperationException(L.T("المستند المحفوظ مش JSON سليم"));
    }

    /// <summary>فاتورة لسه مستنية توقيع التوكن (الإيصالات مش محتاجة توقيع).</summary>
    internal static bool NeedsSignature(TaxDoc doc) =>
        doc.DocType.StartsWith("invoice") && doc.Payload != null && Tree(doc.Payload)["signatures"] == null;

    /// <summary>النص القانوني اللي التوكن بيوقّعه (CAdES-BES).</summary>
    internal static string Canonical(string payload) => EtaJson.Serialize(Tree(payload));

    /// <summary>المستند بعد إضافة توقيع المُصدِر (signatureType I) — the content itself stays as built.</summary>
    internal static string Signed(string payload, string signature)
    {
        var doc = Tree(payload);
        doc["signatures"] = new List<object?> { new JObj { ["signatureType"] = "I", ["value"] = signature } };
        return EtaJson.Write(doc);
    }

    // ---------------------------------------------------------------------------
    // الإرسال
    // ---------------------------------------------------------------------------

    /// <summary>
    /// Access tokens are kept until a minute before they expire, so a queue run asks for one
    /// token, not one per document. The key holds the server, client and device they were issued
    /// for.
    /// </summary>
    static (string Key, string Token, DateTime Until) _token = ("", "", DateTime.MinValue);
    static readonly object TokenGate = new();

    /// <summary>
    /// OAuth client credentials at {IdUrl}/connect/token. Receipts are submitted as the point-of-sale
    /// device, so that request also names the device.
    /// </summary>
    static string Token(bool receipt)
    {
        var id = ClientId;
        var key = IdUrl + "|" + id + "|" + (receipt ? PosSerial : "");
        lock (TokenGate)
            if (_token.Key == key && _token.Until > DateTime.UtcNow) return _token.Token;
        var headers = new List<(string, string)> { ("Accept", "application/json") };
        if (receipt)
        {
            headers.Add(("posserial", PosSerial));
            headers.Add(("pososversion", Environment.OSVersion.VersionString));
        }
        var (code, body) = EInvoiceService.HttpSend(HttpMethod.Post, IdUrl + "/connect/token", headers,
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = id,
                ["client_secret"] = EInvoiceService.GetSecret("EtaClientSecret"),
                ["scope"] = "InvoicingAPI",
            }));
        var j = ZatcaService.Parse(body);
        var token = ZatcaService.Str(j, "access_token");
        if (code != 200 || token == "")
            throw new InvalidOperationException(L.T("سيرفر الدخول رفض بيانات الربط (Client ID / Secret): ") + (ZatcaService.Str(j, "error") != "" ? ZatcaService.Str(j, "error") : "HTTP " + code));
        var seconds = int.TryParse(ZatcaService.Str(j, "expires_in"), out var s) ? s : 3600;
        lock (TokenGate) _token = (key, token, DateTime.UtcNow.AddSeconds(Math.Max(0, seconds - 60)));
        return token;
    }

    /// <summary>
    /// إرسال مستند من الطابور: invoices to /api/v1/documentsubmissions, receipts to
    /// /api/v1/receiptsubmissions, each as a submission of one. An invoice still waiting for its
    /// signature stays queued without a call, keeping the reason the signing office gave.
    /// </summary>
    public static EInvResult Send(TaxDoc doc)
    {
        var receipt = doc.DocType.StartsWith("receipt");
        if (NeedsSignature(doc))
            return new EInvResult { Status = EInvoiceService.Queued, Error = doc.Error ?? L.T("الفاتورة مستنية توقيع التوكن من مكتب التوقيع") };
        var token = Token(receipt);
        // The stored text is sent as it is: re-serializing could change how numbers are written
        // and break the signature over the canonical text.
        var json = (receipt ? "{\"receipts\":[" : "{\"documents\":[") + doc.Payload + "]}";
        var (code, body) = EInvoiceService.HttpSend(HttpMethod.Post, ApiUrl + (receipt ? "/api/v1/receiptsubmissions" : "/api/v1/documentsubmissions"),
            [("Accept", "application/json"), ("Accept-Language", "ar"), ("Authorization", "Bearer " + token)],
            new StringContent(json, Encoding.UTF8, "application/json"));
        var j = ZatcaService.Parse(body);
        if (code is 200 or 202)
        {
            var submission = ZatcaService.Str(j, "submissionId");
            var rejected = Items(j, "rejectedDocuments");
            if (rejected.Count > 0)
                return new EInvResult { Status = EInvoiceService.Rejected, Error = string.Join(" | ", rejected.Select(r => Errors(r, "", code))), Response = body, SubmissionId = submission == "" ? null : submission };
            var accepted = Items(j, "acceptedDocuments");
            if (accepted.Count == 0)
                return new EInvResult { Status = EInvoiceService.Error, Error = "HTTP " + code + " — " + Errors(j, body, code), Response = body };
            var uuid = ZatcaService.Str(accepted[0], "uuid");
            var longId = ZatcaService.Str(accepted[0], "longId");
            // An invoice gets its UUID and share link only now; a receipt keeps the ones it was
            // built with.
            return new EInvResult
            {
                Status = EInvoiceService.Accepted, Response = body,
                SubmissionId = submission == "" ? null : submission,
                Uuid = receipt || uuid == "" ? null : uuid,
                Qr = receipt || uuid == "" || longId == "" ? null : $"{PortalUrl}/print/documents/{uuid}/share/{longId}",
            };
        }
        // A token refused by the API is dropped so the next try asks for a new one.
        if (code is 401 or 403) lock (TokenGate) _token = ("", "", DateTime.MinValue);
        // 422 is the authority's answer to the same submission repeated within minutes: it is
        // tried again later rather than counted as refused.
        if (code == 422) return new EInvResult { Status = EInvoiceService.Error, Error = L.T("نفس المستند اتبعت من دقايق — هيتبعت تاني بعد شوية"), Response = body };
        if (code == 400) return new EInvResult { Status = EInvoiceService.Rejected, Error = Errors(j, body, code), Response = body };
        return new EInvResult { Status = EInvoiceService.Error, Error = "HTTP " + code + " — " + Errors(j, body, code), Response = body };
    }

    /// <summary>The array under a name, or none when the answer has no such array.</summary>
    internal static List<JsonElement> Items(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var a) && a.ValueKind == JsonValueKind.Array ? a.EnumerateArray().ToList() : [];

    /// <summary>
    /// The authority's error object is {code, message, target, details[{code, message,
    /// propertyPath}]}, alone or under a rejected document; the details are the useful part.
    /// </summary>
    static string Errors(JsonElement j, string body, int code)
    {
        var parts = new List<string>();
        var e = j.ValueKind == JsonValueKind.Object && j.TryGetProperty("error", out var inner) ? inner : j;
        if (e.ValueKind == JsonValueKind.String) parts.Add(e.GetString() ?? "");
        else
        {
            var head = (ZatcaService.Str(e, "code") + ": " + ZatcaService.Str(e, "message")).Trim(' ', ':');
            if (head != "") parts.Add(head);
            parts.AddRange(Items(e, "details").Select(x => (ZatcaService.Str(x, "propertyPath") + " " + ZatcaService.Str(x, "message")).Trim()));
        }
        if (ZatcaService.Str(j, "internalId") != "") parts.Insert(0, ZatcaService.Str(j, "internalId"));
        parts.RemoveAll(p => p == "");
        // Without a structured error, the HTTP code and the start of the body are shown.
        return parts.Count > 0 ? string.Join(" — ", parts) : "HTTP " + code + " " + (body.Length > 300 ? body[..300] : body);
    }
}
