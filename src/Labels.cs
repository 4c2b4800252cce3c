/*
 * Supplies interface text in the chosen language from an embedded JSON resource that maps language
 * codes to key/text tables, loaded once when the class is first used.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace Separatit;

sealed class Labels
{
    internal string Code { get; set; } = "en";

    static readonly Dictionary<string, Dictionary<string, string>> Translations = Load();

    internal static readonly (string Code, string Name)[] Languages =
    [
        ("en", "English"),
        ("zh-Hans", "简体中文"),
        ("zh-Hant", "繁體中文"),
        ("ja", "日本語"),
        ("ko", "한국어"),
        ("es", "Español"),
        ("fr", "Français"),
        ("de", "Deutsch"),
    ];

    static Dictionary<string, Dictionary<string, string>> Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Separatit.Assets.Strings.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(stream)!;
    }

    internal static string Preferred() => MixerWindow.SavedLanguage() ?? SystemLanguage();

    internal static string SystemLanguage()
    {
        var culture = CultureInfo.CurrentUICulture;
        var code = culture.TwoLetterISOLanguageName;
        // Chinese is split by script: zh-Hant names and the TW, HK and MO regions give zh-Hant,
        // and every other zh culture gives zh-Hans; any other language not listed in Languages
        // falls back to en.
        if (code == "zh")
            return culture.Name.StartsWith("zh-Hant") || culture.Name is "zh-TW" or "zh-HK" or "zh-MO"
                ? "zh-Hant" : "zh-Hans";
        return Languages.Any(language => language.Code == code) ? code : "en";
    }

    internal string Get(string key, params object[] args)
    {
        // Lookup falls back from the current code to English and then to the key itself, so a
        // missing entry shows its key instead of failing.
        var text = Translations.GetValueOrDefault(Code)?.GetValueOrDefault(key)
                   ?? Translations["en"].GetValueOrDefault(key)
                   ?? key;
        return args.Length == 0 ? text : string.Format(text, args);
    }
}
