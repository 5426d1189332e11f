// The e-invoicing stand-ins (see StubServer.cs): the signing office, whose e-Token is a plain RSA
// key made at start, and the Egyptian tax authority's token and submission endpoints. The
// authority accepts an invoice only when the office's key signed its canonical text, and a
// receipt only when its UUID is the SHA-256 of its own canonical text, as EtaService builds them.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;

namespace Seldazo.Stubs;

public sealed partial class StubServer
{
    // ---------------------------------------------------------------------------
    // The signing office
    // ---------------------------------------------------------------------------

    /// <summary>The 40 lower-case hex digits the program sends as X-Signer-Key.</summary>
    public string SignerKey { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();

    /// <summary>The office's e-Token.</summary>
    private readonly RSA _eToken = RSA.Create(2048);

    /// <summary>The name the office has the shop registered under.</summary>
    private const string Shop = "المتجر التجريبي";
    /// <summary>The office's environment, which the e-invoice page shows after the shop.</summary>
    private const string Env = "preprod";

    private (int, JsonNode) Signer(HttpListenerRequest req, string body)
    {
        if (req.Headers["X-Signer-Key"] != SignerKey) return (403, Refusal("bad_key", "bad key"));
        // The stand-in e-Token is always plugged in, so nothing waits on the office's table.
        return (req.HttpMethod, req.QueryString["do"]) switch
        {
            ("GET", "info") => (200, new JsonObject { ["ok"] = true, ["shop"] = Shop, ["pending"] = 0, ["env"] = Env }),
            ("POST", "sign") => Sign(body),
            _ => (400, Refusal("bad_request", "unknown action")),
        };
    }

    /// <summary>Each document's "serialized" text is signed when it is the document's canonical text.</summary>
    private (int, JsonNode) Sign(string body)
    {
        var j = Parse(body);
        if (!j.TryGetProperty("documents", out var docs) || docs.ValueKind != JsonValueKind.Array)
            return (400, Refusal("bad_request", "documents missing"));
        JsonArray signed = [], failed = [];
        foreach (var d in docs.EnumerateArray())
        {
            var (id, text) = (Str(d, "id"), Str(d, "serialized"));
            string? why = !d.TryGetProperty("document", out var doc) || doc.ValueKind != JsonValueKind.Object ? "document missing"
                : text != Canonical(doc) ? "serialized text is not the document's canonical form" : null;
            if (why != null)
                failed.Add(new JsonObject { ["id"] = id, ["error"] = why });
            else
                signed.Add(new JsonObject { ["id"] = id, ["signature"] = Convert.ToBase64String(_eToken.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
        }
        return (200, new JsonObject { ["ok"] = true, ["signed"] = signed, ["failed"] = failed, ["pending"] = 0 });
    }

    private static readonly JsonSerializerOptions Relaxed = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// ETA's canonical text: keys upper-cased, every value quoted (numbers as written), an array
    /// written as its key and then the key again before each item. <paramref name="skip"/> leaves a
    /// top-level key out.
    /// </summary>
    private static string Canonical(JsonElement e, string? skip = null)
    {
        if (e.ValueKind != JsonValueKind.Object)
            return e.ValueKind switch
            {
                JsonValueKind.String => JsonSerializer.Serialize(e.GetString(), Relaxed),
                JsonValueKind.Null => "\"\"",
                _ => "\"" + e.GetRawText() + "\"",
            };
        var b = new StringBuilder();
        foreach (var p in e.EnumerateObject().Where(p => p.Name != skip))
        {
            var key = "\"" + p.Name.ToUpperInvariant() + "\"";
            b.Append(key);
            if (p.Value.ValueKind == JsonValueKind.Array)
                foreach (var item in p.Value.EnumerateArray()) b.Append(key).Append(Canonical(item));
            else
                b.Append(Canonical(p.Value));
        }
        return b.ToString();
    }

    // ---------------------------------------------------------------------------
    // The Egyptian tax authority
    // ---------------------------------------------------------------------------

    /// <summary>Access token → the POS serial it was issued for ("" outside receipts).</summary>
    private readonly Dictionary<string, string> _tokens = [];

    /// <summary>OAuth client credentials: any client id and secret get a token.</summary>
    private (int, JsonNode) EtaToken(HttpListenerRequest req, string body)
    {
        var form = HttpUtility.ParseQueryString(body);
        if (form["grant_type"] != "client_credentials") return (400, new JsonObject { ["error"] = "unsupported_grant_type" });
        if (string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"])) return (400, new JsonObject { ["error"] = "invalid_client" });
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        lock (_gate) _tokens[token] = req.Headers["posserial"] ?? "";
        return (200, new JsonObject { ["access_token"] = token, ["expires_in"] = 3600 });
    }

    private static JsonObject EtaError(string code, string message) =>
        new() { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    /// <summary>One submission: each document accepted with its UUID, or rejected with the reasons.</summary>
    private (int, JsonNode) EtaSubmit(HttpListenerRequest req, string body, bool receipts)
    {
        var auth = req.Headers["Authorization"] ?? "";
        string? device = null;
        lock (_gate)
            if (auth.StartsWith("Bearer ") && _tokens.TryGetValue(auth[7..], out var d)) device = d;
        if (device == null) return (401, EtaError("Unauthorized", "access token missing or unknown"));
        var j = Parse(body);
        if (!j.TryGetProperty(receipts ? "receipts" : "documents", out var list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() == 0)
            return (400, EtaError("BadStructure", receipts ? "receipts missing" : "documents missing"));
        JsonArray accepted = [], rejected = [];
        foreach (var doc in list.EnumerateArray())
        {
            var number = receipts ? Str(doc, "header.receiptNumber") : Str(doc, "internalID");
            var problems = receipts ? CheckReceipt(doc, device) : CheckInvoice(doc);
            if (problems.Count > 0)
            {
                var details = problems.Select(p => (JsonNode)new JsonObject { ["code"] = "Invalid", ["message"] = p.Message, ["propertyPath"] = p.Path });
                var error = new JsonObject { ["code"] = "BadStructure", ["message"] = "Document is not valid", ["details"] = new JsonArray([.. details]) };
                rejected.Add(new JsonObject { ["internalId"] = number, ["error"] = error });
            }
            else
            {
                var uuid = receipts ? Str(doc, "header.uuid") : Convert.ToHexString(RandomNumberGenerator.GetBytes(13));
                accepted.Add(new JsonObject { ["uuid"] = uuid, ["longId"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) });
            }
        }
        return (202, new JsonObject
        {
            ["submissionId"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(13)),
            ["acceptedDocuments"] = accepted, ["rejectedDocuments"] = rejected,
        });
    }

    private static bool Digits(string s, int n) => s.Length == n && s.All(char.IsAsciiDigit);

    /// <summary>An EGS code is registered by the issuer as EG-&lt;its RIN&gt;-…; a GS1 code is a barcode.</summary>
    private static string? ItemProblem(string type, string code, string rin) => type switch
    {
        "EGS" when code.StartsWith("EG-" + rin + "-") => null,
        "GS1" when code.Length is >= 8 and <= 14 && code.All(char.IsAsciiDigit) => null,
        _ => $"item code {code} ({type}) is not registered for taxpayer {rin}",
    };

    private static List<(string Path, string Message)> CheckItems(JsonElement doc, string name, string rin)
    {
        var problems = new List<(string, string)>();
        if (!doc.TryGetProperty(name, out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
            return [(name, "no lines")];
        var i = 0;
        foreach (var item in items.EnumerateArray())
        {
            if (ItemProblem(Str(item, "itemType"), Str(item, "itemCode"), rin) is { } why) problems.Add(($"{name}[{i}].itemCode", why));
            i++;
        }
        return problems;
    }

    /// <summary>The total must be the net amount plus the tax totals.</summary>
    private static (string, string)? TotalProblem(JsonElement doc)
    {
        static decimal Num(string s) => decimal.TryParse(s, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        var tax = doc.TryGetProperty("taxTotals", out var t) && t.ValueKind == JsonValueKind.Array ? t.EnumerateArray().Sum(x => Num(Str(x, "amount"))) : 0;
        return Num(Str(doc, "totalAmount")) == Num(Str(doc, "netAmount")) + tax ? null : ("totalAmount", "total is not net amount plus taxes");
    }

    private List<(string Path, string Message)> CheckInvoice(JsonElement doc)
    {
        var rin = Str(doc, "issuer.id");
        var type = Str(doc, "documentType");
        var problems = new List<(string Path, string Message)>();
        if (!Digits(rin, 9)) problems.Add(("issuer.id", "registration number must be 9 digits"));
        if (type is not ("I" or "C" or "D")) problems.Add(("documentType", "unknown document type " + type));
        if (Str(doc, "internalID") == "") problems.Add(("internalID", "internal id missing"));
        if (type is "C" or "D" && (!doc.TryGetProperty("references", out var refs) || refs.ValueKind != JsonValueKind.Array || refs.GetArrayLength() == 0))
            problems.Add(("references", "a note must reference the original invoice"));
        problems.AddRange(CheckItems(doc, "invoiceLines", rin));
        if (TotalProblem(doc) is { } total) problems.Add(total);
        // The issuer's signature over the canonical text of the document as built.
        var signature = doc.TryGetProperty("signatures", out var sigs) && sigs.ValueKind == JsonValueKind.Array
            ? sigs.EnumerateArray().FirstOrDefault(s => Str(s, "signatureType") == "I") : default;
        byte[] value;
        try { value = Convert.FromBase64String(Str(signature, "value")); }
        catch (FormatException) { value = []; }
        if (value.Length == 0 || !_eToken.VerifyData(Encoding.UTF8.GetBytes(Canonical(doc, "signatures")), value, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            problems.Add(("signatures", "issuer signature missing or does not verify"));
        return problems;
    }

    private static List<(string Path, string Message)> CheckReceipt(JsonElement doc, string device)
    {
        var rin = Str(doc, "seller.rin");
        var type = Str(doc, "documentType.receiptType");
        var problems = new List<(string Path, string Message)>();
        if (Str(doc, "header.receiptNumber") == "") problems.Add(("header.receiptNumber", "receipt number missing"));
        if (!Digits(rin, 9)) problems.Add(("seller.rin", "registration number must be 9 digits"));
        if (device == "" || Str(doc, "seller.deviceSerialNumber") != device)
            problems.Add(("seller.deviceSerialNumber", "device is not the one the access token was issued for"));
        if (type is not ("S" or "R")) problems.Add(("documentType.receiptType", "unknown receipt type " + type));
        if (type == "R" && Str(doc, "header.referenceUUID") == "") problems.Add(("header.referenceUUID", "a return must reference the original receipt"));
        problems.AddRange(CheckItems(doc, "itemData", rin));
        if (TotalProblem(doc) is { } total) problems.Add(total);
        // The UUID is the SHA-256 of the receipt's canonical text written with an empty uuid.
        var blank = JsonNode.Parse(doc.GetRawText())!;
        if (blank["header"] is JsonObject header) header["uuid"] = "";
        var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Canonical(JsonDocument.Parse(blank.ToJsonString()).RootElement)))).ToLowerInvariant();
        if (Str(doc, "header.uuid") != expected) problems.Add(("header.uuid", "uuid does not match the receipt's content"));
        return problems;
    }
}
