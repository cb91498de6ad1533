/*
 * Encrypts and decrypts byte arrays with AES-GCM. Unless a key is supplied, it uses 32 random
 * bytes held only by this instance, so another instance cannot decrypt its output.
 */
using System.Security.Cryptography;

namespace TelsaVik.Core.Infrastructure;

public sealed class EphemeralDataProtector : IDataProtector
{
    private const int NonceSize = 12;

    private const int TagSize = 16;

    private readonly byte[] key;

    public EphemeralDataProtector(byte[]? key = null)
    {
        this.key = key ?? RandomNumberGenerator.GetBytes(32);
    }

    public byte[] Protect(ReadOnlySpan<byte> plaintext)
    {
        // Layout is nonce (12) | tag (16) | ciphertext; for example, a 5-byte plaintext yields 33
        // bytes.
        byte[] output = new byte[NonceSize + TagSize + plaintext.Length];
        Span<byte> nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using AesGcm aesGcm = new AesGcm(key, TagSize);
        aesGcm.Encrypt(nonce, plaintext, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize));
        return output;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData)
    {
        if (protectedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("Protected data is too short.");
        }
        byte[] plaintext = new byte[protectedData.Length - NonceSize - TagSize];
        using AesGcm aesGcm = new AesGcm(key, TagSize);
        // Decrypt throws a CryptographicException when the tag does not verify, for example on
        // altered data or a different key.
        aesGcm.Decrypt(protectedData.Slice(0, NonceSize), protectedData.Slice(NonceSize + TagSize), protectedData.Slice(NonceSize, TagSize), plaintext);
        return plaintext;
    }
}
