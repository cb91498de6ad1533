/*
 * Checks the string table embedded in the presentation assembly. Every entry must carry Russian,
 * Kazakh and English text with matching placeholders, and Localizer must format from the table
 * once it is included.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using TelsaVik.Core.Localization;
using TelsaVik.Presentation.Models;
using Xunit;

namespace TelsaVik.Tests.Presentation;

public class StringTableTests
{
    const string Resource = "TelsaVik.Presentation.Localization.strings.json";

    [Fact]
    public void EveryEntryHasThreeLanguagesWithTheSameArguments()
    {
        using var stream = typeof(QuickBarViewModel).Assembly.GetManifestResourceStream(Resource)!;
        using var json = JsonDocument.Parse(stream);

        foreach (var entry in json.RootElement.GetProperty("strings").EnumerateObject())
        {
            var texts = new[] { "ru", "kk", "en" }.Select(code => entry.Value.GetProperty(code).GetString()!).ToArray();
            Assert.All(texts, text => Assert.False(string.IsNullOrWhiteSpace(text), entry.Name));
            // Placeholders are sorted per language, so "{1} of {0}" and "{0} of {1}" both give
            // "{0},{1}" and count as equal. Only single-digit indices are matched.
            var arguments = texts.Select(text => string.Join(",", Regex.Matches(text, @"\{\d\}").Select(m => m.Value).Order())).Distinct();
            Assert.Single(arguments);
        }
    }

    [Fact]
    public void LocalizerFormatsIncludedTable()
    {
        // Include is called on the class, not on an instance, and it runs before the Kazakh
        // localizer that reads the table is built.
        Localizer.Include(typeof(QuickBarViewModel).Assembly, Resource);
        var l = new Localizer(UiLanguage.Kk);

        Assert.Equal("Қалды: 12", l.Format("balance.remaining", 12));
        Assert.Equal("3/400", l.Format("bar.counter", 3, 400));
        Assert.Contains("OpenAI", l.Format("consent.body", "OpenAI"));
    }
}
