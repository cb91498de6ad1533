/*
 * Checks ContextProfileStore in a temporary folder, keyed by an EphemeralDataProtector with a
 * random 32-byte key. The tests cover saving and reopening with the data encrypted on disk,
 * adding, reading and removing documents, deleting profiles, the eight-document cap and name
 * checks. They also cover the Unreadable state that a different key causes and how DeleteAllAsync
 * recovers from it. Tests reopen the store on the same folder to see what actually reached the
 * disk.
 */
using System.Security.Cryptography;
using System.Text;
using TelsaVik.Context;
using TelsaVik.Core.Infrastructure;
using Xunit;

namespace TelsaVik.Tests.Context;

public sealed class ContextProfileStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder and key. Dispose
    /// deletes the folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("ctx-store-").FullName;
    readonly byte[] key = RandomNumberGenerator.GetBytes(32);

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Each store belongs to "user-1". Passing otherKey builds a protector that cannot read data
    /// written under the class's key. OpenAsync must run before the store is used, because it sets
    /// State.
    /// </summary>
    async Task<ContextProfileStore> Open(byte[]? otherKey = null)
    {
        var store = new ContextProfileStore(dir, "user-1", new EphemeralDataProtector(otherKey ?? key));
        await store.OpenAsync(default);
        return store;
    }

    /// <summary>
    /// The file is named after its text and holds that same text, so the imported document has a
    /// single segment equal to the name, for example "warranty".
    /// </summary>
    async Task<ContextDocument> Document(string text)
    {
        var path = Path.Combine(dir, text + ".txt");
        await File.WriteAllTextAsync(path, text);
        return await new DocumentImporter().ImportAsync(path, default);
    }

    [Fact]
    public async Task ProfilesAndDocumentsSurviveAReopenEncryptedAndAreRemovedOnRequest()
    {
        ContextProfile saved;
        ContextDocument document;
        using (var store = await Open())
        {
            Assert.Equal(ContextStorageState.Ready, store.State);
            saved = await store.SaveAsync(new ContextProfile { Name = "Shop", Company = "Secret Company" }, default);
            document = await Document("warranty");
            await store.AddDocumentAsync(saved.Id, document, default);
            // A save from an editor's older copy keeps the document stored since.
            await store.SaveAsync(saved with { Company = "Other" }, default);
        }
        // After the store is closed, no file under the folder contains "Secret" when read as
        // UTF-8, so the company name was not written as plain text.
        Assert.All(Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories), f =>
            Assert.DoesNotContain("Secret", Encoding.UTF8.GetString(File.ReadAllBytes(f))));

        using (var store = await Open())
        {
            var profile = Assert.Single(store.Profiles);
            // The reopened store shows the later company value and still holds the document that
            // was added before that save.
            Assert.Equal(("Other", document.Attachment.Id), (profile.Company, Assert.Single(profile.Attachments).Id));
            var read = await store.ReadDocumentAsync(document.Attachment.Id, default);
            Assert.Equal("warranty", Assert.Single(read!.Segments).Text);

            await store.RemoveDocumentAsync(saved.Id, document.Attachment.Id, default);
            Assert.Empty(store.Profiles[0].Attachments);
            // After the document is removed, reading it returns null instead of throwing.
            Assert.Null(await store.ReadDocumentAsync(document.Attachment.Id, default));

            var second = await store.SaveAsync(new ContextProfile { Name = "Home" }, default);
            await store.AddDocumentAsync(second.Id, await Document("recipes"), default);
            // Deleting the first profile leaves only the second one, along with its own document.
            await store.DeleteAsync(saved.Id, default);
            Assert.Equal(["Home"], store.Profiles.Select(p => p.Name));

            await store.DeleteAllAsync(default);
            Assert.Empty(store.Profiles);
        }
        // After DeleteAllAsync and disposal, no .bin files are left anywhere under the folder.
        Assert.Empty(Directory.EnumerateFiles(dir, "*.bin", SearchOption.AllDirectories));
    }

    [Fact]
    public async Task AProfileHoldsAtMostEightDocuments()
    {
        using var store = await Open();
        var profile = await store.SaveAsync(new ContextProfile { Name = "Shop" }, default);
        // Eight documents are accepted. The ninth throws ContextImportException with
        // TooManyDocuments.
        for (var i = 0; i < 8; i++) await store.AddDocumentAsync(profile.Id, await Document("doc" + i), default);
        var error = await Assert.ThrowsAsync<ContextImportException>(async () =>
            await store.AddDocumentAsync(profile.Id, await Document("ninth"), default));
        Assert.Equal(ContextImportError.TooManyDocuments, error.Error);
        // A name made only of whitespace is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SaveAsync(new ContextProfile { Name = " " }, default));
    }

    [Fact]
    public async Task DataTheProtectorCannotReadLeavesTheStoreUnreadableUntilDeleted()
    {
        using (var store = await Open()) await store.SaveAsync(new ContextProfile { Name = "Shop" }, default);

        // The same folder is reopened with a fresh random key, so the saved profile cannot be
        // decrypted.
        using var other = await Open(RandomNumberGenerator.GetBytes(32));
        Assert.Equal(ContextStorageState.Unreadable, other.State);
        Assert.Empty(other.Profiles);
        // In the Unreadable state the store lists no profiles and refuses saves with
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => other.SaveAsync(new ContextProfile { Name = "New" }, default));

        // DeleteAllAsync is the way back: it returns the store to Ready, and saving works again.
        await other.DeleteAllAsync(default);
        Assert.Equal(ContextStorageState.Ready, other.State);
        await other.SaveAsync(new ContextProfile { Name = "New" }, default);
    }
}
