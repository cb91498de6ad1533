/*
 * Defines API failure kinds, reasons for a sign-out, and relative website path constants.
 */
namespace TelsaVik.Core.Networking;

public enum ApiFailure { Offline, Cancelled, Server, InvalidResponse, SignedOut }
public enum SignOutReason { User, RefreshRefused, TokenRejected }
/// <summary>
/// Paths are written without a leading slash.
/// </summary>
public static class WebsitePaths
{
    public const string Windows = "";
    public const string Payment = "payment";
    public const string AccountDeletion = "account/delete";
}
