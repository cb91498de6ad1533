/*
 * Exception carrying an import error code and an optional detail string, turning them into a
 * readable message and a localisation key.
 */
namespace TelsaVik.Context;

/// <summary>
/// The base message adds the detail in parentheses only when it is non-empty.
/// </summary>
public sealed class ContextImportException(ContextImportError error, string detail = "", Exception? inner = null)
    : Exception($"Document import failed: {error}{(detail.Length > 0 ? " (" + detail + ")" : "")}.", inner)
{
    public ContextImportError Error { get; } = error;

    public string Detail { get; } = detail;

    /// <summary>Localisation key of the error; a malformed CSV quote gets its own key.</summary>
    public string MessageKey => "context.import.error." +
        (Error == ContextImportError.Malformed && Detail?.StartsWith("csv_quote", StringComparison.Ordinal) == true
            ? "csv_quote"
            : ToSnake(Error.ToString()));

    /// <summary>
    /// Lowercases the text and puts an underscore before each uppercase letter after the first, so
    /// "TooLarge" becomes "too_large".
    /// </summary>
    private static string ToSnake(string text) =>
        string.Concat(text.Select((c, i) => char.IsUpper(c) && i > 0
            ? "_" + char.ToLowerInvariant(c)
            : char.ToLowerInvariant(c).ToString()));
}
