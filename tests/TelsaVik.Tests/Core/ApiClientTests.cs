/*
 * Exercises ApiClient against a StandIn backend. It covers installing and persisting a session in
 * the secret store, refreshing an expired session once for concurrent callers, signing out with
 * token revocation, and mapping error or non-JSON answers to ApiException fields. Each test starts
 * from StandIn.SignInAsync or Connect, so the client is wired as the program wires it.
 * Account.Wire counts requests by path, which shows how many calls actually reached the server.
 */
using System.Text;
using TelsaVik.Core.Networking;
using Xunit;

namespace TelsaVik.Tests.Core;

public sealed class ApiClientTests(BackendFixture fixture) : IClassFixture<BackendFixture>
{
    private StandIn Backend => fixture.Backend;

    [Fact]
    public async Task ASignInInstallsTheSessionAndKeepsItForTheNextStart()
    {
        using var account = await Backend.SignInAsync(consent: false);
        var session = account.Api.Session!;
        Assert.Equal((account.Email, account.Api.InstallationId), (session.Email, session.InstallationId));
        Assert.Equal(session.UserId, account.Store.Me!.User.Id);
        // The environment key is derived from the backend's port; a backend on port 5123 would
        // give "local-5123".
        Assert.Equal("local-" + Backend.Url.Port, account.Api.EnvironmentKey);

        // A payload without an access token is refused and leaves the installed session alone.
        var refused = Assert.Throws<ApiException>(() => account.Api.Install(new SessionPayload
            { AccessToken = "", RefreshToken = "r", DeviceId = "d", User = new() { Id = "u" } }));
        Assert.Equal(ApiFailure.InvalidResponse, refused.Failure);
        Assert.Same(session, account.Api.Session);

        // A second client over the same secret store acts as a restart: it must load the identical
        // session and installation id without signing in again, and can call /api/v1/me with them.
        using var restarted = Backend.Connect(secrets: account.Secrets);
        Assert.Equal(session, restarted.Api.Session);
        Assert.Equal(account.Api.InstallationId, restarted.Api.InstallationId);
        var me = await restarted.Api.SendAsync<MeResponse>(new ApiRequest(HttpMethod.Get, "/api/v1/me"));
        Assert.Equal(session.UserId, me.User.Id);
    }

    [Fact]
    public async Task AnExpiredSessionIsRefreshedOnceForConcurrentCallers()
    {
        // A separate backend with two-second tokens is started so that waiting out a token does
        // not touch the class fixture's backend, and it is disposed at the end of the test.
        await using var shortLived = await StandIn.StartAsync("TokenSeconds=2");
        var clock = new ManualClock();
        // ManualClock lets the test move the client's own idea of time forward without waiting.
        using var account = await shortLived.SignInAsync(consent: false, clock: clock);
        var first = account.Api.Session!;
        // Six simultaneous /api/v1/me calls; the refresh count afterwards shows whether they
        // shared one refresh.
        Task<MeResponse[]> Callers() => Task.WhenAll(Enumerable.Range(0, 6).Select(_ =>
            account.Api.SendAsync<MeResponse>(new ApiRequest(HttpMethod.Get, "/api/v1/me"))));

        // The stand-in has expired the token (401 TOKEN_EXPIRED) while the client's copy looks fresh.
        await Task.Delay(2500);
        Assert.All(await Callers(), me => Assert.Equal(first.UserId, me.User.Id));
        // One refresh for all six callers: the others must wait for that refresh rather than each
        // starting their own.
        Assert.Equal(1, account.Wire.Count("/api/v1/auth/refresh"));
        Assert.NotEqual(first.AccessToken, account.Api.Session!.AccessToken);

        // Now the client's own copy is past its lifetime: refreshed before sending, again once.
        clock.Now += TimeSpan.FromMinutes(5);
        await Callers();
        Assert.Equal(2, account.Wire.Count("/api/v1/auth/refresh"));

        // The first refresh token has already been exchanged, so sending it again must be refused
        // as an expired session.
        var reused = await Assert.ThrowsAsync<ApiException>(() => account.Api.SendAsync(
            new ApiRequest(HttpMethod.Post, "/api/v1/auth/refresh") { Authenticated = false, Body = new { refresh_token = first.RefreshToken } }));
        Assert.True(reused.IsExpiredSession);
    }

    [Fact]
    public async Task SignOutClearsTheSessionAndRevokesItsTokens()
    {
        using var account = await Backend.SignInAsync(consent: false);
        var tokens = account.Api.Session!;
        var events = new List<SessionEvent>();
        // Subscribing only after sign-in means the sign-out is the one event recorded, which
        // Assert.Single checks.
        account.Api.SessionChanged += (_, e) => events.Add(e);

        await account.Auth.SignOutAsync();

        Assert.Null(account.Api.Session);
        Assert.Null(account.Store.Me);
        Assert.Equal(SignOutReason.User, Assert.Single(events).SignOutReason);
        // A restart from the same secret store finds no session, so sign-out also erased the
        // persisted copy.
        using (var restarted = Backend.Connect(secrets: account.Secrets)) Assert.Null(restarted.Api.Session);
        var signedOut = await Assert.ThrowsAsync<ApiException>(() => account.Api.SendAsync(new ApiRequest(HttpMethod.Get, "/api/v1/me")));
        Assert.Equal(ApiFailure.SignedOut, signedOut.Failure);
        // Posting the old refresh token directly shows the server revoked it, not merely that the
        // client forgot it.
        var revoked = await Assert.ThrowsAsync<ApiException>(() => account.Api.SendAsync(
            new ApiRequest(HttpMethod.Post, "/api/v1/auth/refresh") { Authenticated = false, Body = new { refresh_token = tokens.RefreshToken } }));
        Assert.True(revoked.IsExpiredSession);
    }

    [Fact]
    public async Task AnErrorBodyGivesTheServerCodeDetailsAndRetryAfter()
    {
        using var account = Backend.Connect();
        var request = new ApiRequest(HttpMethod.Post, "/api/v1/auth/email/otp/request") { Authenticated = false, Body = new { email = account.Email } };
        // The first request succeeds and starts the resend cooldown, so the identical second
        // request is refused with 429.
        await account.Api.SendAsync(request);

        var ex = await Assert.ThrowsAsync<ApiException>(() => account.Api.SendAsync(request));

        Assert.Equal((ApiFailure.Server, 429, "OTP_RESEND_COOLDOWN"), (ex.Failure, ex.Status, ex.Code));
        Assert.InRange(ex.RetryAfter!.Value.TotalSeconds, 1, 30);
        // RetryAfter and the retry_after_seconds detail must agree to the whole second.
        Assert.Equal((int)ex.RetryAfter.Value.TotalSeconds, ex.DetailInt("retry_after_seconds"));
        Assert.False(ex.IsExpiredSession);
    }

    [Theory]
    [InlineData("/api/v1/auth/email/otp/request", 400)] // an error whose body is not an error object
    [InlineData("/legal/terms", 200)] // a success that is not JSON
    public async Task AnAnswerThatIsNotTheExpectedJsonIsAnInvalidResponse(string path, int status)
    {
        using var account = Backend.Connect();
        // The 400 case posts a lone "{" through ContentFactory so the server rejects the body. The
        // GET case asks for a ServerConfig from a path whose answer cannot be read as one.
        var request = status == 200 ? new ApiRequest(HttpMethod.Get, path) { Authenticated = false }
            : new ApiRequest(HttpMethod.Post, path) { Authenticated = false, ContentFactory = () => new StringContent("{", Encoding.UTF8, "application/json") };

        var ex = await Assert.ThrowsAsync<ApiException>(() => account.Api.SendAsync<ServerConfig>(request));

        // Code stays null because no error object was parsed, while Status still carries the HTTP
        // status.
        Assert.Equal((ApiFailure.InvalidResponse, status, null), (ex.Failure, ex.Status, ex.Code));
    }
}
