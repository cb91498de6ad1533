/*
 * Tests Generator against a backend that allows two generations per account per day. It covers the
 * length and context checks made before any request, spending and then exhausting the daily limit,
 * the consent requirement, and retrying a lost answer with back-off delays. Each test signs in a
 * fresh account, so it starts with the full daily allowance.
 */
using TelsaVik.Core.Generation;
using Xunit;

namespace TelsaVik.Tests.Core;

public sealed class TwoPerDayBackend : BackendFixture
{
    protected override string[] Settings => ["DailyLimit=2"];
}

public sealed class GeneratorTests(TwoPerDayBackend fixture) : IClassFixture<TwoPerDayBackend>
{
    private StandIn Backend => fixture.Backend;

    [Theory]
    [InlineData("source", GenerationErrorKind.SourceTooLong)]
    [InlineData("instruction", GenerationErrorKind.InstructionTooLong)]
    [InlineData("blank", GenerationErrorKind.InstructionMissing)]
    [InlineData("context", GenerationErrorKind.ContextTooLarge)]
    [InlineData("emoji", null)] // counted in characters as seen: 400 emoji are 800 UTF-16 units
    public async Task TextOverTheAnnouncedLimitsIsRefusedBeforeSending(string what, GenerationErrorKind? kind)
    {
        using var account = await Backend.SignInAsync();
        var generator = new Generator(account.Api, account.Store, account.Registrar);
        // 401 characters, one over the 400-character limit the assertions below expect.
        var tooLong = new string('я', 401);
        var generate = () => what switch
        {
            "source" => generator.ReplyAsync(" " + tooLong + " ", Recipient.Client, null, null, null, GenerationOptions.None),
            "instruction" => generator.ComposeAsync(tooLong, false, null, null, GenerationOptions.None),
            "blank" => generator.ComposeAsync("  ", false, null, null, GenerationOptions.None),
            "context" => generator.ComposeAsync("Hi", false, null, null, new(new GenerationContextPayload(new string('p', 1501), []))),
            _ => generator.ReplyAsync(string.Concat(Enumerable.Repeat("😀", 400)), Recipient.Friend, null, null, null, GenerationOptions.None),
        };

        if (kind is null)
        {
            Assert.Contains("😀", (await generate()).Text);
            return;
        }
        var ex = await Assert.ThrowsAsync<GenerationException>(generate);
        Assert.Equal(kind, ex.Kind);
        // Only the two length errors report a Limit of 400; the blank and context errors carry
        // none.
        Assert.Equal(kind is GenerationErrorKind.SourceTooLong or GenerationErrorKind.InstructionTooLong ? 400 : (int?)null, ex.Limit);
        // No call reached either endpoint, so these refusals were made locally.
        Assert.Equal(0, account.Wire.Count("/reply") + account.Wire.Count("/compose"));
    }

    [Fact]
    public async Task EachGenerationSpendsTheDailyLimitUntilItIsReached()
    {
        using var account = await Backend.SignInAsync();
        var generator = new Generator(account.Api, account.Store, account.Registrar);

        var reply = await generator.ReplyAsync("Привет! Когда встреча?", Recipient.Work, "коротко", null, null, GenerationOptions.None);
        Assert.Contains("Когда встреча?", reply.Text);
        Assert.Contains("коротко", reply.Text);
        // The reply is detected as Russian, and one of the two daily generations remains.
        Assert.Equal(("ru", 2, 1), (reply.Language, reply.Usage!.DailyLimit, reply.Usage.DailyRemaining));
        var compose = await generator.ComposeAsync("Invite the team to lunch", false, "en", null,
            new(new GenerationContextPayload("Head of sales", ["Lunch is at noon"])));
        Assert.Contains("Invite the team to lunch", compose.Text);
        Assert.Contains("Head of sales", compose.Text);
        // The second generation spends the last one, so the next call must hit the limit.
        Assert.Equal(0, compose.Usage!.DailyRemaining);

        var limit = await Assert.ThrowsAsync<GenerationException>(() =>
            generator.ComposeAsync("One more", false, null, null, GenerationOptions.None));

        Assert.Equal((GenerationErrorKind.LimitReached, "DAILY_LIMIT_REACHED"), (limit.Kind, limit.ServerCode));
        // The limit error carries when the allowance resets and how long to wait before trying
        // again.
        Assert.True(limit.ResetsAt > DateTimeOffset.UtcNow);
        Assert.True(limit.RetryAfter > TimeSpan.Zero);
    }

    [Fact]
    public async Task GenerationWaitsForTheLegalConsent()
    {
        using var account = await Backend.SignInAsync(consent: false);
        var generator = new Generator(account.Api, account.Store, account.Registrar);
        Assert.False(account.Store.HasConsent);

        var ex = await Assert.ThrowsAsync<GenerationException>(() => generator.ComposeAsync("Hello", false, null, null, GenerationOptions.None));
        Assert.Equal(GenerationErrorKind.ConsentRequired, ex.Kind);

        await account.Store.AcceptConsentAsync();
        Assert.True(account.Store.HasConsent);
        Assert.Contains("Hello", (await generator.ComposeAsync("Hello", false, null, null, GenerationOptions.None)).Text);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(3)]
    public async Task ALostAnswerIsRetriedUnderTheSameGenerationId(int lostAnswers)
    {
        // Interlocked counting lets the hook discard exactly the first lostAnswers /reply answers,
        // each after the server has produced it.
        var lost = 0;
        var wire = new Wire(async (request, send) =>
        {
            var response = await send();
            if (request.RequestUri!.AbsolutePath != "/reply" || Interlocked.Increment(ref lost) > lostAnswers) return response;
            response.Dispose();
            // The server has already produced and counted this answer, so only the client loses
            // it.
            throw new HttpRequestException(HttpRequestError.ResponseEnded, "The answer was lost.");
        });
        using var account = await Backend.SignInAsync(wire: wire);
        var delays = new List<TimeSpan>();
        // The injected delay records each back-off instead of waiting, which keeps the test fast.
        var generator = new Generator(account.Api, account.Store, account.Registrar, (delay, _) => { delays.Add(delay); return Task.CompletedTask; });
        var reply = () => generator.ReplyAsync("Are we still on for Friday?", Recipient.Friend, null, null, null, GenerationOptions.None);

        // With one lost answer the second attempt succeeds; with three, every attempt is lost.
        if (lostAnswers < 3)
            // The stand-in answered the retry from the first attempt: one generation spent.
            Assert.Equal(1, (await reply()).Usage!.DailyRemaining);
        else
            Assert.Equal(GenerationErrorKind.Offline, (await Assert.ThrowsAsync<GenerationException>(reply)).Kind);

        // At most three attempts are made: one lost answer needs two attempts, and three lost
        // answers use up all three.
        Assert.Equal(Math.Min(lostAnswers + 1, 3), wire.Count("/reply"));
        // Back-offs of 0.5 s and then 1 s come before the second and third attempts; with one loss
        // only the 0.5 s delay occurs.
        Assert.Equal(new[] { 0.5, 1.0 }.Take(Math.Min(lostAnswers, 2)), delays.Select(d => d.TotalSeconds));
    }
}
