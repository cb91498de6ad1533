using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using TelsaVik.Core.Installations;
using TelsaVik.Core.Networking;

namespace TelsaVik.Core.Voice;

/// <summary>
/// Wraps a service or validation failure with a user-facing kind; the message is taken from the
/// inner exception.
/// </summary>
public sealed class VoiceException(VoiceErrorKind kind, Exception inner) : Exception(inner.Message, inner)
{
    public VoiceErrorKind Kind { get; } = kind;
    public string? ServerCode { get; init; }
}
