using TelsaVik.App;
using TelsaVik.Context;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Localization;
using TelsaVik.Core.Settings;
using TelsaVik.Platform.Windows;
using TelsaVik.Presentation.Models;
using TelsaVik.Presentation.Platform;
using TelsaVik.Tests.Core;

namespace TelsaVik.Tests.App;

/// <summary>
/// The quick bar joined as DesktopHost joins it: the view model over BackendAdapter over the core's
/// services against the stand-in, PreviewServices for the platform, a WAV-writing recorder for the
/// microphone and a ContextWorkspace in a temporary folder.
/// </summary>
internal sealed class QuickBar : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("quickbar-").FullName;

    public QuickBar(StandIn backend, Wire? wire = null, IClock? clock = null)
    {
        ContextStrings.Include();
        Localizer.Include(typeof(QuickBarViewModel).Assembly, "TelsaVik.Presentation.Localization.strings.json");
        L = new Localizer(UiLanguage.En);
        Server = backend;
        Account = backend.Connect(wire: wire);
        Backend = new BackendAdapter(Account.Api, Account.Store, Account.Registrar, () => L);
        Recorder = new WavRecorder(folder);
        Model = new QuickBarViewModel(Backend, new PreviewServices(), Recorder, new AppSettings(), L, new InlineDispatcher(), clock);
        Context = new ContextWorkspace(Path.Combine(folder, "context"), _ => new EphemeralDataProtector());
        Model.BuildContext = () => Context.Build(Model.Source, Model.Draft, Model.CustomInstructions, Model.IsReply);
    }

    public Localizer L { get; }
    public StandIn Server { get; }
    public Account Account { get; }
    public BackendAdapter Backend { get; }
    public WavRecorder Recorder { get; }
    public QuickBarViewModel Model { get; }
    public ContextWorkspace Context { get; }
    public string Folder => folder;

    /// <summary>Signs in through the bar's fields with the printed code and, unless told not to, accepts the terms.</summary>
    public async Task<QuickBar> SignInAsync(bool consent = true)
    {
        await Model.InitializeAsync();
        Model.Email = Account.Email;
        await Model.SubmitCommand.ExecuteAsync(null);
        Model.Code = await Server.NextCodeAsync(Account.Email);
        await Model.SubmitCommand.ExecuteAsync(null);
        if (consent) await Model.ConsentCommand.ExecuteAsync(null);
        return this;
    }

    /// <summary>Types an instruction in message mode and sends it.</summary>
    public Task ComposeAsync(string instruction)
    {
        Model.IsReply = false;
        Model.Draft = instruction;
        return Model.SubmitCommand.ExecuteAsync(null);
    }

    public void Dispose()
    {
        Model.Dispose();
        Context.Dispose();
        Backend.Dispose();
        Account.Dispose();
        Directory.Delete(folder, true);
    }
}

internal sealed class InlineDispatcher : IUiDispatcher
{
    public bool CheckAccess() => true;
    public void Post(Action action) => action();
    public Task InvokeAsync(Func<Task> action) => action();
}

/// <summary>Hands back a clip of a 440 Hz tone written as the Windows recorder writes it.</summary>
internal sealed class WavRecorder(string folder) : IVoiceRecorder
{
    public TimeSpan Clip { get; set; } = TimeSpan.FromSeconds(1);
    public string? LastFile { get; private set; }
    public bool IsRecording { get; private set; }
    public event EventHandler<float>? Level;
    public event EventHandler<VoiceCaptureException?>? Stopped { add { } remove { } }

    public Task StartAsync(TimeSpan maxDuration, CancellationToken cancellationToken = default)
    {
        IsRecording = true;
        return Task.CompletedTask;
    }

    public Task<RecordedAudio?> StopAsync()
    {
        IsRecording = false;
        LastFile = Path.Combine(folder, Guid.NewGuid() + ".wav");
        var samples = new short[(int)(Clip.TotalSeconds * 16_000)];
        for (var i = 0; i < samples.Length; i++) samples[i] = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16_000));
        float level;
        using (var writer = new PcmWaveWriter(File.Create(LastFile), TimeSpan.FromSeconds(40)))
            level = writer.Append(samples);
        Level?.Invoke(this, level);
        return Task.FromResult<RecordedAudio?>(new(LastFile, Clip, "audio/wav", "clip.wav"));
    }

    public void Cancel() => IsRecording = false;
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
