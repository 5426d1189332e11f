/*
 * Manages tax e-invoicing for sale invoices and their returns. Settings read through AppSettings
 * choose the country (SA or EG), the numbering prefixes, digits and yearly reset, and whether
 * every invoice or only requested ones are submitted. Issue validates an invoice, advances the
 * shared TX:CHAIN counter and the per-kind number counter, builds the document through
 * ZatcaService or EtaService, and stores it as a queued TaxDoc. Process and ProcessInBackground
 * later take queued and error documents in chain order and call Send, which records each service
 * result on its document. Issue writes through the caller's context, so IssueLater wraps it in one
 * transaction.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.Core.EInvoice;

/// <summary>الفواتير الإلكترونية</summary>
public static class EInvoiceService
{
    /// <summary>
    /// Values stored in TaxDoc.Status. Queued and Error are the states that Send and Process retry,
    /// and Rejected documents are skipped when looking for existing or referenced documents.
    /// </summary>
    public const string Queued = "queued";
    public const string Accepted = "accepted";
    public const string Warning = "warning";
    public const string Rejected = "rejected";
    public const string Error = "error";

    /// <summary>
    /// Holds 1 while a background queue run is active and 0 otherwise. It is swapped with
    /// Interlocked so only one ProcessInBackground run works at a time.
    /// </summary>
    private static int _busy;

    public static bool Enabled
    {
        // Only the exact stored value "1" counts as enabled, so an unset or any other value reads
        // as false.
        get => AppSettings.Get("EInvEnabled", "") == "1";
        set => AppSettings.Set("EInvEnabled", value ? "1" : "0");
    }
    public static string Country
    {
        // Any stored value other than "SA" reads as "EG". With nothing stored, the default follows
        // AppSettings.Market.
        get => AppSettings.Get("EInvCountry", AppSettings.Market == "SA" ? "SA" : "EG") == "SA" ? "SA" : "EG";
        set => AppSettings.Set("EInvCountry", value == "SA" ? "SA" : "EG");
    }
    /// <summary>
    /// Unknown stored values collapse to "all". With "selected", only invoices whose caller
    /// requests submission go out, as Wants shows.
    /// </summary>
    public static string Mode { get => AppSettings.Get("EInvMode", "all") == "selected" ? "selected" : "all"; set => AppSettings.Set("EInvMode", value == "selected" ? "selected" : "all"); }
    public static bool DefaultChecked { get => AppSettings.Get("EInvDefaultChecked", "") == "1"; set => AppSettings.Set("EInvDefaultChecked", value ? "1" : "0"); }
    /// <summary>بادئة الفواتير الضريبية (INV-2026-000123)</summary>
    public static string InvoicePrefix => AppSettings.Get("EInvPrefix", "INV");
    /// <summary>بادئة الإشعارات الدائنة</summary>
    public static string CreditPrefix => AppSettings.Get("EInvCreditPrefix", "CN");
    /// <summary>بادئة فواتير البيع الداخلية</summary>
    public static string SalePrefix => AppSettings.Get("SalePrefix", "S");
    /// <summary>بادئة فواتير الشراء</summary>
    public static string PurchasePrefix => AppSettings.Get("PurchasePrefix", "P");
    /// <summary>الترقيم سنوي (يرجع للواحد كل سنة) — افتراضي</summary>
    public static bool Yearly { get => AppSettings.Get("EInvYearly", "1") == "1"; set => AppSettings.Set("EInvYearly", value ? "1" : "0"); }
    /// <summary>عدد الأرقام في الرقم التسلسلي</summary>
    public static int Digits
    {
        // An unparsable value falls back to 6, and the result is clamped to 3..10. A stored "12"
        // yields 10 and "1" yields 3.
        get => Math.Clamp(int.TryParse(AppSettings.Get("EInvDigits", "6"), out var d) ? d : 6, 3, 10);
        set => AppSettings.Set("EInvDigits", Math.Clamp(value, 3, 10).ToString());
    }

    /// <summary>جاهزة للإرسال دلوقتي — فاضي لو جاهزة، وإلا السبب</summary>
    public static string Ready() => Country == "SA" ? ZatcaService.Ready() : EtaService.Ready();
    /// <summary>مفعّلة وجاهزة للإرسال دلوقتي</summary>
    public static bool On => Enabled && Ready() == "";
    /// <summary>هل الفاتورة دي بتتبعت للضرايب؟ مفعّلة وإما الكل أو اختيارها</summary>
    public static bool Wants(bool requested) => On && (Mode == "all" || requested);
    /// <summary>عملة الفاتورة — حسب الدولة</summary>
    public static string Currency => Country == "SA" ? "SAR" : "EGP";

    // ---------------------------------------------------------------------------
    // المفاتيح السرية محفوظة DPAPI على الجهاز — مش نص صريح في قاعدة البيانات
    // ---------------------------------------------------------------------------
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Seldazo.EInvoice.v1");
    /// <summary>
    /// One shared client serves every tax-server call, and each request waits up to 40 seconds
    /// before HttpSend reports the timeout.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(40) };

    /// <summary>حفظ سر مشفر — النص الفاضي يمسح القيمة</summary>
    public static void SetSecret(string key, string value)
        => AppSettings.Set(key, value == "" ? "" : "dp1:" + Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.LocalMachine)));

    /// <summary>
    /// Marked values are base64-decoded after the four-character "dp1:" marker and unprotected with
    /// machine-scope DPAPI and the same Entropy that SetSecret uses.
    /// </summary>
    public static string GetSecret(string key)
    {
        var value = AppSettings.Get(key, "");
        if (!value.StartsWith("dp1:")) return value;       // قيمة قديمة بدون تشفير
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value[4..]), Entropy, DataProtectionScope.LocalMachine)); }
        catch (CryptographicException) { return ""; }      // اتفك على جهاز تاني
    }

    // ---------------------------------------------------------------------------
    // أرقام الفواتير — كل نوع مستند (فاتورة/إشعار دائن) ليه عداد وبادئة مستقلين
    // ---------------------------------------------------------------------------
    public static string Prefix(string kind) => kind == "credit" ? CreditPrefix : InvoicePrefix;

    /// <summary>
    /// The key is "TX:" plus the kind's prefix, plus the four-digit year when Yearly is on. With
    /// Yearly off, credit notes use "TX:CN". Changing a prefix or toggling Yearly therefore reads a
    /// different counter, which starts from 0.
    /// </summary>
    private static string CounterKey(string kind, DateTime date) => "TX:" + Prefix(kind) + (Yearly ? date.ToString("yyyy") : "");

    /// <summary>
    /// With prefix "INV", Yearly off and 6 digits, n = 123 gives "INV-000123". Yearly inserts the
    /// year between the prefix and the sequence, and a sequence wider than Digits prints in full
    /// because the zero pattern only pads.
    /// </summary>
    public static string Format(string kind, int n, DateTime date) => Prefix(kind) + "-" + (Yearly ? date.ToString("yyyy") + "-" : "") + n.ToString(new string('0', Digits), CultureInfo.InvariantCulture);

    /// <summary>آخر رقم اتصدر في السنة دي (0 لو مفيش)</summary>
    public static int LastSeq(string kind)
    {
        using var db = Db.Create();
        // Uses today's key, so with yearly numbering it reports the current year only. A missing
        // or unparsable setting gives 0.
        return int.TryParse(db.Settings.Find(CounterKey(kind, DateTime.Now))?.Value, out var n) ? n : 0;
    }

    /// <summary>
    /// الرقم الجاي — بيتخطى أي رقم موجود بالفعل في المستندات الضريبية أو الفواتير
    /// قبل ما يثبت العداد.
    /// </summary>
    public static (string series, int seq, string number) NextNumber(AppDbContext db, string kind, DateTime date)
    {
        var key = CounterKey(kind, date);
        var setting = db.Settings.Find(key);
        // Starts from the stored counter plus one, which is 1 when there is no counter yet.
        var n = (int.TryParse(setting?.Value, out var c) ? c : 0) + 1;
        var number = Format(kind, n, date);
        // Skips any candidate already used as a TaxDoc number or an invoice number. If the counter
        // is 5 and "INV-000006" exists, the result is 7. The counter then stores the number
        // actually used, so the next call continues after it.
        while (db.TaxDocs.Any(d => d.Number == number) || db.Invoices.Any(i => i.Number == number)) { n++; number = Format(kind, n, date); }
        if (setting == null) db.Settings.Add(new Setting { Key = key, Value = n.ToString() });
        else setting.Value = n.ToString();
        // Saves immediately through the caller's context, so the counter change shares whatever
        // transaction the caller opened (IssueLater's, for example).
        db.SaveChanges();
        return (Prefix(kind), n, number);
    }

    /// <summary>تعديل الرقم الجاي — الضريبة ما تسمحش بتكرار رقم، فبنفحص الأرقام المتصدّرة فعلاً</summary>
    public static void SetNext(string kind, int next)
    {
        // The comparison uses the current year's counter only.
        var used = LastSeq(kind);
        if (next <= used) throw new InvalidOperationException(L.F("الرقم الجاي لازم يكون أكبر من آخر رقم اتصدر ({0}) — الأرقام الضريبية ما ينفعش تتكرر", used));
        if (next > 99999999) throw new InvalidOperationException(L.T("الرقم كبير جداً"));
        // Stores next minus one because NextNumber adds one before formatting. SetNext("invoice",
        // 500) stores 499, and the next issue tries 500 unless that number is already taken.
        AppSettings.Set(CounterKey(kind, DateTime.Now), (next - 1).ToString());
        AuditService.Log(L.T("الفاتورة الإلكترونية: تعديل الترقيم"), L.F("{0} — يبدأ من {1}", kind == "credit" ? L.T("الإشعارات الدائنة") : L.T("الفواتير الضريبية"), Format(kind, next, DateTime.Now)));
    }

    /// <summary>حفظ البادئات — لازم تكون مختلفة وما تعدّيش 8 حروف وأرقام</summary>
    public static void SavePrefixes(string invoice, string credit, string sale, string purchase)
    {
        // Pairs each display name with its trimmed, upper-cased prefix in the fixed order invoice,
        // credit, sale, purchase. The indexed writes below rely on this order.
        var all = new[] { (L.T("الفواتير الضريبية"), invoice), (L.T("الإشعارات الدائنة"), credit), (L.T("فواتير البيع الداخلية"), sale), (L.T("فواتير الشراء"), purchase) }
            .Select(x => (x.Item1, x.Item2.Trim().ToUpperInvariant())).ToList();
        foreach (var (name, p) in all)
        {
            // " inv1 " becomes "INV1" and passes, while "1INV" or a nine-character prefix fails.
            // All checks run before any write, so a failed call changes no prefix.
            if (p.Length is < 1 or > 8 || !char.IsAsciiLetter(p[0]) || !p.All(char.IsAsciiLetterOrDigit))
                throw new InvalidOperationException(L.F("بادئة {0} لازم تبدأ بحرف إنجليزي ومن 1 لـ 8 حروف/أرقام", name));
        }
        // Duplicates are compared after normalisation, so "cn" and "CN" collide.
        if (all.Select(x => x.Item2).Distinct().Count() != all.Count) throw new InvalidOperationException(L.T("كل بادئة لازم تكون مختلفة عن الباقي"));
        AppSettings.Set("EInvPrefix", all[0].Item2);
        AppSettings.Set("EInvCreditPrefix", all[1].Item2);
        AppSettings.Set("SalePrefix", all[2].Item2);
        AppSettings.Set("PurchasePrefix", all[3].Item2);
    }

    /// <summary>
    /// بناء بنود المستند من الفاتورة — كل سطر بند، وكود EGS من الصنف لو مسجّل
    /// وإلا الكود الافتراضي.
    /// </summary>
    public static List<EInvLine> Lines(Invoice inv, IReadOnlyDictionary<int, string> egsCodes = null)
    {
        var list = new List<EInvLine>();
        // This code is used for any line whose product has no mapped EGS code, including
        // non-product lines.
        var defaultCode = AppSettings.Get("EtaItemCode", "");
        foreach (var l in inv.Lines)
        {
            var qty = l.Qty.ToString("0.###", CultureInfo.InvariantCulture);
            // Product and custom lines get the quantity and unit appended, with up to three
            // decimals in invariant format, for example "Tea × 2.5 kg".
            var name = l.Kind == LineKind.Product || l.Kind == LineKind.Custom ? $"{l.Description} × {qty} {l.Unit}".Trim() : l.Description;
            // Product lines are keyed "P" plus the product id, and other lines by their
            // upper-cased LineKind name.
            var itemKey = l.ProductId.HasValue ? "P" + l.ProductId : l.Kind.ToString().ToUpperInvariant();
            var egsCode = l.ProductId.HasValue && egsCodes != null && egsCodes.TryGetValue(l.ProductId.Value, out var code)
                ? code : defaultCode;
            // A rate is reported only when the line actually carries tax, and is 0 otherwise.
            list.Add(new EInvLine("item", itemKey, name, l.NetAmount, l.TaxAmount > 0 ? l.TaxRate : 0, l.TaxAmount, egsCode));
        }
        // Drops lines where neither the net amount nor the tax is positive, so zero-priced or
        // negative lines never reach the document.
        return list.Where(l => l.Amount > 0 || l.Tax > 0).ToList();
    }

    /// <summary>بيانات المستند — الفاتورة الضريبية بتاريخها في النظام، والإشعار بكل تفاصيله</summary>
    public static EInvDoc DocData(AppDbContext db, Invoice inv, string kind, string number, DateTime issued, TaxDoc reference, string reason)
    {
        // أكواد EGS للأصناف المسجّلة بكود يبدأ بـ EG-
        var ids = inv.Lines.Where(l => l.ProductId.HasValue).Select(l => l.ProductId.Value).Distinct().ToList();
        // Only products whose Code starts with "EG-" supply codes, and the rest fall back to the
        // default in Lines.
        var egsCodes = db.Products.Where(p => ids.Contains(p.Id) && p.Code != null && p.Code.StartsWith("EG-")).ToDictionary(p => p.Id, p => p.Code);
        var lines = Lines(inv, egsCodes);
        // Checked after filtering, so an invoice made only of zero or negative lines is refused.
        if (lines.Count == 0) throw new InvalidOperationException(L.T("الفاتورة مافيهاش بنود بيع تتبعت للضرايب"));
        // Totals come from the filtered lines, not from the invoice's stored totals.
        var net = lines.Sum(l => l.Amount);
        var tax = lines.Sum(l => l.Tax);
        // The customer record supplies only the national id and address parts. Name, phone and tax
        // id come from the invoice's own fields.
        var cus = inv.CustomerId.HasValue ? db.Customers.Find(inv.CustomerId.Value) : null;
        // Any credit amount wins, then a nonzero card payment, then transfer, Tamara or Tabby, and
        // otherwise cash.
        var pay = inv.CreditAmount > 0 ? "credit" : inv.PaidCard != 0 ? "card" : inv.PaidTransfer != 0 || inv.PaidTamara != 0 || inv.PaidTabby != 0 ? "transfer" : "cash";
        return new EInvDoc
        {
            Kind = kind, Number = number, IssuedLocal = issued, Lines = lines,
            Net = net, Tax = tax, Total = net + tax, Payment = pay, Reason = reason, Ref = reference,
            InvoiceNumber = inv.Number,
            Buyer = new EInvBuyer
            {
                Name = inv.CustomerName ?? "", Phone = inv.CustomerPhone ?? "", TaxId = (inv.CustomerTaxId ?? "").Trim(),
                NationalId = (cus?.NationalId ?? "").Trim(),
                Street = cus?.Address ?? "", Building = cus?.AddrBuilding ?? "", District = cus?.AddrDistrict ?? "",
                City = cus?.AddrCity ?? "", Postal = cus?.AddrPostal ?? ""
            }
        };
    }

    // ---------------------------------------------------------------------------
    // إصدار المستند — ترقيم + سلسلة + بناء المستند حسب الدولة
    // ---------------------------------------------------------------------------
    public static TaxDoc Issue(AppDbContext db, Invoice inv, string kind, string number = null, string reason = "")
    {
        // Sale invoices may issue a tax invoice or a credit note, while returns may issue only a
        // credit note.
        if (inv.Type != InvoiceType.Sale && inv.Type != InvoiceType.SaleReturn) throw new InvalidOperationException(L.T("فواتير البيع ومرتجعها بس هي اللي بتتبعت للضرايب"));
        TaxDoc reference = null;
        if (inv.Type == InvoiceType.SaleReturn)
        {
            if (kind != "credit") throw new InvalidOperationException(L.T("المرتجع بيتبعت كإشعار دائن"));
            // A return is skipped, returning null, when it has no original invoice, when the
            // original has no non-rejected tax invoice, or when the return already has a
            // non-rejected document.
            if (inv.RefInvoiceId is not { } orig) return null;
            // The newest non-rejected tax invoice of the original sale becomes the reference for
            // the credit note.
            reference = db.TaxDocs.Where(d => d.InvoiceId == orig && d.Kind == "invoice" && d.Status != Rejected).OrderByDescending(d => d.Id).FirstOrDefault();
            if (reference == null) return null;              // البيع الأصلي ما اتبعتش للضرايب
            if (db.TaxDocs.Any(d => d.InvoiceId == inv.Id && d.Status != Rejected)) return null;
        }
        else if (kind == "invoice")
        {
            if (db.TaxDocs.Any(d => d.InvoiceId == inv.Id && d.Kind == "invoice" && d.Status != Rejected)) throw new InvalidOperationException(L.T("الفاتورة دي اتبعتت للضرايب بالفعل"));
            if (inv.Status == InvoiceStatus.Voided) throw new InvalidOperationException(L.T("الفاتورة ملغاة"));
        }
        else
        {
            // A credit note on the sale itself references that sale's latest tax invoice. It
            // returns null when there is none or when a non-rejected document already references
            // it.
            reference = db.TaxDocs.Where(d => d.InvoiceId == inv.Id && d.Kind == "invoice" && d.Status != Rejected).OrderByDescending(d => d.Id).FirstOrDefault();
            if (reference == null) return null;
            if (db.TaxDocs.Any(d => d.RefDocId == reference.Id && d.Status != Rejected)) return null;
        }
        // TX:CHAIN is one counter shared by all kinds and countries, and its new value becomes the
        // document's Icv. The change is saved by NextNumber's SaveChanges or by the one below.
        var setting = db.Settings.Find("TX:CHAIN");
        var icv = (int.TryParse(setting?.Value, out var chain) ? chain : 0) + 1;
        if (setting == null) db.Settings.Add(new Setting { Key = "TX:CHAIN", Value = icv.ToString() });
        else setting.Value = icv.ToString();
        string series; int seq;
        if (number == null) (series, seq, number) = NextNumber(db, kind, DateTime.Now);
        else
        {
            series = Prefix(kind);
            // With a caller-supplied number, Seq records the current counter value without
            // advancing it.
            seq = int.TryParse(db.Settings.Find(CounterKey(kind, DateTime.Now))?.Value, out var s) ? s : 0;
        }
        // A tax invoice carries the invoice's creation time, and a credit note carries the time of
        // issue.
        var issued = kind == "invoice" ? inv.CreatedAt : DateTime.Now;
        var data = DocData(db, inv, kind, number, issued, reference, reason);
        EInvBuilt built;
        if (Country == "SA")
        {
            // The document is chained to the hash of the latest document after the restart point
            // set by RestartChain.
            var prev = PrevDoc(db, null);
            built = ZatcaService.Build(data, icv, prev?.Hash);
        }
        else if (EtaService.UsesInvoice(data)) built = EtaService.BuildInvoice(data);
        else
        {
            // A receipt is chained to the UUID of the previous document whose DocType starts with
            // "receipt", or to "" for the first one.
            var prevReceipt = PrevDoc(db, "receipt");
            built = EtaService.BuildReceipt(data, prevReceipt?.Uuid ?? "");
        }
        var doc = new TaxDoc
        {
            InvoiceId = inv.Id, Kind = kind, RefDocId = reference?.Id, Country = Country, DocType = built.DocType,
            Series = series, Seq = seq, Number = number, Icv = icv, IssuedAt = issued,
            Status = Queued, Uuid = built.Uuid == "" ? null : built.Uuid, Hash = built.Hash == "" ? null : built.Hash,
            PrevHash = PrevDoc(db, null)?.Hash, Qr = built.Qr, Payload = built.Payload, CreatedAt = DateTime.Now
        };
        db.TaxDocs.Add(doc);
        if (kind == "invoice") { inv.SendTax = true; inv.TaxNumber = number; }
        db.SaveChanges();
        // The audit entry is added after the document is saved and is saved in a second call.
        AuditService.Add(db, kind == "invoice" ? L.T("إصدار فاتورة ضريبية") : L.T("إصدار إشعار دائن ضريبي"), L.F("{0} ← الفاتورة {1}", number, inv.Number) + (reason != "" ? " — " + reason : ""));
        db.SaveChanges();
        return doc;
    }

    /// <summary>آخر مستند في السلسلة الحالية (بعد نقطة إعادة البدء) — اختياري بنوع مستند معيّن</summary>
    private static TaxDoc PrevDoc(AppDbContext db, string typePrefix)
    {
        // EInvChainFrom holds an Icv written by RestartChain, and documents at or below it are
        // ignored. An unset value gives 0, which keeps the whole history.
        var from = int.TryParse(db.Settings.Find("EInvChainFrom")?.Value, out var f) ? f : 0;
        var query = db.TaxDocs.Where(x => x.Icv > from);
        if (typePrefix != null) query = query.Where(x => x.DocType.StartsWith(typePrefix));
        return query.OrderByDescending(x => x.Icv).FirstOrDefault();
    }

    /// <summary>بدء سلسلة جديدة من رقم العداد الحالي</summary>
    public static void RestartChain()
    {
        // Reloads settings before reading TX:CHAIN, because Issue writes that counter through the
        // database rather than AppSettings.Set.
        AppSettings.Load();
        AppSettings.Set("EInvChainFrom", AppSettings.Get("TX:CHAIN", "0"));
    }

    /// <summary>إرسال مستند واحد وحفظ النتيجة — أخطاء الشبكة بتتسجل على المستند</summary>
    public static string Send(int docId)
    {
        using var db = Db.Create();
        // Throws if the id does not exist.
        var doc = db.TaxDocs.First(d => d.Id == docId);
        // Any status other than Queued or Error is returned unchanged without contacting the
        // server.
        if (doc.Status != Queued && doc.Status != Error) return doc.Status;
        EInvResult r;
        // Every exception becomes an Error result, so the failure is recorded on the document and
        // retried later.
        try { r = doc.Country == "SA" ? ZatcaService.Send(doc) : EtaService.Send(doc); }
        catch (Exception x) { r = new EInvResult { Status = Error, Error = x.Message }; }
        doc.Status = r.Status;
        // The error is cut to 2000 characters and the response to 60000 before storing.
        doc.Error = r.Error is { } e && e.Length > 2000 ? e[..2000] : r.Error;
        doc.Response = r.Response.Length > 60000 ? r.Response[..60000] : r.Response;
        // Counts every attempt that reaches the server call. Process stops picking a document once
        // it has 30 attempts.
        doc.Attempts++;
        doc.SentAt = DateTime.Now;
        if (r.Status == Accepted || r.Status == Warning) doc.AcceptedAt = DateTime.Now;
        // Fields the service leaves null keep their stored values.
        if (r.SubmissionId != null) doc.SubmissionId = r.SubmissionId;
        if (r.Payload != null) doc.Payload = r.Payload;
        if (r.Qr != null) doc.Qr = r.Qr;
        if (r.Uuid != null) doc.Uuid = r.Uuid;
        if (r.Status == Rejected) AuditService.Add(db, L.T("الفاتورة الإلكترونية: رفض"), doc.Number + " — " + doc.Error);
        db.SaveChanges();
        return r.Status;
    }

    /// <summary>تفريغ الطابور بالترتيب — بيقف فوراً عند أول خطأ إرسال أو لما الوقت يخلص</summary>
    public static (int ok, int fail) Process(int limit = 50, int maxSeconds = 60)
    {
        var started = DateTime.UtcNow;
        int ok = 0, fail = 0;
        List<int> ids;
        using (var db = Db.Create())
        {
            // The ids are taken up front, ordered by Icv so documents go out in chain order. Up to
            // limit are taken, and documents with 30 or more attempts are excluded.
            ids = db.TaxDocs.Where(d => (d.Status == Queued || d.Status == Error) && d.Attempts < 30)
                .OrderBy(d => d.Icv).Take(limit).Select(d => d.Id).ToList();
        }
        foreach (var id in ids)
        {
            // The time limit is checked before each send, and a send already running is not
            // interrupted.
            if ((DateTime.UtcNow - started).TotalSeconds > maxSeconds) break;
            // Stops at the first Error so later chain documents do not overtake it, while Rejected
            // and Warning count as ok. If the third of 50 documents errors, the result is (2, 1).
            if (Send(id) == Error) { fail++; break; }
            ok++;
        }
        return (ok, fail);
    }

    /// <summary>تشغيل الطابور في الخلفية — مرة واحدة في نفس الوقت</summary>
    public static Task ProcessInBackground() => Task.Run(() =>
    {
        // On is checked before the exchange, so a disabled run never takes the flag. The finally
        // block always releases the flag.
        if (!On || Interlocked.Exchange(ref _busy, 1) == 1) return;
        try { Process(); }
        catch (Exception x) { AuditService.Log(L.T("الفاتورة الإلكترونية: رفض"), x.Message); }
        finally { Interlocked.Exchange(ref _busy, 0); }
    });

    /// <summary>كل مستندات الفاتورة بالترتيب</summary>
    public static List<TaxDoc> DocsFor(int invoiceId)
    {
        using var db = Db.Create();
        return db.TaxDocs.Where(d => d.InvoiceId == invoiceId).OrderBy(d => d.Id).ToList();
    }

    /// <summary>آخر فاتورة ضريبية وآخر إشعار دائن غير مرفوضين</summary>
    public static (TaxDoc invoice, TaxDoc credit) MainDocs(int invoiceId)
    {
        var docs = DocsFor(invoiceId).Where(d => d.Status != Rejected).ToList();
        // The last match in Id order is the newest of each kind.
        return (docs.LastOrDefault(d => d.Kind == "invoice"), docs.LastOrDefault(d => d.Kind == "credit"));
    }

    public static List<TaxDoc> GetDocs(string status, string search)
    {
        using var db = Db.Create();
        var query = db.TaxDocs.AsQueryable();
        // The status must match exactly, the trimmed search text is matched as a substring of
        // Number, and results are the newest Icv first, capped at 500.
        if (!string.IsNullOrEmpty(status)) query = query.Where(d => d.Status == status);
        if (!string.IsNullOrWhiteSpace(search)) query = query.Where(d => d.Number.Contains(search.Trim()));
        return query.OrderByDescending(d => d.Icv).Take(500).ToList();
    }

    /// <summary>عدد المستندات اللي لسه مستنية الإرسال</summary>
    public static int Pending()
    {
        using var db = Db.Create();
        // Also counts documents with 30 or more attempts, which Process no longer picks.
        return db.TaxDocs.Count(d => d.Status == Queued || d.Status == Error);
    }

    /// <summary>إصدار فاتورة ضريبية لفاتورة محفوظة قبل كده</summary>
    public static TaxDoc IssueLater(int invoiceId)
    {
        if (!On) throw new InvalidOperationException(L.T("الفاتورة الإلكترونية مش مفعّلة"));
        using var db = Db.Create();
        // If Issue throws, disposing without Commit rolls back everything, including the counters
        // saved by NextNumber.
        using var tx = db.Database.BeginTransaction();
        var inv = db.Invoices.Include(i => i.Lines).First(i => i.Id == invoiceId);
        var doc = Issue(db, inv, "invoice");
        tx.Commit();
        return doc;
    }

    /// <summary>
    /// Headers are added without validation, and basic, if given, is sent as UTF-8 base64 Basic
    /// authorization.
    /// </summary>
    internal static (int status, string body) HttpSend(HttpMethod method, string url, IEnumerable<(string, string)> headers, HttpContent content, string basic = null)
    {
        using var req = new HttpRequestMessage(method, url) { Content = content };
        foreach (var (name, value) in headers) req.Headers.TryAddWithoutValidation(name, value);
        if (basic != null) req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(basic)));
        try
        {
            // This is a synchronous send, and any HTTP status is returned with its body without
            // throwing.
            using var res = Http.Send(req);
            using var reader = new StreamReader(res.Content.ReadAsStream());
            return ((int)res.StatusCode, reader.ReadToEnd());
        }
        catch (Exception x) when (x is HttpRequestException or TaskCanceledException)
        {
            // Connection failures and timeouts become an InvalidOperationException with a
            // localized message, which Send records as Error.
            throw new InvalidOperationException(L.T("تعذر الاتصال بسيرفر الضرايب") + " (" + x.Message + ")");
        }
    }
}
