/*
 * Tests AuthSession's email-code flow against a backend started with three-second codes and a
 * two-second resend cooldown, so expiry and cooldown can be reached within a test. Each test
 * requests a code, reads it with StandIn.NextCodeAsync and verifies it, then checks which
 * AuthErrorKind each failure maps to. A missing InnerException marks a refusal made by the client
 * itself, while an inner ApiException marks one returned by the server.
 */
using TelsaVik.Core.Authentication;
using TelsaVik.Core.Networking;
using Xunit;

namespace TelsaVik.Tests.Core;

/// <summary>
/// Shortens OtpSeconds and ResendSeconds so that the expiry and cooldown tests need only a few
/// seconds of waiting.
/// </summary>
public sealed class QuickCodesBackend : BackendFixture
{
    protected override string[] Settings => ["OtpSeconds=3", "ResendSeconds=2"];
}

public sealed class AuthSessionTests(QuickCodesBackend fixture) : IClassFixture<QuickCodesBackend>
{
    private StandIn Backend => fixture.Backend;

    [Fact]
    public async Task ACodeOfTheAnnouncedLengthSignsInOnce()
    {
        using var account = Backend.Connect();
        // The surrounding spaces must be trimmed, since the challenge's Email is compared with the
        // bare address.
        await account.Auth.RequestCodeAsync(" " + account.Email + " ");
        var challenge = account.Auth.Challenge!;
        // MaskedEmail keeps only the first character of the local part followed by three asterisks
        // and the domain.
        Assert.Equal((account.Email, 6, account.Email[0] + "***@example.test"), (challenge.Email, challenge.CodeLength, challenge.MaskedEmail));
        var code = await Backend.NextCodeAsync(account.Email);

        // A code of another length is refused here, without spending one of the stand-in's tries.
        foreach (var wrongLength in new[] { code[..5], code + "1", "code" })
        {
            var ex = await Assert.ThrowsAsync<AuthException>(() => account.Auth.VerifyAsync(wrongLength));
            Assert.Equal(AuthErrorKind.InvalidCode, ex.Kind);
            // With no inner ApiException, the refusal came from the client's own length check.
            Assert.Null(ex.InnerException);
        }
        // Spaces and a dash inside the code are stripped before checking, so "123 - 456" counts as
        // six digits.
        Assert.True(await account.Auth.VerifyAsync(code[..3] + " - " + code[3..]));

        Assert.True(account.Auth.IsSignedIn);
        Assert.Null(account.Auth.Challenge);
        Assert.True(account.Registrar.IsConfirmedForCurrentSession);
        Assert.True(account.Store.IsConfigLoaded);
        // The code was spent by the successful sign-in, so verifying it again fails.
        Assert.Equal(AuthErrorKind.InvalidCode, (await Assert.ThrowsAsync<AuthException>(() => account.Auth.VerifyAsync(code))).Kind);
    }

    [Theory]
    [InlineData("no-at-sign", false)]
    [InlineData("name@", true)]
    public async Task AnUnusableAddressIsRefused(string email, bool byTheServer)
    {
        using var account = Backend.Connect();
        var ex = await Assert.ThrowsAsync<AuthException>(() => account.Auth.RequestCodeAsync(email));
        Assert.Equal(AuthErrorKind.InvalidEmail, ex.Kind);
        // "no-at-sign" is caught locally, while "name@" passes the local check and is refused by
        // the server.
        Assert.Equal(byTheServer, ex.InnerException is ApiException);
    }

    [Fact]
    public async Task WrongCodesAreCountedUntilTheCodeLocks()
    {
        using var account = Backend.Connect();
        await account.Auth.RequestCodeAsync(account.Email);
        var code = await Backend.NextCodeAsync(account.Email);
        // Picks a six-digit code that can never equal the real one.
        var wrong = code == "000000" ? "999999" : "000000";
        // Five wrong tries each report InvalidCode; after them even the right code is refused with
        // TooManyAttempts.
        for (var i = 0; i < 5; i++)
            Assert.Equal(AuthErrorKind.InvalidCode, (await Assert.ThrowsAsync<AuthException>(() => account.Auth.VerifyAsync(wrong))).Kind);

        var locked = await Assert.ThrowsAsync<AuthException>(() => account.Auth.VerifyAsync(code));

        Assert.Equal(AuthErrorKind.TooManyAttempts, locked.Kind);
        Assert.False(account.Auth.IsSignedIn);
    }

    [Fact]
    public async Task AnExpiredCodeIsRefused()
    {
        using var account = Backend.Connect();
        await account.Auth.RequestCodeAsync(account.Email);
        var code = await Backend.NextCodeAsync(account.Email);
        // Waits just past the three-second OtpSeconds setting.
        await Task.Delay(3200);

        var ex = await Assert.ThrowsAsync<AuthException>(() => account.Auth.VerifyAsync(code));

        Assert.Equal(AuthErrorKind.CodeExpired, ex.Kind);
    }

    [Fact]
    public async Task ANewCodeWaitsOutTheResendCooldown()
    {
        using var account = Backend.Connect();
        await account.Auth.RequestCodeAsync(account.Email);
        await Backend.NextCodeAsync(account.Email);

        // The client's own cooldown check refuses first, without a server call, and reports the
        // remaining one to two seconds.
        var early = await Assert.ThrowsAsync<AuthException>(() => account.Auth.ResendCodeAsync());
        Assert.Equal(AuthErrorKind.Cooldown, early.Kind);
        Assert.Null(early.InnerException);
        Assert.InRange(early.CooldownSeconds!.Value, 1, 2);
        // Asked again past the client's own check, the stand-in refuses with its Retry-After.
        var server = await Assert.ThrowsAsync<AuthException>(() => account.Auth.RequestCodeAsync(account.Email));
        Assert.Equal(AuthErrorKind.Cooldown, server.Kind);
        Assert.InRange(server.CooldownSeconds!.Value, 1, 2);
        Assert.Equal(429, Assert.IsType<ApiException>(server.InnerException).Status);
        // The refused request leaves the code already sent in place.
        Assert.Equal(account.Email, account.Auth.Challenge?.Email);

        // Just past the two-second ResendSeconds, after which a new code can be requested and
        // used.
        await Task.Delay(2100);
        await account.Auth.RequestCodeAsync(account.Email);
        Assert.True(await account.Auth.VerifyAsync(await Backend.NextCodeAsync(account.Email)));
    }
}
