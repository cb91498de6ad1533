/*
 * Provides the backend the tests share. BackendFixture starts one StandIn per test class, and
 * StandIn runs the built backend as a child process. It learns the backend's URL from the "Now
 * listening on" line and queues the sign-in codes printed on standard output per address. Connect
 * builds ApiClient, AccountStore, InstallationRegistrar and AuthSession over a Wire handler, and
 * SignInAsync drives the code flow through them. Account owns those objects and disposes them.
 * Wire records each request path and lets a test hook alter or fail a response, and ManualClock
 * lets time be set by hand.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using TelsaVik.Core.Accounts;
using TelsaVik.Core.Authentication;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Installations;
using TelsaVik.Core.Networking;
using Xunit;

namespace TelsaVik.Tests.Core;

/// <summary>
/// One backend stand-in (stubs/Backend) for a test class. A subclass overriding Settings starts it
/// with other limits, e.g. ["DailyLimit=2"].
/// </summary>
public class BackendFixture : IAsyncLifetime
{
    public StandIn Backend { get; private set; } = null!;
    protected virtual string[] Settings => [];
    public async Task InitializeAsync() => Backend = await StandIn.StartAsync(Settings);
    /// <summary>
    /// The null check covers an InitializeAsync that threw before Backend was assigned.
    /// </summary>
    public async Task DisposeAsync() { if (Backend is not null) await Backend.DisposeAsync(); }
}

/// <summary>
/// The built stand-in run as a child process on a loopback port the system picks; it reads the
/// sign-in codes the stand-in prints in place of emails.
/// </summary>
public sealed partial class StandIn : IAsyncDisposable
{
    private readonly Process process;
    /// <summary>
    /// Keyed case-insensitively, so a code printed for an address in different letter case still
    /// reaches the test waiting for it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Channel<string>> codes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Completed by Read with the listening URL or failed by the Exited handler;
    /// RunContinuationsAsynchronously keeps the awaiting StartAsync off the process's output
    /// callback thread.
    /// </summary>
    private readonly TaskCompletionSource<Uri> listening = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private StandIn(Process process) => this.process = process;

    public Uri Url { get; private set; } = null!;
    public ConcurrentQueue<string> Output { get; } = new();

    /// <summary>Settings are the stand-in's own, as "Key=value" (DailyLimit, OtpSeconds, TokenSeconds, ...).</summary>
    public static async Task<StandIn> StartAsync(params string[] settings)
    {
        var dll = Locate();
        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests; otherwise "dotnet"
        // is looked up on the path.
        var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = Path.GetDirectoryName(dll)!,
        };
        // Port 0 lets the operating system pick a free port. Each setting becomes a switch, so
        // "DailyLimit=2" is passed as "--DailyLimit=2".
        foreach (var argument in new[] { dll, "--urls", "http://127.0.0.1:0" }.Concat(settings.Select(s => "--" + s)))
            info.ArgumentList.Add(argument);
        var standIn = new StandIn(new Process { StartInfo = info, EnableRaisingEvents = true });
        standIn.process.OutputDataReceived += (_, e) => standIn.Read(e.Data);
        standIn.process.ErrorDataReceived += (_, e) => { if (e.Data is not null) standIn.Output.Enqueue(e.Data); };
        // If the process exits before printing its URL, StartAsync fails with the collected
        // output. Once the URL is set, TrySetException has no effect.
        standIn.process.Exited += (_, _) => standIn.listening.TrySetException(
            new InvalidOperationException("The stand-in stopped: " + string.Join('\n', standIn.Output)));
        standIn.process.Start();
        standIn.process.BeginOutputReadLine();
        standIn.process.BeginErrorReadLine();
        // On the 60-second timeout or an early exit, the process is killed before the exception
        // propagates.
        try { standIn.Url = await standIn.listening.Task.WaitAsync(TimeSpan.FromSeconds(60)); }
        catch { await standIn.DisposeAsync(); throw; }
        return standIn;
    }

    private void Read(string? line)
    {
        if (line is null) return;
        Output.Enqueue(line);
        // Only the first listening line sets the URL; TrySetResult ignores any later one.
        if (Listening().Match(line) is { Success: true } address) listening.TrySetResult(new Uri(address.Groups[1].Value));
        else if (SignInCode().Match(line) is { Success: true } code)
            Codes(code.Groups[1].Value).Writer.TryWrite(code.Groups[2].Value);
    }

    /// <summary>
    /// GetOrAdd lets Read and NextCodeAsync create the same channel in either order.
    /// </summary>
    private Channel<string> Codes(string email) => codes.GetOrAdd(email, _ => Channel.CreateUnbounded<string>());

    /// <summary>The next code the stand-in "emailed" to this address.</summary>
    public async Task<string> NextCodeAsync(string email) =>
        await Codes(email).Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

    /// <summary>A signed-out client of this stand-in, for a new address, wired as the program wires it.</summary>
    public Account Connect(IClock? clock = null, Wire? wire = null, ISecretStore? secrets = null)
    {
        // Passing the secret store of an earlier Account gives the new client that account's
        // persisted session, which the restart tests rely on.
        wire ??= new Wire();
        secrets ??= new InMemorySecretStore();
        var http = new HttpClient(wire) { Timeout = Timeout.InfiniteTimeSpan };
        var api = new ApiClient(http, new AppInfo(Url, "1.4.0", "7", "10.0.26100", "x64"), secrets, () => "en", clock!);
        var store = new AccountStore(api, clock);
        var registrar = new InstallationRegistrar(api, store, clock);
        // A fresh GUID makes each address unique, so the codes, limits and cooldowns of one test
        // do not spill into another on the shared backend.
        return new Account($"u{Guid.NewGuid():N}@example.test", secrets, wire, http, api, store, registrar,
            new AuthSession(api, store, registrar, clock));
    }

    /// <summary>Signs a new address in through AuthSession with the code from the console.</summary>
    public async Task<Account> SignInAsync(bool consent = true, IClock? clock = null, Wire? wire = null)
    {
        var account = Connect(clock, wire);
        await account.Auth.RequestCodeAsync(account.Email);
        // The code is read from the backend's console output, so signing in needs no mailbox.
        Assert.True(await account.Auth.VerifyAsync(await NextCodeAsync(account.Email)));
        // Tests that exercise consent pass false so the account stays before acceptance.
        if (consent) await account.Store.AcceptConsentAsync();
        return account;
    }

    public async ValueTask DisposeAsync()
    {
        // Kill throws InvalidOperationException if the process has already exited; that is ignored
        // and the wait for exit still runs.
        try { if (!process.HasExited) process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        await process.WaitForExitAsync();
        process.Dispose();
    }

    /// <summary>The newest build of stubs/Backend, found above the test output or this source file.</summary>
    private static string Locate([CallerFilePath] string source = "")
    {
        // The test output folder is searched upward first, then the folder of this source file,
        // which CallerFilePath records at compile time.
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source)! })
            for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
            {
                var bin = Path.Combine(dir.FullName, "stubs", "Backend", "bin");
                // When several builds exist, such as Debug and Release, the most recently written
                // Backend.dll is used.
                if (Directory.Exists(bin) && Directory.EnumerateFiles(bin, "Backend.dll", SearchOption.AllDirectories)
                        .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault() is { } dll)
                    return dll;
            }
        throw new InvalidOperationException("stubs/Backend is not built; building the test project builds it.");
    }

    [GeneratedRegex(@"Now listening on: (http://\S+)")]
    private static partial Regex Listening();

    [GeneratedRegex(@"Sign-in code for (\S+): (\d+)")]
    private static partial Regex SignInCode();
}

public sealed record Account(string Email, ISecretStore Secrets, Wire Wire, HttpClient Http, ApiClient Api,
    AccountStore Store, InstallationRegistrar Registrar, AuthSession Auth) : IDisposable
{
    public void Dispose()
    {
        // Disposal goes from the services built on ApiClient down to the HttpClient beneath it.
        Registrar.Dispose();
        Store.Dispose();
        Api.Dispose();
        Http.Dispose();
    }
}

/// <summary>
/// The client's connection to the stand-in; it notes each request's path, and a hook may change,
/// drop or fail what passes.
/// </summary>
public sealed class Wire(Func<HttpRequestMessage, Func<Task<HttpResponseMessage>>, Task<HttpResponseMessage>>? hook = null)
    : DelegatingHandler(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false })
{
    public ConcurrentQueue<string> Paths { get; } = new();
    // Counts every recorded request with exactly this path, retried and failed ones included.
    public int Count(string path) => Paths.Count(p => p == path);

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The path is recorded before sending, so a request whose answer the hook throws away
        // still counts.
        Paths.Enqueue(request.RequestUri!.AbsolutePath);
        // The hook receives a callback that performs the real send, so it can inspect or replace
        // the response, or throw after it.
        return hook is null ? base.SendAsync(request, ct) : hook(request, () => base.SendAsync(request, ct));
    }
}

public sealed class ManualClock : IClock
{
    /// <summary>
    /// Starts at the real current time, so tokens the backend issues look fresh until a test moves
    /// Now.
    /// </summary>
    public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;
}
