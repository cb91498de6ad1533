using System.Security.Cryptography;

namespace TelsaVik.Core.Infrastructure;

/// <summary>
/// AES-GCM with a key that lives only as long as this instance unless one is passed in; output is
/// nonce(12) | tag(16) | ciphertext.
/// </summary>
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
        // 28 = 12-byte nonce + 16-byte tag, so 5 plaintext bytes give a 33-byte result.
        byte[] array = new byte[28 + plaintext.Length];
        Span<byte> span = array.AsSpan(0, 12);
        // A fresh random nonce per call; reusing one under the same key would break GCM.
        RandomNumberGenerator.Fill(span);
        using AesGcm aesGcm = new AesGcm(key, 16);
        aesGcm.Encrypt(span, plaintext, array.AsSpan(28), array.AsSpan(12, 16));
        return array;
    }

    public byte[] Unprotect(ReadOnlySpan<byte> protectedData)
    {
        // Anything shorter than nonce plus tag cannot be valid; Decrypt throws on a wrong key or
        // altered bytes.
        if (protectedData.Length < 28)
        {
            throw new CryptographicException("Protected data is too short.");
        }
        byte[] array = new byte[protectedData.Length - 12 - 16];
        using AesGcm aesGcm = new AesGcm(key, 16);
        aesGcm.Decrypt(protectedData.Slice(0, 12), protectedData.Slice(28), protectedData.Slice(12, 16), array);
        return array;
    }
}
