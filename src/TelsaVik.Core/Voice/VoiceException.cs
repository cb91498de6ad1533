/*
 * Carries a voice error kind and server code, reusing the wrapped exception's message.
 */
namespace TelsaVik.Core.Voice;

public sealed class VoiceException(VoiceErrorKind kind, Exception inner) : Exception(inner.Message, inner)
{
    public VoiceErrorKind Kind { get; } = kind;
    public string? ServerCode { get; init; }
}
