/*
 * Sorts generation failures by cause: account state, Pro device checks, input and context size,
 * quotas, AI availability, connectivity and server.
 */
namespace TelsaVik.Core.Generation;

public enum GenerationErrorKind
{
    SignedOut,
    ConsentRequired,
    AccountDisabled,
    ProDeviceLimit,
    ProDeviceIdentity,
    ProDeviceRevoked,
    SourceTooLong,
    InstructionTooLong,
    InstructionMissing,
    ContextTooLarge,
    ContextUnavailable,
    LimitReached,
    RateLimited,
    AiUnavailable,
    OutputTooLong,
    Offline,
    Server
}

/// <summary>
/// Recipient's four members have no explicit values, so they are numbered from zero.
/// </summary>
public enum Recipient
{
    Friend,
    Client,
    Work,
    Business
}
