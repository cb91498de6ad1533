/*
 * Tests two pieces of local state, each against files in a fresh temporary folder. The crash test
 * drives CrashReporter with a ManualClock and a backend connection from the shared BackendFixture,
 * then reads over plain HTTP what the backend kept. The settings test feeds damaged JSON to
 * JsonSettingsStore and checks that loading falls back to defaults and that one save leaves a
 * readable file.
 */
using System.Net.Http.Json;
using System.Text.Json;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Settings;
using Xunit;

namespace TelsaVik.Tests.Core;

public sealed class CrashReporterTests(BackendFixture fixture) : IClassFixture<BackendFixture>
{
    [Fact]
    public async Task RepeatedCrashesAreSentOnceWithTheirCount()
    {
        var clock = new ManualClock();
        using var account = fixture.Backend.Connect(clock);
        var path = Path.Combine(Path.GetTempPath(), "telsavik-tests", Guid.NewGuid().ToString("N"), "crashes.json");
        var reporter = new CrashReporter(account.Api, path, clock);
        clock.Now -= TimeSpan.FromDays(8);
        reporter.RecordFatal(new ArgumentException()); // too old to send by the time it is sent
        clock.Now += TimeSpan.FromDays(8);
        // The three timeouts differ only in message, yet a single TimeoutException report with
        // count 3 is expected below, so reports are grouped without their text.
        for (var i = 0; i < 3; i++) reporter.RecordFatal(new TimeoutException("private text " + i));
        reporter.RecordFatal(new InvalidOperationException());
        // Message text must not reach the pending file on disk, even before anything is sent.
        Assert.DoesNotContain("private", File.ReadAllText(path));

        await reporter.SendPendingAsync();
        // The second call must add nothing, because the backend still holds exactly two reports
        // afterwards.
        await reporter.SendPendingAsync();

        using var http = new HttpClient();
        var kept = (await http.GetFromJsonAsync<JsonElement[]>(new Uri(fixture.Backend.Url, "api/v1/client-errors")))!;
        // Each code is the exception type name, a colon and its HResult as eight upper-case hex
        // digits. The eight-day-old ArgumentException is absent.
        Assert.Equal(
            new[] { $"System.TimeoutException:0x{new TimeoutException().HResult:X8} x3", $"System.InvalidOperationException:0x{new InvalidOperationException().HResult:X8} x1" },
            kept.Select(r => $"{r.GetProperty("code").GetString()} x{r.GetProperty("count").GetInt32()}"));
        Assert.Equal("1.4.0 (7)", kept[0].GetProperty("app_version").GetString());
        // Once the reports are sent, the pending file holds an empty JSON array.
        Assert.Equal("[]", File.ReadAllText(path));
    }
}

public sealed class JsonSettingsStoreTests
{
    [Theory]
    [InlineData("{ not json")]
    [InlineData("null")]
    [InlineData("{\"offerCopiedText\": \"sometimes\"}")]
    [InlineData("{\"placement\": \"sideways\"}")]
    public void ACorruptFileGivesTheDefaultsAndASaveReplacesIt(string content)
    {
        var directory = Path.Combine(Path.GetTempPath(), "telsavik-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "settings.json");
        File.WriteAllText(path, content);
        var store = new JsonSettingsStore(path);

        var loaded = store.Load();

        Assert.Equal((KeyGesture.AltSpace, true, true, "client", PanelPlacement.Top),
            (loaded.Shortcut, loaded.OfferCopiedText, loaded.CloseAfterCopy, loaded.LastRecipient, loaded.Placement));
        loaded.Placement = PanelPlacement.Bottom;
        store.Save(loaded);
        Assert.Equal(PanelPlacement.Bottom, store.Load().Placement);
        // After the save, the folder holds only settings.json and no side file.
        Assert.Equal([path], Directory.GetFiles(directory));
    }
}
