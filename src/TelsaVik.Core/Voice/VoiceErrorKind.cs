/*
 * Sorts voice failures by cause: input too short or too large, connectivity, account, Pro device,
 * quota and server.
 */
namespace TelsaVik.Core.Voice;

public enum VoiceErrorKind
{
    TooShort,
    TooLarge,
    Offline,
    SignedOut,
    Unavailable,
    LimitReached,
    RateLimited,
    ConsentRequired,
    AccountDisabled,
    ProDeviceLimit,
    ProDeviceIdentity,
    ProDeviceRevoked,
    Server
}
