/*
 * Immutable data shapes for the presentation layer: an account snapshot whose defaults describe a
 * signed-out state, a generation request, a keyed exception and the bar's phases.
 */
using TelsaVik.Core.Generation;

namespace TelsaVik.Presentation.Models;

/// <summary>
/// With no arguments this means not signed in, not ready, no consent, empty balance and 400 for
/// both limits.
/// </summary>
public sealed record AccountSnapshot(
    bool SignedIn = false,
    bool Ready = false,
    bool HasConsent = false,
    string? UserId = null,
    string? Email = null,
    string Balance = "",
    bool VoiceAvailable = false,
    bool ContextAvailable = false,
    bool SenderProfile = false,
    int SourceLimit = 400,
    int InstructionLimit = 400,
    string Provider = "OpenAI",
    long SessionGeneration = 0);

public sealed record GenerationRequest(
    string Source,
    string Instruction,
    Recipient Recipient,
    bool IsReply,
    bool Regenerate,
    string? InputLanguage,
    string? IdempotencyKey,
    GenerationOptions? Options);

/// <summary>
/// The key is also the exception message; both flags default to false.
/// </summary>
public sealed class QuickBarException(string key, bool retryable = false, Exception? inner = null, bool keySpent = false)
    : Exception(key, inner)
{
    public string Key { get; } = key;

    public bool Retryable { get; } = retryable;

    public bool KeySpent { get; } = keySpent;
}

public enum BarPhase { Editing, Generating, Result, Recording, Transcribing }
