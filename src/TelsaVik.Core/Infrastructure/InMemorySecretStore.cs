/*
 * Holds secrets in a process-local dictionary with case-sensitive keys, doing each read, write and
 * delete under one lock; nothing outlives the instance.
 */
namespace TelsaVik.Core.Infrastructure;

public sealed class InMemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);

    private readonly System.Threading.Lock gate = new System.Threading.Lock();

    public string? Read(string key)
    {
        using System.Threading.Lock.Scope scope = gate.EnterScope();
        // Returns null for a key that was never written or has been deleted.
        return values.GetValueOrDefault(key);
    }

    public void Write(string key, string value)
    {
        using System.Threading.Lock.Scope scope = gate.EnterScope();
        values[key] = value;
    }

    public void Delete(string key)
    {
        using System.Threading.Lock.Scope scope = gate.EnterScope();
        values.Remove(key);
    }
}
