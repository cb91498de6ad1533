/*
 * Optional context and output limit; IsEmpty holds only when both are unset, as in None.
 */
namespace TelsaVik.Core.Generation;

public sealed record GenerationOptions(GenerationContextPayload? Context = null, int? OutputCharacterLimit = null)
{
    public static readonly GenerationOptions None = new GenerationOptions();

    public bool IsEmpty => Context is null && !OutputCharacterLimit.HasValue;
}
