/*
 * Looks up UI text in Russian, Kazakh or English from JSON resources embedded in assemblies. All
 * instances share one process-wide table, loaded lazily from a list of registered resources.
 * `Include` adds a source and replaces the lazy table, so only instances created afterwards see
 * the merged strings. A lookup falls back to Russian, then to the key itself.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace TelsaVik.Core.Localization;

public sealed class Localizer
{
    /// <summary>
    /// Maps key to language to text. Keys compare ordinally.
    /// </summary>
    private readonly FrozenDictionary<string, FrozenDictionary<UiLanguage, string>> strings;
    /// <summary>
    /// Guards `Sources` and the replacement of `Shared`.
    /// </summary>
    private static readonly Lock SourcesGate = new();
    private static readonly List<(Assembly Assembly, string ResourceName)> Sources = [
        (typeof(Localizer).Assembly, "TelsaVik.Core.Localization.strings.json")];
    private static Lazy<FrozenDictionary<string, FrozenDictionary<UiLanguage, string>>> Shared = new(Load);
    public Localizer(UiLanguage language)
    {
        Language = language;
        // `Value` may run `Load`, which enters this same gate again on this thread. `Lock` allows
        // this re-entry.
        using (SourcesGate.EnterScope())
            strings = Shared.Value;
    }
    public UiLanguage Language { get; }
    public string LanguageCode => Code(Language);
    /// <summary>
    /// Any value other than `Kk` or `En` maps to "ru".
    /// </summary>
    public static string Code(UiLanguage language) => language switch
    {
        UiLanguage.Kk => "kk",
        UiLanguage.En => "en",
        _ => "ru",
    };
    /// <summary>
    /// Any other culture, for example de-DE, gives Russian.
    /// </summary>
    public static UiLanguage FromCulture(CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(culture);
        if (culture.TwoLetterISOLanguageName == "kk") return UiLanguage.Kk;
        if (culture.TwoLetterISOLanguageName == "en") return UiLanguage.En;
        return UiLanguage.Ru;
    }
    public bool Contains(string key) => strings.ContainsKey(key);
    public string this[string key] => Get(key);
    /// <summary>
    /// Example: a key that has only Russian text returns that text for `En`. An unknown key, or one
    /// with neither the requested language nor Russian, returns the key itself.
    /// </summary>
    public string Get(string key) =>
        strings.TryGetValue(key, out var translations)
        ? translations.TryGetValue(Language, out var value) ? value
        : translations.GetValueOrDefault(UiLanguage.Ru, key)
        : key;
    /// <summary>
    /// Arguments are formatted with the UI language's culture, not the thread's current culture.
    /// </summary>
    public string Format(string key, params object[] args) =>
        string.Format(CultureInfo.GetCultureInfo(LanguageCode), Get(key), args);
    public IEnumerable<string> Keys => strings.Keys;
    public static void Include(Assembly assembly, string resourceName)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        using (SourcesGate.EnterScope())
        {
            // A pair that is already registered is ignored, so the table is not rebuilt.
            if (Sources.Exists(s => s.Assembly == assembly && s.ResourceName == resourceName))
                return;
            Sources.Add((assembly, resourceName));
            // Existing `Localizer` instances keep the table they already read.
            Shared = new Lazy<FrozenDictionary<string, FrozenDictionary<UiLanguage, string>>>(Load);
        }
    }
    private static FrozenDictionary<string, FrozenDictionary<UiLanguage, string>> Load()
    {
        (Assembly Assembly, string ResourceName)[] sources;
        // Loading iterates a snapshot, so a concurrent `Include` cannot change the list mid-load.
        using (SourcesGate.EnterScope()) sources = Sources.ToArray();
        var result = new Dictionary<string, FrozenDictionary<UiLanguage, string>>(StringComparer.Ordinal);
        foreach (var (assembly, resourceName) in sources)
        {
            // A missing resource throws. With the default `Lazy` mode, the exception is cached and
            // rethrown on later reads until `Include` replaces the lazy.
            using var stream = assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException(resourceName + " is not embedded in " + assembly.GetName().Name);
            // Later sources win per key.
            Merge(stream, result);
        }
        return result.ToFrozenDictionary(StringComparer.Ordinal);
    }
    static void Merge(Stream stream, Dictionary<string, FrozenDictionary<UiLanguage, string>> result)
    {
        using var document = JsonDocument.Parse(stream);
        // A resource without a root `strings` object makes `GetProperty` throw.
        foreach (var item in document.RootElement.GetProperty("strings").EnumerateObject())
        {
            var dictionary = new Dictionary<UiLanguage, string>();
            foreach (var (code, value) in new[] { ("ru", UiLanguage.Ru), ("kk", UiLanguage.Kk), ("en", UiLanguage.En) })
            {
                // Missing or non-string language entries are skipped.
                if (item.Value.TryGetProperty(code, out var translation)
                    && translation.ValueKind == JsonValueKind.String)
                    dictionary[value] = translation.GetString()!;
            }
            // Replaces the whole entry. A later resource that has only "en" for a key drops the
            // earlier Russian and Kazakh text for it.
            result[item.Name] = dictionary.ToFrozenDictionary();
        }
    }
}
