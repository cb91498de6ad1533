/*
 * Sorts authentication failures by cause, from bad input and code problems to limits, delivery,
 * connectivity and server.
 */
namespace TelsaVik.Core.Authentication;

public enum AuthErrorKind
{
    InvalidEmail,
    InvalidCode,
    CodeExpired,
    CodeAlreadyUsed,
    TooManyAttempts,
    Cooldown,
    RateLimited,
    EmailDelivery,
    AccountDisabled,
    Offline,
    Server
}
