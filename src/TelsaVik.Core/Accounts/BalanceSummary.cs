namespace TelsaVik.Core.Accounts;

/// <summary>
/// The account's current balance, flattened from the gateway's nested response.
/// <see cref="WelcomeRemaining"/> is nullable rather than defaulted to zero: null
/// means the value is absent, while zero means genuinely used up.
/// </summary>
public sealed record BalanceSummary(
    string PlanCode,
    string PlanName,
    bool IsUnlimited,
    int RemainingTotal,
    int RemainingToday,
    int DailyLimit,
    int? WelcomeRemaining,
    int? WelcomeTotal,
    int Credits,
    DateTimeOffset? ResetsAt)
{
    /// <summary>True when no capacity remains — replies are blocked until credit or reset.</summary>
    public bool IsExhausted => !IsUnlimited && RemainingTotal <= 0;
}
