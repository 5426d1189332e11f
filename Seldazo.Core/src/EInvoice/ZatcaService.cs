/*
 * Registers a point-of-sale unit with the Saudi ZATCA e-invoicing gateway, turns internal tax
 * documents into signed UBL 2.1 invoices, and submits them. Onboarding runs in order: MakeCsr
 * creates the key and CSR, then Onboard trades an OTP for a compliance token, runs
 * ComplianceChecks on generated samples and fetches the production token. Stage works out the
 * onboarding progress from which of those settings are filled. Build checks readiness and buyer
 * data, then Sign writes the XML, hashes its canonical form, signs the hash, and fills in the
 * XAdES block and the TLV QR. Send posts a stored payload to the endpoint chosen by environment
 * and document type and maps the reply to a status; all state lives in AppSettings and
 * EInvoiceService secrets.
 */
namespace Seldazo.Core.EInvoice;

using System.Formats.Asn1;
using System.Globalization;
using System.Net.Http.Json;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using Entities;
using Localization;
using Services;

/// <summary>فاتورة السعودية — بوابة فاتورة (ZATCA). UBL 2.1 بتوقيع XAdES-BES على منحنى secp256k1 وختم TLV.
/// بيئة الاختبار (sandbox): شهادة /compliance. الإنتاج: شهادة /production/csids بعد تجربة /compliance/invoices بنجاح.</summary>
public static class ZatcaService
{
    /// <summary>
    /// Base64 text used as the previous-invoice hash when a chain has none yet. Build substitutes
    /// it for an empty prevHash, and ComplianceChecks starts its sample chain from it; it lands
    /// unchanged in the PIH reference of the XML.
    /// </summary>
    public const string Pih0 = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";

    /// <summary>
    /// UBL namespaces written on the root element in Sign. Canonical registers the last three under
    /// the same prefixes for its XPath removals, so the URIs must stay identical in both places.
    /// </summary>
    const string NsInv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    const string NsCac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    const string NsCbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    const string NsExt = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

    /// <summary>
    /// One row per environment: the key stored in the ZatcaEnv setting, a display name passed
    /// through L.T, the gateway base URL that every request path is appended to, and the
    /// certificate template name that MakeCsr puts into the CSR.
    /// </summary>
    static readonly (string Key, string Name, string Url, string Template)[] Cfg =
    [
        ("sandbox", "تجريبي للمطورين (Sandbox)", "https://gw-fatoora.zatca.gov.sa/e-invoicing/developer-portal", "TSTZATCA-Code-Signing"),
        ("simulation", "بيئة المحاكاة (Simulation)", "https://gw-fatoora.zatca.gov.sa/e-invoicing/simulation", "PREZATCA-Code-Signing"),
        ("production", "الإنتاج — فواتير حقيقية", "https://gw-fatoora.zatca.gov.sa/e-invoicing/core", "ZATCA-Code-Signing")
    ];

    /// <summary>البيئات المتاحة.</summary>
    public static IReadOnlyList<Env> Envs => Cfg.Select(c => new Env(c.Key, L.T(c.Name), c.Url, c.Template)).ToList();

    /// <summary>البيئة الحالية (sandbox تجريبي / simulation بيئة محاكاة / production إنتاج) — قبل التسجيل تجربة <see cref="Sandbox"/></summary>
    public static Env CurrentEnv => Envs.FirstOrDefault(e => e.Key == AppSettings.Get("ZatcaEnv", "sandbox")) ?? Envs[0];
    /// <summary>
    /// CurrentEnv rebuilds Envs on each access and falls back to the first row (sandbox) when
    /// ZatcaEnv holds an unknown key. Sandbox switches Build and Send to the compliance token and
    /// the /compliance/invoices endpoint.
    /// </summary>
    public static bool Sandbox => CurrentEnv.Key == "sandbox";

    /// <summary>أنواع الشهادة: 1100 مبسطة وقياسية معًا / 1000 قياسية فقط / 0100 مبسطة فقط</summary>
    public static string Types => AppSettings.Get("ZatcaTypes", "1100") is "1100" or "0100" or "1000" ? AppSettings.Get("ZatcaTypes", "1100") : "1100";
    /// <summary>
    /// Read fresh from settings on each access. Name, VAT and CR number fall back to the general
    /// shop settings, while the address parts fall back to empty strings, which SellerProblem then
    /// rejects.
    /// </summary>
    public static Seller Info => new(
        Name: AppSettings.Get("ZatcaName", AppSettings.ShopName),
        Vat: AppSettings.Get("ZatcaVat", AppSettings.TaxNumber),
        Crn: AppSettings.Get("ZatcaCrn", AppSettings.CommercialRegister),
        Street: AppSettings.Get("ZatcaStreet", ""),
        Building: AppSettings.Get("ZatcaBuilding", ""),
        District: AppSettings.Get("ZatcaDistrict", ""),
        City: AppSettings.Get("ZatcaCity", ""),
        Postal: AppSettings.Get("ZatcaPostal", ""),
        Branch: AppSettings.Get("ZatcaBranch", L.T("الفرع الرئيسي")),
        Industry: AppSettings.Get("ZatcaIndustry", "Jewelry"));

    /// <summary>
    /// True only for exactly n ASCII digits: Digits("12345", 5) passes, while "1234" or
    /// Arabic-Indic digits fail because char.IsAsciiDigit accepts only '0' to '9'.
    /// </summary>
    internal static bool Digits(string s, int n) => s.Length == n && s.All(char.IsAsciiDigit);
    /// <summary>
    /// A VAT number must be 15 ASCII digits whose first and last digit are 3; for example,
    /// 300000000000003 passes and 310000000000004 fails on the last digit.
    /// </summary>
    static bool IsVat(string s) => Digits(s, 15) && s[0] == '3' && s[^1] == '3';

    /// <summary>مشاكل تخص هوية المنشأة (الرقم الضريبي + السجل + العنوان) — مشتركة بين مسار القياسية ومسار المبسطة</summary>
    public static string SellerProblem(Seller s)
    {
        // Checks run in this order and only the first failure is returned; an empty string means
        // the seller data is complete.
        if (s.Name == "") return L.T("اكتب اسم المنشأة كما في السجل");
        if (!IsVat(s.Vat)) return L.T("الرقم الضريبي لازم يكون 15 رقم يبدأ وينتهي بـ 3");
        if (!Digits(s.Crn, 10)) return L.T("رقم السجل التجاري لازم يكون 10 أرقام");
        // Street, district and city only need to be non-empty, whereas building number and postal
        // code below must have an exact digit count.
        if (s.Street == "" || s.District == "" || s.City == "") return L.T("أكمل العنوان: الشارع والحي والمدينة");
        if (!Digits(s.Building, 4)) return L.T("رقم المبنى لازم يكون 4 أرقام");
        if (!Digits(s.Postal, 5)) return L.T("الرمز البريدي لازم يكون 5 أرقام");
        return "";
    }

    /// <summary>مرحلة الربط: "" لسه مفيش ربط / csr شهادة مطلوبة / compliance شهادة الامتثال لسه (OTP) / ready جاهز لإصدار فواتير</summary>
    public static string Stage =>
        AppSettings.Get("ZatcaToken", "") != "" ? "ready" :
        AppSettings.Get("ZatcaCToken", "") != "" ? "compliance" :
        AppSettings.Get("ZatcaCsr", "") != "" ? "csr" : "";

    /// <summary>سبب استحالة إصدار فاتورة إلكترونية (فارغ = تمام)</summary>
    public static string Ready()
    {
        // ZatcaToken is written only by Onboard, after the compliance checks and the production
        // request succeed. Seller data is rechecked here because it can be edited after
        // onboarding.
        if (Stage != "ready") return L.T("لسه التسجيل في منصة فاتورة ما خلصش — كمّل خطوات الربط");
        return SellerProblem(Info);
    }

    /// <summary>
    /// Blanks each named setting; an empty value is what Stage and the token lookups treat as not
    /// set.
    /// </summary>
    static void Reset(params string[] keys)
    {
        foreach (var k in keys) AppSettings.Set(k, "");
    }

    /// <summary>خطوة 1: توليد مفتاح secp256k1 و CSR بقالب البيئة الحالية (سجل بياناتك في Info أولاً)</summary>
    public static void MakeCsr()
    {
        // Seller data is validated before any key exists, so a rejected seller leaves the stored
        // key, CSR and tokens untouched.
        var s = Info;
        var why = SellerProblem(s);
        if (why != "") throw new InvalidOperationException(why);
        // A fresh secp256k1 key is made on every call and replaces the stored one below, which is
        // why all tokens issued for the previous CSR are cleared at the end.
        using var key = ECDsa.Create(ECCurve.CreateFromFriendlyName("secP256k1"));
        // The GUID is used twice: its first 8 characters make the common name unique, and the full
        // value ends the serial string in the alternative name. It is also stored as ZatcaSerial.
        var id = Guid.NewGuid().ToString();
        var commonName = "EGS-Seldazo-" + id[..8];

        var dn = new X500DistinguishedNameBuilder();
        dn.AddCountryOrRegion("SA");
        dn.AddOrganizationalUnitName(s.Branch);
        dn.AddOrganizationName(s.Name);
        dn.AddCommonName(commonName);

        // Adds an extension carrying the current environment's template name as a DER
        // PrintableString, non-critical. Both the template name and the URL Onboard posts to come
        // from CurrentEnv, so the CSR is tied to the environment selected when it is made.
        var req = new CertificateRequest(dn.Build(), key, HashAlgorithmName.SHA256);
        var template = new AsnWriter(AsnEncodingRules.DER);
        template.WriteCharacterString(UniversalTagNumber.PrintableString, CurrentEnv.Template);
        req.CertificateExtensions.Add(new X509Extension(new Oid("1.3.6.1.4.1.311.20.2"), template.Encode(), false));

        // Directory-name attributes used as the subject alternative name: a pipe-separated serial
        // string ending in the GUID, the seller VAT, the certificate types from Types, city and
        // district joined by a space (trimmed when either is empty), and the industry, all encoded
        // as UTF8String.
        var san = new X500DistinguishedNameBuilder();
        san.Add("2.5.4.4", "1-Seldazo|2-1.0|3-" + id, UniversalTagNumber.UTF8String);
        san.Add("0.9.2342.19200300.100.1.1", s.Vat, UniversalTagNumber.UTF8String);
        san.Add("2.5.4.12", Types, UniversalTagNumber.UTF8String);
        san.Add("2.5.4.26", (s.City + " " + s.District).Trim(), UniversalTagNumber.UTF8String);
        san.Add("2.5.4.15", s.Industry, UniversalTagNumber.UTF8String);
        var sanWriter = new AsnWriter(AsnEncodingRules.DER);
        using (sanWriter.PushSequence())
        using (sanWriter.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))
            sanWriter.WriteEncodedValue(san.Build().RawData);
        req.CertificateExtensions.Add(new X509Extension(new Oid("2.5.29.17"), sanWriter.Encode(), false));

        // The private key PEM goes to the secret store and the CSR PEM to plain settings; Sign and
        // ComplianceChecks later read the key back through GetSecret("ZatcaKey").
        EInvoiceService.SetSecret("ZatcaKey", key.ExportPkcs8PrivateKeyPem());
        AppSettings.Set("ZatcaCsr", req.CreateSigningRequestPem());
        AppSettings.Set("ZatcaSerial", id);
        // Clearing every later-stage token and the check summary puts Stage back to "csr", so
        // Onboard must run again with a new OTP before Build can succeed.
        Reset("ZatcaCToken", "ZatcaCSecret", "ZatcaCReq", "ZatcaToken", "ZatcaSecret", "ZatcaChecks");
        AuditService.Log(L.T("فاتورة السعودية: طلب شهادة جديد"), CurrentEnv.Name + " — " + s.Vat);
    }

    /// <summary>
    /// Serializes an anonymous object to a UTF-8 JSON request body, with property names taken as
    /// written (for example compliance_request_id).
    /// </summary>
    static StringContent Json(object o) => new(JsonSerializer.Serialize(o), Encoding.UTF8, "application/json");
    /// <summary>
    /// Common headers for onboarding calls. Send builds its own list instead, asking for Arabic
    /// messages and adding a Clearance-Status header.
    /// </summary>
    static readonly (string, string)[] JsonHeaders = [("Accept", "application/json"), ("Accept-Version", "V2"), ("Accept-Language", "en")];

    /// <summary>خطوة 2: شهادة الامتثال بـ OTP من بوابة فاتورة، ثم فحوص الامتثال، ثم طلب شهادة الإنتاج.</summary>
    public static string Onboard(string otp)
    {
        // Stage decides where onboarding resumes: "csr" does the OTP step first, while
        // "compliance" and "ready" go straight to the checks and a new production request.
        if (Stage == "") throw new InvalidOperationException(L.T("اعمل طلب الشهادة الأول"));
        if (Stage == "csr")
        {
            if (!Digits(otp.Trim(), 6)) throw new InvalidOperationException(L.T("كود OTP لازم يكون 6 أرقام (من بوابة فاتورة)"));
            // The CSR is sent as base64 of its PEM text, not of DER; the trimmed OTP travels as a
            // request header.
            var (code, body) = EInvoiceService.HttpSend(HttpMethod.Post, CurrentEnv.Url + "/compliance", [.. JsonHeaders, ("OTP", otp.Trim())],
                Json(new { csr = Convert.ToBase64String(Encoding.UTF8.GetBytes(AppSettings.Get("ZatcaCsr", ""))) }));
            // Parse never throws, so an empty or non-JSON error body still reaches the status
            // check below and ends up in the message via Errors.
            var j = Parse(body);
            // A 200 reply without a binarySecurityToken also counts as a rejection; nothing is
            // stored in that case, so Stage stays "csr".
            if (code != 200 || Str(j, "binarySecurityToken") == "") throw new InvalidOperationException(L.T("رفض طلب شهادة الامتثال: ") + Errors(j, body, code));
            // Token, secret and request ID are saved before the checks run, so a failed check
            // leaves Stage at "compliance" and a retry needs no new OTP.
            AppSettings.Set("ZatcaCToken", Str(j, "binarySecurityToken"));
            EInvoiceService.SetSecret("ZatcaCSecret", Str(j, "secret"));
            AppSettings.Set("ZatcaCReq", Str(j, "requestID"));
        }

        // Throws on the first failed sample, which aborts before the production request is made.
        var checks = ComplianceChecks();

        // The production CSID is requested with the stored compliance request ID and authenticated
        // by the compliance token and secret joined with a colon.
        var (prodCode, prodBody) = EInvoiceService.HttpSend(HttpMethod.Post, CurrentEnv.Url + "/production/csids", JsonHeaders, Json(new { compliance_request_id = AppSettings.Get("ZatcaCReq", "") }),
            AppSettings.Get("ZatcaCToken", "") + ":" + EInvoiceService.GetSecret("ZatcaCSecret"));
        var prod = Parse(prodBody);
        if (prodCode != 200 || Str(prod, "binarySecurityToken") == "") throw new InvalidOperationException(L.T("رفض طلب شهادة الإنتاج: ") + Errors(prod, prodBody, prodCode));
        AppSettings.Set("ZatcaToken", Str(prod, "binarySecurityToken"));
        EInvoiceService.SetSecret("ZatcaSecret", Str(prod, "secret"));
        // The check summary is stored only after the production token and secret are saved;
        // EInvoiceService.RestartChain is then called with the new credentials in place.
        AppSettings.Set("ZatcaChecks", checks);
        EInvoiceService.RestartChain();
        AuditService.Log(L.T("فاتورة السعودية: تم الربط"), CurrentEnv.Name + " — " + checks);
        return checks;
    }

    /// <summary>
    /// Signs and submits one sample of each document kind for every invoice type the certificate
    /// covers: Types "1100" gives 6 submissions, while "1000" or "0100" gives 3.
    /// </summary>
    static string ComplianceChecks()
    {
        var kinds = new List<bool>();
        // The first digit of Types enables standard (B2B) samples and the second enables
        // simplified (B2C) samples; standard ones run first.
        if (Types[0] == '1') kinds.Add(true);
        if (Types[1] == '1') kinds.Add(false);
        var token = AppSettings.Get("ZatcaCToken", "");
        var cred = token + ":" + EInvoiceService.GetSecret("ZatcaCSecret");
        // The samples form their own chain. ICV counts 1, 2, 3 and so on across all samples, and
        // each sample's PIH is the previous sample's hash, starting from Pih0.
        var pih = Pih0;
        int icv = 0;
        var summary = new List<string>();
        foreach (var standard in kinds)
            foreach (var kind in new[] { "invoice", "credit", "debit" })
            {
                // Signs with the compliance token because no production certificate exists at this
                // point.
                var b = Sign(Sample(kind, standard), ++icv, pih, token, EInvoiceService.GetSecret("ZatcaKey"));
                var (code, body) = EInvoiceService.HttpSend(HttpMethod.Post, CurrentEnv.Url + "/compliance/invoices", JsonHeaders,
                    Json(new { invoiceHash = b.Hash, uuid = b.Uuid, invoice = Convert.ToBase64String(Encoding.UTF8.GetBytes(b.Payload)) }), cred);
                var j = Parse(body);
                // Any HTTP code other than 200 or 202, or a validation status other than PASS or
                // WARNING (a missing status included), fails the whole run.
                var status = j.TryGetProperty("validationResults", out var vr) ? Str(vr, "status") : "";
                if (code is not (200 or 202) || status is not ("PASS" or "WARNING"))
                    throw new InvalidOperationException(L.F("فشل فحص الامتثال ({0}): ", (standard ? "standard " : "simplified ") + kind) + Errors(j, body, code));
                // PIH advances only after the gateway has accepted the sample.
                pih = b.Hash;
                // Summary entries look like "B2B invoice PASS" and are joined with " · ".
                summary.Add((standard ? "B2B " : "B2C ") + kind + " " + status);
            }
        return string.Join(" · ", summary);
    }

    /// <summary>
    /// A fixed test document with two lines whose amounts give Net 1500, Tax 150 and Total 1650, so
    /// the totals agree with the lines. Credit and debit samples get a reason and a reference to a
    /// dummy invoice, and the number suffix is random in the range 1000 to 9998. Standard samples
    /// get a complete buyer whose tax ID passes IsVat; simplified ones get an empty buyer, which
    /// makes IsStandard false.
    /// </summary>
    static EInvDoc Sample(string kind, bool standard) => new()
    {
        Kind = kind,
        Number = "TEST-" + kind.ToUpperInvariant() + "-" + Random.Shared.Next(1000, 9999),
        IssuedLocal = DateTime.Now,
        Lines = [new("item", "P1", "صنف تجريبي × 2", 1000, 15, 150), new("item", "P2", "صنف معفى × 1", 500, 0, 0)],
        Net = 1500,
        Tax = 150,
        Total = 1650,
        Payment = "cash",
        Reason = kind == "invoice" ? "" : "إرجاع بضاعة",
        Ref = kind == "invoice" ? null : new TaxDoc { Number = "TEST-INV-1" },
        Buyer = standard ? new EInvBuyer
        {
            Name = "شركة تجريبية",
            TaxId = "399999999800003",
            Street = "King Abdulaziz Road",
            Building = "1111",
            District = "Al Malaz",
            City = "Riyadh",
            Postal = "12222"
        } : new EInvBuyer()
    };

    /// <summary>هل نوع الفاتورة قياسي — لو فيه رقم ضريبي للعميل = قياسي، وإلا مبسطة</summary>
    public static bool IsStandard(EInvDoc d) => d.Buyer.TaxId != "";

    /// <summary>
    /// Validates readiness, certificate type and buyer data before signing. icv and prevHash come
    /// from the caller's chain, and an empty prevHash marks the first invoice, which then uses
    /// Pih0.
    /// </summary>
    public static EInvBuilt Build(EInvDoc d, int icv, string prevHash)
    {
        var err = Ready();
        if (err != "") throw new InvalidOperationException(err);
        var standard = IsStandard(d);
        // The buyer's tax ID decides the invoice type, so that type must be allowed by Types; for
        // example, Types "0100" with a buyer tax ID throws here.
        if (standard && Types[0] != '1') throw new InvalidOperationException(L.T("الشهادة الحالية للفواتير المبسطة بس — امسح الرقم الضريبي للعميل أو سجّل الربط للنوعين"));
        if (!standard && Types[1] != '1') throw new InvalidOperationException(L.T("الشهادة الحالية للفواتير القياسية بس — لازم الرقم الضريبي للعميل"));
        if (standard)
        {
            // Standard invoices need the buyer's complete national address, checked with the same
            // digit rules as the seller's.
            var b = d.Buyer;
            if (!IsVat(b.TaxId)) throw new InvalidOperationException(L.T("الرقم الضريبي للعميل لازم يكون 15 رقم يبدأ وينتهي بـ 3"));
            if (b.Name == "" || b.Street == "" || b.City == "" || b.District == "" || !Digits(b.Building, 4) || !Digits(b.Postal, 5))
                throw new InvalidOperationException(L.T("الفاتورة الضريبية القياسية محتاجة اسم المنشأة وعنوانها الوطني كامل — أكمله من صفحة العملاء (الشارع، رقم المبنى 4 أرقام، الحي، المدينة، الرمز البريدي 5 أرقام)"));
        }
        // Sandbox signs with the compliance certificate token; every other environment signs with
        // the production one.
        var token = Sandbox ? AppSettings.Get("ZatcaCToken", "") : AppSettings.Get("ZatcaToken", "");
        return Sign(d, icv, string.IsNullOrEmpty(prevHash) ? Pih0 : prevHash, token, EInvoiceService.GetSecret("ZatcaKey"));
    }

    /// <summary>
    /// Formats amounts with invariant culture and exactly two decimals, e.g. 1650m becomes
    /// "1650.00" whatever the UI culture.
    /// </summary>
    static string Amt(decimal v) => v.ToString("0.00", CultureInfo.InvariantCulture);
    /// <summary>
    /// Escapes the five XML special characters; the null fallback covers SecurityElement.Escape
    /// returning null for null input.
    /// </summary>
    static string XmlEscape(string v) => System.Security.SecurityElement.Escape(v) ?? "";
    /// <summary>
    /// Every monetary element carries currencyID SAR.
    /// </summary>
    static string AmountElement(string tag, decimal v) => $"<cbc:{tag} currencyID=\"SAR\">{Amt(v)}</cbc:{tag}>";

    /// <summary>
    /// Builds the UBL XML in a fixed element order with two placeholder tokens, hashes it, signs
    /// the hash, then fills the XAdES block and the QR into those tokens. certToken is base64 of
    /// base64 certificate text, and keyPem is a PKCS#8 PEM.
    /// </summary>
    internal static EInvBuilt Sign(EInvDoc d, int icv, string pih, string certToken, string keyPem)
    {
        var standard = IsStandard(d);
        var s = Info;
        // Maps the document kind to the type code: credit gives 381, debit 383, and anything else
        // 388.
        var code = d.Kind switch
        {
            "credit" => "381",
            "debit" => "383",
            _ => "388"
        };
        // A fresh UUID is made per call, so signing the same document twice yields a different
        // hash.
        var uuid = Guid.NewGuid().ToString();
        // Date and time are taken from IssuedLocal as given, with no time-zone conversion. The
        // same strings feed IssueDate, IssueTime, the delivery date and QR tag 3.
        var date = d.IssuedLocal.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var time = d.IssuedLocal.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

        var xml = new StringBuilder();
        xml.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
        xml.Append("<Invoice xmlns=\"" + NsInv + "\" xmlns:cac=\"" + NsCac + "\" xmlns:cbc=\"" + NsCbc + "\" xmlns:ext=\"" + NsExt + "\">");
        // SET_UBL_EXTENSIONS and SET_QR mark where the signature block and the QR value go. Both
        // are blanked before hashing and replaced only in the returned payload.
        xml.Append("<ext:UBLExtensions>SET_UBL_EXTENSIONS</ext:UBLExtensions>");
        xml.Append("<cbc:ProfileID>reporting:1.0</cbc:ProfileID>");
        xml.Append($"<cbc:ID>{XmlEscape(d.Number)}</cbc:ID><cbc:UUID>{uuid}</cbc:UUID><cbc:IssueDate>{date}</cbc:IssueDate><cbc:IssueTime>{time}</cbc:IssueTime>");
        // The name attribute encodes the transaction type: 0100000 for standard invoices and
        // 0200000 for simplified ones.
        xml.Append($"<cbc:InvoiceTypeCode name=\"{(standard ? "0100000" : "0200000")}\">{code}</cbc:InvoiceTypeCode>");
        // The internal-reference note is added only when InvoiceNumber is set and differs from the
        // number written as cbc:ID.
        if (d.InvoiceNumber != "" && d.InvoiceNumber != d.Number)
            xml.Append($"<cbc:Note languageID=\"ar\">{XmlEscape(L.F("مرجع داخلي {0}", d.InvoiceNumber))}</cbc:Note>");
        xml.Append("<cbc:DocumentCurrencyCode>SAR</cbc:DocumentCurrencyCode><cbc:TaxCurrencyCode>SAR</cbc:TaxCurrencyCode>");
        // When Ref is set, the referenced document's number is written through BillingReference;
        // the samples use this for credit and debit notes.
        if (d.Ref != null)
            xml.Append($"<cac:BillingReference><cac:InvoiceDocumentReference><cbc:ID>{XmlEscape(d.Ref.Number)}</cbc:ID></cac:InvoiceDocumentReference></cac:BillingReference>");
        // ICV and PIH are plain references inside the hashed content, so each invoice's hash
        // depends on its predecessor's hash.
        xml.Append($"<cac:AdditionalDocumentReference><cbc:ID>ICV</cbc:ID><cbc:UUID>{icv}</cbc:UUID></cac:AdditionalDocumentReference>");
        xml.Append($"<cac:AdditionalDocumentReference><cbc:ID>PIH</cbc:ID><cac:Attachment><cbc:EmbeddedDocumentBinaryObject mimeCode=\"text/plain\">{pih}</cbc:EmbeddedDocumentBinaryObject></cac:Attachment></cac:AdditionalDocumentReference>");
        xml.Append("<cac:AdditionalDocumentReference><cbc:ID>QR</cbc:ID><cac:Attachment><cbc:EmbeddedDocumentBinaryObject mimeCode=\"text/plain\">SET_QR</cbc:EmbeddedDocumentBinaryObject></cac:Attachment></cac:AdditionalDocumentReference>");
        xml.Append("<cac:Signature><cbc:ID>urn:oasis:names:specification:ubl:signature:Invoice</cbc:ID><cbc:SignatureMethod>urn:oasis:names:specification:ubl:dsig:enveloped:xades</cbc:SignatureMethod></cac:Signature>");

        // البائع
        xml.Append("<cac:AccountingSupplierParty><cac:Party>");
        // The seller is identified by commercial registration number (schemeID CRN) and by VAT
        // number in PartyTaxScheme.
        xml.Append($"<cac:PartyIdentification><cbc:ID schemeID=\"CRN\">{XmlEscape(s.Crn)}</cbc:ID></cac:PartyIdentification>");
        xml.Append(Address(s.Street, s.Building, s.District, s.City, s.Postal));
        xml.Append($"<cac:PartyTaxScheme><cbc:CompanyID>{XmlEscape(s.Vat)}</cbc:CompanyID><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme>");
        xml.Append($"<cac:PartyLegalEntity><cbc:RegistrationName>{XmlEscape(s.Name)}</cbc:RegistrationName></cac:PartyLegalEntity>");
        xml.Append("</cac:Party></cac:AccountingSupplierParty>");

        var b = d.Buyer;
        xml.Append("<cac:AccountingCustomerParty><cac:Party>");
        // Standard buyers get a full address, VAT number and legal name. Simplified buyers get
        // only an optional name cut to 100 characters, and an empty Party when no name is given.
        if (standard)
        {
            xml.Append(Address(b.Street, b.Building, b.District, b.City, b.Postal));
            xml.Append($"<cac:PartyTaxScheme><cbc:CompanyID>{XmlEscape(b.TaxId)}</cbc:CompanyID><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme>");
            xml.Append($"<cac:PartyLegalEntity><cbc:RegistrationName>{XmlEscape(b.Name)}</cbc:RegistrationName></cac:PartyLegalEntity>");
        }
        else if (b.Name != "")
        {
            // المبسطة بدون رقم ضريبي للعميل: الاسم اختياري، لو اتكتب يتابع للفاتورة; عنوان العميل غير لازم فمفيش عنوان بلا بيانات
            xml.Append($"<cac:PartyLegalEntity><cbc:RegistrationName>{XmlEscape(b.Name.Length > 100 ? b.Name[..100] : b.Name)}</cbc:RegistrationName></cac:PartyLegalEntity>");
        }
        xml.Append("</cac:Party></cac:AccountingCustomerParty>");

        // The delivery date is written only for standard invoices and equals the issue date.
        if (standard)
            xml.Append($"<cac:Delivery><cbc:ActualDeliveryDate>{date}</cbc:ActualDeliveryDate></cac:Delivery>");
        // Maps the payment method: cash gives 10, card 48, transfer 42 and credit 30; unknown
        // values fall back to 10.
        var paymentCode = d.Payment switch { "cash" => "10", "card" => "48", "transfer" => "42", "credit" => "30", _ => "10" };
        xml.Append($"<cac:PaymentMeans><cbc:PaymentMeansCode>{paymentCode}</cbc:PaymentMeansCode>");
        // Credit and debit notes carry a reason in InstructionNote; an empty Reason becomes the
        // localized cancellation text.
        if (d.Kind != "invoice")
            xml.Append($"<cbc:InstructionNote>{XmlEscape(d.Reason != "" ? d.Reason : L.T("إلغاء الفاتورة"))}</cbc:InstructionNote>");
        xml.Append("</cac:PaymentMeans>");

        // Groups lines by category and rate, where VAT above zero means S and otherwise Z. With
        // the sample lines (1000 at 15 with 150 VAT, 500 at 0) this gives S/15 with net 1000 and
        // tax 150, and Z/0 with net 500 and tax 0.
        var groups = d.Lines.GroupBy(l => (l.Tax > 0 ? "S" : "Z", l.Rate))
            .Select(g => (g.Key.Item1, g.Key.Rate, Net: g.Sum(l => l.Amount), Tax: g.Sum(l => l.Tax))).ToList();

        // There are two TaxTotal blocks: the first holds only the document tax, and the second
        // repeats it with one subtotal per group. Both use d.Tax rather than the sum of the
        // groups.
        xml.Append("<cac:TaxTotal>" + AmountElement("TaxAmount", d.Tax) + "</cac:TaxTotal>");
        xml.Append("<cac:TaxTotal>" + AmountElement("TaxAmount", d.Tax));
        foreach (var g in groups)
            xml.Append($"<cac:TaxSubtotal>{AmountElement("TaxableAmount", g.Net)}{AmountElement("TaxAmount", g.Tax)}{Category(g.Item1, g.Rate, "TaxCategory")}</cac:TaxSubtotal>");
        xml.Append("</cac:TaxTotal>");

        // Document totals come from d.Net and d.Total as given. Allowance and prepaid amounts are
        // fixed at 0, and the line extension amount equals the tax-exclusive amount.
        xml.Append($"<cac:LegalMonetaryTotal>{AmountElement("LineExtensionAmount", d.Net)}{AmountElement("TaxExclusiveAmount", d.Net)}{AmountElement("TaxInclusiveAmount", d.Total)}{AmountElement("AllowanceTotalAmount", 0)}{AmountElement("PrepaidAmount", 0)}{AmountElement("PayableAmount", d.Total)}</cac:LegalMonetaryTotal>");

        // Each line is written with quantity 1 and a price equal to its amount, with IDs numbered
        // from 1 and names cut to 250 characters.
        for (int i = 0; i < d.Lines.Count; i++)
        {
            var l = d.Lines[i];
            var nm = l.Name.Length > 250 ? l.Name[..250] : l.Name;
            xml.Append($"<cac:InvoiceLine><cbc:ID>{i + 1}</cbc:ID><cbc:InvoicedQuantity unitCode=\"PCE\">1.000000</cbc:InvoicedQuantity>" + AmountElement("LineExtensionAmount", l.Amount));
            // RoundingAmount holds the line amount plus its VAT, e.g. 1000 + 150 gives 1150.00.
            xml.Append($"<cac:TaxTotal>{AmountElement("TaxAmount", l.Tax)}{AmountElement("RoundingAmount", l.Amount + l.Tax)}</cac:TaxTotal>");
            // The line category uses the same S/Z rule as the groups but is written as
            // ClassifiedTaxCategory, so Category adds no exemption reason at line level.
            xml.Append($"<cac:Item><cbc:Name>{XmlEscape(nm)}</cbc:Name>{Category(l.Tax > 0 ? "S" : "Z", l.Rate, "ClassifiedTaxCategory")}</cac:Item>");
            xml.Append($"<cac:Price>{AmountElement("PriceAmount", l.Amount)}</cac:Price></cac:InvoiceLine>");
        }
        xml.Append("</Invoice>");

        var full = xml.ToString();
        // To get the invoice hash, the placeholders are removed, then Canonical strips the
        // extensions, the signature and the QR reference and canonicalizes the rest. The base64
        // SHA-256 of those bytes is both the DigestValue and the hash returned for the chain.
        var hash = Convert.ToBase64String(SHA256.HashData(Canonical(full.Replace("SET_UBL_EXTENSIONS", "").Replace("SET_QR", ""))));

        using var key = ECDsa.Create();
        key.ImportFromPem(keyPem);
        // SignData hashes its input with SHA-256 itself, so what gets signed is the 32 decoded
        // hash bytes, not the XML. The signature is a DER-encoded (r, s) sequence.
        var sig = Convert.ToBase64String(key.SignData(Convert.FromBase64String(hash), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        // The token decodes to ASCII base64 text of the DER certificate. That text goes into
        // ds:X509Certificate, and its bytes are decoded once more to load the certificate.
        var certB64 = Encoding.ASCII.GetString(Convert.FromBase64String(certToken));
        var certBytes = Convert.FromBase64String(certB64);
        using var cert = X509CertificateLoader.LoadCertificate(certBytes);
        // The serial number bytes are read as unsigned big-endian and printed in decimal, e.g.
        // bytes 01 00 give "256".
        var serial = new BigInteger(cert.SerialNumberBytes.Span, isUnsigned: true, isBigEndian: true).ToString(CultureInfo.InvariantCulture);
        // Values shared by both SignedProperties templates, so the digested copy and the embedded
        // copy carry the same timestamp, certificate digest, issuer and serial. The certificate
        // digest is SHA-256 over the base64 certificate text, written as lowercase hex and then
        // base64-encoded.
        var placeholders = new Dictionary<string, string>
        {
            ["SET_SIGN_TIMESTAMP"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            ["SET_CERTIFICATE_HASH"] = Convert.ToBase64String(Encoding.ASCII.GetBytes(Hex(SHA256.HashData(Encoding.ASCII.GetBytes(certB64))))),
            ["SET_CERTIFICATE_ISSUER"] = XmlEscape(cert.Issuer),
            ["SET_CERTIFICATE_SERIAL_NUMBER"] = serial
        };
        // The signed-properties digest is the filled template as UTF-8, hashed with SHA-256,
        // written as lowercase hex, then base64-encoded as hex text. This copy declares xmlns:ds
        // on each ds element and has its own indentation, and these exact bytes are digested, so
        // editing its whitespace or attributes changes SET_SIGNED_PROPERTIES_HASH.
        var propsHash = Convert.ToBase64String(Encoding.ASCII.GetBytes(Hex(SHA256.HashData(Encoding.UTF8.GetBytes(Fill(@"<xades:SignedProperties xmlns:xades=""http://uri.etsi.org/01903/v1.3.2#"" Id=""xadesSignedProperties"">
                                    <xades:SignedSignatureProperties>
                                        <xades:SigningTime>SET_SIGN_TIMESTAMP</xades:SigningTime>
                                        <xades:SigningCertificate>
                                            <xades:Cert>
                                                <xades:CertDigest>
                                                    <ds:DigestMethod xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"" Algorithm=""http://www.w3.org/2001/04/xmlenc#sha256""/>
                                                    <ds:DigestValue xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"">SET_CERTIFICATE_HASH</ds:DigestValue>
                                                </xades:CertDigest>
                                                <xades:IssuerSerial>
                                                    <ds:X509IssuerName xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"">SET_CERTIFICATE_ISSUER</ds:X509IssuerName>
                                                    <ds:X509SerialNumber xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"">SET_CERTIFICATE_SERIAL_NUMBER</ds:X509SerialNumber>
                                                </xades:IssuerSerial>
                                            </xades:Cert>
                                        </xades:SigningCertificate>
                                    </xades:SignedSignatureProperties>
                                </xades:SignedProperties>", placeholders))))));

        // The inner Fill runs first, so SET_SIGNED_PROPERTIES_XML is inserted already filled, and
        // no certificate placeholder is left inside it when SET_CERTIFICATE is replaced.
        var ext = Fill(@"
    <ext:UBLExtension>
        <ext:ExtensionURI>urn:oasis:names:specification:ubl:dsig:enveloped:xades</ext:ExtensionURI>
        <ext:ExtensionContent>
            <sig:UBLDocumentSignatures
                    xmlns:sac=""urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2""
                    xmlns:sbc=""urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2""
                    xmlns:sig=""urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2"">
                <sac:SignatureInformation>
                    <cbc:ID>urn:oasis:names:specification:ubl:signature:1</cbc:ID>
                    <sbc:ReferencedSignatureID>urn:oasis:names:specification:ubl:signature:Invoice</sbc:ReferencedSignatureID>
                    <ds:Signature Id=""signature"" xmlns:ds=""http://www.w3.org/2000/09/xmldsig#"">
                        <ds:SignedInfo>
                            <ds:CanonicalizationMethod
                                    Algorithm=""http://www.w3.org/2006/12/xml-c14n11""/>
                            <ds:SignatureMethod
                                    Algorithm=""http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256""/>
                            <ds:Reference Id=""invoiceSignedData"" URI="""">
                                <ds:Transforms>
                                    <ds:Transform
                                            Algorithm=""http://www.w3.org/TR/1999/REC-xpath-19991116"">
                                        <ds:XPath>not(//ancestor-or-self::ext:UBLExtensions)</ds:XPath>
                                    </ds:Transform>
                                    <ds:Transform
                                            Algorithm=""http://www.w3.org/TR/1999/REC-xpath-19991116"">
                                        <ds:XPath>not(//ancestor-or-self::cac:Signature)</ds:XPath>
                                    </ds:Transform>
                                    <ds:Transform
                                            Algorithm=""http://www.w3.org/TR/1999/REC-xpath-19991116"">
                                        <ds:XPath>not(//ancestor-or-self::cac:AdditionalDocumentReference[cbc:ID='QR'])</ds:XPath>
                                    </ds:Transform>
                                    <ds:Transform
                                            Algorithm=""http://www.w3.org/2006/12/xml-c14n11""/>
                                </ds:Transforms>
                                <ds:DigestMethod
                                        Algorithm=""http://www.w3.org/2001/04/xmlenc#sha256""/>
                                <ds:DigestValue>SET_INVOICE_HASH</ds:DigestValue>
                            </ds:Reference>
                            <ds:Reference
                                    Type=""http://www.w3.org/2000/09/xmldsig#SignatureProperties""
                                    URI=""#xadesSignedProperties"">
                                <ds:DigestMethod
                                        Algorithm=""http://www.w3.org/2001/04/xmlenc#sha256""/>
                                <ds:DigestValue>SET_SIGNED_PROPERTIES_HASH</ds:DigestValue>
                            </ds:Reference>
                        </ds:SignedInfo>
                        <ds:SignatureValue>SET_DIGITAL_SIGNATURE</ds:SignatureValue>
                        <ds:KeyInfo>
                            <ds:X509Data>
                                <ds:X509Certificate>SET_CERTIFICATE</ds:X509Certificate>
                            </ds:X509Data>
                        </ds:KeyInfo>
                        <ds:Object>
                            <xades:QualifyingProperties Target=""signature""
                                                        xmlns:xades=""http://uri.etsi.org/01903/v1.3.2#"">
                                SET_SIGNED_PROPERTIES_XML
                            </xades:QualifyingProperties>
                        </ds:Object>
                    </ds:Signature>
                </sac:SignatureInformation>
            </sig:UBLDocumentSignatures>
        </ext:ExtensionContent>
    </ext:UBLExtension>", new()
        {
            ["SET_INVOICE_HASH"] = hash,
            ["SET_SIGNED_PROPERTIES_HASH"] = propsHash,
            ["SET_DIGITAL_SIGNATURE"] = sig,
            ["SET_CERTIFICATE"] = certB64,
            ["SET_SIGNED_PROPERTIES_XML"] = Fill(@"<xades:SignedProperties xmlns:xades=""http://uri.etsi.org/01903/v1.3.2#"" Id=""xadesSignedProperties"">
                                <xades:SignedSignatureProperties>
                                    <xades:SigningTime>SET_SIGN_TIMESTAMP</xades:SigningTime>
                                    <xades:SigningCertificate>
                                        <xades:Cert>
                                            <xades:CertDigest>
                                                <ds:DigestMethod Algorithm=""http://www.w3.org/2001/04/xmlenc#sha256""></ds:DigestMethod>
                                                <ds:DigestValue>SET_CERTIFICATE_HASH</ds:DigestValue>
                                            </xades:CertDigest>
                                            <xades:IssuerSerial>
                                                <ds:X509IssuerName>SET_CERTIFICATE_ISSUER</ds:X509IssuerName>
                                                <ds:X509SerialNumber>SET_CERTIFICATE_SERIAL_NUMBER</ds:X509SerialNumber>
                                            </xades:IssuerSerial>
                                        </xades:Cert>
                                    </xades:SigningCertificate>
                                </xades:SignedSignatureProperties>
                            </xades:SignedProperties>", placeholders)
        });
        // Shifts the embedded SignedProperties block left after all values are filled in;
        // IndentFix describes the exact shift.
        ext = IndentFix(ext);

        // QR: ختم TLV يضم كمان قيمة التوقيع والمفتاح العام للشهادة (المرحلة 2)
        var qr = Convert.ToBase64String([
            ..Tlv(1, s.Name), ..Tlv(2, s.Vat), ..Tlv(3, date + "T" + time), ..Tlv(4, Amt(d.Total)), ..Tlv(5, Amt(d.Tax)),
            ..Tlv(6, hash), ..Tlv(7, sig), ..Tlv(8, cert.PublicKey.ExportSubjectPublicKeyInfo()),
            ..(standard ? [] : Tlv(9, CertSignature(certBytes)))
        ]);
        // The returned payload has the signature block and QR filled in, while the returned hash
        // is of the unsigned canonical form. A DocType such as "standard:388" is what Send tests
        // with StartsWith. The QR holds tags 1 to 8 (seller name, VAT, local timestamp, total,
        // tax, hash, signature, public key info), plus tag 9 with the certificate signature only
        // for simplified invoices.
        return new EInvBuilt(full.Replace("SET_UBL_EXTENSIONS", ext).Replace("SET_QR", qr), hash, uuid, qr, (standard ? "standard:" : "simplified:") + code);
    }

    /// <summary>
    /// Replaces keys longest first, so a key that is a prefix of a longer one, such as
    /// SET_CERTIFICATE inside SET_CERTIFICATE_HASH, never matches within it. Values are inserted
    /// raw, which is why the issuer is escaped before it goes into the dictionary.
    /// </summary>
    static string Fill(string tpl, Dictionary<string, string> vals)
    {
        foreach (var kv in vals.OrderByDescending(k => k.Key.Length))
            tpl = tpl.Replace(kv.Key, kv.Value);
        return tpl;
    }

    /// <summary>
    /// Lowercase hex, used for the certificate and signed-properties digests before their base64
    /// step.
    /// </summary>
    internal static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Mirrors the three XPath transforms in the signature reference by removing the extensions,
    /// the cac:Signature block and the QR reference before canonicalizing.
    /// </summary>
    static byte[] Canonical(string xml)
    {
        // Whitespace is preserved so the canonical bytes follow the string exactly as Sign built
        // it, and Sign writes no whitespace between elements.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ext", NsExt);
        ns.AddNamespace("cac", NsCac);
        ns.AddNamespace("cbc", NsCbc);
        foreach (var path in new[] { "//ext:UBLExtensions", "//cac:Signature", "//cac:AdditionalDocumentReference[cbc:ID='QR']" })
            foreach (XmlNode n in doc.SelectNodes(path, ns)!.Cast<XmlNode>().ToList())
                n.ParentNode!.RemoveChild(n);
        // Drops the XML declaration; only the first child is checked, which is where Sign writes
        // it.
        var decl = doc.FirstChild as XmlDeclaration;
        if (decl != null) doc.RemoveChild(decl);
        // Inclusive C14N without comments; the output stream is copied into a byte array for
        // hashing.
        var t = new XmlDsigC14NTransform(false);
        t.LoadInput(doc);
        using var stream = (Stream)t.GetOutput(typeof(Stream));
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Takes the text between the first &lt;ds:Object&gt; and &lt;/ds:Object&gt; and removes four
    /// characters from the start of each line except the last; lines of four characters or fewer
    /// become empty. The original body text is then replaced by the shifted one. Split(...)[1]
    /// throws if the marker is missing.
    /// </summary>
    static string IndentFix(string xml)
    {
        var body = xml.Split("<ds:Object>", 2)[1].Split("</ds:Object>", 2)[0];
        var lines = body.Split('\n').ToList();
        var shifted = lines.Select(l => l.Length > 4 ? l[4..] : "").ToList();
        // The last line, the indentation before </ds:Object>, is dropped from both lists, so the
        // joined original text still matches the source exactly.
        lines.RemoveAt(lines.Count - 1);
        shifted.RemoveAt(shifted.Count - 1);
        // Replace needs the whole original body as an exact match, so any change to the template's
        // line structure changes what gets shifted.
        return xml.Replace(string.Join("\n", lines), string.Join("\n", shifted));
    }

    /// <summary>
    /// Every address gets country code SA. Values are escaped but not validated here, since
    /// SellerProblem and Build do that before Sign runs.
    /// </summary>
    static string Address(string street, string building, string district, string city, string postal) =>
        $"<cac:PostalAddress><cbc:StreetName>{XmlEscape(street)}</cbc:StreetName><cbc:BuildingNumber>{XmlEscape(building)}</cbc:BuildingNumber>" +
        $"<cbc:CitySubdivisionName>{XmlEscape(district)}</cbc:CitySubdivisionName><cbc:CityName>{XmlEscape(city)}</cbc:CityName>" +
        $"<cbc:PostalZone>{XmlEscape(postal)}</cbc:PostalZone><cac:Country><cbc:IdentificationCode>SA</cbc:IdentificationCode></cac:Country></cac:PostalAddress>";

    /// <summary>التصنيف الضريبي مع سبب الإعفاء المطلوب مع صنف Z الأصفار — VATEX-SA-34-4 (معادن ثمينة بنقاوة 99% فأكثر)</summary>
    static string Category(string cat, decimal rate, string tag)
    {
        // Zero-rated groups at document level carry exemption code VATEX-SA-34-4;
        // ClassifiedTaxCategory on lines never does.
        var exempt = cat == "Z" && tag == "TaxCategory"
            ? "<cbc:TaxExemptionReasonCode>VATEX-SA-34-4</cbc:TaxExemptionReasonCode><cbc:TaxExemptionReason>Supply of Qualifying metal if the purity is not less than 99%</cbc:TaxExemptionReason>"
            : "";
        // The percent is written with two decimals, e.g. rate 15 becomes "15.00".
        return $"<cac:{tag}><cbc:ID>{cat}</cbc:ID><cbc:Percent>{Amt(rate)}</cbc:Percent>{exempt}<cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:{tag}>";
    }

    /// <summary>ترميز TLV — النص بـ UTF8</summary>
    static byte[] Tlv(int tag, string value) => Tlv(tag, Encoding.UTF8.GetBytes(value));
    /// <summary>
    /// Builds a tag byte, a length and the value. A length under 128 takes one byte, 128 to 255
    /// becomes 0x81 plus one byte, and larger lengths use 0x82 plus two big-endian bytes. For
    /// example, a 200-byte value gets 0x81 0xC8 and a 300-byte value gets 0x82 0x01 0x2C.
    /// </summary>
    static byte[] Tlv(int tag, byte[] v)
    {
        var len = v.Length < 128 ? new byte[] { (byte)v.Length }
            : v.Length < 256 ? new byte[] { 0x81, (byte)v.Length }
            : new byte[] { 0x82, (byte)(v.Length >> 8), (byte)v.Length };
        return [(byte)tag, ..len, ..v];
    }

    /// <summary>قيمة توقيع الشهادة (BIT STRING الأخير في Certificate) — للوسم 9 في QR</summary>
    internal static byte[] CertSignature(byte[] der)
    {
        // Walks the certificate SEQUENCE, skips tbsCertificate and signatureAlgorithm, and returns
        // the contents of the signatureValue BIT STRING, discarding the unused-bit count.
        var seq = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
        seq.ReadEncodedValue(); // tbsCertificate
        seq.ReadEncodedValue(); // signatureAlgorithm
        return seq.ReadBitString(out _);
    }

    /// <summary>إرسال الفاتورة — standard = clearance (فردي) / simplified = reporting (فردي). في بيئة الاختبار الـ API الوحيد هو compliance/invoices (json فقط).</summary>
    public static EInvResult Send(TaxDoc doc)
    {
        // The invoice type is taken from the DocType prefix that Sign produced, e.g.
        // "standard:388".
        var standard = doc.DocType.StartsWith("standard");
        // Sandbox always posts to the compliance endpoint with the compliance credentials.
        // Otherwise, standard documents go to clearance and simplified ones to reporting.
        var api = CurrentEnv.Url + (Sandbox ? "/compliance/invoices" : standard ? "/invoices/clearance/single" : "/invoices/reporting/single");
        var token = Sandbox ? AppSettings.Get("ZatcaCToken", "") + ":" + EInvoiceService.GetSecret("ZatcaCSecret") : AppSettings.Get("ZatcaToken", "") + ":" + EInvoiceService.GetSecret("ZatcaSecret");
        // Clearance-Status is 1 for standard and 0 for simplified, and messages are requested in
        // Arabic.
        var headers = new List<(string, string)> { ("Accept", "application/json"), ("Accept-Version", "V2"), ("Accept-Language", "ar"), ("Clearance-Status", standard ? "1" : "0") };
        // A null Payload is sent as an empty base64 string.
        var (code, body) = EInvoiceService.HttpSend(HttpMethod.Post, api, headers, Json(new { invoiceHash = doc.Hash, uuid = doc.Uuid, invoice = Convert.ToBase64String(Encoding.UTF8.GetBytes(doc.Payload ?? "")) }), token);
        var j = Parse(body);
        var status = j.TryGetProperty("validationResults", out var vr) ? Str(vr, "status") : "";
        // Rejection signals in the body win over the HTTP code: an ERROR status, NOT_REPORTED or
        // NOT_CLEARED returns rejected even with a 200.
        if (status == "ERROR" || Str(j, "reportingStatus") == "NOT_REPORTED" || Str(j, "clearanceStatus") == "NOT_CLEARED")
            return new EInvResult { Status = "rejected", Error = Errors(j, body, code), Response = body };
        if (code is 200 or 202)
        {
            // HTTP 202 or a WARNING status gives "warning", with the warning messages as Error;
            // otherwise the result is "accepted" with no error.
            var warn = code == 202 || status == "WARNING";
            string? payload = null, qr = null;
            // For cleared standard invoices, the gateway's returned XML becomes the payload, and
            // its QR value is pulled out with a regex on the QR reference.
            if (standard && Str(j, "clearedInvoice") != "")
            {
                payload = Encoding.UTF8.GetString(Convert.FromBase64String(Str(j, "clearedInvoice")));
                var m = Regex.Match(payload, @"<cbc:ID>QR</cbc:ID>\s*<cac:Attachment>\s*<cbc:EmbeddedDocumentBinaryObject[^>]*>([^<]+)<");
                if (m.Success) qr = m.Groups[1].Value.Trim();
            }
            return new EInvResult { Status = warn ? "warning" : "accepted", Error = warn ? Errors(j, body, code, "warningMessages") : null, Response = body, Payload = payload, Qr = qr };
        }
        // 409 counts as accepted, with a note saying the document was already sent.
        if (code == 409) return new EInvResult { Status = "accepted", Error = L.T("اتبعتت قبل كده"), Response = body };
        if (code == 400) return new EInvResult { Status = "rejected", Error = Errors(j, body, code), Response = body };
        // Any other code is an error prefixed with the code, e.g. 500 gives "HTTP 500 — …".
        return new EInvResult { Status = "error", Error = "HTTP " + code + " — " + Errors(j, body, code), Response = body };
    }

    /// <summary>
    /// An unparsable or empty body becomes an empty object, so callers can probe properties without
    /// extra checks; Clone gives an element that does not depend on the parsed document.
    /// </summary>
    internal static JsonElement Parse(string body) { try { return JsonDocument.Parse(body).RootElement.Clone(); } catch (JsonException) { return JsonDocument.Parse("{}").RootElement.Clone(); } }
    /// <summary>
    /// Returns a string property's value or a number's raw text; a missing property, any other
    /// value kind, or a non-object element gives "".
    /// </summary>
    internal static string Str(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var p) ? (p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : p.ValueKind == JsonValueKind.Number ? p.GetRawText() : "") : "";
    /// <summary>
    /// Collects "code: message" pairs from validationResults[key] and from an errors array
    /// (non-object entries as their text), then a top-level message if nothing else was found. With
    /// nothing at all, it falls back to the HTTP code and at most the first 300 characters of the
    /// body; parts are joined with " | ".
    /// </summary>
    static string Errors(JsonElement j, string body, int code, string key = "errorMessages")
    {
        var parts = new List<string>();
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("validationResults", out var vr) && vr.ValueKind == JsonValueKind.Object && vr.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
            parts.AddRange(arr.EnumerateArray().Select(m => (Str(m, "code") + ": " + Str(m, "message")).Trim()));
        if (j.ValueKind == JsonValueKind.Object && j.TryGetProperty("errors", out var errs) && errs.ValueKind == JsonValueKind.Array)
            parts.AddRange(errs.EnumerateArray().Select(m => m.ValueKind == JsonValueKind.Object ? (Str(m, "code") + ": " + Str(m, "message")).Trim() : m.ToString()));
        if (parts.Count == 0 && Str(j, "message") != "") parts.Add(Str(j, "message"));
        return parts.Count > 0 ? string.Join(" | ", parts) : "HTTP " + code + " " + (body.Length > 300 ? body[..300] : body);
    }

    /// <summary>
    /// Holds the storage key, display name, gateway base URL and certificate template name of one
    /// environment.
    /// </summary>
    public sealed record Env(string Key, string Name, string Url, string Template);

    /// <summary>
    /// Seller identity as read by Info; Building and Postal are digit strings, not numbers, so
    /// leading zeros are kept.
    /// </summary>
    public sealed record Seller(string Name, string Vat, string Crn, string Street, string Building, string District, string City, string Postal, string Branch, string Industry);
}
