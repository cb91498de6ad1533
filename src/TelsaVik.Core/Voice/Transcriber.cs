/*
 * Uploads a recorded WAV clip as multipart form data to the dictation endpoint and returns the
 * transcribed text. The clip size is checked before sending. If the server reports an unknown
 * installation, the registrar is asked to sync, and the upload is retried once only after a
 * Registered outcome. Every ApiException is translated into a VoiceException whose Kind the caller
 * can act on.
 */
using System.Net.Http.Headers;
using System.Text;
using TelsaVik.Core.Generation;
using TelsaVik.Core.Installations;
using TelsaVik.Core.Networking;

namespace TelsaVik.Core.Voice;

public sealed class Transcriber(ApiClient api, InstallationRegistrar registrar)
{
    private sealed class Response
    {
        public required string Text { get; init; }
    }

    /// <summary>
    /// A 16 kHz mono 16-bit WAV: a 44-byte header, then 32,000 bytes a second, for at most 40.5 s.
    /// </summary>
    private static class Limits
    {
        /// <summary>
        /// The 44-byte header plus one 16-bit sample.
        /// </summary>
        public const int MinWavBytes = 44 + 2;
        /// <summary>
        /// 44 + 32,000 × 405 / 10 = 1,296,044 bytes; multiplying before dividing keeps the integer
        /// result exact.
        /// </summary>
        public const int MaxAudioBytes = 44 + 32_000 * 405 / 10;
    }

    private ApiClient _api = api;
    private InstallationRegistrar _registrar = registrar;

    public async Task<string> TranscribeAsync(
        byte[] wav, TimeSpan duration, IEnumerable<string> languages,
        string? requestId = null, CancellationToken ct = default)
    {
        // Undersized clips are reported as TooLarge too, with a synthetic 413 error, so
        // callers cannot tell short from oversized input here.
        if (wav.Length is < Limits.MinWavBytes or > Limits.MaxAudioBytes)
            throw new VoiceException(
                VoiceErrorKind.TooLarge,
                new ApiException(ApiFailure.Server, 413, "AUDIO_TOO_LARGE"));

        // The same id is sent on both the first attempt and the retry.
        var id = requestId ?? Guid.NewGuid().ToString("D");
        // Blank entries and exact duplicates are dropped, and at most three are kept in their
        // given order, e.g. ["en", "", "en", "de", "fr", "es"] becomes ["en", "de", "fr"].
        var preferred = languages.Where(v => !string.IsNullOrWhiteSpace(v))
            .Distinct().Take(3).ToArray();
        long milliseconds = (long)duration.TotalMilliseconds;

        // A factory builds a fresh multipart body for each attempt. The reported duration is
        // capped at 40,500 ms to match the 40.5 s size limit.
        HttpContent body() =>
            Multipart(wav, id, Math.Min(milliseconds, 40500L), preferred);

        try
        {
            return (await _api.SendAsync<Response>(
                new ApiRequest(HttpMethod.Post, "api/v1/dictation") { ContentFactory = body }, ct).ConfigureAwait(false)).Text;
        }
        catch (ApiException ex) when (ex.Code == "INSTALLATION_UNKNOWN" || ex.Code == "INSTALLATION_NOT_FOUND")
        {
            // An ApiException thrown by SyncAsync itself is not caught by the later catch clause
            // and propagates unmapped.
            var outcome = await _registrar.SyncAsync(true, ct).ConfigureAwait(false);
            // This path wraps the original error without setting ServerCode.
            if (outcome != InstallationOutcome.Registered) throw new VoiceException(Map(ex).Kind, ex);
            try
            {
                return (await _api.SendAsync<Response>(
                    new ApiRequest(HttpMethod.Post, "api/v1/dictation") { ContentFactory = body }, ct).ConfigureAwait(false)).Text;
            }
            catch (ApiException retry) { throw Map(retry); }
        }
        catch (ApiException ex)
        {
            throw Map(ex);
        }
    }

    private static MultipartFormDataContent Multipart(byte[] wav, string requestId,
        long milliseconds, string[] languages)
    {
        // A random boundary ensures the separator cannot collide with the audio bytes by chance.
        var form = new MultipartFormDataContent("AIReply-" + Guid.NewGuid().ToString("N"));
        form.Add(new StringContent(requestId, Encoding.UTF8), "request_id");
        form.Add(new StringContent(
            milliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Encoding.UTF8), "duration_ms");
        if (languages.Length > 0)
            form.Add(new StringContent(string.Join(',', languages), Encoding.UTF8), "languages");
        form.Add(new StringContent("instruction", Encoding.UTF8), "purpose");
        var audio = new ByteArrayContent(wav);
        audio.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        form.Add(audio, "audio", "voice.wav");
        return form;
    }

    /// <summary>
    /// Voice-specific codes are checked first. INVALID_REQUEST maps to TooShort only when its
    /// details name the audio field with reason too_short. Everything else goes through the
    /// generation mapping, and any kind not listed there becomes Server.
    /// </summary>
    private static VoiceException Map(ApiException ex)
    {
        var kind = ex.Code switch
        {
            "NOT_FOUND" => VoiceErrorKind.Unavailable,
            "VOICE_LIMIT_REACHED" => VoiceErrorKind.LimitReached,
            "RATE_LIMITED" => VoiceErrorKind.RateLimited,
            "INVALID_REQUEST" when ex.DetailString("field") == "audio" && ex.DetailString("reason") ==
                                                                          "too_short"
                => VoiceErrorKind.TooShort,
            _ => Generator.Map(ex).Kind switch
            {
                GenerationErrorKind.SignedOut => VoiceErrorKind.SignedOut,
                GenerationErrorKind.Offline => VoiceErrorKind.Offline,
                GenerationErrorKind.ConsentRequired => VoiceErrorKind.ConsentRequired,
                GenerationErrorKind.AccountDisabled => VoiceErrorKind.AccountDisabled,
                GenerationErrorKind.ProDeviceLimit => VoiceErrorKind.ProDeviceLimit,
                GenerationErrorKind.ProDeviceIdentity => VoiceErrorKind.ProDeviceIdentity,
                GenerationErrorKind.ProDeviceRevoked => VoiceErrorKind.ProDeviceRevoked,
                _ => VoiceErrorKind.Server
            }
        };
        // Keeps the raw server code for callers that need more than Kind.
        return new VoiceException(kind, ex) { ServerCode = ex.Code };
    }
}
