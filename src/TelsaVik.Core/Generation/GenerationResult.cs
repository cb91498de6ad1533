namespace TelsaVik.Core.Generation;
/// <summary>
/// Generated text, its language and the usage the service reported.
/// </summary>
public sealed record GenerationResult(string Text, string Language, GenerationUsage? Usage);

/// <summary>
/// The daily and monthly quota a generation response reported, with the time the daily one resets.
/// </summary>
public sealed record GenerationUsage(int DailyLimit, int DailyRemaining, int MonthlyLimit, int MonthlyRemaining,
    DateTimeOffset ResetsAt);
