/*
 * Sends JSON requests to the backend and keeps one signed-in session, guarded by a lock and stored
 * in the secret store under keys prefixed by the environment. SendAsync reads the session and
 * generation under the gate, refreshes the access token when it is due or rejected, and hands the
 * request to SendAttemptAsync, which builds the HTTP message and turns every failure into an
 * ApiException. Install and ClearSession bump the generation and replace the session cancellation
 * source, so work tied to the old session is cancelled. Callers learn of these changes through
 * SessionChanged. ApiJson supplies the serializer options for request bodies, responses and the
 * stored session.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaVik.Core.Infrastructure;

namespace TelsaVik.Core.Networking;

public sealed class ApiClient : IDisposable
{
	private readonly HttpClient http;
	private readonly ISecretStore secrets;
	private readonly IClock clock;
	private readonly Func<string> language;
	private readonly DeviceMetadata device;
	private readonly Func<TimeSpan, CancellationToken, Task> delay;
	/// <summary>
	/// Guards session, refreshTask, sessionCancellation and generation; the secret-store writes in
	/// Persist and ClearSessionIfCurrent also run while it is held.
	/// </summary>
	private readonly System.Threading.Lock gate = new();
	// Do not serialize async HTTP/refresh operations with the metadata lock.
	private SessionTokens session;
	/// <summary>
	/// One refresh shared by every caller whose token expired at the same time; reset to null when
	/// a session is installed or cleared.
	/// </summary>
	private Task<SessionTokens> refreshTask;
	/// <summary>
	/// Cancelled and replaced on each install and clear, which stops refreshes and authenticated
	/// requests linked to the previous session.
	/// </summary>
	private CancellationTokenSource sessionCancellation = new();
	/// <summary>
	/// Incremented on install and clear but not on refresh, so a caller that compares it with an
	/// earlier snapshot can tell that the session was replaced in between.
	/// </summary>
	private long generation;

	public ApiClient(
		HttpClient http,
		AppInfo info,
		ISecretStore secrets,
		Func<string> language = null,
		IClock clock = null,
		DeviceMetadata device = null,
		Func<TimeSpan, CancellationToken, Task> delay = null)
	{
		ArgumentNullException.ThrowIfNull(http);
		ArgumentNullException.ThrowIfNull(info);
		ArgumentNullException.ThrowIfNull(secrets);
		this.http = http;
		Info = info;
		this.secrets = secrets;
		this.language = language ?? (() => "ru");
		this.clock = clock ?? SystemClock.Instance;
		this.device = device ?? new DeviceMetadata("", "", null);
		this.delay = delay ?? Task.Delay;
		EnvironmentKey = info.BackendBaseUrl.AbsolutePath.TrimEnd('/') == "/sandbox"
			? "sandbox"
			: info.BackendBaseUrl.IsLoopback ? $"local-{info.BackendBaseUrl.Port}" : "production";
		// Must follow the EnvironmentKey assignment, because Key reads it.
		InstallationId = RestoreInstallationId();
		try
		{
			string encoded = secrets.Read(Key("session"));
			if (encoded is not null)
			{
				session = JsonSerializer.Deserialize<SessionTokens>(encoded, ApiJson.Options);
				// A stored session missing its access token, refresh token or user id is dropped,
				// and the client starts signed out.
				if (session is not null && (string.IsNullOrEmpty(session.AccessToken)
					|| string.IsNullOrEmpty(session.RefreshToken)
					|| string.IsNullOrEmpty(session.UserId)))
					session = null;
			}
		}
		catch (Exception ex) when (ex is JsonException or IOException
			or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException)
		{
			// Ignores expected corrupt, inaccessible, or malformed storage.
			// Programmer and out-of-memory exceptions are intentionally left fail-fast.
			session = null;
		}
	}

	public AppInfo Info { get; }
	public string EnvironmentKey { get; }
	public string InstallationId { get; }
	/// <summary>
	/// Unsupported or null languages fall back to "ru".
	/// </summary>
	public string Language => NormalizeLanguage(language()) ?? "ru";
	public DeviceMetadata Device => device;
	public SessionTokens Session { get { using (gate.EnterScope()) return session; } }
	public long SessionGeneration { get { using (gate.EnterScope()) return generation; } }
	public event EventHandler<SessionEvent> SessionChanged;

	/// <summary>
	/// Cookies and redirects are off, so a 3xx reaches SendAttemptAsync and is reported as an
	/// invalid response. The infinite timeout leaves timing to each request's own CancelAfter.
	/// </summary>
	public static HttpClient CreateHttpClient()
	{
		return new HttpClient(new SocketsHttpHandler
		{
			UseCookies = false,
			AllowAutoRedirect = false,
			AutomaticDecompression = DecompressionMethods.All
		})
		{ Timeout = System.Threading.Timeout.InfiniteTimeSpan };
	}

	public Uri ApiUri(string path) => new(
		Info.BackendBaseUrl.AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/'));

	public Uri WebsiteUri(string path) => ApiUri(path);

	public static string NormalizeLanguage(string value)
	{
		// Example: "en-US" gives "en", "kk_KZ" gives "kk", and "de" or null gives null.
		string primary = value?.Split(['-', '_'])[0].ToLowerInvariant();
		return primary is "ru" or "kk" or "en" ? primary : null;
	}

	private string Key(string key) => EnvironmentKey + "/" + key;
	private string RestoreInstallationId()
	{
		string current = secrets.Read(Key("installation-id"));
		// A stored id is kept only if it is 8 to 64 ASCII letters, digits or hyphens. Otherwise a
		// new GUID, 36 characters, replaces it.
		if (current is { Length: >= 8 and <= 64 }
			&& current.All(c => char.IsAsciiLetterOrDigit(c) || c == '-')) return current;
		string generated = Guid.NewGuid().ToString();
		// Remove the stale device id before committing the new installation. A failed
		// replacement then fails closed rather than silently reusing the wrong id.
		secrets.Delete(Key("device-id"));
		secrets.Write(Key("installation-id"), generated);
		return generated;
	}

	public DeviceDescriptor CurrentDevice()
	{
		using (gate.EnterScope())
		{
			// The session's device id wins over the stored one. Holding the gate makes the read,
			// generate and write of a missing id one step for this instance.
			string id = session?.DeviceId ?? secrets.Read(Key("device-id"));
			if (string.IsNullOrWhiteSpace(id))
			{
				id = Guid.NewGuid().ToString();
				secrets.Write(Key("device-id"), id);
			}
			// An explicit timezone wins. Otherwise a Windows zone id is converted to IANA, and an
			// id that cannot be converted is sent as is.
			string timezone = device.Timezone ??
				(TimeZoneInfo.TryConvertWindowsIdToIanaId(TimeZoneInfo.Local.Id, out string ianaId)
					? ianaId : TimeZoneInfo.Local.Id);
			return new(InstallationId, id, AppInfo.Platform, Info.Version, Info.OsVersion,
				device.Model, Language, timezone);
		}
	}

	/// <summary>
	/// Installs whatever the current generation is; TryInstall instead returns false when the
	/// generation moved or the token was cancelled.
	/// </summary>
	public void Install(SessionPayload payload, string fallbackEmail = null)
	{
		InstallCore(payload, null, fallbackEmail, CancellationToken.None);
	}

	public bool TryInstall(SessionPayload payload, long expectedGeneration,
		string fallbackEmail = null, CancellationToken cancellationToken = default)
	{
		return InstallCore(payload, expectedGeneration, fallbackEmail, cancellationToken);
	}

	private bool InstallCore(SessionPayload payload, long? expectedGeneration=null,
		string fallbackEmail=null, CancellationToken cancellationToken=default)
	{
		ArgumentNullException.ThrowIfNull(payload);
		// Throws before taking the lock, so an unusable payload leaves the current session as it
		// was.
		ValidateSessionPayload(payload);
		SessionTokens tokens;
		long changed;
		using (gate.EnterScope())
		{
			// The check and the commit happen in one lock region, so no concurrent install or
			// clear can slip between them.
			if (cancellationToken.IsCancellationRequested ||
				(expectedGeneration.HasValue && generation != expectedGeneration.Value))
				return false;
			tokens = Tokens(payload, fallbackEmail, InstallationId);
			// Establish canonical storage before changing the in-memory source of truth.
			// A fast-write failure leaves both old memory and old durable sessions intact.
			Persist(tokens);
			sessionCancellation.Cancel();
			sessionCancellation.Dispose();
			sessionCancellation = new();
			changed=++generation;
			refreshTask = null;
			session = tokens;
		}
		// Handlers run after the gate is released and receive the new generation.
		SessionChanged?.Invoke(this, new(payload, Generation: changed));
		return true;
	}

	public void ClearSession(SignOutReason reason = SignOutReason.User)
	{
		ClearSessionIfCurrent(reason);
	}

	/// <summary>
	/// Clears only while the caller's view is current. Example: a caller holding generation 5 gets
	/// false once another install has made it 6, and the newer session survives.
	/// </summary>
	private bool ClearSessionIfCurrent(SignOutReason reason, long? expectedGeneration=null,
		string expectedAccessToken=null)
	{
		long changed;
		using (gate.EnterScope())
		{
			if (expectedGeneration.HasValue &&
				(generation != expectedGeneration.Value ||
				 (expectedAccessToken is not null && session?.AccessToken != expectedAccessToken)))
				return false;
			changed = ++generation;
			session = null;
			refreshTask = null;
			sessionCancellation.Cancel();
			sessionCancellation.Dispose();
			sessionCancellation = new();
			secrets.Delete(Key("session"));
		}
		SessionChanged?.Invoke(this, new(null, reason, Generation: changed));
		return true;
	}

	/// <summary>
	/// The local session is cleared first. The logout call then sends the snapshot's refresh token
	/// without authentication, since the session is already gone. Only ApiException is swallowed.
	/// </summary>
	public async Task SignOutAsync(CancellationToken ct = default)
	{
		SessionTokens snapshot = Session;
		ClearSession(SignOutReason.User);
		if (snapshot is null) return;
		try
		{
			await SendAttemptAsync<JsonElement>(new(HttpMethod.Post, "/api/v1/auth/logout")
			{
				Authenticated = false, SendInstallationId = true,
				Timeout = TimeSpan.FromSeconds(10), Body = new { refresh_token = snapshot.RefreshToken }
			}, null, ct).ConfigureAwait(false);
		}
		catch (ApiException) { /* Revocation is best-effort; local data is already removed. */ }
	}

	public Task<T> SendAsync<T>(ApiRequest request, CancellationToken ct = default)
		=> SendCoreAsync<T>(request, null, ct);

	/// <summary>
	/// Fails with SignedOut unless the session generation still equals expectedSessionGeneration.
	/// </summary>
	public Task SendAsync(ApiRequest request, long expectedSessionGeneration,
		CancellationToken ct = default)
		=> SendCoreAsync<JsonElement>(request, expectedSessionGeneration, ct);

	private async Task<T> SendCoreAsync<T>(ApiRequest request, long? expectedSessionGeneration,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(request);
		// Unauthenticated requests never touch the session or its cancellation.
		if (!request.Authenticated)
			return await SendAttemptAsync<T>(request, null, ct).ConfigureAwait(false);
		SessionTokens tokens;
		long requestGeneration;
		CancellationToken sessionCancellationToken;
		using (gate.EnterScope())
		{
			if (expectedSessionGeneration is { } required && generation != required)
				throw new ApiException(ApiFailure.SignedOut);
			SessionTokens current = session;
			if (current is null) throw new ApiException(ApiFailure.SignedOut);
			tokens = current;
			requestGeneration = generation;
			sessionCancellationToken = sessionCancellation.Token;
		}
		// The linked token ends the request when the caller cancels or when the session is
		// replaced.
		using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, sessionCancellationToken);
		// Refreshes ahead of time when the token is due at the clock's current time.
		if (tokens.NeedsRefresh(clock.Now))
			tokens = await RefreshedAsync(tokens.AccessToken, linked.Token).ConfigureAwait(false);
		try
		{
			return await SendAttemptAsync<T>(request, tokens.AccessToken, linked.Token).ConfigureAwait(false);
		}
		catch (ApiException ex) when (ex.IsExpiredSession)
		{
			// When the server rejects the token, the client refreshes once and retries once. A
			// second rejection clears the session, but only if it is still this generation holding
			// the refreshed token.
			tokens = await RefreshedAsync(tokens.AccessToken, linked.Token).ConfigureAwait(false);
			try
			{
				return await SendAttemptAsync<T>(request, tokens.AccessToken, linked.Token).ConfigureAwait(false);
			}
			catch (ApiException second) when (second.IsExpiredSession)
			{
				ClearSessionIfCurrent(SignOutReason.TokenRejected, requestGeneration, tokens.AccessToken);
				throw new ApiException(ApiFailure.SignedOut);
			}
		}
	}

	/// <summary>
	/// Non-generic shortcut that discards the parsed JSON body.
	/// </summary>
	public Task SendAsync(ApiRequest request, CancellationToken ct = default)
		=> SendAsync<JsonElement>(request, ct);

	private async Task<SessionTokens> RefreshedAsync(string stale, CancellationToken ct)
	{
		Task<SessionTokens> task;
		using (gate.EnterScope())
		{
			SessionTokens current = session ?? throw new ApiException(ApiFailure.SignedOut);
			// If another caller has already replaced the stale token and the current one is not
			// yet due, the current one is returned without any network call.
			if (current.AccessToken != stale && !current.NeedsRefresh(clock.Now)) return current;
			// A finished task is never reused, so after a failed refresh the next caller starts a
			// fresh one.
			if (refreshTask is null || refreshTask.IsCompleted)
				refreshTask = PerformRefreshAsync(current, generation, sessionCancellation.Token);
			task = refreshTask;
		}
		try { return await task.WaitAsync(ct).ConfigureAwait(false); }
		catch (OperationCanceledException ex) { throw new ApiException(ApiFailure.Cancelled, null, null, ex); }
	}

	private async Task<SessionTokens> PerformRefreshAsync(
		SessionTokens snapshot, long sessionGeneration, CancellationToken ct)
	{
		// The descriptor is built once, before the loop, so the retry sends the same body.
		var request = new ApiRequest(HttpMethod.Post, "/api/v1/auth/refresh") {
			Authenticated = false, SendInstallationId = true,
			Body = new { refresh_token = snapshot.RefreshToken, device = CurrentDevice() }
		};
		for (int attempt = 0; ; attempt++)
		{
			try
			{
				SessionPayload payload = await SendAttemptAsync<SessionPayload>(request, null, ct).ConfigureAwait(false);
				SessionTokens tokens = Tokens(payload, snapshot.Email, snapshot.InstallationId);
				lock (gate)
				{
					// A changed generation means the session was cleared or replaced while the
					// refresh was in flight, so the result is discarded.
					if (generation != sessionGeneration) throw new ApiException(ApiFailure.SignedOut);
					// A different session object in the same generation is returned instead of
					// overwriting it.
					if (session != snapshot)
						return session ?? throw new ApiException(ApiFailure.SignedOut);
					Persist(tokens);
					session = tokens;
				}
				// Raised with the unchanged generation, because a refresh does not start a new
				// session.
				SessionChanged?.Invoke(this, new(payload, Generation: sessionGeneration));
				return tokens;
			}
			catch (ApiException ex) when (attempt == 0 && IsAmbiguous(ex))
			{
				await delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
			}
			catch (ApiException ex) when (ex.IsExpiredSession || attempt > 0)
			{
				// A rejected refresh token becomes SignedOut and clears the session if it is still
				// current. Other failures are rethrown, and the session is kept.
				ApiException final = ex.IsExpiredSession ? new(ApiFailure.SignedOut) : ex;
				if (final.Failure == ApiFailure.SignedOut)
					ClearSessionIfCurrent(SignOutReason.TokenRejected, sessionGeneration, snapshot.AccessToken);
				throw final;
			}
		}
	}

	/// <summary>
	/// &amp;&amp; binds tighter than ||: offline only counts when the request may have been
	/// delivered, and server errors only when the status is 500 or above.
	/// </summary>
	private static bool IsAmbiguous(ApiException ex) =>
		ex.Failure == ApiFailure.Offline && ex.MaybeDelivered ||
		ex.Failure == ApiFailure.InvalidResponse ||
		ex.Failure == ApiFailure.Server && ex.Status >= 500;

	/// <summary>
	/// Lifetime has a floor of 60 seconds. Example: ExpiresIn 30 expires at now+60s, and 3600 at
	/// now+3600s. A missing user email falls back to the given one.
	/// </summary>
	private SessionTokens Tokens(SessionPayload payload, string email, string installation) => new(
		payload.AccessToken, payload.RefreshToken,
		clock.Now.AddSeconds(Math.Max(60, payload.ExpiresIn)), payload.RefreshExpiresAt, payload.DeviceId,
		payload.User.Id, payload.User.Email ?? email, installation);
	private void Persist(SessionTokens tokens)
	{
		secrets.Write(Key("session"), JsonSerializer.Serialize(tokens, ApiJson.Options));
		secrets.Write(Key("device-id"), tokens.DeviceId);
	}

	private static void ValidateSessionPayload(SessionPayload payload)
	{
		if (string.IsNullOrWhiteSpace(payload.AccessToken)
			|| string.IsNullOrWhiteSpace(payload.RefreshToken)
			|| string.IsNullOrWhiteSpace(payload.User?.Id)
			|| string.IsNullOrWhiteSpace(payload.DeviceId))
			// The server accepted the request before this unusable response arrived.
			// Keep previously established local authentication untouched.
			throw new ApiException(ApiFailure.InvalidResponse, 200, null, null) { MaybeDelivered = true };
	}

	private async Task<T> SendAttemptAsync<T>(ApiRequest request, string accessToken, CancellationToken ct)
	{
		// Per-request timeout linked to ct. In the handler below, cancellation of ct means
		// Cancelled, while a timeout means Offline with possible delivery.
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(request.Timeout);
		using HttpRequestMessage message = new(request.Method, ApiUri(request.Path));
		message.Headers.Accept.Add(new("application/json"));
		message.Headers.AcceptLanguage.ParseAdd(Language);
		message.Headers.TryAddWithoutValidation("User-Agent", Info.UserAgent);
		message.Headers.TryAddWithoutValidation("X-Request-ID", Guid.NewGuid().ToString());
		if (accessToken is not null) message.Headers.Authorization = new("Bearer", accessToken);
		// When SendInstallationId is null, the header is sent only for authenticated requests.
		if (request.SendInstallationId ?? request.Authenticated)
			message.Headers.Add("X-Installation-ID", InstallationId);
		if (request.IdempotencyKey is not null) message.Headers.Add("Idempotency-Key", request.IdempotencyKey);
		// ContentFactory takes priority over Body.
		if (request.ContentFactory is not null) message.Content = request.ContentFactory();
		else if (request.Body is not null)
			message.Content = new StringContent(JsonSerializer.Serialize(request.Body, ApiJson.Options), Encoding.UTF8, "application/json");
		try
		{
			using HttpResponseMessage response = await http.SendAsync(
				message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
			// The body is read under the same timeout as the headers.
			string json = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
			int code = (int)response.StatusCode;
			string requestId = response.Headers.TryGetValues("X-Request-ID", out IEnumerable<string> ids) ? ids.FirstOrDefault() : null;
			if (code is >= 300 and < 400)
				throw new ApiException(ApiFailure.InvalidResponse, code, null, null) { MaybeDelivered = true, RequestId = requestId };
			if (!response.IsSuccessStatusCode)
			{
				try
				{
					using JsonDocument document = JsonDocument.Parse(json);
					JsonElement error = document.RootElement.GetProperty("error");
					string serverCode = error.GetProperty("code").GetString();
					if (string.IsNullOrWhiteSpace(serverCode)) throw new JsonException();
					var details = error.TryGetProperty("details", out JsonElement raw) && raw.ValueKind == JsonValueKind.Object
						? raw.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.Clone(), StringComparer.Ordinal)
						: new Dictionary<string, JsonElement>(StringComparer.Ordinal);
					var apiFailure = new ApiException(ApiFailure.Server, code, serverCode, null)
						{ Details = details, RequestId = requestId, MaybeDelivered = true };
					// A numeric Retry-After header comes first, then details.retry_after_seconds,
					// both clamped to 0..86400. Example: "120" gives two minutes, "100000" gives
					// one day. A date-form header fails to parse and falls through to the body
					// value.
					TimeSpan? retryAfter = response.Headers.TryGetValues("Retry-After", out IEnumerable<string> retryHeaders)
						&& double.TryParse(retryHeaders.FirstOrDefault(), CultureInfo.InvariantCulture, out double seconds)
						? TimeSpan.FromSeconds(Math.Clamp(seconds, 0, 86400))
						: apiFailure.DetailInt("retry_after_seconds") is { } bodySeconds
							? TimeSpan.FromSeconds(Math.Clamp(bodySeconds, 0, 86400)) : null;
					throw new ApiException(ApiFailure.Server, code, serverCode, null)
						{ Details = details, RequestId = requestId, MaybeDelivered = true, RetryAfter = retryAfter };
				}
				catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
				{ throw new ApiException(ApiFailure.InvalidResponse, code, null, ex) { MaybeDelivered = true, RequestId = requestId }; }
			}
			// A body that deserializes to null, such as "null", is treated as invalid.
			try { return JsonSerializer.Deserialize<T>(json, ApiJson.Options) ?? throw new JsonException(); }
			catch (JsonException ex) { throw new ApiException(ApiFailure.InvalidResponse, code, null, ex) { MaybeDelivered = true, RequestId = requestId }; }
		}
		catch (OperationCanceledException ex)
		{ throw new ApiException(ct.IsCancellationRequested ? ApiFailure.Cancelled : ApiFailure.Offline, null, null, ex) { MaybeDelivered = !ct.IsCancellationRequested }; }
		catch (HttpRequestException ex)
		{ throw new ApiException(ApiFailure.Offline, null, null, ex) { MaybeDelivered = ex.HttpRequestError is not (HttpRequestError.NameResolutionError or HttpRequestError.ConnectionError or HttpRequestError.SecureConnectionError) }; }
	}

	/// <summary>
	/// Cancels session-linked work; the HttpClient passed in is not disposed here.
	/// </summary>
	public void Dispose() { sessionCancellation.Cancel(); sessionCancellation.Dispose(); }
}

/// <summary>
/// Snake_case names and omitted nulls on write, case-insensitive names on read, relaxed escaping;
/// shared by request bodies, responses and the stored session.
/// </summary>
public static class ApiJson
{
	public static JsonSerializerOptions Options { get; } = new()
	{
		PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
		PropertyNameCaseInsensitive = true,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
		Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
	};
}
