/*
 * Turns raw interleaved PCM packets from a capture device into 16 kHz mono 16-bit samples. The
 * constructor checks the format once and, for any rate other than 16 kHz, builds one resampler
 * that every Convert call feeds. Convert decodes each frame to a float, averages the channels,
 * resamples when needed, then scales back to short.
 */
using System.Buffers.Binary;
using NAudio.Dsp;

namespace TelsaVik.Platform.Windows;

internal sealed class Pcm16MonoConverter
{
    private readonly int sampleRate;
    private readonly int channels;
    private readonly int bits;
    private readonly bool floatingPoint;
    private readonly WdlResampler resampler;

    public Pcm16MonoConverter(int sampleRate, int channels, int bits, bool floatingPoint)
    {
        // Accepted input is 16-, 24- or 32-bit integer, or 32-bit float, with 1 to 32 channels;
        // float at 16 or 24 bits throws.
        if (sampleRate <= 0 || channels is < 1 or > 32 || bits is not (16 or 24 or 32) ||
            floatingPoint && bits != 32)
        {
            throw new InvalidDataException("Unsupported input format.");
        }

        this.sampleRate = sampleRate;
        this.channels = channels;
        this.bits = bits;
        this.floatingPoint = floatingPoint;
        if (sampleRate != 16_000)
        {
            resampler = new WdlResampler();
            resampler.SetMode(true, 2, false, 64, 32);
            resampler.SetFeedMode(true);
            resampler.SetRates(sampleRate, 16_000);
        }
    }

    public short[] Convert(ReadOnlySpan<byte> bytes, bool silent)
    {
        var bytesPerSample = bits / 8;
        var frameSize = channels * bytesPerSample;
        // A trailing partial frame is dropped: stereo 16-bit has a 4-byte frame, so 10 bytes give
        // 2 frames.
        var frames = bytes.Length / frameSize;
        var mono = new float[frames];
        for (var frame = 0; frame < frames; frame++)
        {
            var value = 0f;
            // Silent packets still yield one zero per frame, so the output length matches the
            // packet.
            if (!silent)
            {
                for (var channel = 0; channel < channels; channel++)
                {
                    var sample = bytes.Slice(frame * frameSize + channel * bytesPerSample);
                    // Each format is scaled to about -1..1, and float input is clamped to that
                    // range. The 24-bit case sign-extends by shifting the three bytes to the top
                    // of an int and back: FF FF FF becomes -1, giving -1/8388608.
                    value += floatingPoint && bits == 32
                        ? Math.Clamp(BinaryPrimitives.ReadSingleLittleEndian(sample), -1, 1)
                        : bits switch
                        {
                            16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                            24 => (((sample[0] | sample[1] << 8 | sample[2] << 16) << 8) >> 8) / 8_388_608f,
                            32 => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2_147_483_648f,
                            _ => throw new InvalidDataException("Unsupported input format.")
                        };
                }

                value /= channels;
            }

            // NaN or infinity becomes silence before it reaches the resampler or the rounding
            // below.
            mono[frame] = float.IsFinite(value) ? value : 0;
        }

        ReadOnlySpan<float> source = mono;
        if (resampler is not null && frames > 0)
        {
            // In feed mode the resampler is expected to take every input frame; any other count
            // throws.
            if (resampler.ResamplePrepare(frames, 1, out var input) != frames)
            {
                throw new InvalidDataException("Resampler rejected the device packet.");
            }

            mono.AsSpan().CopyTo(input);
            // Room for the rate-scaled count plus 128 spare slots: 480 frames at 48 kHz give 160 +
            // 128 = 288.
            var output = new float[(int)Math.Ceiling(frames * 16_000d / sampleRate) + 128];
            var produced = resampler.ResampleOut(output, frames, output.Length, 1);
            source = output.AsSpan(0, produced);
        }

        var result = new short[source.Length];
        for (var index = 0; index < result.Length; index++)
        {
            // Scaling by 32768 and then clamping maps 1.0 to 32767, -1.0 to -32768 and 0.5 to
            // 16384.
            result[index] = (short)Math.Clamp((int)MathF.Round(source[index] * 32768), short.MinValue, short.MaxValue);
        }

        return result;
    }
}
