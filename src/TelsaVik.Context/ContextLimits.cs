/*
 * Sets context caps; defaults allow 1,500 profile and 4,000 reference characters.
 */
namespace TelsaVik.Context;

public sealed record ContextLimits(
    int ProfileCharacters = 1_500,
    int ReferenceCharacters = 4_000,
    int References = 8,
    int ContextBytes = 4_096,
    int InputTokenBudget = 4_096);
