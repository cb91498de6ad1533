/*
 * Signals a failed generation, using the kind's name as the message and carrying optional
 * init-only details such as a limit, reset time, retry delay and server code.
 */
namespace TelsaVik.Core.Generation;

using System;

public sealed class GenerationException(GenerationErrorKind kind, Exception? innerException = null)
    : Exception(kind.ToString(), innerException)
{
    public GenerationErrorKind Kind { get; } = kind;

    public int? Limit { get; init; }

    public DateTimeOffset? ResetsAt { get; init; }

    public TimeSpan? RetryAfter { get; init; }

    public bool KeySpent { get; init; }

    public string? ServerCode { get; init; }
}
