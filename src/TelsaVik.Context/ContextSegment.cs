/*
 * Text chunk with a locator, optional Table, Name and Key, and a Cells list that defaults to
 * empty.
 */
namespace TelsaVik.Context;

public sealed record ContextSegment(string Text, string Locator)
{
    public string? Table { get; init; }

    public string? Name { get; init; }

    public string? Key { get; init; }

    public IReadOnlyList<ContextCell> Cells { get; init; } = Array.Empty<ContextCell>();
}
