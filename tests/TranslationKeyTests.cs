/*
 * Scans the source tree's C# and XAML files for translation keys by text pattern and requires each
 * key to exist in both the English and the Turkish resource files. It then checks that switching
 * language picks the matching translations or falls back to the system language. The scanners look
 * at bracketed indexers, the first argument of known status calls, assignments to key-like names,
 * and XAML bindings to the translation source.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

// ApplyLanguage sets the process's culture, which tests running beside it would read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalreRo.Tests;

public class TranslationKeyTests
{
    static readonly string Source = Path.Combine(RepositoryRoot(), "src");

    /// <summary>
    /// Climbs from the test binary's folder, one parent at a time, until it reaches a directory
    /// that holds src.
    /// </summary>
    static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(directory.FullName, "src"))) directory = directory.Parent!;
        return directory.FullName;
    }

    /// <summary>The text from an opening bracket to its matching close.</summary>
    static string Balanced(string text, int open)
    {
        // One depth counter serves all three bracket kinds. For "x[a(b)]y" opened at index 1 it
        // returns "[a(b)]", and with no matching close it returns the rest of the text.
        int depth = 0;
        for (var i = open; i < text.Length; i++)
        {
            if (text[i] is '(' or '[' or '{') depth++;
            else if (text[i] is ')' or ']' or '}' && --depth == 0) return text[open..(i + 1)];
        }
        return text[open..];
    }

    /// <summary>String literals that are values rather than switch patterns ("a" => ...).</summary>
    static IEnumerable<string> Literals(string text) =>
        Regex.Matches(text, "\"([A-Za-z]+)\"(?!\\s*=>)").Select(m => m.Groups[1].Value);

    internal static HashSet<string> KeysUsedInSource()
    {
        var keys = new HashSet<string>();
        foreach (var file in Directory.GetFiles(Source, "*.cs", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(file);
            // The match ends at the opening bracket, so m.Index + m.Length - 1 points Balanced at
            // that bracket, and only letter-only literals inside it count.
            foreach (Match m in Regex.Matches(text, @"(Instance|strings)\["))
                keys.UnionWith(Literals(Balanced(text, m.Index + m.Length - 1)));
            // A call's first argument is the key; ternaries choose between keys.
            foreach (Match m in Regex.Matches(text, @"\b(SetLocalizedStatus|LogLocalizedStatus|ReportLocalizedVideoStatus|SetAudioStatus|SetClipboardResult|status\?\.Invoke)\("))
                keys.UnionWith(Literals(Balanced(text, m.Index + m.Length - 1).Split(',')[0]));
            // The value runs up to a semicolon, comma or brace and must be one whole literal or a
            // ternary between two literals. Group 0 is skipped and only the alternative that
            // matched yields values, so Message = ok ? "A" : "B" adds A and B.
            foreach (Match m in Regex.Matches(text, @"\b(WarningKey|Message|var key)\s*=\s*([^;,}]*)"))
                keys.UnionWith(Regex.Matches(m.Groups[2].Value, "^\"([A-Za-z]+)\"$|\\? \"([A-Za-z]+)\" : \"([A-Za-z]+)\"")
                    .SelectMany(x => x.Groups.Values.Skip(1)).Where(g => g.Success).Select(g => g.Value));
        }
        // In XAML the key is the word inside the brackets of a binding whose source is
        // TranslationSource.Instance.
        foreach (var file in Directory.GetFiles(Source, "*.xaml", SearchOption.AllDirectories))
            keys.UnionWith(Regex.Matches(File.ReadAllText(file), @"Binding \[(\w+)\], Source=\{x:Static local:TranslationSource\.Instance\}")
                .Select(m => m.Groups[1].Value));
        return keys;
    }

    /// <summary>
    /// Every data element's name attribute in the given resx file under Properties is one key.
    /// </summary>
    static HashSet<string> KeysIn(string resx) =>
        XDocument.Load(Path.Combine(Source, "Properties", resx)).Root!.Elements("data")
            .Select(d => (string)d.Attribute("name")!).ToHashSet();

    [Fact]
    public void EveryKeyTheSourceLooksUpIsInBothLanguages()
    {
        var used = KeysUsedInSource();
        // These known keys keep the scan honest: if the patterns stopped matching, the
        // empty-difference checks below would pass with nothing found.
        Assert.Contains("StatusPairingRemoved", used);
        Assert.Contains("USBWaitingShort", used);
        Assert.Contains("DriverInstallDone", used);
        Assert.Contains("UpdateCheck", used);
        Assert.Empty(used.Except(KeysIn("Resources.resx")));
        Assert.Empty(used.Except(KeysIn("Resources.tr.resx")));
    }

    [Fact]
    public void TheLanguageSettingPicksTheTranslationsOrTheSystemLanguage()
    {
        var source = TranslationSource.Instance;
        source.ApplyLanguage("tr");
        Assert.Equal("Kopyala", source["CompanionCopy"]);
        source.ApplyLanguage("en");
        Assert.Equal("Copy", source["CompanionCopy"]);
        // An unknown key comes back as the key itself.
        Assert.Equal("NoSuchKey", source["NoSuchKey"]);
        source.ApplyLanguage("system");
        Assert.Equal(TranslationSource.SystemLanguageCode, source.CurrentCulture.TwoLetterISOLanguageName);
        source.ApplyLanguage("tr");
        // Applying Turkish first shows that an unknown code resets to the system language instead
        // of keeping the previous one.
        source.ApplyLanguage("not a language");
        Assert.Equal(TranslationSource.SystemLanguageCode, source.CurrentCulture.TwoLetterISOLanguageName);
    }
}
