/*
 * Tests the Windows audio path. Pcm16MonoConverter takes raw capture bytes in a stated rate,
 * channel count, bit depth and sample kind and returns 16 kHz mono 16-bit samples. PcmWaveWriter
 * appends such samples to a stream as a WAV file, stops at a duration cap and returns a level for
 * each call. Floats and Shorts build the little-endian input bytes.
 */
using System.Buffers.Binary;
using System.Text;
using TelsaVik.Platform.Windows;
using Xunit;

namespace TelsaVik.Tests.Windows;

public class AudioTests
{
    private static byte[] Floats(params float[] values)
    {
        var bytes = new byte[values.Length * 4];
        for (var i = 0; i < values.Length; i++) BinaryPrimitives.WriteSingleLittleEndian(bytes.AsSpan(i * 4), values[i]);
        return bytes;
    }

    private static byte[] Shorts(params short[] values)
    {
        var bytes = new byte[values.Length * 2];
        for (var i = 0; i < values.Length; i++) BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), values[i]);
        return bytes;
    }

    /// <summary>
    /// The rows refuse a zero rate, zero or 33 channels, 8-bit integers, and float samples at 16 or
    /// 24 bits.
    /// </summary>
    [Theory]
    [InlineData(0, 1, 16, false)]
    [InlineData(16_000, 0, 16, false)]
    [InlineData(16_000, 33, 16, false)]
    [InlineData(16_000, 1, 8, false)]
    [InlineData(16_000, 1, 16, true)]
    [InlineData(16_000, 1, 24, true)]
    public void ConverterRefusesFormatsItCannotRead(int rate, int channels, int bits, bool floating) =>
        Assert.Throws<InvalidDataException>(() => new Pcm16MonoConverter(rate, channels, bits, floating));

    [Fact]
    public void ConverterDownmixesIntegerAndFloatInput()
    {
        // 16-bit stereo; the trailing partial frame is dropped.
        var pcm16 = new Pcm16MonoConverter(16_000, 2, 16, false);
        // Each frame averages its channels: (16384, −16384) gives 0 and (16384, 16384) gives
        // 16384. The three loose bytes do not fill a 4-byte frame.
        Assert.Equal([0, 16384, -32768], pcm16.Convert([.. Shorts(16384, -16384, 16384, 16384, -32768, -32768), 1, 2, 3], false));
        // With silent set, the frame count is kept but every sample is zero.
        Assert.Equal([0, 0], pcm16.Convert(Shorts(16384, 16384, 100, 100), silent: true));

        // 24-bit mono: sign extension of 0x800000 and 0x400000.
        var pcm24 = new Pcm16MonoConverter(16_000, 1, 24, false);
        Assert.Equal([-32768, 16384], pcm24.Convert([0x00, 0x00, 0x80, 0x00, 0x00, 0x40], false));

        var pcm32 = new Pcm16MonoConverter(16_000, 1, 32, false);
        // A 32-bit integer keeps its high 16 bits, so 0x40000000 becomes 0x4000 = 16384.
        Assert.Equal([16384], pcm32.Convert(BitConverter.GetBytes(0x4000_0000), false));

        // Float is clamped to ±1 per channel, and a full 1.0 saturates at 32767.
        var mono = new Pcm16MonoConverter(16_000, 1, 32, true);
        // The last value is 0.25 × 32768 = 8192.
        Assert.Equal([32767, 32767, -32768, 8192], mono.Convert(Floats(1f, 2f, -3f, 0.25f), false));
    }

    [Fact]
    public void ConverterSilencesNonFiniteFrames()
    {
        var stereo = new Pcm16MonoConverter(16_000, 2, 32, true);
        // The first two frames each hold a NaN and become 0. In the third frame the infinite
        // channel is clamped to 1 and averaged with 0, giving 0.5 × 32768 = 16384.
        Assert.Equal([0, 0, 16384], stereo.Convert(Floats(float.NaN, 0.5f, 0.5f, float.NaN, float.PositiveInfinity, 0f), false));
    }

    [Fact]
    public void ConverterResamples48kHzTo16kHz()
    {
        // One second of a 1 kHz sine at half scale, in 10 ms stereo packets as WASAPI sends them.
        var converter = new Pcm16MonoConverter(48_000, 2, 32, true);
        var output = new List<short>();
        for (var packet = 0; packet < 100; packet++)
        {
            var samples = new float[960];
            for (var frame = 0; frame < 480; frame++)
                samples[2 * frame] = samples[2 * frame + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 1000 * (packet * 480 + frame) / 48_000f);
            output.AddRange(converter.Convert(Floats(samples), false));
        }

        // A third of 48,000 input frames is 16,000 samples; up to 200 fewer are tolerated.
        Assert.InRange(output.Count, 15_800, 16_000);
        // Only the second half-second is measured, away from the start of the stream.
        var tail = output.Skip(8_000).Take(8_000).ToArray();
        var rms = Math.Sqrt(tail.Average(s => (double)s * s));
        // A sine at half scale has an RMS of 0.5 × 32768 / √2 ≈ 11585, and the check allows 5%
        // either way.
        Assert.InRange(rms, 0.5 * 32768 / Math.Sqrt(2) * 0.95, 0.5 * 32768 / Math.Sqrt(2) * 1.05);
        var crossings = tail.Zip(tail.Skip(1)).Count(p => p.First < 0 != p.Second < 0);
        // A 1 kHz tone changes sign twice per cycle, so half a second gives about 1000 crossings.
        Assert.InRange(crossings, 990, 1010);
    }

    [Fact]
    public void WriterFillsTheHeaderOnDispose()
    {
        var stream = new MemoryStream();
        var writer = new PcmWaveWriter(stream, TimeSpan.FromSeconds(1));
        writer.Append([1000, -1000, 32767]);
        Assert.Equal(TimeSpan.FromSeconds(3 / 16_000d), writer.Duration);
        writer.Dispose();

        var wav = stream.ToArray();
        // 44 header bytes plus three 2-byte samples make 50. The RIFF size at offset 4 is the
        // total less its first 8 bytes, 42, and the data size at offset 40 is 6.
        Assert.Equal(50, wav.Length);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
        Assert.Equal(42u, BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(4)));
        Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
        Assert.Equal([16, 0, 0, 0, 1, 0, 1, 0, 0x80, 0x3E, 0, 0, 0, 0x7D, 0, 0, 2, 0, 16, 0], wav[16..36]);
        Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal(6u, BinaryPrimitives.ReadUInt32LittleEndian(wav.AsSpan(40)));
        Assert.Equal(Shorts(1000, -1000, 32767), wav[44..]);
        // After disposal, Append writes nothing and returns 0.
        Assert.Equal(0, writer.Append([5]));
    }

    [Fact]
    public void WriterStopsAtItsCap()
    {
        var stream = new MemoryStream();
        using (var writer = new PcmWaveWriter(stream, TimeSpan.FromMilliseconds(1)))
        {
            // A 1 ms cap at 16 kHz is 16 samples. These 10 stay under it, and only 6 of the next
            // 10 fit, giving 32 data bytes.
            writer.Append(new short[10]);
            Assert.False(writer.AtLimit);
            writer.Append(Enumerable.Repeat((short)16384, 10).ToArray());
            Assert.True(writer.AtLimit);
            Assert.Equal(0, writer.Append([16384]));
        }

        Assert.Equal(44 + 32, stream.ToArray().Length);
    }

    [Theory]
    [InlineData(0, 0f)]
    [InlineData(6554, 0.6f)]       // RMS 0.2 reads as 0.6
    [InlineData(16384, 1f)]        // RMS 0.5 is past full scale
    public void WriterLevelIsThreeTimesTheRms(short value, float level)
    {
        using var writer = new PcmWaveWriter(new MemoryStream(), TimeSpan.FromSeconds(1));
        Assert.Equal(level, writer.Append(Enumerable.Repeat(value, 160).ToArray()), 3);
        // An empty append reports level 0.
        Assert.Equal(0f, writer.Append([]));
    }
}
