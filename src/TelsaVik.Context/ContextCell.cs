/*
 * Immutable record of one cell's column, header, value and Formula flag, which defaults to false.
 */
namespace TelsaVik.Context;

public sealed record ContextCell(int Column, string Header, string Value, bool Formula = false);
