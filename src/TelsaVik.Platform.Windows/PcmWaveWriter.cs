/*
 * Streams 16 kHz mono 16-bit samples into a WAV container up to a fixed duration. The constructor
 * reserves a zeroed 44-byte header, and Append writes samples after it and reports a level.
 * Dispose seeks back and fills in the header with the final sizes, so the stream must be seekable,
 * and Dispose also closes it.
 */
using System.Buffers.Binary;

namespace TelsaVik.Platform.Windows;

internal sealed class PcmWaveWriter : IDisposable
{
    private readonly Stream stream;
    private readonly long maximumSamples;

    private long samples;
    private bool finished;

    public PcmWaveWriter(Stream stream, TimeSpan maximumDuration)
    {
        this.stream = stream;
        // 30 seconds allow 480,000 samples.
        maximumSamples = (long)(maximumDuration.TotalSeconds * 16_000);
        stream.Write(stackalloc byte[44]);
    }

    public TimeSpan Duration => TimeSpan.FromSeconds(samples / 16_000d);

    public bool AtLimit => samples >= maximumSamples;

    public float Append(ReadOnlySpan<short> values)
    {
        if (finished)
        {
            return 0;
        }

        // Samples beyond the limit are dropped; once the writer is full, count is 0 and nothing is
        // written.
        var count = (int)Math.Min(values.Length, maximumSamples - samples);
        Span<byte> sample = stackalloc byte[2];
        var squared = 0d;
        for (var index = 0; index < count; index++)
        {
            BinaryPrimitives.WriteInt16LittleEndian(sample, values[index]);
            stream.Write(sample);
            var normalized = values[index] / 32768d;
            squared += normalized * normalized;
        }

        samples += count;
        // The level is the RMS times three, clamped to 0..1: a steady 4096 gives 0.125 RMS and a
        // level of 0.375, and 16384 gives 1.5, clamped to 1.
        return count == 0
            ? 0
            : Math.Clamp((float)Math.Sqrt(squared / count) * 3, 0, 1);
    }

    public void Dispose()
    {
        if (finished)
        {
            return;
        }

        finished = true;
        Span<byte> header = stackalloc byte[44];
        "RIFF"u8.CopyTo(header);
        // The RIFF size is the data bytes plus the 36 header bytes that follow this field; checked
        // throws OverflowException past the 32-bit limit.
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], checked((uint)(samples * 2 + 36)));
        "WAVEfmt "u8.CopyTo(header[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(header[20..], 1);
        BinaryPrimitives.WriteUInt16LittleEndian(header[22..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], 16_000);
        BinaryPrimitives.WriteUInt32LittleEndian(header[28..], 32_000);
        BinaryPrimitives.WriteUInt16LittleEndian(header[32..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header[34..], 16);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[40..], checked((uint)(samples * 2)));
        stream.Position = 0;
        stream.Write(header);
        stream.Flush();
        stream.Dispose();
    }
}
