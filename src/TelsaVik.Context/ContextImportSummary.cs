/*
 * Immutable tallies and notes from one import, set through init-only properties;
 * InternalColumnsSkipped starts as an empty list, not null.
 */
namespace TelsaVik.Context;

public sealed record ContextImportSummary
{
    public int Sheets { get; init; }

    public int Pages { get; init; }

    public int Rows { get; init; }

    public int FormulaValues { get; init; }

    public int FormulasSkipped { get; init; }

    public int HiddenSkipped { get; init; }

    public int Shortened { get; init; }

    public string? Encoding { get; init; }

    public IReadOnlyList<string> InternalColumnsSkipped { get; init; } = Array.Empty<string>();
}
