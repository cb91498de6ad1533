namespace TelsaVik.Core.Generation;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using TelsaVik.Core.Networking;

/// <summary>
/// Optional profile text plus reference strings sent as context for a generation.
/// </summary>
public sealed record GenerationContextPayload(string? Profile, IReadOnlyList<string> References);
