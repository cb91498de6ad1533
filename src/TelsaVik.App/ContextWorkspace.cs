/*
 * Keeps one encrypted profile store open for the signed-in account and publishes its profiles,
 * selection and loaded documents as an immutable snapshot that readers take without locking. Every
 * public operation starts with a ticket recording the account version, user and cancellation
 * token, and rechecks that ticket before and after awaiting. A semaphore allows one store
 * operation at a time, while a lock guards the counters, tokens and snapshot swaps. An operation
 * counter defers disposal of the store, semaphore and retired token sources until the last
 * in-flight operation ends. Imports extract outside the semaphore and carry their own version, so
 * a newer import, a cleared selection or a full delete can cancel them.
 */
using TelsaVik.Context;
using TelsaVik.Core.Generation;
using TelsaVik.Core.Infrastructure;
using TelsaVik.Presentation.Models;

namespace TelsaVik.App;

/// <summary>
/// Owns local context profiles for the currently authenticated account.
/// </summary>
internal sealed class ContextWorkspace : IDisposable
{
    private readonly string directory;
    private readonly Func<string, IDataProtector> protector;
    /// <summary>
    /// Held around every read or change of the store, so that a disposed store is never used
    /// mid-call; it is separate from stateLock because the work under it awaits.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards the fields below and every snapshot swap; it is never held across an await.
    /// </summary>
    private readonly Lock stateLock = new();
    private ContextProfileStore? store;
    /// <summary>
    /// Replaced whole, never mutated, so a reader using Volatile.Read sees profiles, selection and
    /// documents from a single publish.
    /// </summary>
    private Snapshot snapshot = Snapshot.Empty;
    private string? requestedUser;
    private CancellationTokenSource accountCancellation = new();
    private CancellationTokenSource? importCancellation;
    /// <summary>
    /// In-flight operations may still hold tokens from these sources, so they are disposed only
    /// once the operation count reaches zero.
    /// </summary>
    private readonly List<CancellationTokenSource> retiredCancellations = [];
    private long accountVersion;
    private long importVersion;
    /// <summary>
    /// Counts callers between BeginOperation (or a switch) and EndOperation; resource disposal
    /// waits for it to reach zero.
    /// </summary>
    private int operations;
    private bool disposed;

    public ContextWorkspace(string directory, Func<string, IDataProtector> protector)
    {
        this.directory = directory;
        this.protector = protector;
    }

    public event EventHandler? Changed;

    public Guid? SelectedProfileId => Volatile.Read(ref snapshot).SelectedProfileId;

    public IReadOnlyList<ContextProfile> Profiles => Volatile.Read(ref snapshot).Profiles;

    public ContextStorageState State => Volatile.Read(ref snapshot).State;

    public bool IsBusy => Volatile.Read(ref snapshot).IsBusy;

    public async Task SwitchAccountAsync(string? userId)
    {
        CancellationTokenSource retired;
        Ticket ticket;
        // Imports read from and later mutate the active profile store.
        // Cancel stale imports before disposing that store.
        using (stateLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Calling again with the same user, including null twice, is a no-op and does not
            // reopen the store.
            if (requestedUser == userId) return;
            requestedUser = userId;
            accountVersion++;
            importVersion++;
            importCancellation?.Cancel();
            retired = accountCancellation;
            retiredCancellations.Add(retired);
            accountCancellation = new CancellationTokenSource();
            operations++;
            ticket = new(accountVersion, userId, accountCancellation.Token);
            // IsBusy stays true while a user's store opens, so Build refuses to run until real
            // profiles are published.
            Volatile.Write(ref snapshot, Snapshot.Empty with { IsBusy = userId is not null });
        }

        // Cancelled after the lock is released so that callbacks registered on the old token run
        // outside stateLock.
        retired.Cancel();
        NotifyChanged();
        // Waiting for the gate means any operation still using the old store finishes before that
        // store is disposed below.
        await gate.WaitAsync();
        ContextProfileStore? opened = null;
        try
        {
            // A newer switch made while this one waited leaves the store to that switch; the
            // finally block still releases the gate and the count.
            if (!IsCurrent(ticket)) return;
            store?.Dispose();
            store = null;
            if (userId is not null)
            {
                opened = new ContextProfileStore(directory, userId, protector(userId));
                // The ticket's token lets a later switch or Dispose abandon a slow open.
                await opened.OpenAsync(ticket.Cancellation);
            }

            using (stateLock.EnterScope())
            {
                // The open can finish after another switch; then opened stays set and the finally
                // block disposes it instead of installing it.
                if (!IsCurrentLocked(ticket)) return;
                store = opened;
                opened = null;
                // Signing out leaves store null, which publishes an empty list in the Locked state
                // with nothing selected.
                Volatile.Write(ref snapshot, new(store?.Profiles.ToArray() ?? [], store?.State ?? ContextStorageState.Locked, null, [], false));
            }
        }
        catch (OperationCanceledException) when (!IsCurrent(ticket)) { }
        finally
        {
            opened?.Dispose();
            ClearBusy(ticket);
            gate.Release();
            EndOperation();
            NotifyChanged();
        }
    }

    public async Task SelectAsync(Guid? id)
    {
        var ticket = BeginOperation();
        // Only clearing the selection cancels imports; selecting another profile lets an import
        // continue into its target profile.
        if (id is null)
        {
            using (stateLock.EnterScope())
            {
                if (IsCurrentLocked(ticket))
                {
                    // "No context" may cancel active imports. A profile switch must
                    // not revoke imports that the activation button can rebind.
                    importVersion++;
                    importCancellation?.Cancel();
                }
            }
        }

        await gate.WaitAsync();
        try
        {
            // Throws if the account changed before the gate was acquired; only cancellation from a
            // stale ticket is swallowed below.
            RequireStore(ticket);
            SetBusy(ticket);
            await PublishAsync(ticket, id);
        }
        catch (OperationCanceledException) when (!IsCurrent(ticket)) { }
        finally
        {
            Finish(ticket);
        }
    }

    public GenerationContextPayload Build(string source, string instruction, string conversation, bool reply)
    {
        Snapshot state;
        long version;
        using (stateLock.EnterScope())
        {
            state = snapshot;
            version = accountVersion;
            // A busy snapshot may describe a store that is still being opened or changed, so
            // generation is refused rather than run on it.
            if (state.IsBusy || disposed)
                throw new QuickBarException("issue.context_unavailable");
        }

        ContextProfile? profile = state.Profiles
            .FirstOrDefault(p => p.Id == state.SelectedProfileId);
        // For a reply the task is the trimmed source, plus a newline and the trimmed instruction
        // when one is given: source " hi " and instruction "shorter" give "hi\nshorter".
        var task = reply
            ? source.Trim() + (string.IsNullOrWhiteSpace(instruction) ? "" : "\n" + instruction.Trim())
            : instruction.Trim();
        try
        {
            var plan = ContextPlanner.Build(
                profile, state.Documents, task, conversation, source, instruction, reply);
            // Never send a context selected for an account that has since
            // been switched away from during generation.
            using (stateLock.EnterScope())
            {
                // The planner runs outside the lock, so the version taken above is compared again
                // before the payload is returned.
                if (disposed || version != accountVersion)
                    throw new QuickBarException("issue.context_unavailable");
                return plan.Payload;
            }
        }
        catch (ContextBudgetException error)
        {
            throw new QuickBarException("issue.context_too_large", false, error);
        }
    }

    public async Task<ContextProfile> SaveAsync(ContextProfile profile)
    {
        var ticket = BeginOperation();
        await gate.WaitAsync();
        try
        {
            var active = RequireStore(ticket);
            SetBusy(ticket);
            var saved = await active.SaveAsync(profile, ticket.Cancellation);
            await PublishAsync(ticket, SelectedProfileId);
            // PublishAsync returns quietly when the ticket is stale, so this check makes the
            // caller see an account change rather than a save that is no longer shown.
            EnsureCurrent(ticket);
            return saved;
        }
        catch (OperationCanceledException ex) when (!IsCurrent(ticket))
        {
            throw AccountChanged(ex);
        }
        finally
        {
            Finish(ticket);
        }
    }

    /// <summary>
    /// Extraction can outlive account switching or profile removal.
    /// A newer import cancels the one still in flight.
    /// </summary>
    public async Task ImportAsync(Guid profileId, string path)
    {
        var ticket = BeginOperation();
        long version;
        CancellationTokenSource cancellation;
        using (stateLock.EnterScope())
        {
            version = importVersion;
            // Linked to the account token, so either an account switch or a newer import cancels
            // the extraction.
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(ticket.Cancellation);
            // A stale ticket does not claim the import slot; IsCurrentImport then fails on the
            // ticket, so the import stops after extraction.
            if (IsCurrentLocked(ticket))
            {
                version = ++importVersion;
                importCancellation?.Cancel();
                importCancellation = cancellation;
            }
        }
        var acquired = false;
        try
        {
            // Extraction runs before the gate is taken, so a long extraction does not hold up
            // other operations.
            var document = await new DocumentImporter().ImportAsync(path, cancellation.Token);
            await gate.WaitAsync();
            acquired = true;
            if (!IsCurrentImport(ticket, version)) return;
            var active = RequireStore(ticket);
            // The target profile may have been deleted during extraction; the import then ends
            // without adding anything.
            if (!active.Profiles.Any(p => p.Id == profileId)) return;
            SetBusy(ticket);
            await active.AddDocumentAsync(profileId, document, cancellation.Token);
            // The document is stored even if a newer import or selection change arrived meanwhile,
            // but only a current import publishes.
            if (IsCurrentImport(ticket, version))
                await PublishAsync(ticket, SelectedProfileId);
        }
        catch (OperationCanceledException) when (!IsCurrentImport(ticket, version))
        {
            // Switching profile/account is not a document failure.
        }
        finally
        {
            using (stateLock.EnterScope())
            {
                // A newer import may already own the slot; only the source this call registered is
                // cleared.
                if (ReferenceEquals(importCancellation, cancellation))
                    importCancellation = null;
            }
            cancellation.Dispose();
            // ClearBusy and the gate release run only if the gate was taken, because extraction
            // can fail or be cancelled before that.
            if (acquired)
            {
                ClearBusy(ticket);
                gate.Release();
            }
            EndOperation();
            NotifyChanged();
        }
    }

    public Task DeleteAsync(Guid id)
        => MutateAsync((current, ct) => current.DeleteAsync(id, ct), id);

    /// <summary>
    /// Passes no deleted profile, so the current selection stays and the publish reloads its
    /// remaining documents.
    /// </summary>
    public Task RemoveDocumentAsync(Guid profileId, Guid documentId)
        => MutateAsync((current, ct) => current.RemoveDocumentAsync(profileId, documentId, ct));

    /// <summary>
    /// Deleting a user's entire context store must cancel imports that were
    /// queued or extracting before the store payload itself is removed.
    /// </summary>
    public Task DeleteAllAsync()
    {
        // Imports are cancelled before the mutation queues on the gate, so one still extracting
        // stops rather than writing into the store being emptied.
        using (stateLock.EnterScope())
        {
            importVersion++;
            importCancellation?.Cancel();
        }
        return MutateAsync((current, ct) => current.DeleteAllAsync(ct), clearSelection: true);
    }

    private async Task MutateAsync(
        Func<ContextProfileStore, CancellationToken, Task> mutate,
        Guid? deletedProfile = null,
        bool clearSelection = false)
    {
        var ticket = BeginOperation();
        await gate.WaitAsync();
        try
        {
            var current = RequireStore(ticket);
            SetBusy(ticket);
            await mutate(current, ticket.Cancellation);
            // The selection is read after the mutation: with profile A selected, deleting A
            // publishes no selection, while deleting B keeps A.
            var selected = !clearSelection && SelectedProfileId != deletedProfile
                ? SelectedProfileId : null;
            await PublishAsync(ticket, selected);
            EnsureCurrent(ticket);
        }
        catch (OperationCanceledException ex) when (!IsCurrent(ticket))
        {
            throw AccountChanged(ex);
        }
        finally
        {
            Finish(ticket);
        }
    }

    private Ticket BeginOperation()
    {
        using (stateLock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Every operation other than an account switch needs a signed-in user whose token it
            // can carry.
            if (requestedUser is null)
                throw new InvalidOperationException("Sign in first.");
            operations++;
            return new(accountVersion, requestedUser, accountCancellation.Token);
        }
    }

    private ContextProfileStore RequireStore(Ticket ticket)
    {
        EnsureCurrent(ticket);
        // Called while holding the gate, which is what keeps store from changing underneath the
        // caller.
        return store ?? throw new InvalidOperationException("Context storage is unavailable.");
    }

    private void EnsureCurrent(Ticket ticket)
    {
        if (!IsCurrent(ticket)) throw AccountChanged();
    }

    private static InvalidOperationException AccountChanged(Exception? inner = null)
        => new("Account changed during the operation.", inner);

    private bool IsCurrent(Ticket ticket)
    {
        using (stateLock.EnterScope()) return IsCurrentLocked(ticket);
    }

    private bool IsCurrentLocked(Ticket ticket)
        => !disposed && ticket.Version == accountVersion && ticket.User == requestedUser;

    private bool IsCurrentImport(Ticket ticket, long version)
    {
        using (stateLock.EnterScope())
            return IsCurrentLocked(ticket) && version == importVersion;
    }

    private void SetBusy(Ticket ticket)
    {
        using (stateLock.EnterScope())
            if (IsCurrentLocked(ticket))
                Volatile.Write(ref snapshot, snapshot with { IsBusy = true });
    }

    private void ClearBusy(Ticket ticket)
    {
        using (stateLock.EnterScope())
            if (IsCurrentLocked(ticket))
                Volatile.Write(ref snapshot, snapshot with { IsBusy = false });
    }

    private async Task PublishAsync(Ticket ticket, Guid? selectedId)
    {
        var current = RequireStore(ticket);
        var profiles = current.Profiles.ToArray();
        // An id that matches no profile, including one just deleted, publishes no selection and no
        // documents.
        var selected = profiles.FirstOrDefault(p => p.Id == selectedId);
        var loaded = new List<ContextDocument>();
        if (selected is not null)
            foreach (var attachment in selected.Attachments)
            {
                var document = await current.ReadDocumentAsync(attachment.Id, ticket.Cancellation);
                // An attachment whose document reads back as null is left out of the loaded list
                // rather than failing the publish.
                if (document is not null) loaded.Add(document);
            }

        using (stateLock.EnterScope())
        {
            if (!IsCurrentLocked(ticket)) return;
            Volatile.Write(
                ref snapshot, new(profiles, current.State, selected?.Id, loaded.ToArray(), false));
        }
    }

    private void Finish(Ticket ticket)
    {
        ClearBusy(ticket);
        // The gate is released before EndOperation, because EndOperation may dispose the gate once
        // the count reaches zero after Dispose.
        gate.Release();
        EndOperation();
        NotifyChanged();
    }

    private void EndOperation()
    {
        using (stateLock.EnterScope())
        {
            operations--;
            // Retired sources stay alive while any operation is running, since that operation may
            // hold a token from one of them.
            if (operations != 0) return;
            // No operation still holds a token from a retired account, so
            // cancellations retired across multiple account switches can now
            // be released together.
            foreach (var retired in retiredCancellations) retired.Dispose();
            retiredCancellations.Clear();
            if (disposed) DisposeResources();
        }
    }

    public void Dispose()
    {
        using (stateLock.EnterScope())
        {
            if (disposed) return;
            disposed = true;
            // Bumping both versions makes every outstanding ticket and import stale, so they stop
            // publishing and release their state.
            accountVersion++;
            importVersion++;
            importCancellation?.Cancel();
            requestedUser = null;
            Volatile.Write(ref snapshot, Snapshot.Empty);
            accountCancellation.Cancel();
            // Disposal happens here only when nothing is running; otherwise the last EndOperation
            // disposes the resources.
            if (operations == 0) DisposeResources();
            // Otherwise the final EndOperation disposes the store and semaphore.
        }
    }

    private void NotifyChanged()
    {
        // No Changed event is raised after Dispose, even by operations that finish later.
        if (!Volatile.Read(ref disposed))
            Changed?.Invoke(this, EventArgs.Empty);
    }

    private void DisposeResources()
    {
        store?.Dispose();
        store = null;
        gate.Dispose();
        accountCancellation.Dispose();
        foreach (var retired in retiredCancellations) retired.Dispose();
        retiredCancellations.Clear();
    }

    private sealed record Snapshot(
        IReadOnlyList<ContextProfile> Profiles,
        ContextStorageState State,
        Guid? SelectedProfileId,
        IReadOnlyList<ContextDocument> Documents,
        bool IsBusy)
    {
        /// <summary>
        /// The starting and signed-out state: no profiles, no selection, no documents, Locked and
        /// not busy.
        /// </summary>
        public static Snapshot Empty { get; } = new(
            [], ContextStorageState.Locked, null, [], false);
    }

    /// <summary>
    /// Captured when an operation starts and compared against the live fields to detect an account
    /// switch or Dispose.
    /// </summary>
    private readonly record struct Ticket(
        long Version,
        string? User,
        CancellationToken Cancellation);
}
