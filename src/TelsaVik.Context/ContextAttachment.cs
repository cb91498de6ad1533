/*
 * Defines the records for imported context documents and a user profile, and checks that profile
 * fields and attachment metadata stay within the importer's limits. Most lengths are counted in
 * Unicode scalar values (runes) by ContextText. The profile name is the exception: it is counted
 * in grapheme clusters. ContextText also rebuilds strings rune by rune and folds text for
 * comparison that ignores case and accents.
 */
namespace TelsaVik.Context;

public sealed record ContextAttachment(
    Guid Id,
    string Name,
    ContextDocumentFormat Format,
    DateTimeOffset ImportedAt,
    long SourceBytes,
    string Sha256,
    long StoredBytes,
    int SegmentCount,
    int TextCharacters,
    ContextImportSummary Summary);

public sealed record ContextDocument(
    ContextAttachment Attachment,
    IReadOnlyList<ContextSegment> Segments);

public sealed record ContextProfile
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string Role { get; init; } = "personal";
    public string Instructions { get; init; } = "";
    public string CommunicationStyle { get; init; } = "";
    public string PersonName { get; init; } = "";
    public string Occupation { get; init; } = "";
    public string Company { get; init; } = "";
    public string Industry { get; init; } = "";
    public string Policies { get; init; } = "";
    public string Products { get; init; } = "";
    public string Services { get; init; } = "";
    public string Description { get; init; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;
    public IReadOnlyList<ContextAttachment> Attachments { get; init; } = [];

    public void Validate()
    {
        // The name may have at most 80 user-perceived characters, so "e" followed by a combining
        // accent counts as one. Role must match "personal" or "business" exactly, in lowercase.
        // Each attachment needs a distinct non-empty Id and a name without '/' or '\'.
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Name) || new System.Globalization.StringInfo(Name.Trim()).LengthInTextElements > 80
            || Role is not ("personal" or "business")
            || Attachments is null || Attachments.Count > 8
            || Attachments.Any(a => a is null || a.Id == Guid.Empty || string.IsNullOrWhiteSpace(a.Name)
                || a.Name.IndexOfAny(['/', '\\']) >= 0 || a.SourceBytes < 0 || a.SourceBytes > DocumentImporter.MaxSourceBytes
                || a.StoredBytes < 0 || a.StoredBytes > DocumentImporter.MaxStoredBytes || a.SegmentCount < 0 || a.SegmentCount > DocumentImporter.MaxSegments)
            || Attachments.Select(a => a.Id).Distinct().Count() != Attachments.Count)
            throw new ArgumentException("Invalid context profile.");
        // The first field over its limit throws, and null fields are rejected too, since an init
        // accessor can set null.
        foreach (string value in new[] { Instructions, Policies, Products, Services, Description }) Check(value, 4_000);
        foreach (string value in new[] { PersonName, Occupation, Company, Industry }) Check(value, 120);
        Check(CommunicationStyle, 300);
    }

    static void Check(string? value, int limit)
    {
        // Counting runes means an emoji outside the Basic Multilingual Plane counts as 1, not 2.
        if (value is null || ContextText.Runes(value) > limit)
            throw new ArgumentException("Profile field exceeds its character limit.");
    }
}

internal static class ContextText
{
    public static int Runes(string value) => value.EnumerateRunes().Count();
    /// <summary>
    /// A negative count clamps to 0 and yields an empty string; cutting on rune boundaries never
    /// splits a surrogate pair.
    /// </summary>
    public static string Take(string value, int runes) =>
        string.Concat(value.EnumerateRunes().Take(Math.Max(0, runes)).Select(r => r.ToString()));

    /// <summary>
    /// EnumerateRunes yields U+FFFD for a lone surrogate, so the result is well-formed UTF-16.
    /// </summary>
    public static string Valid(string text) => string.Concat(text.EnumerateRunes().Select(r => r.ToString()));
    /// <summary>
    /// A null separator splits on any whitespace, so "  a \n b " becomes "a b".
    /// </summary>
    public static string Compact(string text) => string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public static string Normalize(string text)
    {
        var sb = new System.Text.StringBuilder();
        // FormKD turns "É" into "E" plus a combining acute, and "ﬁ" into "fi". Dropping nonspacing
        // marks and lowercasing then leaves "e".
        foreach (System.Text.Rune rune in Valid(text).Normalize(System.Text.NormalizationForm.FormKD).EnumerateRunes())
            if (System.Text.Rune.GetUnicodeCategory(rune) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(System.Text.Rune.ToLowerInvariant(rune));
        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
}
