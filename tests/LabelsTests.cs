/*
 * Checks the strings table the window reads through Labels: each language code gets its own text,
 * and every table carries every English key with the same format placeholders.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Separatit.Tests;

public class LabelsTests
{
    /// <summary>
    /// Reads the embedded resource as code → key → text.
    /// </summary>
    static Dictionary<string, Dictionary<string, string>> Tables()
    {
        using var stream = typeof(Labels).Assembly.GetManifestResourceStream("Separatit.Assets.Strings.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    }

    [Fact]
    public void EachLanguageCodeGetsItsOwnText()
    {
        var tables = Tables();
        foreach (var (code, _) in Labels.Languages)
        {
            var text = new Labels { Code = code }.Get("language");
            Assert.Equal(tables[code]["language"], text);
            // A non-English table that still held the English word would fail here.
            if (code != "en") Assert.NotEqual(tables["en"]["language"], text);
        }
    }

    [Fact]
    public void EveryTableHasEveryEnglishKeyWithItsPlaceholders()
    {
        var tables = Tables();
        // Collects every {…} token and sorts them, so a translation may reorder them: "{1} of {0}"
        // and "{0}, {1}" both give "{0} {1}".
        static string Placeholders(string text) => string.Join(" ", Regex.Matches(text, @"\{[^}]*\}").Select(m => m.Value).Order());
        // The tables must match Labels.Languages exactly, with none missing and none extra.
        Assert.Equal(Labels.Languages.Select(language => language.Code).Order(), tables.Keys.Order());
        foreach (var (code, table) in tables)
            foreach (var (key, english) in tables["en"])
            {
                Assert.True(table.ContainsKey(key), $"{code} lacks {key}");
                Assert.Equal(Placeholders(english), Placeholders(table[key]));
            }
    }
}
