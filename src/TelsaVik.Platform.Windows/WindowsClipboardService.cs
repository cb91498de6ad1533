/*
 * Offers text that another application has just copied, and writes text to the clipboard, from the
 * message window's UI thread. Change times come from clipboard update messages. These arrive from
 * a format listener or, if the listener cannot be added, from a timer that posts the same message
 * every second. TakeFreshCopiedText filters by sequence number, owner and age before opening the
 * clipboard, checks the privacy formats, and caches the text per sequence. MarkHandled and the
 * service's own writes record sequence numbers that are never offered again.
 */
using System.Runtime.Versioning;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Presentation.Platform;

namespace TelsaVik.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsClipboardService : IClipboardService
{
    private readonly WindowsMessageWindow window;
    private readonly IClock clock;
    /// <summary>
    /// Sequence number at start-up, so content copied before the service existed is never offered.
    /// </summary>
    private readonly uint baseline;
    private readonly uint exclude;
    private readonly uint ignore;
    private readonly uint history;
    private readonly uint cloud;
    private readonly bool listening;
    private readonly Timer? fallback;

    private uint lastSeen;
    /// <summary>
    /// own is the sequence number after this service's last write, and handled is the last one
    /// consumed or refused for privacy; TakeFreshCopiedText skips both.
    /// </summary>
    private uint own;
    private uint handled;
    /// <summary>
    /// Time the current lastSeen sequence was first observed, which is what maxAge is measured
    /// against.
    /// </summary>
    private DateTimeOffset observedAt;
    /// <summary>
    /// Text read for cachedSequence, reused while the sequence is unchanged so the clipboard is
    /// opened once per change.
    /// </summary>
    private uint? cachedSequence;
    private string? cached;
    private bool disposed;

    public WindowsClipboardService(WindowsMessageWindow window, IClock? clock = null)
    {
        this.window = window;
        this.clock = clock ?? SystemClock.Instance;
        baseline = lastSeen = NativeMethods.GetClipboardSequenceNumber();
        observedAt = this.clock.Now;
        exclude = NativeMethods.RegisterClipboardFormat("ExcludeClipboardContentFromMonitorProcessing");
        ignore = NativeMethods.RegisterClipboardFormat("Clipboard Viewer Ignore");
        history = NativeMethods.RegisterClipboardFormat("CanIncludeInClipboardHistory");
        cloud = NativeMethods.RegisterClipboardFormat("CanUploadToCloudClipboard");
        listening = NativeMethods.AddClipboardFormatListener(window.Handle);
        window.Message += OnMessage;
        if (!listening)
        {
            // The timer runs on a pool thread, so it only posts WM_CLIPBOARDUPDATE and lets
            // OnMessage read the sequence number on the window's thread.
            var handle = window.Handle;
            // Fallback polling deliberately avoids OpenClipboard so Windows
            // delayed renderers are not forced or corrupted.
            fallback = new Timer(
                _ => _ = NativeMethods.PostMessage(handle, NativeMethods.WM_CLIPBOARDUPDATE, 0, 0),
                null,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(1));
        }
    }

    private void OnMessage(uint message, nint wParam, nint lParam)
    {
        if (message == NativeMethods.WM_CLIPBOARDUPDATE)
        {
            Observe(NativeMethods.GetClipboardSequenceNumber());
        }
    }

    /// <summary>
    /// Only a changed sequence number resets the timestamp and drops the cached text, so repeated
    /// notices of one change keep the first time.
    /// </summary>
    private void Observe(uint sequence)
    {
        if (lastSeen == sequence)
        {
            return;
        }

        lastSeen = sequence;
        observedAt = clock.Now;
        cachedSequence = null;
        cached = null;
    }

    public CopiedTextResult TakeFreshCopiedText(TimeSpan maxAge)
    {
        if (disposed)
        {
            return CopiedTextResult.None;
        }

        window.VerifyThread();
        var sequence = NativeMethods.GetClipboardSequenceNumber();
        // Zero, the start-up value, this service's own write and an already handled change all
        // return nothing without touching the clipboard.
        if (sequence == 0 || sequence == baseline || sequence == own || sequence == handled)
        {
            return CopiedTextResult.None;
        }

        // Opening an arbitrary owner can block on a broken UI host. Check the
        // owner using only metadata available without opening the clipboard.
        var owner = NativeMethods.GetClipboardOwner();
        if (owner != default)
        {
            NativeMethods.GetWindowThreadProcessId(owner, out var ownerProcess);
            // Copies owned by this process or by a hung window are not offered.
            if (ownerProcess == Environment.ProcessId || NativeMethods.IsHungAppWindow(owner))
            {
                return CopiedTextResult.None;
            }
        }

        // Observe does nothing if the listener already saw this change, so age counts from the
        // first sighting: seen at t, a call at t + 4 s with a maxAge of 3 s returns None.
        Observe(sequence);
        // A copy has no application timestamp. Accept only clipboard changes
        // observed within the allowed age.
        if (clock.Now - observedAt > maxAge)
        {
            return CopiedTextResult.None;
        }

        if (cachedSequence != sequence)
        {
            // TryOpen may block this thread for several short sleeps.
            if (!TryOpen())
            {
                return CopiedTextResult.None;
            }

            try
            {
                // A new change during open means the bounded data is stale.
                if (NativeMethods.GetClipboardSequenceNumber() != sequence)
                {
                    return CopiedTextResult.None;
                }

                // If either exclusion format is present, or a history or cloud flag is set to
                // zero, the change is refused for good by marking it handled.
                if (Available(exclude) || Available(ignore) || Disallows(history) || Disallows(cloud))
                {
                    handled = sequence;
                    return new CopiedTextResult(CopiedTextStatus.RejectedPrivacy, null);
                }

                // File drops and clipboards without Unicode text are skipped but not marked, so a
                // later call checks them again.
                if (Available(NativeMethods.CF_HDROP) || !Available(NativeMethods.CF_UNICODETEXT))
                {
                    return CopiedTextResult.None;
                }

                cached = ReadText();
                // The sequence is read again after the text, so the cache and the returned
                // CopiedText carry the current number.
                sequence = NativeMethods.GetClipboardSequenceNumber();
                lastSeen = sequence;
                cachedSequence = sequence;
            }
            finally
            {
                NativeMethods.CloseClipboard();
            }
        }

        // Empty or whitespace text counts as nothing; accepted text has CRLF turned into LF.
        return string.IsNullOrWhiteSpace(cached)
            ? CopiedTextResult.None
            : new CopiedTextResult(CopiedTextStatus.Accepted, new CopiedText(
                cached.Replace("\r\n", "\n", StringComparison.Ordinal),
                sequence,
                observedAt));
    }

    /// <summary>
    /// Marks a consumed copy so its sequence is never offered again, and drops its cached text.
    /// </summary>
    public void MarkHandled(CopiedText copied)
    {
        ArgumentNullException.ThrowIfNull(copied);
        handled = copied.SequenceNumber;
        if (cachedSequence == handled)
        {
            cachedSequence = null;
            cached = null;
        }
    }

    public async Task<bool> CopyAsync(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ObjectDisposedException.ThrowIf(disposed, this);
        window.VerifyThread();
        // Line endings are first collapsed to LF so existing CRLF is not doubled: a\r\nb\nc
        // becomes a\r\nb\r\nc.
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace("\n", "\r\n", StringComparison.Ordinal);
        // Up to ten opens 25 ms apart, about 225 ms of waiting, before giving up with false.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            // Checked again after every await, because Dispose may run during the wait and the
            // native calls need the owning thread.
            ObjectDisposedException.ThrowIf(disposed, this);
            window.VerifyThread();
            if (NativeMethods.OpenClipboard(window.Handle))
            {
                try
                {
                    return WriteText(text);
                }
                finally
                {
                    NativeMethods.CloseClipboard();
                }
            }

            if (attempt < 9)
            {
                await Task.Delay(25);
            }
        }

        return false;
    }

    /// <summary>
    /// Copies the text and a terminating NUL into movable global memory and hands it to the
    /// clipboard, which must already be open.
    /// </summary>
    private unsafe bool WriteText(string text)
    {
        nint memory = default;
        try
        {
            memory = NativeMethods.GlobalAlloc(
                NativeMethods.GMEM_MOVEABLE,
                checked((nuint)(text.Length + 1) * sizeof(char)));
            if (memory == default)
            {
                return false;
            }

            var value = (char*)NativeMethods.GlobalLock(memory);
            if (value == default)
            {
                return false;
            }

            try
            {
                text.AsSpan().CopyTo(new Span<char>(value, text.Length));
                value[text.Length] = '\0';
            }
            finally
            {
                NativeMethods.GlobalUnlock(memory);
            }

            if (!NativeMethods.EmptyClipboard() ||
                NativeMethods.SetClipboardData(NativeMethods.CF_UNICODETEXT, memory) == default)
            {
                return false;
            }

            // Once SetClipboardData succeeds the clipboard owns the block, so clearing memory
            // keeps the finally from freeing it; every failure path frees it there.
            memory = default;
            // Recording the sequence after the write keeps TakeFreshCopiedText from offering this
            // service's own text back.
            own = NativeMethods.GetClipboardSequenceNumber();
            Observe(own);
            return true;
        }
        finally
        {
            if (memory != default)
            {
                NativeMethods.GlobalFree(memory);
            }
        }
    }

    /// <summary>
    /// Synchronous retry: five attempts with 10 ms sleeps between them, blocking the calling thread
    /// for at least 40 ms when all fail.
    /// </summary>
    private bool TryOpen()
    {
        for (var attempt = 0; attempt < 5; attempt++)
        {
            if (NativeMethods.OpenClipboard(window.Handle))
            {
                return true;
            }

            if (attempt < 4)
            {
                Thread.Sleep(10);
            }
        }

        return false;
    }

    private static bool Available(uint format) => format != 0 && NativeMethods.IsClipboardFormatAvailable(format);

    /// <summary>
    /// A flag format that is present counts as a refusal when its value is zero or cannot be read
    /// as at least four bytes.
    /// </summary>
    private static unsafe bool Disallows(uint format)
    {
        if (!Available(format))
        {
            return false;
        }

        var memory = NativeMethods.GetClipboardData(format);
        if (memory == default || NativeMethods.GlobalSize(memory) < sizeof(uint))
        {
            return true;
        }

        var value = NativeMethods.GlobalLock(memory);
        if (value == default)
        {
            return true;
        }

        try
        {
            return *(uint*)value == 0;
        }
        finally
        {
            NativeMethods.GlobalUnlock(memory);
        }
    }

    private static unsafe string? ReadText()
    {
        var memory = NativeMethods.GetClipboardData(NativeMethods.CF_UNICODETEXT);
        if (memory == default)
        {
            return null;
        }

        var value = NativeMethods.GlobalLock(memory);
        if (value == default)
        {
            return null;
        }

        try
        {
            // The read is capped at one million chars and stops at the first NUL, since the block
            // can be larger than the string.
            var units = (int)Math.Min(NativeMethods.GlobalSize(memory) / sizeof(char), 1_000_000);
            var text = new ReadOnlySpan<char>(value, units);
            var terminator = text.IndexOf('\0');
            return new string(terminator >= 0 ? text[..terminator] : text);
        }
        finally
        {
            NativeMethods.GlobalUnlock(memory);
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        // Must run on the window thread. It stops the timer or listener and the message
        // subscription; after that TakeFreshCopiedText returns nothing and CopyAsync throws.
        window.VerifyThread();
        fallback?.Dispose();
        if (listening)
        {
            NativeMethods.RemoveClipboardFormatListener(window.Handle);
        }

        window.Message -= OnMessage;
        cached = null;
        disposed = true;
    }
}
