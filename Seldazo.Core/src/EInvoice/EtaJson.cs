using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Seldazo.Core.EInvoice;

/// <summary>
/// Decimal wrapper: carries an already-formatted money/quantity string
/// so cents never flow through double. Invariant culture, explicit
/// decimals. <see cref="EtaJson.Write"/> emits the text unquoted.
/// </summary>
public readonly record struct EtaNum(string Text)
{
    /// <summary>
    /// With the default 5 decimals, 12.5m becomes "12.50000"; a dec of 0 gives "0." which formats
    /// as a whole number with no point.
    /// </summary>
    public static EtaNum Of(decimal v, int dec = 5) =>
        new(v.ToString("0." + new string('0', dec), CultureInfo.InvariantCulture));
}

/// <summary>
/// JSON helpers for value trees made of strings, <see cref="EtaNum"/>,
/// ordered key/value objects and sequences:
///   • <see cref="Write"/>: plain JSON; keys as given, <see cref="EtaNum"/>
///     text unquoted, strings encoded with UnsafeRelaxedJsonEscaping.
///   • <see cref="Serialize"/>: canonical text; keys UPPER-CASED,
///     each array prefixed by its key and every item by it again.
/// </summary>
public static class EtaJson
{
    /// <summary>JSON for a value tree.</summary>
    public static string Write(object? v) => v switch
    {
        EtaNum n => n.Text,
        string s => JsonSerializer.Serialize(s, Options),
        IEnumerable<KeyValuePair<string, object?>> obj =>
            "{" + string.Join(",",
                obj.Select(kv => JsonSerializer.Serialize(kv.Key, (JsonSerializerOptions?)null)
                    + ":" + Write(kv.Value))) + "}",
        System.Collections.IEnumerable seq =>
            "[" + string.Join(",", seq.Cast<object?>().Select(Write)) + "]",
        _ => JsonSerializer.Serialize(v?.ToString() ?? "", Options),
    };

    /// <summary>Canonical text: keys UPPER, full values,
    /// arrays concatenated, strings quoted.</summary>
    public static string Serialize(object? obj)
    {
        // Numbers are quoted here, unlike Write, so the canonical text treats them as strings.
        if (obj is EtaNum eq) return "\"" + eq.Text + "\"";
        if (obj is not IEnumerable<KeyValuePair<string, object?>> map)
            return Write(obj?.ToString() ?? "");
        var b = new StringBuilder();
        foreach (var (k, v) in map)
        {
            // ToUpperInvariant keeps key casing independent of the current culture.
            var key = $"\"{k.ToUpperInvariant()}\"";
            // A string is enumerable as chars and a JObj is a sequence too, so both are excluded
            // here; only real arrays get the repeated-key form.
            if (v is System.Collections.IEnumerable seq && v is not string
                && v is not IEnumerable<KeyValuePair<string, object?>>)
            {
                b.Append(key);
                // Each item is written after the key again, so a key with items a and b yields
                // "KEY""KEY"a"KEY"b; an empty array yields the key alone.
                foreach (var i in seq) b.Append(key).Append(Serialize(i));
            }
            else
            {
                b.Append(key).Append(Serialize(v));
            }
        }
        return b.ToString();
    }

    static readonly JsonSerializerOptions Options = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

/// <summary>
/// Ordered key/value object; setting a key replaces its value in place
/// or appends it at the end.
/// </summary>
public sealed class JObj : List<KeyValuePair<string, object?>>
{
    public object? this[string key]
    {
        // A missing key yields null, the same as a key stored with a null value.
        get => this.FirstOrDefault(k => k.Key == key).Value;
        set
        {
            // Only the first matching key is replaced, so duplicates added through Add stay as
            // they are.
            int i = FindIndex(k => k.Key == key);
            if (i >= 0) this[i] = new KeyValuePair<string, object?>(key, value);
            else Add(new KeyValuePair<string, object?>(key, value));
        }
    }
}
