using System.Text.RegularExpressions;
using AppAnimation2d.App.Localization;
using AppAnimation2d.Core;
using AppAnimation2d.Core.Import;
using AppAnimation2d.Core.Nodes;
using AppAnimation2d.Core.Perspective;

namespace AppAnimation2d.Tests;

// Job: every label the program shows reads from the string table, in Spanish and in English.
public class StringsTests
{
    private static readonly string AppFolder = Path.Combine(RepositoryRoot(), "001_AppAnimation2dApp");

    private static string RepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "AppAnimation2d.sln"))) dir = dir.Parent;
        return dir!.FullName;
    }

    // Keys written out in the code: Loc.T/F/Has("key"), Loc.Instance["key"], new T/TipExtension("key"), a panel header's
    // ToolButton("glyph", "key"), and {loc:T key} in XAML (or only the XAML of the views named).
    private static IEnumerable<string> LiteralKeys(params string[] views)
    {
        var code = new Regex(@"(?:Loc\.(?:T|F|Has)\(|Loc\.Instance\[|new (?:T|Tip)Extension\(|TipComposer\.For\(|ToolButton\(""[^""]*"", )""([a-z0-9][a-z0-9._-]*)""");
        var xaml = new Regex(@"\{(?:loc|l|lang|t):(?:T|Tip) (?:Key=)?'?([a-z0-9][a-z0-9._-]*)");
        foreach (var file in Directory.EnumerateFiles(AppFolder, "*.*", SearchOption.AllDirectories))
        {
            // Generated XAML code and obj output are skipped, so only source files count.
            if (file.Contains("CompiledAvaloniaXaml") || file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")) continue;
            if (views.Length > 0 && !views.Contains(Path.GetFileName(file))) continue;
            // .cs files are read with the code pattern and .axaml files with the XAML one. Any
            // other file is ignored.
            var pattern = file.EndsWith(".cs") ? code : file.EndsWith(".axaml") ? xaml : null;
            if (pattern is null) continue;
            foreach (Match match in pattern.Matches(File.ReadAllText(file)))
                if (!match.Groups[1].Value.EndsWith('.')) yield return match.Groups[1].Value;
        }
    }

    [Fact]
    public void EveryKeyTheCodeNames_HasBothTexts()
    {
        // A key is missing if it has no entry or if either language's text is blank.
        var missing = LiteralKeys().Distinct()
            .Where(key => !Strings.All.TryGetValue(key, out var text) || string.IsNullOrWhiteSpace(text.es) || string.IsNullOrWhiteSpace(text.en))
            .Order().ToList();
        Assert.Empty(missing);
    }

    // {loc:T key} passes no values: a key the colour, puppeteer, inspector and timeline panels name must have no {0} left to fill.
    [Fact]
    public void EveryKeyTheseFourPanelsName_HasNoPlaceholder()
    {
        // Matches {0} and formatted forms such as {1:0.0}.
        var placeholder = new Regex(@"\{\d+[^}]*\}");
        var unfilled = LiteralKeys("ColorPanel.axaml", "PuppeteerPanel.axaml", "InspectorView.axaml", "TimelinePanel.axaml").Distinct()
            .Where(key => Strings.All.TryGetValue(key, out var text) && placeholder.IsMatch(text.en)).Order().ToList();
        Assert.Empty(unfilled);
    }

    // Keys the code builds from an enum's name: an enum with aliases may print any of a value's names.
    public static TheoryData<string, Type> EnumKeys => new()
    {
        { "tool.", typeof(ToolKind) },
        { "node.kind.", typeof(NodeKind) },
        { "node.reject.", typeof(ConnectResult) },
        { "blur.mode.", typeof(BlurMode) },
        { "effect.kind.", typeof(EffectKind) },
        { "tip.persp.kind.", typeof(PerspectiveKind) },
        { "vector.error.", typeof(VectorImportError) },
    };

    [Theory]
    [MemberData(nameof(EnumKeys))]
    public void EveryNameOfAnEnumTheCodeBuildsKeysFrom_HasItsKey(string prefix, Type type)
    {
        // Each key is the prefix plus the lower-cased enum name, e.g. ToolKind.Morph gives
        // "tool.morph".
        var missing = Enum.GetNames(type).Select(name => prefix + name.ToLowerInvariant())
            .Where(key => !Strings.All.ContainsKey(key)).ToList();
        Assert.Empty(missing);
    }

    [Fact]
    public void BothTexts_HoldTheSamePlaceholders()
    {
        // The placeholder indices are compared as sorted lists. The two languages may place them
        // in different orders, but each index must appear the same number of times in both.
        var placeholder = new Regex(@"\{(\d+)[^}]*\}");
        var mismatched = Strings.All
            .Where(entry => !placeholder.Matches(entry.Value.es).Select(m => m.Groups[1].Value).Order()
                .SequenceEqual(placeholder.Matches(entry.Value.en).Select(m => m.Groups[1].Value).Order()))
            .Select(entry => entry.Key).ToList();
        Assert.Empty(mismatched);
    }
}
