using System.Diagnostics;
using System.Runtime.Versioning;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using TelsaVik.Presentation.Platform;

namespace TelsaVik.Platform.Windows;

/// <summary>
/// Records the default microphone into a temporary 16 kHz mono WAV file. Packets arrive on
/// NAudio's capture thread, so Level and Stopped are raised there.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsVoiceRecorder : IVoiceRecorder
{
    private const int AccessDenied = unchecked((int)0x80070005);
    private const int NotFound = unchecked((int)0x80070490);
    private const int DeviceInvalidated = unchecked((int)0x88890004);

    private readonly Lock gate = new();
    private Session? session;
    private Task closing = Task.CompletedTask;

    public event EventHandler<float>? Level;
    public event EventHandler<VoiceCaptureException?>? Stopped;

    public bool IsRecording
    {
        get
        {
            using var _ = gate.EnterScope();
            return session is { Ended: false };
        }
    }

    public async Task StartAsync(TimeSpan maxDuration, CancellationToken cancellationToken = default)
    {
        using (gate.EnterScope())
        {
            if (session is not null) throw new InvalidOperationException("A recording is already running.");
        }

        // Opening the device can take a while, so it runs off the caller's thread.
        var next = await Task.Run(() => Open(maxDuration), cancellationToken);
        using (gate.EnterScope())
        {
            if (session is null && !cancellationToken.IsCancellationRequested)
            {
                session = next;
                return;
            }
        }

        Close(next, keep: false);
        cancellationToken.ThrowIfCancellationRequested();
        throw new InvalidOperationException("A recording is already running.");
    }

    private Session Open(TimeSpan maxDuration)
    {
        var path = Path.Combine(Path.GetTempPath(), "AIReply-" + Guid.NewGuid().ToString("N") + ".wav");
        MMDevice? device = null;
        WasapiRecorder? capture = null;
        PcmWaveWriter? writer = null;
        try
        {
            using (var devices = new MMDeviceEnumerator())
            {
                if (!devices.TryGetDefaultAudioEndpoint(DataFlow.Capture, Role.Console, out device))
                {
                    throw new VoiceCaptureException(VoiceCaptureError.NoInputDevice);
                }
            }

            capture = new WasapiRecorderBuilder().WithDevice(device).Build();
            // The shared-mode mix format, usually 32-bit float; an extensible format is read as
            // the plain PCM or float format it stands for.
            var format = capture.WaveFormat is WaveFormatExtensible extensible ? extensible.ToStandardWaveFormat() : capture.WaveFormat;
            var converter = new Pcm16MonoConverter(
                format.SampleRate, format.Channels, format.BitsPerSample, format.Encoding == WaveFormatEncoding.IeeeFloat);
            writer = new PcmWaveWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None), maxDuration);
            var current = new Session(device, capture, converter, writer, path);
            capture.DataAvailable += (buffer, flags, _, _) => OnData(current, buffer, flags);
            capture.RecordingStopped += (_, e) => OnStopped(current, e.Exception);
            // Initialises the audio client here, so a denied microphone throws to the caller.
            capture.StartRecording();
            return current;
        }
        catch (Exception exception)
        {
            writer?.Dispose();
            File.Delete(path);
            capture?.Dispose();
            device?.Dispose();
            throw Failure(exception);
        }
    }

    private void OnData(Session current, ReadOnlySpan<byte> buffer, AudioClientBufferFlags flags)
    {
        float level;
        using (gate.EnterScope())
        {
            // Packets after a stop or cancel are dropped; the writer may already be closed.
            if (current.Closed) return;
            level = current.Writer.Append(
                current.Converter.Convert(buffer, (flags & AudioClientBufferFlags.Silent) != 0));
            if (current.Writer.AtLimit) current.Capture.StopRecording();
        }

        Level?.Invoke(this, level);
    }

    private void OnStopped(Session current, Exception? exception)
    {
        var failure = exception is null ? null : Failure(exception);
        bool report;
        using (gate.EnterScope())
        {
            current.Ended = true;
            current.Failure = failure;
            // Stops asked for by StopAsync or Cancel are not reported.
            report = !current.Closed;
        }

        current.Done.TrySetResult();
        if (report) Stopped?.Invoke(this, failure);
    }

    /// <summary>
    /// Null when nothing was recorded. Throws the device failure that ended the recording, if any.
    /// </summary>
    public Task<RecordedAudio?> StopAsync()
    {
        Session? current;
        VoiceCaptureException? failure;
        using (gate.EnterScope())
        {
            current = session;
            session = null;
            if (current is null) return Task.FromResult<RecordedAudio?>(null);
            current.Closed = true;
            failure = current.Failure;
        }

        var audio = Close(current, keep: failure is null);
        return failure is null ? Task.FromResult(audio) : Task.FromException<RecordedAudio?>(failure);
    }

    public void Cancel()
    {
        Session? current;
        using (gate.EnterScope())
        {
            current = session;
            session = null;
        }

        if (current is not null) Close(current, keep: false);
    }

    /// <summary>
    /// Closes the file, asks the capture to stop and releases it once its thread has ended, which
    /// cannot be waited for on that thread. The file stays only when kept and not empty.
    /// </summary>
    private RecordedAudio? Close(Session current, bool keep)
    {
        TimeSpan duration;
        try
        {
            using (gate.EnterScope())
            {
                current.Closed = true;
                duration = current.Writer.Duration;
                current.Writer.Dispose();
            }
        }
        finally
        {
            current.Capture.StopRecording();
            closing = current.Done.Task.ContinueWith(_ => current.Release(), TaskScheduler.Default);
        }

        if (keep && duration > TimeSpan.Zero) return new RecordedAudio(current.Path, duration, "audio/wav", "voice.wav");
        File.Delete(current.Path);
        return null;
    }

    private static VoiceCaptureException Failure(Exception exception)
    {
        if (exception is VoiceCaptureException known) return known;
        Trace.TraceError("Voice capture: {0} ({1:X8})", exception.GetType().Name, exception.HResult);
        // The microphone privacy setting refuses the audio client with E_ACCESSDENIED.
        return new VoiceCaptureException(exception.HResult switch
        {
            AccessDenied => VoiceCaptureError.PermissionDenied,
            NotFound or DeviceInvalidated => VoiceCaptureError.NoInputDevice,
            _ => VoiceCaptureError.Failed
        });
    }

    public async ValueTask DisposeAsync()
    {
        Cancel();
        await closing;
    }

    private sealed class Session(MMDevice device, WasapiRecorder capture, Pcm16MonoConverter converter, PcmWaveWriter writer, string path)
    {
        public WasapiRecorder Capture { get; } = capture;
        public Pcm16MonoConverter Converter { get; } = converter;
        public PcmWaveWriter Writer { get; } = writer;
        public string Path { get; } = path;
        public TaskCompletionSource Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public bool Closed { get; set; }
        public bool Ended { get; set; }
        public VoiceCaptureException? Failure { get; set; }

        public void Release()
        {
            Capture.Dispose();
            device.Dispose();
        }
    }
}
