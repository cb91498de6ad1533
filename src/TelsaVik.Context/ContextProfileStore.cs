/*
 * Keeps one account's context profiles in memory and on disk, and runs every operation one at a
 * time through a single gate. OpenAsync loads and checks the profile list and sets State. Every
 * other call that changes data, except DeleteAllAsync, needs Ready. Those calls rewrite the whole
 * profile list through WriteProfilesAsync, which publishes the new list only after its file is in
 * place. Each document has its own file named by its attachment id. That file is written before
 * the profile list that refers to it, so a failed list write can remove it. Readers of Profiles
 * get the last published array without taking the gate.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelsaVik.Core.Infrastructure;

namespace TelsaVik.Context;

/// <summary>
/// One account's profiles and imported documents under a folder named by a hash of the user id,
/// every file encrypted with the account's protector.
/// </summary>
public sealed class ContextProfileStore : IDisposable
{
    /// <summary>
    /// DocumentImporter measures imported segments with these same options, so its stored-size
    /// check matches what this store writes. Enums are written as their names.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new() { Converters = { new JsonStringEnumConverter() } };
    private readonly string folder;
    private readonly IDataProtector protector;
    /// <summary>
    /// Admits one operation at a time, so each read-modify-write of the profile list starts from
    /// the list the previous operation published.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Only ever replaced as a whole and never changed in place, so a reader holding an older array
    /// keeps a consistent snapshot.
    /// </summary>
    private IReadOnlyList<ContextProfile> profiles = [];
    private bool disposed;

    public ContextProfileStore(string directory, string userId, IDataProtector protector)
    {
        ArgumentException.ThrowIfNullOrEmpty(userId);
        // A null or empty user id throws before hashing. The folder name is the first 32 hex
        // characters of the SHA-256 of the UTF-8 user id, so the same id always maps to the same
        // folder and the path holds a hash rather than the id.
        folder = Path.Combine(directory, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(userId)))[..32]);
        this.protector = protector;
    }

    /// <summary>The protector's purpose for one account, so one account's files cannot be read as another's.</summary>
    public static string Entropy(string userId) => "AIReply.Context." + userId;

    /// <summary>
    /// Read without the gate. Volatile.Read pairs with the Volatile.Write in Publish, so another
    /// thread sees a fully built array.
    /// </summary>
    public IReadOnlyList<ContextProfile> Profiles => Volatile.Read(ref profiles);

    /// <summary>Locked until OpenAsync has run; Unreadable leaves only DeleteAllAsync to start afresh.</summary>
    public ContextStorageState State { get; private set; } = ContextStorageState.Locked;

    private string ProfilesPath => Path.Combine(folder, "profiles.bin");

    private string DocumentPath(Guid id) => Path.Combine(folder, id.ToString("N") + ".bin");

    /// <summary>
    /// Passes requireReady false, so it can run from Locked or Unreadable. Running it again reloads
    /// from disk.
    /// </summary>
    public Task OpenAsync(CancellationToken ct) => Run(async () =>
    {
        try
        {
            // A missing profiles file is treated as a new account and loads as an empty list, not
            // as Unreadable.
            var loaded = File.Exists(ProfilesPath) ? await ReadAsync<ContextProfile[]>(ProfilesPath, ct) : [];
            // A null entry stops the load with InvalidDataException, which lands in the Unreadable
            // branch below, as an ArgumentException would.
            foreach (var profile in loaded) (profile ?? throw new InvalidDataException("Empty profile entry.")).Validate();
            Publish(loaded, ContextStorageState.Ready);
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException)
        {
            // Other exceptions, such as IO errors or cancellation, are not caught here; they
            // propagate and leave State and Profiles as they were.
            Publish([], ContextStorageState.Unreadable);
        }
    }, ct, false);

    public Task<ContextProfile> SaveAsync(ContextProfile profile, CancellationToken ct) => Run(async () =>
    {
        // A profile id not yet in the published list means an insert; a known id means a replace.
        var stored = profiles.FirstOrDefault(p => p.Id == profile.Id);
        // Attachments change only through AddDocumentAsync and RemoveDocumentAsync, so an editor's
        // older copy of the profile cannot drop a document stored since.
        var saved = profile with
        {
            Attachments = stored?.Attachments ?? [],
            CreatedAt = stored?.CreatedAt ?? DateTimeOffset.UtcNow,
            UpdatedAt = DateTimeOffset.UtcNow
        };
        // Checked after the merge, so the check sees the stored attachments rather than whatever
        // the caller passed in.
        saved.Validate();
        // A new profile is added at the end, while an existing one keeps its position. If the
        // write throws, nothing is published.
        await WriteProfilesAsync(stored is null ? [.. profiles, saved] : Replace(saved), ct);
        return saved;
    }, ct);

    public Task AddDocumentAsync(Guid profileId, ContextDocument document, CancellationToken ct) => Run(async () =>
    {
        // An unknown profile id is a caller error rather than an import error, so it surfaces as
        // InvalidOperationException.
        var profile = profiles.FirstOrDefault(p => p.Id == profileId) ?? throw new InvalidOperationException("Profile not found.");
        // Checked before any file is written; a profile already holding 8 documents rejects the
        // ninth.
        if (profile.Attachments.Count >= 8) throw new ContextImportException(ContextImportError.TooManyDocuments);
        var updated = profile with { Attachments = [.. profile.Attachments, document.Attachment], UpdatedAt = DateTimeOffset.UtcNow };
        updated.Validate();
        var path = DocumentPath(document.Attachment.Id);
        // The document file is written first, so a profile list on disk never names a document
        // that was not written.
        await WriteAsync(path, document, ct);
        try { await WriteProfilesAsync(Replace(updated), ct); }
        catch
        {
            // If the list write fails, the orphaned document file is removed and the original
            // exception is rethrown; the published list stays unchanged.
            File.Delete(path);
            throw;
        }
    }, ct);

    /// <summary>Null when no document with that id is stored.</summary>
    public Task<ContextDocument?> ReadDocumentAsync(Guid id, CancellationToken ct) => Run(async () =>
        File.Exists(DocumentPath(id)) ? await ReadAsync<ContextDocument>(DocumentPath(id), ct) : null, ct);

    public Task DeleteAsync(Guid profileId, CancellationToken ct) => Run(async () =>
    {
        // An unknown id does nothing, so a second delete of the same profile returns quietly.
        if (profiles.FirstOrDefault(p => p.Id == profileId) is not { } profile) return;
        await WriteProfilesAsync(profiles.Where(p => p.Id != profileId).ToArray(), ct);
        // Files are deleted only after the list no longer names them. File.Delete does not throw
        // for a file that is already gone.
        foreach (var attachment in profile.Attachments) File.Delete(DocumentPath(attachment.Id));
    }, ct);

    public Task RemoveDocumentAsync(Guid profileId, Guid documentId, CancellationToken ct) => Run(async () =>
    {
        if (profiles.FirstOrDefault(p => p.Id == profileId) is not { } profile) return;
        await WriteProfilesAsync(Replace(profile with
        {
            Attachments = profile.Attachments.Where(a => a.Id != documentId).ToArray(),
            UpdatedAt = DateTimeOffset.UtcNow
        }), ct);
        // Runs even when the profile did not list documentId. In that case the list is still
        // rewritten, with a new UpdatedAt.
        File.Delete(DocumentPath(documentId));
    }, ct);

    /// <summary>Removes the account's whole folder, readable or not, and leaves an empty, ready store.</summary>
    public Task DeleteAllAsync(CancellationToken ct) => Run(() =>
    {
        // A recursive delete also removes any leftover temp files. This works without Ready, so it
        // recovers an Unreadable store.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Publish([], ContextStorageState.Ready);
        return Task.CompletedTask;
    }, ct, false);

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (disposed) return;
        disposed = true;
        gate.Dispose();
    }

    /// <summary>
    /// Keeps the order and length of the list; an id that is not in the list changes nothing.
    /// </summary>
    private ContextProfile[] Replace(ContextProfile updated) => profiles.Select(p => p.Id == updated.Id ? updated : p).ToArray();

    private void Publish(IReadOnlyList<ContextProfile> loaded, ContextStorageState state)
    {
        Volatile.Write(ref profiles, loaded);
        State = state;
    }

    private async Task WriteProfilesAsync(ContextProfile[] updated, CancellationToken ct)
    {
        await WriteAsync(ProfilesPath, updated, ct);
        // Runs only after the move has succeeded, so the in-memory list never gets ahead of the
        // file on disk.
        Publish(updated, ContextStorageState.Ready);
    }

    private async Task WriteAsync<T>(string path, T value, CancellationToken ct)
    {
        // Creates the folder on the first write, and again after DeleteAllAsync has removed it.
        Directory.CreateDirectory(folder);
        // Writing to a unique temp file and then moving it over path means a reader sees the old
        // or the new file, never a partial one.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally clause removes the temp file when the write or the move fails. After a
        // successful move the temp file is gone, and File.Delete ignores a missing file.
        try
        {
            await File.WriteAllBytesAsync(temp, protector.Protect(JsonSerializer.SerializeToUtf8Bytes(value, Json)), ct);
            // Replaces any existing file at path.
            File.Move(temp, path, overwrite: true);
        }
        finally { File.Delete(temp); }
    }

    /// <summary>Data the protector cannot decrypt, or that does not parse, is reported as InvalidDataException.</summary>
    private async Task<T> ReadAsync<T>(string path, CancellationToken ct)
    {
        // IO errors happen outside the try and pass through unchanged, so OpenAsync does not treat
        // them as Unreadable.
        var bytes = await File.ReadAllBytesAsync(path, ct);
        // A payload that deserializes to null, such as the JSON literal null, is treated as
        // malformed.
        try { return JsonSerializer.Deserialize<T>(protector.Unprotect(bytes), Json) ?? throw new JsonException("Empty document."); }
        catch (Exception ex) when (ex is CryptographicException or JsonException)
        {
            throw new InvalidDataException("Stored context data could not be read.", ex);
        }
    }

    private async Task<T> Run<T>(Func<Task<T>> action, CancellationToken ct, bool requireReady = true)
    {
        // Checked before waiting, so a disposed store fails at once. A cancellation while waiting
        // throws before the gate is ever held.
        ObjectDisposedException.ThrowIf(disposed, this);
        await gate.WaitAsync(ct);
        try
        {
            // Checked inside the gate, so a concurrent OpenAsync or DeleteAllAsync cannot change
            // State between this check and the action.
            if (requireReady && State != ContextStorageState.Ready)
                throw new InvalidOperationException("Context storage is not open or could not be read.");
            return await action();
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Adapts an action with no result to the generic Run by returning a placeholder true.
    /// </summary>
    private Task Run(Func<Task> action, CancellationToken ct, bool requireReady = true) =>
        Run(async () => { await action(); return true; }, ct, requireReady);
}
