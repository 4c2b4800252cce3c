/*
 * Labels' language choice and lookup fallbacks, and the overload message built through them.
 */
using System.Globalization;

namespace Separatit.Tests;

public class LabelsRulesTests
{
    [Fact]
    public void SystemLanguageFollowsTheUiCulture()
    {
        // The UI culture is restored in finally so that later tests on this thread see the
        // original.
        var saved = CultureInfo.CurrentUICulture;
        try
        {
            string For(string name)
            {
                CultureInfo.CurrentUICulture = new CultureInfo(name);
                return Labels.SystemLanguage();
            }
            // Taiwan, Hong Kong and the Hant script map to Traditional, and mainland China and
            // Singapore to Simplified; de-DE reduces to its language, and ru-RU falls to English.
            Assert.Equal(["zh-Hant", "zh-Hant", "zh-Hant", "zh-Hans", "zh-Hans", "de", "en"],
                new[] { "zh-TW", "zh-HK", "zh-Hant", "zh-CN", "zh-SG", "de-DE", "ru-RU" }.Select(For).ToArray());
        }
        finally { CultureInfo.CurrentUICulture = saved; }
    }

    [Fact]
    public void LookupFallsBackToEnglishThenToTheKey()
    {
        var english = new Labels().Get("separationOverload");
        Assert.StartsWith("{0} could not keep up", english);
        // An unknown code yields the English text, and a key absent everywhere comes back as the
        // key itself.
        Assert.Equal(english, new Labels { Code = "xx" }.Get("separationOverload"));
        Assert.NotEqual(english, new Labels { Code = "de" }.Get("separationOverload"));
        Assert.Equal("noSuchKey", new Labels { Code = "de" }.Get("noSuchKey"));
    }

    [Fact]
    public void OverloadDescribesItsFigures()
    {
        var saved = CultureInfo.CurrentCulture;
        try
        {
            // The invariant culture fixes the number format: 1234.4 is printed as 1234, 5.26 as
            // 5.3 and 10 as 10.0.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("GPU X could not keep up: 1234 ms of audio missing (p95 5.3 ms, budget 10.0 ms).",
                new SeparationOverload("GPU X", 1234.4, 5.26, 10).Describe(new Labels()));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
