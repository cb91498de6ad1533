using System.Runtime.Versioning;

namespace TelsaVik.Platform.Windows;

public sealed partial class WindowsPasteService
{
    /// <summary>
    /// The process token's integrity level, the last sub-authority of its label SID (0x2000
    /// medium, 0x3000 high), or null when the token cannot be read.
    /// </summary>
    [SupportedOSPlatform("windows")]
    internal static unsafe uint? Integrity(nint process)
    {
        if (!NativeMethods.OpenProcessToken(process, NativeMethods.TOKEN_QUERY, out nint token))
            return null;
        try
        {
            // The TOKEN_MANDATORY_LABEL begins with the SID pointer, and the SID follows it in the
            // same buffer.
            nint* label = stackalloc nint[16];
            if (!NativeMethods.GetTokenInformation(token, NativeMethods.TokenIntegrityLevel, label, 16 * (uint)sizeof(nint), out _))
                return null;
            byte count = *NativeMethods.GetSidSubAuthorityCount(label[0]);
            return count == 0 ? null : *NativeMethods.GetSidSubAuthority(label[0], count - 1u);
        }
        finally { _ = NativeMethods.CloseHandle(token); }
    }
}
