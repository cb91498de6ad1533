/*
 * Drives each job of the program end to end through QuickBarViewModel: sign-in, consent,
 * composing, replying to copied text, regenerating, copying, dictation, the balance, context
 * profiles, the daily limit and offline retry. All tests in the class share the TwoPerDayBackend
 * fixture's backend, while each test builds its own QuickBar with its own temporary folder, which
 * is deleted when the bar is disposed. Most tests start with SignInAsync, which runs
 * InitializeAsync, the email submit, the code submit and consent in that order. Assertions compare
 * the view model's Phase, Result, Issue and localized strings looked up through the bar's own
 * Localizer.
 */
using System.Globalization;
using TelsaVik.Context;
using TelsaVik.Core.Generation;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Presentation.Models;
using TelsaVik.Presentation.Platform;
using TelsaVik.Tests.Core;
using Xunit;

namespace TelsaVik.Tests.App;

/// <summary>Each job of the program, driven through the quick bar's view model as the view drives it.</summary>
public sealed class QuickBarJobTests(TwoPerDayBackend fixture) : IClassFixture<TwoPerDayBackend>
{
    /// <summary>
    /// The optional Wire lets a test count requests or fail them, and the optional clock lets a
    /// test move time by hand. Both are passed straight into the QuickBar constructor.
    /// </summary>
    private QuickBar Bar(Wire? wire = null, IClock? clock = null) => new(fixture.Backend, wire, clock);

    [Fact]
    public async Task SignsInWithTheEmailedCodeAfterAWrongOneAndSignsOut()
    {
        using var bar = Bar();
        var model = bar.Model;
        // Sign-in is done step by step here, not through SignInAsync, so that a wrong code can be
        // submitted between the two steps.
        await model.InitializeAsync();
        model.Email = bar.Account.Email;
        // With only Email filled in, SubmitCommand asks the backend to send a code, and CodeSent
        // turns true.
        await model.SubmitCommand.ExecuteAsync(null);
        Assert.True(model.CodeSent);
        // NextCodeAsync reads the code the backend issued for this email, as if taken from the
        // mail.
        var code = await fixture.Backend.NextCodeAsync(bar.Account.Email);

        // This picks a code that can never equal the real one: if the real code is "000000" it
        // submits "111111", otherwise it submits "000000".
        model.Code = code == "000000" ? "111111" : "000000";
        await model.SubmitCommand.ExecuteAsync(null);
        // A rejected code leaves the bar signed out but keeps CodeSent true, so the next submit is
        // still read as a code entry and not as a new email.
        Assert.Equal(bar.L["signin.error.code"], model.Issue);
        Assert.True(model.SignedOut && model.CodeSent);

        model.Code = code;
        await model.SubmitCommand.ExecuteAsync(null);
        Assert.True(model.Account.SignedIn && model.Account.Ready);
        // After a good code, Issue is cleared and CodeSent is reset to false.
        Assert.Equal((bar.Account.Email, "", false), (model.Account.Email, model.Issue, model.CodeSent));

        // Signing out also drops the API session, which is why the next assertion checks that
        // Session is null.
        await model.SignOutAsync();
        Assert.True(model.SignedOut);
        Assert.Null(bar.Account.Api.Session);
    }

    [Fact]
    public async Task AcceptingTheTermsOpensTheEditor()
    {
        // With consent set to false, sign-in stops just before ConsentCommand, so the terms are
        // still pending and the editor stays locked.
        using var bar = await Bar().SignInAsync(consent: false);
        Assert.True(bar.Model.NeedsConsent);
        Assert.False(bar.Model.CanEdit);

        await bar.Model.ConsentCommand.ExecuteAsync(null);

        Assert.False(bar.Model.NeedsConsent);
        Assert.True(bar.Model.CanEdit && bar.Model.ShowEditor);
    }

    [Fact]
    public async Task ComposesAMessageFromAnInstruction()
    {
        using var bar = await Bar().SignInAsync();

        // ComposeAsync clears IsReply, sets Draft and submits. The backend's answer contains the
        // instruction text, which is what the assertion relies on.
        await bar.ComposeAsync("Invite the team to lunch on Friday");

        Assert.Equal(BarPhase.Result, bar.Model.Phase);
        Assert.Contains("Invite the team to lunch on Friday", bar.Model.Result);
    }

    [Fact]
    public async Task TheCopiedTextBecomesTheSourceOfAReplyToTheChosenRecipient()
    {
        using var bar = await Bar().SignInAsync();
        var model = bar.Model;

        // An accepted copied text switches the bar to reply mode and becomes its Source.
        await model.OpenAsync(new(CopiedTextStatus.Accepted, new CopiedText("Can we meet at noon?", 7, DateTimeOffset.UtcNow)));
        Assert.True(model.IsReply);
        Assert.Equal("Can we meet at noon?", model.Source);
        // As the view's "friend" button does.
        model.Recipient = Recipient.Friend;
        // SubmitAsync is called directly here, whereas the other tests go through SubmitCommand.
        await model.SubmitAsync();

        Assert.Equal(BarPhase.Result, model.Phase);
        // The result starts with the recipient and the quoted source. The chosen recipient is also
        // saved in Settings.LastRecipient as "friend".
        Assert.StartsWith("(friend) Re: «Can we meet at noon?»", model.Result);
        Assert.Equal("friend", model.Settings.LastRecipient);
    }

    [Fact]
    public async Task RegeneratesTheResult()
    {
        using var bar = await Bar().SignInAsync();
        await bar.ComposeAsync("Thank the supplier");
        var first = bar.Model.Result;

        // A regeneration must give a different text, marked "(variant".
        await bar.Model.RegenerateCommand.ExecuteAsync(null);

        Assert.Equal(BarPhase.Result, bar.Model.Phase);
        Assert.NotEqual(first, bar.Model.Result);
        Assert.Contains("Thank the supplier (variant", bar.Model.Result);
    }

    [Fact]
    public async Task CopiesTheResultOnceWithinTheCopiedLabelsTime()
    {
        // A ManualClock lets the test move time by exactly one second around the copied label's
        // time window.
        var clock = new ManualClock();
        using var bar = await Bar(clock: clock).SignInAsync();
        await bar.ComposeAsync("Say hello to Anna");
        var copies = 0;
        bar.Model.CopyCompleted += (_, _) => copies++;

        // The first copy raises CopyCompleted once and switches CopyLabel to the "copied" string.
        await bar.Model.CopyCommand.ExecuteAsync(null);
        Assert.Equal((1, bar.L["result.copied"]), (copies, bar.Model.CopyLabel));
        // A second copy while the clock has not moved is ignored, so the count stays at 1.
        await bar.Model.CopyAsync();
        Assert.Equal(1, copies);
        // One second later the window has passed, and the next copy is counted.
        clock.Now += TimeSpan.FromSeconds(1);
        await bar.Model.CopyAsync();
        Assert.Equal(2, copies);
    }

    [Theory]
    [InlineData(1.0, true)]
    [InlineData(0.3, false)]
    public async Task TranscribesARecordedClipIntoTheDraft(double seconds, bool heard)
    {
        // The Wire counts requests, which lets the short-clip case prove that no dictation request
        // was ever sent.
        var wire = new Wire();
        using var bar = await Bar(wire).SignInAsync();
        var model = bar.Model;
        bar.Recorder.Clip = TimeSpan.FromSeconds(seconds);
        // The keyboard input language is fixed to "en-US" so the test does not depend on the
        // machine's settings.
        model.ReadInputLanguage = () => "en-US";
        model.Draft = "Note:";

        // The first VoiceCommand starts recording. The second one stops it, and the WavRecorder
        // writes the clip to disk.
        await model.VoiceCommand.ExecuteAsync(null);
        Assert.True(model.IsRecording);
        await model.VoiceCommand.ExecuteAsync(null);

        Assert.Equal(BarPhase.Editing, model.Phase);
        // In both cases the recorded WAV file is deleted after it has been handled.
        Assert.False(File.Exists(bar.Recorder.LastFile));
        if (heard)
            Assert.Matches(@"^Note: Dictated 1\.0 s of audio at -\d+ dB$", model.Draft);
        else
            Assert.Equal(("Note:", bar.L["voice.issue.too_short"], 0), (model.Draft, model.Issue, wire.Count("/api/v1/dictation")));
    }

    [Fact]
    public async Task ShowsTheBalanceAfterSignInAndRefreshAndHandsOffToThePlansPage()
    {
        // Right after sign-in the backend reports two generations left for the day.
        using var bar = await Bar().SignInAsync();
        Assert.Equal(bar.L.Format("balance.remaining", 2), bar.Model.Account.Balance);

        await bar.ComposeAsync("Remind Tom about the invoice");
        // The balance only changes after RefreshAccountAsync. Here one generation has brought it
        // from 2 down to 1.
        await bar.Model.RefreshAccountAsync();
        Assert.Equal(bar.L.Format("balance.remaining", 1), bar.Model.Account.Balance);

        // The plans link points to the backend's own host at /payment and carries a "#handoff="
        // fragment.
        var plans = await bar.Backend.PlansUriAsync();
        Assert.Equal((fixture.Backend.Url.Authority, "/payment"), (plans!.Authority, plans.AbsolutePath));
        Assert.StartsWith("#handoff=", plans.Fragment);
    }

    [Fact]
    public async Task AGenerationSendsTheSelectedProfileAndItsImportedDocument()
    {
        using var bar = await Bar().SignInAsync();
        // The context store is switched to the signed-in user's id before any profile is saved to
        // it.
        await bar.Context.SwitchAccountAsync(bar.Model.Account.UserId);
        var profile = await bar.Context.SaveAsync(new ContextProfile { Name = "Shop", Company = "Northwind Kettles" });
        var document = Path.Combine(bar.Folder, "warranty.txt");
        await File.WriteAllTextAsync(document, "The warranty on every kettle lasts two years.");
        await bar.Context.ImportAsync(profile.Id, document);
        await bar.Context.SelectAsync(profile.Id);
        // Checks that there is exactly one profile and that it holds the one imported file.
        Assert.Single(Assert.Single(bar.Context.Profiles).Attachments);

        // Turning ContextEnabled on makes the submit include what BuildContext produces, which the
        // bar wires to Context.Build. The echoed result then shows the company line and a
        // reference count.
        bar.Model.ContextEnabled = true;
        await bar.ComposeAsync("Tell the customer how long the kettle warranty lasts");

        Assert.Equal(BarPhase.Result, bar.Model.Phase);
        Assert.Contains("Company: Northwind Kettles", bar.Model.Result);
        Assert.Contains("[1 reference(s):", bar.Model.Result);
    }

    [Fact]
    public async Task AGenerationPastTheDailyLimitSaysWhenItIsAvailableAgain()
    {
        using var bar = await Bar().SignInAsync();
        await bar.ComposeAsync("Wish Ola a happy birthday");
        // The first compose and one regeneration use up both of the day's generations.
        await bar.Model.RegenerateCommand.ExecuteAsync(null);
        Assert.Equal(BarPhase.Result, bar.Model.Phase);

        // The third generation passes the daily limit.
        await bar.Model.RegenerateCommand.ExecuteAsync(null);

        // The expected reset time is the next UTC midnight shown in local time, formatted as a
        // short time in the "en" culture. For example, at UTC+3 it is 03:00 on the following day's
        // clock, which prints as "3:00 AM".
        var resets = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(1), TimeSpan.Zero).ToLocalTime();
        Assert.Equal(bar.L.Format("issue.limit.daily", resets.ToString("t", CultureInfo.GetCultureInfo("en"))), bar.Model.Issue);
        // Retry is turned off because the limit would refuse the request again.
        Assert.False(bar.Model.CanRetry);
    }

    [Fact]
    public async Task ABackendThatIsDownGivesTheOfflineMessageAndARetryThatWorksOnceItIsBack()
    {
        // While down is true, every request through the Wire throws a connection error before it
        // reaches the backend.
        var down = false;
        var wire = new Wire((_, send) => down
            ? throw new HttpRequestException(HttpRequestError.ConnectionError, "Connection refused")
            : send());
        using var bar = await Bar(wire).SignInAsync();
        // The backend is taken down only after sign-in, so sign-in itself succeeds.
        down = true;

        await bar.ComposeAsync("Ask Mark for the report");
        // A connection error keeps the draft in Editing, shows the offline message and allows a
        // retry.
        Assert.Equal((BarPhase.Editing, bar.L["issue.offline"], true), (bar.Model.Phase, bar.Model.Issue, bar.Model.CanRetry));

        down = false;
        // Once the backend is back, the retry sends the same instruction again and succeeds.
        await bar.Model.RetryCommand.ExecuteAsync(null);
        Assert.Contains("Ask Mark for the report", bar.Model.Result);
    }
}
