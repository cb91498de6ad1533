using System.Text.Json;
using TelsaVik.Core.Accounts;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Core.Localization;
using TelsaVik.Core.Networking;

namespace TelsaVik.Core.Installations;

/// <summary>
/// Registration results. NotSignedIn and Unsupported are distinct from Failed, so callers can tell
/// them apart.
/// </summary>
public enum InstallationOutcome { Registered, Unchanged, Failed, Unsupported, NotSignedIn }
