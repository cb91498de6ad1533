/*
 * Bundles a generation payload with its evidence and what was omitted or not found; PromptBytes is
 * set by initializer, not constructor.
 */
using TelsaVik.Core.Generation;
namespace TelsaVik.Context;
public sealed record ContextPlan(GenerationContextPayload Payload,IReadOnlyList<ContextEvidence> Evidence,int OmittedMatches,IReadOnlyList<string> OmittedProfileFields,IReadOnlyList<string> NotFound){public int PromptBytes{get;init;}}
