namespace TelsaVik.Core.Generation;

using System.Text.Json.Serialization;
using TelsaVik.Core.Networking;

/// <summary>
/// Generated text, its language and the usage the service reported.
/// </summary>
public sealed record GenerationResult(string Text, string Language, UsageDto Usage);
