/*
 * Lists the five outcomes of an installation registration attempt, including unsupported and
 * signed-out.
 */
namespace TelsaVik.Core.Installations;

public enum InstallationOutcome { Registered, Unchanged, Failed, Unsupported, NotSignedIn }
