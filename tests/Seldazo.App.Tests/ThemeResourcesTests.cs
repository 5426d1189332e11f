/*
 * Reads the resource keys built into the app assembly and checks that every /Seldazo;component/
 * path named in App.xaml and AppTheme.cs is among them.
 */
using System.Collections;
using System.Resources;
using System.Text.RegularExpressions;
using Seldazo.App.Infrastructure;
using Xunit;

namespace Seldazo.App.Tests;

/// <summary>The start: each /Seldazo;component/… path that App.xaml and AppTheme load is in the built resources.</summary>
public class ThemeResourcesTests
{
    [Fact]
    public void The_theme_dictionaries_the_start_loads_are_built_under_their_names()
    {
        using var stream = typeof(ProductExcel).Assembly.GetManifestResourceStream("Seldazo.g.resources")!;
        using var reader = new ResourceReader(stream);
        var keys = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToHashSet();

        // Climbs from the test output folder until it reaches the folder holding Seldazo.sln,
        // under which the app's sources lie.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Seldazo.sln"))) root = root.Parent!;
        var src = Path.Combine(root.FullName, "Seldazo.App", "src");
        // The resource keys are lower case and compiled XAML is stored as .baml, so each matched
        // path is lowered and its .xaml ending swapped before the lookup.
        var paths = new[] { "App.xaml", "Infrastructure/AppTheme.cs" }
            .SelectMany(f => Regex.Matches(File.ReadAllText(Path.Combine(src, f)), @"/Seldazo;component/([^""]+)"))
            .Select(m => Regex.Replace(m.Groups[1].Value.ToLowerInvariant(), @"\.xaml$", ".baml"))
            .ToList();

        // Six paths are expected, so a lower count means the pattern missed some.
        Assert.Equal(6, paths.Count);
        Assert.All(paths, p => Assert.Contains(p, keys));
    }
}
