/*
 * Declares abstractions for the current time, string secrets stored by key, and byte protection,
 * which core code can take as dependencies.
 */
namespace TelsaVik.Core.Infrastructure;

public interface IClock { DateTimeOffset Now { get; } }
public interface ISecretStore
{
    /// <summary>
    /// The nullable return lets a store report a missing key.
    /// </summary>
    string? Read(string key);
    void Write(string key, string value);
    void Delete(string key);
}
public interface IDataProtector
{
    byte[] Protect(ReadOnlySpan<byte> plaintext);
    byte[] Unprotect(ReadOnlySpan<byte> protectedData);
}
