/*
 * Value types for clipboard reads and recorded audio, plus an exception that wraps a capture
 * error.
 */
namespace TelsaVik.Presentation.Platform;

public sealed record CopiedText(string Text, uint SequenceNumber, DateTimeOffset ObservedAt);

public readonly record struct CopiedTextResult(CopiedTextStatus Status, CopiedText? Copied)
{
    /// <summary>
    /// Status None with no copied text.
    /// </summary>
    public static CopiedTextResult None => new(CopiedTextStatus.None, null);
}

/// <summary>
/// The message is the error value's ToString text.
/// </summary>
public sealed class VoiceCaptureException(VoiceCaptureError error) : Exception(error.ToString())
{
    public VoiceCaptureError Error { get; } = error;
}

public sealed record RecordedAudio(string FilePath, TimeSpan Duration, string ContentType, string FileName);
