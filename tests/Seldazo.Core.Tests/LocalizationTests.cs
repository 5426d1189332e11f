/*
 * Checks the English dictionary. One test switches L to English and checks a formatted text, a
 * single translated word and the seeded default names, then switches back to Arabic. The other
 * test scans the Core and App sources for every literal passed to L.T or L.F, and every {l:T} in
 * XAML. It requires each one to be a key in the embedded en.json with a non-blank value. The
 * language is set through static calls on L, so the finally block restores Arabic for whatever
 * runs next.
 */
using System.Text;
using System.Text.RegularExpressions;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;
using Xunit;

namespace Seldazo.Core.Tests;

/// <summary>The English dictionary that L.SetLanguage("en") loads.</summary>
public class LocalizationTests
{
    [Fact]
    public void English_translates_texts_formats_and_the_seeded_names()
    {
        using var shop = new TestShop(BusinessType.Supermarket);
        try
        {
            L.SetLanguage("en");
            // The Arabic template is the key, and its English counterpart is formatted with the
            // same arguments; N2 renders 10 as 10.00.
            Assert.Equal("#7 — float 10.00", L.F("#{0} — عهدة {1:N2}", 7, 10m));
            Assert.Equal("EGP", L.English("ج.م"));

            SeedService.LocalizeDefaultNames();
            using (var db = Db.Create())
            {
                Assert.Contains(db.Categories.Select(c => c.Name).ToList(), n => n == L.English("مشروبات"));
                // No role name may keep a character from the Arabic Unicode block U+0600–U+06FF.
                Assert.DoesNotContain(db.Roles.Select(r => r.Name).ToList(), n => Regex.IsMatch(n, "[\u0600-\u06FF]"));
            }

            // Back in Arabic the same names return.
            L.SetLanguage("ar");
            // Running LocalizeDefaultNames again after switching back restores the Arabic names.
            SeedService.LocalizeDefaultNames();
            using (var db = Db.Create())
                Assert.Contains(db.Categories.Select(c => c.Name).ToList(), n => n == "مشروبات");
        }
        finally { L.SetLanguage("ar"); }
    }

    [Fact]
    public void Every_text_the_source_translates_has_an_entry()
    {
        // root starts as this test file's path, then climbs parent folders until one holds a
        // Seldazo.Core folder.
        var root = SourceFile();
        while (!Directory.Exists(Path.Combine(root, "Seldazo.Core"))) root = Path.GetDirectoryName(root)!;
        using var stream = typeof(L).Assembly.GetManifestResourceStream("Seldazo.Core.Localization.en.json")!;
        var en = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;

        var missing = new List<string>();
        foreach (var dir in new[] { "Seldazo.Core/src", "Seldazo.App/src" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root, dir), "*.*", SearchOption.AllDirectories))
            {
                var text = File.ReadAllText(file);
                // .cs files go through CodeKeys and .xaml files through XamlKeys; any other file
                // adds no keys.
                IEnumerable<string> keys = file.EndsWith(".cs") ? CodeKeys(text)
                    : file.EndsWith(".xaml") ? XamlKeys(text) : [];
                // Each missing key is reported as "file name: key" so the failure shows where it
                // is used.
                missing.AddRange(keys.Where(k => !en.ContainsKey(k)).Select(k => Path.GetFileName(file) + ": " + k));
            }
        Assert.Empty(missing);
        // A key mapped to a blank value fails too, with the key as the message.
        Assert.All(en, e => Assert.False(string.IsNullOrWhiteSpace(e.Value), e.Key));
    }

    /// <summary>
    /// The compiler fills in path with this source file's full path at build time.
    /// </summary>
    private static string SourceFile([System.Runtime.CompilerServices.CallerFilePath] string path = "") => path;

    /// <summary>The literal first argument of each L.T / L.F call (and of bare T / F under `using static L`).</summary>
    private static IEnumerable<string> CodeKeys(string code)
    {
        // Bare T( and F( calls count only in files that import L statically.
        var bare = code.Contains("using static Seldazo.Core.Localization.L;");
        // The lookbehind rejects a match preceded by a letter, digit, underscore or dot. So Foo.T(
        // or xT( is skipped, while L.T( with an optional namespace prefix is captured in group 1.
        foreach (Match m in Regex.Matches(code, @"(?<![\w.])((?:Seldazo\.Core\.)?(?:Localization\.)?L\.)?[TF]\("))
        {
            // A bare call in a file without the static import belongs to some other T or F, so it
            // is skipped.
            if (!m.Groups[1].Success && !bare) continue;
            var key = new StringBuilder();
            int i = m.Index + m.Length;
            // any records whether at least one literal was read; without one there is no key.
            bool any = false;
            while (true)
            {
                while (i < code.Length && char.IsWhiteSpace(code[i])) i++;
                // If the first argument does not start with a plain quote, as with a variable or
                // an @ or $ string, reading stops.
                if (i >= code.Length || code[i] != '"') break;
                i = Literal(code, i + 1, key);
                any = true;
                while (i < code.Length && char.IsWhiteSpace(code[i])) i++;
                // A + between literals joins them into one key, so "a" + "b" yields "ab".
                if (i < code.Length && code[i] == '+') i++; else break;
            }
            // The key counts only if the literals make up the whole argument, ending at ) or a
            // comma. For example, T("a" + x) stops at x and yields nothing.
            if (any && (i >= code.Length || code[i] is ')' or ',')) yield return key.ToString();
        }
    }

    /// <summary>Reads a regular C# string literal after its opening quote; returns the index after the closing one.</summary>
    private static int Literal(string s, int i, StringBuilder sb)
    {
        // An escaped quote is consumed as the character after a backslash, so only an unescaped
        // quote ends the loop.
        for (; s[i] != '"'; i++)
        {
            if (s[i] != '\\') { sb.Append(s[i]); continue; }
            var c = s[++i];
            if (c == 'u') { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
            else sb.Append(c switch { 'n' => '\n', 't' => '\t', 'r' => '\r', '0' => '\0', _ => c });
        }
        return i + 1;
    }

    /// <summary>
    /// The quoted form {l:T 'text'} keeps the text as it is. The unquoted form takes everything up
    /// to } and trims it.
    /// </summary>
    private static IEnumerable<string> XamlKeys(string xaml) =>
        Regex.Matches(xaml, @"\{l:T\s+(?:'([^']*)'|([^}]*))\}")
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value.Trim());
}
