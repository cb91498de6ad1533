/*
 * Reports the current UTC time; Instance is the shared default clock.
 */
namespace TelsaVik.Core.Infrastructure;

public sealed class SystemClock : IClock
{
    public static readonly SystemClock Instance = new SystemClock();

    public DateTimeOffset Now => DateTimeOffset.UtcNow;
}
