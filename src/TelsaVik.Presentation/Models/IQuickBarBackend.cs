namespace TelsaVik.Presentation.Models;

/// <summary>
/// The account, generation and voice jobs behind the quick bar. Failures arrive as QuickBarException;
/// Changed may fire from any thread.
/// </summary>
public interface IQuickBarBackend
{
    event EventHandler? Changed;
    AccountSnapshot Snapshot { get; }
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task RefreshAsync(CancellationToken cancellationToken = default);
    Task RequestCodeAsync(string email, CancellationToken cancellationToken = default);
    Task VerifyAsync(string code, CancellationToken cancellationToken = default);
    void UseAnotherEmail();
    Task ResendAsync(CancellationToken cancellationToken = default);
    Task SignOutAsync(CancellationToken cancellationToken = default);
    Task AcceptConsentAsync(CancellationToken cancellationToken = default);
    Task<string> GenerateAsync(GenerationRequest request, CancellationToken cancellationToken = default);
    Task<string> TranscribeAsync(byte[] wav, TimeSpan duration, IReadOnlyList<string> languages, CancellationToken cancellationToken = default);
    Task<Uri> PlansUriAsync(CancellationToken cancellationToken = default);
}
