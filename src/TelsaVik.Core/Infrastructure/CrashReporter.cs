/*
 * Keeps a small JSON file of fatal-error summaries and later posts them, unauthenticated, to the
 * client-errors endpoint. RecordFatal merges repeats of the same exception type and HResult under
 * the same app version into one entry by raising its count. SendPendingAsync reads a snapshot and
 * sends each entry. It deletes from the file only entries that were sent, are older than seven
 * days, or were answered with status 400. One lock guards every file read and write but is not
 * held while a request is in flight, so recording can proceed during sending.
 */
using System.Text.Json;
using TelsaVik.Core.Networking;

namespace TelsaVik.Core.Infrastructure;

public sealed class CrashReporter
{
    private ApiClient api;

    private string path;

    private readonly IClock clock;

    private readonly System.Threading.Lock gate;

    public CrashReporter(ApiClient api, string path, IClock? clock = null)
    {
        this.api = api;
        this.path = path;
        this.clock = clock ?? SystemClock.Instance;
        gate = new System.Threading.Lock();
    }
    public void RecordFatal(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        using (System.Threading.Lock.Scope scope = gate.EnterScope())
        {
            try
            {
                List<PendingReport> list = Load();
                // Example: an exception with HResult -1 gives a code ending in ":0xFFFFFFFF";
                // Clean keeps only letters, digits and _.:/- and cuts the result to 80 characters.
                string code = Clean($"{exception.GetType().FullName}:0x{exception.HResult:X8}", 80, code: true);
                string version = Clean($"{api.Info.Version} ({api.Info.Build})", 40);
                int index = list.FindIndex(r => r.Code == code && r.AppVersion == version);
                if (index >= 0)
                {
                    // Count is capped at 10000, so repeated crashes cannot overflow it.
                    list[index] = list[index] with
                    {
                        Count = Math.Min(10000, list[index].Count + 1)
                    };
                }
                else
                {
                    list.Add(new PendingReport(code, version, Clean("Windows " + api.Info.OsVersion, 40), 1, clock.Now));
                }
                // I/O, access and JSON errors here are dropped by the filter below. Because Load
                // reads an unparsable file as empty, such a file is replaced by a list holding
                // only this entry.
                Save(list);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
            }
        }
    }

    public async Task SendPendingAsync(CancellationToken ct = default(CancellationToken))
    {
        List<PendingReport> reports;
        using (System.Threading.Lock.Scope scope = gate.EnterScope())
        {
            reports = Load();
        }
        foreach (PendingReport item in reports)
        {
            bool remove = clock.Now - item.RecordedAt > TimeSpan.FromDays(7.0);
            if (!remove)
            {
                try
                {
                    await api.SendAsync(new ApiRequest(HttpMethod.Post, "/api/v1/client-errors")
                    {
                        Authenticated = false,
                        Body = new { platform = AppInfo.Platform, kind = "crash", code = item.Code, app_version = item.AppVersion, os_version = item.OsVersion, count = item.Count }
                    }, ct).ConfigureAwait(continueOnCapturedContext: false);
                    remove = true;
                }
                catch (ApiException ex) when (ex.Failure != ApiFailure.Cancelled)
                {
                    // Cancellation propagates; other API failures keep the entry for a later call
                    // unless the server rejected it with 400.
                    remove = ex.Status == 400;
                }
            }
            if (!remove)
            {
                continue;
            }
            using System.Threading.Lock.Scope scope = gate.EnterScope();
            List<PendingReport> list = Load();
            // Matches by record value equality, so an entry whose count RecordFatal raised in the
            // meantime no longer matches and stays for the next send.
            int index = list.FindIndex(r => r == item);
            if (index >= 0)
            {
                list.RemoveAt(index);
                Save(list);
            }
        }
    }

    private List<PendingReport> Load()
    {
        try
        {
            return (!File.Exists(path)) ? new List<PendingReport>() : (JsonSerializer.Deserialize<List<PendingReport>>(File.ReadAllText(path), ApiJson.Options) ?? new List<PendingReport>());
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
        {
            return new List<PendingReport>();
        }
    }

    private void Save(List<PendingReport> reports)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // Writing a uniquely named temp file and then moving it over the target replaces the file
        // in one move rather than rewriting it in place.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(reports, ApiJson.Options));
        File.Move(temp, path, overwrite: true);
    }

    private static string Clean(string value, int max, bool code = false)
    {
        return new string(value.Where(c => char.IsAsciiLetterOrDigit(c) || (code ? "_.:/-" : " ._()+-").Contains(c, StringComparison.Ordinal)).Take(max).ToArray());
    }

    private sealed record PendingReport(string Code, string AppVersion, string OsVersion, int Count, DateTimeOffset RecordedAt);
}
