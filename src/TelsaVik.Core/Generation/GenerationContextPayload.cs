/*
 * Holds an optional profile and a list of reference strings sent as generation context.
 */
namespace TelsaVik.Core.Generation;

using System.Collections.Generic;

public sealed record GenerationContextPayload(string? Profile, IReadOnlyList<string> References);
