namespace TelsaVik.Core.Authentication;

/// <summary>Carries the challenge metadata returned by the server.</summary>
public sealed record OtpChallengeState(string Email, string MaskedEmail, int CodeLength,
    DateTimeOffset ResendAvailableAt);
