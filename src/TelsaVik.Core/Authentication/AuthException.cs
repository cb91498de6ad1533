namespace TelsaVik.Core.Authentication;

/// <summary>Identifies a stable login failure for the UI and tests. It intentionally carries no provider body.</summary>
public sealed class AuthException(AuthErrorKind kind, int? cooldownSeconds = null, Exception? innerException = null)
    : Exception(kind.ToString(), innerException)
{
    public AuthErrorKind Kind { get; } = kind;
    /// <summary>
    /// Null when the failure carries no cooldown.
    /// </summary>
    public int? CooldownSeconds { get; } = cooldownSeconds;
}
