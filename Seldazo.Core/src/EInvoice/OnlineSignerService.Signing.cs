using System.Text;
using System.Text.Json;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;

namespace Seldazo.Core.EInvoice;

/// <summary>
/// The signing pass. The office's e-Token is not always plugged in, so signing is asynchronous:
/// every pass posts the invoices still unsigned to do=sign, and the server answers with the
/// signatures it has so far; the others stay on its waiting table until a later pass.
///   request: {"documents":[{"id": tax number, "serialized": canonical text, "document": unsigned ETA document}]}
///   reply:   {"ok":true, "signed":[{"id","signature"}], "failed":[{"id","error"}], "pending": n}
/// </summary>
public static partial class OnlineSignerService
{
    /// <summary>How many invoices one pass hands to the office.</summary>
    private const int Batch = 20;

    /// <summary>
    /// دورة توقيع واحدة: الفواتير المصرية اللي في الطابور ولسه من غير توقيع تروح لمكتب التوقيع، واللي
    /// رجع موقّع يتحفظ ويكمّل طريقه للإرسال.
    /// </summary>
    private static void SignPending()
    {
        // The timer may fire while a slow pass is still waiting on the server; that tick is
        // skipped rather than sending the same documents twice.
        lock (Gate)
        {
            if (_running) return;
            _running = true;
        }
        try
        {
            List<TaxDoc> docs;
            using (var db = Db.Create())
            {
                // Accepted, warned and rejected documents are done; queued and error ones are still
                // to be sent, and of those only invoices carry a signature.
                docs = db.TaxDocs.Where(d => d.Country == "EG" && d.DocType.StartsWith("invoice")
                                             && (d.Status == EInvoiceService.Queued || d.Status == EInvoiceService.Error))
                    .OrderBy(d => d.Icv).ToList()
                    .Where(EtaService.NeedsSignature).Take(Batch).ToList();
            }
            if (docs.Count == 0) return;

            // The stored payload goes in as it is, so the office sees exactly the text that will be
            // submitted; "serialized" is the canonical form its e-Token signs.
            var json = new StringBuilder("{\"documents\":[");
            json.AppendJoin(",", docs.Select(d =>
                "{\"id\":" + JsonSerializer.Serialize(d.Number)
                + ",\"serialized\":" + JsonSerializer.Serialize(EtaService.Canonical(d.Payload!))
                + ",\"document\":" + d.Payload + "}"));
            json.Append("]}");
            var reply = Call(HttpMethod.Post, "sign", json.ToString());

            int signed = 0, failed = 0;
            var numbers = docs.Select(d => d.Number).ToList();
            using (var db = Db.Create())
            {
                // Re-read, because the send queue may have touched these rows during the call.
                var byNumber = db.TaxDocs.Where(d => numbers.Contains(d.Number)).ToDictionary(d => d.Number);
                foreach (var s in EtaService.Items(reply, "signed"))
                {
                    var signature = ZatcaService.Str(s, "signature");
                    if (signature == "" || !byNumber.TryGetValue(ZatcaService.Str(s, "id"), out var doc)) continue;
                    if ((doc.Status != EInvoiceService.Queued && doc.Status != EInvoiceService.Error) || !EtaService.NeedsSignature(doc)) continue;
                    doc.Payload = EtaService.Signed(doc.Payload!, signature);
                    // Back in the queue as a fresh document: the sends made while it waited for its
                    // signature do not count against the retry limit.
                    doc.Status = EInvoiceService.Queued;
                    doc.Error = null;
                    doc.Attempts = 0;
                    signed++;
                }
                foreach (var f in EtaService.Items(reply, "failed"))
                {
                    if (!byNumber.TryGetValue(ZatcaService.Str(f, "id"), out var doc) || !EtaService.NeedsSignature(doc)) continue;
                    // The document stays unsigned and is offered again next pass; the reason is kept on it.
                    doc.Error = L.F("مكتب التوقيع ما وقّعش: {0}", ZatcaService.Str(f, "error") != "" ? ZatcaService.Str(f, "error") : L.T("من غير سبب"));
                    failed++;
                }
                db.SaveChanges();
            }
            var waiting = reply.TryGetProperty("pending", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var n) ? n : docs.Count - signed - failed;
            LastStatus = DateTime.Now.ToString("HH:mm") + " — " + L.F("اتوقّع {0} — مستني {1} — اترفض {2}", signed, waiting, failed);
            // Signed invoices are sent right away instead of waiting for the next queue run.
            if (signed > 0) EInvoiceService.ProcessInBackground();
        }
        finally
        {
            lock (Gate) _running = false;
        }
    }
}
