using TelsaVik.Core.Accounts;
using TelsaVik.Core.Installations;
using TelsaVik.Core.Networking;

namespace TelsaVik.Core.Generation;

/// <summary>
/// Once the service has accepted a request under a session, an installation not yet confirmed for
/// that session is registered before the result is handed back.
/// </summary>
internal static class RegistrationHandoff
{
    public static async Task AfterAuthenticatedSuccessAsync(ApiClient api, InstallationRegistrar registrar,
        AccountStore account, SessionTokens session, CancellationToken ct)
    {
        // Another account's session, or a service without installations, has nothing to register.
        if (registrar.IsConfirmedForCurrentSession || api.Session?.UserId != session.UserId
            || account.IsConfigLoaded && !account.Config.Feature("installations"))
            return;
        await registrar.WaitForSessionAsync(ct: ct).ConfigureAwait(false);
    }
}
